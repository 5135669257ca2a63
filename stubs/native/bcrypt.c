/* Stand-in for Windows bcrypt.dll (CNG primitives) with the "AllaNex Provider" GOST algorithms,
 * written from its callers in Syrerel/src/AllaNex (CNGUnsafe, SxHashAlgorithm,
 * SxSignAlgorithm). Strings are UTF-16 (CharSet.Unicode); results are NTSTATUS, 0 = success.
 *
 * Algorithms: "GOST_R_34.11-94" (hash, the engine's md_gost94) and "GOST_R_34.10-2001"
 * (signature; only its SignatureLength is asked for here, verification goes through StyxExt).
 * A hash object lives in the caller's hash-object buffer (ObjectLength bytes), and its handle is
 * that buffer, as in CNG; with no buffer it is allocated here and freed by BCryptDestroyHash.
 */
#include "gost.h"

#include <stdlib.h>
#include <string.h>

#define STATUS_SUCCESS           0x00000000u
#define STATUS_INVALID_HANDLE    0xC0000008u
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define STATUS_BUFFER_TOO_SMALL  0xC0000023u
#define STATUS_NO_MEMORY         0xC0000017u
#define STATUS_NOT_SUPPORTED     0xC00000BBu
#define STATUS_NOT_FOUND         0xC0000225u

#define TAG_ALG  0x474C4158u /* "XALG" */
#define TAG_HASH 0x48534158u /* "XASH" */

enum { KIND_HASH = 1, KIND_SIGN = 2 };

typedef struct {
    uint32_t tag;
    int kind;
} Alg;

typedef struct {
    uint32_t tag;
    int owned;          /* allocated here, not in the caller's buffer */
    EVP_MD_CTX *ctx;
} Hash;

/* 1 when the zero-terminated UTF-16 string s equals the ASCII string a. */
static int u16eq(const uint16_t *s, const char *a)
{
    for (; *a != '\0'; s++, a++)
        if (*s != (uint16_t)(unsigned char)*a)
            return 0;
    return *s == 0;
}

uint32_t BCryptOpenAlgorithmProvider(void **phAlg, const uint16_t *algId, const uint16_t *impl, uint32_t flags)
{
    Alg *a;
    int kind;

    if (phAlg == NULL || algId == NULL)
        return STATUS_INVALID_PARAMETER;
    if (flags != 0)
        return STATUS_NOT_SUPPORTED;
    if (impl != NULL && !u16eq(impl, "AllaNex Provider"))
        return STATUS_NOT_FOUND;
    if (u16eq(algId, "GOST_R_34.11-94"))
        kind = KIND_HASH;
    else if (u16eq(algId, "GOST_R_34.10-2001"))
        kind = KIND_SIGN;
    else
        return STATUS_NOT_FOUND;
    if (gost_engine() == NULL)
        return STATUS_NOT_FOUND;
    if ((a = malloc(sizeof(*a))) == NULL)
        return STATUS_NO_MEMORY;
    a->tag = TAG_ALG;
    a->kind = kind;
    *phAlg = a;
    return STATUS_SUCCESS;
}

uint32_t BCryptCloseAlgorithmProvider(void *hAlg, uint32_t flags)
{
    Alg *a = hAlg;

    (void)flags;
    if (a == NULL || a->tag != TAG_ALG)
        return STATUS_INVALID_HANDLE;
    a->tag = 0;
    free(a);
    return STATUS_SUCCESS;
}

uint32_t BCryptGetProperty(void *handle, const uint16_t *prop, uint8_t *out, uint32_t cbOut,
                           uint32_t *pcbResult, uint32_t flags)
{
    uint32_t tag = handle != NULL ? *(const uint32_t *)handle : 0, value;
    int kind = tag == TAG_ALG ? ((Alg *)handle)->kind : KIND_HASH;

    (void)flags;
    if (tag != TAG_ALG && tag != TAG_HASH)
        return STATUS_INVALID_HANDLE;
    if (prop == NULL || pcbResult == NULL)
        return STATUS_INVALID_PARAMETER;
    if (kind == KIND_HASH && u16eq(prop, "ObjectLength"))
        value = sizeof(Hash);
    else if (kind == KIND_HASH && u16eq(prop, "HashDigestLength"))
        value = GOST_DIGEST_LEN;
    else if (kind == KIND_SIGN && u16eq(prop, "SignatureLength"))
        value = GOST_SIG_LEN;
    else
        return STATUS_NOT_SUPPORTED;
    *pcbResult = sizeof(value);
    if (out == NULL)
        return STATUS_SUCCESS;
    if (cbOut < sizeof(value))
        return STATUS_BUFFER_TOO_SMALL;
    memcpy(out, &value, sizeof(value));
    return STATUS_SUCCESS;
}

uint32_t BCryptCreateHash(void *hAlg, void **phHash, void *hashObject, uint32_t cbHashObject,
                          void *secret, uint32_t cbSecret, uint32_t flags)
{
    Alg *a = hAlg;
    Hash *h;
    EVP_MD_CTX *ctx;

    if (a == NULL || a->tag != TAG_ALG || a->kind != KIND_HASH)
        return STATUS_INVALID_HANDLE;
    if (phHash == NULL || (hashObject != NULL && cbHashObject < sizeof(Hash)))
        return STATUS_INVALID_PARAMETER;
    if (secret != NULL || cbSecret != 0 || flags != 0)
        return STATUS_NOT_SUPPORTED; /* no keyed (HMAC) or reusable hashes */
    if ((ctx = gost_md_new()) == NULL)
        return STATUS_NO_MEMORY;
    h = hashObject != NULL ? hashObject : malloc(sizeof(Hash));
    if (h == NULL) {
        EVP_MD_CTX_free(ctx);
        return STATUS_NO_MEMORY;
    }
    h->tag = TAG_HASH;
    h->owned = hashObject == NULL;
    h->ctx = ctx;
    *phHash = h;
    return STATUS_SUCCESS;
}

uint32_t BCryptHashData(void *hHash, const uint8_t *in, int32_t cb, uint32_t flags)
{
    Hash *h = hHash;

    (void)flags;
    if (h == NULL || h->tag != TAG_HASH)
        return STATUS_INVALID_HANDLE;
    if (cb < 0 || (in == NULL && cb > 0) || h->ctx == NULL)
        return STATUS_INVALID_PARAMETER;
    if (cb > 0 && !EVP_DigestUpdate(h->ctx, in, (size_t)cb))
        return STATUS_INVALID_PARAMETER;
    return STATUS_SUCCESS;
}

/* Ends the hash; as in CNG the hash object takes no more data afterwards. */
uint32_t BCryptFinishHash(void *hHash, uint8_t *out, int32_t cb, uint32_t flags)
{
    Hash *h = hHash;
    unsigned int n = 0;
    int ok;

    (void)flags;
    if (h == NULL || h->tag != TAG_HASH)
        return STATUS_INVALID_HANDLE;
    if (out == NULL || cb != GOST_DIGEST_LEN || h->ctx == NULL)
        return STATUS_INVALID_PARAMETER;
    ok = EVP_DigestFinal_ex(h->ctx, out, &n) && n == GOST_DIGEST_LEN;
    EVP_MD_CTX_free(h->ctx);
    h->ctx = NULL;
    return ok ? STATUS_SUCCESS : STATUS_INVALID_PARAMETER;
}

uint32_t BCryptDestroyHash(void *hHash)
{
    Hash *h = hHash;

    if (h == NULL || h->tag != TAG_HASH)
        return STATUS_INVALID_HANDLE;
    EVP_MD_CTX_free(h->ctx);
    h->ctx = NULL;
    h->tag = 0;
    if (h->owned)
        free(h);
    return STATUS_SUCCESS;
}
