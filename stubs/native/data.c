/* Stand-in for the vendor's data.dll (key-file GOST key pair, hash and sign), written from its
 * callers in Syrerel (Pkcs10Template, Pkcs7Template). cdecl; the calls return nothing, so a
 * failure shows as an all-zero public key, digest or signature.
 *
 * The private key file is a PEM "ENCRYPTED PRIVATE KEY" (PKCS#8, PBES2: PBKDF2-HMAC-SHA256 and
 * AES-256-CBC, OpenSSL's defaults) whose passphrase is the caller's 16 raw key bytes, passed with
 * their length (they may hold 0x00). The file is created with mode 0600.
 */
#include "gost.h"

#include <fcntl.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>

#define KEY_LEN 16

/* Reads the private key from fileName; only an encrypted PKCS#8 file opened by key16 is taken. */
static EVP_PKEY *read_key(const char *fileName, const unsigned char key16[KEY_LEN])
{
    char *name = NULL, *header = NULL;
    unsigned char *der = NULL;
    const unsigned char *q;
    long len = 0;
    X509_SIG *p8 = NULL;
    PKCS8_PRIV_KEY_INFO *pki = NULL;
    EVP_PKEY *pkey = NULL;
    FILE *fp = fopen(fileName, "r");

    if (fp == NULL)
        return NULL;
    if (PEM_read(fp, &name, &header, &der, &len) && strcmp(name, PEM_STRING_PKCS8) == 0) {
        q = der;
        p8 = d2i_X509_SIG(NULL, &q, len);
    }
    fclose(fp);
    if (p8 != NULL && (pki = PKCS8_decrypt(p8, (const char *)key16, KEY_LEN)) != NULL)
        pkey = EVP_PKCS82PKEY(pki);
    PKCS8_PRIV_KEY_INFO_free(pki);
    X509_SIG_free(p8);
    OPENSSL_free(name);
    OPENSSL_free(header);
    OPENSSL_free(der);
    return pkey;
}

/* Makes a GOST R 34.10-2001 CryptoPro-A key pair, stores the private key in fileName under key16
 * and writes 04 40 X Y (X, Y little-endian) into pub66. */
void generate_keypair(const char *fileName, const unsigned char key16[KEY_LEN], unsigned char pub66[66])
{
    EVP_PKEY *pkey = gost_keygen_a();
    FILE *fp = NULL;
    int fd, ok = 0;

    memset(pub66, 0, 66);
    if (pkey == NULL)
        return;
    fd = open(fileName, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    if (fd >= 0 && fchmod(fd, 0600) == 0)
        fp = fdopen(fd, "w");
    if (fp != NULL) {
        ok = PEM_write_PKCS8PrivateKey(fp, pkey, EVP_aes_256_cbc(), (const char *)key16, KEY_LEN, NULL, NULL);
        ok = (fclose(fp) == 0) && ok;
    } else if (fd >= 0) {
        close(fd);
    }
    if (ok)
        gost_pubkey_value(pkey, pub66);
    EVP_PKEY_free(pkey);
}

/* GOST R 34.11-94 of data; param 13 selects the CryptoPro S-box, the only one offered. */
void hash(const unsigned char *data, unsigned int size, int param, unsigned char out32[GOST_DIGEST_LEN])
{
    if (param != 13 || !gost_hash(data, size, out32))
        memset(out32, 0, GOST_DIGEST_LEN);
}

/* Hashes data and signs the digest with the key stored in fileName under key16. */
void sign(const char *fileName, const unsigned char key16[KEY_LEN], const unsigned char *data,
          unsigned int size, unsigned char sig64[GOST_SIG_LEN])
{
    uint8_t digest[GOST_DIGEST_LEN];
    EVP_PKEY *pkey = NULL;

    memset(sig64, 0, GOST_SIG_LEN);
    if (gost_engine() == NULL)
        return;
    pkey = read_key(fileName, key16);
    if (pkey != NULL && gost_hash(data, size, digest) && !gost_sign(pkey, digest, sig64))
        memset(sig64, 0, GOST_SIG_LEN);
    EVP_PKEY_free(pkey);
}
