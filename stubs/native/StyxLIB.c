/* Stand-in for the vendor's StyxLIB.dll (GOST R 34.11-94 hashing and GOST R 34.10-2001
 * verification), written from its callers in Syrerel (Pkcs7Template.verify and Generate).
 * The callers never free the handles these functions return; nor is a free function declared.
 *
 * Known IDs: hash S-box 13 = CryptoPro (the engine's md_gost94); parameter set 10 = CryptoPro-A
 * (1.2.643.2.2.35.1). Public keys come as little-endian X and Y; signatures as s || r (gost.c).
 */
#include "gost.h"

#include <stdlib.h>
#include <string.h>

#define SBOX_CRYPTOPRO 13
#define PARAMSET_CRYPTOPRO_A 10

#define NTE_BAD_KEY           0x80090003u
#define NTE_BAD_SIGNATURE     0x80090006u
#define NTE_BAD_KEYSET_PARAM  0x8009001Fu
#define NTE_INVALID_HANDLE    0x80090026u
#define NTE_INVALID_PARAMETER 0x80090027u

typedef struct {
    unsigned int sbox;   /* 0 until styx_ghash_set */
    EVP_MD_CTX *ctx;     /* running digest; NULL when the S-box is not offered */
} GHash;

typedef struct {
    const char *paramset; /* OID text, NULL until styx_gsign_set_params */
    EVP_PKEY *pub;
} GSign;

void *styx_ghash_init(void)
{
    return calloc(1, sizeof(GHash));
}

void styx_ghash_set(void *h, unsigned int sboxID)
{
    GHash *g = h;

    if (g == NULL)
        return;
    g->sbox = sboxID;
    EVP_MD_CTX_free(g->ctx);
    g->ctx = sboxID == SBOX_CRYPTOPRO ? gost_md_new() : NULL;
}

void styx_ghash_reset(void *h)
{
    styx_ghash_set(h, h != NULL ? ((GHash *)h)->sbox : 0);
}

void styx_ghash_data(void *h, const unsigned char *msg, unsigned int size)
{
    GHash *g = h;

    if (g != NULL && g->ctx != NULL && size > 0 && !EVP_DigestUpdate(g->ctx, msg, size)) {
        EVP_MD_CTX_free(g->ctx);
        g->ctx = NULL;
    }
}

/* Writes the digest (all zeros when no S-box was set or it is not offered); the hash must be
 * reset before it takes new data. */
void styx_ghash_finish(void *h, unsigned char out32[GOST_DIGEST_LEN])
{
    GHash *g = h;
    unsigned int n = 0;

    if (g == NULL || g->ctx == NULL || !EVP_DigestFinal_ex(g->ctx, out32, &n) || n != GOST_DIGEST_LEN)
        memset(out32, 0, GOST_DIGEST_LEN);
    if (g != NULL) {
        EVP_MD_CTX_free(g->ctx);
        g->ctx = NULL;
    }
}

void *styx_gsign_init(void)
{
    return calloc(1, sizeof(GSign));
}

unsigned int styx_gsign_set_params(void *h, unsigned int paramSetID)
{
    GSign *s = h;

    if (s == NULL)
        return NTE_INVALID_HANDLE;
    if (paramSetID != PARAMSET_CRYPTOPRO_A)
        return NTE_BAD_KEYSET_PARAM;
    s->paramset = "1.2.643.2.2.35.1";
    EVP_PKEY_free(s->pub);
    s->pub = NULL;
    return 0;
}

/* Takes the public key (X, Y little-endian, 32 bytes each); refuses a point off the curve. */
unsigned int styx_gsign_setpubkey(void *h, const unsigned char *x, unsigned int cbx,
                                  const unsigned char *y, unsigned int cby)
{
    GSign *s = h;

    if (s == NULL)
        return NTE_INVALID_HANDLE;
    if (s->paramset == NULL || x == NULL || y == NULL || cbx != 32 || cby != 32)
        return NTE_INVALID_PARAMETER;
    EVP_PKEY_free(s->pub);
    s->pub = gost_pubkey_from_xy(s->paramset, x, y);
    return s->pub != NULL ? 0 : NTE_BAD_KEY;
}

/* 0 when sig (s || r) verifies for the digest under the key set, non-zero otherwise. */
unsigned int styx_gsign_vfysign(void *h, const unsigned char *digest, unsigned int cbDigest,
                                const unsigned char *sig, unsigned int cbSig)
{
    GSign *s = h;

    if (s == NULL)
        return NTE_INVALID_HANDLE;
    if (s->pub == NULL)
        return NTE_BAD_KEY;
    if (digest == NULL || sig == NULL || cbDigest != GOST_DIGEST_LEN || cbSig != GOST_SIG_LEN)
        return NTE_INVALID_PARAMETER;
    return gost_verify(s->pub, digest, sig) ? 0 : NTE_BAD_SIGNATURE;
}
