/*
 * Lists the IPv4 addresses, as strings, of the machine's Ethernet and Wi-Fi interfaces.
 */
namespace BelnoFen.GameEngine.Common.Network
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    public static class SocketAddressesUtility
    {
        public static IList<string> GetLocalHostnames()
        {
            // Other interface types, such as loopback, and all IPv6 addresses are left out. An
            // interface with several IPv4 addresses contributes each of them, and the result is
            // empty if none match.
            return NetworkInterface.GetAllNetworkInterfaces()
                                   .Where(
                                       ni =>
                                           ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                                           || ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                                   .SelectMany(ni => ni.GetIPProperties().UnicastAddresses, (ni, ip) => new { ni, ip })
                                   .Where(a => a.ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                   .Select(a => a.ip.Address.ToString())
                                   .ToList();
        }
    }
}
