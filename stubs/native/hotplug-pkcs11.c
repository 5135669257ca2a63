/*
 * hotplug-pkcs11.c - a stand-in for a pluggable hardware token.
 *
 * A PKCS#11 module that hands every call on, unchanged, to SoftHSM2 (or to the module named by
 * STYX_PKCS11_MODULE) and adds only hot-plug: the token counts as inserted while the file named by
 * STYX_TOKEN_FLAG exists (unset or empty: always inserted). The flag governs the whole device, every
 * slot of the module, SoftHSM2's spare uninitialized slot with the others. While pulled, the slots
 * are left out of C_GetSlotList(CK_TRUE), C_GetSlotInfo clears CKF_TOKEN_PRESENT, the slot calls answer
 * CKR_TOKEN_NOT_PRESENT, and the sessions opened before the pull are closed in SoftHSM2 (so their
 * calls answer CKR_SESSION_HANDLE_INVALID). C_WaitForSlotEvent, which SoftHSM2 lacks, reports each
 * slot whose presence changed since it was last reported.
 *
 * Only C_GetFunctionList is exported: SoftHSM2's own function list refers to its C_* symbols by
 * name, so exporting ours under the same names could make it call back into us.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <p11-kit/pkcs11.h>

#define DEFAULT_MODULE "/usr/lib/softhsm/libsofthsm2.so"
#define MAX_SLOTS 64

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static CK_FUNCTION_LIST *real;          /* the real module's list */
static CK_FUNCTION_LIST mine;           /* a copy of it with our calls patched in */
static char flag_path[4096];            /* "" = always inserted */
static int initialized;
static int sessions_closed;             /* this pull has already closed the sessions */
static struct { CK_SLOT_ID id; int present; } seen[MAX_SLOTS];  /* presence last reported */
static int nseen;

static CK_RV scan(CK_SLOT_ID *event);

/* ---- the flag ---- */

static int token_out(void)
{
    return flag_path[0] && access(flag_path, F_OK) != 0;
}

/* 1 while the token is pulled; the first time a pull is noticed, close the sessions on all
   slots so a re-plug starts afresh (login state included). */
static int pulled(void)
{
    int out = token_out();
    pthread_mutex_lock(&lock);
    if (out && !sessions_closed) {
        CK_SLOT_ID ids[MAX_SLOTS];
        CK_ULONG n = MAX_SLOTS, i;
        if (real->C_GetSlotList(CK_FALSE, ids, &n) == CKR_OK)
            for (i = 0; i < n; i++)
                real->C_CloseAllSessions(ids[i]);
        sessions_closed = 1;
    }
    if (!out)
        sessions_closed = 0;
    pthread_mutex_unlock(&lock);
    return out;
}

static int slot_out(CK_SLOT_ID slot)
{
    (void)slot;
    return pulled();
}

/* ---- overridden calls ---- */

static CK_RV hp_C_Initialize(CK_VOID_PTR args)
{
    CK_RV rv = real->C_Initialize(args);
    if (rv != CKR_OK)
        return rv;
    const char *f = getenv("STYX_TOKEN_FLAG");
    pthread_mutex_lock(&lock);
    snprintf(flag_path, sizeof flag_path, "%s", f ? f : "");
    nseen = 0;
    sessions_closed = 0;
    initialized = 1;
    pthread_mutex_unlock(&lock);
    scan(NULL);                         /* the initial state is no event */
    return CKR_OK;
}

static CK_RV hp_C_Finalize(CK_VOID_PTR reserved)
{
    CK_RV rv = real->C_Finalize(reserved);
    if (rv == CKR_OK) {
        pthread_mutex_lock(&lock);
        initialized = 0;
        nseen = 0;
        pthread_mutex_unlock(&lock);
    }
    return rv;
}

static CK_RV hp_C_GetSlotList(CK_BBOOL present, CK_SLOT_ID_PTR list, CK_ULONG_PTR count)
{
    if (!present || !pulled())
        return real->C_GetSlotList(present, list, count);
    if (!count)
        return CKR_ARGUMENTS_BAD;
    *count = 0;
    return CKR_OK;
}

static CK_RV hp_C_GetSlotInfo(CK_SLOT_ID slot, CK_SLOT_INFO_PTR info)
{
    CK_RV rv = real->C_GetSlotInfo(slot, info);
    if (rv == CKR_OK && slot_out(slot))
        info->flags &= ~CKF_TOKEN_PRESENT;
    return rv;
}

static CK_RV hp_C_GetTokenInfo(CK_SLOT_ID slot, CK_TOKEN_INFO_PTR info)
{
    return slot_out(slot) ? CKR_TOKEN_NOT_PRESENT : real->C_GetTokenInfo(slot, info);
}

static CK_RV hp_C_GetMechanismList(CK_SLOT_ID slot, CK_MECHANISM_TYPE_PTR list, CK_ULONG_PTR count)
{
    return slot_out(slot) ? CKR_TOKEN_NOT_PRESENT : real->C_GetMechanismList(slot, list, count);
}

static CK_RV hp_C_GetMechanismInfo(CK_SLOT_ID slot, CK_MECHANISM_TYPE type, CK_MECHANISM_INFO_PTR info)
{
    return slot_out(slot) ? CKR_TOKEN_NOT_PRESENT : real->C_GetMechanismInfo(slot, type, info);
}

static CK_RV hp_C_InitToken(CK_SLOT_ID slot, CK_UTF8CHAR_PTR pin, CK_ULONG len, CK_UTF8CHAR_PTR label)
{
    return slot_out(slot) ? CKR_TOKEN_NOT_PRESENT : real->C_InitToken(slot, pin, len, label);
}

static CK_RV hp_C_OpenSession(CK_SLOT_ID slot, CK_FLAGS flags, CK_VOID_PTR app, CK_NOTIFY notify,
                              CK_SESSION_HANDLE_PTR session)
{
    return slot_out(slot) ? CKR_TOKEN_NOT_PRESENT
                          : real->C_OpenSession(slot, flags, app, notify, session);
}

/* Compare every slot's presence now with what was last reported. With event == NULL, take all as
   reported (the initial state); else report the first changed slot in *event (CKR_OK), or
   answer CKR_NO_EVENT. A slot seen for the first time is taken as it is, without an event. */
static CK_RV scan(CK_SLOT_ID *event)
{
    CK_SLOT_ID ids[MAX_SLOTS];
    CK_SLOT_INFO si;
    int now[MAX_SLOTS];
    CK_ULONG n = MAX_SLOTS, i;
    CK_RV rv = real->C_GetSlotList(CK_FALSE, ids, &n);
    int j, found = 0;

    if (rv != CKR_OK)
        return rv;
    for (i = 0; i < n; i++)
        now[i] = hp_C_GetSlotInfo(ids[i], &si) == CKR_OK && (si.flags & CKF_TOKEN_PRESENT);
    pthread_mutex_lock(&lock);
    for (i = 0; i < n; i++) {
        for (j = 0; j < nseen && seen[j].id != ids[i]; j++)
            ;
        if (j == nseen) {
            if (nseen == MAX_SLOTS)
                continue;
            seen[nseen].id = ids[i];
            seen[nseen++].present = now[i];
        } else if (seen[j].present != now[i] && (!event || !found)) {
            seen[j].present = now[i];
            if (event) {
                *event = ids[i];
                found = 1;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    return found || !event ? CKR_OK : CKR_NO_EVENT;
}

static CK_RV hp_C_WaitForSlotEvent(CK_FLAGS flags, CK_SLOT_ID_PTR slot, CK_VOID_PTR reserved)
{
    CK_RV rv;
    (void)reserved;
    if (!slot)
        return CKR_ARGUMENTS_BAD;
    for (;;) {
        if (!initialized)
            return CKR_CRYPTOKI_NOT_INITIALIZED;
        rv = scan(slot);
        if (rv != CKR_NO_EVENT || (flags & CKF_DONT_BLOCK))
            return rv;
        usleep(100000);
    }
}

/* ---- session calls: notice a pull first (closing the old sessions), then hand on ---- */

#define SESSION_CALLS \
    W(C_InitPIN, (CK_SESSION_HANDLE s, CK_UTF8CHAR_PTR a, CK_ULONG b), (s, a, b)) \
    W(C_SetPIN, (CK_SESSION_HANDLE s, CK_UTF8CHAR_PTR a, CK_ULONG b, CK_UTF8CHAR_PTR c, CK_ULONG d), (s, a, b, c, d)) \
    W(C_CloseSession, (CK_SESSION_HANDLE s), (s)) \
    W(C_GetSessionInfo, (CK_SESSION_HANDLE s, CK_SESSION_INFO_PTR a), (s, a)) \
    W(C_GetOperationState, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG_PTR b), (s, a, b)) \
    W(C_SetOperationState, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_OBJECT_HANDLE c, CK_OBJECT_HANDLE d), (s, a, b, c, d)) \
    W(C_Login, (CK_SESSION_HANDLE s, CK_USER_TYPE a, CK_UTF8CHAR_PTR b, CK_ULONG c), (s, a, b, c)) \
    W(C_Logout, (CK_SESSION_HANDLE s), (s)) \
    W(C_CreateObject, (CK_SESSION_HANDLE s, CK_ATTRIBUTE_PTR a, CK_ULONG b, CK_OBJECT_HANDLE_PTR c), (s, a, b, c)) \
    W(C_CopyObject, (CK_SESSION_HANDLE s, CK_OBJECT_HANDLE a, CK_ATTRIBUTE_PTR b, CK_ULONG c, CK_OBJECT_HANDLE_PTR d), (s, a, b, c, d)) \
    W(C_DestroyObject, (CK_SESSION_HANDLE s, CK_OBJECT_HANDLE a), (s, a)) \
    W(C_GetObjectSize, (CK_SESSION_HANDLE s, CK_OBJECT_HANDLE a, CK_ULONG_PTR b), (s, a, b)) \
    W(C_GetAttributeValue, (CK_SESSION_HANDLE s, CK_OBJECT_HANDLE a, CK_ATTRIBUTE_PTR b, CK_ULONG c), (s, a, b, c)) \
    W(C_SetAttributeValue, (CK_SESSION_HANDLE s, CK_OBJECT_HANDLE a, CK_ATTRIBUTE_PTR b, CK_ULONG c), (s, a, b, c)) \
    W(C_FindObjectsInit, (CK_SESSION_HANDLE s, CK_ATTRIBUTE_PTR a, CK_ULONG b), (s, a, b)) \
    W(C_FindObjects, (CK_SESSION_HANDLE s, CK_OBJECT_HANDLE_PTR a, CK_ULONG b, CK_ULONG_PTR c), (s, a, b, c)) \
    W(C_FindObjectsFinal, (CK_SESSION_HANDLE s), (s)) \
    W(C_EncryptInit, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a, CK_OBJECT_HANDLE b), (s, a, b)) \
    W(C_Encrypt, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_EncryptUpdate, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_EncryptFinal, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG_PTR b), (s, a, b)) \
    W(C_DecryptInit, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a, CK_OBJECT_HANDLE b), (s, a, b)) \
    W(C_Decrypt, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_DecryptUpdate, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_DecryptFinal, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG_PTR b), (s, a, b)) \
    W(C_DigestInit, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a), (s, a)) \
    W(C_Digest, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_DigestUpdate, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b), (s, a, b)) \
    W(C_DigestKey, (CK_SESSION_HANDLE s, CK_OBJECT_HANDLE a), (s, a)) \
    W(C_DigestFinal, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG_PTR b), (s, a, b)) \
    W(C_SignInit, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a, CK_OBJECT_HANDLE b), (s, a, b)) \
    W(C_Sign, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_SignUpdate, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b), (s, a, b)) \
    W(C_SignFinal, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG_PTR b), (s, a, b)) \
    W(C_SignRecoverInit, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a, CK_OBJECT_HANDLE b), (s, a, b)) \
    W(C_SignRecover, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_VerifyInit, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a, CK_OBJECT_HANDLE b), (s, a, b)) \
    W(C_Verify, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG d), (s, a, b, c, d)) \
    W(C_VerifyUpdate, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b), (s, a, b)) \
    W(C_VerifyFinal, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b), (s, a, b)) \
    W(C_VerifyRecoverInit, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a, CK_OBJECT_HANDLE b), (s, a, b)) \
    W(C_VerifyRecover, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_DigestEncryptUpdate, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_DecryptDigestUpdate, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_SignEncryptUpdate, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_DecryptVerifyUpdate, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b, CK_BYTE_PTR c, CK_ULONG_PTR d), (s, a, b, c, d)) \
    W(C_GenerateKey, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a, CK_ATTRIBUTE_PTR b, CK_ULONG c, CK_OBJECT_HANDLE_PTR d), (s, a, b, c, d)) \
    W(C_GenerateKeyPair, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a, CK_ATTRIBUTE_PTR b, CK_ULONG c, CK_ATTRIBUTE_PTR d, CK_ULONG e, CK_OBJECT_HANDLE_PTR f, CK_OBJECT_HANDLE_PTR g), (s, a, b, c, d, e, f, g)) \
    W(C_WrapKey, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a, CK_OBJECT_HANDLE b, CK_OBJECT_HANDLE c, CK_BYTE_PTR d, CK_ULONG_PTR e), (s, a, b, c, d, e)) \
    W(C_UnwrapKey, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a, CK_OBJECT_HANDLE b, CK_BYTE_PTR c, CK_ULONG d, CK_ATTRIBUTE_PTR e, CK_ULONG f, CK_OBJECT_HANDLE_PTR g), (s, a, b, c, d, e, f, g)) \
    W(C_DeriveKey, (CK_SESSION_HANDLE s, CK_MECHANISM_PTR a, CK_OBJECT_HANDLE b, CK_ATTRIBUTE_PTR c, CK_ULONG d, CK_OBJECT_HANDLE_PTR e), (s, a, b, c, d, e)) \
    W(C_SeedRandom, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b), (s, a, b)) \
    W(C_GenerateRandom, (CK_SESSION_HANDLE s, CK_BYTE_PTR a, CK_ULONG b), (s, a, b)) \
    W(C_GetFunctionStatus, (CK_SESSION_HANDLE s), (s)) \
    W(C_CancelFunction, (CK_SESSION_HANDLE s), (s))

#define W(name, params, args) \
    static CK_RV hp_##name params { pulled(); return real->name args; }
SESSION_CALLS
#undef W

/* ---- loading ---- */

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR list)
{
    CK_RV rv = CKR_OK;
    if (!list)
        return CKR_ARGUMENTS_BAD;
    pthread_mutex_lock(&lock);
    if (!real) {
        const char *path = getenv("STYX_PKCS11_MODULE");
        void *h = dlopen(path && *path ? path : DEFAULT_MODULE, RTLD_NOW | RTLD_LOCAL);
        CK_C_GetFunctionList get = h ? (CK_C_GetFunctionList)dlsym(h, "C_GetFunctionList") : NULL;
        CK_FUNCTION_LIST *fl = NULL;
        if (!get || get(&fl) != CKR_OK || !fl) {
            fprintf(stderr, "hotplug-pkcs11: cannot load %s: %s\n",
                    path && *path ? path : DEFAULT_MODULE, h ? "no function list" : dlerror());
            rv = CKR_GENERAL_ERROR;
        } else {
            mine = *fl;
            mine.C_Initialize = hp_C_Initialize;
            mine.C_Finalize = hp_C_Finalize;
            mine.C_GetFunctionList = C_GetFunctionList;
            mine.C_GetSlotList = hp_C_GetSlotList;
            mine.C_GetSlotInfo = hp_C_GetSlotInfo;
            mine.C_GetTokenInfo = hp_C_GetTokenInfo;
            mine.C_GetMechanismList = hp_C_GetMechanismList;
            mine.C_GetMechanismInfo = hp_C_GetMechanismInfo;
            mine.C_InitToken = hp_C_InitToken;
            mine.C_OpenSession = hp_C_OpenSession;
            mine.C_WaitForSlotEvent = hp_C_WaitForSlotEvent;
#define W(name, params, args) mine.name = hp_##name;
            SESSION_CALLS
#undef W
            real = fl;
        }
    }
    pthread_mutex_unlock(&lock);
    if (rv == CKR_OK)
        *list = &mine;
    return rv;
}
