// Stands in for AvalonEdit's TextDocument (with the members of the app's modified copy: lifetime
// sentinel, owner thread, loading from a reader): the text, its lines, changes with events and undo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>
    /// An editable text. It keeps a list of <see cref="DocumentLine"/>s in step with every change, maps
    /// offsets to lines and columns, raises <see cref="Changing"/>/<see cref="Changed"/>/<see cref="TextChanged"/>
    /// around each change and records the changes on its <see cref="UndoStack"/>.
    /// </summary>
    public sealed class TextDocument : ITextSource
    {
        private const int LoadChunk = 1 << 16;

        private readonly StringBuilder builder = new StringBuilder();
        private readonly List<DocumentLine> lines = new List<DocumentLine>();
        private UndoStack undoStack;
        private string cachedText;
        private DocumentVersion version;
        private Thread ownerThread;
        private readonly List<WeakReference<AnchorSegment>> anchorSegments = new List<WeakReference<AnchorSegment>>();

        public TextDocument() : this(string.Empty) { }

        public TextDocument(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            ownerThread = Thread.CurrentThread;
            undoStack = new UndoStack();
            undoStack.AttachDocument(this);
            version = new DocumentVersion(this, 0);
            builder.Append(text);
            RebuildLines();
        }

        /// <summary>A document that carries <paramref name="lifetimeSentinel"/> (see <see cref="LifetimeSentinel"/>).</summary>
        public TextDocument(string text, CancellationToken cancellationToken, object lifetimeSentinel) : this(string.Empty)
        {
            if (text == null) throw new ArgumentNullException("text");
            cancellationToken.ThrowIfCancellationRequested();
            builder.Append(text);
            LifetimeSentinel = lifetimeSentinel;
            RebuildLines();
        }

        /// <summary>
        /// Builds a document from a reader, chunk by chunk, reporting the characters and lines read so far
        /// after each chunk and stopping when the token is cancelled.
        /// </summary>
        public TextDocument(TextReader reader, CancellationToken cancellationToken, Action<int, int> materializedContentChanged,
            object lifetimeSentinel, bool leaveLoadingDispatcherState = false) : this(string.Empty)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            LifetimeSentinel = lifetimeSentinel;
            char[] buffer = new char[LoadChunk];
            int lineCount = 1;
            char last = '\0';
            while (true) {
                cancellationToken.ThrowIfCancellationRequested();
                int count = reader.Read(buffer, 0, buffer.Length);
                if (count <= 0)
                    break;
                for (int i = 0; i < count; i++) {
                    char c = buffer[i];
                    if (c == '\n' ? last != '\r' : c == '\r')
                        lineCount++;
                    last = c;
                }
                builder.Append(buffer, 0, count);
                if (materializedContentChanged != null)
                    materializedContentChanged(builder.Length, lineCount);
            }
            cancellationToken.ThrowIfCancellationRequested();
            RebuildLines();
        }

        /// <summary>Raised before a change is applied.</summary>
        public event EventHandler<DocumentChangeEventArgs> Changing;

        /// <summary>Raised after a change is applied (with the same arguments as <see cref="Changing"/>).</summary>
        public event EventHandler<DocumentChangeEventArgs> Changed;

        /// <summary>Raised after each change of the text.</summary>
        public event EventHandler TextChanged;

        /// <summary>The undo history; it can be handed to another document (which then records into it).</summary>
        public UndoStack UndoStack {
            get { return undoStack; }
            set {
                undoStack = value ?? throw new ArgumentNullException("value");
                undoStack.AttachDocument(this);
            }
        }

        /// <summary>
        /// An object that stands for this document's memory: snapshots and removed texts carry it, so a
        /// holder can tell whose text it keeps alive. Null until given or enabled.
        /// </summary>
        public object LifetimeSentinel { get; private set; }

        /// <summary>Gives the document a lifetime sentinel if it has none yet.</summary>
        public void EnableLifetimeTracking()
        {
            if (LifetimeSentinel == null)
                LifetimeSentinel = new object();
        }

        /// <summary>
        /// Binds the document to a thread: changes from any other thread then fail. Null leaves it unbound,
        /// so that another thread can adopt it.
        /// </summary>
        public void SetOwnerThread(Thread newOwner)
        {
            Thread owner = ownerThread;
            if (owner != null && owner != Thread.CurrentThread)
                throw new InvalidOperationException("Only the thread that owns the document can change its owner.");
            ownerThread = newOwner;
        }

        private void VerifyAccess()
        {
            Thread owner = ownerThread;
            if (owner != null && owner != Thread.CurrentThread)
                throw new InvalidOperationException("The document is owned by another thread.");
        }

        public ITextSourceVersion Version { get { return version; } }

        public string Text {
            get {
                if (cachedText == null)
                    cachedText = builder.ToString();
                return cachedText;
            }
            set {
                if (value == null) throw new ArgumentNullException("value");
                Replace(0, builder.Length, value);
            }
        }

        public int TextLength { get { return builder.Length; } }

        public int LineCount { get { return lines.Count; } }

        public char GetCharAt(int offset)
        {
            if (offset < 0 || offset >= builder.Length) throw new ArgumentOutOfRangeException("offset", offset, "0 <= offset < " + builder.Length);
            return builder[offset];
        }

        public string GetText(int offset, int length)
        {
            CheckRange(offset, length);
            if (cachedText != null)
                return cachedText.Substring(offset, length);
            return builder.ToString(offset, length);
        }

        public string GetText(ISegment segment)
        {
            if (segment == null) throw new ArgumentNullException("segment");
            return GetText(segment.Offset, segment.Length);
        }

        public ITextSource CreateSnapshot()
        {
            return new RopeTextSource(Text, version, LifetimeSentinel);
        }

        public TextReader CreateReader()
        {
            return new StringReader(Text);
        }

        public TextReader CreateReader(int offset, int length)
        {
            return new StringReader(GetText(offset, length));
        }

        public void WriteTextTo(TextWriter writer)
        {
            writer.Write(Text);
        }

        public void WriteTextTo(TextWriter writer, int offset, int length)
        {
            writer.Write(GetText(offset, length));
        }

        // ---- lines ----

        public DocumentLine GetLineByNumber(int number)
        {
            if (number < 1 || number > lines.Count) throw new ArgumentOutOfRangeException("number", number, "1 <= number <= " + lines.Count);
            return lines[number - 1];
        }

        public DocumentLine GetLineByOffset(int offset)
        {
            if (offset < 0 || offset > builder.Length) throw new ArgumentOutOfRangeException("offset", offset, "0 <= offset <= " + builder.Length);
            return lines[IndexOfLineAt(offset)];
        }

        internal DocumentLine LineAtIndex(int index)
        {
            return index >= 0 && index < lines.Count ? lines[index] : null;
        }

        /// <summary>Offset of a 1-based line and column; a column past the line's end gives its end.</summary>
        public int GetOffset(int line, int column)
        {
            DocumentLine documentLine = GetLineByNumber(line);
            if (column <= 0) return documentLine.Offset;
            if (column > documentLine.Length) return documentLine.EndOffset;
            return documentLine.Offset + column - 1;
        }

        public int GetOffset(TextLocation location)
        {
            return GetOffset(location.Line, location.Column);
        }

        public TextLocation GetLocation(int offset)
        {
            DocumentLine line = GetLineByOffset(offset);
            return new TextLocation(line.LineNumber, offset - line.Offset + 1);
        }

        private int IndexOfLineAt(int offset)
        {
            int lo = 0, hi = lines.Count - 1;
            while (lo < hi) {
                int mid = (lo + hi + 1) >> 1;
                if (lines[mid].offset <= offset) lo = mid;
                else hi = mid - 1;
            }
            return lo;
        }

        private void RebuildLines()
        {
            foreach (DocumentLine old in lines)
                old.isDeleted = true;
            lines.Clear();
            foreach (DocumentLine line in ScanLines(0, builder.Length, true))
                lines.Add(line);
            for (int i = 0; i < lines.Count; i++)
                lines[i].index = i;
            cachedText = null;
        }

        /// <summary>Splits [start, end) into lines. A region that stops at the document's end ends with
        /// a line without a line break (possibly empty).</summary>
        private List<DocumentLine> ScanLines(int start, int end, bool atDocumentEnd)
        {
            var result = new List<DocumentLine>();
            int lineStart = start;
            for (int i = start; i < end; i++) {
                char c = builder[i];
                if (c != '\r' && c != '\n')
                    continue;
                int delimiter = c == '\r' && i + 1 < builder.Length && builder[i + 1] == '\n' ? 2 : 1;
                result.Add(new DocumentLine(this) { offset = lineStart, length = i - lineStart, delimiterLength = delimiter });
                i += delimiter - 1;
                lineStart = i + 1;
            }
            if (atDocumentEnd)
                result.Add(new DocumentLine(this) { offset = lineStart, length = end - lineStart, delimiterLength = 0 });
            return result;
        }

        // ---- changes ----

        public void Insert(int offset, string text)
        {
            Replace(offset, 0, text);
        }

        public void Remove(int offset, int length)
        {
            Replace(offset, length, string.Empty);
        }

        public void Remove(ISegment segment)
        {
            Replace(segment.Offset, segment.Length, string.Empty);
        }

        public void Replace(ISegment segment, string text)
        {
            if (segment == null) throw new ArgumentNullException("segment");
            Replace(segment.Offset, segment.Length, text);
        }

        public void Replace(int offset, int length, string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            // Unlike AvalonEdit's TextDocument, which throws InvalidOperationException when a
            // Changing handler tries to change the document, this stub has no such check, so a
            // handler can start a nested change before the outer one is applied.
            VerifyAccess();
            CheckRange(offset, length);
            if (length == 0 && text.Length == 0)
                return;
            var args = new DocumentChangeEventArgs(offset,
                new RopeTextSource(GetText(offset, length), version, LifetimeSentinel),
                new RopeTextSource(text, null, null));
            Changing?.Invoke(this, args);
            ApplyChange(offset, length, text);
            version = new DocumentVersion(this, version.Id + 1);
            undoStack.Push(this, offset, args.RemovedText.Text, text);
            MoveAnchorSegments(args);
            Changed?.Invoke(this, args);
            // Only TextChanged follows a change here; AvalonEdit also raises UpdateStarted and
            // UpdateFinished around it and reports TextLength and LineCount changes, none of which
            // this stub does.
            TextChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ApplyChange(int offset, int removalLength, string insertion)
        {
            int startIndex = IndexOfLineAt(offset);
            // a line ending in a lone '\r' may join a '\n' that the change brings next to it
            if (startIndex > 0 && lines[startIndex - 1].delimiterLength == 1 && builder[lines[startIndex - 1].EndOffset] == '\r')
                startIndex--;
            int endIndex = IndexOfLineAt(offset + removalLength);
            DocumentLine endLine = lines[endIndex];
            bool regionAtEnd = endIndex == lines.Count - 1;
            int regionStart = lines[startIndex].offset;
            int regionEnd = endLine.offset + endLine.TotalLength;

            builder.Remove(offset, removalLength);
            builder.Insert(offset, insertion);
            cachedText = null;

            int delta = insertion.Length - removalLength;
            List<DocumentLine> fresh = ScanLines(regionStart, regionEnd + delta, regionAtEnd);
            // the first line of the region keeps its identity
            DocumentLine first = lines[startIndex];
            first.offset = fresh[0].offset;
            first.length = fresh[0].length;
            first.delimiterLength = fresh[0].delimiterLength;
            fresh[0] = first;
            for (int i = startIndex + 1; i <= endIndex; i++)
                lines[i].isDeleted = true;
            lines.RemoveRange(startIndex, endIndex - startIndex + 1);
            lines.InsertRange(startIndex, fresh);
            for (int i = startIndex; i < lines.Count; i++) {
                if (i >= startIndex + fresh.Count)
                    lines[i].offset += delta;
                lines[i].index = i;
            }
        }

        internal void AddAnchorSegment(AnchorSegment segment)
        {
            anchorSegments.Add(new WeakReference<AnchorSegment>(segment));
        }

        private void MoveAnchorSegments(DocumentChangeEventArgs args)
        {
            for (int i = anchorSegments.Count - 1; i >= 0; i--) {
                if (anchorSegments[i].TryGetTarget(out AnchorSegment segment))
                    segment.OnDocumentChanged(args);
                else
                    anchorSegments.RemoveAt(i);
            }
        }

        private void CheckRange(int offset, int length)
        {
            if (offset < 0 || offset > builder.Length) throw new ArgumentOutOfRangeException("offset", offset, "0 <= offset <= " + builder.Length);
            if (length < 0 || offset + length > builder.Length) throw new ArgumentOutOfRangeException("length", length, "0 <= length, offset + length <= " + builder.Length);
        }

        private sealed class DocumentVersion : ITextSourceVersion
        {
            private readonly TextDocument document;

            internal DocumentVersion(TextDocument document, long id)
            {
                this.document = document;
                Id = id;
            }

            internal long Id { get; }

            public bool BelongsToSameDocumentAs(ITextSourceVersion other)
            {
                return other is DocumentVersion v && v.document == document;
            }

            public int CompareAge(ITextSourceVersion other)
            {
                if (!BelongsToSameDocumentAs(other)) throw new ArgumentException("Versions belong to different documents.");
                return Id.CompareTo(((DocumentVersion)other).Id);
            }
        }
    }
}
