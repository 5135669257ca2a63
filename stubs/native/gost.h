/* Shared GOST helpers for the native stand-ins (data.dll, StyxLIB.dll, bcrypt.dll, ncrypt.dll,
 * StyxExt.dll), written from their managed callers; not itself a stand-in for any DLL.
 * Over OpenSSL 3 and Debian's GOST engine (libengine-gost-openssl).
 *
 * Conventions shared by every stand-in (see gost.c):
 *   digest    GOST R 34.11-94, CryptoPro S-box, 32 bytes exactly as `openssl dgst -md_gost94`.
 *   signature GOST R 34.10-2001, 64 bytes = s || r, each 32 bytes big-endian (what the engine's
 *             EVP_PKEY_sign gives over the 32-byte digest, which it reads little-endian).
 *   pub key   CryptoPro form: X || Y, 32 bytes each, little-endian; in certificates and requests
 *             the OCTET STRING 04 40 X Y.
 */
#ifndef STANDIN_GOST_H
#define STANDIN_GOST_H

/* The engine API and EVP_PKEY_get0 are deprecated in OpenSSL 3; they are what reaches the engine. */
#ifndef OPENSSL_API_COMPAT
#define OPENSSL_API_COMPAT 10101
#endif

#include <stddef.h>
#include <stdint.h>
#include <openssl/engine.h>
#include <openssl/evp.h>

/* Internal to each stand-in: not exported beside the DLL's own functions. */
#pragma GCC visibility push(hidden)

#define GOST_DIGEST_LEN 32
#define GOST_SIG_LEN    64

/* The GOST engine, loaded and made the default for its algorithms once; NULL if it cannot load. */
ENGINE *gost_engine(void);

/* A digest context started on GOST R 34.11-94 (CryptoPro S-box); NULL on failure. */
EVP_MD_CTX *gost_md_new(void);

/* One-shot digest; 1 on success. */
int gost_hash(const uint8_t *data, size_t len, uint8_t out[GOST_DIGEST_LEN]);

/* A GOST R 34.10-2001 public key from the certificate's encoded key parameters (DER) and encoded
 * key value (OCTET STRING 04 40 X Y); NULL when it does not decode or the point is off the curve. */
EVP_PKEY *gost_pubkey_from_der(const uint8_t *params, size_t nparams,
                               const uint8_t *keyval, size_t nkeyval);

/* The same from a parameter-set OID (dotted text) and little-endian X and Y. */
EVP_PKEY *gost_pubkey_from_xy(const char *paramset_oid, const uint8_t x[32], const uint8_t y[32]);

/* The encoded key value of a GOST key (04 40 X Y, 66 bytes); 1 on success. */
int gost_pubkey_value(EVP_PKEY *pkey, uint8_t out[66]);

/* 1 when sig (s || r) is a valid signature of digest under pkey, 0 otherwise. */
int gost_verify(EVP_PKEY *pkey, const uint8_t digest[GOST_DIGEST_LEN], const uint8_t sig[GOST_SIG_LEN]);

/* Signs a digest; 1 on success. */
int gost_sign(EVP_PKEY *pkey, const uint8_t digest[GOST_DIGEST_LEN], uint8_t sig[GOST_SIG_LEN]);

/* A fresh GOST R 34.10-2001 key pair on CryptoPro parameter set A; NULL on failure. */
EVP_PKEY *gost_keygen_a(void);

#pragma GCC visibility pop

#endif
