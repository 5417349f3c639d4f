/*
 * Bundles a failed query result with the query that produced it, and maps the driver's error
 * position back into the editor text. GetDocumentOffset walks the executed query text one code
 * point per reported position, then adds the query's start offset in the source; Descriptor is set
 * only when that offset exists. MatchesCurrentDocument checks that the editor still holds the
 * captured snapshot at that start offset.
 */
using System;
using ICSharpCode.AvalonEdit.Document;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Windows.Workspace.Control;

public sealed class QueryResultErrorEventArgs : EventArgs
{
    public QueryResultErrorEventArgs(
        QueryResultInterface result,
        AutoLimitQuery query,
        bool canRevealSource = true)
    {
        Result = result;
        Query = query;
        CanRevealSource = canRevealSource;
    }

    public QueryResultInterface Result { get; }
    public AutoLimitQuery Query { get; }
    public bool CanRevealSource { get; }

    /// <summary>
    /// What shows the error in the editor: present when the driver reported where in the
    /// statement the error stands and that place maps into the editor text.
    /// </summary>
    public QueryErrorPopup? Descriptor => GetDocumentOffset() is null ? null : QueryErrorPopup.Shared;

    public bool MatchesCurrentDocument(string currentDocument)
    {
        return MatchesCurrentDocument(new StringTextSource(currentDocument));
    }

    public bool MatchesCurrentDocument(ITextSource currentDocument)
    {
        // False when there is no snapshot, the start offset is negative, or the snapshot would run
        // past the document end; the long addition keeps a large offset plus length from
        // overflowing.
        if (Query?.SourceSnapshot is null ||
            Query.SourceOffset < 0 ||
            Query.SourceOffset + (long)Query.SourceSnapshot.Length > currentDocument.TextLength)
        {
            return false;
        }

        // Compares in blocks of at most 32768 characters per GetText call and returns false at the
        // first differing block.
        for (int offset = 0; offset < Query.SourceSnapshot.Length; offset += 32768)
        {
            int length = Math.Min(32768, Query.SourceSnapshot.Length - offset);
            if (string.CompareOrdinal(
                currentDocument.GetText(Query.SourceOffset + offset, length),
                0,
                Query.SourceSnapshot,
                offset,
                length) != 0)
            {
                return false;
            }
        }

        return true;
    }

    public int? GetDocumentOffset()
    {
        if (Query?.SourceSnapshot is null ||
            Query.SourceOffset < 0 ||
            Result is not PositionedQueryResultInterface { ErrorPosition: > 0 } positioned)
        {
            return null;
        }

        int snapshotOffset = 0;
        // ErrorPosition counts code points from 1. Example: FinalQuery "a😀b", position 3: step 1
        // passes 'a' (offset 1), step 2 passes the surrogate pair (offset 3), so the offset lands
        // on 'b'.
        for (int finalOffset = 1;
             finalOffset < positioned.ErrorPosition!.Value && snapshotOffset < Query.FinalQuery.Length;
             finalOffset++)
        {
            snapshotOffset += char.IsHighSurrogate(Query.FinalQuery[snapshotOffset]) &&
                              snapshotOffset + 1 < Query.FinalQuery.Length &&
                              char.IsLowSurrogate(Query.FinalQuery[snapshotOffset + 1])
                ? 2
                : 1;
        }

        // Positions at or past the snapshot's length give null.
        if (snapshotOffset >= Query.SourceSnapshot.Length)
        {
            return null;
        }

        long offset = Query.SourceOffset + snapshotOffset;
        // Null instead of an overflowing int cast.
        return offset > int.MaxValue ? null : (int)offset;
    }
}
