/*
 * Tests drive the activation code end to end against a scratch registry, a fake DMI serial and
 * loopback HTTP listeners. The static constructor builds the scratch folder and points Mono's
 * registry at it before any registry access. The instance constructor runs before each test and
 * resets the unit key, the setup state and the proxy variables, so every test starts from the same
 * state. Tests call Program.Main through reflection or call snActivation methods directly, then
 * check the request body a listener captured and the registry values written.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace activation.Tests
{
    public class ActivationTests
    {
        private const string KeyName = @"Software\Sony Corporation\UserInfoUnit";
        private const string SetupStateKeyName = @"Software\Microsoft\Windows\CurrentVersion\Setup\State";
        private const string ServiceSetting = "activation_eu_pelvovan_activation_Activation";
        /// <summary>
        /// Deleted and rebuilt once per run; it holds the dmi folder with the fake serial and the
        /// registry folder.
        /// </summary>
        private static readonly string Scratch = Path.Combine(Path.GetTempPath(), "activation-tests");

        static ActivationTests()
        {
            // Mono reads this once, at the first registry access: the tests' own LocalMachine.
            if (Directory.Exists(Scratch)) Directory.Delete(Scratch, true);
            Directory.CreateDirectory(Path.Combine(Scratch, "dmi"));
            File.WriteAllText(Path.Combine(Scratch, "dmi", "product_serial"), "TEST-SERIAL-1\n");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Scratch, "registry"));
        }

        /// <summary>
        /// xUnit creates a new instance per test, so this reset runs before each one; passing false
        /// to DeleteSubKeyTree tolerates a key that is not there yet.
        /// </summary>
        public ActivationTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Sony Corporation", false);
            Registry.LocalMachine.CreateSubKey(SetupStateKeyName).SetValue("ImageState", "IMAGE_STATE_COMPLETE");
            // Environment variables are process-wide, so this undoes the DMI_ID_DIR that
            // DoActivateWithoutSerialGivesUpAtOnce points at a folder with no serial.
            Environment.SetEnvironmentVariable("DMI_ID_DIR", Path.Combine(Scratch, "dmi"));
            Environment.SetEnvironmentVariable("WINHTTP_IE_PROXY", null);
            Environment.SetEnvironmentVariable("WINHTTP_IE_AUTOCONFIG_URL", null);
        }

        [Fact]
        public void ActRegistersTheSerialAndRecordsIt()
        {
            string body;
            using (HttpListener service = StartService(out string url))
            {
                Properties.Settings.Default[ServiceSetting] = url + "services/Activation";
                // Started before RunMain because GetContext blocks until the one request arrives.
                Task<string> received = ReceiveOne(service);
                RunMain("/Act");
                body = received.Result;
            }

            Assert.Contains(">TEST-SERIAL-1</serialNumber>", body);
            RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName);
            Assert.Equal("1", key.GetValue("GotValidID"));
            // ActiveValid must hold a UTC time from the last five minutes.
            Assert.InRange(FirstBoot(key), DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow);
        }

        [Theory]
        [InlineData("http://127.0.0.1:1")] // nothing listens there
        [InlineData("http://[malformed")]
        public void SendTriesTheNextProxyWhenTheLanProxyFails(string lanProxy)
        {
            using (HttpListener proxy = StartService(out string proxyUrl))
            {
                // Loopback destinations bypass any proxy, so the service is named by a host that only
                // the proxy can reach.
                Properties.Settings.Default[ServiceSetting] = "http://registration.example/services/Activation";
                // Either a dead port or an unparseable URL makes the LAN proxy unusable; the test
                // passes only if the request still reaches the listener named as the autoconfig
                // URL.
                Environment.SetEnvironmentVariable("WINHTTP_IE_PROXY", lanProxy);
                Environment.SetEnvironmentVariable("WINHTTP_IE_AUTOCONFIG_URL", proxyUrl);
                Task<string> received = ReceiveOne(proxy);

                Assert.True(new snActivation().SendSerialNumber2Server("TEST-SERIAL-2"));
                Assert.Contains(">TEST-SERIAL-2</serialNumber>", received.Result);
            }
        }

        [Fact]
        public void DoActivateWithoutSerialGivesUpAtOnce()
        {
            Environment.SetEnvironmentVariable("DMI_ID_DIR", Scratch);
            Stopwatch watch = Stopwatch.StartNew();

            Assert.False(new snActivation().DoActivate());
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60));
        }

        [Fact]
        public void CheckCurrentDateKeepsSixtyDaysFromCompletedSetup()
        {
            snActivation activation = new snActivation();
            // A setup state other than complete gives false and leaves ActiveValid unwritten.
            Registry.LocalMachine.CreateSubKey(SetupStateKeyName).SetValue("ImageState", "IMAGE_STATE_SPECIALIZE_RESEAL_TO_OOBE");
            Assert.False(activation.CheckCurrentDate());
            Assert.Null(Registry.LocalMachine.OpenSubKey(KeyName).GetValue("ActiveValid"));

            // The mixed-case value shows the state comparison ignores case; this call records the
            // first boot time.
            Registry.LocalMachine.CreateSubKey(SetupStateKeyName).SetValue("ImageState", "Image_State_Complete");
            Assert.True(activation.CheckCurrentDate());
            Assert.InRange(FirstBoot(Registry.LocalMachine.OpenSubKey(KeyName)), DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow);

            // A first boot 60 days minus one minute ago is still inside the window, one 61 days
            // ago is outside, and an unparseable value also gives false.
            SetFirstBoot(DateTime.UtcNow.AddDays(-60).AddMinutes(1).ToString("yyyyMMddHHmmss"));
            Assert.True(activation.CheckCurrentDate());
            SetFirstBoot(DateTime.UtcNow.AddDays(-61).ToString("yyyyMMddHHmmss"));
            Assert.False(activation.CheckCurrentDate());
            SetFirstBoot("not a date");
            Assert.False(activation.CheckCurrentDate());
        }

        [Fact]
        public void IsActivatedReadsOnlyTheFlagThatSetActivateStatusWrites()
        {
            snActivation activation = new snActivation();
            Assert.False(activation.IsActivated());
            // A flag of "0" does not count; only the value SetActivateStatus writes, "1" as the
            // first test shows, does.
            Registry.LocalMachine.CreateSubKey(KeyName).SetValue("GotValidID", "0");
            Assert.False(activation.IsActivated());

            activation.SetActivateStatus();
            Assert.True(activation.IsActivated());
        }

        [Fact]
        public void MainDoesNothingWithoutAct()
        {
            RunMain();
            RunMain("/Activate");
            Assert.Null(Registry.LocalMachine.OpenSubKey(KeyName));
        }

        [Fact]
        public void ActReturnsAtOnceWhileAnotherInstanceRuns()
        {
            // If another process already holds the mutex, created is false and this thread does
            // not own it, so it must not release it.
            using (Mutex running = new Mutex(true, @"Global\MutexForLaunchActivation", out bool created))
            {
                RunMain("/Act");
                if (created) running.ReleaseMutex();
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(KeyName));
        }

        private static void RunMain(params string[] args)
        {
            // Main is non-public, so it is found by reflection; args is wrapped in object[] so the
            // array goes in as its single parameter.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        private static DateTime FirstBoot(RegistryKey key)
        {
            // The value is the timestamp text stored as Encoding.Default bytes in a binary value.
            return DateTime.ParseExact(Encoding.Default.GetString((byte[])key.GetValue("ActiveValid")), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        private static void SetFirstBoot(string value)
        {
            Registry.LocalMachine.CreateSubKey(KeyName).SetValue("ActiveValid", Encoding.Default.GetBytes(value), RegistryValueKind.Binary);
        }

        // A loopback listener that takes any host, so it serves as the service and as a proxy to it.
        private static HttpListener StartService(out string url)
        {
            // Port 0 makes the OS pick a free port, which is then freed for the HttpListener to
            // take.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            HttpListener listener = new HttpListener();
            // The "*" host accepts any Host header, so a request proxied for registration.example
            // is served here too.
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            url = "http://localhost:" + port + "/";
            return listener;
        }

        // Answers the one-way registerUnit call with 202, as the service does, and gives its body.
        private static Task<string> ReceiveOne(HttpListener listener)
        {
            return Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.StatusCode = 202;
                context.Response.Close();
                return body;
            });
        }
    }
}
