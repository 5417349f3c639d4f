using System;
using System.Net;
using System.Net.Sockets;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Picks the port the MCP server listens on: the preferred one when it is free, else the next
    /// free one above it, up to the upper bound.
    /// </summary>
    public static class MCPPortAllocator
    {
        /// <summary>
        /// A port counts as free when a loopback socket can bind it exclusively. When no port up
        /// to the bound is free, the preferred port is returned and the server's bind reports the
        /// failure.
        /// </summary>
        public static ushort FindFreePort(ushort preferred, ushort upperBound)
        {
            for (int port = preferred; port <= upperBound; port++)
            {
                if (IsFree((ushort)port))
                {
                    return (ushort)port;
                }
            }
            return preferred;
        }

        private static bool IsFree(ushort port)
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.ExclusiveAddressUse = true;
                    socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
