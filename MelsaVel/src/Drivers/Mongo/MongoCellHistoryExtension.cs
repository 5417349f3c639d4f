/*
 * Snapshots and restores the edit state of a single cell for cell history, but only on rows that
 * carry a Mongo document shape. Capture asks the shape for a per-column state and returns null
 * when the row has none. Restore hands that state back to the same shape, keyed by the column's
 * index. MongoCellState is the immutable snapshot that travels between the two calls.
 */
using System;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Drivers.Mongo
{
    internal sealed class MongoCellHistoryExtension : ICellHistoryExtension
    {
        public object Capture(RowInterface row, ColumnInterface column)
        {
            return MongoDocumentShape.TryGet(row, out var shape) ? shape.Capture(column.Index) : null;
        }

        public void Restore(RowInterface row, ColumnInterface column, object payload)
        {
            // On rows without a shape this does nothing. A payload of any other type reaches the
            // shape as null.
            if (MongoDocumentShape.TryGet(row, out var shape))
            {
                shape.Restore(row, column.Index, payload as MongoCellState);
            }
        }
    }

    internal sealed class MongoCellState
    {
        internal MongoValueKind Kind { get; }
        internal string Text { get; }
        internal string Constant { get; }
        internal MongoEditSource Source { get; }
        internal bool IsValid { get; }
        internal bool JsonEncodedString { get; }
        internal bool ExplicitNull { get; }

        internal MongoCellState(
            MongoValueKind kind,
            string text,
            string constant = null,
            MongoEditSource source = MongoEditSource.LegacyTextEdit,
            bool valid = true,
            bool jsonEncodedString = false,
            bool explicitNull = false)
        {
            Kind = kind;
            Text = text;
            Constant = constant;
            Source = source;
            IsValid = valid;
            JsonEncodedString = jsonEncodedString;
            ExplicitNull = explicitNull;
        }

        /// <summary>
        /// Compares ordinally against the row's current raw text and constant. Both values must
        /// agree, and two nulls count as equal.
        /// </summary>
        internal bool Matches(RowInterface row, int column)
        {
            return string.Equals(Text, row.LastRaw(column), StringComparison.Ordinal)
                && string.Equals(Constant, row.Constant(column), StringComparison.Ordinal);
        }

        /// <summary>
        /// An invalid state returns its raw Text. A String kind returns Text unchanged when it is
        /// already JSON-encoded and otherwise quotes it, so a null Text becomes a quoted empty
        /// string. Missing, Constant and the default kind give "null". Any other kind returns Text,
        /// or "null" when Text is null.
        /// </summary>
        internal string Json => IsValid
            ? Kind == MongoValueKind.String
                ? JsonEncodedString ? Text : TPJson.Quote(Text ?? "")
                : Kind == MongoValueKind.Missing || Kind == default(MongoValueKind) || Kind == MongoValueKind.Constant ? "null" : Text ?? "null"
            : Text ?? "null";
    }
}
