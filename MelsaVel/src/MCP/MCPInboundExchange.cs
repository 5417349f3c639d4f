using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

/// <summary>One inbound JSON-RPC message with its context and responder.</summary>
public sealed class MCPInboundExchange
{
    /// <summary>Creates a new inbound exchange instance.</summary>
    public MCPInboundExchange(JsonRpcMessage message, MCPInboundContext context, MCPExchangeResponder responder)
    {
        // Message, context and responder travel together so a handler can reply without knowing
        // which transport delivered the message.
        Message = message;
        Context = context;
        Responder = responder;
    }

    public JsonRpcMessage Message { get; }

    public MCPInboundContext Context { get; }

    public MCPExchangeResponder Responder { get; }
}
