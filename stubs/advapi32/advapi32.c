/*
 * Stand-in, for Linux, of the Windows CryptoAPI (advapi32.dll) calls that FrameHandler.PosHmac
 * makes through src/native/Win32.cs: an HMAC-SHA256 keyed with a PLAINTEXTKEYBLOB, computed for
 * real with OpenSSL's libcrypto. advapi32.targets builds it into advapi32.dll beside the assembly,
 * where .NET's loader finds it. Only what PosHmac calls is here; a hash gathers its data and the
 * HMAC is taken when HP_HASHVAL is read. As on Windows, SHA-256 is served only by a PROV_RSA_AES
 * provider.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#include <openssl/evp.h>
#include <openssl/hmac.h>

#define EXPORT __attribute__((visibility("default")))
#define HP_HASHVAL 2
#define HP_HMAC_INFO 5
#define CALG_SHA_256 0x800C
#define PROV_RSA_AES 24

typedef int BOOL;
typedef uint32_t DWORD;

struct key { DWORD len; unsigned char bytes[]; };

struct hash {
    DWORD provType;
    const struct key *key;
    const EVP_MD *md;
    unsigned char *data;
    size_t len;
};

static DWORD read_dword(const unsigned char *p)
{
    return (DWORD)p[0] | (DWORD)p[1] << 8 | (DWORD)p[2] << 16 | (DWORD)p[3] << 24;
}

EXPORT BOOL CryptAcquireContext(void **phProv, const char *container, const char *provider, DWORD provType, DWORD flags)
{
    static DWORD aes_provider = PROV_RSA_AES, other_provider;
    *phProv = provType == PROV_RSA_AES ? &aes_provider : &other_provider;
    return 1;
}

/* PLAINTEXTKEYBLOB: an 8-byte BLOBHEADER, the key length, then the key bytes. */
EXPORT BOOL CryptImportKey(void *hProv, const unsigned char *blob, DWORD blobLen, void *hPubKey, DWORD flags, struct key **phKey)
{
    DWORD len = read_dword(blob + 8);
    if (blobLen < 12 || len > blobLen - 12)
        return 0;
    struct key *k = malloc(sizeof *k + len);
    k->len = len;
    memcpy(k->bytes, blob + 12, len);
    *phKey = k;
    return 1;
}

EXPORT BOOL CryptCreateHash(void *hProv, DWORD algId, struct key *hKey, DWORD flags, struct hash **phHash)
{
    struct hash *h = calloc(1, sizeof *h);
    h->provType = *(const DWORD *)hProv;
    h->key = hKey;
    *phHash = h;
    return 1;
}

/* HP_HMAC_INFO: the first field of HMAC_INFO names the inner hash; only SHA-256 is served. */
EXPORT BOOL CryptSetHashParam(struct hash *h, DWORD param, const unsigned char *data, DWORD flags)
{
    if (param != HP_HMAC_INFO || read_dword(data) != CALG_SHA_256 || h->provType != PROV_RSA_AES)
        return 0;
    h->md = EVP_sha256();
    return 1;
}

EXPORT BOOL CryptHashData(struct hash *h, const unsigned char *data, DWORD len, DWORD flags)
{
    unsigned char *grown = realloc(h->data, h->len + len);
    if (!grown)
        return 0;
    memcpy(grown + h->len, data, len);
    h->data = grown;
    h->len += len;
    return 1;
}

EXPORT BOOL CryptGetHashParam(struct hash *h, DWORD param, unsigned char *out, DWORD *outLen, DWORD flags)
{
    unsigned char mac[EVP_MAX_MD_SIZE];
    unsigned int macLen = 0;
    if (param != HP_HASHVAL || !h->md
            || !HMAC(h->md, h->key->bytes, (int)h->key->len, h->data, h->len, mac, &macLen)
            || *outLen < macLen)
        return 0;
    memcpy(out, mac, macLen);
    *outLen = macLen;
    return 1;
}

EXPORT BOOL CryptDestroyHash(struct hash *h)
{
    free(h->data);
    free(h);
    return 1;
}
