/*
 * Stand-in for the Windows calls the program makes through DllImport (WinHttp.dll, kernel32.dll,
 * Kernel32.dll, Wtsapi32.dll, Advapi32.dll), which Mono on Linux lacks. The build compiles this
 * one file into libWinHttp.so, libWtsapi32.so and libAdvapi32.so beside activation.exe. Mono's own
 * config maps kernel32.dll into the process itself, where these functions are found once
 * libWinHttp.so (always the first loaded) is in, since Mono loads libraries globally.
 *
 * The interactive user's proxy settings come from two environment variables:
 *   WINHTTP_IE_PROXY            the LAN proxy (lpszProxy)
 *   WINHTTP_IE_AUTOCONFIG_URL   the auto-config URL (lpszAutoConfigUrl)
 * Unset gives NULL. There is no WPAD and no PAC engine here, so discovery and PAC lookups fail.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

typedef struct {
    BOOL fAutoDetect;
    WCHAR *lpszAutoConfigUrl;
    WCHAR *lpszProxy;
    WCHAR *lpszProxyBypass;
} WINHTTP_CURRENT_USER_IE_PROXY_CONFIG;

/* The variable's value as a UTF-16 string that GlobalFree releases, or NULL when unset. */
static WCHAR *env_to_wide(const char *name)
{
    const char *value = getenv(name);
    size_t i, length;
    WCHAR *wide;

    if (value == NULL)
        return NULL;
    length = strlen(value);
    wide = malloc((length + 1) * sizeof(WCHAR));
    for (i = 0; i <= length; i++)
        wide[i] = (unsigned char)value[i];
    return wide;
}

BOOL WinHttpGetIEProxyConfigForCurrentUser(WINHTTP_CURRENT_USER_IE_PROXY_CONFIG *config)
{
    config->fAutoDetect = 0;
    config->lpszAutoConfigUrl = env_to_wide("WINHTTP_IE_AUTOCONFIG_URL");
    config->lpszProxy = env_to_wide("WINHTTP_IE_PROXY");
    config->lpszProxyBypass = NULL;
    return 1;
}

BOOL WinHttpDetectAutoProxyConfigUrl(DWORD flags, WCHAR **url)
{
    *url = NULL;
    return 0;
}

BOOL WinHttpGetProxyForUrl(HANDLE session, const WCHAR *url, void *options, void *info)
{
    return 0;
}

HANDLE WinHttpOpen(const WCHAR *agent, DWORD accessType, const WCHAR *proxy, const WCHAR *bypass, DWORD flags)
{
    return malloc(1);
}

BOOL WinHttpCloseHandle(HANDLE handle)
{
    free(handle);
    return 1;
}

BOOL ProcessIdToSessionId(DWORD processId, DWORD *sessionId)
{
    pid_t sid = getsid((pid_t)processId);

    if (sid == -1)
        return 0;
    *sessionId = (DWORD)sid;
    return 1;
}

/* The token is a handle that holds the session's id. */
BOOL WTSQueryUserToken(DWORD sessionId, HANDLE *token)
{
    DWORD *handle = malloc(sizeof(DWORD));

    *handle = sessionId;
    *token = handle;
    return 1;
}

BOOL ImpersonateLoggedOnUser(HANDLE token)
{
    return 1;
}

BOOL RevertToSelf(void)
{
    return 1;
}

BOOL CloseHandle(HANDLE handle)
{
    free(handle);
    return 1;
}

HANDLE GlobalFree(HANDLE memory)
{
    free(memory);
    return NULL;
}
