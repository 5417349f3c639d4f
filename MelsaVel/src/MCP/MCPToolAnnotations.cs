/*
 * Holds an optional display title and behavioural hints for a tool, and renders them as a JSON
 * object containing only the fields that were set. Unset values stay null and are omitted, so a
 * tool with no annotations serializes to no object at all. Equality and hashing treat each
 * nullable hint as three distinct states: null, false and true.
 */
using System;
using System.Collections.Generic;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

public sealed class MCPToolAnnotations : IEquatable<MCPToolAnnotations>
{
    public MCPToolAnnotations(string? title = null, bool? readOnlyHint = null, bool? destructiveHint = null, bool? idempotentHint = null, bool? openWorldHint = null)
    {
        Title = title;
        ReadOnlyHint = readOnlyHint;
        DestructiveHint = destructiveHint;
        IdempotentHint = idempotentHint;
        OpenWorldHint = openWorldHint;
    }
    public string? Title { get; }
    public bool? ReadOnlyHint { get; }
    public bool? DestructiveHint { get; }
    public bool? IdempotentHint { get; }
    public bool? OpenWorldHint { get; }
    /// <summary>
    /// Returns null rather than an empty object when nothing is set, so a caller can leave the
    /// annotations member out entirely.
    /// </summary>
    public JsonValue? AsJsonValue
    {
        get
        {
            JsonObjectBuilder entries = new JsonObjectBuilder();
            if (Title is not null)
            {
                entries.Add("title", JsonValue.String(Title));
            }
            if (ReadOnlyHint is bool readOnlyHint)
            {
                entries.Add("readOnlyHint", JsonValue.Bool(readOnlyHint));
            }
            if (DestructiveHint is bool destructiveHint)
            {
                entries.Add("destructiveHint", JsonValue.Bool(destructiveHint));
            }
            if (IdempotentHint is bool idempotentHint)
            {
                entries.Add("idempotentHint", JsonValue.Bool(idempotentHint));
            }
            if (OpenWorldHint is bool openWorldHint)
            {
                entries.Add("openWorldHint", JsonValue.Bool(openWorldHint));
            }
            var built = entries.Build();
            IReadOnlyList<KeyValuePair<string, JsonValue>>? members = built.ObjectMembers;
            // Checking the built members covers the case where every field was null; for example,
            // new MCPToolAnnotations() yields null here.
            if (members is null || members.Count == 0)
            {
                return null;
            }
            return built;
        }
    }
    public bool Equals(MCPToolAnnotations? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        // The title compares ordinally, so a case difference makes annotations unequal; two
        // nullable hints match only when both are null or both hold the same value.
        if (string.Equals(this.Title, other.Title, StringComparison.Ordinal)
            && this.ReadOnlyHint == other.ReadOnlyHint
            && this.DestructiveHint == other.DestructiveHint
            && this.IdempotentHint == other.IdempotentHint
            && this.OpenWorldHint == other.OpenWorldHint)
        {
            return true;
        }
        return false;
    }
    public override bool Equals(object? obj) => Equals(obj as MCPToolAnnotations);
    public override int GetHashCode()
    {
        int result = 17;
        // The unchecked block lets the multiply-and-add wrap on overflow instead of throwing in a
        // checked build.
        unchecked
        {
            result = result * 31 + (this.Title != null ? StringComparer.Ordinal.GetHashCode(this.Title) : 0);
            result = result * 31 + this.HintHash(this.ReadOnlyHint);
            result = result * 31 + this.HintHash(this.DestructiveHint);
            result = result * 31 + this.HintHash(this.IdempotentHint);
            result = result * 31 + this.HintHash(this.OpenWorldHint);
        }
        return result;
    }
    /// <summary>
    /// Maps null, false and true to 0, 1 and 2, so an unset hint hashes differently from an
    /// explicit false.
    /// </summary>
    private int HintHash(bool? hint)
    {
        if (hint is null)
        {
            return 0;
        }
        if (hint == false)
        {
            return 1;
        }
        return 2;
    }
}
