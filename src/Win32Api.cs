/*
 * P/Invoke declarations for the WinHTTP proxy-discovery functions, together with the structures
 * and constants they take, plus GlobalFree for releasing strings that WinHTTP returns. The structs
 * use sequential layout and Unicode so that they match the native layouts field for field.
 */
using System;
using System.Runtime.InteropServices;

namespace activation
{
    class Win32Api
    {
        /// <summary>
        /// Input to WinHttpGetProxyForUrl. dwFlags chooses between auto-detection and a given PAC
        /// URL, and lpszAutoConfigUrl is marshaled as a wide string for the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_AUTOPROXY_OPTIONS
        {
            [MarshalAs(UnmanagedType.U4)]
            public Int32 dwFlags;
            [MarshalAs(UnmanagedType.U4)]
            public Int32 dwAutoDetectFlags;
            public String lpszAutoConfigUrl;
            public IntPtr lpvReserved;
            [MarshalAs(UnmanagedType.U4)]
            public Int32 dwReserved;
            public Boolean fAutoLoginIfChallenged;
        }

        /// <summary>
        /// WinHttpGetProxyForUrl fills this in. Both string pointers are allocated by WinHTTP, and
        /// the caller must free them with GlobalFree.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_PROXY_INFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public Int32 dwAccessType;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        /// <summary>
        /// WinHttpGetIEProxyConfigForCurrentUser fills this in. The strings are kept as IntPtr
        /// rather than string so the caller can free the native buffers after copying them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            public Boolean fAutoDetect;
            public IntPtr lpszAutoConfigUrl;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }
        public const Int32 WINHTTP_ACCESS_TYPE_DEFAULT_PROXY = 0;
        public const Int32 WINHTTP_ACCESS_TYPE_NO_PROXY = 1;
        public const Int32 WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3;
        /// <summary>
        /// The AUTOPROXY and AUTO_DETECT_TYPE values are bit flags combined with |. For example,
        /// DHCP | DNS_A gives 0x3, so both discovery methods are tried.
        /// </summary>
        public const Int32 WINHTTP_AUTOPROXY_AUTO_DETECT = 0x00000001;
        public const Int32 WINHTTP_AUTOPROXY_CONFIG_URL = 0x00000002;
        public const int WINHTTP_AUTOPROXY_RUN_INPROCESS = 0x00010000;
        public const int WINHTTP_AUTOPROXY_RUN_OUTPROCESS_ONLY = 0x00020000;
        public const Int32 WINHTTP_AUTO_DETECT_TYPE_DHCP = 0x00000001;
        public const Int32 WINHTTP_AUTO_DETECT_TYPE_DNS_A = 0x00000002;

        /// <summary>
        /// SetLastError is set, so after a false return the reason can be read through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("WinHttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WinHttpGetProxyForUrl(
            IntPtr hSession,
            [MarshalAs(UnmanagedType.LPWStr)]
            String lpcwszUrl,
            ref WINHTTP_AUTOPROXY_OPTIONS pAutoProxyOptions,
            ref WINHTTP_PROXY_INFO pProxyInfo);

        [DllImport("WinHttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr WinHttpOpen(
            String pwszUserAgent,
            Int32 dwAccessType,
            IntPtr pwszProxyName,
            IntPtr pwszProxyBypass,
            Int32 dwFlags);

        [DllImport("WinHttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WinHttpCloseHandle(IntPtr hInternet);

        [DllImport("WinHttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WinHttpDetectAutoProxyConfigUrl(
            Int32 dwAutoDetectFlags,
            out IntPtr ppwszAutoConfigUrl);

        [DllImport("WinHttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WinHttpGetIEProxyConfigForCurrentUser(
            ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pstProxyConfig);

        [DllImport("kernel32.dll")]
        public static extern Int32 GetLastError();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GlobalFree(IntPtr pMem);
    }
}
