/* Stand-in for crypt32.dll (the calls of CertificateParser):
 * - CryptDecodeObject(X509_ASN_ENCODING, X509_NAME, ...): a DER Name, decoded with OpenSSL, into
 *   one block of CERT_NAME_INFO / CERT_RDN / CERT_RDN_ATTR with the OIDs and values behind them.
 *   As on Windows, UTF8/BMP/Universal string values become UTF-16 and the 8-bit strings stay
 *   8-bit, in the ANSI code page, which under Mono is UTF-8 (a T61String is read as Latin-1);
 *   every value is zero-terminated. A null buffer asks for the size.
 * - CertRDNValueToStrW: such a value as UTF-16 text; returns the characters including the
 *   terminator. */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <string.h>
#include <openssl/x509.h>

typedef struct { uint32_t cbData; unsigned char *pbData; } BLOB;
typedef struct { char *pszObjId; uint32_t dwValueType; BLOB Value; } CERT_RDN_ATTR;
typedef struct { uint32_t cRDNAttr; CERT_RDN_ATTR *rgRDNAttr; } CERT_RDN;
typedef struct { uint32_t cRDN; CERT_RDN *rgRDN; } CERT_NAME_INFO;

#define X509_ASN_ENCODING 1
#define X509_NAME_TYPE 7
#define CERT_RDN_ENCODED_BLOB 1
#define CERT_RDN_OCTET_STRING 2
#define CERT_RDN_UNIVERSAL_STRING 11
#define ERROR_MORE_DATA 234
#define CRYPT_E_ASN1_BADTAG 0x8009310B
#define ALIGN(n) (((n) + 7) & ~(size_t)7)

/* Windows CERT_RDN_* value type of an ASN.1 string tag. */
static uint32_t rdn_type(int tag)
{
    switch (tag) {
    case V_ASN1_OCTET_STRING: return 2;
    case V_ASN1_NUMERICSTRING: return 3;
    case V_ASN1_PRINTABLESTRING: return 4;
    case V_ASN1_T61STRING: return 5;
    case V_ASN1_VIDEOTEXSTRING: return 6;
    case V_ASN1_IA5STRING: return 7;
    case V_ASN1_GRAPHICSTRING: return 8;
    case V_ASN1_VISIBLESTRING: return 9;
    case V_ASN1_GENERALSTRING: return 10;
    case V_ASN1_UNIVERSALSTRING: return 11;
    case V_ASN1_BMPSTRING: return 12;
    case V_ASN1_UTF8STRING: return 13;
    default: return CERT_RDN_ENCODED_BLOB;
    }
}

/* Converts n bytes of in between character sets into out; returns the bytes written. */
static size_t conv(const char *to, const char *from, const void *in, size_t n, void *out, size_t size)
{
    char *i = (char *)in, *o = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &i, &n, &o, &size);
    iconv_close(cd);
    return o - (char *)out;
}

/* Writes an entry's value at out (when out is set) and returns its size with terminator. */
static size_t put_value(X509_NAME_ENTRY *ne, uint32_t type, unsigned char *out, uint32_t *cb)
{
    ASN1_STRING *v = X509_NAME_ENTRY_get_data(ne);
    const unsigned char *d = ASN1_STRING_get0_data(v);
    unsigned char *u8 = NULL, buf[4096];
    size_t n = ASN1_STRING_length(v), z = 1;
    int len;
    if (type > CERT_RDN_OCTET_STRING && (len = ASN1_STRING_to_UTF8(&u8, v)) >= 0) { d = u8; n = len; }
    if (type >= CERT_RDN_UNIVERSAL_STRING) { n = conv("UTF-16LE", "UTF-8", d, n, buf, sizeof(buf)); d = buf; z = 2; }
    if (out) { memcpy(out, d, n); memset(out + n, 0, z); }
    OPENSSL_free(u8);
    *cb = n;
    return n + z;
}

int CryptDecodeObject(uint32_t enc, uint32_t type, const unsigned char *pb, uint32_t cb,
                      uint32_t flags, void *info, uint32_t *pcb)
{
    const unsigned char *p = pb;
    X509_NAME *name;
    int n, nrdn, i;
    if ((enc & 0xFFFF) != X509_ASN_ENCODING || type != X509_NAME_TYPE
        || !(name = d2i_X509_NAME(NULL, &p, cb))) {
        errno = CRYPT_E_ASN1_BADTAG;
        return 0;
    }
    n = X509_NAME_entry_count(name);
    nrdn = n ? X509_NAME_ENTRY_set(X509_NAME_get_entry(name, n - 1)) + 1 : 0;
    /* Layout: CERT_NAME_INFO, the RDNs, the attributes, then the OIDs and values. */
    size_t need = sizeof(CERT_NAME_INFO) + nrdn * sizeof(CERT_RDN) + n * sizeof(CERT_RDN_ATTR);
    unsigned char *base = info, *tail = base + need;
    CERT_NAME_INFO *ni = info;
    CERT_RDN *rdn = (CERT_RDN *)(ni + 1);
    CERT_RDN_ATTR *at = (CERT_RDN_ATTR *)(rdn + nrdn);
    for (i = 0; i < n; i++) {
        X509_NAME_ENTRY *ne = X509_NAME_get_entry(name, i);
        char oid[128];
        uint32_t t = rdn_type(ASN1_STRING_type(X509_NAME_ENTRY_get_data(ne))), vcb;
        size_t ol = OBJ_obj2txt(oid, sizeof(oid), X509_NAME_ENTRY_get_object(ne), 1) + 1;
        need += ALIGN(ol) + ALIGN(put_value(ne, t, NULL, &vcb));
    }
    if (info && *pcb < need) {
        *pcb = need;
        errno = ERROR_MORE_DATA;
        X509_NAME_free(name);
        return 0;
    }
    *pcb = need;
    if (info) {
        ni->cRDN = nrdn;
        ni->rgRDN = rdn;
        for (i = 0; i < nrdn; i++) { rdn[i].cRDNAttr = 0; rdn[i].rgRDNAttr = NULL; }
        for (i = 0; i < n; i++, at++) {
            X509_NAME_ENTRY *ne = X509_NAME_get_entry(name, i);
            CERT_RDN *r = &rdn[X509_NAME_ENTRY_set(ne)];
            if (!r->rgRDNAttr) r->rgRDNAttr = at;
            r->cRDNAttr++;
            at->pszObjId = (char *)tail;
            tail += ALIGN(OBJ_obj2txt((char *)tail, 128, X509_NAME_ENTRY_get_object(ne), 1) + 1);
            at->dwValueType = rdn_type(ASN1_STRING_type(X509_NAME_ENTRY_get_data(ne)));
            at->Value.pbData = tail;
            tail += ALIGN(put_value(ne, at->dwValueType, tail, &at->Value.cbData));
        }
    }
    X509_NAME_free(name);
    return 1;
}

uint32_t CertRDNValueToStrW(uint32_t type, const BLOB *v, uint16_t *psz, uint32_t csz)
{
    uint16_t buf[4096];
    size_t n = type >= CERT_RDN_UNIVERSAL_STRING ? v->cbData / 2 : conv("UTF-16LE", "UTF-8", v->pbData, v->cbData, buf, sizeof(buf)) / 2;
    if (!psz || !csz) return n + 1;
    if (n > csz - 1) n = csz - 1;
    memcpy(psz, type >= CERT_RDN_UNIVERSAL_STRING ? (uint16_t *)v->pbData : buf, n * 2);
    psz[n] = 0;
    return n + 1;
}
