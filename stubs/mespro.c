/* Stand-in for mespro.dll, the Message-PRO 4 library that MessagePro.cs calls through Library.cs.
 * A PSE is a folder holding the random seed file rand.opq; keys are GOST R 34.10-2012 keys in
 * password-protected PKCS#8 DER files (PBES2, AES-256-CBC); requests are PKCS#10, signatures CMS,
 * all made with OpenSSL 3 and the GOST engine "gost". Every call returns a status, 0 on success. */
#define OPENSSL_SUPPRESS_DEPRECATED /* the GOST engine is reached through the ENGINE API */
#include <openssl/cms.h>
#include <openssl/engine.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/rand.h>
#include <openssl/x509v3.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

enum { MP_OK, MP_ERR_ARGS, MP_ERR_ENGINE, MP_ERR_PSE, MP_ERR_FILE, MP_ERR_PASSWORD, MP_ERR_CRYPTO,
       MP_ERR_MISMATCH, MP_ERR_SIGNATURE, MP_ERR_STATE };

/* Request flag: the request file is written as PEM, otherwise as DER. */
#define REQ_PEM 8
#define SIGN_TOOL "СКЗИ «Message-PRO 4»"

/* Fills password (no terminating zero) and returns the password's full length. newPassOrAccess is
 * 1 when a new key's password is asked for, 0 for access to an existing key. */
typedef int (*password_cb)(char *password, int maxLength, int newPassOrAccess, void *reserved);

typedef struct { X509 *signer; unsigned char *sig; int siglen; } SignCTX;

static ENGINE *gost;

/* The library's global state, cleared by ClearBuffer, PKCS7Init and PKCS7Final. */
static struct {
    int inCP, outCP, reqFlags, keyNid, insertCert, insertTime;
    const char *paramset;
    password_cb newPassCb, passCb;
    X509_NAME *dn;
    int ku, kuCrit, ekuCrit, polCrit, bc, bcCA, bcCrit, signTool;
    STACK_OF(ASN1_OBJECT) *eku;
    STACK_OF(POLICYINFO) *pol;
    STACK_OF(X509) *cas;
    STACK_OF(X509_CRL) *crls;
    EVP_PKEY *key;
} g;

static void reset_extensions(void)
{
    sk_ASN1_OBJECT_pop_free(g.eku, ASN1_OBJECT_free);
    sk_POLICYINFO_pop_free(g.pol, POLICYINFO_free);
    g.eku = sk_ASN1_OBJECT_new_null();
    g.pol = sk_POLICYINFO_new_null();
    g.ku = g.kuCrit = g.ekuCrit = g.polCrit = g.bc = g.bcCA = g.bcCrit = g.signTool = 0;
}

static void reset(void)
{
    sk_ASN1_OBJECT_pop_free(g.eku, ASN1_OBJECT_free);
    sk_POLICYINFO_pop_free(g.pol, POLICYINFO_free);
    X509_NAME_free(g.dn);
    sk_X509_pop_free(g.cas, X509_free);
    sk_X509_CRL_pop_free(g.crls, X509_CRL_free);
    EVP_PKEY_free(g.key);
    memset(&g, 0, sizeof g);
    g.dn = X509_NAME_new();
    g.cas = sk_X509_new_null();
    g.crls = sk_X509_CRL_new_null();
    reset_extensions();
    ERR_clear_error();
}

static int path(char *out, const char *dir, const char *name)
{
    return snprintf(out, 4096, "%s/%s", dir, name) < 4096;
}

/* A folder is a PSE while it holds rand.opq: the seed is mixed into the generator and renewed. */
static int pse_open(const char *pse)
{
    char f[4096];

    return pse && path(f, pse, "rand.opq") && RAND_load_file(f, -1) > 0 && RAND_write_file(f) > 0
        ? MP_OK : MP_ERR_PSE;
}

static int get_password(password_cb cb, int newPass, char *buf, int size)
{
    int n = cb ? cb(buf, size, newPass, NULL) : -1;

    return n <= size ? n : -1;
}

static int read_key(const char *file, const char *pass, int len, EVP_PKEY **key)
{
    BIO *b = file ? BIO_new_file(file, "rb") : NULL;
    X509_SIG *p8 = b ? d2i_PKCS8_bio(b, NULL) : NULL;
    PKCS8_PRIV_KEY_INFO *inf = p8 ? PKCS8_decrypt(p8, pass, len) : NULL;
    int rc;

    *key = inf ? EVP_PKCS82PKEY(inf) : NULL;
    rc = !p8 ? MP_ERR_FILE : !inf ? MP_ERR_PASSWORD : *key ? MP_OK : MP_ERR_CRYPTO;
    PKCS8_PRIV_KEY_INFO_free(inf);
    X509_SIG_free(p8);
    BIO_free(b);
    return rc;
}

/* Writes through a temporary file, so a failure leaves an existing key file as it was. */
static int write_key(const char *file, EVP_PKEY *key, const char *pass, int len)
{
    char tmp[4096];
    BIO *b = snprintf(tmp, sizeof tmp, "%s.tmp", file) < (int)sizeof tmp ? BIO_new_file(tmp, "wb") : NULL;
    int ok = b && i2d_PKCS8PrivateKey_bio(b, key, EVP_aes_256_cbc(), (char *)pass, len, NULL, NULL);

    BIO_free(b);
    if (!ok || rename(tmp, file) != 0)
    {
        remove(tmp);
        return MP_ERR_FILE;
    }
    return MP_OK;
}

/* Opens a key file with the password the access callback gives. */
static int open_key(const char *pse, const char *keyFile, EVP_PKEY **key)
{
    char pass[256];
    int n, rc = pse_open(pse);

    if (rc)
        return rc;
    if ((n = get_password(g.passCb, 0, pass, sizeof pass)) < 0)
        return MP_ERR_PASSWORD;
    rc = read_key(keyFile, pass, n, key);
    OPENSSL_cleanse(pass, sizeof pass);
    return rc;
}

/* A certificate or CRL in PEM or DER. */
static X509 *read_cert(BIO *b)
{
    X509 *x = b ? PEM_read_bio_X509(b, NULL, NULL, NULL) : NULL;

    return x || !b || BIO_reset(b) < 0 ? x : d2i_X509_bio(b, NULL);
}

static X509_CRL *read_crl(BIO *b)
{
    X509_CRL *x = b ? PEM_read_bio_X509_CRL(b, NULL, NULL, NULL) : NULL;

    return x || !b || BIO_reset(b) < 0 ? x : d2i_X509_CRL_bio(b, NULL);
}

static int add_ext(STACK_OF(X509_EXTENSION) *exts, int nid, int crit, void *value)
{
    X509_EXTENSION *ext = X509V3_EXT_i2d(nid, crit, value);

    return ext && sk_X509_EXTENSION_push(exts, ext);
}

/* The request's extensions. Key usage bit 1 << i is bit i of the X.509 KeyUsage string. */
static STACK_OF(X509_EXTENSION) *make_extensions(void)
{
    STACK_OF(X509_EXTENSION) *exts = sk_X509_EXTENSION_new_null();
    ASN1_BIT_STRING *ku = ASN1_BIT_STRING_new();
    BASIC_CONSTRAINTS *bc = BASIC_CONSTRAINTS_new();
    ASN1_UTF8STRING *tool = ASN1_UTF8STRING_new();
    int i, ok = exts && ku && bc && tool;

    for (i = 0; ok && i < 9; i++)
        if (g.ku >> i & 1)
            ok = ASN1_BIT_STRING_set_bit(ku, i, 1);
    if (ok && g.ku)
        ok = add_ext(exts, NID_key_usage, g.kuCrit, ku);
    if (ok && sk_ASN1_OBJECT_num(g.eku) > 0)
        ok = add_ext(exts, NID_ext_key_usage, g.ekuCrit, g.eku);
    if (ok && sk_POLICYINFO_num(g.pol) > 0)
        ok = add_ext(exts, NID_certificate_policies, g.polCrit, g.pol);
    if (ok && g.bc)
    {
        bc->ca = g.bcCA ? 0xFF : 0;
        ok = add_ext(exts, NID_basic_constraints, g.bcCrit, bc);
    }
    if (ok && g.signTool)
        ok = ASN1_STRING_set(tool, SIGN_TOOL, -1) && add_ext(exts, NID_subjectSignTool, 0, tool);
    ASN1_BIT_STRING_free(ku);
    BASIC_CONSTRAINTS_free(bc);
    ASN1_UTF8STRING_free(tool);
    if (!ok)
    {
        sk_X509_EXTENSION_pop_free(exts, X509_EXTENSION_free);
        return NULL;
    }
    return exts;
}

/* The CA certificates above the signer among those added, with the CRLs their subjects issued. */
static void add_chain(CMS_ContentInfo *cms, X509 *cert)
{
    int i, j, n;

    for (n = 0; n < sk_X509_num(g.cas) && X509_check_issued(cert, cert) != X509_V_OK; n++)
    {
        for (i = 0; i < sk_X509_num(g.cas) && X509_check_issued(sk_X509_value(g.cas, i), cert) != X509_V_OK; i++)
            ;
        if (i == sk_X509_num(g.cas))
            break;
        cert = sk_X509_value(g.cas, i);
        CMS_add1_cert(cms, cert);
        for (j = 0; j < sk_X509_CRL_num(g.crls); j++)
            if (!X509_NAME_cmp(X509_CRL_get_issuer(sk_X509_CRL_value(g.crls, j)), X509_get_subject_name(cert)))
                CMS_add1_crl(cms, sk_X509_CRL_value(g.crls, j));
    }
    ERR_clear_error();
}

/* Clears the global state; the argument is not used. */
int ClearBuffer(const char *reserved)
{
    reset();
    return MP_OK;
}

/* Starts a session: loads the GOST engine once and opens the PSE, if one is named. */
int PKCS7Init(const char *pse)
{
    reset();
    if (!gost)
    {
        ENGINE *e = ENGINE_by_id("gost");

        if (!e || !ENGINE_init(e) || !ENGINE_set_default(e, ENGINE_METHOD_ALL))
        {
            ENGINE_free(e);
            return MP_ERR_ENGINE;
        }
        gost = e;
    }
    return pse ? pse_open(pse) : MP_OK;
}

int PKCS7Final(void)
{
    reset();
    return MP_OK;
}

/* The developer's signature of the library file is the SHA-256 digest of it. */
int VerifyDevelopersSign(const char *file, const char *sigFile)
{
    FILE *f = file ? fopen(file, "rb") : NULL, *s = sigFile ? fopen(sigFile, "rb") : NULL;
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    unsigned char buf[4096], md[EVP_MAX_MD_SIZE], sig[EVP_MAX_MD_SIZE + 1];
    unsigned mdlen = 0;
    size_t n;
    int rc = MP_ERR_FILE;

    if (f && s && ctx && EVP_DigestInit_ex(ctx, EVP_sha256(), NULL))
    {
        while ((n = fread(buf, 1, sizeof buf, f)) > 0)
            EVP_DigestUpdate(ctx, buf, n);
        EVP_DigestFinal_ex(ctx, md, &mdlen);
        rc = fread(sig, 1, sizeof sig, s) == mdlen && !memcmp(sig, md, mdlen) ? MP_OK : MP_ERR_SIGNATURE;
    }
    EVP_MD_CTX_free(ctx);
    if (f)
        fclose(f);
    if (s)
        fclose(s);
    return rc;
}

/* Makes the folder (if missing) a PSE: a new seed file, with seed bytes mixed in if given. */
int PSE_Generation(const char *pse, int flags, const unsigned char *seed, int seedLength)
{
    char f[4096];

    if (!pse || !path(f, pse, "rand.opq"))
        return MP_ERR_ARGS;
    mkdir(pse, 0700);
    if (seed && seedLength > 0)
        RAND_add(seed, seedLength, seedLength);
    return RAND_write_file(f) > 0 ? MP_OK : MP_ERR_PSE;
}

/* Copies the PSE files that the source has into the target folder. */
int PSE_Copy(const char *src, const char *reserved, const char *dst, int flags)
{
    static const char *files[] = { "rand.opq", "kek.opq", "masks.db3", "mk.db3" };
    char from[4096], to[4096], buf[4096];
    size_t i, n;
    int rc = pse_open(src);

    if (rc || !dst)
        return rc ? rc : MP_ERR_ARGS;
    mkdir(dst, 0700);
    for (i = 0; i < sizeof files / sizeof *files && !rc; i++)
    {
        FILE *in = path(from, src, files[i]) ? fopen(from, "rb") : NULL, *out;

        if (!in)
            continue;
        out = path(to, dst, files[i]) ? fopen(to, "wb") : NULL;
        while (out && (n = fread(buf, 1, sizeof buf, in)) > 0)
            if (fwrite(buf, 1, n, out) != n)
                break;
        rc = !out || ferror(in) || fclose(out) != 0 ? MP_ERR_FILE : MP_OK;
        fclose(in);
    }
    return rc;
}

/* The parameter set of the keys NewKeysGenerationEx makes. */
int SetNewKeysAlgorithm(const char *name)
{
    static const struct { const char *name; int nid; const char *paramset; } algs[] = {
        { "GOST3410-2012-256-A-ParamSet", NID_id_GostR3410_2012_256, "A" },
        { "GOST3410-2012-256-XchA-ParamSet", NID_id_GostR3410_2012_256, "XA" },
        { "GOST3410-2012-512-A-ParamSet", NID_id_GostR3410_2012_512, "A" },
        { "GOST3410-2012-512-B-ParamSet", NID_id_GostR3410_2012_512, "B" },
    };
    size_t i;

    for (i = 0; i < sizeof algs / sizeof *algs; i++)
        if (name && !strcmp(name, algs[i].name))
        {
            g.keyNid = algs[i].nid;
            g.paramset = algs[i].paramset;
            return MP_OK;
        }
    return MP_ERR_ARGS;
}

int SetKeysNewPasswordCallbackFun(password_cb cb)
{
    g.newPassCb = cb;
    return MP_OK;
}

int SetKeysPasswordCallbackFun(password_cb cb)
{
    g.passCb = cb;
    return MP_OK;
}

/* A new key pair in the PSE, written to keyFile under the new-password callback's password. */
int NewKeysGenerationEx(const char *pse, const char *reserved1, const char *keyFile, const char *reserved2, const char *reserved3)
{
    char pass[256];
    EVP_PKEY *key = NULL;
    EVP_PKEY_CTX *ctx;
    int n, rc = pse_open(pse);

    if (rc || !keyFile || !g.keyNid)
        return rc ? rc : MP_ERR_ARGS;
    if ((n = get_password(g.newPassCb, 1, pass, sizeof pass)) < 0)
        return MP_ERR_PASSWORD;
    ctx = EVP_PKEY_CTX_new_id(g.keyNid, gost);
    rc = ctx && EVP_PKEY_keygen_init(ctx) > 0 && EVP_PKEY_CTX_ctrl_str(ctx, "paramset", g.paramset) > 0
        && EVP_PKEY_keygen(ctx, &key) > 0 ? write_key(keyFile, key, pass, n) : MP_ERR_CRYPTO;
    OPENSSL_cleanse(pass, sizeof pass);
    EVP_PKEY_free(key);
    EVP_PKEY_CTX_free(ctx);
    return rc;
}

/* 1: the DN values are UTF-8; 0: single-byte Latin-1. */
int SetInputCodePage(int cp)
{
    if (cp != 0 && cp != 1)
        return MP_ERR_ARGS;
    g.inCP = cp;
    return MP_OK;
}

/* Kept for the caller; the library returns no text. */
int SetOutputCodePage(int cp)
{
    if (cp != 0 && cp != 1)
        return MP_ERR_ARGS;
    g.outCP = cp;
    return MP_OK;
}

int SetCertificateRequestFlags(int flags)
{
    g.reqFlags = flags;
    return MP_OK;
}

int ResetDistinguishedName(void)
{
    X509_NAME_free(g.dn);
    g.dn = X509_NAME_new();
    return g.dn ? MP_OK : MP_ERR_CRYPTO;
}

int ResetExtensions(void)
{
    reset_extensions();
    return MP_OK;
}

/* Appends an attribute to the subject; OpenSSL picks the string type the OID needs. */
int SetDistinguishedNameAttribute(const char *oid, const char *value)
{
    ASN1_OBJECT *obj = oid ? OBJ_txt2obj(oid, 1) : NULL;
    int ok = obj && value && X509_NAME_add_entry_by_OBJ(g.dn, obj, g.inCP == 1 ? MBSTRING_UTF8 : MBSTRING_ASC,
        (const unsigned char *)value, -1, -1, 0);

    ASN1_OBJECT_free(obj);
    return ok ? MP_OK : MP_ERR_ARGS;
}

int SetKeyUsage(int usage, int critical)
{
    if (usage < 0 || usage > 511)
        return MP_ERR_ARGS;
    g.ku = usage;
    g.kuCrit = critical;
    return MP_OK;
}

int AddExtendedKeyUsage(const char *oid, int critical)
{
    ASN1_OBJECT *obj = oid ? OBJ_txt2obj(oid, 1) : NULL;

    if (!obj || !sk_ASN1_OBJECT_push(g.eku, obj))
    {
        ASN1_OBJECT_free(obj);
        return MP_ERR_ARGS;
    }
    g.ekuCrit = critical;
    return MP_OK;
}

int AddCertificatePolicy(const char *oid, int critical)
{
    ASN1_OBJECT *obj = oid ? OBJ_txt2obj(oid, 1) : NULL;
    POLICYINFO *pi = obj ? POLICYINFO_new() : NULL;

    if (!pi || !sk_POLICYINFO_push(g.pol, pi))
    {
        ASN1_OBJECT_free(obj);
        POLICYINFO_free(pi);
        return MP_ERR_ARGS;
    }
    ASN1_OBJECT_free(pi->policyid);
    pi->policyid = obj;
    g.polCrit = critical;
    return MP_OK;
}

int SetBasicConstraints(int ca, int critical)
{
    g.bc = 1;
    g.bcCA = ca;
    g.bcCrit = critical;
    return MP_OK;
}

/* The request names this library as the subject's signing tool (1.2.643.100.111). */
int SetSubjectSignTool(void)
{
    g.signTool = 1;
    return MP_OK;
}

/* A PKCS#10 request for the subject and extensions set, signed with the key in keyFile. */
int MakePSECertificateRequest(const char *reqFile, const char *pse, const char *keyFile, const char *reserved1, const char *reserved2)
{
    EVP_PKEY *key = NULL;
    X509_REQ *req = NULL;
    STACK_OF(X509_EXTENSION) *exts = NULL;
    BIO *b = NULL;
    int nid, rc = reqFile ? open_key(pse, keyFile, &key) : MP_ERR_ARGS;

    if (rc)
        return rc;
    rc = (req = X509_REQ_new()) && X509_REQ_set_version(req, 0) && X509_REQ_set_subject_name(req, g.dn)
        && X509_REQ_set_pubkey(req, key) && (exts = make_extensions())
        && (sk_X509_EXTENSION_num(exts) == 0 || X509_REQ_add_extensions(req, exts))
        && EVP_PKEY_get_default_digest_nid(key, &nid) > 0 && X509_REQ_sign(req, key, EVP_get_digestbynid(nid)) > 0
        ? MP_OK : MP_ERR_CRYPTO;
    if (!rc)
        rc = (b = BIO_new_file(reqFile, "wb")) && (g.reqFlags & REQ_PEM ? PEM_write_bio_X509_REQ(b, req) : i2d_X509_REQ_bio(b, req))
            ? MP_OK : MP_ERR_FILE;
    BIO_free(b);
    sk_X509_EXTENSION_pop_free(exts, X509_EXTENSION_free);
    X509_REQ_free(req);
    EVP_PKEY_free(key);
    return rc;
}

/* Opens the key that signs from here on; a wrong password gives MP_ERR_PASSWORD. */
int AddPSEPrivateKeyEx(const char *pse, const char *reserved, const char *keyFile, const char *password)
{
    EVP_PKEY *key;
    int rc = pse_open(pse);

    if (rc || !password)
        return rc ? rc : MP_ERR_ARGS;
    if ((rc = read_key(keyFile, password, strlen(password), &key)))
        return rc;
    EVP_PKEY_free(g.key);
    g.key = key;
    return MP_OK;
}

int ChangePrivateKeyPasswordEx(const char *pse, const char *reserved, const char *keyFile, const char *password, const char *newPassword)
{
    EVP_PKEY *key;
    int rc = pse_open(pse);

    if (rc || !password || !newPassword)
        return rc ? rc : MP_ERR_ARGS;
    if ((rc = read_key(keyFile, password, strlen(password), &key)))
        return rc;
    rc = write_key(keyFile, key, newPassword, strlen(newPassword));
    EVP_PKEY_free(key);
    return rc;
}

/* MP_OK when the certificate in certFile is the key's, MP_ERR_MISMATCH when it is not. */
int CertAndPSEPrivateKeyMatch(const char *certFile, const char *pse, const char *keyFile)
{
    EVP_PKEY *key = NULL;
    BIO *b = certFile ? BIO_new_file(certFile, "rb") : NULL;
    X509 *cert = read_cert(b);
    int rc = cert ? open_key(pse, keyFile, &key) : MP_ERR_FILE;

    if (!rc)
        rc = X509_check_private_key(cert, key) ? MP_OK : MP_ERR_MISMATCH;
    ERR_clear_error();
    EVP_PKEY_free(key);
    X509_free(cert);
    BIO_free(b);
    return rc;
}

int AddCAFromBuffer(const unsigned char *buf, int length)
{
    BIO *b = buf && length > 0 ? BIO_new_mem_buf(buf, length) : NULL;
    X509 *x = read_cert(b);
    int rc = x && sk_X509_push(g.cas, x) ? MP_OK : MP_ERR_ARGS;

    if (rc)
        X509_free(x);
    BIO_free(b);
    return rc;
}

int AddCRLFromBuffer(const unsigned char *buf, int length)
{
    BIO *b = buf && length > 0 ? BIO_new_mem_buf(buf, length) : NULL;
    X509_CRL *x = read_crl(b);
    int rc = x && sk_X509_CRL_push(g.crls, x) ? MP_OK : MP_ERR_ARGS;

    if (rc)
        X509_CRL_free(x);
    BIO_free(b);
    return rc;
}

int GetSignCTX(SignCTX **ctx)
{
    return ctx && (*ctx = calloc(1, sizeof **ctx)) ? MP_OK : MP_ERR_ARGS;
}

int FreeSignCTX(SignCTX *ctx)
{
    if (ctx)
    {
        X509_free(ctx->signer);
        OPENSSL_free(ctx->sig);
        free(ctx);
    }
    return MP_OK;
}

int AddSignerByFile(SignCTX *ctx, const char *certFile)
{
    BIO *b = ctx && certFile ? BIO_new_file(certFile, "rb") : NULL;
    X509 *x = read_cert(b);

    BIO_free(b);
    if (!x)
        return MP_ERR_FILE;
    X509_free(ctx->signer);
    ctx->signer = x;
    return MP_OK;
}

int InsertCertificateToSign(int insert)
{
    g.insertCert = insert;
    return MP_OK;
}

int InsertSigningTimeToSign(int insert)
{
    g.insertTime = insert;
    return MP_OK;
}

/* A CMS SignedData over the data by the key AddPSEPrivateKeyEx opened, detached if asked. With
 * the certificate flag it carries the signer certificate and its chain; without the signing time
 * flag it has no signed attributes. The DER signature belongs to ctx until the next call or
 * FreeSignCTX. */
int SignBufferEx(SignCTX *ctx, const unsigned char *data, int length, int detached, const unsigned char **sig, int *sigLength)
{
    int flags = CMS_BINARY | CMS_PARTIAL | CMS_NOSMIMECAP | (detached ? CMS_DETACHED : 0)
        | (g.insertCert ? 0 : CMS_NOCERTS) | (g.insertTime ? 0 : CMS_NOATTR);
    CMS_ContentInfo *cms;
    BIO *in;
    int ok;

    if (!ctx || !sig || !sigLength || length < 0 || (!data && length))
        return MP_ERR_ARGS;
    if (!ctx->signer || !g.key)
        return MP_ERR_STATE;
    if (!X509_check_private_key(ctx->signer, g.key))
        return MP_ERR_MISMATCH;
    in = BIO_new_mem_buf(data ? (const void *)data : "", length);
    cms = CMS_sign(NULL, NULL, NULL, NULL, flags);
    ok = in && cms && CMS_add1_signer(cms, ctx->signer, g.key, NULL, flags);
    if (ok && g.insertCert)
        add_chain(cms, ctx->signer);
    ok = ok && CMS_final(cms, in, NULL, flags);
    OPENSSL_free(ctx->sig);
    ctx->sig = NULL;
    ctx->siglen = ok ? i2d_CMS_ContentInfo(cms, &ctx->sig) : 0;
    CMS_ContentInfo_free(cms);
    BIO_free(in);
    if (ctx->siglen <= 0)
        return MP_ERR_CRYPTO;
    *sig = ctx->sig;
    *sigLength = ctx->siglen;
    return MP_OK;
}
