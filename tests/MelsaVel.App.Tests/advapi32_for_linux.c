/* Test helper, not the app: advapi32's credential calls (CredWriteW, CredReadW, CredFree) for the app's
   tests on Linux, where the CredentialManagement stand-in calls them to keep the credential file's key.
   The Windows Credential Manager is a store of the system; here the store is this process's memory,
   keyed by type and target. errno is the error the stand-in's SetLastError imports read
   (ERROR_NOT_FOUND, 1168, for a missing credential). */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t Flags, Type;
    uint16_t *TargetName, *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias, *UserName;
} CREDENTIALW;

typedef struct stored { CREDENTIALW credential; struct stored *next; } stored;
static stored *store;

static uint16_t *copy_text(const uint16_t *text)
{
    if (!text) return NULL;
    size_t length = 0;
    while (text[length]) length++;
    uint16_t *copy = malloc((length + 1) * 2);
    memcpy(copy, text, (length + 1) * 2);
    return copy;
}

static int same_text(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

static stored *find(const uint16_t *target, uint32_t type)
{
    for (stored *at = store; at; at = at->next)
        if (at->credential.Type == type && same_text(at->credential.TargetName, target)) return at;
    return NULL;
}

/* One copy in one allocation, so CredFree frees it whole. */
static CREDENTIALW *copy_credential(const CREDENTIALW *from)
{
    CREDENTIALW *copy = calloc(1, sizeof *copy + from->CredentialBlobSize);
    *copy = *from;
    copy->CredentialBlob = (uint8_t *)(copy + 1);
    memcpy(copy->CredentialBlob, from->CredentialBlob, from->CredentialBlobSize);
    return copy;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    if (!credential->TargetName) { errno = 87; return 0; }
    stored *at = find(credential->TargetName, credential->Type);
    if (!at) {
        at = calloc(1, sizeof *at);
        at->next = store;
        store = at;
    } else {
        free(at->credential.TargetName);
        free(at->credential.UserName);
        free(at->credential.CredentialBlob);
    }
    at->credential = *credential;
    at->credential.TargetName = copy_text(credential->TargetName);
    at->credential.UserName = copy_text(credential->UserName);
    at->credential.CredentialBlob = malloc(credential->CredentialBlobSize + 1);
    memcpy(at->credential.CredentialBlob, credential->CredentialBlob, credential->CredentialBlobSize);
    at->credential.Comment = at->credential.TargetAlias = NULL;
    at->credential.Attributes = NULL;
    return 1;
}

int CredReadW(const uint16_t *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    stored *at = target ? find(target, type) : NULL;
    if (!at) { errno = 1168; return 0; }
    *credential = copy_credential(&at->credential);
    return 1;
}

void CredFree(void *buffer)
{
    free(buffer);
}
