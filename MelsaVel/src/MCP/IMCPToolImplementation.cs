/*
 * Contract for a callable tool: it describes itself by name, title, description, a JSON input
 * schema and annotations, and it declares the scopes it requires. CallAsync runs the tool with the
 * arguments, the request context and the shared services, and returns an MCPToolCallResult.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public interface IMCPToolImplementation
    {
        string Name { get; }
        string Title { get; }
        string Description { get; }
        JsonValue InputSchema { get; }
        MCPToolAnnotations Annotations { get; }
        IReadOnlyCollection<MCPScope> RequiredScopes { get; }
        Task<MCPToolCallResult> CallAsync(JsonValue arguments, MCPRequestContext context, MCPToolServices services);
    }
}
