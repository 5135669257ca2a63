/* Stand-in for Windows ncrypt.dll (CNG key storage), written from its callers in
 * Syrerel/src/AllaNex (CNGUnsafe, SxSignAlgorithm, the safe handles in CNG.cs).
 *
 * Only what is reached under Mono is here: SxSignAlgorithm opens a key (NCryptOpenStorageProvider,
 * NCryptOpenKey) only for a certificate with a private key, and Mono never gives a GOST
 * certificate one. So no key handle is ever made here, and every handle given to NCryptSignHash
 * is one that was never opened: it is refused as CNG refuses such a handle.
 */
#include "gost.h"

#define ERROR_SUCCESS      0x00000000u
#define NTE_INVALID_HANDLE 0x80090026u

uint32_t NCryptSignHash(void *hKey, void *padding, const uint8_t *hash, uint32_t cbHash,
                        uint8_t *sig, uint32_t cbSig, uint32_t *pcbResult, uint32_t flags)
{
    (void)hKey; (void)padding; (void)hash; (void)cbHash;
    (void)sig; (void)cbSig; (void)pcbResult; (void)flags;
    return NTE_INVALID_HANDLE; /* no handle of this library exists (see above) */
}

/* The handles in CNG.cs release themselves through this; nothing here owns memory. */
uint32_t NCryptFreeObject(void *hObject)
{
    (void)hObject;
    return ERROR_SUCCESS;
}
