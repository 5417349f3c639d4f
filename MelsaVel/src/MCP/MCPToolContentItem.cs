/*
 * Represents one text entry in a tool result's content list and renders it as a JSON object with
 * type "text" and the text itself. The factory rejects null text.
 */
using System;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

public sealed class MCPToolContentItem
{
    private MCPToolContentItem(string textValue)
    {
        this.TextValue = textValue;
    }

    public static MCPToolContentItem Text(string text)
    {
        return new MCPToolContentItem(text ?? throw new ArgumentNullException(nameof(text)));
    }
    public string? TextValue { get; }
    public JsonValue ToJsonValue()
    {
        return JsonValue.Object(
        [
            ("type", JsonValue.String("text")),
            ("text", JsonValue.String(this.TextValue))
        ]);
    }
}
