/*
 * Models what a tool call returns: a list of content items, optional structured JSON and an error
 * flag, plus factories for the common shapes. Json and Structured both put the value's
 * SortedKeysJson text into a single text item. Structured also keeps the value itself as
 * structured content. AsJsonValue turns the result into the wire object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MelsaVel.Source.MCP;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

public sealed class MCPToolCallResult
{
    public MCPToolCallResult(IReadOnlyList<MCPToolContentItem> content, JsonValue? structuredContent = null, bool isError = false)
    {
        Content = content;
        StructuredContent = structuredContent;
        IsError = isError;
    }
    public IReadOnlyList<MCPToolContentItem> Content { get; }
    public JsonValue? StructuredContent { get; }
    public bool IsError { get; }
    public static MCPToolCallResult Text(string text, bool isError = false)
    {
        return new MCPToolCallResult(SingleText(text), null, isError);
    }
    public static MCPToolCallResult Json(JsonValue value, bool isError = false)
    {
        string text = EncodeJsonString(value);
        return new MCPToolCallResult(SingleText(text), null, isError);
    }
    public static MCPToolCallResult Structured(JsonValue value, bool isError = false)
    {
        string text = EncodeJsonString(value);
        return new MCPToolCallResult(SingleText(text), value, isError);
    }
    public JsonValue AsJsonValue()
    {
        IList<JsonValue> items = new List<JsonValue>(this.Content.Count);
        foreach (MCPToolContentItem item in this.Content)
        {
            items.Add(item.ToJsonValue());
        }
        JsonObjectBuilder result = new JsonObjectBuilder
        {
            {
                "content", JsonValue.Array(items)
            }
        };
        // structuredContent and isError are emitted only when present or true, so a plain
        // successful text result carries just the content array.
        if (this.StructuredContent != null)
        {
            result.Add("structuredContent", this.StructuredContent);
        }
        if (this.IsError)
        {
            result.Add("isError", JsonValue.Bool(true));
        }
        return result.Build();
    }

    private static IReadOnlyList<MCPToolContentItem> SingleText(string text)
    {
        return new ReadOnlyCollection<MCPToolContentItem>([MCPToolContentItem.Text(text)]);
    }
    private static string EncodeJsonString(JsonValue? value)
    {
        // A null value encodes as the text "{}" instead of reaching SortedKeysJson.
        if (value == null)
        {
            return "{}";
        }
        return value.SortedKeysJson();
    }
}
