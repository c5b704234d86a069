/*
 * Asks the operating system for an unused TCP or UDP port by binding a throwaway socket to port 0
 * and reading the port it was given.
 */
namespace BelnoFen.GameEngine.Common.Network
{
    using System.Net;
    using System.Net.Sockets;

    public static class SocketPortUtility
    {
        public static ushort FindFreePortTCP()
        {
            return FindFreePort(SocketType.Stream, ProtocolType.Tcp);
        }

        public static ushort FindFreePortUDP()
        {
            return FindFreePort(SocketType.Dgram, ProtocolType.Udp);
        }

        private static ushort FindFreePort(SocketType socketType, ProtocolType protocolType)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, socketType, protocolType))
            {
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                // The socket is disposed on return, so the port is not held for the caller.
                return (ushort)((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }
    }
}
