/*
 * Stand-in for the Windows credential, LSA and input APIs that SerenityCredentialProvider.NET
 * calls (credui, advapi32, secur32, user32, kernel32), for running under Mono off Windows. Mono
 * loads it through src/SerenityCredentialProvider.NET.dll.config. Strings are UTF-16, as the
 * Unicode entry points take them; a failed call leaves its Win32 error in errno, where Mono's
 * Marshal.GetLastWin32Error reads it.
 *
 * Protected credentials are "@@D" followed by four hex digits a character. A packed buffer is the
 * user name's and the password's byte counts (two 32-bit numbers), then the two UTF-16 strings.
 */
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define STATUS_NO_SUCH_PACKAGE ((int32_t)0xC00000FE)
#define CRED_UNPROTECTED 0
#define CRED_USER_PROTECTION 1

typedef struct { uint16_t Length; uint16_t MaximumLength; char *Buffer; } LSA_STRING;
typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

static uint32_t wlen(const WCHAR *s)
{
    uint32_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

static BOOL fail(int error)
{
    errno = error;
    return 0;
}

BOOL CredIsProtectedW(const WCHAR *credentials, int *protectionType)
{
    *protectionType = wlen(credentials) >= 3 && credentials[0] == '@' && credentials[1] == '@' && credentials[2] == 'D'
        ? CRED_USER_PROTECTION : CRED_UNPROTECTED;
    return 1;
}

BOOL CredProtectW(BOOL asSelf, const WCHAR *credentials, uint32_t cchCredentials, WCHAR *protectedCredentials,
                  uint32_t *cchMaxChars, int *protectionType)
{
    static const char hex[] = "0123456789ABCDEF";
    uint32_t length = wlen(credentials), needed = 3 + 4 * length + 1, i, j;

    if (cchCredentials > 0 && length > cchCredentials - 1)
        length = cchCredentials - 1, needed = 3 + 4 * length + 1;
    if (protectedCredentials == NULL || *cchMaxChars < needed) {
        *cchMaxChars = needed;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    protectedCredentials[0] = '@', protectedCredentials[1] = '@', protectedCredentials[2] = 'D';
    for (i = 0; i < length; i++)
        for (j = 0; j < 4; j++)
            protectedCredentials[3 + 4 * i + j] = hex[(credentials[i] >> (12 - 4 * j)) & 0xF];
    protectedCredentials[needed - 1] = 0;
    *cchMaxChars = needed;
    *protectionType = CRED_USER_PROTECTION;
    return 1;
}

BOOL CredPackAuthenticationBufferW(uint32_t flags, const WCHAR *userName, const WCHAR *password,
                                   uint8_t *packed, uint32_t *cbPacked)
{
    uint32_t userBytes = 2 * wlen(userName), passwordBytes = 2 * wlen(password), needed = 8 + userBytes + passwordBytes;

    if (packed == NULL || *cbPacked < needed) {
        *cbPacked = needed;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    memcpy(packed, &userBytes, 4);
    memcpy(packed + 4, &passwordBytes, 4);
    memcpy(packed + 8, userName, userBytes);
    memcpy(packed + 8 + userBytes, password, passwordBytes);
    *cbPacked = needed;
    return 1;
}

/* Copies count characters and a terminator when they fit; reports the size needed either way. */
static int put(WCHAR *target, uint32_t *cchMax, const WCHAR *source, uint32_t count)
{
    int fits = target != NULL && cchMax != NULL && *cchMax >= count + 1;

    if (fits) {
        memcpy(target, source, 2 * count);
        target[count] = 0;
    }
    if (cchMax)
        *cchMax = count + 1;
    return fits;
}

/* A user name given as DOMAIN\user comes back as its two parts. */
BOOL CredUnPackAuthenticationBufferW(uint32_t flags, const uint8_t *buffer, uint32_t cbBuffer,
                                     WCHAR *userName, uint32_t *cchMaxUserName, WCHAR *domainName,
                                     uint32_t *cchMaxDomainName, WCHAR *password, uint32_t *cchMaxPassword)
{
    uint32_t userBytes, passwordBytes, userCount, separator, domainCount = 0;
    WCHAR user[1024], secret[1024];
    int fits;

    if (buffer == NULL || cbBuffer < 8)
        return fail(ERROR_INVALID_PARAMETER);
    memcpy(&userBytes, buffer, 4);
    memcpy(&passwordBytes, buffer + 4, 4);
    if (userBytes > sizeof user || passwordBytes > sizeof secret || 8 + (uint64_t)userBytes + passwordBytes > cbBuffer)
        return fail(ERROR_INVALID_PARAMETER);
    memcpy(user, buffer + 8, userBytes);
    memcpy(secret, buffer + 8 + userBytes, passwordBytes);
    userCount = userBytes / 2;
    for (separator = 0; separator < userCount; separator++)
        if (user[separator] == '\\') {
            domainCount = separator;
            break;
        }
    if (separator == userCount)
        separator = 0;
    else
        separator++;

    fits = put(userName, cchMaxUserName, user + separator, userCount - separator);
    fits &= put(domainName, cchMaxDomainName, user, domainCount) || (domainName == NULL && cchMaxDomainName == NULL);
    fits &= put(password, cchMaxPassword, secret, passwordBytes / 2);
    return fits ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}

int32_t LsaConnectUntrusted(void **lsaHandle)
{
    *lsaHandle = (void *)1;
    return 0;
}

/* Negotiate is the one package known here, with id 0. */
int32_t LsaLookupAuthenticationPackage(void *lsaHandle, const LSA_STRING *packageName, uint32_t *authenticationPackage)
{
    if (packageName->Length != strlen("Negotiate") || memcmp(packageName->Buffer, "Negotiate", packageName->Length) != 0)
        return STATUS_NO_SUCH_PACKAGE;
    *authenticationPackage = 0;
    return 0;
}

int32_t LsaDeregisterLogonProcess(void *lsaHandle)
{
    return 0;
}

uint32_t GetTickCount(void)
{
    struct timespec now;

    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

/* There is no keyboard or mouse to watch here: the person counts as always at the machine. */
BOOL GetLastInputInfo(LASTINPUTINFO *lastInputInfo)
{
    lastInputInfo->dwTime = GetTickCount();
    return 1;
}
