/*
 * Drives activation. The first step is a 60-day window measured from a first-boot timestamp that
 * this class stores in the registry. It then reads the machine serial number through WMI and sends
 * it to the registration web service. Each send round tries up to three proxies in order: the IE
 * LAN proxy, a WinHTTP-detected PAC result, and the IE auto-config value. It then makes one more
 * attempt without setting a proxy. There are up to four rounds, two minutes apart, and a registry
 * flag records success for later runs.
 */
using System;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using activation.eu.pelvovan.activation;
using NETWORKLIST;

namespace activation
{
    class snActivation
    {
        private const string strActivationKeyName = @"Software\Sony Corporation\UserInfoUnit";
        private const string strActivationValueName = @"GotValidID";
        private const string strFirstbootValueName = @"ActiveValid";
        private const string strImageStateKeyName = @"Software\Microsoft\Windows\CurrentVersion\Setup\State";
        private const string strImageStateValueName = @"ImageState";
        private const string strImageStateOK = @"IMAGE_STATE_COMPLETE";
        /// <summary>
        /// The number of rounds in DoActivate.
        /// </summary>
        private const int iRetryTimes = 4;
        /// <summary>
        /// The Network List Manager COM wrapper, queried before each send round.
        /// </summary>
        private NetworkListManagerClass __networklistmanager = new NetworkListManagerClass();

        /// <summary>
        /// Asks WinHTTP to discover a PAC URL through DHCP and DNS, then evaluates it for the
        /// registration host. Returns an empty string when either step yields nothing.
        /// </summary>
        public string GetDetectedProxyAddress()
        {
            string strPacUri = "";
            IntPtr pPacUri = IntPtr.Zero;
            string strProxyServer = "";
            bool isSuccess = false;

            isSuccess = Win32Api.WinHttpDetectAutoProxyConfigUrl(Win32Api.WINHTTP_AUTO_DETECT_TYPE_DHCP
                                        | Win32Api.WINHTTP_AUTO_DETECT_TYPE_DNS_A, out pPacUri);

            if (isSuccess)
            {
                strPacUri = Marshal.PtrToStringUni(pPacUri);
                if (!string.IsNullOrEmpty(strPacUri))
                {
                    strProxyServer = GetProxyForUrlUsingPac("https://registration.example:443/", strPacUri);
                    Win32Api.GlobalFree(pPacUri);
                }

                if (!string.IsNullOrEmpty(strProxyServer))
                {
                    return strProxyServer;
                }
            }

            return "";
        }

        public bool SendSerialNumber2Server(string serialnumber)
        {
            bool ret = false;
            Activation activation = new Activation();

            // There is one slot per proxy source. The slots are filled front to back, so the first
            // empty slot marks the end of the list.
            string[] strProxyServers = new string[3];
            string strLANProxyServer = "";
            string strAutoProxyServer = GetDetectedProxyAddress();
            string strAutoConfigProxyServer = "";
            int count = 0;

            strProxyServers[0] = strProxyServers[1] = strProxyServers[2] = "";

            UserInfo.GetIEConfigProxyServerAsActiveUser(ref strAutoConfigProxyServer, ref strLANProxyServer);

            // The order sets priority. For example, if only the auto-detected proxy is found, it
            // lands in slot 0 and is the only proxy tried before the proxy-less attempt.
            if (!string.IsNullOrEmpty(strLANProxyServer)) strProxyServers[count++] = strLANProxyServer;
            if (!string.IsNullOrEmpty(strAutoProxyServer)) strProxyServers[count++] = strAutoProxyServer;
            if (!string.IsNullOrEmpty(strAutoConfigProxyServer)) strProxyServers[count++] = strAutoConfigProxyServer;

            count = 0;

            for (; count < strProxyServers.Length; count++)
            {
                if (string.IsNullOrEmpty(strProxyServers[count]))
                {
                    break;
                }
                if (SendSerialNumberwithSpecificProxy2Server(activation, strProxyServers[count], serialnumber))
                {
                    ret = true;
                    break;
                }
            }

            // Fallback used when no proxy is known or every proxy failed. An empty proxy leaves
            // activation.Proxy as the earlier attempts left it.
            if (!ret)
            {
                if (SendSerialNumberwithSpecificProxy2Server(activation, "", serialnumber))
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the IdentifyingNumber property of the first Win32_ComputerSystemProduct instance
        /// that has a non-empty one, matching the property name upper-cased. Returns an empty
        /// string if none does.
        /// </summary>
        public string GetSerialNumberbyWMI()
        {
            string SerialNumber = "";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_ComputerSystemProduct");
            foreach (ManagementObject tmpManagementObject in searcher.Get())
            {
                foreach (PropertyData pPropertyData in tmpManagementObject.Properties)
                {
                    if ("IDENTIFYINGNUMBER" == pPropertyData.Name.ToUpper())
                    {
                        SerialNumber = pPropertyData.Value.ToString();
                        break;
                    }
                }
                if (SerialNumber.Length > 0) break;
            }
            return SerialNumber;
        }

        public bool IsInternetConnected()
        {
            return ((__networklistmanager.IsConnectedToInternet) || (__networklistmanager.IsConnected));
        }

        /// <summary>
        /// Returns false at once if no serial number is found. Otherwise a round sends only when
        /// connected, and any round without success, including one skipped for lack of a
        /// connection, sleeps 120 seconds. With 4 rounds that is at most four waits, about eight
        /// minutes.
        /// </summary>
        public bool DoActivate()
        {
            int iTryCount = iRetryTimes;
            bool isSuccSend = false;

            string serialnumber = GetSerialNumberbyWMI();

            if (!string.IsNullOrEmpty(serialnumber))
            {
                do
                {
                    if (IsInternetConnected())
                    {
                        isSuccSend = SendSerialNumber2Server(serialnumber);
                    }
                    if (!isSuccSend)
                    {
                        System.Threading.Thread.Sleep(1000 * 120);
                    }
                    iTryCount--;
                }
                while ((!isSuccSend) && (iTryCount > 0));
            }
            return isSuccSend;
        }

        /// <summary>
        /// Reads the flag that SetActivateStatus writes. A missing key, a missing value, or any
        /// exception counts as not activated.
        /// </summary>
        public bool IsActivated()
        {
            bool isActivated = false;
            Microsoft.Win32.RegistryKey registryKey = null;

            try
            {
                registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strActivationKeyName, true);
                if ((registryKey != null) && ("1" == registryKey.GetValue(strActivationValueName).ToString()))
                {
                    isActivated = true;
                }
            }
            catch
            {
                isActivated = false;
            }

            return isActivated;
        }

        /// <summary>
        /// Writes "1" as the activation flag and creates the key if it is absent. An exception
        /// while opening the key or setting the value is swallowed.
        /// </summary>
        public void SetActivateStatus()
        {

            Microsoft.Win32.RegistryKey registryKey = null;

            try
            {
                registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strActivationKeyName, true);
            }
            catch
            {
                return;
            }

            if (registryKey == null)
            {
                registryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(strActivationKeyName);
            }

            try
            {
                registryKey.SetValue(strActivationValueName, "1");
            }
            catch
            {
                registryKey.Close();
                return;
            }
            registryKey.Close();
        }

        /// <summary>
        /// Adds ValidateServerCertificate to the process-wide ServicePointManager callback, so it
        /// covers the HTTPS requests that follow in this process. Program calls it before
        /// DoActivate.
        /// </summary>
        public void ValidCertiCheck()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
        }

        public bool ValidateServerCertificate(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Evaluates the given PAC file for DestinationUrl inside a temporary WinHTTP session.
        /// Returns the proxy string it selects, or an empty string on failure.
        /// </summary>
        public string GetProxyForUrlUsingPac(string DestinationUrl, string PacUri)
        {
            IntPtr hSession = Win32Api.WinHttpOpen("User", Win32Api.WINHTTP_ACCESS_TYPE_DEFAULT_PROXY, IntPtr.Zero, IntPtr.Zero, 0);
            string strProxy = "";

            Win32Api.WINHTTP_AUTOPROXY_OPTIONS AutoProxyOptions = new Win32Api.WINHTTP_AUTOPROXY_OPTIONS();
            Win32Api.WINHTTP_PROXY_INFO ProxyInfo = new Win32Api.WINHTTP_PROXY_INFO();

            // With CONFIG_URL alone, only the supplied PAC URL is used. The detect flags set next
            // take effect only when AUTO_DETECT is also in dwFlags.
            AutoProxyOptions.dwFlags = Win32Api.WINHTTP_AUTOPROXY_CONFIG_URL;
            AutoProxyOptions.dwAutoDetectFlags = Win32Api.WINHTTP_AUTO_DETECT_TYPE_DHCP | Win32Api.WINHTTP_AUTO_DETECT_TYPE_DNS_A;
            AutoProxyOptions.lpszAutoConfigUrl = PacUri;

            bool isSuccess = Win32Api.WinHttpGetProxyForUrl(hSession, DestinationUrl, ref AutoProxyOptions, ref ProxyInfo);
            Win32Api.WinHttpCloseHandle(hSession);

            if (isSuccess)
            {
                strProxy = Marshal.PtrToStringUni(ProxyInfo.lpszProxy);

                if (!string.IsNullOrEmpty(strProxy))
                    Win32Api.GlobalFree(ProxyInfo.lpszProxy);
                if (!string.IsNullOrEmpty(Marshal.PtrToStringUni(ProxyInfo.lpszProxyBypass)))
                    Win32Api.GlobalFree(ProxyInfo.lpszProxyBypass);

                return strProxy;
            }
            return "";
        }

        /// <summary>
        /// Sets the client's proxy when one is given, then makes a single registerUnit call. A
        /// string that WebProxy rejects returns false without sending. A WebException resets the
        /// proxy to the system default and returns false; other exceptions propagate.
        /// </summary>
        public bool SendSerialNumberwithSpecificProxy2Server(Activation activation, string strProxy, string strSerialNumber)
        {
            bool ret = false;

            if (!string.IsNullOrEmpty(strProxy))
            {
                try
                {
                    activation.Proxy = new System.Net.WebProxy(strProxy);
                }
                catch (Exception)
                {
                    activation.Proxy = System.Net.WebRequest.DefaultWebProxy;
                    return ret;
                }
            }

            try
            {
                // registerUnit is a one-way SOAP call, so success here means the request went out
                // without a transport error, not that the server acted on it.
                activation.registerUnit(strSerialNumber);
                ret = true;
            }
            catch (System.Net.WebException)
            {
                activation.Proxy = System.Net.WebRequest.DefaultWebProxy;
            }
            return ret;
        }

        /// <summary>
        /// On the first run after Windows setup has completed, it stores the current UTC time as
        /// the bytes of a yyyyMMddHHmmss string and returns true. Before setup completes, nothing
        /// is stored and it returns false. Later runs parse the stored time and allow activation up
        /// to 60 days after it; a stamp taken at noon allows runs until noon 60 days later.
        /// </summary>
        public bool CheckCurrentDate()
        {
            bool bRet = false;
            Microsoft.Win32.RegistryKey registryKey = null;

            try
            {
                registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strActivationKeyName, true);
                if (registryKey == null)
                {
                    registryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(strActivationKeyName);
                }
                // The cast throws if the value exists but is not binary, and the catch then
                // returns false.
                byte[] bfirstboot = (byte[])registryKey.GetValue(strFirstbootValueName);
                if (bfirstboot == null)
                {
                    if (CheckImageState())
                    {
                        registryKey.SetValue(strFirstbootValueName, Encoding.Default.GetBytes(DateTime.Now.ToUniversalTime().ToString("yyyyMMddHHmmss")), Microsoft.Win32.RegistryValueKind.Binary);
                        bRet = true;
                    }
                }
                else
                {
                    DateTime dfirstboot = DateTime.ParseExact(Encoding.Default.GetString(bfirstboot), "yyyyMMddHHmmss", CultureInfo.CurrentCulture);
                    DateTime dfirstbootAdd60 = dfirstboot.AddDays(60);
                    DateTime dnow = DateTime.Now.ToUniversalTime();
                    if (dnow.CompareTo(dfirstbootAdd60) <= 0)
                    {
                        bRet = true;
                    }
                }
                registryKey.Close();
            }
            catch
            {
                if (registryKey != null)
                    registryKey.Close();
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// True only when the Windows setup ImageState value, upper-cased, equals
        /// IMAGE_STATE_COMPLETE. A missing key gives false, and a missing value throws and is
        /// caught as false.
        /// </summary>
        private bool CheckImageState()
        {
            bool bRet = false;
            Microsoft.Win32.RegistryKey registryKey = null;

            try
            {
                registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strImageStateKeyName);
                if (registryKey != null)
                {
                    String imagestate = registryKey.GetValue(strImageStateValueName).ToString();
                    registryKey.Close();

                    if (strImageStateOK.Equals(imagestate.ToUpper()))
                    {
                        bRet = true;
                    }
                }
            }
            catch
            {
                if (registryKey != null)
                    registryKey.Close();
                bRet = false;
            }

            return bRet;
        }
    }
}
