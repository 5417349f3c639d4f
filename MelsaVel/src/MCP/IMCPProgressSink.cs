/*
 * Sends a JSON-RPC notification, addressed to one session id, asynchronously.
 */
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public interface IMCPProgressSink
    {
        Task SendNotificationAsync(JsonRpcNotification notification, MCPSessionId sessionId);
    }
}
