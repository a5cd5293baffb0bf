/*
 * Stand-in for the Windows Credential Manager's CredReadW and CredFree (Advapi32.dll), for running
 * SendPdbsDotNet's /credentials under Mono, which looks for Advapi32.dll as libAdvapi32.so:
 *
 *     cc -shared -fPIC -o stubs/libAdvapi32.so stubs/advapi32.c
 *     LD_LIBRARY_PATH=stubs ADVAPI32_CREDENTIALS=creds.txt mono SendPdbsDotNet.exe /credentials TARGET ...
 *
 * ADVAPI32_CREDENTIALS names a UTF-8 text file of generic credentials, one a line:
 * target, user name and password, tab-separated.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CRED_TYPE_GENERIC 1

typedef uint16_t WCHAR;

/* Windows' CREDENTIALW. */
typedef struct {
    uint32_t Flags;
    uint32_t Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

/* Converts UTF-8 to a new zero-terminated UTF-16 string and gives its length in units. */
static WCHAR *utf16(char *s, size_t *units)
{
    size_t inLeft = strlen(s), outLeft = inLeft * sizeof(WCHAR);
    WCHAR *w = calloc(inLeft + 1, sizeof(WCHAR));
    char *out = (char *)w;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &s, &inLeft, &out, &outLeft);
    iconv_close(cd);
    *units = (WCHAR *)out - w;
    return w;
}

int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    const char *path = getenv("ADVAPI32_CREDENTIALS");
    FILE *store = path ? fopen(path, "r") : NULL;
    char line[4096];
    (void)flags;
    if (!store)
        return 0;
    while (type == CRED_TYPE_GENERIC && fgets(line, sizeof line, store)) {
        line[strcspn(line, "\r\n")] = 0;
        char *user = strchr(line, '\t');
        char *password = user ? strchr(user + 1, '\t') : NULL;
        if (!password)
            continue;
        *user++ = 0;
        *password++ = 0;
        size_t targetLength, userLength, passwordLength, i = 0;
        WCHAR *name = utf16(line, &targetLength);
        while (name[i] && name[i] == target[i])
            i++;
        if (name[i] != target[i]) {
            free(name);
            continue;
        }
        WCHAR *userName = utf16(user, &userLength), *blob = utf16(password, &passwordLength);
        CREDENTIALW *c = calloc(1, sizeof(CREDENTIALW) + (targetLength + userLength + 2 + passwordLength) * sizeof(WCHAR));
        c->Type = CRED_TYPE_GENERIC;
        c->TargetName = memcpy(c + 1, name, targetLength * sizeof(WCHAR));
        c->UserName = memcpy(c->TargetName + targetLength + 1, userName, userLength * sizeof(WCHAR));
        c->CredentialBlob = memcpy(c->UserName + userLength + 1, blob, passwordLength * sizeof(WCHAR));
        c->CredentialBlobSize = (uint32_t)(passwordLength * sizeof(WCHAR));
        free(name);
        free(userName);
        free(blob);
        *credential = c;
        fclose(store);
        return 1;
    }
    fclose(store);
    return 0;
}

int CredFree(void *buffer)
{
    free(buffer);
    return 1;
}
