/* Stand-in for the Windows API DLLs that SigUtil calls (kernel32's OutputDebugString, advapi32's
   key containers and crypt32's certificate stores and decoding), loaded through the dllmap in
   SigUtil.dll.config. It works on the stores that Mono itself keeps, so that .NET's X509Store and
   RSACryptoServiceProvider see the same certificates and keys:
     certificates  $XDG_CONFIG_HOME (or ~/.config)/.mono/certs/My (MY) and .../Trust (ROOT), one DER *.cer a certificate
     key pairs     .../.mono/keypairs (the machine's: /usr/share/.mono/keypairs), one [type][guid][key number].xml a key,
                   guid being the MD5 of the container's name written as a .NET Guid
   ASN.1 and X.509 parsing is handed on to OpenSSL's libcrypto. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <dirent.h>
#include <errno.h>
#include <unistd.h>
#include <sys/stat.h>
#include <openssl/asn1.h>
#include <openssl/bn.h>
#include <openssl/core_names.h>
#include <openssl/evp.h>
#include <openssl/objects.h>
#include <openssl/x509.h>
#include <openssl/x509v3.h>

typedef int BOOL;
typedef uint16_t WCHAR;

/* ---- kernel32 ---- */

void OutputDebugString(const char *message)
{
    fprintf(stderr, "%s\n", message ? message : "");
    fflush(stderr);
}

/* ---- helpers ---- */

static char *utf16_to_utf8(const WCHAR *s)
{
    size_t n = 0, o = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

static void mkdirs(const char *path)
{
    char buf[4096];
    snprintf(buf, sizeof buf, "%s", path);
    for (char *p = buf + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(buf, 0700); *p = '/'; }
    mkdir(buf, 0700);
}

/* Where Mono keeps the user's files: $XDG_CONFIG_HOME, else ~/.config, then .mono/<sub>. */
static void mono_dir(char *out, size_t size, const char *sub, BOOL machine)
{
    const char *config = getenv("XDG_CONFIG_HOME");
    if (machine)
        snprintf(out, size, "/usr/share/.mono/%s", sub);
    else if (config && *config)
        snprintf(out, size, "%s/.mono/%s", config, sub);
    else
        snprintf(out, size, "%s/.config/.mono/%s", getenv("HOME") ? getenv("HOME") : ".", sub);
}

static unsigned char *read_file(const char *path, long *length)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *length = ftell(f);
    rewind(f);
    unsigned char *data = malloc(*length + 1);
    if (fread(data, 1, *length, f) != (size_t)*length) { free(data); data = NULL; }
    else data[*length] = 0;
    fclose(f);
    return data;
}

static BOOL write_file(const char *path, const void *data, size_t length)
{
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    BOOL ok = fwrite(data, 1, length, f) == length;
    return fclose(f) == 0 && ok;
}

/* The names in dir ending with suffix, sorted; returns the count. */
static int list_dir(const char *dir, const char *suffix, char ***names)
{
    struct dirent **entries;
    int n = scandir(dir, &entries, NULL, alphasort), count = 0;
    *names = NULL;
    if (n < 0) return 0;
    *names = malloc(sizeof(char *) * (n + 1));
    for (int i = 0; i < n; i++) {
        size_t len = strlen(entries[i]->d_name), slen = strlen(suffix);
        if (len > slen && strcmp(entries[i]->d_name + len - slen, suffix) == 0)
            (*names)[count++] = strdup(entries[i]->d_name);
        free(entries[i]);
    }
    free(entries);
    return count;
}

static void free_names(char **names, int count)
{
    for (int i = 0; i < count; i++) free(names[i]);
    free(names);
}

/* The container name as Mono hashes it: MD5 of its UTF-8 bytes written as a .NET Guid. */
static void container_guid(const char *name, char out[37])
{
    unsigned char h[16];
    EVP_Digest(name, strlen(name), h, NULL, EVP_md5(), NULL);
    sprintf(out, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
            h[3], h[2], h[1], h[0], h[5], h[4], h[7], h[6], h[8], h[9], h[10], h[11], h[12], h[13], h[14], h[15]);
}

static void to_hex(const unsigned char *data, size_t length, char *out)
{
    for (size_t i = 0; i < length; i++) sprintf(out + 2 * i, "%02X", data[i]);
}

/* Length of the DER element at p (header and content), or 0. */
static long der_length(const unsigned char *p, long max)
{
    const unsigned char *q = p;
    long length;
    int tag, cls;
    if (max <= 0 || (ASN1_get_object(&q, &length, &tag, &cls, max) & 0x80)) return 0;
    return (q - p) + length;
}

/* The to-be-signed part of a signed structure SEQUENCE { toBeSigned, AlgorithmIdentifier, BIT STRING }:
   its start, its length in *tbs_length (0 when it is not DER), and the end of the outer content in *end. */
static const unsigned char *signed_tbs(const unsigned char *der, long length, long *tbs_length, const unsigned char **end)
{
    const unsigned char *p = der;
    long content;
    int tag, cls;
    *tbs_length = 0;
    if (ASN1_get_object(&p, &content, &tag, &cls, length) & 0x80) return der;
    *end = p + content;
    *tbs_length = der_length(p, content);
    return p;
}

/* ---- crypt32: certificate stores ---- */

#define CERT_STORE_PROV_SYSTEM 10
#define CERT_SYSTEM_STORE_CURRENT_USER 0x00010000
#define CERT_KEY_PROV_INFO_PROP_ID 2
#define CERT_STORE_ADD_REPLACE_EXISTING 3
#define CERT_FIND_ISSUER_STR 0x00080004
#define CRYPT_MACHINE_KEYSET 0x20

typedef struct {
    WCHAR *pwszContainerName;
    WCHAR *pwszProvName;
    uint32_t dwProvType;
    uint32_t dwFlags;
    uint32_t cProvParam;
    void *rgProvParam;
    uint32_t dwKeySpec;
} CRYPT_KEY_PROV_INFO;

typedef struct {
    char dir[4096];
} STORE;

typedef struct {
    /* CERT_CONTEXT as SigUtil reads it */
    uint32_t dwCertEncodingType;
    unsigned char *pbCertEncoded;
    uint32_t cbCertEncoded;
    void *pCertInfo;
    STORE *hCertStore;
    /* the stand-in's own: the file it came from, the linked key container */
    char *file;
    char *container;
    uint32_t provType, provFlags, keySpec;
} CERT_CONTEXT;

void *CertOpenStore(intptr_t provider, intptr_t encoding, intptr_t hCryptProv, uint32_t flags, const WCHAR *name)
{
    if (provider != CERT_STORE_PROV_SYSTEM || !(flags & CERT_SYSTEM_STORE_CURRENT_USER) || !name) {
        errno = EINVAL;
        return NULL;
    }
    char *store = utf16_to_utf8(name), sub[4200];
    const char *folder = strcasecmp(store, "MY") == 0 ? "My" : strcasecmp(store, "ROOT") == 0 ? "Trust" : store;
    snprintf(sub, sizeof sub, "certs/%s", folder);
    free(store);
    STORE *s = calloc(1, sizeof(STORE));
    mono_dir(s->dir, sizeof s->dir, sub, 0);
    mkdirs(s->dir);
    return s;
}

BOOL CertCloseStore(STORE *store, uint32_t flags)
{
    free(store);
    return 1;
}

static CERT_CONTEXT *new_context(const unsigned char *data, uint32_t length, STORE *store, const char *file)
{
    const unsigned char *p = data;
    X509 *x = d2i_X509(NULL, &p, length);
    if (!x) { errno = EINVAL; return NULL; }
    X509_free(x);
    CERT_CONTEXT *ctx = calloc(1, sizeof(CERT_CONTEXT));
    ctx->dwCertEncodingType = 1;
    ctx->pbCertEncoded = malloc(length);
    memcpy(ctx->pbCertEncoded, data, length);
    ctx->cbCertEncoded = length;
    ctx->hCertStore = store;
    ctx->file = file ? strdup(file) : NULL;
    return ctx;
}

CERT_CONTEXT *CertCreateCertificateContext(uint32_t encoding, const unsigned char *data, uint32_t length)
{
    return new_context(data, length, NULL, NULL);
}

BOOL CertFreeCertificateContext(CERT_CONTEXT *ctx)
{
    if (ctx) {
        free(ctx->pbCertEncoded);
        free(ctx->file);
        free(ctx->container);
        free(ctx);
    }
    return 1;
}

BOOL CertSetCertificateContextProperty(CERT_CONTEXT *ctx, uint32_t propId, uint32_t flags, const CRYPT_KEY_PROV_INFO *info)
{
    if (propId != CERT_KEY_PROV_INFO_PROP_ID || !info || !info->pwszContainerName) {
        errno = EINVAL;
        return 0;
    }
    free(ctx->container);
    ctx->container = utf16_to_utf8(info->pwszContainerName);
    ctx->provType = info->dwProvType;
    ctx->provFlags = info->dwFlags;
    ctx->keySpec = info->dwKeySpec;
    return 1;
}

/* The certificate's hash as Mono computes it: its to-be-signed part hashed with the digest of its own
   signature algorithm. Mono names a store certificate's key container by this hash in hex. */
static BOOL mono_cert_hash(X509 *x, const unsigned char *der, long length, char *hex)
{
    int md_nid;
    const EVP_MD *md;
    unsigned char hash[EVP_MAX_MD_SIZE];
    unsigned int hash_length;
    const unsigned char *end;
    long tbs_length;
    const unsigned char *tbs = signed_tbs(der, length, &tbs_length, &end);
    if (!tbs_length) return 0;
    if (!OBJ_find_sigid_algs(X509_get_signature_nid(x), &md_nid, NULL) || !(md = EVP_get_digestbynid(md_nid)))
        return 0;
    EVP_Digest(tbs, tbs_length, hash, &hash_length, md, NULL);
    to_hex(hash, hash_length, hex);
    return 1;
}

/* Gives the certificate the linked container's key where Mono's X509Store looks for it: a copy of the
   container's key pair under the container named by the certificate's hash, key number -1. */
static void link_key(CERT_CONTEXT *ctx, X509 *x)
{
    char dir[4096], path[8300], guid[37], hex[2 * EVP_MAX_MD_SIZE + 1], linked[37];
    long length;
    mono_dir(dir, sizeof dir, "keypairs", ctx->provFlags & CRYPT_MACHINE_KEYSET);
    container_guid(ctx->container, guid);
    snprintf(path, sizeof path, "%s/[%u][%s][%u].xml", dir, ctx->provType, guid, ctx->keySpec);
    char *xml = (char *)read_file(path, &length);
    if (!xml || !mono_cert_hash(x, ctx->pbCertEncoded, ctx->cbCertEncoded, hex)) { free(xml); return; }
    container_guid(hex, linked);
    char *name = strstr(xml, guid);
    if (name) memcpy(name, linked, 36);
    snprintf(path, sizeof path, "%s/[1][%s][-1].xml", dir, linked);
    write_file(path, xml, length);
    free(xml);
}

BOOL CertAddCertificateContextToStore(STORE *store, CERT_CONTEXT *ctx, uint32_t disposition, CERT_CONTEXT **added)
{
    if (disposition != CERT_STORE_ADD_REPLACE_EXISTING) { errno = EINVAL; return 0; }
    const unsigned char *p = ctx->pbCertEncoded;
    X509 *x = d2i_X509(NULL, &p, ctx->cbCertEncoded);
    char **names, path[8300], file[300] = "", hex[2 * EVP_MAX_MD_SIZE + 1];
    int count = list_dir(store->dir, ".cer", &names);
    long length;
    for (int i = 0; i < count; i++) {   /* the same certificate is replaced */
        snprintf(path, sizeof path, "%s/%s", store->dir, names[i]);
        unsigned char *data = read_file(path, &length);
        if (data && length == ctx->cbCertEncoded && memcmp(data, ctx->pbCertEncoded, length) == 0) unlink(path);
        free(data);
    }
    free_names(names, count);
    /* named as Mono's X509Store names it, so that its Remove finds it */
    const ASN1_OCTET_STRING *ski = X509_get0_subject_key_id(x);
    if (ski && ski->length < 100) {
        to_hex(ski->data, ski->length, hex);
        snprintf(file, sizeof file, "ski-%s.cer", hex);
    } else if (mono_cert_hash(x, ctx->pbCertEncoded, ctx->cbCertEncoded, hex)) {
        snprintf(file, sizeof file, "tbp-%s.cer", hex);
    }
    snprintf(path, sizeof path, "%s/%s", store->dir, file);
    BOOL ok = *file && write_file(path, ctx->pbCertEncoded, ctx->cbCertEncoded);
    if (ok && ctx->container) link_key(ctx, x);
    if (ok && added) *added = new_context(ctx->pbCertEncoded, ctx->cbCertEncoded, store, file);
    X509_free(x);
    return ok;
}

/* The issuer's attribute values joined by ", ". */
static char *issuer_text(X509 *x)
{
    X509_NAME *name = X509_get_issuer_name(x);
    size_t size = 1;
    char *text = calloc(1, 1);
    for (int i = 0; i < X509_NAME_entry_count(name); i++) {
        unsigned char *value;
        int length = ASN1_STRING_to_UTF8(&value, X509_NAME_ENTRY_get_data(X509_NAME_get_entry(name, i)));
        if (length < 0) continue;
        text = realloc(text, size + length + 2);
        if (size > 1) strcat(text, ", ");
        strncat(text, (char *)value, length);
        size += length + 2;
        OPENSSL_free(value);
    }
    return text;
}

/* Walks the store's certificates in file-name order, after prev (which it frees). */
CERT_CONTEXT *CertFindCertificateInStore(STORE *store, uint32_t encoding, uint32_t findFlags, uint32_t findType,
                                         const WCHAR *findPara, CERT_CONTEXT *prev)
{
    CERT_CONTEXT *found = NULL;
    if (findType != CERT_FIND_ISSUER_STR || !findPara) { CertFreeCertificateContext(prev); errno = EINVAL; return NULL; }
    char *wanted = utf16_to_utf8(findPara), **names, path[8300];
    int count = list_dir(store->dir, ".cer", &names);
    for (int i = 0; i < count && !found; i++) {
        if (prev && prev->file && strcmp(names[i], prev->file) <= 0) continue;
        snprintf(path, sizeof path, "%s/%s", store->dir, names[i]);
        long length;
        unsigned char *data = read_file(path, &length);
        const unsigned char *p = data;
        X509 *x = data ? d2i_X509(NULL, &p, length) : NULL;
        if (x) {
            char *issuer = issuer_text(x);
            if (strcasestr(issuer, wanted)) found = new_context(data, length, store, names[i]);
            free(issuer);
            X509_free(x);
        }
        free(data);
    }
    free_names(names, count);
    free(wanted);
    CertFreeCertificateContext(prev);
    if (!found) errno = ENOENT;
    return found;
}

/* ---- crypt32: decoding ---- */

#define X509_CERT 1
#define RSA_CSP_PUBLICKEYBLOB 19

typedef struct { uint32_t cbData; unsigned char *pbData; } CRYPT_BLOB;
typedef struct {
    CRYPT_BLOB ToBeSigned;
    struct { char *pszObjId; CRYPT_BLOB Parameters; } SignatureAlgorithm;
    struct { uint32_t cbData; unsigned char *pbData; uint32_t cUnusedBits; } Signature;
} CERT_SIGNED_CONTENT_INFO;

typedef struct {
    uint8_t bType, bVersion;
    uint16_t reserved;
    uint32_t aiKeyAlg;
    uint32_t magic, bitlen, pubexp;
} PUBKEYBLOBHEADERS;

/* Hands out the decoded size, or fails when the caller's buffer is too small; true: fill it in. */
static int size_check(void *out, uint32_t *outLength, size_t needed, BOOL *result)
{
    BOOL enough = out && *outLength >= needed;
    *result = !out || enough;
    if (out && !enough) errno = ERANGE;
    *outLength = needed;
    return enough;
}

static BOOL decode_public_key(const unsigned char *der, uint32_t length, unsigned char *out, uint32_t *outLength)
{
    BIGNUM *n = NULL, *e = NULL;
    EVP_PKEY *key = d2i_PublicKey(EVP_PKEY_RSA, NULL, &der, length);
    BOOL result = 0;
    if (key && EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_RSA_N, &n) && EVP_PKEY_get_bn_param(key, OSSL_PKEY_PARAM_RSA_E, &e)) {
        int bytes = BN_num_bytes(n);
        if (size_check(out, outLength, sizeof(PUBKEYBLOBHEADERS) + bytes, &result)) {
            PUBKEYBLOBHEADERS h = { 6 /* PUBLICKEYBLOB */, 2, 0, 0xA400 /* CALG_RSA_KEYX */,
                                    0x31415352 /* "RSA1" */, bytes * 8, (uint32_t)BN_get_word(e) };
            memcpy(out, &h, sizeof h);
            BN_bn2lebinpad(n, out + sizeof h, bytes);
        }
    } else errno = EINVAL;
    BN_free(n);
    BN_free(e);
    EVP_PKEY_free(key);
    return result;
}

/* A signed structure: SEQUENCE { toBeSigned, AlgorithmIdentifier, BIT STRING }. */
static BOOL decode_signed(const unsigned char *der, uint32_t length, unsigned char *out, uint32_t *outLength)
{
    const unsigned char *end, *alg_p, *sig_p;
    long tbs_length;
    BOOL result = 0;
    const unsigned char *p = signed_tbs(der, length, &tbs_length, &end);
    alg_p = p + tbs_length;
    X509_ALGOR *alg = tbs_length ? d2i_X509_ALGOR(NULL, &alg_p, end - (p + tbs_length)) : NULL;
    sig_p = alg_p;
    ASN1_BIT_STRING *sig = alg ? d2i_ASN1_BIT_STRING(NULL, &sig_p, end - alg_p) : NULL;
    if (sig) {
        char oid[128];
        unsigned char *params = NULL;
        int oid_length = OBJ_obj2txt(oid, sizeof oid, alg->algorithm, 1) + 1;
        int params_length = alg->parameter ? i2d_ASN1_TYPE(alg->parameter, &params) : 0;
        size_t needed = sizeof(CERT_SIGNED_CONTENT_INFO) + tbs_length + oid_length + params_length + sig->length;
        if (size_check(out, outLength, needed, &result)) {
            CERT_SIGNED_CONTENT_INFO *info = (CERT_SIGNED_CONTENT_INFO *)out;
            unsigned char *data = out + sizeof *info;
            info->ToBeSigned.cbData = tbs_length;
            info->ToBeSigned.pbData = memcpy(data, p, tbs_length);
            data += tbs_length;
            info->SignatureAlgorithm.pszObjId = memcpy(data, oid, oid_length);
            data += oid_length;
            info->SignatureAlgorithm.Parameters.cbData = params_length;
            info->SignatureAlgorithm.Parameters.pbData = params_length ? memcpy(data, params, params_length) : NULL;
            data += params_length;
            info->Signature.cbData = sig->length;   /* the signature's bytes reversed, as Windows gives them */
            info->Signature.pbData = data;
            for (int i = 0; i < sig->length; i++) data[i] = sig->data[sig->length - 1 - i];
            info->Signature.cUnusedBits = (sig->flags & ASN1_STRING_FLAG_BITS_LEFT) ? sig->flags & 7 : 0;
        }
        OPENSSL_free(params);
    } else errno = EINVAL;
    ASN1_BIT_STRING_free(sig);
    X509_ALGOR_free(alg);
    return result;
}

BOOL CryptDecodeObjectEx(uint32_t encoding, uint32_t structType, const unsigned char *der, uint32_t length, uint32_t flags,
                         void *decodePara, void *out, uint32_t *outLength)
{
    if (structType == RSA_CSP_PUBLICKEYBLOB) return decode_public_key(der, length, out, outLength);
    if (structType == X509_CERT) return decode_signed(der, length, out, outLength);
    errno = EINVAL;
    return 0;
}

/* ---- advapi32: key containers ---- */

#define CRYPT_VERIFYCONTEXT 0xF0000000
#define CRYPT_DELETEKEYSET 0x10
#define CRYPT_FIRST 1
#define PP_ENUMCONTAINERS 2

typedef struct {
    char dir[4096];
    uint32_t provType;
    char **names;       /* the listing of PP_ENUMCONTAINERS */
    int count, next;
    size_t longest;
} PROVIDER;

/* Counts the key pair files of the container (any key number), removing them when asked. */
static int container_files(const char *dir, uint32_t provType, const char *container, BOOL remove)
{
    char guid[37], prefix[64], path[8300], **names;
    container_guid(container, guid);
    snprintf(prefix, sizeof prefix, "[%u][%s][", provType, guid);
    int count = list_dir(dir, ".xml", &names), found = 0;
    for (int i = 0; i < count; i++)
        if (strncmp(names[i], prefix, strlen(prefix)) == 0) {
            found++;
            snprintf(path, sizeof path, "%s/%s", dir, names[i]);
            if (remove) unlink(path);
        }
    free_names(names, count);
    return found;
}

BOOL CryptAcquireContextA(PROVIDER **phProv, const char *container, const char *provider, uint32_t provType, uint32_t flags)
{
    char dir[4096];
    mono_dir(dir, sizeof dir, "keypairs", flags & CRYPT_MACHINE_KEYSET);
    *phProv = NULL;
    if (flags & CRYPT_DELETEKEYSET) {
        if (container && container_files(dir, provType, container, 1)) return 1;
    } else if ((flags & CRYPT_VERIFYCONTEXT) == CRYPT_VERIFYCONTEXT || (container && container_files(dir, provType, container, 0))) {
        PROVIDER *p = calloc(1, sizeof(PROVIDER));
        snprintf(p->dir, sizeof p->dir, "%s", dir);
        p->provType = provType;
        *phProv = p;
        return 1;
    }
    errno = ENOENT;   /* NTE_BAD_KEYSET */
    return 0;
}

BOOL CryptReleaseContext(PROVIDER *hProv, uint32_t flags)
{
    if (!hProv) return 0;
    free_names(hProv->names, hProv->count);
    free(hProv);
    return 1;
}

/* Lists the container names that the key pair files of the provider's type record. */
static void list_containers(PROVIDER *p)
{
    char **files, prefix[16], path[8300];
    long length;
    free_names(p->names, p->count);
    int count = list_dir(p->dir, ".xml", &files);
    p->names = malloc(sizeof(char *) * (count + 1));
    p->count = p->next = 0;
    p->longest = 0;
    snprintf(prefix, sizeof prefix, "[%u][", p->provType);
    for (int i = 0; i < count; i++) {
        snprintf(path, sizeof path, "%s/%s", p->dir, files[i]);
        char *xml = strncmp(files[i], prefix, strlen(prefix)) == 0 ? (char *)read_file(path, &length) : NULL;
        char *name = xml ? strstr(xml, "<Container Name=\"") : NULL, *end;
        if (name && (end = strchr(name += 17, '"'))) {
            p->names[p->count++] = strndup(name, end - name);
            if ((size_t)(end - name) > p->longest) p->longest = end - name;
        }
        free(xml);
    }
    free_names(files, count);
}

BOOL CryptGetProvParam(PROVIDER *hProv, uint32_t param, char *data, uint32_t *dataLength, uint32_t flags)
{
    if (!hProv || param != PP_ENUMCONTAINERS) { errno = EINVAL; return 0; }
    if ((flags & CRYPT_FIRST) || !hProv->names) list_containers(hProv);
    if (hProv->next >= hProv->count) { errno = ENOENT; return 0; }   /* ERROR_NO_MORE_ITEMS */
    BOOL result;
    if (size_check(data, dataLength, strlen(hProv->names[hProv->next]) + 1, &result))   /* the size copied */
        strcpy(data, hProv->names[hProv->next++]);
    else *dataLength = hProv->longest + 1;   /* too small, or no buffer: the longest name's size, as Windows gives */
    return result;
}
