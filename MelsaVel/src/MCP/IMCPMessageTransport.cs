/*
 * JSON-RPC message transport: inbound messages arrive on an MCPAsyncQueue, outbound ones go
 * through SendAsync, and CloseAsync ends the transport.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public interface IMCPMessageTransport
    {
        MCPAsyncQueue<JsonRpcMessage> Inbound { get; }
        Task SendAsync(JsonRpcMessage message);
        Task CloseAsync();
    }
}
