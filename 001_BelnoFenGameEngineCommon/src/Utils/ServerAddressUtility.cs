/*
 * Splits a server address of the form "host[:port]" into its host and port.
 */
namespace BelnoFen.GameEngine.Common.Utils
{
    using System.Globalization;

    public static class ServerAddressUtility
    {
        /// <summary>
        /// Returns the host part; port is the number after the last colon, or 0 when there is none.
        /// </summary>
        public static string ParseAddress(string address, out ushort port)
        {
            port = 0;
            var separatorIndex = address.LastIndexOf(':');
            if (separatorIndex < 0
                || !ushort.TryParse(
                    address.Substring(separatorIndex + 1),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out port))
            {
                return address.Trim();
            }

            return address.Substring(0, separatorIndex).Trim();
        }
    }
}
