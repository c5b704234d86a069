/*
 * Turns a server address string into an IPAddress, short-cutting the loopback names.
 */
namespace BelnoFen.GameEngine.Common.Helpers
{
    using System.Net;
    using BelnoFen.GameEngine.Common.Utils;
    using Lidgren.Network;

    public static class DnsHelper
    {
        public static IPAddress ResolveAddress(string address)
        {
            // Only the host string is kept; ParseAddress's second output is discarded.
            address = ServerAddressUtility.ParseAddress(address, out _);

            if (address == "localhost"
                || address == "127.0.0.1")
            {
                return IPAddress.Loopback;
            }

            return NetUtility.Resolve(address);
        }
    }
}
