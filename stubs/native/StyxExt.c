/* Stand-in for the vendor's StyxExt.dll (GOST signature check for CNG, token licence checks,
 * autologon PIN store, certificate helpers), written from its callers: Syrerel/src/AllaNex
 * (CNGUnsafe, SxSignAlgorithm) and StyxTokenUserManager/src/Main.cs. Strings are LPStr
 * (UTF-8 under Mono); results are HRESULT-style codes, 0 = success.
 *
 * Licence: Styx_SetAFRL and Styx_SetLCKW always refuse (NTE_PERM). Nothing here lets a token
 * pass, so nothing is ever registered for a token, and the eject calls find nothing to remove.
 *
 * Token-bound cipher: AES-256-CTR under K = GOST R 34.11-94 of
 *     label (zero-terminated) || type (u32 LE) || localMachine (u32 LE) || cbSerial (u32 LE) || serial
 * with label "StyxExt/token-mem" for SxU_MemBufToTokenEncMem (IV all zeros, so the same inputs
 * give the same output) and "StyxExt/pin" (localMachine 0) for the PIN store (random IV).
 *
 * PIN store: one file per token, $STYXEXT_PIN_DIR (default $HOME/.styxext, made 0700) /
 * pin-<type as 8 hex digits>-<serial in hex>, mode 0600, holding
 *     "SXP1" | IV (16 bytes) | AES-256-CTR(K_pin, IV, PIN)      (PIN 1..256 bytes)
 *
 * Styx_SetECKV / Styx_SetECRV open the value of a token's key pair object (ECK, or ELK with
 * localMachine 1) or certificate object (ECR, or ELR) with the token-bound cipher, the inverse of
 * SxU_MemBufToTokenEncMem: a key pair is the blob below, whose certificate is handed back; a
 * certificate is DER. A value that does not open so gives NTE_BAD_DATA. Nothing is registered.
 *
 * SxU_CerPairToStyxPfx blob, all u32 little-endian:
 *     0  "SXPF"         4  version = 1     8  provType      12 keySpec
 *     16 localMachine   20 cbCert          24 cbContName    28 cbProvName
 *     32 certificate (DER) | container name | provider name (UTF-8, no terminators)
 */
#include "gost.h"

#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/rand.h>
#include <openssl/x509.h>

#define NTE_PERM              0x80090010u
#define NTE_NOT_FOUND         0x80090011u
#define NTE_INVALID_PARAMETER 0x80090027u
#define NTE_BUFFER_TOO_SMALL  0x80090028u
#define NTE_FAIL              0x80090020u
#define NTE_NO_MEMORY         0x8009000Eu
#define NTE_BAD_DATA          0x80090005u
#define CRYPT_E_NOT_FOUND     0x80092004u
#define CRYPT_E_ASN1_BADTAG   0x8009310Bu

#define MAX_SERIAL 64
#define MAX_PIN    256
#define PIN_MAGIC  "SXP1"
#define PFX_MAGIC  "SXPF"

typedef struct { uint32_t cbData; uint8_t *pbData; } CRYPT_OBJID_BLOB;
typedef struct { char *pszObjId; CRYPT_OBJID_BLOB Parameters; } CRYPT_ALGORITHM_IDENTIFIER;
typedef struct { uint32_t cbData; uint8_t *pbData; uint32_t cUnusedBits; } CRYPT_BIT_BLOB;
typedef struct { CRYPT_ALGORITHM_IDENTIFIER Algorithm; CRYPT_BIT_BLOB PublicKey; } CERT_PUBLIC_KEY_INFO;

/* ---- GOST signature check ---- */

/* TRUE (1) when sig is the GOST R 34.10-2001 signature (s || r) of the 32-byte hash under the
 * key in pki (encoded parameters and key value as in the certificate), else FALSE (0). */
int CryptDllVerifyEncodedSignature(uint32_t encType, const CERT_PUBLIC_KEY_INFO *pki,
                                   const CRYPT_ALGORITHM_IDENTIFIER *sigAlg, void *reserved,
                                   const char *algName, const char *hashAlgName,
                                   const uint8_t *hash, uint32_t cbHash, const uint8_t *sig, uint32_t cbSig)
{
    EVP_PKEY *pkey;
    int ok;

    (void)encType; (void)reserved; (void)algName; (void)hashAlgName;
    if (pki == NULL || pki->Algorithm.pszObjId == NULL
        || strcmp(pki->Algorithm.pszObjId, "1.2.643.2.2.19") != 0
        || (sigAlg != NULL && sigAlg->pszObjId != NULL && strcmp(sigAlg->pszObjId, "1.2.643.2.2.3") != 0)
        || pki->PublicKey.cUnusedBits != 0 || hash == NULL || sig == NULL
        || cbHash != GOST_DIGEST_LEN || cbSig != GOST_SIG_LEN)
        return 0;
    pkey = gost_pubkey_from_der(pki->Algorithm.Parameters.pbData, pki->Algorithm.Parameters.cbData,
                                pki->PublicKey.pbData, pki->PublicKey.cbData);
    ok = pkey != NULL && gost_verify(pkey, hash, sig);
    EVP_PKEY_free(pkey);
    return ok;
}

/* ---- Licence: always refused ---- */

uint32_t Styx_SetAFRL(uint32_t tokenType, const uint8_t *serial, uint32_t cbSerial,
                      const uint8_t *data, uint32_t cbData, int32_t pid)
{
    (void)tokenType; (void)serial; (void)cbSerial; (void)data; (void)cbData; (void)pid;
    return NTE_PERM;
}

uint32_t Styx_SetLCKW(uint32_t tokenType, const uint8_t *serial, uint32_t cbSerial,
                      const uint8_t *data, uint32_t cbData, int32_t flags)
{
    (void)tokenType; (void)serial; (void)cbSerial; (void)data; (void)cbData; (void)flags;
    return NTE_PERM;
}

/* Nothing is registered for any token while the licence refuses, so there is nothing to remove. */
uint32_t Styx_EjectToken(uint32_t tokenType, const uint8_t *serial, uint32_t cbSerial, int32_t localMachine)
{
    (void)tokenType; (void)serial; (void)cbSerial; (void)localMachine;
    return 0;
}

uint32_t SxU_EjectAllTokens(int32_t localMachine)
{
    (void)localMachine;
    return 0;
}

/* ---- Token-bound cipher ---- */

static void put_u32(uint8_t *p, uint32_t v)
{
    p[0] = (uint8_t)v;
    p[1] = (uint8_t)(v >> 8);
    p[2] = (uint8_t)(v >> 16);
    p[3] = (uint8_t)(v >> 24);
}

static int token_key(const char *label, uint32_t type, const uint8_t *serial, uint32_t cbSerial,
                     uint32_t localMachine, uint8_t key[32])
{
    uint8_t buf[32 + 12 + MAX_SERIAL];
    size_t n = strlen(label) + 1;

    memcpy(buf, label, n);
    put_u32(buf + n, type);
    put_u32(buf + n + 4, localMachine);
    put_u32(buf + n + 8, cbSerial);
    memcpy(buf + n + 12, serial, cbSerial);
    return gost_hash(buf, n + 12 + cbSerial, key);
}

/* out = AES-256-CTR(key, iv, in); in and out may be the same buffer. */
static int ctr(const uint8_t key[32], const uint8_t iv[16], const uint8_t *in, uint8_t *out, uint32_t cb)
{
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    int n1 = 0, n2 = 0;
    int ok = c != NULL && EVP_EncryptInit_ex(c, EVP_aes_256_ctr(), NULL, key, iv)
             && EVP_EncryptUpdate(c, out, &n1, in, (int)cb) && EVP_EncryptFinal_ex(c, out + n1, &n2)
             && (uint32_t)(n1 + n2) == cb;

    EVP_CIPHER_CTX_free(c);
    return ok;
}

static int serial_ok(const uint8_t *serial, uint32_t cbSerial)
{
    return serial != NULL && cbSerial > 0 && cbSerial <= MAX_SERIAL;
}

/* The blob (e.g. from SxU_CerPairToStyxPfx) encrypted for the token, same length. */
uint32_t SxU_MemBufToTokenEncMem(uint32_t tokenType, const uint8_t *serial, uint32_t cbSerial,
                                 const uint8_t *in, uint8_t *out, uint32_t cb, int32_t localMachine)
{
    static const uint8_t zero_iv[16];
    uint8_t key[32];
    int ok;

    if (!serial_ok(serial, cbSerial) || (cb > 0 && (in == NULL || out == NULL)) || cb > 0x7FFFFFFFu)
        return NTE_INVALID_PARAMETER;
    if (cb == 0)
        return 0;
    ok = token_key("StyxExt/token-mem", tokenType, serial, cbSerial, localMachine != 0, key)
         && ctr(key, zero_iv, in, out, cb);
    OPENSSL_cleanse(key, sizeof(key));
    return ok ? 0 : NTE_FAIL;
}

/* ---- Autologon PIN store ---- */

/* Fills path with the PIN file of the token (making the folder when create is set); 0 on failure. */
static int pin_path(uint32_t type, const uint8_t *serial, uint32_t cbSerial, int create, char *path, size_t size)
{
    const char *dir = getenv("STYXEXT_PIN_DIR"), *home;
    char def[4096];
    size_t n;
    uint32_t i;

    if (dir == NULL || *dir == '\0') {
        if ((home = getenv("HOME")) == NULL || *home == '\0')
            return 0;
        if ((size_t)snprintf(def, sizeof(def), "%s/.styxext", home) >= sizeof(def))
            return 0;
        dir = def;
    }
    if (create && mkdir(dir, 0700) != 0 && errno != EEXIST)
        return 0;
    n = (size_t)snprintf(path, size, "%s/pin-%08x-", dir, type);
    if (n + 2 * cbSerial + 1 > size)
        return 0;
    for (i = 0; i < cbSerial; i++)
        n += (size_t)sprintf(path + n, "%02x", serial[i]);
    return 1;
}

uint32_t SxU_EncPIN(uint32_t tokenType, const uint8_t *serial, uint32_t cbSerial,
                    const uint8_t *pin, uint32_t cbPin)
{
    char path[4352], tmp[4400];
    uint8_t key[32], rec[4 + 16 + MAX_PIN];
    int fd, ok;

    if (!serial_ok(serial, cbSerial) || pin == NULL || cbPin == 0 || cbPin > MAX_PIN)
        return NTE_INVALID_PARAMETER;
    if (!pin_path(tokenType, serial, cbSerial, 1, path, sizeof(path)))
        return NTE_FAIL;
    memcpy(rec, PIN_MAGIC, 4);
    ok = RAND_bytes(rec + 4, 16) == 1
         && token_key("StyxExt/pin", tokenType, serial, cbSerial, 0, key)
         && ctr(key, rec + 4, pin, rec + 20, cbPin);
    OPENSSL_cleanse(key, sizeof(key));
    if (!ok)
        return NTE_FAIL;
    /* Written beside the store and renamed over it, so a reader never sees half a file. */
    snprintf(tmp, sizeof(tmp), "%s.tmp", path);
    fd = open(tmp, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    if (fd < 0)
        return NTE_FAIL;
    ok = fchmod(fd, 0600) == 0 && write(fd, rec, 20 + cbPin) == (ssize_t)(20 + cbPin);
    ok = close(fd) == 0 && ok && rename(tmp, path) == 0;
    if (!ok)
        unlink(tmp);
    return ok ? 0 : NTE_FAIL;
}

uint32_t SxU_ChkPIN(uint32_t tokenType, const uint8_t *serial, uint32_t cbSerial)
{
    char path[4352];
    struct stat st;

    if (!serial_ok(serial, cbSerial))
        return NTE_INVALID_PARAMETER;
    if (!pin_path(tokenType, serial, cbSerial, 0, path, sizeof(path)))
        return NTE_FAIL;
    return stat(path, &st) == 0 && S_ISREG(st.st_mode) ? 0 : NTE_NOT_FOUND;
}

/* The stored PIN into pin (cbPin bytes), its length into *pcbPin; pin == NULL asks the length. */
uint32_t SxU_DecPIN(uint32_t tokenType, const uint8_t *serial, uint32_t cbSerial,
                    uint8_t *pin, uint32_t cbPin, uint32_t *pcbPin)
{
    char path[4352];
    uint8_t key[32], rec[4 + 16 + MAX_PIN + 1];
    ssize_t got;
    uint32_t n;
    int fd, ok;

    if (!serial_ok(serial, cbSerial) || pcbPin == NULL)
        return NTE_INVALID_PARAMETER;
    if (!pin_path(tokenType, serial, cbSerial, 0, path, sizeof(path)))
        return NTE_FAIL;
    if ((fd = open(path, O_RDONLY)) < 0)
        return errno == ENOENT ? NTE_NOT_FOUND : NTE_FAIL;
    got = read(fd, rec, sizeof(rec));
    close(fd);
    if (got < 21 || got > 20 + MAX_PIN || memcmp(rec, PIN_MAGIC, 4) != 0)
        return NTE_FAIL; /* not a PIN record of this store */
    n = (uint32_t)got - 20;
    *pcbPin = n;
    if (pin == NULL)
        return 0;
    if (cbPin < n)
        return NTE_BUFFER_TOO_SMALL;
    ok = token_key("StyxExt/pin", tokenType, serial, cbSerial, 0, key) && ctr(key, rec + 4, rec + 20, pin, n);
    OPENSSL_cleanse(key, sizeof(key));
    OPENSSL_cleanse(rec, sizeof(rec));
    return ok ? 0 : NTE_FAIL;
}

uint32_t SxU_DelPIN(uint32_t tokenType, const uint8_t *serial, uint32_t cbSerial)
{
    char path[4352];

    if (!serial_ok(serial, cbSerial))
        return NTE_INVALID_PARAMETER;
    if (!pin_path(tokenType, serial, cbSerial, 0, path, sizeof(path)))
        return NTE_FAIL;
    if (unlink(path) == 0)
        return 0;
    return errno == ENOENT ? NTE_NOT_FOUND : NTE_FAIL;
}

/* ---- Certificate helpers ---- */

static X509 *decode_cert(const uint8_t *cert, uint32_t cbCert)
{
    const unsigned char *p = cert;
    X509 *x;

    if (cert == NULL || cbCert == 0 || cbCert > 0x7FFFFFFFu)
        return NULL;
    x = d2i_X509(NULL, &p, (long)cbCert);
    if (x != NULL && p != cert + cbCert) { /* trailing bytes: not one DER certificate */
        X509_free(x);
        x = NULL;
    }
    return x;
}

/* The subject CN, else O, else the first RDN value, as UTF-8 without terminator. */
uint32_t SxU_GetCerDispName(const uint8_t *cert, uint32_t cbCert, uint8_t *name, uint32_t *pcbName)
{
    X509 *x;
    X509_NAME *subj;
    unsigned char *utf8 = NULL;
    int i, len = -1;
    uint32_t rc;

    if (pcbName == NULL)
        return NTE_INVALID_PARAMETER;
    if ((x = decode_cert(cert, cbCert)) == NULL)
        return CRYPT_E_ASN1_BADTAG;
    subj = X509_get_subject_name(x);
    if ((i = X509_NAME_get_index_by_NID(subj, NID_commonName, -1)) < 0
        && (i = X509_NAME_get_index_by_NID(subj, NID_organizationName, -1)) < 0)
        i = X509_NAME_entry_count(subj) > 0 ? 0 : -1;
    if (i >= 0)
        len = ASN1_STRING_to_UTF8(&utf8, X509_NAME_ENTRY_get_data(X509_NAME_get_entry(subj, i)));
    if (len < 0) {
        rc = i < 0 ? CRYPT_E_NOT_FOUND : CRYPT_E_ASN1_BADTAG;
    } else if (name == NULL) {
        *pcbName = (uint32_t)len;
        rc = 0;
    } else if (*pcbName < (uint32_t)len) {
        *pcbName = (uint32_t)len;
        rc = NTE_BUFFER_TOO_SMALL;
    } else {
        memcpy(name, utf8, (size_t)len);
        *pcbName = (uint32_t)len;
        rc = 0;
    }
    OPENSSL_free(utf8);
    X509_free(x);
    return rc;
}

/* The certificate with its key container, provider, type, key spec and machine flag, in the
 * blob described at the top. */
uint32_t SxU_CerPairToStyxPfx(const uint8_t *cert, uint32_t cbCert, const char *contName,
                              const char *provName, uint32_t provType, uint32_t keySpec,
                              int32_t localMachine, uint8_t *out, uint32_t cbOut, uint32_t *pcbOut)
{
    size_t cbCont = contName != NULL ? strlen(contName) : 0;
    size_t cbProv = provName != NULL ? strlen(provName) : 0;
    size_t need = 32 + (size_t)cbCert + cbCont + cbProv;
    X509 *x;

    if (pcbOut == NULL)
        return NTE_INVALID_PARAMETER;
    if ((x = decode_cert(cert, cbCert)) == NULL)
        return CRYPT_E_ASN1_BADTAG;
    X509_free(x);
    if (need > 0x7FFFFFFFu)
        return NTE_INVALID_PARAMETER;
    *pcbOut = (uint32_t)need;
    if (out == NULL)
        return 0;
    if (cbOut < need)
        return NTE_BUFFER_TOO_SMALL;
    memcpy(out, PFX_MAGIC, 4);
    put_u32(out + 4, 1);
    put_u32(out + 8, provType);
    put_u32(out + 12, keySpec);
    put_u32(out + 16, localMachine != 0);
    put_u32(out + 20, cbCert);
    put_u32(out + 24, (uint32_t)cbCont);
    put_u32(out + 28, (uint32_t)cbProv);
    memcpy(out + 32, cert, cbCert);
    if (cbCont > 0)
        memcpy(out + 32 + cbCert, contName, cbCont);
    if (cbProv > 0)
        memcpy(out + 32 + cbCert + cbCont, provName, cbProv);
    return 0;
}

/* ---- Key pair and certificate objects of a token ---- */

static uint32_t get_u32(const uint8_t *p)
{
    return p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

/* The certificate of the key pair blob in data (cbData bytes, encrypted for the token) into
 * rawCert (cbData bytes at least), its length into *pcbRawCert. */
uint32_t Styx_SetECKV(uint32_t tokenType, const uint8_t *serial, uint32_t cbSerial,
                      const uint8_t *data, uint32_t cbData, int32_t pid,
                      uint8_t *rawCert, uint32_t *pcbRawCert, int32_t localMachine)
{
    uint8_t *blob;
    uint32_t rc;

    (void)pid;
    if (data == NULL || rawCert == NULL || pcbRawCert == NULL || cbData == 0)
        return NTE_INVALID_PARAMETER;
    if ((blob = malloc(cbData)) == NULL)
        return NTE_NO_MEMORY;
    rc = SxU_MemBufToTokenEncMem(tokenType, serial, cbSerial, data, blob, cbData, localMachine);
    if (rc == 0 && (cbData < 32 || memcmp(blob, PFX_MAGIC, 4) != 0 || get_u32(blob + 4) != 1
                    || 32 + (uint64_t)get_u32(blob + 20) + get_u32(blob + 24) + get_u32(blob + 28) > cbData))
        rc = NTE_BAD_DATA;
    if (rc == 0) {
        *pcbRawCert = get_u32(blob + 20);
        memcpy(rawCert, blob + 32, *pcbRawCert);
    }
    OPENSSL_cleanse(blob, cbData);
    free(blob);
    return rc;
}

/* The certificate in data (cbData bytes, encrypted for the token) into rawCert, same length. */
uint32_t Styx_SetECRV(uint32_t tokenType, const uint8_t *serial, uint32_t cbSerial,
                      const uint8_t *data, uint32_t cbData, uint8_t *rawCert, int32_t localMachine)
{
    X509 *x;
    uint32_t rc;

    if (data == NULL || rawCert == NULL)
        return NTE_INVALID_PARAMETER;
    if ((rc = SxU_MemBufToTokenEncMem(tokenType, serial, cbSerial, data, rawCert, cbData, localMachine)) != 0)
        return rc;
    if ((x = decode_cert(rawCert, cbData)) == NULL)
        return NTE_BAD_DATA;
    X509_free(x);
    return 0;
}
