/*
 * Exception for JSON import failures that can carry optional context: row and column, line and
 * byte position, import progress, batch bounds and file path. Each context property stays unset
 * (null) until a caller assigns it after construction.
 */
using System;

namespace MelsaVel.Source.Windows.Workspace
{
    public sealed class JsonImportException : Exception
    {
        public JsonImportException(string message, Exception innerException = null) : base(message, innerException)
        {
            // Copies the message into a settable property, because Exception.Message is read-only.
            OriginalMessage = message;
        }

        public int? RowNumber { get; set; }
        public string ColumnName { get; set; }
        public long? LineNumber { get; set; }
        public long? BytePositionInLine { get; set; }
        public int? ImportedRows { get; set; }
        public int? TotalRows { get; set; }
        public int? BatchStartRow { get; set; }
        public int? BatchEndRow { get; set; }
        public string FilePath { get; set; }
        public string OriginalMessage { get; set; }
    }
}
