/*
 * advapi32.c - for Linux, a stand-in for the Windows CryptoAPI (advapi32.dll) calls that
 * FrameHandler.PosHmac makes (through src/native/Win32.cs): CryptAcquireContext,
 * CryptImportKey (PLAINTEXTKEYBLOB), CryptCreateHash (CALG_HMAC), CryptSetHashParam
 * (HP_HMAC_INFO), CryptHashData, CryptGetHashParam (HP_HASHVAL), CryptDestroyHash, plus
 * CryptDestroyKey and CryptReleaseContext. The HMAC is computed for real with OpenSSL 3's
 * libcrypto (EVP_MAC "HMAC").
 *
 * advapi32.targets compiles this into a shared library named advapi32.dll in the project's
 * output directory, so .NET's loader on Linux finds it beside the assembly:
 *   cc -shared -fPIC -O2 -fvisibility=hidden -o advapi32.dll advapi32.c -lcrypto
 *
 * Only what PosHmac needs is covered. Handles are malloc'd structs with a tag. A failing call
 * returns FALSE and sets errno to the Windows error code, which .NET reports through
 * Marshal.GetLastPInvokeError / GetLastWin32Error for imports declared with SetLastError=true.
 * A successful call sets errno to 0.
 */

#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#include <openssl/core_names.h>
#include <openssl/evp.h>
#include <openssl/params.h>

#define EXPORT __attribute__((visibility("default")))

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint32_t ALG_ID;
typedef uintptr_t HCRYPTPROV, HCRYPTKEY, HCRYPTHASH;

#define TRUE 1
#define FALSE 0

/* Algorithm ids: class | type | sid. */
#define CALG_MD5     0x8003u
#define CALG_SHA1    0x8004u
#define CALG_HMAC    0x8009u
#define CALG_SHA_256 0x800Cu
#define CALG_SHA_384 0x800Du
#define CALG_SHA_512 0x800Eu

#define PLAINTEXTKEYBLOB 0x8
#define HP_ALGID     0x0001u
#define HP_HASHVAL   0x0002u
#define HP_HASHSIZE  0x0004u
#define HP_HMAC_INFO 0x0005u

/* Windows error codes. */
#define ERROR_INVALID_HANDLE    6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA         234
#define NTE_BAD_HASH       ((int)0x80090002u)
#define NTE_BAD_KEY        ((int)0x80090003u)
#define NTE_BAD_DATA       ((int)0x80090005u)
#define NTE_BAD_ALGID      ((int)0x80090008u)
#define NTE_BAD_FLAGS      ((int)0x80090009u)
#define NTE_BAD_TYPE       ((int)0x8009000Au)
#define NTE_BAD_HASH_STATE ((int)0x8009000Cu)
#define NTE_FAIL           ((int)0x80090020u)

#define TAG_PROV 0x564f5250u /* "PROV" */
#define TAG_KEY  0x2059454bu /* "KEY " */
#define TAG_HASH 0x48534148u /* "HASH" */

struct prov { uint32_t tag; };

struct key {
    uint32_t tag;
    ALG_ID alg;
    DWORD len;
    unsigned char bytes[];
};

struct hash {
    uint32_t tag;
    ALG_ID hmac_alg;         /* inner hash from HP_HMAC_INFO; 0 until set */
    unsigned char *key;
    DWORD key_len;
    EVP_MAC_CTX *ctx;        /* created by HP_HMAC_INFO */
    int finished;            /* value read with HP_HASHVAL; no more data accepted */
    unsigned char value[EVP_MAX_MD_SIZE];
    size_t value_len;
};

static BOOL fail(int code) { errno = code; return FALSE; }
static BOOL ok(void) { errno = 0; return TRUE; }

static struct prov *as_prov(HCRYPTPROV h)
{
    struct prov *p = (struct prov *)h;
    return p && p->tag == TAG_PROV ? p : NULL;
}

static struct key *as_key(HCRYPTKEY h)
{
    struct key *k = (struct key *)h;
    return k && k->tag == TAG_KEY ? k : NULL;
}

static struct hash *as_hash(HCRYPTHASH h)
{
    struct hash *x = (struct hash *)h;
    return x && x->tag == TAG_HASH ? x : NULL;
}

static const char *digest_name(ALG_ID alg)
{
    switch (alg) {
    case CALG_SHA_256: return "SHA256";
    case CALG_SHA_384: return "SHA384";
    case CALG_SHA_512: return "SHA512";
    case CALG_SHA1:    return "SHA1";
    case CALG_MD5:     return "MD5";
    default:           return NULL;
    }
}

static uint32_t read_u32le(const unsigned char *p)
{
    return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

/* The container and provider names are ignored (PosHmac passes null for both). The A and W
 * names are exported too, in case the runtime probes a suffixed name for CharSet.Auto. */
EXPORT BOOL CryptAcquireContext(HCRYPTPROV *phProv, const void *pszContainer,
                                const void *pszProvider, DWORD dwProvType, DWORD dwFlags)
{
    (void)pszContainer; (void)pszProvider; (void)dwProvType; (void)dwFlags;
    if (!phProv)
        return fail(ERROR_INVALID_PARAMETER);
    struct prov *p = malloc(sizeof *p);
    if (!p)
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    p->tag = TAG_PROV;
    *phProv = (HCRYPTPROV)p;
    return ok();
}

EXPORT BOOL CryptAcquireContextA(HCRYPTPROV *phProv, const void *pszContainer,
                                 const void *pszProvider, DWORD dwProvType, DWORD dwFlags)
{
    return CryptAcquireContext(phProv, pszContainer, pszProvider, dwProvType, dwFlags);
}

EXPORT BOOL CryptAcquireContextW(HCRYPTPROV *phProv, const void *pszContainer,
                                 const void *pszProvider, DWORD dwProvType, DWORD dwFlags)
{
    return CryptAcquireContext(phProv, pszContainer, pszProvider, dwProvType, dwFlags);
}

EXPORT BOOL CryptReleaseContext(HCRYPTPROV hProv, DWORD dwFlags)
{
    struct prov *p = as_prov(hProv);
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    if (dwFlags)
        return fail(NTE_BAD_FLAGS);
    p->tag = 0;
    free(p);
    return ok();
}

/* Blob: BLOBHEADER { BYTE bType; BYTE bVersion; WORD reserved; ALG_ID aiKeyAlg; } (8 bytes,
 * little-endian), then DWORD key length, then the key bytes. Only PLAINTEXTKEYBLOB is
 * accepted. dwFlags (CRYPT_IPSEC_HMAC_KEY in PosHmac) is accepted without checks, and the
 * key length is not limited by aiKeyAlg. */
EXPORT BOOL CryptImportKey(HCRYPTPROV hProv, const unsigned char *pbData, DWORD dwDataLen,
                           HCRYPTKEY hPubKey, DWORD dwFlags, HCRYPTKEY *phKey)
{
    (void)dwFlags;
    if (!as_prov(hProv))
        return fail(ERROR_INVALID_HANDLE);
    if (!pbData || !phKey || hPubKey)
        return fail(ERROR_INVALID_PARAMETER);
    if (dwDataLen < 12)
        return fail(NTE_BAD_DATA);
    if (pbData[0] != PLAINTEXTKEYBLOB)
        return fail(NTE_BAD_TYPE);
    DWORD len = read_u32le(pbData + 8);
    if (len > dwDataLen - 12)
        return fail(NTE_BAD_DATA);
    struct key *k = malloc(sizeof *k + len);
    if (!k)
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    k->tag = TAG_KEY;
    k->alg = read_u32le(pbData + 4);
    k->len = len;
    memcpy(k->bytes, pbData + 12, len);
    *phKey = (HCRYPTKEY)k;
    return ok();
}

EXPORT BOOL CryptDestroyKey(HCRYPTKEY hKey)
{
    struct key *k = as_key(hKey);
    if (!k)
        return fail(ERROR_INVALID_HANDLE);
    OPENSSL_cleanse(k->bytes, k->len);
    k->tag = 0;
    free(k);
    return ok();
}

/* Only CALG_HMAC. The hash keeps its own copy of the key. */
EXPORT BOOL CryptCreateHash(HCRYPTPROV hProv, ALG_ID Algid, HCRYPTKEY hKey, DWORD dwFlags,
                            HCRYPTHASH *phHash)
{
    if (!as_prov(hProv))
        return fail(ERROR_INVALID_HANDLE);
    if (!phHash)
        return fail(ERROR_INVALID_PARAMETER);
    if (dwFlags)
        return fail(NTE_BAD_FLAGS);
    if (Algid != CALG_HMAC)
        return fail(NTE_BAD_ALGID);
    struct key *k = as_key(hKey);
    if (!k)
        return fail(NTE_BAD_KEY);
    struct hash *h = calloc(1, sizeof *h);
    if (!h)
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    h->key = malloc(k->len ? k->len : 1);
    if (!h->key) {
        free(h);
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    }
    memcpy(h->key, k->bytes, k->len);
    h->key_len = k->len;
    h->tag = TAG_HASH;
    *phHash = (HCRYPTHASH)h;
    return ok();
}

EXPORT BOOL CryptDestroyHash(HCRYPTHASH hHash)
{
    struct hash *h = as_hash(hHash);
    if (!h)
        return fail(ERROR_INVALID_HANDLE);
    EVP_MAC_CTX_free(h->ctx);
    OPENSSL_cleanse(h->key, h->key_len);
    free(h->key);
    OPENSSL_cleanse(h, sizeof *h);
    free(h);
    return ok();
}

/* HP_HMAC_INFO: only the first field of HMAC_INFO, the 4-byte HashAlgid, is read (PosHmac passes
 * just those 4 bytes); the inner and outer strings are the standard HMAC ones. It must be set
 * before any data is hashed. */
EXPORT BOOL CryptSetHashParam(HCRYPTHASH hHash, DWORD dwParam, const unsigned char *pbData,
                              DWORD dwFlags)
{
    struct hash *h = as_hash(hHash);
    if (!h)
        return fail(ERROR_INVALID_HANDLE);
    if (dwFlags)
        return fail(NTE_BAD_FLAGS);
    if (!pbData)
        return fail(ERROR_INVALID_PARAMETER);
    if (dwParam != HP_HMAC_INFO)
        return fail(NTE_BAD_TYPE);
    if (h->ctx)
        return fail(NTE_BAD_HASH_STATE);

    ALG_ID alg = read_u32le(pbData);
    const char *md = digest_name(alg);
    if (!md)
        return fail(NTE_BAD_ALGID);

    EVP_MAC *mac = EVP_MAC_fetch(NULL, "HMAC", NULL);
    if (!mac)
        return fail(NTE_FAIL);
    EVP_MAC_CTX *ctx = EVP_MAC_CTX_new(mac);
    EVP_MAC_free(mac);
    if (!ctx)
        return fail(ERROR_NOT_ENOUGH_MEMORY);

    OSSL_PARAM params[] = {
        OSSL_PARAM_construct_utf8_string(OSSL_MAC_PARAM_DIGEST, (char *)md, 0),
        OSSL_PARAM_construct_end(),
    };
    static const unsigned char empty_key[1];
    if (!EVP_MAC_init(ctx, h->key_len ? h->key : empty_key, h->key_len, params)) {
        EVP_MAC_CTX_free(ctx);
        return fail(NTE_FAIL);
    }
    h->ctx = ctx;
    h->hmac_alg = alg;
    return ok();
}

EXPORT BOOL CryptHashData(HCRYPTHASH hHash, const unsigned char *pbData, DWORD dwDataLen,
                          DWORD dwFlags)
{
    struct hash *h = as_hash(hHash);
    if (!h)
        return fail(ERROR_INVALID_HANDLE);
    if (dwFlags)
        return fail(NTE_BAD_FLAGS);
    if (!pbData && dwDataLen)
        return fail(ERROR_INVALID_PARAMETER);
    if (!h->ctx || h->finished)
        return fail(NTE_BAD_HASH_STATE);
    if (dwDataLen && !EVP_MAC_update(h->ctx, pbData, dwDataLen))
        return fail(NTE_FAIL);
    return ok();
}

/* Copies a value of len bytes the way CryptoAPI does: a NULL buffer asks for the size; a
 * buffer that is too small gets nothing, *pdwDataLen is set to the size needed and the call
 * fails with ERROR_MORE_DATA. */
static BOOL put(unsigned char *pbData, DWORD *pdwDataLen, const void *val, DWORD len)
{
    if (!pdwDataLen)
        return fail(ERROR_INVALID_PARAMETER);
    if (!pbData) {
        *pdwDataLen = len;
        return ok();
    }
    if (*pdwDataLen < len) {
        *pdwDataLen = len;
        return fail(ERROR_MORE_DATA);
    }
    memcpy(pbData, val, len);
    *pdwDataLen = len;
    return ok();
}

/* HP_HASHVAL finishes the HMAC on first use; later reads return the same value. HP_ALGID and
 * HP_HASHSIZE are also answered. */
EXPORT BOOL CryptGetHashParam(HCRYPTHASH hHash, DWORD dwParam, unsigned char *pbData,
                              DWORD *pdwDataLen, DWORD dwFlags)
{
    struct hash *h = as_hash(hHash);
    if (!h)
        return fail(ERROR_INVALID_HANDLE);
    if (dwFlags)
        return fail(NTE_BAD_FLAGS);

    switch (dwParam) {
    case HP_ALGID: {
        unsigned char v[4] = { CALG_HMAC & 0xff, CALG_HMAC >> 8, 0, 0 };
        return put(pbData, pdwDataLen, v, 4);
    }
    case HP_HASHSIZE:
    case HP_HASHVAL: {
        if (!h->ctx)
            return fail(NTE_BAD_HASH_STATE);
        DWORD size = (DWORD)EVP_MAC_CTX_get_mac_size(h->ctx);
        if (dwParam == HP_HASHSIZE) {
            unsigned char v[4] = { size & 0xff, (size >> 8) & 0xff, (size >> 16) & 0xff, size >> 24 };
            return put(pbData, pdwDataLen, v, 4);
        }
        if (!pdwDataLen)
            return fail(ERROR_INVALID_PARAMETER);
        if (!pbData || *pdwDataLen < size)
            return put(pbData, pdwDataLen, NULL, size); /* size query or ERROR_MORE_DATA */
        if (!h->finished) {
            if (!EVP_MAC_final(h->ctx, h->value, &h->value_len, sizeof h->value))
                return fail(NTE_FAIL);
            h->finished = 1;
        }
        return put(pbData, pdwDataLen, h->value, (DWORD)h->value_len);
    }
    default:
        return fail(NTE_BAD_TYPE);
    }
}
