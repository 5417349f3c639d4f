/*
 * Error kinds for the data layer, separating a missing connection, bad arguments, permission,
 * timeout, absence, expiry, user cancellation and source failure.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Net.Sockets;

namespace MelsaVel.Source.MCP
{
    public enum MCPDataLayerErrorKind
    {
        NotConnected,
        InvalidArgument,
        Forbidden,
        Timeout,
        NotFound,
        Expired,
        UserCancelled,
        DataSourceError
    }
}
