/* Stand-in for cpro4.dll, the CryptoPro CSP 4 bridge that CryptoPro4.cs calls through CryptoProLib.cs.
 * A container is the folder $HOME/.gardelix/cpro/<container>/ holding key.p8 (the GOST R 34.10-2012
 * private key as password-protected PKCS#8 PEM: PBES2, AES-256-CBC), pub.pem (its public key) and,
 * once installed, cert.cer (the DER certificate, also copied into Mono's X509Store(My, CurrentUser)
 * folder). Passwords are C strings. As a CSP does, the key last generated or opened with its
 * password stays open for the process, so the request needs no password. OpenSSL 3 and the GOST
 * engine "gost". The void calls report nothing: a failed call leaves no output and no partial
 * container. */
#define OPENSSL_SUPPRESS_DEPRECATED /* the GOST engine is reached through the ENGINE API */
#include <libxml/parser.h>
#include <libxml/xpath.h>
#include <openssl/cms.h>
#include <openssl/engine.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/x509v3.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static EVP_PKEY *open_key; /* the open key and its container */
static char open_name[256];

static int init(void)
{
    static ENGINE *gost;
    if (!gost)
    {
        ENGINE *e = ENGINE_by_id("gost");
        if (e && ENGINE_init(e) && ENGINE_set_default(e, ENGINE_METHOD_ALL))
            gost = e;
        else
            ENGINE_free(e);
    }
    return gost != NULL;
}

/* $HOME/.gardelix/cpro/<name>[/<file>] into buf */
static char *cpath(char *buf, const char *name, const char *file)
{
    snprintf(buf, 4096, "%s/.gardelix/cpro/%s%s%s", getenv("HOME"), name, file ? "/" : "", file ? file : "");
    return buf;
}

static void mkdirs(const char *path)
{
    char p[4096];
    snprintf(p, sizeof p, "%s", path);
    for (char *s = strchr(p + 1, '/'); s; s = strchr(s + 1, '/'))
    {
        *s = 0;
        mkdir(p, 0700);
        *s = '/';
    }
    mkdir(p, 0700);
}

static void keep_open(const char *name, EVP_PKEY *key)
{
    if (key != open_key)
        EVP_PKEY_free(open_key);
    open_key = key;
    snprintf(open_name, sizeof open_name, "%s", key ? name : "");
}

static int save_key(const char *file, EVP_PKEY *key, const char *password)
{
    PKCS8_PRIV_KEY_INFO *inf = EVP_PKEY2PKCS8(key);
    X509_SIG *p8 = inf ? PKCS8_encrypt(-1, EVP_aes_256_cbc(), password, strlen(password), NULL, 0, 0, inf) : NULL;
    FILE *f = p8 ? fopen(file, "w") : NULL;
    int ok = f && PEM_write_PKCS8(f, p8);
    if (f && fclose(f))
        ok = 0;
    X509_SIG_free(p8);
    PKCS8_PRIV_KEY_INFO_free(inf);
    return ok;
}

/* Opens the container's key with the password and keeps it open; NULL on a wrong password. */
static EVP_PKEY *load_key(const char *name, const char *password)
{
    char p[4096];
    FILE *f = init() && password ? fopen(cpath(p, name, "key.p8"), "r") : NULL;
    X509_SIG *p8 = f ? PEM_read_PKCS8(f, NULL, NULL, NULL) : NULL;
    PKCS8_PRIV_KEY_INFO *inf = p8 ? PKCS8_decrypt(p8, password, strlen(password)) : NULL;
    EVP_PKEY *key = inf ? EVP_PKCS82PKEY(inf) : NULL;
    if (f)
        fclose(f);
    X509_SIG_free(p8);
    PKCS8_PRIV_KEY_INFO_free(inf);
    if (key)
        keep_open(name, key);
    return key;
}

/* Removes the container's files and folder. */
static void remove_container(const char *name)
{
    char p[4096];
    const char *files[] = { "key.p8", "key.p8.new", "pub.pem", "cert.cer" };
    for (int i = 0; i < 4; i++)
        unlink(cpath(p, name, files[i]));
    rmdir(cpath(p, name, NULL));
}

/* keyParamSet: the OID of the GOST parameter set; signAlg: the OID of the signature algorithm,
 * which names the key's kind (256 or 512 bits). */
void nmh_generate_key_pair(const char *name, const char *password, const char *keyParamSet, const char *signAlg)
{
    char p[4096];
    int md_nid, pk_nid, ok = 0;
    EVP_PKEY *key = NULL;
    EVP_PKEY_CTX *ctx = init() && password && OBJ_find_sigid_algs(OBJ_txt2nid(signAlg), &md_nid, &pk_nid)
        ? EVP_PKEY_CTX_new_id(pk_nid, NULL) : NULL;
    if (ctx && EVP_PKEY_keygen_init(ctx) > 0 && EVP_PKEY_CTX_ctrl_str(ctx, "paramset", keyParamSet) > 0
        && EVP_PKEY_keygen(ctx, &key) > 0)
    {
        mkdirs(cpath(p, "", NULL));
        if (mkdir(cpath(p, name, NULL), 0700) == 0)
        {
            FILE *f = fopen(cpath(p, name, "pub.pem"), "w");
            ok = f && PEM_write_PUBKEY(f, key);
            if (f && fclose(f))
                ok = 0;
            ok = ok && save_key(cpath(p, name, "key.p8"), key, password);
            if (!ok)
                remove_container(name);
        }
    }
    EVP_PKEY_CTX_free(ctx);
    if (ok)
        keep_open(name, key);
    else
        EVP_PKEY_free(key);
}

/* The text of every node the XPath expression selects, joined with commas. */
static char *join(xmlXPathContextPtr xp, const char *expr, char *buf, size_t size)
{
    xmlXPathObjectPtr o = xmlXPathEval((const xmlChar *)expr, xp);
    *buf = 0;
    for (int i = 0; o && o->nodesetval && i < o->nodesetval->nodeNr; i++)
    {
        xmlChar *t = xmlNodeGetContent(o->nodesetval->nodeTab[i]);
        snprintf(buf + strlen(buf), size - strlen(buf), "%s%s", *buf ? "," : "", (char *)t);
        xmlFree(t);
    }
    xmlXPathFreeObject(o);
    return buf;
}

/* Adds the extension with the value, if any, critical when element's critical attribute is "true". */
static int add_ext(STACK_OF(X509_EXTENSION) **exts, int nid, xmlXPathContextPtr xp, const char *element, const char *value)
{
    char v[8192], crit[256];
    if (!*value)
        return 1;
    snprintf(crit, sizeof crit, "%s[@critical='true']", element);
    snprintf(v, sizeof v, "%s%s", *join(xp, crit, v, sizeof v) ? "critical," : "", value);
    X509V3_CTX ctx;
    CONF *conf = NCONF_new(NULL); /* empty: certificatePolicies asks for one */
    X509V3_set_ctx(&ctx, NULL, NULL, NULL, NULL, 0);
    X509V3_set_nconf(&ctx, conf);
    X509_EXTENSION *x = X509V3_EXT_nconf_nid(conf, &ctx, nid, v);
    int ok = x && X509v3_add_ext(exts, x, -1);
    X509_EXTENSION_free(x);
    NCONF_free(conf);
    return ok;
}

/* A PEM PKCS#10 request of the open key of the container: the subject is the <Subject><OID> list
 * of the XML request data, in order; key usage, extended key usage, policies and basic constraints
 * come from its <Extensions>. */
void make_certificate_request(const char *name, const char *xmlCSRData, char **out_buf, int *out_len)
{
    char v[8192];
    int md_nid, ok = 0;
    X509_REQ *req = X509_REQ_new();
    X509_NAME *dn = X509_REQ_get_subject_name(req);
    STACK_OF(X509_EXTENSION) *exts = NULL;
    xmlDocPtr doc = open_key && !strcmp(name, open_name) && xmlCSRData
        ? xmlReadMemory(xmlCSRData, strlen(xmlCSRData), NULL, NULL, XML_PARSE_NONET) : NULL;
    xmlXPathContextPtr xp = doc ? xmlXPathNewContext(doc) : NULL;
    xmlXPathObjectPtr o = xp ? xmlXPathEval((const xmlChar *)"//Subject/OID", xp) : NULL;
    *out_buf = NULL;
    *out_len = 0;
    if (o && o->nodesetval)
    {
        ok = 1;
        for (int i = 0; i < o->nodesetval->nodeNr; i++)
        {
            char key[256] = "", value[4096] = "";
            xp->node = o->nodesetval->nodeTab[i];
            join(xp, "Key[last()]", key, sizeof key);
            join(xp, "Value[last()]", value, sizeof value);
            ok = ok && X509_NAME_add_entry_by_txt(dn, key, MBSTRING_UTF8, (unsigned char *)value, -1, -1, 0);
        }
        xp->node = (xmlNodePtr)doc;
        ok = ok && add_ext(&exts, NID_key_usage, xp, "//BasicKeyUsage", join(xp, "//BasicKeyUsage/Flag", v, sizeof v))
            && add_ext(&exts, NID_ext_key_usage, xp, "//ExtendedKeyUsage", join(xp, "//ExtendedKeyUsage/OID/Key", v, sizeof v))
            && add_ext(&exts, NID_certificate_policies, xp, "//CertificatePolicies", join(xp, "//CertificatePolicies/OID/Key", v, sizeof v))
            && add_ext(&exts, NID_basic_constraints, xp, "//BasicConstraints",
                   *join(xp, "//BasicConstraints/@ca", v, sizeof v) ? strcmp(v, "true") ? "CA:FALSE" : "CA:TRUE" : "")
            && (!exts || X509_REQ_add_extensions(req, exts))
            && X509_REQ_set_version(req, 0) && X509_REQ_set_pubkey(req, open_key)
            && EVP_PKEY_get_default_digest_nid(open_key, &md_nid) > 0
            && X509_REQ_sign(req, open_key, EVP_get_digestbynid(md_nid)) > 0;
    }
    BIO *mem = BIO_new(BIO_s_mem());
    char *pem;
    if (ok && PEM_write_bio_X509_REQ(mem, req))
    {
        *out_len = BIO_get_mem_data(mem, &pem);
        *out_buf = OPENSSL_memdup(pem, *out_len);
    }
    BIO_free(mem);
    sk_X509_EXTENSION_pop_free(exts, X509_EXTENSION_free);
    X509_REQ_free(req);
    xmlXPathFreeObject(o);
    xmlXPathFreeContext(xp);
    xmlFreeDoc(doc);
}

void free_buffer(void *ptr)
{
    OPENSSL_free(ptr);
}

/* Non-zero when the password opens the container's key. */
int nmh_check_password(const char *name, const char *password)
{
    return load_key(name, password) != NULL;
}

/* Returns normally: the CSP is usable when the GOST engine loads. */
void check_crypto_pro_version(void)
{
    init();
}

/* The file Mono's X509Store gives the certificate under $XDG_CONFIG_HOME/.mono/certs/My/:
 * ski-<subject key identifier><serial number bytes in reverse>.cer, or tbp-<SHA-1>.cer without one. */
static char *store_path(char *buf, X509 *x)
{
    const ASN1_OCTET_STRING *ski = X509_get0_subject_key_id(x);
    unsigned char sn[64], *s = sn, md[20];
    int n = i2d_ASN1_INTEGER(X509_get_serialNumber(x), &s);
    const char *cfg = getenv("XDG_CONFIG_HOME");
    char *b = buf + snprintf(buf, 4096, "%s%s/.mono/certs/My/%s-", cfg ? cfg : getenv("HOME"), cfg ? "" : "/.config",
                             ski ? "ski" : "tbp");
    if (ski)
    {
        for (int i = 0; i < ski->length; i++)
            b += sprintf(b, "%02X", ski->data[i]);
        for (int i = n - 1; i >= 2; i--)
            b += sprintf(b, "%02X", sn[i]);
    }
    else
    {
        X509_digest(x, EVP_sha1(), md, NULL);
        for (int i = 0; i < 20; i++)
            b += sprintf(b, "%02X", md[i]);
    }
    strcpy(b, ".cer");
    return buf;
}

static int write_file(const char *file, const unsigned char *data, int len)
{
    FILE *f = fopen(file, "wb");
    int ok = f && fwrite(data, 1, len, f) == (size_t)len;
    return (f && fclose(f) == 0) && ok;
}

/* Installs the certificate of the container's key into the container and the user's store. */
void nmh_store_certificate(const char *name, const unsigned char *cert, int certLength)
{
    char p[4096];
    const unsigned char *c = cert;
    X509 *x = init() ? d2i_X509(NULL, &c, certLength) : NULL;
    FILE *f = x ? fopen(cpath(p, name, "pub.pem"), "r") : NULL;
    EVP_PKEY *pub = f ? PEM_read_PUBKEY(f, NULL, NULL, NULL) : NULL;
    if (pub && EVP_PKEY_eq(pub, X509_get0_pubkey(x)) == 1 && write_file(cpath(p, name, "cert.cer"), cert, certLength))
    {
        store_path(p, x);
        *strrchr(p, '/') = 0;
        mkdirs(p);
        p[strlen(p)] = '/';
        write_file(p, cert, certLength);
    }
    if (f)
        fclose(f);
    EVP_PKEY_free(pub);
    X509_free(x);
}

/* The container whose installed certificate is cert, else name: like a CSP, the signer's key is
 * the one the certificate is bound to. */
static const char *holder(const char *name, const unsigned char *cert, int certLen, char *found)
{
    char p[4096];
    unsigned char c[16384];
    struct dirent *e;
    DIR *d = opendir(cpath(p, "", NULL));
    while (d && (e = readdir(d)))
    {
        FILE *f = e->d_name[0] != '.' ? fopen(cpath(p, e->d_name, "cert.cer"), "rb") : NULL;
        size_t n = f ? fread(c, 1, sizeof c, f) : 0;
        if (f)
            fclose(f);
        if (n == (size_t)certLen && !memcmp(c, cert, n))
        {
            name = strcpy(found, e->d_name);
            break;
        }
    }
    if (d)
        closedir(d);
    return name;
}

/* A detached CMS signature of the data, with the signer certificate and signing time. */
void sign_data(const char *name, const char *password, const unsigned char *cert, int certLen,
               const unsigned char *data, int dataLen, unsigned char **sign, int *len)
{
    char found[256];
    EVP_PKEY *key = load_key(holder(name, cert, certLen, found), password);
    X509 *x = key ? d2i_X509(NULL, &cert, certLen) : NULL;
    BIO *in = BIO_new_mem_buf(data, dataLen);
    CMS_ContentInfo *cms = x ? CMS_sign(x, key, NULL, in, CMS_DETACHED | CMS_BINARY | CMS_NOSMIMECAP) : NULL;
    *sign = NULL;
    *len = cms ? i2d_CMS_ContentInfo(cms, sign) : 0;
    if (*len < 0)
        *len = 0;
    CMS_ContentInfo_free(cms);
    BIO_free(in);
    X509_free(x);
}

void nmh_change_password(const char *name, const char *oldPasswd, const char *newPasswd)
{
    char p[4096], n[4096];
    EVP_PKEY *key = newPasswd ? load_key(name, oldPasswd) : NULL;
    if (key && save_key(cpath(n, name, "key.p8.new"), key, newPasswd))
        rename(n, cpath(p, name, "key.p8"));
    else
        unlink(cpath(n, name, "key.p8.new"));
}

/* Removes the container, and its certificate from the user's store. */
void delete_container(const char *name)
{
    char p[4096];
    FILE *f = fopen(cpath(p, name, "cert.cer"), "rb");
    X509 *x = f ? d2i_X509_fp(f, NULL) : NULL;
    if (x)
        unlink(store_path(p, x));
    if (f)
        fclose(f);
    X509_free(x);
    if (!strcmp(name, open_name))
        keep_open(name, NULL);
    remove_container(name);
}
