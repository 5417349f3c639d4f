using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Service.AIChat.Markdown;

/// <summary>
/// A range of UTF-16 characters in an AI chat's text.
/// </summary>
public readonly record struct MDRange(int Location, int Length) {
    /// <summary>
    /// Exclusive end: Contains is true for Location up to Max - 1, so a zero-length range contains
    /// nothing.
    /// </summary>
    public int Max => Location + Length;

    public bool Contains(int location) => location >= Location && location < Max;

    public static MDRange Intersection(MDRange a, MDRange b) {
        var start = Math.Max(a.Location, b.Location);
        var end = Math.Min(a.Max, b.Max);
        // Disjoint ranges give a zero-length range at the later start instead of a negative
        // length.
        return end > start ? new MDRange(start, end - start) : new MDRange(start, 0);
    }
}

/// <summary>One table cell: its content and its range in the text.</summary>
public sealed record MDTableCell(string Content, MDRange Range);

/// <summary>
/// A parsed markdown element; Params holds kind-specific strings such as a code block's code or an
/// entity's text.
/// </summary>
public sealed class MDToken {
    public MDTokenKind Kind { get; }
    public MDRange Range { get; }              // whole token including syntax characters
    public MDRange ContentRange { get; }       // inner content span
    public IReadOnlyList<string> Params { get; }
    public IReadOnlyList<IReadOnlyList<MDTableCell>> Table { get; }
    /// <summary>
    /// False for a token whose closing syntax has not arrived yet.
    /// </summary>
    public bool Completed { get; }

    public MDToken(MDTokenKind kind, MDRange range, MDRange contentRange, IReadOnlyList<string> @params, IReadOnlyList<IReadOnlyList<MDTableCell>>? table = null, bool completed = true) {
        Kind = kind;
        Range = range;
        ContentRange = contentRange;
        Params = @params;
        Table = table ?? Array.Empty<IReadOnlyList<MDTableCell>>();
        Completed = completed;
    }
}
