/*
 * Streams a JSON file whose root is one object or an array of objects and turns each such object
 * into a row of string values. JsonInput supplies UTF-8 bytes, either straight from the file or
 * re-encoded from another encoding. The bytes are fed in chunks to a Utf8JsonReader whose
 * JsonReaderState carries over from chunk to chunk. JsonRowStreamProcessor tracks the root shape
 * and row boundaries and reports to an IJsonRowReceiver: ScanReceiver gathers columns, a row count
 * and preview rows, while ImportReceiver queues selected values for the lazy row enumerator.
 * Failures surface as JsonImportException carrying file, row, column and line/byte position where
 * known.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace MelsaVel.Source.Windows.Workspace;

public static class JsonImportHelper
{
    /// <summary>
    /// Starting chunk size of 1 MiB, also used as the FileStream buffer size; ArrayPool may hand
    /// back a larger array, so code uses buffer.Length rather than this constant.
    /// </summary>
    private const int DefaultBufferSize = 1024 * 1024;
    /// <summary>
    /// Message used for every root or row shape violation: a scalar root, a non-object array
    /// element, or any token after the root has closed.
    /// </summary>
    private const string InvalidShapeKey = "Json_root_must_be_object_or_array_of_objects";

    /// <summary>
    /// Reads the whole file, so RowCount and Columns cover every row, while values are kept only
    /// for the first previewLimit rows.
    /// </summary>
    public static JsonImportScanResult ScanPreview(string filePath, Encoding encoding, int previewLimit, CancellationToken cancellationToken, IProgress<double>? progress = null)
    {
        var receiver = new ScanReceiver(encoding, previewLimit, stopAtPreviewLimit: false);
        ParseRows(filePath, encoding, receiver, null, cancellationToken, progress);
        return receiver.BuildResult(filePath, encoding);
    }

    /// <summary>
    /// Stops as soon as previewLimit rows have ended, so RowCount and Columns describe only the
    /// rows read so far; with previewLimit of zero or less ShouldStop never fires and the whole
    /// file is read.
    /// </summary>
    public static JsonImportScanResult ScanPreviewRows(string filePath, Encoding encoding, int previewLimit, CancellationToken cancellationToken, IProgress<double>? progress = null)
    {
        var receiver = new ScanReceiver(encoding, previewLimit, stopAtPreviewLimit: true);
        ParseRows(filePath, encoding, receiver, null, cancellationToken, progress);
        return receiver.BuildResult(filePath, encoding);
    }

    /// <summary>
    /// Lazy: no file is opened until GetEnumerator is called, and each enumeration opens the file
    /// again and must be disposed to release it.
    /// </summary>
    public static IEnumerable<JsonImportRow> EnumerateImportRows(
        string filePath,
        Encoding encoding,
        IReadOnlyList<int> columnIndices,
        IReadOnlyList<string> columns,
        CancellationToken cancellationToken)
    {
        return new JsonImportRowEnumerable(filePath, encoding, columnIndices, columns, cancellationToken);
    }

    /// <summary>
    /// Core push loop: read a chunk after any leftover bytes, tokenize it with the state saved from
    /// the previous chunk, pass each token to the processor, then keep the unconsumed tail for the
    /// next pass until a read returns no bytes.
    /// </summary>
    private static void ParseRows(
        string filePath,
        Encoding encoding,
        IJsonRowReceiver receiver,
        IReadOnlyList<string>? knownPropertyNames,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        var processor = new JsonRowStreamProcessor(receiver, knownPropertyNames);
        var state = new JsonReaderState(new JsonReaderOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow
        });

        using var input = JsonInput.Open(filePath, encoding);
        // The rented array may be swapped by GrowBuffer, so the finally block returns whichever
        // array the local holds at the end.
        var buffer = ArrayPool<byte>.Shared.Rent(DefaultBufferSize);
        var bytesInBuffer = 0;
        var lastReportedProgress = -1.0;
        // lastReportedProgress starts below zero so this first call always reports the starting
        // position.
        ReportProgress(input, progress, ref lastReportedProgress);
        try
        {
            int bytesRead;
            bool finalBlock;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A full buffer means the reader could not finish even one token in it, for
                // example a string longer than the buffer, so reading more needs room; doubling is
                // the only way forward.
                if (bytesInBuffer == buffer.Length)
                {
                    buffer = GrowBuffer(buffer);
                }

                bytesRead = input.Read(buffer, bytesInBuffer, buffer.Length - bytesInBuffer);
                ReportProgress(input, progress, ref lastReportedProgress);
                var totalBytes = bytesInBuffer + bytesRead;
                // Only a zero-byte read marks the final block; until then the reader treats a
                // token cut off at the chunk end as incomplete rather than invalid.
                finalBlock = bytesRead == 0;
                var reader = new Utf8JsonReader(new ReadOnlySpan<byte>(buffer, 0, totalBytes), finalBlock, state);
                try
                {
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        processor.ProcessToken(ref reader);
                        // Stopping early skips Complete, so an unclosed root is not reported for a
                        // partial scan; the finally block still returns the buffer.
                        if (receiver.ShouldStop)
                        {
                            if (progress != null)
                            {
                                progress.Report(1.0);
                            }

                            return;
                        }
                    }
                }
                catch (JsonException jsonEx)
                {
                    // Converted inside the loop so the processor's current row and property are
                    // attached while they still describe the failing token.
                    throw processor.CreateException(jsonEx.Message, jsonEx);
                }
                catch (JsonImportException jsonImportEx)
                {
                    // EnrichException only fills fields that are still null, so context set where
                    // the exception was raised is kept.
                    throw processor.EnrichException(jsonImportEx);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    throw processor.CreateException(ex.Message, ex);
                }

                state = reader.CurrentState;
                // BytesConsumed ends at the last complete token, so the tail holds a partial
                // token. Example: 1,048,576 bytes in the span and 1,048,500 consumed leaves 76
                // bytes, moved to the front for the next read to append after.
                var processedBytes = (int)reader.BytesConsumed;
                var remainingBytes = totalBytes - processedBytes;
                if (remainingBytes > 0)
                {
                    Buffer.BlockCopy(buffer, processedBytes, buffer, 0, remainingBytes);
                }

                bytesInBuffer = remainingBytes;
            }
            while (!finalBlock);

            // Reached only after the final block, where the processor confirms the root and every
            // nested value closed.
            processor.Complete();
            if (progress != null)
            {
                progress.Report(1.0);
            }
        }
        catch (JsonImportException importEx)
        {
            // Keeps a path already set and otherwise stamps this file, then rethrows with the
            // original stack.
            importEx.FilePath ??= filePath;
            throw;
        }
        catch (JsonException jsonEx)
        {
            // Wraps any JsonException raised outside the inner loop, copying its line and byte
            // position.
            throw new JsonImportException(jsonEx.Message, jsonEx)
            {
                FilePath = filePath,
                LineNumber = jsonEx.LineNumber,
                BytePositionInLine = jsonEx.BytePositionInLine
            };
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Throttles reports to steps of at least 0.005, always sending the first call and any value at
    /// 1.0. Example: after 0.30, a value of 0.303 is skipped and 0.31 is sent. An empty file
    /// (TotalBytes of zero) reports nothing here.
    /// </summary>
    private static void ReportProgress(JsonInput input, IProgress<double>? progress, ref double lastReportedProgress)
    {
        if (progress == null || input.TotalBytes <= 0)
        {
            return;
        }

        // Clamped to 0..1 because the position can run ahead of the bytes actually parsed.
        var value = Math.Max(0.0, Math.Min(1.0, input.PositionBytes / (double)input.TotalBytes));
        if (value >= 1.0 || lastReportedProgress < 0 || value - lastReportedProgress >= 0.005)
        {
            lastReportedProgress = value;
            progress.Report(value);
        }
    }

    /// <summary>
    /// Doubles capacity, throwing OverflowException if the doubled length exceeds int.MaxValue. The
    /// old array is copied whole because it is only grown when full, and is then returned to the
    /// pool, so callers must use only the returned array.
    /// </summary>
    private static byte[] GrowBuffer(byte[] buffer)
    {
        var newBuffer = ArrayPool<byte>.Shared.Rent(checked(buffer.Length * 2));
        Buffer.BlockCopy(buffer, 0, newBuffer, 0, buffer.Length);
        ArrayPool<byte>.Shared.Return(buffer);
        return newBuffer;
    }

    /// <summary>
    /// Collects every property name in order of first appearance, compared ordinally, so "Name" and
    /// "name" are separate columns. Preview values are held per row as dictionaries because the
    /// final column list is known only after scanning; BuildResult then projects them onto it.
    /// </summary>
    private sealed class ScanReceiver : IJsonRowReceiver
    {
        private readonly Encoding Encoding;
        private readonly int PreviewLimit;
        private readonly bool StopAtPreviewLimit;
        private readonly List<Dictionary<string, string?>> PreviewDictionaries = new();
        private readonly HashSet<string> ColumnSet = new(StringComparer.Ordinal);
        private Dictionary<string, string?>? CurrentPreview;

        public ScanReceiver(Encoding encoding, int previewLimit, bool stopAtPreviewLimit)
        {
            Encoding = encoding;
            PreviewLimit = previewLimit;
            StopAtPreviewLimit = stopAtPreviewLimit;
        }

        public List<string> Columns { get; } = new();

        public int RowCount { get; private set; }

        public bool ShouldStop => StopAtPreviewLimit && PreviewLimit > 0 && RowCount >= PreviewLimit;

        public void StartRow()
        {
            // Rows past the limit get no dictionary, which makes ShouldReadValue false so their
            // values, nested ones included, are skipped without conversion.
            CurrentPreview = RowCount < PreviewLimit ? new Dictionary<string, string?>() : null;
        }

        public void PropertySeen(string propertyName)
        {
            if (ColumnSet.Add(propertyName))
            {
                Columns.Add(propertyName);
            }
        }

        public bool ShouldReadValue(string propertyName)
        {
            return CurrentPreview != null;
        }

        public void ValueRead(string propertyName, string? value)
        {
            // Called only after ShouldReadValue returned true for this row, so the dictionary
            // exists; a property repeated within a row keeps its last value.
            CurrentPreview![propertyName] = value;
        }

        public void EndRow()
        {
            if (CurrentPreview != null)
            {
                PreviewDictionaries.Add(CurrentPreview);
                CurrentPreview = null;
            }

            // Counts every row, including those past the preview limit.
            RowCount++;
        }

        /// <summary>
        /// Columns missing from a preview row stay null. The size estimate starts at 1 and adds
        /// each value's byte count in the chosen encoding; for example, UTF-8 values "ab" and "ü"
        /// give 1 + 2 + 2 = 5.
        /// </summary>
        public JsonImportScanResult BuildResult(string filePath, Encoding encoding)
        {
            var previewRows = new List<JsonImportRow>();
            foreach (var preview in PreviewDictionaries)
            {
                var values = new List<string?>(new string?[Columns.Count]);
                var estimatedBytes = 1d;
                for (var i = 0; i < Columns.Count; i++)
                {
                    if (preview.TryGetValue(Columns[i], out var value))
                    {
                        values[i] = value;
                        if (value != null)
                        {
                            estimatedBytes += Encoding.GetByteCount(value);
                        }
                    }
                }

                previewRows.Add(new JsonImportRow(values, estimatedBytes));
            }

            return new JsonImportScanResult(filePath, encoding, Columns, RowCount, previewRows);
        }
    }

    /// <summary>
    /// Maps each selected column name to its position i in columnIndices, so output values follow
    /// the order of columnIndices rather than the order of the file; indices outside columns are
    /// ignored.
    /// </summary>
    private sealed class ImportReceiver : IJsonRowReceiver
    {
        private readonly Encoding Encoding;
        private readonly Queue<JsonImportRow> Rows;
        private readonly Dictionary<string, int> SelectedColumns = new(StringComparer.Ordinal);
        private List<string?>? CurrentValues;

        public ImportReceiver(IReadOnlyList<int> columnIndices, IReadOnlyList<string> columns, Encoding encoding, Queue<JsonImportRow> rows)
        {
            Encoding = encoding;
            Rows = rows;
            for (var i = 0; i < columnIndices.Count; i++)
            {
                var columnIndex = columnIndices[i];
                if (columnIndex >= 0 && columnIndex < columns.Count)
                {
                    SelectedColumns[columns[columnIndex]] = i;
                }
            }
        }

        public void StartRow()
        {
            // A fresh list per row is needed because the list itself is handed to the queued
            // JsonImportRow and must not be overwritten by the next row.
            CurrentValues = new List<string?>(new string?[SelectedColumns.Count]);
        }

        public void PropertySeen(string propertyName)
        {
        }

        /// <summary>
        /// Unselected properties are never converted or captured; nested ones are skipped by depth
        /// counting.
        /// </summary>
        public bool ShouldReadValue(string propertyName)
        {
            return SelectedColumns.ContainsKey(propertyName);
        }

        public bool ShouldStop => false;

        public void ValueRead(string propertyName, string? value)
        {
            if (CurrentValues != null && SelectedColumns.TryGetValue(propertyName, out var index))
            {
                CurrentValues[index] = value;
            }
        }

        public void EndRow()
        {
            if (CurrentValues == null)
            {
                return;
            }

            // Same estimate as in the scan: 1 plus each non-null value's byte count in the target
            // encoding.
            var estimatedBytes = 1d;
            foreach (var value in CurrentValues)
            {
                if (value != null)
                {
                    estimatedBytes += Encoding.GetByteCount(value);
                }
            }

            // The queue is shared with JsonImportRowEnumerator, which treats a non-empty queue as
            // the signal to hand a row out.
            Rows.Enqueue(new JsonImportRow(CurrentValues, estimatedBytes));
            CurrentValues = null;
        }
    }

    /// <summary>
    /// State machine over the token stream. RowDepth is the reader depth of the row's StartObject:
    /// 0 for a single-object root, 1 for array elements. CompletedRows and ActiveRowNumber hold
    /// 1-based row numbers for error context, with ActiveRowNumber zero between rows. Capture and
    /// NestedSkipDepth are active only while a nested value of the current property is being read
    /// or skipped.
    /// </summary>
    private sealed class JsonRowStreamProcessor
    {
        private readonly IJsonRowReceiver Receiver;
        private readonly PropertyNameResolver PropertyNames;
        private string? CurrentPropertyName;
        private bool CurrentPropertyShouldReadValue;
        private bool RootSeen;
        private bool RootFinished;
        private bool RootIsArray;
        private bool InRow;
        private int RowDepth;
        private int CompletedRows;
        private int ActiveRowNumber;
        private int NestedSkipDepth;
        private NestedJsonCapture? Capture;

        public JsonRowStreamProcessor(IJsonRowReceiver receiver, IReadOnlyList<string>? knownPropertyNames)
        {
            Receiver = receiver;
            PropertyNames = new PropertyNameResolver(knownPropertyNames);
        }

        /// <summary>
        /// The order of checks matters: while a nested value is captured or skipped its tokens must
        /// not be read as row structure, and only after that are root, between-row and in-row
        /// tokens told apart.
        /// </summary>
        public void ProcessToken(ref Utf8JsonReader reader)
        {
            if (Capture != null)
            {
                if (Capture.ProcessToken(ref reader))
                {
                    Receiver.ValueRead(Capture.PropertyName, Capture.GetValue());
                    Capture.Dispose();
                    Capture = null;
                }

                return;
            }

            // Counts open containers inside a skipped value. Example: for [ {}, 1 ] the count goes
            // 1 (set by the caller), 2, 1, stays 1 at the number, then 0 at the closing bracket,
            // which ends the skip.
            if (NestedSkipDepth > 0)
            {
                if (reader.TokenType == JsonTokenType.StartObject || reader.TokenType == JsonTokenType.StartArray)
                {
                    NestedSkipDepth++;
                }
                else if (reader.TokenType == JsonTokenType.EndObject || reader.TokenType == JsonTokenType.EndArray)
                {
                    NestedSkipDepth--;
                }

                return;
            }

            if (!RootSeen)
            {
                ReadRoot(ref reader);
                return;
            }

            if (RootFinished)
            {
                throw CreateException(InvalidShapeKey);
            }

            if (!InRow)
            {
                ReadNextRowOrArrayEnd(ref reader);
                return;
            }

            ReadRowToken(ref reader);
        }

        /// <summary>
        /// Any open capture, skip, row or root at end of input means the document was cut short or
        /// had no root.
        /// </summary>
        public void Complete()
        {
            if (Capture != null || NestedSkipDepth > 0 || InRow || !RootSeen || !RootFinished)
            {
                throw CreateException("Invalid_json_file");
            }
        }

        /// <summary>
        /// Copies the reader's line and byte position when the cause is a JsonException, then adds
        /// row and column context.
        /// </summary>
        public JsonImportException CreateException(string message, Exception? innerException)
        {
            var exception = new JsonImportException(message, innerException);
            if (innerException is JsonException jsonException)
            {
                exception.LineNumber = jsonException.LineNumber;
                exception.BytePositionInLine = jsonException.BytePositionInLine;
            }

            return EnrichException(exception);
        }

        public JsonImportException EnrichException(JsonImportException exception)
        {
            // Only fills null fields, so row and column set closer to the failure win; the column
            // falls back to the capture's property because CurrentPropertyName is cleared once a
            // nested value starts.
            exception.RowNumber ??= GetContextRowNumber();
            exception.ColumnName ??= CurrentPropertyName ?? Capture?.PropertyName;
            return exception;
        }

        private JsonImportException CreateException(string message)
        {
            return EnrichException(new JsonImportException(message, null));
        }

        /// <summary>
        /// An array root makes its elements the rows; an object root is itself the single row at
        /// depth 0; any scalar root is rejected.
        /// </summary>
        private void ReadRoot(ref Utf8JsonReader reader)
        {
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                RootSeen = true;
                RootIsArray = true;
                return;
            }

            if (reader.TokenType == JsonTokenType.StartObject)
            {
                RootSeen = true;
                RootIsArray = false;
                StartRow(reader.CurrentDepth);
                return;
            }

            throw CreateException(InvalidShapeKey);
        }

        private void ReadNextRowOrArrayEnd(ref Utf8JsonReader reader)
        {
            if (!RootIsArray)
            {
                throw CreateException(InvalidShapeKey);
            }

            // Closing the root array ends the data; an empty array gives zero rows and passes
            // Complete.
            if (reader.TokenType == JsonTokenType.EndArray)
            {
                RootFinished = true;
                return;
            }

            // Array elements must be objects directly under the root; scalars or nested arrays as
            // elements are shape errors.
            if (reader.TokenType == JsonTokenType.StartObject && reader.CurrentDepth == 1)
            {
                StartRow(reader.CurrentDepth);
                return;
            }

            throw CreateException(InvalidShapeKey);
        }

        private void ReadRowToken(ref Utf8JsonReader reader)
        {
            // Only the EndObject at the row's own depth closes the row; closers of nested values
            // never reach here because capture or skip handles them.
            if (reader.TokenType == JsonTokenType.EndObject && reader.CurrentDepth == RowDepth)
            {
                Receiver.EndRow();
                // The finished row's number becomes the baseline, and ActiveRowNumber returns to
                // zero so errors between rows use the fallbacks in GetContextRowNumber.
                CompletedRows = ActiveRowNumber;
                ActiveRowNumber = 0;
                InRow = false;
                if (!RootIsArray)
                {
                    RootFinished = true;
                }

                return;
            }

            // Only direct properties of the row object count as columns.
            if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == RowDepth + 1)
            {
                CurrentPropertyName = PropertyNames.GetName(ref reader);
                Receiver.PropertySeen(CurrentPropertyName);
                CurrentPropertyShouldReadValue = Receiver.ShouldReadValue(CurrentPropertyName);
                return;
            }

            // A value token with no pending property name is reported as an invalid file.
            if (CurrentPropertyName == null)
            {
                throw CreateException("Invalid_json_file");
            }

            if (reader.TokenType == JsonTokenType.StartObject || reader.TokenType == JsonTokenType.StartArray)
            {
                if (CurrentPropertyShouldReadValue)
                {
                    Capture = new NestedJsonCapture(CurrentPropertyName);
                    if (Capture.ProcessToken(ref reader))
                    {
                        Receiver.ValueRead(Capture.PropertyName, Capture.GetValue());
                        Capture.Dispose();
                        Capture = null;
                    }
                }
                else
                {
                    // Starts at 1 to account for the opening token already consumed here.
                    NestedSkipDepth = 1;
                }
            }
            else if (CurrentPropertyShouldReadValue)
            {
                Receiver.ValueRead(CurrentPropertyName, ConvertSimpleValue(ref reader));
            }

            // Cleared after every value, so during a capture the column name comes from Capture
            // instead.
            CurrentPropertyName = null;
            CurrentPropertyShouldReadValue = false;
        }

        private void StartRow(int depth)
        {
            InRow = true;
            RowDepth = depth;
            ActiveRowNumber = CompletedRows + 1;
            CurrentPropertyName = null;
            CurrentPropertyShouldReadValue = false;
            Receiver.StartRow();
        }

        /// <summary>
        /// Inside a row it gives that row; between elements of an open array it gives the next row,
        /// for example 4 after three completed rows; otherwise it gives the last completed row, or
        /// null when none has finished.
        /// </summary>
        private int? GetContextRowNumber()
        {
            if (ActiveRowNumber > 0)
            {
                return ActiveRowNumber;
            }

            if (RootSeen && RootIsArray && !RootFinished)
            {
                return CompletedRows + 1;
            }

            return CompletedRows > 0 ? CompletedRows : (int?)null;
        }
    }

    /// <summary>
    /// Turns property-name tokens into strings, reusing one string instance per distinct name.
    /// ValueTextEquals compares the raw token, escapes included, against cached UTF-8 bytes, so
    /// repeated names need no new allocation. The search is linear, and unseen names are appended;
    /// the import path seeds the cache with the known column names.
    /// </summary>
    private sealed class PropertyNameResolver
    {
        private readonly List<PropertyNameCacheEntry> Entries = new();

        public PropertyNameResolver(IReadOnlyList<string>? knownPropertyNames)
        {
            if (knownPropertyNames == null)
            {
                return;
            }

            foreach (var name in knownPropertyNames)
            {
                Entries.Add(new PropertyNameCacheEntry(name));
            }
        }

        public string GetName(ref Utf8JsonReader reader)
        {
            foreach (var entry in Entries)
            {
                if (reader.ValueTextEquals(entry.Utf8Name))
                {
                    return entry.Name;
                }
            }

            var name = reader.GetString() ?? string.Empty;
            Entries.Add(new PropertyNameCacheEntry(name));
            return name;
        }
    }

    private sealed class PropertyNameCacheEntry
    {
        public PropertyNameCacheEntry(string name)
        {
            Name = name;
            Utf8Name = Encoding.UTF8.GetBytes(name);
        }

        public string Name { get; }

        public byte[] Utf8Name { get; }
    }

    /// <summary>
    /// Re-serializes a nested object or array into JSON text by replaying its tokens through a
    /// Utf8JsonWriter into memory. The default writer options give compact output, and strings are
    /// re-escaped by the writer's default encoder, so the text can differ from the source's spacing
    /// and escaping. Depth tracks nesting; when it returns to 0 the whole value has been written.
    /// Example: {"a":[1,2]} takes Depth through 1, 2, 1, 0 and yields {"a":[1,2]}.
    /// </summary>
    private sealed class NestedJsonCapture : IDisposable
    {
        private readonly MemoryStream Stream = new();
        private readonly Utf8JsonWriter Writer;
        private int Depth;
        private string? Value;

        public NestedJsonCapture(string propertyName)
        {
            PropertyName = propertyName;
            Writer = new Utf8JsonWriter(Stream);
        }

        public string PropertyName { get; }

        public bool ProcessToken(ref Utf8JsonReader reader)
        {
            WriteToken(Writer, ref reader);
            if (reader.TokenType == JsonTokenType.StartObject || reader.TokenType == JsonTokenType.StartArray)
            {
                Depth++;
            }
            else if (reader.TokenType == JsonTokenType.EndObject || reader.TokenType == JsonTokenType.EndArray)
            {
                Depth--;
            }

            if (Depth == 0)
            {
                Writer.Flush();
                Value = Encoding.UTF8.GetString(Stream.ToArray());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Empty until the closing token has been processed.
        /// </summary>
        public string GetValue()
        {
            return Value ?? string.Empty;
        }

        public void Dispose()
        {
            Writer.Dispose();
            Stream.Dispose();
        }
    }

    /// <summary>
    /// Each GetEnumerator call builds an independent enumerator with its own file handle and
    /// buffer.
    /// </summary>
    private sealed class JsonImportRowEnumerable : IEnumerable<JsonImportRow>
    {
        private readonly string FilePath;
        private readonly Encoding Encoding;
        private readonly IReadOnlyList<int> ColumnIndices;
        private readonly IReadOnlyList<string> Columns;
        private readonly CancellationToken CancellationToken;

        public JsonImportRowEnumerable(string filePath, Encoding encoding, IReadOnlyList<int> columnIndices, IReadOnlyList<string> columns, CancellationToken cancellationToken)
        {
            FilePath = filePath;
            Encoding = encoding;
            ColumnIndices = columnIndices;
            Columns = columns;
            CancellationToken = cancellationToken;
        }

        public IEnumerator<JsonImportRow> GetEnumerator()
        {
            return new JsonImportRowEnumerator(FilePath, Encoding, ColumnIndices, Columns, CancellationToken);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Pull-based counterpart of ParseRows: it parses only until at least one row is queued,
    /// keeping the reader state and unconsumed bytes between MoveNext calls. Dispose must be called
    /// to close the file and return the pooled buffer.
    /// </summary>
    private sealed class JsonImportRowEnumerator : IEnumerator<JsonImportRow>
    {
        private readonly JsonInput Input;
        private readonly string FilePath;
        private readonly Queue<JsonImportRow> Rows = new();
        private byte[] Buffer;
        private readonly ImportReceiver Receiver;
        private readonly JsonRowStreamProcessor Processor;
        private readonly CancellationToken CancellationToken;
        private JsonReaderState ReaderState;
        private int BytesInBuffer;
        private bool Finished;

        public JsonImportRowEnumerator(
            string filePath,
            Encoding encoding,
            IReadOnlyList<int> columnIndices,
            IReadOnlyList<string> columns,
            CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
            FilePath = filePath;
            Input = JsonInput.Open(filePath, encoding);
            Buffer = ArrayPool<byte>.Shared.Rent(DefaultBufferSize);
            Receiver = new ImportReceiver(columnIndices, columns, encoding, Rows);
            // The column list seeds the name cache so expected property names are matched without
            // allocating.
            Processor = new JsonRowStreamProcessor(Receiver, columns);
            ReaderState = new JsonReaderState(new JsonReaderOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow
            });
        }

        public JsonImportRow Current { get; private set; } = null!;

        object IEnumerator.Current => Current;

        /// <summary>
        /// Keeps reading chunks until a row is queued or the input is done.
        /// </summary>
        public bool MoveNext()
        {
            while (Rows.Count == 0 && !Finished)
            {
                ReadMore();
            }

            if (Rows.Count == 0)
            {
                return false;
            }

            Current = Rows.Dequeue();
            return true;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            Input.Dispose();
            ArrayPool<byte>.Shared.Return(Buffer);
        }

        /// <summary>
        /// Same chunk step as ParseRows, but it stops at the first queued row, so bytes already in
        /// the buffer may hold further complete tokens; they stay in the tail and are re-read on
        /// the next call.
        /// </summary>
        private void ReadMore()
        {
            CancellationToken.ThrowIfCancellationRequested();

            // A buffer still full of unconsumed bytes means a single token fills it, so it must
            // grow before reading more.
            if (BytesInBuffer == Buffer.Length)
            {
                Buffer = JsonImportHelper.GrowBuffer(Buffer);
            }

            var bytesRead = Input.Read(Buffer, BytesInBuffer, Buffer.Length - BytesInBuffer);
            var totalBytes = BytesInBuffer + bytesRead;
            var finalBlock = bytesRead == 0;
            var reader = new Utf8JsonReader(new ReadOnlySpan<byte>(Buffer, 0, totalBytes), finalBlock, ReaderState);

            JsonImportException exception;
            try
            {
                while (reader.Read())
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    Processor.ProcessToken(ref reader);
                    if (Rows.Count > 0)
                    {
                        break;
                    }
                }
            }
            catch (JsonException jsonEx)
            {
                exception = Processor.CreateException(jsonEx.Message, jsonEx);
                exception.FilePath ??= FilePath;
                throw exception;
            }
            catch (JsonImportException jsonImportEx)
            {
                jsonImportEx.FilePath ??= FilePath;
                throw Processor.EnrichException(jsonImportEx);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                exception = Processor.CreateException(ex.Message, ex);
                exception.FilePath ??= FilePath;
                throw exception;
            }

            ReaderState = reader.CurrentState;
            var processedBytes = (int)reader.BytesConsumed;
            var remainingBytes = totalBytes - processedBytes;
            if (remainingBytes > 0)
            {
                System.Buffer.BlockCopy(Buffer, processedBytes, Buffer, 0, remainingBytes);
            }

            BytesInBuffer = remainingBytes;
            // After an early break on the final block, bytes can remain, so completion waits until
            // a final-block pass consumes everything.
            if (finalBlock && remainingBytes == 0)
            {
                Processor.Complete();
                Finished = true;
            }
        }
    }

    private abstract class JsonInput : IDisposable
    {
        /// <summary>
        /// Utf8JsonReader reads only UTF-8, so an encoding whose web name matches UTF-8's is read
        /// directly and any other is decoded and re-encoded to UTF-8.
        /// </summary>
        public static JsonInput Open(string filePath, Encoding encoding)
        {
            if (string.Equals(encoding.WebName, Encoding.UTF8.WebName, StringComparison.OrdinalIgnoreCase))
            {
                return new DirectUtf8JsonInput(filePath);
            }

            return new TranscodingJsonInput(filePath, encoding);
        }

        public abstract int Read(byte[] buffer, int offset, int count);

        public abstract long PositionBytes { get; }

        public abstract long TotalBytes { get; }

        public abstract void Dispose();
    }

    private sealed class DirectUtf8JsonInput : JsonInput
    {
        private readonly FileStream Stream;

        public DirectUtf8JsonInput(string filePath)
        {
            // ReadWrite sharing lets the file be opened while another process holds it open for
            // writing; SequentialScan hints at front-to-back reading.
            Stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, DefaultBufferSize, FileOptions.SequentialScan);
            SkipBom();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Stream.Read(buffer, offset, count);
        }

        public override long PositionBytes => Stream.Position;

        public override long TotalBytes => Stream.Length;

        public override void Dispose()
        {
            Stream.Dispose();
        }

        /// <summary>
        /// Skips a leading UTF-8 byte order mark (EF BB BF) so the reader never sees it; otherwise
        /// it rewinds to 0. Files shorter than three bytes are not checked.
        /// </summary>
        private void SkipBom()
        {
            if (Stream.Length < 3)
            {
                Stream.Position = 0;
                return;
            }

            var bom = new byte[3];
            if (Stream.Read(bom, 0, bom.Length) != 3 || bom[0] != 0xEF || bom[1] != 0xBB || bom[2] != 0xBF)
            {
                Stream.Position = 0;
            }
        }
    }

    /// <summary>
    /// Decodes the file with StreamReader, whose BOM detection can override the given encoding,
    /// then re-encodes the chars to UTF-8 with one stateful Encoder so a surrogate pair split
    /// between chunks is kept whole. ByteBuffer is sized for the largest UTF-8 output of a full
    /// char chunk, so one conversion always fits; bytes that do not fit the caller's buffer are
    /// held as pending for the next Read.
    /// </summary>
    private sealed class TranscodingJsonInput : JsonInput
    {
        private readonly StreamReader Reader;
        private readonly System.Text.Encoder Utf8Encoder = Encoding.UTF8.GetEncoder();
        private readonly char[] CharBuffer = new char[16 * 1024];
        private readonly byte[] ByteBuffer = new byte[Encoding.UTF8.GetMaxByteCount(16 * 1024)];
        private byte[]? PendingBytes;
        private int PendingOffset;
        private int PendingCount;
        private bool EndOfChars;
        private bool EncoderFlushed;

        public TranscodingJsonInput(string filePath, Encoding encoding)
        {
            Reader = new StreamReader(filePath, encoding, detectEncodingFromByteOrderMarks: true, bufferSize: 64 * 1024);
            // Progress compares the base stream position with the file length; the StreamReader
            // reads ahead in 64 KB blocks, so progress leads the parsed position.
            TotalBytes = new FileInfo(filePath).Length;
        }

        public override long PositionBytes => Reader.BaseStream.Position;

        public override long TotalBytes { get; }

        /// <summary>
        /// Returns pending bytes first, then converts chunks until the caller's request is filled.
        /// Example: a request for 10 bytes against a conversion that yields 25 copies 10 and keeps
        /// 15 pending, which the next Read returns before converting more.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var written = CopyPending(buffer, offset, count);
            offset += written;
            count -= written;

            while (count > 0 && !EncoderFlushed)
            {
                var charsRead = EndOfChars ? 0 : Reader.Read(CharBuffer, 0, CharBuffer.Length);
                if (charsRead == 0)
                {
                    EndOfChars = true;
                }

                // At end of input, Convert runs with zero chars and flush set so the encoder emits
                // anything it still holds; completed then marks the encoder flushed and later
                // calls return only pending bytes.
                Utf8Encoder.Convert(CharBuffer, 0, charsRead, ByteBuffer, 0, ByteBuffer.Length, EndOfChars, out _, out var bytesUsed, out var completed);
                if (EndOfChars && completed)
                {
                    EncoderFlushed = true;
                }

                if (bytesUsed == 0)
                {
                    break;
                }

                var toCopy = Math.Min(count, bytesUsed);
                Buffer.BlockCopy(ByteBuffer, 0, buffer, offset, toCopy);
                written += toCopy;
                offset += toCopy;
                count -= toCopy;

                if (toCopy < bytesUsed)
                {
                    PendingBytes = new byte[bytesUsed - toCopy];
                    Buffer.BlockCopy(ByteBuffer, toCopy, PendingBytes, 0, PendingBytes.Length);
                    PendingOffset = 0;
                    PendingCount = PendingBytes.Length;
                    break;
                }
            }

            return written;
        }

        public override void Dispose()
        {
            Reader.Dispose();
        }

        /// <summary>
        /// Serves the leftover bytes from the previous Read and releases the array once it is
        /// drained.
        /// </summary>
        private int CopyPending(byte[] buffer, int offset, int count)
        {
            if (PendingBytes == null || PendingCount == 0)
            {
                return 0;
            }

            var toCopy = Math.Min(count, PendingCount);
            Buffer.BlockCopy(PendingBytes, PendingOffset, buffer, offset, toCopy);
            PendingOffset += toCopy;
            PendingCount -= toCopy;
            if (PendingCount == 0)
            {
                PendingBytes = null;
                PendingOffset = 0;
            }

            return toCopy;
        }
    }

    /// <summary>
    /// Callback contract: StartRow, then for each direct property PropertySeen followed by
    /// ShouldReadValue, with ValueRead only for properties where that returned true, then EndRow.
    /// ShouldStop is polled after each token by ParseRows; the enumerator never checks it.
    /// </summary>
    private interface IJsonRowReceiver
    {
        void StartRow();
        void PropertySeen(string propertyName);
        bool ShouldReadValue(string propertyName);
        void ValueRead(string propertyName, string? value);
        void EndRow();
        bool ShouldStop { get; }
    }

    /// <summary>
    /// Strings are unescaped; numbers keep their source text, so 1.50 stays "1.50" and 1e3 stays
    /// "1e3"; booleans become lowercase text and JSON null becomes a null value.
    /// </summary>
    private static string? ConvertSimpleValue(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.Number:
                return GetRawTokenText(ref reader);
            case JsonTokenType.True:
                return "true";
            case JsonTokenType.False:
                return "false";
            default:
                return GetRawTokenText(ref reader);
        }
    }

    /// <summary>
    /// The raw token bytes are decoded as UTF-8 text, which for numbers is exactly the digits as
    /// written in the file.
    /// </summary>
    private static string GetRawTokenText(ref Utf8JsonReader reader)
    {
        if (reader.HasValueSequence)
        {
            var sequence = reader.ValueSequence;
            return Encoding.UTF8.GetString(sequence.ToArray());
        }

        return Encoding.UTF8.GetString(reader.ValueSpan.ToArray());
    }

    /// <summary>
    /// Replays one reader token on the writer. Comments are disallowed by the reader options, so
    /// other token types write nothing. Names and strings are unescaped here and re-escaped by the
    /// writer, and numbers are written raw without validation, so their source form is kept.
    /// </summary>
    private static void WriteToken(Utf8JsonWriter writer, ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartObject:
                writer.WriteStartObject();
                break;
            case JsonTokenType.EndObject:
                writer.WriteEndObject();
                break;
            case JsonTokenType.StartArray:
                writer.WriteStartArray();
                break;
            case JsonTokenType.EndArray:
                writer.WriteEndArray();
                break;
            case JsonTokenType.PropertyName:
                writer.WritePropertyName(reader.GetString() ?? string.Empty);
                break;
            case JsonTokenType.String:
                writer.WriteStringValue(reader.GetString());
                break;
            case JsonTokenType.Number:
                writer.WriteRawValue(GetRawTokenText(ref reader), true);
                break;
            case JsonTokenType.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonTokenType.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonTokenType.Null:
                writer.WriteNullValue();
                break;
        }
    }
}
