using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// The addresses this machine answers on, for the remote MCP endpoints the settings list and
    /// for the names the server's TLS certificate carries.
    /// </summary>
    public sealed class MCPHostInventory
    {
        private MCPHostInventory(IReadOnlyList<byte[]> ipv4, IReadOnlyList<byte[]> ipv6)
        {
            IPv4 = ipv4;
            IPv6 = ipv6;
        }

        /// <summary>IPv4 addresses, 4 bytes each.</summary>
        public IReadOnlyList<byte[]> IPv4 { get; }

        /// <summary>IPv6 addresses, 16 bytes each; link-local ones are left out.</summary>
        public IReadOnlyList<byte[]> IPv6 { get; }

        /// <summary>
        /// The unicast addresses of the interfaces that are up, in interface order, each once.
        /// </summary>
        public static MCPHostInventory Current()
        {
            var ipv4 = new List<IPAddress>();
            var ipv6 = new List<IPAddress>();
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up) continue;
                IPInterfaceProperties properties;
                try
                {
                    properties = networkInterface.GetIPProperties();
                }
                catch (NetworkInformationException)
                {
                    continue;
                }
                foreach (var unicast in properties.UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (!ipv4.Contains(address)) ipv4.Add(address);
                    }
                    else if (address.AddressFamily == AddressFamily.InterNetworkV6 && !address.IsIPv6LinkLocal)
                    {
                        var plain = new IPAddress(address.GetAddressBytes());
                        if (!ipv6.Contains(plain)) ipv6.Add(plain);
                    }
                }
            }
            return new MCPHostInventory(
                ipv4.Select(address => address.GetAddressBytes()).ToList(),
                ipv6.Select(address => address.GetAddressBytes()).ToList());
        }
    }
}
