/* Stand-in for the PKCS#11 drivers of the hardware tokens and the tokens themselves: JaCarta-2 ГОСТ
 * (jcPKCS11-2.dll, built with -DTOKEN_JACARTA, vendor table JC_GetFunctionList) and Rutoken ЭЦП 2.0
 * (rtPKCS11ECP.dll and rtPKCS11.dll, -DTOKEN_RUTOKEN, vendor table C_EX_GetFunctionListExtended).
 * Only the calls Pkcs11Interop and GARDELIX's PKCS11Token make; GOST keys, PKCS#10 requests and
 * CMS signatures through OpenSSL 3 and the gost engine.
 *
 * A token of this build's kind is plugged while its state file $HOME/.gardelix/tokens/<SERIAL>.jacarta
 * (JaCarta build) or <SERIAL>.rutoken (Rutoken build) exists, one slot per file; removing the file
 * unplugs it. The state file is text, rewritten on every change:
 *     pin <hex>                          the user PIN's bytes
 *     obj <type>=<hex> <type>=<hex> ...  one object per line: its attributes, the type in hex, the
 *                                        value's bytes in hex (a CK_ULONG in the host's byte order)
 * An empty file is a fresh token without objects and with the default user PIN: 1234567890 for
 * JaCarta, 12345678 for Rutoken; a file of one line "pin <hex>" is a fresh token with that PIN. The slot id is a hash of the serial; the slot description (the
 * reader name) gives the serial back through the JaCarta vendor call, and CK_TOKEN_INFO.serialNumber
 * holds it for both kinds. */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <dirent.h>
#include <limits.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/cms.h>
#include <openssl/engine.h>
#include <openssl/err.h>
#include <openssl/x509v3.h>
#include <p11-kit-1/p11-kit/pkcs11.h>

#ifdef TOKEN_JACARTA
#define EXT ".jacarta"
#define DEFAULT_PIN "1234567890"
#define MANUFACTURER "Aladdin R.D."
#define MODEL "JaCarta GOST 2.0"
#define READER "Aladdin R.D. JaCarta"
#define VERSION { 2, 5 }
#else
#define EXT ".rutoken"
#define DEFAULT_PIN "12345678"
#define MANUFACTURER "Aktiv Co."
#define MODEL "Rutoken ECP 2.0"
#define READER "Aktiv Rutoken ECP"
#define VERSION { 4, 6 }
#endif

typedef struct { CK_ATTRIBUTE_TYPE type; CK_ULONG len; unsigned char *val; } ATTR;
typedef struct { CK_OBJECT_HANDLE h; int n; ATTR *a; } OBJ;
typedef struct {
    char serial[64], path[PATH_MAX]; CK_SLOT_ID id; int present, logged; struct stat st;
    unsigned char pin[64]; CK_ULONG pinlen; OBJ *o; int n;
} TOKEN;
typedef struct { int used, finding; CK_SLOT_ID slot; CK_FLAGS flags; CK_OBJECT_HANDLE *found; CK_ULONG nfound, pos; } SESSION;

static TOKEN tok[32];
static int ntok, inits;
static SESSION ses[64];
static CK_OBJECT_HANDLE next_handle = 1;
static ENGINE *eng;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

static void unlock(int *p) { pthread_mutex_unlock(&mu); }
/* Every exported call holds the lock until it returns. */
#define LOCK pthread_mutex_lock(&mu); int lock_ __attribute__((cleanup(unlock), unused)) = 0
#define SESSION_OR_RETURN(h) SESSION *s; TOKEN *t; CK_RV rv = session(h, &s, &t); if (rv) return rv

static void pad(unsigned char *dst, const char *src, size_t n)
{
    memset(dst, ' ', n);
    memcpy(dst, src, strlen(src) < n ? strlen(src) : n);
}

static int nib(char c) { return c <= '9' ? c - '0' : (c | 32) - 'a' + 10; }

static ATTR *attr(OBJ *o, CK_ATTRIBUTE_TYPE type)
{
    for (int i = 0; i < o->n; i++)
        if (o->a[i].type == type) return &o->a[i];
    return NULL;
}

static void put(OBJ *o, CK_ATTRIBUTE_TYPE type, const void *val, CK_ULONG len)
{
    ATTR *a = attr(o, type);
    if (!a) {
        o->a = realloc(o->a, (o->n + 1) * sizeof(ATTR));
        a = &o->a[o->n++];
        a->type = type;
    } else free(a->val);
    a->val = malloc(len ? len : 1);
    memcpy(a->val, val, len);
    a->len = len;
}

static CK_ULONG ulong_attr(OBJ *o, CK_ATTRIBUTE_TYPE type)
{
    ATTR *a = attr(o, type);
    CK_ULONG v = (CK_ULONG)-1;
    if (a && a->len == sizeof(v)) memcpy(&v, a->val, sizeof(v));
    return v;
}

static int visible(TOKEN *t, OBJ *o)
{
    ATTR *a = attr(o, CKA_PRIVATE);
    return t->logged || !a || !a->len || !a->val[0];
}

static OBJ *object(TOKEN *t, CK_OBJECT_HANDLE h, CK_OBJECT_CLASS cls)
{
    for (int i = 0; i < t->n; i++)
        if (t->o[i].h == h && visible(t, &t->o[i]) && (cls == (CK_ULONG)-1 || ulong_attr(&t->o[i], CKA_CLASS) == cls))
            return &t->o[i];
    return NULL;
}

static OBJ *new_object(TOKEN *t, CK_ATTRIBUTE_PTR tmpl, CK_ULONG n)
{
    t->o = realloc(t->o, (t->n + 1) * sizeof(OBJ));
    OBJ *o = &t->o[t->n++];
    memset(o, 0, sizeof(*o));
    o->h = next_handle++;
    for (CK_ULONG i = 0; i < n; i++) put(o, tmpl[i].type, tmpl[i].pValue, tmpl[i].ulValueLen);
    return o;
}

static void free_object(OBJ *o)
{
    for (int i = 0; i < o->n; i++) free(o->a[i].val);
    free(o->a);
}

static void close_session(SESSION *s)
{
    free(s->found);
    memset(s, 0, sizeof(*s));
}

/* A token pulled out or put back: its sessions are gone and its user is logged out. */
static void drop_sessions(TOKEN *t)
{
    for (int i = 0; i < 64; i++)
        if (ses[i].used && ses[i].slot == t->id) close_session(&ses[i]);
    t->logged = 0;
}

static void load(TOKEN *t)
{
    for (int i = 0; i < t->n; i++) free_object(&t->o[i]);
    free(t->o);
    t->o = NULL;
    t->n = 0;
    t->pinlen = strlen(DEFAULT_PIN);
    memcpy(t->pin, DEFAULT_PIN, t->pinlen);
    FILE *f = fopen(t->path, "r");
    char *line = NULL, *save, *w;
    size_t cap = 0;
    while (f && getline(&line, &cap, f) > 0) {
        if (!strncmp(line, "pin ", 4)) {
            for (t->pinlen = 0; line[4 + 2 * t->pinlen] > ' ' && t->pinlen < sizeof(t->pin); t->pinlen++)
                t->pin[t->pinlen] = nib(line[4 + 2 * t->pinlen]) << 4 | nib(line[5 + 2 * t->pinlen]);
        } else if (!strncmp(line, "obj", 3)) {
            OBJ *o = new_object(t, NULL, 0);
            for (w = strtok_r(line + 3, " \n", &save); w; w = strtok_r(NULL, " \n", &save)) {
                char *hex = strchr(w, '=');
                if (!hex) continue;
                CK_ULONG len = strlen(++hex) / 2;
                unsigned char *v = malloc(len + 1);
                for (CK_ULONG i = 0; i < len; i++) v[i] = nib(hex[2 * i]) << 4 | nib(hex[2 * i + 1]);
                put(o, strtoul(w, NULL, 16), v, len);
                free(v);
            }
        }
    }
    free(line);
    if (f) fclose(f);
}

static void save(TOKEN *t)
{
    char tmp[PATH_MAX + 8];
    snprintf(tmp, sizeof(tmp), "%s.tmp", t->path);
    FILE *f = fopen(tmp, "w");
    if (!f) return;
    fprintf(f, "pin ");
    for (CK_ULONG i = 0; i < t->pinlen; i++) fprintf(f, "%02x", t->pin[i]);
    for (int i = 0; i < t->n; i++) {
        fprintf(f, "\nobj");
        for (int j = 0; j < t->o[i].n; j++) {
            fprintf(f, " %lx=", t->o[i].a[j].type);
            for (CK_ULONG k = 0; k < t->o[i].a[j].len; k++) fprintf(f, "%02x", t->o[i].a[j].val[k]);
        }
    }
    fprintf(f, "\n");
    fclose(f);
    rename(tmp, t->path);
    stat(t->path, &t->st);
}

/* Follows the state file: gone means unplugged; new or changed by someone else means plugged in. */
static int check(TOKEN *t)
{
    struct stat st;
    if (stat(t->path, &st)) {
        if (t->present) drop_sessions(t);
        return t->present = 0;
    }
    if (!t->present || st.st_ino != t->st.st_ino || st.st_size != t->st.st_size
        || st.st_mtim.tv_sec != t->st.st_mtim.tv_sec || st.st_mtim.tv_nsec != t->st.st_mtim.tv_nsec) {
        drop_sessions(t);
        load(t);
        t->st = st;
    }
    return t->present = 1;
}

static void scan(void)
{
    char dir[1024];
    snprintf(dir, sizeof(dir), "%s/.gardelix/tokens", getenv("HOME") ? getenv("HOME") : ".");
    DIR *d = opendir(dir);
    struct dirent *e;
    while (d && (e = readdir(d))) {
        size_t len = strlen(e->d_name), i;
        if (len <= strlen(EXT) || strcmp(e->d_name + len - strlen(EXT), EXT) || len - strlen(EXT) >= sizeof(tok[0].serial)) continue;
        for (i = 0; i < ntok && strncmp(tok[i].serial, e->d_name, len - strlen(EXT)); i++);
        if (i == ntok && ntok < 32) {
            TOKEN *t = &tok[ntok++];
            memcpy(t->serial, e->d_name, len - strlen(EXT));
            snprintf(t->path, sizeof(t->path), "%s/%s", dir, e->d_name);
            uint32_t h = 2166136261u;
            for (const char *c = t->serial; *c; c++) h = (h ^ (unsigned char)*c) * 16777619u;
            t->id = h;
        }
    }
    if (d) closedir(d);
    for (int i = 0; i < ntok; i++) check(&tok[i]);
}

static TOKEN *slot_token(CK_SLOT_ID id)
{
    for (int i = 0; i < ntok; i++)
        if (tok[i].id == id) return check(&tok[i]) ? &tok[i] : NULL;
    return NULL;
}

static CK_RV session(CK_SESSION_HANDLE h, SESSION **s, TOKEN **t)
{
    if (!inits) return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (h < 1 || h > 64 || !ses[h - 1].used) return CKR_SESSION_HANDLE_INVALID;
    *s = &ses[h - 1];
    if (!(*t = slot_token((*s)->slot))) return CKR_DEVICE_REMOVED;
    return (*s)->used ? CKR_OK : CKR_SESSION_HANDLE_INVALID;
}

static EVP_PKEY *private_key(OBJ *o)
{
    ATTR *a = attr(o, CKA_VALUE);
    const unsigned char *p = a ? a->val : NULL;
    EVP_PKEY *k = p ? d2i_AutoPrivateKey(NULL, &p, a->len) : NULL;
    ERR_clear_error();
    return k;
}

static CK_RV notsup(void) { return CKR_FUNCTION_NOT_SUPPORTED; }

CK_RV C_Initialize(CK_VOID_PTR args)
{
    LOCK;
    if (!eng && (eng = ENGINE_by_id("gost")) && ENGINE_init(eng)) ENGINE_set_default(eng, ENGINE_METHOD_ALL);
    if (!eng) return CKR_GENERAL_ERROR;
    /* Every PKCS11Token of the program loads the driver: each C_Initialize counts, and only the
       last C_Finalize closes the sessions. */
    return inits++ ? CKR_CRYPTOKI_ALREADY_INITIALIZED : CKR_OK;
}

CK_RV C_Finalize(CK_VOID_PTR reserved)
{
    LOCK;
    if (!inits) return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (!--inits)
        for (int i = 0; i < ntok; i++) drop_sessions(&tok[i]);
    return CKR_OK;
}

CK_RV C_GetInfo(CK_INFO_PTR info)
{
    memset(info, 0, sizeof(*info));
    info->cryptokiVersion = (CK_VERSION){ 2, 20 };
    pad(info->manufacturerID, MANUFACTURER, 32);
    pad(info->libraryDescription, MODEL " PKCS#11", 32);
    info->libraryVersion = (CK_VERSION)VERSION;
    return CKR_OK;
}

CK_RV C_GetSlotList(CK_BBOOL present, CK_SLOT_ID_PTR list, CK_ULONG_PTR count)
{
    LOCK;
    if (!inits) return CKR_CRYPTOKI_NOT_INITIALIZED;
    scan();
    CK_ULONG n = 0;
    for (int i = 0; i < ntok; i++)
        if (tok[i].present) {
            if (list && n < *count) list[n] = tok[i].id;
            n++;
        }
    CK_RV rv = list && n > *count ? CKR_BUFFER_TOO_SMALL : CKR_OK;
    *count = n;
    return rv;
}

static void reader_name(TOKEN *t, char *buf, size_t n) { snprintf(buf, n, READER " [%08lX]", t->id); }

CK_RV C_GetSlotInfo(CK_SLOT_ID id, CK_SLOT_INFO_PTR info)
{
    LOCK;
    TOKEN *t = inits ? slot_token(id) : NULL;
    if (!t) return inits ? CKR_SLOT_ID_INVALID : CKR_CRYPTOKI_NOT_INITIALIZED;
    char name[65];
    reader_name(t, name, sizeof(name));
    memset(info, 0, sizeof(*info));
    pad(info->slotDescription, name, 64);
    pad(info->manufacturerID, MANUFACTURER, 32);
    info->flags = CKF_TOKEN_PRESENT | CKF_REMOVABLE_DEVICE | CKF_HW_SLOT;
    info->hardwareVersion = info->firmwareVersion = (CK_VERSION){ 1, 0 };
    return CKR_OK;
}

CK_RV C_GetTokenInfo(CK_SLOT_ID id, CK_TOKEN_INFO_PTR info)
{
    LOCK;
    TOKEN *t = inits ? slot_token(id) : NULL;
    if (!t) return inits ? CKR_SLOT_ID_INVALID : CKR_CRYPTOKI_NOT_INITIALIZED;
    CK_ULONG n = 0;
    for (int i = 0; i < 64; i++) n += ses[i].used && ses[i].slot == id;
    memset(info, 0, sizeof(*info));
    pad(info->label, MODEL, 32);
    pad(info->manufacturerID, MANUFACTURER, 32);
    pad(info->model, MODEL, 16);
    pad(info->serialNumber, t->serial, 16);
    info->flags = CKF_RNG | CKF_LOGIN_REQUIRED | CKF_USER_PIN_INITIALIZED | CKF_TOKEN_INITIALIZED;
    info->ulMaxSessionCount = info->ulMaxRwSessionCount = CK_EFFECTIVELY_INFINITE;
    info->ulSessionCount = info->ulRwSessionCount = n;
    info->ulMaxPinLen = sizeof(t->pin) - 1;
    info->ulMinPinLen = 1;
    info->ulTotalPublicMemory = info->ulFreePublicMemory = CK_UNAVAILABLE_INFORMATION;
    info->ulTotalPrivateMemory = info->ulFreePrivateMemory = CK_UNAVAILABLE_INFORMATION;
    info->hardwareVersion = info->firmwareVersion = (CK_VERSION){ 1, 0 };
    memset(info->utcTime, ' ', 16);
    return CKR_OK;
}

CK_RV C_OpenSession(CK_SLOT_ID id, CK_FLAGS flags, CK_VOID_PTR app, CK_NOTIFY notify, CK_SESSION_HANDLE_PTR h)
{
    LOCK;
    if (!inits) return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (!slot_token(id)) return CKR_SLOT_ID_INVALID;
    if (!(flags & CKF_SERIAL_SESSION)) return CKR_SESSION_PARALLEL_NOT_SUPPORTED;
    for (int i = 0; i < 64; i++)
        if (!ses[i].used) {
            ses[i] = (SESSION){ .used = 1, .slot = id, .flags = flags };
            *h = i + 1;
            return CKR_OK;
        }
    return CKR_SESSION_COUNT;
}

CK_RV C_CloseSession(CK_SESSION_HANDLE h)
{
    LOCK;
    SESSION_OR_RETURN(h);
    close_session(s);
    int left = 0;
    for (int i = 0; i < 64; i++) left += ses[i].used && ses[i].slot == t->id;
    if (!left) t->logged = 0;
    return CKR_OK;
}

CK_RV C_CloseAllSessions(CK_SLOT_ID id)
{
    LOCK;
    TOKEN *t = inits ? slot_token(id) : NULL;
    if (!t) return inits ? CKR_SLOT_ID_INVALID : CKR_CRYPTOKI_NOT_INITIALIZED;
    drop_sessions(t);
    return CKR_OK;
}

CK_RV C_GetSessionInfo(CK_SESSION_HANDLE h, CK_SESSION_INFO_PTR info)
{
    LOCK;
    SESSION_OR_RETURN(h);
    int rw = (s->flags & CKF_RW_SESSION) != 0;
    info->slotID = s->slot;
    info->state = t->logged ? (rw ? CKS_RW_USER_FUNCTIONS : CKS_RO_USER_FUNCTIONS) : (rw ? CKS_RW_PUBLIC_SESSION : CKS_RO_PUBLIC_SESSION);
    info->flags = s->flags;
    info->ulDeviceError = 0;
    return CKR_OK;
}

CK_RV C_Login(CK_SESSION_HANDLE h, CK_USER_TYPE user, CK_UTF8CHAR_PTR pin, CK_ULONG len)
{
    LOCK;
    SESSION_OR_RETURN(h);
    if (user != CKU_USER) return CKR_USER_TYPE_INVALID;
    if (t->logged) return CKR_USER_ALREADY_LOGGED_IN;
    if (len != t->pinlen || (len && memcmp(pin, t->pin, len))) return CKR_PIN_INCORRECT;
    t->logged = 1;
    return CKR_OK;
}

CK_RV C_Logout(CK_SESSION_HANDLE h)
{
    LOCK;
    SESSION_OR_RETURN(h);
    if (!t->logged) return CKR_USER_NOT_LOGGED_IN;
    t->logged = 0;
    return CKR_OK;
}

CK_RV C_SetPIN(CK_SESSION_HANDLE h, CK_UTF8CHAR_PTR old, CK_ULONG oldlen, CK_UTF8CHAR_PTR pin, CK_ULONG len)
{
    LOCK;
    SESSION_OR_RETURN(h);
    if (!(s->flags & CKF_RW_SESSION)) return CKR_SESSION_READ_ONLY;
    if (oldlen != t->pinlen || (oldlen && memcmp(old, t->pin, oldlen))) return CKR_PIN_INCORRECT;
    if (!len || len >= sizeof(t->pin)) return CKR_PIN_LEN_RANGE;
    memcpy(t->pin, pin, t->pinlen = len);
    save(t);
    return CKR_OK;
}

CK_RV C_CreateObject(CK_SESSION_HANDLE h, CK_ATTRIBUTE_PTR tmpl, CK_ULONG n, CK_OBJECT_HANDLE_PTR ph)
{
    LOCK;
    SESSION_OR_RETURN(h);
    if (!(s->flags & CKF_RW_SESSION)) return CKR_SESSION_READ_ONLY;
    OBJ *o = new_object(t, tmpl, n);
    if (!attr(o, CKA_CLASS) || !visible(t, o)) {
        rv = attr(o, CKA_CLASS) ? CKR_USER_NOT_LOGGED_IN : CKR_TEMPLATE_INCOMPLETE;
        free_object(o);
        t->n--;
        return rv;
    }
    *ph = o->h;
    save(t);
    return CKR_OK;
}

CK_RV C_DestroyObject(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE oh)
{
    LOCK;
    SESSION_OR_RETURN(h);
    if (!(s->flags & CKF_RW_SESSION)) return CKR_SESSION_READ_ONLY;
    OBJ *o = object(t, oh, -1);
    if (!o) return CKR_OBJECT_HANDLE_INVALID;
    free_object(o);
    memmove(o, o + 1, (t->o + --t->n - o) * sizeof(OBJ));
    save(t);
    return CKR_OK;
}

CK_RV C_GetAttributeValue(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE oh, CK_ATTRIBUTE_PTR tmpl, CK_ULONG n)
{
    LOCK;
    SESSION_OR_RETURN(h);
    OBJ *o = object(t, oh, -1);
    if (!o) return CKR_OBJECT_HANDLE_INVALID;
    for (CK_ULONG i = 0; i < n; i++) {
        ATTR *a = attr(o, tmpl[i].type);
        if (!a || (tmpl[i].type == CKA_VALUE && ulong_attr(o, CKA_CLASS) == CKO_PRIVATE_KEY)) {
            rv = a ? CKR_ATTRIBUTE_SENSITIVE : CKR_ATTRIBUTE_TYPE_INVALID;
            tmpl[i].ulValueLen = CK_UNAVAILABLE_INFORMATION;
        } else if (!tmpl[i].pValue) tmpl[i].ulValueLen = a->len;
        else if (tmpl[i].ulValueLen < a->len) {
            rv = CKR_BUFFER_TOO_SMALL;
            tmpl[i].ulValueLen = CK_UNAVAILABLE_INFORMATION;
        } else memcpy(tmpl[i].pValue, a->val, tmpl[i].ulValueLen = a->len);
    }
    return rv;
}

CK_RV C_SetAttributeValue(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE oh, CK_ATTRIBUTE_PTR tmpl, CK_ULONG n)
{
    LOCK;
    SESSION_OR_RETURN(h);
    if (!(s->flags & CKF_RW_SESSION)) return CKR_SESSION_READ_ONLY;
    OBJ *o = object(t, oh, -1);
    if (!o) return CKR_OBJECT_HANDLE_INVALID;
    for (CK_ULONG i = 0; i < n; i++) put(o, tmpl[i].type, tmpl[i].pValue, tmpl[i].ulValueLen);
    save(t);
    return CKR_OK;
}

CK_RV C_FindObjectsInit(CK_SESSION_HANDLE h, CK_ATTRIBUTE_PTR tmpl, CK_ULONG n)
{
    LOCK;
    SESSION_OR_RETURN(h);
    if (s->finding) return CKR_OPERATION_ACTIVE;
    s->found = malloc((t->n + 1) * sizeof(CK_OBJECT_HANDLE));
    s->nfound = s->pos = 0;
    s->finding = 1;
    for (int i = 0; i < t->n; i++) {
        CK_ULONG j = 0;
        for (ATTR *a; j < n && (a = attr(&t->o[i], tmpl[j].type)) && a->len == tmpl[j].ulValueLen
             && !memcmp(a->val, tmpl[j].pValue, a->len); j++);
        if (j == n && visible(t, &t->o[i])) s->found[s->nfound++] = t->o[i].h;
    }
    return CKR_OK;
}

CK_RV C_FindObjects(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE_PTR ph, CK_ULONG max, CK_ULONG_PTR count)
{
    LOCK;
    SESSION_OR_RETURN(h);
    if (!s->finding) return CKR_OPERATION_NOT_INITIALIZED;
    for (*count = 0; *count < max && s->pos < s->nfound; ) ph[(*count)++] = s->found[s->pos++];
    return CKR_OK;
}

CK_RV C_FindObjectsFinal(CK_SESSION_HANDLE h)
{
    LOCK;
    SESSION_OR_RETURN(h);
    if (!s->finding) return CKR_OPERATION_NOT_INITIALIZED;
    free(s->found);
    s->found = NULL;
    s->finding = 0;
    return CKR_OK;
}

static CK_ATTRIBUTE_PTR find_attr(CK_ATTRIBUTE_PTR tmpl, CK_ULONG n, CK_ATTRIBUTE_TYPE type)
{
    for (CK_ULONG i = 0; i < n; i++)
        if (tmpl[i].type == type) return &tmpl[i];
    return NULL;
}

/* GOST R 34.10 key pair: the parameter set from CKA_GOSTR3410_PARAMS; a 2012 (256 bit) key unless
   CKA_GOSTR3411_PARAMS names GOST R 34.11-94, then a 2001 key. The private key is kept as its
   PKCS#8 encoding in CKA_VALUE, which is never handed out. */
CK_RV C_GenerateKeyPair(CK_SESSION_HANDLE h, CK_MECHANISM_PTR mech, CK_ATTRIBUTE_PTR pub, CK_ULONG npub,
                        CK_ATTRIBUTE_PTR priv, CK_ULONG npriv, CK_OBJECT_HANDLE_PTR phpub, CK_OBJECT_HANDLE_PTR phpriv)
{
    LOCK;
    SESSION_OR_RETURN(h);
    if (!(s->flags & CKF_RW_SESSION)) return CKR_SESSION_READ_ONLY;
    if (mech->mechanism != CKM_GOSTR3410_KEY_PAIR_GEN) return CKR_MECHANISM_INVALID;
    if (!t->logged) return CKR_USER_NOT_LOGGED_IN;
    CK_ATTRIBUTE_PTR params = find_attr(pub, npub, CKA_GOSTR3410_PARAMS), hash = find_attr(pub, npub, CKA_GOSTR3411_PARAMS);
    if (!params) params = find_attr(priv, npriv, CKA_GOSTR3410_PARAMS);
    if (!hash) hash = find_attr(priv, npriv, CKA_GOSTR3411_PARAMS);
    if (!params) return CKR_TEMPLATE_INCOMPLETE;
    static const unsigned char gost94[] = { 6, 7, 0x2a, 0x85, 3, 2, 2, 0x1e, 1 };
    int nid = hash && hash->ulValueLen == sizeof(gost94) && !memcmp(hash->pValue, gost94, sizeof(gost94))
        ? NID_id_GostR3410_2001 : NID_id_GostR3410_2012_256;
    const unsigned char *p = params->pValue;
    ASN1_OBJECT *oid = d2i_ASN1_OBJECT(NULL, &p, params->ulValueLen);
    char paramset[64] = "";
    if (oid) OBJ_obj2txt(paramset, sizeof(paramset), oid, 1);
    ASN1_OBJECT_free(oid);
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new_id(nid, eng);
    EVP_PKEY *k = NULL;
    if (!ctx || EVP_PKEY_keygen_init(ctx) <= 0 || EVP_PKEY_CTX_ctrl_str(ctx, "paramset", paramset) <= 0 || EVP_PKEY_keygen(ctx, &k) <= 0) {
        EVP_PKEY_CTX_free(ctx);
        ERR_clear_error();
        return CKR_DOMAIN_PARAMS_INVALID;
    }
    EVP_PKEY_CTX_free(ctx);
    X509_PUBKEY *xpub = NULL;
    const unsigned char *point;
    int len;
    unsigned char *der = NULL;
    int derlen = i2d_PrivateKey(k, &der);
    X509_PUBKEY_set(&xpub, k);
    X509_PUBKEY_get0_param(NULL, &point, &len, NULL, xpub);
    CK_OBJECT_CLASS cpub = CKO_PUBLIC_KEY, cpriv = CKO_PRIVATE_KEY;
    CK_KEY_TYPE type = CKK_GOSTR3410;
    CK_BBOOL yes = CK_TRUE, no = CK_FALSE;
    new_object(t, pub, npub);
    OBJ *opriv = new_object(t, priv, npriv), *opub = opriv - 1;
    put(opub, CKA_CLASS, &cpub, sizeof(cpub));
    put(opub, CKA_VALUE, point + 2, len - 2); /* the key itself, without its OCTET STRING header */
    put(opriv, CKA_CLASS, &cpriv, sizeof(cpriv));
    put(opriv, CKA_VALUE, der, derlen);
    put(opriv, CKA_SENSITIVE, &yes, 1);
    if (!attr(opriv, CKA_PRIVATE)) put(opriv, CKA_PRIVATE, &yes, 1);
    if (!attr(opub, CKA_PRIVATE)) put(opub, CKA_PRIVATE, &no, 1);
    for (OBJ *o = opub; o; o = o == opub ? opriv : NULL) {
        put(o, CKA_KEY_TYPE, &type, sizeof(type));
        put(o, CKA_GOSTR3410_PARAMS, params->pValue, params->ulValueLen);
        if (hash) put(o, CKA_GOSTR3411_PARAMS, hash->pValue, hash->ulValueLen);
    }
    *phpub = opub->h;
    *phpriv = opriv->h;
    OPENSSL_free(der);
    X509_PUBKEY_free(xpub);
    EVP_PKEY_free(k);
    save(t);
    return CKR_OK;
}

/* Vendor call: PKCS#10 request for the key pair. dn, attrs and exts are arrays of UTF-8 strings,
   name then value (dnLen and the others count the strings); the subject entries are OID = value,
   the attributes OID = value, the extensions are given in OpenSSL's configuration syntax (name or
   OID = "critical,", "DER:..", "ASN1:.." or the extension's own text). The request is handed out
   in a buffer of the library, which the caller gives back through the free call. */
static CK_RV csr(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE hpub, char **dn, CK_ULONG dnLen, CK_BYTE_PTR *out, CK_ULONG_PTR outLen,
                 CK_OBJECT_HANDLE hpriv, char **attrs, CK_ULONG attrsLen, char **exts, CK_ULONG extsLen)
{
    LOCK;
    SESSION_OR_RETURN(h);
    OBJ *opriv = object(t, hpriv, CKO_PRIVATE_KEY);
    if (!opriv || !object(t, hpub, CKO_PUBLIC_KEY)) return t->logged ? CKR_KEY_HANDLE_INVALID : CKR_USER_NOT_LOGGED_IN;
    EVP_PKEY *k = private_key(opriv);
    X509_REQ *req = X509_REQ_new();
    STACK_OF(X509_EXTENSION) *sk = sk_X509_EXTENSION_new_null();
    X509V3_CTX ctx;
    X509V3_set_ctx(&ctx, NULL, NULL, req, NULL, 0);
    rv = k ? CKR_OK : CKR_KEY_HANDLE_INVALID;
    X509_REQ_set_version(req, 0);
    for (CK_ULONG i = 0; !rv && i + 1 < dnLen; i += 2)
        if (!X509_NAME_add_entry_by_txt(X509_REQ_get_subject_name(req), dn[i], MBSTRING_UTF8, (unsigned char *)dn[i + 1], -1, -1, 0))
            rv = CKR_ARGUMENTS_BAD;
    for (CK_ULONG i = 0; !rv && i + 1 < attrsLen; i += 2)
        if (!X509_REQ_add1_attr_by_txt(req, attrs[i], MBSTRING_UTF8, (unsigned char *)attrs[i + 1], -1))
            rv = CKR_ARGUMENTS_BAD;
    for (CK_ULONG i = 0; !rv && i + 1 < extsLen; i += 2) {
        if (!*exts[i + 1]) continue; /* an empty list (no key usages given) makes no extension */
        X509_EXTENSION *ext = X509V3_EXT_nconf(NULL, &ctx, exts[i], exts[i + 1]);
        if (!ext) rv = CKR_ARGUMENTS_BAD;
        else sk_X509_EXTENSION_push(sk, ext);
    }
    if (!rv && (!X509_REQ_set_pubkey(req, k) || (sk_X509_EXTENSION_num(sk) && !X509_REQ_add_extensions(req, sk))
                || !X509_REQ_sign(req, k, NULL) || (*outLen = i2d_X509_REQ(req, NULL)) <= 0))
        rv = CKR_FUNCTION_FAILED;
    if (!rv) {
        unsigned char *p = *out = malloc(*outLen);
        i2d_X509_REQ(req, &p);
    }
    sk_X509_EXTENSION_pop_free(sk, X509_EXTENSION_free);
    X509_REQ_free(req);
    EVP_PKEY_free(k);
    ERR_clear_error();
    return rv;
}

/* Vendor call: CMS (PKCS#7) signature of the data by the private key, with the certificate object
   as signer and the further certificate objects included; flags bit 0 makes it detached. */
static CK_RV sign(CK_SESSION_HANDLE h, CK_BYTE_PTR data, CK_ULONG len, CK_OBJECT_HANDLE hcert, CK_BYTE_PTR *out, CK_ULONG_PTR outLen,
                  CK_OBJECT_HANDLE hpriv, CK_OBJECT_HANDLE_PTR certs, CK_ULONG ncerts, CK_ULONG flags)
{
    LOCK;
    SESSION_OR_RETURN(h);
    OBJ *opriv = object(t, hpriv, CKO_PRIVATE_KEY), *ocert = object(t, hcert, CKO_CERTIFICATE);
    if (!opriv) return t->logged ? CKR_KEY_HANDLE_INVALID : CKR_USER_NOT_LOGGED_IN;
    if (!ocert || !attr(ocert, CKA_VALUE)) return CKR_OBJECT_HANDLE_INVALID;
    STACK_OF(X509) *chain = sk_X509_new_null();
    for (CK_ULONG i = 0; i < ncerts; i++) {
        OBJ *o = object(t, certs[i], CKO_CERTIFICATE);
        const unsigned char *p = o && attr(o, CKA_VALUE) ? attr(o, CKA_VALUE)->val : NULL;
        X509 *c = p ? d2i_X509(NULL, &p, attr(o, CKA_VALUE)->len) : NULL;
        if (c) sk_X509_push(chain, c);
    }
    const unsigned char *p = attr(ocert, CKA_VALUE)->val;
    X509 *cert = d2i_X509(NULL, &p, attr(ocert, CKA_VALUE)->len);
    EVP_PKEY *k = private_key(opriv);
    BIO *in = BIO_new_mem_buf(data, len);
    CMS_ContentInfo *cms = cert && k ? CMS_sign(cert, k, chain, in, CMS_BINARY | (flags & 1 ? CMS_DETACHED : 0)) : NULL;
    rv = cms && (*outLen = i2d_CMS_ContentInfo(cms, NULL)) > 0 ? CKR_OK : CKR_FUNCTION_FAILED;
    if (!rv) {
        unsigned char *q = *out = malloc(*outLen);
        i2d_CMS_ContentInfo(cms, &q);
    }
    CMS_ContentInfo_free(cms);
    BIO_free(in);
    EVP_PKEY_free(k);
    X509_free(cert);
    sk_X509_pop_free(chain, X509_free);
    ERR_clear_error();
    return rv;
}

static CK_RV free_buffer(CK_BYTE_PTR p)
{
    free(p);
    return CKR_OK;
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR list)
{
    LOCK;
    static CK_FUNCTION_LIST fl;
    void **entry = (void **)&fl.C_Initialize;
    for (size_t i = 0; i < (sizeof(fl) - offsetof(CK_FUNCTION_LIST, C_Initialize)) / sizeof(void *); i++)
        entry[i] = (void *)notsup;
    fl.version = (CK_VERSION){ 2, 20 };
    fl.C_Initialize = C_Initialize;
    fl.C_Finalize = C_Finalize;
    fl.C_GetInfo = C_GetInfo;
    fl.C_GetFunctionList = C_GetFunctionList;
    fl.C_GetSlotList = C_GetSlotList;
    fl.C_GetSlotInfo = C_GetSlotInfo;
    fl.C_GetTokenInfo = C_GetTokenInfo;
    fl.C_OpenSession = C_OpenSession;
    fl.C_CloseSession = C_CloseSession;
    fl.C_CloseAllSessions = C_CloseAllSessions;
    fl.C_GetSessionInfo = C_GetSessionInfo;
    fl.C_Login = C_Login;
    fl.C_Logout = C_Logout;
    fl.C_SetPIN = C_SetPIN;
    fl.C_CreateObject = C_CreateObject;
    fl.C_DestroyObject = C_DestroyObject;
    fl.C_GetAttributeValue = C_GetAttributeValue;
    fl.C_SetAttributeValue = C_SetAttributeValue;
    fl.C_FindObjectsInit = C_FindObjectsInit;
    fl.C_FindObjects = C_FindObjects;
    fl.C_FindObjectsFinal = C_FindObjectsFinal;
    fl.C_GenerateKeyPair = C_GenerateKeyPair;
    *list = &fl;
    return CKR_OK;
}

#ifdef TOKEN_JACARTA
/* The vendor table as GARDELIX reads it (src/Net/Pkcs11Interop/LowLevelAPI80/CK_JC_FUNCTION_LIST.cs). */
typedef struct {
    CK_VERSION version;
    void *JC_GetFunctionList, *JC_GetReaderProperties, *JC_SetLabel, *JC_GetISD, *JC_SD_SetMountPoint,
    *JC_SD_GetMountPoint, *JC_PKI_SetComplexity, *JC_PKI_GetComplexity, *JC_PKI_WipeCard,
    *JC_PKI_GetPINInfo, *JC_PKI_GetChallenge, *JC_PKI_UnlockUserPIN, *JC_PKI_BIO_GetSupported,
    *JC_PKI_BIO_GetFingerIndexes, *JC_PKI_BIO_GetFingerPublicData, *JC_PKI_BIO_SetFingerData,
    *JC_PKI_BIO_DeleteFinger, *JC_PKI_BIO_SetLibrary, *JC_CT1_InitPrng, *JC_CT1_DoTests,
    *JC_KT2_IsPersonalized, *JC_KT2_ReadExtInfo, *JC_KT2_CalcCheckSum, *JC_KT2_SetSignaturePIN,
    *JC_KT2_ChangeSignaturePIN, *JC_deprecated_3, *JC_deprecated_4, *JC_deprecated_0,
    *JC_AFT_GetReaderVersion, *JC_AFT_IsCardlessSupported, *JC_SWYX_Start, *JC_SWYX_Display,
    *JC_SWYX_Stop, *JC_AFT_InitCard, *JC_AFT_GetSerialNumber, *JC_AFT_InitUserPin,
    *JC_AFT_VerifyPin, *JC_AFT_ModifyPin, *JC_AFT_GetProperties, *JC_AFT_Personalize,
    *JC_AFT_GetPublicKey, *JC_AFT_EnterLocalPin, *JC_AFT_WriteLocalPin, *JC_AFT_EnterAndReadPin,
    *pkcs7Sign, *pkcs7Verify, *pkcs7VerifyHW, *pkcs7TrustedVerifyHW, *checkCertSignature,
    *pkcs7Parse, *pkcs7ParseEx, *certVerify, *createCSR, *createCSREx,
    *JC_CreateCertificateRequest, *verifyReq, *getCertificateAttribute, *verifyReqEx, *genCert,
    *genCertEx, *getCertificateInfo, *pkcs7SignEx, *getCertificateInfoEx, *freeBuffer,
    *useHardwareHash, *TLSEstablishConnectionBegin, *TLSEstablishConnectionContinue,
    *TLSGetPeerCertificate, *TLSGetPeerPublicKeyValue, *TLSEncodeData, *TLSDecodeData,
    *TLSCloseConnection, *JC_CT1_ReadPinCounters, *JC_DS_ReadPinCounters, *JC_WP_ReadExtInfo,
    *JC_WP_ReadValue, *JC_VT_LoadContainer, *JC_VT_UnloadContainer, *JC_VT_IsVirtual, *JC_SetLog,
    *JC_WP_ReadProductionInfo, *JC_CT1_SetAttributeValue, *JC_SL_ReadPassword,
    *JC_SL_WritePassword, *JC_F2_GetExtendedInfo, *JC_F2_SetLifeCycle, *JC_F2_Format,
    *JC_F2_SetISOSizes, *JC_CT1_UpgradeVascoFW, *JC_F2_GetMountChallenge, *JC_F2_MountPrivateDisks,
    *JC_F2_UmountPrivateDisks, *JC_F2_CreateMountResponse, *JC_F2_InitPartitionKey, *JC_F2_SetPUK,
    *JC_F2_SetPINPolicy, *JC_F2_SetDescription, *JC_F2_GetDescription, *JC_F2_RestoreState,
    *JC_F2_GetInitChallenge, *JC_F2_CreateInitResponse, *JC_F2_CreateMountResponseSW,
    *JC_F2_EnableISORewrite, *JC_F2_GetOfflineMountChallenge, *JC_F2_CreateOfflineMountResponse,
    *JC_F2_SetAuthorizationKey, *JC_SW_EncryptDecryptInit, *JC_SW_EncryptDecrypt,
    *JC_SW_EncryptDecryptUpdate, *JC_SW_EncryptDecryptFinal, *JC_iOS_GetLibVersion,
    *JC_iOS_GetDevFirmwareHardware, *JC_SW_DigestInit, *JC_SW_Digest, *JC_SW_DigestUpdate,
    *JC_SW_DigestFinal, *JC_GetVersionInfo, *JC_deprecated_1, *JC_PKI_ReadPinCounters,
    *JC_KT2_CreateUnlockChallenge, *JC_deprecated_5, *JC_KT2_UnlockWithResponse,
    *JC_KT2_GetTimeoutUnlockInfo, *JC_deprecated_2, *JC_KT2_UnlockWithTimeout, *JC_KT2_InitToken,
    *JC_PJ_SetUserPinPolicy, *JC_PJ_GetUserPinPolicy, *JC_PJ_InitToken, *JC_PJ_GetPinCounters,
    *JC_PJ_Unlock, *JC_PJ_GetCapabilities, *JC_PJ_GetInitParams, *JC_SWYX_StartEx,
    *JC_PJ_UnlockInit, *JC_deprecated_6, *JC_GetTokenInfo, *JC_PJ_ChangeAppletKey, *JC_PJ_InitPIN,
    *JC_F2_GetLoggingInfo, *JC_F2_ClearLog, *JC_F2_ReadNSDLog, *JC_F2_ReadCCIDLog,
    *JC_F2_ReadSecureLog, *JC_F2_WriteSecureLog, *JC_F2_GetLogSizes, *JC_DSS_Sign,
    *JC_GetReaderPropertiesEx, *JC_SetNotificationCallback;
} CK_JC_FUNCTION_LIST;

/* Vendor call (the JC_GetReaderProperties entry): the serial of the token in the reader of that
   name (a slot description), as text; *len is the buffer size in, the text length out. */
static CK_RV reader_serial(const char *reader, CK_BYTE_PTR serial, CK_ULONG_PTR len)
{
    LOCK;
    if (!inits) return CKR_CRYPTOKI_NOT_INITIALIZED;
    char name[65];
    for (int i = 0; i < ntok; i++) {
        reader_name(&tok[i], name, sizeof(name));
        if (strcmp(name, reader) || !check(&tok[i])) continue;
        CK_ULONG n = strlen(tok[i].serial);
        if (*len < n) return *len = n, CKR_BUFFER_TOO_SMALL;
        memcpy(serial, tok[i].serial, *len = n);
        return CKR_OK;
    }
    return CKR_SLOT_ID_INVALID;
}

CK_RV JC_GetFunctionList(CK_JC_FUNCTION_LIST **list)
{
    static CK_JC_FUNCTION_LIST jc = { VERSION, .JC_GetFunctionList = JC_GetFunctionList, .JC_GetReaderProperties = reader_serial,
                                      .pkcs7Sign = sign, .createCSR = csr, .freeBuffer = free_buffer };
    *list = &jc;
    return CKR_OK;
}
#else
/* The vendor table as GARDELIX reads it (src/Net/Pkcs11Interop/LowLevelAPI80/CK_EX_FUNCTION_LIST.cs). */
typedef struct {
    CK_VERSION version;
    void *C_EX_GetFunctionListExtended, *C_EX_InitToken, *C_EX_GetTokenInfoExtended,
    *C_EX_UnblockUserPIN, *C_EX_SetTokenName, *C_EX_SetLicense, *C_EX_GetLicense,
    *C_EX_GetCertificateInfoText, *C_EX_PKCS7Sign, *C_EX_CreateCSR, *C_EX_FreeBuffer,
    *C_EX_GetTokenName, *C_EX_SetLocalPIN, *C_EX_LoadActivationKey, *C_EX_SetActivationPassword,
    *C_EX_GetVolumesInfo, *C_EX_GetDriveSize, *C_EX_ChangeVolumeAttributes, *C_EX_FormatDrive,
    *C_EX_TokenManage, *C_EX_GenerateActivationPassword, *C_EX_GetJournal, *C_EX_SignInvisibleInit,
    *C_EX_SignInvisible, *C_EX_SlotManage, *C_EX_WrapKey, *C_EX_UnwrapKey;
} CK_FUNCTION_LIST_EXTENDED;

CK_RV C_EX_GetFunctionListExtended(CK_FUNCTION_LIST_EXTENDED **list)
{
    static CK_FUNCTION_LIST_EXTENDED ex = { VERSION, .C_EX_GetFunctionListExtended = C_EX_GetFunctionListExtended,
                                            .C_EX_PKCS7Sign = sign, .C_EX_CreateCSR = csr, .C_EX_FreeBuffer = free_buffer };
    *list = &ex;
    return CKR_OK;
}
#endif
