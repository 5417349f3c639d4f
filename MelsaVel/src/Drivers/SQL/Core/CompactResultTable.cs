/*
 * Stores query result rows column by column in fixed-capacity pages, so a large result does not
 * need one managed object per cell. A CompactResultWriter gets a page and row offset from
 * BeginRow. Its Write methods then push converted values into that page's typed storage by column
 * slot. CompactRowSchema maps column indexes and names to slots and flags the columns whose raw
 * bytes are kept. Each CompactRowPage holds its cells in one of three layouts chosen at
 * construction: typed storage, Utf8ColumnStorage or plain string arrays, plus sparse hex flags and
 * binary arrays per slot. Utf8ColumnStorage packs UTF-8 bytes into 16 KiB chunks and decodes full
 * values, byte windows or short render previews on demand, caching decoded strings per row.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Core {
    /// <summary>
    /// Writes one natively converted result row directly into compact-table
    /// storage. The created row is still an ordinary CompactRowData, so the
    /// rest of the editor does not need a second row representation.
    /// </summary>
    internal sealed class CompactResultWriter {
        /// <summary>
        /// Source of new rows; its CreateRow call fills in the page and offset that the Write
        /// methods use.
        /// </summary>
        private readonly CompactRowBuilder Rows;
        /// <summary>
        /// Page and offset of the row most recently started by BeginRow. Every Write method targets
        /// this row until the next BeginRow, and both are unset before the first call.
        /// </summary>
        private CompactRowPage CurrentPage;
        private int CurrentOffset;

        /// <summary>
        /// Plans are matched to columns by position, so both must have the same count; a mismatch
        /// is rejected before any row storage is built.
        /// </summary>
        internal CompactResultWriter(List<ColumnInterface> columns, CompactResultColumnPlan[] plans) {
            if (plans == null)
                throw new ArgumentNullException(nameof(plans));

            if (columns.Count != plans.Length)
                throw new ArgumentException(
                    "The compact result plan must match the result column count.",
                    nameof(plans));

            Rows = new CompactRowBuilder(columns, plans);
        }

        /// <summary>
        /// Starts a new row and makes it the target of the following Write calls. All values for a
        /// row must be written before the next BeginRow moves the target.
        /// </summary>
        internal CompactRowData BeginRow() {
            return Rows.CreateRow(out CurrentPage, out CurrentOffset);
        }

        /// <summary>
        /// Each Write method stores one value at the given slot of the current row, where slot is
        /// the column's position in the plan, not its Index, and goes straight to the page's typed
        /// storage.
        /// </summary>
        internal void WriteString(int slot, string value) {
            CurrentPage.ImportTypedString(slot, CurrentOffset, value);
        }

        internal void WriteInt64(int slot, long value) {
            CurrentPage.ImportInt64(slot, CurrentOffset, value);
        }

        internal void WriteUInt64(int slot, ulong value) {
            CurrentPage.ImportUInt64(slot, CurrentOffset, value);
        }

        internal void WriteDecimal(int slot, decimal value) {
            CurrentPage.ImportDecimal(slot, CurrentOffset, value);
        }

        internal void WriteDouble(int slot, double value) {
            CurrentPage.ImportDouble(slot, CurrentOffset, value);
        }

        internal void WriteSingle(int slot, float value) {
            CurrentPage.ImportSingle(slot, CurrentOffset, value);
        }

        internal void WriteBoolean(int slot, bool value) {
            CurrentPage.ImportBoolean(slot, CurrentOffset, value);
        }

        internal void WriteDateTime(int slot, DateTime value) {
            CurrentPage.ImportDateTime(slot, CurrentOffset, value);
        }

        internal void WriteDateTimeOffset(int slot, DateTimeOffset value) {
            CurrentPage.ImportDateTimeOffset(slot, CurrentOffset, value);
        }

        internal void WriteTimeSpan(int slot, TimeSpan value) {
            CurrentPage.ImportTimeSpan(slot, CurrentOffset, value);
        }

        internal void WriteGuid(int slot, Guid value) {
            CurrentPage.ImportGuid(slot, CurrentOffset, value);
        }
    }

    /// <summary>
    /// Fixed column layout shared by pages. A slot is the column's position in the list, and
    /// lookups translate a column Index or Name into that slot.
    /// </summary>
    internal sealed class CompactRowSchema {
        /// <summary>
        /// When several columns share an Index or a Name, only the first slot is recorded.
        /// </summary>
        private readonly Dictionary<int, int> SlotByIndex = new Dictionary<int, int>();
        private readonly Dictionary<string, int> SlotByName = new Dictionary<string, int>(StringComparer.Ordinal);

        internal CompactRowSchema(List<ColumnInterface> columns) {
            // The list is copied, so later changes to the caller's list do not move slots.
            Columns = new List<ColumnInterface>(columns);
            PreserveBinary = new bool[Columns.Count];

            // Stays true only if every column's Index equals its slot, e.g. indexes 0,1,2. Indexes
            // 0,2,5 turn it off, and lookups then use SlotByIndex, which maps 5 to slot 2.
            bool denseIndexes = true;
            for (int slot = 0; slot < Columns.Count; slot++) {
                ColumnInterface column = Columns[slot];
                if (column.Index != slot)
                    denseIndexes = false;

                if (!SlotByIndex.ContainsKey(column.Index))
                    SlotByIndex[column.Index] = slot;

                if (!SlotByName.ContainsKey(column.Name))
                    SlotByName[column.Name] = slot;

                // Marks slots whose raw bytes are kept on import alongside the text value; Import
                // and Add on CompactRowPage read this flag.
                PreserveBinary[slot] = column.IsGeometry()
                    || column.IsBytea()
                    || column.Type == DataType.MS_BIT;
            }

            UsesDenseIndexes = denseIndexes;
        }

        internal List<ColumnInterface> Columns { get; }
        internal bool[] PreserveBinary { get; }
        internal int Count => Columns.Count;
        internal bool UsesDenseIndexes { get; }

        /// <summary>
        /// With dense indexes the Index is the slot, so any in-range value succeeds without a
        /// dictionary lookup. Otherwise, including negative or out-of-range values, the map
        /// decides.
        /// </summary>
        internal bool TryGetSlot(int columnIndex, out int slot) {
            if (UsesDenseIndexes && columnIndex >= 0 && columnIndex < Columns.Count) {
                slot = columnIndex;
                return true;
            }

            return SlotByIndex.TryGetValue(columnIndex, out slot);
        }

        /// <summary>
        /// Name lookup is ordinal, so case must match exactly.
        /// </summary>
        internal bool TryGetSlot(string name, out int slot) =>
            SlotByName.TryGetValue(name, out slot);

        /// <summary>
        /// Returns a new list and leaves Columns unchanged; with null extras the result is a plain
        /// copy.
        /// </summary>
        internal List<ColumnInterface> CopyColumns(Dictionary<int, ColumnInterface> extraColumns) {
            List<ColumnInterface> copiedColumns = new List<ColumnInterface>(Columns);
            if (extraColumns == null)
                return copiedColumns;

            // Extra columns replace a column with the same index or are
            // appended, without rebuilding the compact rows.
            foreach (var pair in extraColumns) {
                // Only the first column with a matching Index is replaced.
                int existingIndex = copiedColumns.FindIndex(column => column.Index == pair.Key);
                if (existingIndex >= 0)
                    copiedColumns[existingIndex] = pair.Value;
                else
                    copiedColumns.Add(pair.Value);
            }

            return copiedColumns;
        }
    }

    /// <summary>
    /// Byte-offset storage that keeps cell data as UTF-8 in shared chunks
    /// instead of carrying a managed string per cell; values are decoded
    /// on demand.
    /// </summary>
    internal sealed class Utf8ColumnStorage {
        /// <summary>
        /// ChunkShift and ChunkMask must stay consistent with ChunkSize (2^14), because shifts and
        /// masks split an absolute offset, e.g. 20000 into chunk 1 at byte 3616.
        /// </summary>
        private const int ChunkSize = 16 * 1024;
        private const int ChunkShift = 14;
        private const int ChunkMask = ChunkSize - 1;
        /// <summary>
        /// The decoded and preview caches are split into blocks of 64 rows, and a block is
        /// allocated only when a row in it is used.
        /// </summary>
        private const int DecodedBlockShift = 6;
        private const int DecodedBlockSize = 1 << DecodedBlockShift;
        private const int DecodedBlockMask = DecodedBlockSize - 1;
        /// <summary>
        /// Values longer than this many bytes are decoded on every Get and never kept in the
        /// decoded cache.
        /// </summary>
        internal const int FullDecodeCacheMaximumBytes = 256 * 1024;
        /// <summary>
        /// Sentinel locations. Real locations store length+1 in the high 32 bits, so they are at
        /// least 2^33 and never equal 0, -1 or -2.
        /// </summary>
        private const long NullLocation = 0L;
        private const long EmptyLocation = -1L;
        private const long StringLocation = -2L;

        /// <summary>
        /// One packed location per row: either a sentinel or (byteLength + 1) &lt;&lt; 32 |
        /// absolute byte offset. For 10 bytes at offset 20000 that is (11 &lt;&lt; 32) | 20000.
        /// </summary>
        private readonly long[] Locations;
        /// <summary>
        /// Decoded strings per row. This is the cache for Get, and the only copy of values stored
        /// through SetString.
        /// </summary>
        private string[][] DecodedBlocks;
        /// <summary>
        /// Preview strings per row from GetRenderPreview, kept apart from the full decoded text.
        /// </summary>
        private string[][] RenderPreviewBlocks;
        /// <summary>
        /// Chunk table that starts with four slots and doubles as needed; the chunks themselves are
        /// allocated on first use.
        /// </summary>
        private byte[][] Chunks = new byte[4][];
        /// <summary>
        /// Append position across all chunks. It only grows, so the bytes of replaced or skipped
        /// values are not reused.
        /// </summary>
        private int BytesWritten;

        internal Utf8ColumnStorage(int capacity) {
            Locations = new long[capacity];
        }

        /// <summary>
        /// Copies length UTF-8 bytes from native memory. Returns true when the cell ends up as
        /// stored bytes or empty, and false when it becomes null or a decoded string.
        /// </summary>
        internal bool Import(int offset, IntPtr source, int length) {
            // A null pointer is stored as NULL.
            if (source == IntPtr.Zero) {
                SetString(offset, null);
                return false;
            }

            if (length <= 0) {
                Volatile.Write(ref Locations[offset], EmptyLocation);
                return true;
            }

            // Keep one value contiguous by advancing to the next chunk boundary
            // instead of splitting a multibyte UTF-8 sequence.
            int absoluteOffset = BytesWritten;
            int chunkIndex = absoluteOffset >> ChunkShift;
            int chunkOffset = absoluteOffset & ChunkMask;

            // Values up to one chunk never straddle chunks. Example: with 16380 bytes written, a
            // 10-byte value skips the last 4 bytes of chunk 0 and starts at 16384, which is chunk
            // 1 offset 0.
            if (length <= ChunkSize) {
                if (chunkOffset + length > ChunkSize) {
                    long skippedTail = (long)(chunkIndex + 1) << ChunkShift;
                    // Offsets are stored in 32 bits. If the value would start or end past
                    // int.MaxValue, it is decoded and kept as a string instead.
                    if (skippedTail > int.MaxValue) {
                        SetString(offset, DatabaseUtils.StringFromNativeUtf8(source, length));
                        return false;
                    }

                    absoluteOffset = (int)skippedTail;
                    chunkIndex++;
                    chunkOffset = 0;
                }

                if ((long)absoluteOffset + length > int.MaxValue) {
                    SetString(offset, DatabaseUtils.StringFromNativeUtf8(source, length));
                    return false;
                }

                // The bytes are copied before the location is published, so a reader whose
                // Volatile.Read sees the new location also sees the bytes.
                System.Runtime.InteropServices.Marshal.Copy(
                    source, EnsureChunk(chunkIndex), chunkOffset, length);
                BytesWritten = absoluteOffset + length;

                long singleChunkEncoded =
                    ((long)(length + 1) << 32) | unchecked((uint)absoluteOffset);
                Volatile.Write(ref Locations[offset], singleChunkEncoded);
                return true;
            }

            // A value that would not fit in the addressable chunk range is
            // kept as a decoded string instead.
            if (length == int.MaxValue
                || (long)absoluteOffset + length > int.MaxValue) {
                SetString(offset, DatabaseUtils.StringFromNativeUtf8(source, length));
                return false;
            }

            // Larger values start at the current position and are copied chunk by chunk. Example:
            // 40000 bytes from offset 10000 go as 6384, 16384, 16384 and 848 bytes into chunks 0
            // to 3.
            int chunked = 0;
            while (chunked < length) {
                int absolute = absoluteOffset + chunked;
                chunkIndex = absolute >> ChunkShift;
                chunkOffset = absolute & ChunkMask;
                int count = Math.Min(length - chunked, ChunkSize - chunkOffset);
                System.Runtime.InteropServices.Marshal.Copy(
                    IntPtr.Add(source, chunked), EnsureChunk(chunkIndex), chunkOffset, count);
                chunked += count;
            }

            BytesWritten = absoluteOffset + length;
            long encoded = ((long)(length + 1) << 32) | unchecked((uint)absoluteOffset);
            Volatile.Write(ref Locations[offset], encoded);
            return true;
        }

        /// <summary>
        /// Sentinels resolve without decoding. Byte-backed values up to FullDecodeCacheMaximumBytes
        /// are decoded once and cached per row, while larger ones are decoded on each call.
        /// </summary>
        internal string Get(int offset) {
            long location = Volatile.Read(ref Locations[offset]);
            if (location == NullLocation) return null;
            if (location == EmptyLocation) return string.Empty;
            if (location == StringLocation) return ReadDecodedValue(offset);

            int byteLength = (int)(location >>> 32) - 1;
            int absoluteOffset = unchecked((int)(uint)location);
            if (byteLength > FullDecodeCacheMaximumBytes)
                return Decode(absoluteOffset, byteLength);

            string[] block = EnsureDecodedBlock(offset);
            int slot = offset & DecodedBlockMask;
            string cached = Volatile.Read(ref block[slot]);
            if (cached != null)
                return cached;

            string decoded = Decode(absoluteOffset, byteLength);
            // If another thread cached the row first, its string is returned, so all callers share
            // one instance.
            string stored = Interlocked.CompareExchange(ref block[slot], decoded, null);
            return stored ?? decoded;
        }

        /// <summary>
        /// Returns -1 for NULL and 0 for empty. For a value kept as a string it returns the
        /// string's character count, not a UTF-8 byte count.
        /// </summary>
        internal int GetUtf8ByteLength(int offset) {
            long location = Volatile.Read(ref Locations[offset]);
            if (location == NullLocation) return -1;
            if (location == EmptyLocation) return 0;
            if (location == StringLocation) return ReadDecodedValue(offset)?.Length ?? 0;
            return (int)(location >>> 32) - 1;
        }

        /// <summary>
        /// Succeeds only for byte-backed values. NULL, empty and string-kept cells return false
        /// with both outputs zero.
        /// </summary>
        internal bool TryGetUtf8Range(int offset, out int absoluteOffset, out int byteLength) {
            absoluteOffset = 0;
            byteLength = 0;

            long location = Volatile.Read(ref Locations[offset]);
            if (location == NullLocation || location == EmptyLocation || location == StringLocation)
                return false;

            byteLength = (int)(location >>> 32) - 1;
            absoluteOffset = unchecked((int)(uint)location);
            return true;
        }

        /// <summary>
        /// True only when a byte-backed value has no byte of 0x80 or above. Empty, NULL,
        /// string-kept or incompletely stored values give false.
        /// </summary>
        internal bool IsAscii(int offset) {
            if (!TryGetUtf8Range(offset, out int absoluteOffset, out int length)) return false;

            byte[][] chunks = Volatile.Read(ref Chunks);
            if (chunks == null || absoluteOffset < 0) return false;

            int copied = 0;
            while (copied < length) {
                int absolute = absoluteOffset + copied;
                int chunkIndex = absolute >> ChunkShift;
                int chunkOffset = absolute & ChunkMask;
                if (chunkIndex >= chunks.Length) return false;

                byte[] chunk = Volatile.Read(ref chunks[chunkIndex]);
                if (chunk == null) return false;

                // Scans to the end of this chunk or to the end of the value, whichever comes
                // first.
                int available = Math.Min(chunk.Length, chunkOffset + length - copied);
                if (available <= chunkOffset) return false;

                for (int i = chunkOffset; i < available; i++)
                    if (chunk[i] >= 0x80) return false;

                copied += available - chunkOffset;
            }

            return true;
        }

        // A viewport target should not materialize a very large SQL value.
        // Decode only the requested byte range.
        internal string DecodeWindow(int offset, int start, int count) {
            // start and count are character positions for string-kept values but byte positions
            // for byte-backed ones, and both are clamped to the value.
            if (count <= 0) return string.Empty;

            long location = Volatile.Read(ref Locations[offset]);
            if (location == NullLocation || location == EmptyLocation) return string.Empty;

            if (location == StringLocation) {
                string value = ReadDecodedValue(offset) ?? string.Empty;
                start = Math.Max(0, Math.Min(value.Length, start));
                count = Math.Min(count, value.Length - start);
                return count > 0 ? value.Substring(start, count) : string.Empty;
            }

            if (!TryGetUtf8Range(offset, out int absoluteOffset, out int byteLength))
                return string.Empty;

            start = Math.Max(0, Math.Min(byteLength, start));
            count = Math.Min(Math.Max(0, count), byteLength - start);
            if (count <= 0) return string.Empty;

            // The window is byte based for bounded random access. Keep its
            // edges on complete UTF-8 code points so a boundary cannot
            // produce replacement characters.
            start = SnapUtf8WindowStart(absoluteOffset, start);
            // Example: for bytes 61 C3 A9 with start 0 and count 2, byte 2 is a continuation byte,
            // so the end moves back to 1 and only the first character is decoded.
            int end = SnapUtf8WindowEnd(absoluteOffset, start, start + count, byteLength);
            return Decode(absoluteOffset + start, Math.Max(0, end - start));
        }

        /// <summary>
        /// Moves back until the byte at start begins a code point, so the window may begin up to
        /// three bytes before the requested start.
        /// </summary>
        private int SnapUtf8WindowStart(int absoluteOffset, int start) {
            while (start > 0 && IsContinuation(ReadByte(absoluteOffset + start)))
                start--;
            return start;
        }

        /// <summary>
        /// Checks the byte just past the window. If it continues a sequence, the end moves back so
        /// the last character is not cut. A window that reaches the end of the value keeps the full
        /// length.
        /// </summary>
        private int SnapUtf8WindowEnd(int absoluteOffset, int start, int end, int byteLength) {
            if (end >= byteLength) return byteLength;
            while (end > start && IsContinuation(ReadByte(absoluteOffset + end)))
                end--;
            return end;
        }

        /// <summary>
        /// Copies value.Length characters, which can be fewer than count once the window edges are
        /// snapped; destination needs that much room from destinationOffset.
        /// </summary>
        internal void CopyWindow(
            int offset, int start, char[] destination, int destinationOffset, int count) {
            string value = DecodeWindow(offset, start, count);
            value.CopyTo(0, destination, destinationOffset, value.Length);
        }

        /// <summary>
        /// Compares two byte-backed values byte by byte. The same storage and offset compare equal
        /// without reading. Otherwise a NULL, empty or string-kept cell on either side gives false,
        /// even when both are empty.
        /// </summary>
        internal bool Utf8ContentsEqual(
            int offset, Utf8ColumnStorage other, int otherOffset) {
            if (ReferenceEquals(this, other) && offset == otherOffset) {
                return true;
            }

            if (!TryGetUtf8Range(offset, out int leftAbsolute, out int leftLength)
                || !other.TryGetUtf8Range(otherOffset, out int rightAbsolute, out int rightLength)
                || leftLength != rightLength) {
                return false;
            }

            int remaining = leftLength;
            int leftCursor = leftAbsolute;
            int rightCursor = rightAbsolute;
            // The window only splits the outer loop; bytes are still read one at a time through
            // ReadByte on each side.
            const int comparisonWindow = 4096;

            while (remaining > 0) {
                int requested = Math.Min(remaining, comparisonWindow);
                for (int index = 0; index < requested; ++index) {
                    if (ReadByte(leftCursor + index) != other.ReadByte(rightCursor + index)) {
                        return false;
                    }
                }

                leftCursor += requested;
                rightCursor += requested;
                remaining -= requested;
            }

            return true;
        }

        // Return a bounded UTF-8 prefix; at most maximumCharacters * 4 + 4
        // bytes are scanned or decoded for a cell.
        internal string GetRenderPreview(int offset, int maximumCharacters) {
            long location = Volatile.Read(ref Locations[offset]);
            if (location == NullLocation) return null;
            if (location == EmptyLocation) return string.Empty;

            if (location == StringLocation) {
                return FormatRenderPreview(ReadDecodedValue(offset), maximumCharacters, false);
            }

            string[] block = EnsureRenderPreviewBlock(offset);
            int slot = offset & DecodedBlockMask;
            string cached = Volatile.Read(ref block[slot]);
            if (cached != null) return cached;

            // Reuses a full value that Get already decoded. This path only reads the decoded cache
            // and never creates it.
            string[][] decodedBlocks = Volatile.Read(ref DecodedBlocks);
            if (decodedBlocks != null) {
                string[] decodedBlock = Volatile.Read(ref decodedBlocks[offset >> DecodedBlockShift]);
                string retainedText = decodedBlock == null
                    ? null
                    : Volatile.Read(ref decodedBlock[slot]);
                if (retainedText != null) {
                    string retainedPreview = FormatRenderPreview(retainedText, maximumCharacters, false);
                    return Interlocked.CompareExchange(
                        ref block[slot], retainedPreview, null) ?? retainedPreview;
                }
            }

            int byteLength = (int)(location >>> 32) - 1;
            int absoluteOffset = unchecked((int)(uint)location);

            // A character never needs more than four UTF-8 bytes. Step back to
            // a code point boundary so the prefix does not end mid-sequence.
            int neededBytes = Math.Max(4, (maximumCharacters > 0x1FFFFFFE)
                ? int.MaxValue : maximumCharacters * 4 + 4);
            int displayBytes = Math.Min(byteLength, neededBytes);
            if (displayBytes < byteLength) {
                while (displayBytes > 0 && IsContinuation(ReadByte(absoluteOffset + displayBytes)))
                    displayBytes--;
            }

            // The third argument marks the text as cut short, so the formatter adds an ellipsis
            // even when the decoded prefix fits the limit.
            string preview = FormatRenderPreview(
                Decode(absoluteOffset, displayBytes),
                maximumCharacters,
                displayBytes < byteLength);

            string stored = Interlocked.CompareExchange(ref block[slot], preview, null);
            return stored ?? preview;
        }

        /// <summary>
        /// Replaces the cell with a managed string or with NULL, and always clears the row's cached
        /// preview. A non-null value goes into the decoded cache before the location becomes
        /// StringLocation, so a reader that sees the sentinel finds the string. Bytes written
        /// earlier stay in their chunk.
        /// </summary>
        internal void SetString(int offset, string value) {
            string[][] renderBlocks = Volatile.Read(ref RenderPreviewBlocks);
            if (renderBlocks != null) {
                string[] renderBlock = Volatile.Read(ref renderBlocks[offset >> DecodedBlockShift]);
                if (renderBlock != null) {
                    Volatile.Write(ref renderBlock[offset & DecodedBlockMask], null);
                }
            }

            // NULL also clears any decoded string, so ReadDecodedValue cannot return stale text.
            if (value == null) {
                string[][] retainedBlocks = Volatile.Read(ref DecodedBlocks);
                if (retainedBlocks != null) {
                    string[] retainedBlock = Volatile.Read(ref retainedBlocks[offset >> DecodedBlockShift]);
                    if (retainedBlock != null) {
                        Volatile.Write(ref retainedBlock[offset & DecodedBlockMask], null);
                    }
                }

                Volatile.Write(ref Locations[offset], NullLocation);
                return;
            }

            string[] block = EnsureDecodedBlock(offset);
            Volatile.Write(ref block[offset & DecodedBlockMask], value);
            Volatile.Write(ref Locations[offset], StringLocation);
        }

        /// <summary>
        /// Grows the table by doubling; index 9 with four slots grows it to 16. The grown table is
        /// published only after the old entries are copied.
        /// </summary>
        private byte[] EnsureChunk(int index) {
            byte[][] chunks = Chunks;
            if (index >= chunks.Length) {
                int required = chunks.Length;
                while (required <= index) required *= 2;

                byte[][] grown = new byte[required][];
                Array.Copy(chunks, grown, chunks.Length);
                chunks = grown;
                Volatile.Write(ref Chunks, chunks);
            }

            byte[] chunk = chunks[index];
            // A chunk is allocated at full size on first use.
            if (chunk == null) {
                chunk = new byte[ChunkSize];
                Volatile.Write(ref chunks[index], chunk);
            }
            return chunk;
        }

        /// <summary>
        /// Returns null when no decoded cache exists yet or the row has no cached string.
        /// </summary>
        private string ReadDecodedValue(int offset) {
            string[][] blocks = Volatile.Read(ref DecodedBlocks);
            if (blocks == null) return null;

            string[] block = Volatile.Read(ref blocks[offset >> DecodedBlockShift]);
            return block == null ? null : Volatile.Read(ref block[offset & DecodedBlockMask]);
        }

        /// <summary>
        /// Builds the two-level cache on demand, and CompareExchange makes racing callers share the
        /// same arrays. For capacity 1000 there are 16 blocks, and the last one covers rows 960 to
        /// 999 with 40 entries.
        /// </summary>
        private string[] EnsureDecodedBlock(int offset) {
            string[][] blocks = Volatile.Read(ref DecodedBlocks);
            if (blocks == null) {
                string[][] created = new string[(Locations.Length + DecodedBlockMask) >> DecodedBlockShift][];
                blocks = Interlocked.CompareExchange(ref DecodedBlocks, created, null) ?? created;
            }

            int blockIndex = offset >> DecodedBlockShift;
            string[] block = Volatile.Read(ref blocks[blockIndex]);
            if (block != null) return block;

            int blockStart = blockIndex << DecodedBlockShift;
            string[] fresh = new string[Math.Min(DecodedBlockSize, Locations.Length - blockStart)];
            block = Interlocked.CompareExchange(ref blocks[blockIndex], fresh, null);
            return block ?? fresh;
        }

        /// <summary>
        /// Same layout and rules as EnsureDecodedBlock, applied to the preview cache.
        /// </summary>
        private string[] EnsureRenderPreviewBlock(int offset) {
            string[][] blocks = Volatile.Read(ref RenderPreviewBlocks);
            if (blocks == null) {
                string[][] created = new string[(Locations.Length + DecodedBlockMask) >> DecodedBlockShift][];
                blocks = Interlocked.CompareExchange(
                    ref RenderPreviewBlocks, created, null) ?? created;
            }

            int blockIndex = offset >> DecodedBlockShift;
            string[] block = Volatile.Read(ref blocks[blockIndex]);
            if (block != null) return block;

            int blockStart = blockIndex << DecodedBlockShift;
            string[] fresh = new string[Math.Min(DecodedBlockSize, Locations.Length - blockStart)];
            block = Interlocked.CompareExchange(ref blocks[blockIndex], fresh, null);
            return block ?? fresh;
        }

        /// <summary>
        /// A value inside one chunk is decoded in place, while a spanning value is first gathered
        /// into one array. If a chunk is missing, only the bytes gathered so far are decoded.
        /// </summary>
        private string Decode(int absoluteOffset, int length) {
            if (length <= 0) return string.Empty;

            byte[][] chunks = Volatile.Read(ref Chunks);
            int chunkIndex = absoluteOffset / ChunkSize;
            int chunkOffset = absoluteOffset % ChunkSize;
            if (chunkIndex < 0 || chunks == null || chunkIndex >= chunks.Length)
                return string.Empty;

            byte[] firstChunk = Volatile.Read(ref chunks[chunkIndex]);
            if (firstChunk == null) return string.Empty;

            if (chunkOffset + length <= ChunkSize)
                return System.Text.Encoding.UTF8.GetString(firstChunk, chunkOffset, length);

            byte[] result = new byte[length];
            int copied = 0;
            while (copied < length) {
                int absolute = absoluteOffset + copied;
                int index = absolute / ChunkSize;
                int offset = absolute % ChunkSize;
                if (index < 0 || index >= chunks.Length) break;
                byte[] chunk = Volatile.Read(ref chunks[index]);
                if (chunk == null) break;

                int count = Math.Min(length - copied, ChunkSize - offset);
                Buffer.BlockCopy(chunk, offset, result, copied, count);
                copied += count;
            }

            return copied == length
                ? System.Text.Encoding.UTF8.GetString(result)
                : System.Text.Encoding.UTF8.GetString(result, 0, copied);
        }

        /// <summary>
        /// Out-of-range or unallocated positions read as 0. That is not a continuation byte, so the
        /// snapping loops stop there.
        /// </summary>
        private byte ReadByte(int absoluteOffset) {
            byte[][] chunks = Volatile.Read(ref Chunks);
            if (chunks == null || absoluteOffset < 0) return 0;

            int chunkIndex = absoluteOffset >> ChunkShift;
            int chunkOffset = absoluteOffset & ChunkMask;
            if (chunkIndex >= chunks.Length) return 0;

            byte[] chunk = Volatile.Read(ref chunks[chunkIndex]);
            return chunk == null || chunkOffset >= chunk.Length ? (byte)0 : chunk[chunkOffset];
        }

        /// <summary>
        /// Bytes of the form 10xxxxxx continue a multibyte sequence.
        /// </summary>
        private static bool IsContinuation(byte value) => value >= 0x80 && value <= 0xBF;

        /// <summary>
        /// Shows at most the first line: a CR or LF within the visible characters ends the text
        /// with "...", or gives just "..." when it comes first. Example: abc, newline, def becomes
        /// "abc...", and "abcdef" with limit 3 becomes "abc...".
        /// </summary>
        private static string FormatRenderPreview(string value, int maximumCharacters, bool sourceWasTruncated) {
            if (value == null || value.Length == 0) return value ?? string.Empty;

            int visible = Math.Min(value.Length, maximumCharacters);
            for (int index = 0; index < visible; index++) {
                if (value[index] != '\r' && value[index] != '\n') continue;

                return index == 0 ? "..." : value.Substring(0, index) + "...";
            }

            return sourceWasTruncated || value.Length > maximumCharacters
                ? value.Substring(0, SafePrefixLength(value, visible)) + "..."
                : value;
        }

        /// <summary>
        /// Shortens the cut by one when it would leave a high surrogate without its low surrogate.
        /// </summary>
        private static int SafePrefixLength(string value, int length) {
            length = Math.Max(0, Math.Min(length, value.Length));
            if (length > 0 && length < value.Length
                && char.IsHighSurrogate(value[length - 1])
                && char.IsLowSurrogate(value[length])) {
                length--;
            }

            return length;
        }

    }

    /// <summary>
    /// Fixed-capacity block of rows sharing one schema. A row is an offset, and each column slot
    /// has its own storage.
    /// </summary>
    internal sealed class CompactRowPage {
        /// <summary>
        /// The constructor sets exactly one of these three: typed storage when plans are given,
        /// UTF-8 storage when useLazyUtf8 is requested, and string arrays otherwise.
        /// </summary>
        private readonly Utf8ColumnStorage[] Utf8Values;
        private readonly string[][] StringValues;
        private readonly CompactTypedColumnStorage[] TypedValues;
        /// <summary>
        /// Hex flags and raw bytes are sparse. A slot's array is created at full Capacity only when
        /// a cell in that slot first needs one.
        /// </summary>
        private Dictionary<int, System.Collections.BitArray> HexValues;
        private Dictionary<int, byte[][]> BinaryValues;

        internal CompactRowPage(
            CompactRowSchema schema, int capacity, bool useLazyUtf8 = false,
            CompactResultColumnPlan[] typedPlans = null) {
            Schema = schema;
            Capacity = capacity;
            // Typed plans take precedence, and useLazyUtf8 is ignored when they are given.
            if (typedPlans != null) {
                if (typedPlans.Length != schema.Count)
                    throw new ArgumentException(
                        "Typed plans must match the compact page schema.", nameof(typedPlans));

                TypedValues = new CompactTypedColumnStorage[schema.Count];
                for (int slot = 0; slot < schema.Count; slot++) {
                    TypedValues[slot] = new CompactTypedColumnStorage(
                        typedPlans[slot], capacity);
                }

                return;
            }

            if (useLazyUtf8) {
                Utf8Values = new Utf8ColumnStorage[schema.Count];
                for (int slot = 0; slot < schema.Count; slot++) {
                    Utf8Values[slot] = new Utf8ColumnStorage(capacity);
                }

                return;
            }

            StringValues = new string[schema.Count][];
            for (int slot = 0; slot < schema.Count; slot++) {
                StringValues[slot] = new string[capacity];
            }
        }

        internal CompactRowSchema Schema { get; }
        internal int Capacity { get; }
        /// <summary>
        /// Rows taken so far. Add and AddEmpty claim offset Count and then increment it.
        /// </summary>
        internal int Count { get; private set; }
        internal bool HasCapacity => Count < Capacity;

        /// <summary>
        /// Copies a row from any RowInterface into the next offset, carrying over row flags, sparse
        /// columns, and each column's value, hex flag, kept bytes and edit state.
        /// </summary>
        internal CompactRowData Add(RowInterface source) {
            int offset = Count++;
            CompactRowData row = new CompactRowData(this, offset) {
                WillDelete = source.WillDelete,
                WillInsert = source.WillInsert,
                AfterColumn = source.AfterColumn
            };
            // SparseColumns comes from the source when it is a CompactRowData or a RowData, and is
            // null otherwise.
            CompactRowData imported = source as CompactRowData;
            row.SparseColumns = imported != null
                ? imported.SparseColumns
                : (source as RowData)?.SparseColumns;
            CompactRowData importedRow = row;

            for (int slot = 0; slot < Schema.Count; slot++) {
                ColumnInterface column = Schema.Columns[slot];
                // Values are looked up by the column's Index in the source but stored at the
                // column's slot here. A RowData without a field for the column leaves the cell as
                // it was when the page was created.
                if (source is RowData raw) {
                    // Read the field directly when the source row holds one.
                    if (raw.TryGetField(column.Index, out FieldDataInterface field)
                        && field != null) {
                        Set(slot, offset, field.Data);
                        if (field.IsHex) SetHex(slot, offset);
                        byte[] rawBinary = field.Binary;
                        if (field.IsHex || Schema.PreserveBinary[slot]) {
                            if (rawBinary != null) SetBinary(slot, offset, rawBinary);
                        }
                        if (field.IsModified
                            || field.Constant != null
                            || field.EditedData != null) {
                            importedRow.ImportEdit(
                                slot,
                                field.EditedData,
                                field.Constant,
                                field.IsModified,
                                field.EditedIsHex);
                        }
                    }
                } else {
                    Set(slot, offset, source.Raw(column.Index));

                    bool isHex = source.IsHex(column.Index);
                    if (isHex) SetHex(slot, offset);

                    // Raw bytes are kept for hex cells and for columns whose
                    // schema asks to preserve binary data.
                    byte[] binary = source.Binary(column);
                    if (isHex || Schema.PreserveBinary[slot]) {
                        if (binary != null) SetBinary(slot, offset, binary);
                    }

                    // Edit state is read per column by Index, the same way as the value above.
                    bool isModified = source.IsModified(column.Index);
                    string editedData = source.EditedRaw(column.Index);
                    string constantValue = source.Constant(column.Index);
                    // Preserve editor state only when the source contains it.
                    if (isModified || constantValue != null || editedData != null) {
                        importedRow.ImportEdit(
                            slot,
                            editedData,
                            constantValue,
                            isModified,
                            source.EditedIsHex(column.Index));
                    }
                }
            }

            return row;
        }

        /// <summary>
        /// Reserves the next offset without setting any values.
        /// </summary>
        internal CompactRowData AddEmpty() => AddEmpty(out _);

        internal CompactRowData AddEmpty(out int offset) {
            offset = Count++;
            return new CompactRowData(this, offset);
        }

        /// <summary>
        /// Single-cell counterpart of Add, for callers that already have the text, hex flag and
        /// bytes.
        /// </summary>
        internal void Import(int slot, int offset, string value, bool isHex, byte[] binary) {
            Set(slot, offset, value);
            if (isHex) SetHex(slot, offset);

            if (isHex || Schema.PreserveBinary[slot]) {
                if (binary != null) SetBinary(slot, offset, binary);
            }
        }

        /// <summary>
        /// Native UTF-8 text is kept as bytes only in UTF-8 mode; the other layouts decode it to a
        /// string immediately.
        /// </summary>
        internal void ImportUtf8(int slot, int offset, IntPtr source, int length) {
            if (TypedValues != null) {
                TypedValues[slot].SetString(offset, DatabaseUtils.StringFromNativeUtf8(source, length));
                return;
            }

            if (Utf8Values == null) {
                StringValues[slot][offset] = DatabaseUtils.StringFromNativeUtf8(source, length);
                return;
            }

            Utf8Values[slot].Import(offset, source, length);
        }

        /// <summary>
        /// These Import methods index TypedValues directly, so they apply to pages built with typed
        /// plans.
        /// </summary>
        internal void ImportTypedString(int slot, int offset, string value) {
            TypedValues[slot].SetString(offset, value);
        }

        internal void ImportInt64(int slot, int offset, long value) {
            TypedValues[slot].SetInt64(offset, value);
        }

        internal void ImportUInt64(int slot, int offset, ulong value) {
            TypedValues[slot].SetUInt64(offset, value);
        }

        internal void ImportDecimal(int slot, int offset, decimal value) {
            TypedValues[slot].SetDecimal(offset, value);
        }

        internal void ImportDouble(int slot, int offset, double value) {
            TypedValues[slot].SetDouble(offset, value);
        }

        internal void ImportSingle(int slot, int offset, float value) {
            TypedValues[slot].SetSingle(offset, value);
        }

        internal void ImportBoolean(int slot, int offset, bool value) {
            TypedValues[slot].SetBoolean(offset, value);
        }

        internal void ImportDateTime(int slot, int offset, DateTime value) {
            TypedValues[slot].SetDateTime(offset, value);
        }

        internal void ImportDateTimeOffset(
            int slot, int offset, DateTimeOffset value) {
            TypedValues[slot].SetDateTimeOffset(offset, value);
        }

        internal void ImportTimeSpan(int slot, int offset, TimeSpan value) {
            TypedValues[slot].SetTimeSpan(offset, value);
        }

        internal void ImportGuid(int slot, int offset, Guid value) {
            TypedValues[slot].SetGuid(offset, value);
        }

        /// <summary>
        /// Reads the full text of one cell from whichever layout the page uses.
        /// </summary>
        internal string Get(int slot, int offset) {
            if (TypedValues != null)
                return TypedValues[slot].Get(offset);

            if (Utf8Values == null)
                return StringValues[slot][offset];

            return Utf8Values[slot].Get(offset);
        }

        /// <summary>
        /// True for byte-backed UTF-8 cells above FullDecodeCacheMaximumBytes, whose Get decodes
        /// the whole value every time; DecodeWindow can read just part of such a value.
        /// </summary>
        internal bool IsUncachedLargeUtf8(int slot, int offset) {
            return TryGetUtf8Field(slot, offset, out _, out int byteLength)
                && byteLength > Utf8ColumnStorage.FullDecodeCacheMaximumBytes;
        }

        /// <summary>
        /// Succeeds only for byte-backed cells in UTF-8 mode. In UTF-8 mode storage and byteLength
        /// are filled even when it fails, e.g. byteLength 0 for an empty cell.
        /// </summary>
        internal bool TryGetUtf8Field(
            int slot, int offset, out Utf8ColumnStorage storage, out int byteLength) {
            storage = null;
            byteLength = 0;
            if (Utf8Values == null) return false;

            storage = Utf8Values[slot];
            byteLength = storage.GetUtf8ByteLength(offset);
            return byteLength >= 0
                && storage.TryGetUtf8Range(offset, out _, out _);
        }

        /// <summary>
        /// Only UTF-8 pages return a shortened single-line preview and set isFormattedPreview; the
        /// other layouts return the full value.
        /// </summary>
        internal string GetForRender(int slot, int offset, int maximumCharacters, out bool isFormattedPreview) {
            if (Utf8Values != null) {
                isFormattedPreview = true;
                return Utf8Values[slot].GetRenderPreview(offset, maximumCharacters);
            }

            isFormattedPreview = false;
            if (TypedValues != null)
                return TypedValues[slot].Get(offset);

            return StringValues[slot][offset];
        }

        /// <summary>
        /// In UTF-8 mode a set value becomes a string-kept cell, so it no longer has a byte range.
        /// </summary>
        internal void Set(int slot, int offset, string value) {
            if (TypedValues != null) {
                TypedValues[slot].SetString(offset, value);
                return;
            }

            if (Utf8Values != null) {
                Utf8Values[slot].SetString(offset, value);
                return;
            }

            StringValues[slot][offset] = value;
        }

        /// <summary>
        /// False when the slot has no hex flags at all.
        /// </summary>
        internal bool IsHex(int slot, int offset) {
            return HexValues != null
                && HexValues.TryGetValue(slot, out var values)
                && values[offset];
        }

        internal byte[] Binary(int slot, int offset) {
            return (BinaryValues != null && BinaryValues.TryGetValue(slot, out var values))
                ? values[offset] : null;
        }

        private void SetHex(int slot, int offset) {
            HexValues ??= new Dictionary<int, System.Collections.BitArray>();
            if (!HexValues.TryGetValue(slot, out var values)) {
                values = new System.Collections.BitArray(Capacity);
                HexValues[slot] = values;
            }
            values[offset] = true;
        }

        /// <summary>
        /// Turning hex off only clears an existing flag and never allocates.
        /// </summary>
        internal void ApplyHexEdit(int slot, int offset, bool isHex) {
            if (isHex) {
                SetHex(slot, offset);
            } else if (HexValues != null
                && HexValues.TryGetValue(slot, out var values)) {
                values[offset] = false;
            }

            // Any stored raw bytes for the cell are dropped once its hex
            // state is edited.
            if (BinaryValues != null
                && BinaryValues.TryGetValue(slot, out byte[][] binaryValues)) {
                binaryValues[offset] = null;
            }
        }

        /// <summary>
        /// The array is sized to Capacity, so offset must be below it.
        /// </summary>
        private void SetBinary(int slot, int offset, byte[] value) {
            BinaryValues ??= new Dictionary<int, byte[][]>();
            if (!BinaryValues.TryGetValue(slot, out var values)) {
                values = new byte[Capacity][];
                BinaryValues[slot] = values;
            }
            values[offset] = value;
        }
    }
}
