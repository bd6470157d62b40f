/*
 * Reads the Internet Explorer proxy settings of the user logged on to this process's session.
 * GetIEConfigProxyServerAsActiveUser finds the session, gets that user's token, and impersonates
 * it while it calls GetIEConfigProxyServer. It then reverts and closes the token. Under
 * impersonation, the WinHTTP query sees the interactive user's configuration instead of the
 * process account's.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace activation
{
    class UserInfo
    {
        [DllImport("Wtsapi32.dll")]
        private static extern bool WTSQueryUserToken(UInt32 SessionId, ref IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(uint dwProcessId, ref uint pSessionId);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        #region Public
        public static bool GetIEConfigProxyServerAsActiveUser(ref string strAutoConfigProxy, ref string strLANProxyServer)
        {
            bool Result = false;

            uint dwSessionId = 0xFFFFFFFF;
            IntPtr phToken = IntPtr.Zero;

            // The && short-circuits, so WTSQueryUserToken runs only if the session lookup
            // succeeded. If either call fails, the outputs are left untouched and the method
            // returns false.
            if (ProcessIdToSessionId((uint)Process.GetCurrentProcess().Id, ref dwSessionId) &&
                WTSQueryUserToken(dwSessionId, ref phToken))
            {
                bool isImpersonated = false;

                if (phToken != IntPtr.Zero)
                {
                    isImpersonated = ImpersonateLoggedOnUser(phToken);

                }

                // Result becomes true whenever impersonation worked, even if the outputs come back
                // null because the user has no proxy configured.
                if (isImpersonated)
                {
                    GetIEConfigProxyServer(ref strAutoConfigProxy, ref strLANProxyServer);
                    Result = true;
                }

                if (isImpersonated)
                {
                    // Stop impersonating the interactive user.
                    RevertToSelf();
                    isImpersonated = false;
                }

                // The token is closed after reverting, whether or not impersonation succeeded.
                if (phToken != IntPtr.Zero)
                {
                    CloseHandle(phToken);
                    phToken = IntPtr.Zero;

                }
            }

            return Result;
        }

        public static void GetIEConfigProxyServer(ref string strAutoConfigProxy, ref string strLANProxyServer)
        {
            bool isSuccess = false;
            // Every pointer field starts at zero, so if the call fails the conversions below give
            // null.
            Win32Api.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG IEProxyInfo = new Win32Api.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
            IEProxyInfo.fAutoDetect = false;
            IEProxyInfo.lpszAutoConfigUrl = IntPtr.Zero;
            IEProxyInfo.lpszProxy = IntPtr.Zero;
            IEProxyInfo.lpszProxyBypass = IntPtr.Zero;

            isSuccess = Win32Api.WinHttpGetIEProxyConfigForCurrentUser(ref IEProxyInfo);
            strAutoConfigProxy = Marshal.PtrToStringUni(IEProxyInfo.lpszAutoConfigUrl);
            strLANProxyServer = Marshal.PtrToStringUni(IEProxyInfo.lpszProxy);

            // The strings have already been copied into managed memory, so the buffers WinHTTP
            // allocated are released with GlobalFree.
            if (isSuccess)
            {
                if (!string.IsNullOrEmpty(strAutoConfigProxy))
                    Win32Api.GlobalFree(IEProxyInfo.lpszAutoConfigUrl);
                if (!string.IsNullOrEmpty(strLANProxyServer))
                    Win32Api.GlobalFree(IEProxyInfo.lpszProxy);
                if (!string.IsNullOrEmpty(Marshal.PtrToStringUni(IEProxyInfo.lpszProxyBypass)))
                    Win32Api.GlobalFree(IEProxyInfo.lpszProxyBypass);
            }
        }
        #endregion

        #region Private
        private UserInfo()
        {
        }
        #endregion
    }
}
