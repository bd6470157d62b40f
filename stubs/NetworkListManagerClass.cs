// Stand-in for Windows' Network List Manager (the NETWORKLIST COM interop of netprofm.dll), which
// Mono lacks. Only the two members the program reads, computed from this machine's interfaces.
using System.Linq;
using System.Net.NetworkInformation;

namespace NETWORKLIST
{
    public class NetworkListManagerClass
    {
        // A non-loopback interface is up.
        public bool IsConnected
        {
            get { return UpInterfaces().Any(); }
        }

        // Such an interface also has a gateway.
        public bool IsConnectedToInternet
        {
            get { return UpInterfaces().Any(n => n.GetIPProperties().GatewayAddresses.Count > 0); }
        }

        private static System.Collections.Generic.IEnumerable<NetworkInterface> UpInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }
    }
}
