/* Shared GOST code for the native stand-ins (linked into data.dll, StyxLIB.dll, bcrypt.dll,
 * ncrypt.dll and StyxExt.dll), written from their managed callers; it stands in for no DLL itself.
 *
 * SIGNATURE BYTE ORDER, the same in every stand-in: a GOST R 34.10-2001 signature is 64 bytes,
 * s || r, each half 32 bytes big-endian. That is exactly what the GOST engine's EVP_PKEY_sign
 * writes for a 32-byte GOST R 34.11-94 digest (the engine reads the digest as a little-endian
 * number), so `openssl pkeyutl -engine gost -sign` output verifies here unchanged.
 *
 * Digests are GOST R 34.11-94 with the CryptoPro S-box (`md_gost94`). Public keys are X and Y,
 * 32 bytes each, little-endian (CryptoPro), encoded in certificates as the OCTET STRING 04 40 X Y.
 *
 * The engine is found by ENGINE_by_id("gost"), which OpenSSL 3 loads from its engines directory
 * (OPENSSL_ENGINES or the built-in ENGINESDIR), so no openssl.cnf change is needed.
 */
#include "gost.h"

#include <pthread.h>
#include <string.h>
#include <openssl/err.h>
#include <openssl/objects.h>
#include <openssl/x509.h>

static ENGINE *g_engine;
static pthread_once_t g_once = PTHREAD_ONCE_INIT;

static void load_engine(void)
{
    ENGINE *e;

    OPENSSL_init_crypto(OPENSSL_INIT_LOAD_CRYPTO_STRINGS, NULL);
    ENGINE_load_builtin_engines();
    e = ENGINE_by_id("gost");
    if (e == NULL)
        return;
    /* Default for what the engine offers (GOST digests, keys, ciphers), as `-engine gost` does. */
    if (!ENGINE_init(e) || !ENGINE_set_default(e, ENGINE_METHOD_ALL)) {
        ENGINE_free(e);
        return;
    }
    g_engine = e; /* kept for the life of the process */
}

ENGINE *gost_engine(void)
{
    pthread_once(&g_once, load_engine);
    return g_engine;
}

EVP_MD_CTX *gost_md_new(void)
{
    ENGINE *e = gost_engine();
    const EVP_MD *md;
    EVP_MD_CTX *ctx;

    if (e == NULL || (md = ENGINE_get_digest(e, NID_id_GostR3411_94)) == NULL)
        return NULL;
    ctx = EVP_MD_CTX_new();
    if (ctx != NULL && !EVP_DigestInit_ex(ctx, md, e)) {
        EVP_MD_CTX_free(ctx);
        ctx = NULL;
    }
    return ctx;
}

int gost_hash(const uint8_t *data, size_t len, uint8_t out[GOST_DIGEST_LEN])
{
    EVP_MD_CTX *ctx = gost_md_new();
    unsigned int n = 0;
    int ok;

    if (ctx == NULL)
        return 0;
    ok = (len == 0 || EVP_DigestUpdate(ctx, data, len))
         && EVP_DigestFinal_ex(ctx, out, &n) && n == GOST_DIGEST_LEN;
    EVP_MD_CTX_free(ctx);
    return ok;
}

/* Writes a DER tag and definite length (contents < 64 KiB); returns the header size. */
static size_t der_head(uint8_t *p, uint8_t tag, size_t len)
{
    p[0] = tag;
    if (len < 0x80) {
        p[1] = (uint8_t)len;
        return 2;
    }
    if (len < 0x100) {
        p[1] = 0x81;
        p[2] = (uint8_t)len;
        return 3;
    }
    p[1] = 0x82;
    p[2] = (uint8_t)(len >> 8);
    p[3] = (uint8_t)len;
    return 4;
}

/* DER of OID 1.2.643.2.2.19, GOST R 34.10-2001. */
static const uint8_t OID_GOST2001[] = { 0x06, 0x06, 0x2a, 0x85, 0x03, 0x02, 0x02, 0x13 };

EVP_PKEY *gost_pubkey_from_der(const uint8_t *params, size_t nparams,
                               const uint8_t *keyval, size_t nkeyval)
{
    uint8_t buf[1024], *p = buf;
    const unsigned char *q = buf;
    size_t alg_len = sizeof(OID_GOST2001) + nparams, bit_len = 1 + nkeyval, alg_tot, bit_tot;
    EVP_PKEY *pkey;

    if (gost_engine() == NULL || params == NULL || keyval == NULL || nparams > 256 || nkeyval > 256)
        return NULL;
    alg_tot = alg_len + (alg_len < 0x80 ? 2 : 3);
    bit_tot = bit_len + (bit_len < 0x80 ? 2 : 3);
    /* SubjectPublicKeyInfo ::= SEQUENCE { SEQUENCE { OID, params }, BIT STRING { 00, keyval } } */
    p += der_head(p, 0x30, alg_tot + bit_tot);
    p += der_head(p, 0x30, alg_len);
    memcpy(p, OID_GOST2001, sizeof(OID_GOST2001));
    p += sizeof(OID_GOST2001);
    memcpy(p, params, nparams);
    p += nparams;
    p += der_head(p, 0x03, bit_len);
    *p++ = 0;
    memcpy(p, keyval, nkeyval);
    p += nkeyval;
    /* The engine's decoder sets the point with EC_POINT_set_affine_coordinates, which refuses a
     * point that is not on the curve. */
    pkey = d2i_PUBKEY(NULL, &q, (long)(p - buf));
    if (pkey != NULL && (q != p || EVP_PKEY_get_base_id(pkey) != NID_id_GostR3410_2001)) {
        EVP_PKEY_free(pkey);
        pkey = NULL;
    }
    return pkey;
}

EVP_PKEY *gost_pubkey_from_xy(const char *paramset_oid, const uint8_t x[32], const uint8_t y[32])
{
    /* parameters ::= SEQUENCE { paramset OID, OID 1.2.643.2.2.30.1 (GOST R 34.11-94 CryptoPro) } */
    static const uint8_t OID_HASH_CP[] = { 0x06, 0x07, 0x2a, 0x85, 0x03, 0x02, 0x02, 0x1e, 0x01 };
    uint8_t params[64], keyval[66], *p = params;
    unsigned char *oid = NULL;
    ASN1_OBJECT *obj = OBJ_txt2obj(paramset_oid, 1);
    int noid = obj != NULL ? i2d_ASN1_OBJECT(obj, &oid) : 0;
    EVP_PKEY *pkey = NULL;

    ASN1_OBJECT_free(obj);
    if (noid > 0 && noid + sizeof(OID_HASH_CP) < 0x80 - 2) {
        p += der_head(p, 0x30, noid + sizeof(OID_HASH_CP));
        memcpy(p, oid, noid);
        p += noid;
        memcpy(p, OID_HASH_CP, sizeof(OID_HASH_CP));
        p += sizeof(OID_HASH_CP);
        keyval[0] = 0x04;
        keyval[1] = 0x40;
        memcpy(keyval + 2, x, 32);
        memcpy(keyval + 34, y, 32);
        pkey = gost_pubkey_from_der(params, p - params, keyval, sizeof(keyval));
    }
    OPENSSL_free(oid);
    return pkey;
}

int gost_pubkey_value(EVP_PKEY *pkey, uint8_t out[66])
{
    unsigned char *der = NULL;
    const unsigned char *q;
    const unsigned char *pk;
    int len = i2d_PUBKEY(pkey, &der), pklen = 0, ok = 0;
    X509_PUBKEY *xpk;

    if (len <= 0)
        return 0;
    q = der;
    xpk = d2i_X509_PUBKEY(NULL, &q, len);
    if (xpk != NULL && X509_PUBKEY_get0_param(NULL, &pk, &pklen, NULL, xpk)
        && pklen == 66 && pk[0] == 0x04 && pk[1] == 0x40) {
        memcpy(out, pk, 66);
        ok = 1;
    }
    X509_PUBKEY_free(xpk);
    OPENSSL_free(der);
    return ok;
}

int gost_verify(EVP_PKEY *pkey, const uint8_t digest[GOST_DIGEST_LEN], const uint8_t sig[GOST_SIG_LEN])
{
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(pkey, gost_engine());
    int ok = ctx != NULL && EVP_PKEY_verify_init(ctx) > 0
             && EVP_PKEY_verify(ctx, sig, GOST_SIG_LEN, digest, GOST_DIGEST_LEN) == 1;

    EVP_PKEY_CTX_free(ctx);
    ERR_clear_error();
    return ok;
}

int gost_sign(EVP_PKEY *pkey, const uint8_t digest[GOST_DIGEST_LEN], uint8_t sig[GOST_SIG_LEN])
{
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(pkey, gost_engine());
    size_t n = GOST_SIG_LEN;
    int ok = ctx != NULL && EVP_PKEY_sign_init(ctx) > 0
             && EVP_PKEY_sign(ctx, sig, &n, digest, GOST_DIGEST_LEN) > 0 && n == GOST_SIG_LEN;

    EVP_PKEY_CTX_free(ctx);
    return ok;
}

EVP_PKEY *gost_keygen_a(void)
{
    ENGINE *e = gost_engine();
    EVP_PKEY_CTX *ctx = e != NULL ? EVP_PKEY_CTX_new_id(NID_id_GostR3410_2001, e) : NULL;
    EVP_PKEY *pkey = NULL;

    if (ctx == NULL || EVP_PKEY_keygen_init(ctx) <= 0
        || EVP_PKEY_CTX_ctrl_str(ctx, "paramset", "A") <= 0 || EVP_PKEY_keygen(ctx, &pkey) <= 0)
        pkey = NULL;
    EVP_PKEY_CTX_free(ctx);
    return pkey;
}
