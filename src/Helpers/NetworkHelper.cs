using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PeltaTix.Helpers
{
    public static class NetworkHelper
    {
        /// <summary>
        /// The IPv4 address a phone on the same network reaches this PC at: that of an adapter that is
        /// up and has a gateway, else of any adapter that is up, else 127.0.0.1.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            try
            {
                var candidates = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetIPProperties())
                    .Select(p => (HasGateway: p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(System.Net.IPAddress.Any)),
                                  Address: p.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address))
                    .Where(c => c.Address != null)
                    .OrderByDescending(c => c.HasGateway)
                    .ToList();
                return candidates.Count > 0 ? candidates[0].Address.ToString() : "127.0.0.1";
            }
            catch
            {
                return "127.0.0.1";
            }
        }
    }
}
