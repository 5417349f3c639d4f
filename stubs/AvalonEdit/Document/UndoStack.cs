// Stands in for AvalonEdit's UndoStack (with the modified copy's memory cap): the undo/redo history of a TextDocument.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>
    /// The changes of a document, in groups that undo and redo as one. It remembers where the text
    /// matched the file on disk (<see cref="IsOriginalFile"/>) and keeps at most <see cref="SizeLimit"/>
    /// groups and about <see cref="MemorySizeLimit"/> bytes of changed text.
    /// </summary>
    public sealed class UndoStack : INotifyPropertyChanged
    {
        private sealed class Change
        {
            internal int Offset;
            internal string Removed;
            internal string Inserted;
        }

        private sealed class Group
        {
            internal readonly List<Change> Changes = new List<Change>();
            internal long Bytes;
        }

        private readonly LinkedList<Group> undo = new LinkedList<Group>();
        private readonly Stack<Group> redo = new Stack<Group>();
        // the document that records into the stack (the last one, when the stack is handed on)
        private TextDocument document;
        private Group openGroup;
        private int groupDepth;
        private bool replaying;
        private int sizeLimit = int.MaxValue;
        private long memorySizeLimit = long.MaxValue;
        private long bytes;
        // how many groups the undo list holds at the original file; -1 when it cannot be reached
        private int originalPosition;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Whether changes are recorded now (not while undoing or redoing, not with a size limit of 0).</summary>
        public bool AcceptChanges { get { return !replaying && sizeLimit > 0; } }

        /// <summary>Whether any change is held for undo or redo.</summary>
        public bool HasRecordedChanges { get { return undo.Count > 0 || redo.Count > 0; } }

        public bool CanUndo { get { return undo.Count > 0; } }
        public bool CanRedo { get { return redo.Count > 0; } }

        /// <summary>True while the text is what it was at the last <see cref="MarkAsOriginalFile"/>.</summary>
        public bool IsOriginalFile { get { return originalPosition == undo.Count && openGroup == null; } }

        /// <summary>How many groups are kept; 0 keeps no history.</summary>
        public int SizeLimit {
            get { return sizeLimit; }
            set {
                if (value < 0) throw new ArgumentOutOfRangeException("value");
                if (sizeLimit == value) return;
                sizeLimit = value;
                Trim();
                OnPropertyChanged("SizeLimit");
            }
        }

        /// <summary>How many bytes of removed and inserted text the history keeps at most.</summary>
        public long MemorySizeLimit {
            get { return memorySizeLimit; }
            set {
                if (value < 0) throw new ArgumentOutOfRangeException("value");
                if (memorySizeLimit == value) return;
                memorySizeLimit = value;
                Trim();
                OnPropertyChanged("MemorySizeLimit");
            }
        }

        public void StartUndoGroup()
        {
            if (groupDepth++ == 0)
                openGroup = null;
        }

        public void EndUndoGroup()
        {
            if (groupDepth == 0) throw new InvalidOperationException("There are no open undo groups.");
            if (--groupDepth == 0 && openGroup != null) {
                openGroup = null;
                Trim();
                NotifyState();
            }
        }

        public void MarkAsOriginalFile()
        {
            bool was = IsOriginalFile;
            originalPosition = undo.Count;
            if (!was) OnPropertyChanged("IsOriginalFile");
        }

        public void DiscardOriginalFileMarker()
        {
            bool was = IsOriginalFile;
            originalPosition = -1;
            if (was) OnPropertyChanged("IsOriginalFile");
        }

        public void ClearAll()
        {
            bool wasOriginal = IsOriginalFile;
            undo.Clear();
            redo.Clear();
            bytes = 0;
            openGroup = null;
            groupDepth = 0;
            originalPosition = wasOriginal ? 0 : -1;
            NotifyState();
        }

        public void Undo()
        {
            if (undo.Count == 0) return;
            Group group = undo.Last.Value;
            undo.RemoveLast();
            bytes -= group.Bytes;
            Replay(group, true);
            redo.Push(group);
            NotifyState();
        }

        public void Redo()
        {
            if (redo.Count == 0) return;
            Group group = redo.Pop();
            Replay(group, false);
            undo.AddLast(group);
            bytes += group.Bytes;
            NotifyState();
        }

        private void Replay(Group group, bool backwards)
        {
            replaying = true;
            try {
                if (backwards) {
                    for (int i = group.Changes.Count - 1; i >= 0; i--) {
                        Change c = group.Changes[i];
                        document.Replace(c.Offset, c.Inserted.Length, c.Removed);
                    }
                } else {
                    foreach (Change c in group.Changes)
                        document.Replace(c.Offset, c.Removed.Length, c.Inserted);
                }
            } finally {
                replaying = false;
            }
        }

        /// <summary>The document that undo and redo act on from now on.</summary>
        internal void AttachDocument(TextDocument owner)
        {
            document = owner;
        }

        /// <summary>Records a change the document made (changes made by undo/redo themselves are not recorded).</summary>
        internal void Push(TextDocument document, int offset, string removed, string inserted)
        {
            if (replaying) return;
            this.document = document;
            bool wasOriginal = IsOriginalFile;
            if (redo.Count > 0) {
                if (originalPosition > undo.Count) originalPosition = -1;
                redo.Clear();
            }
            if (sizeLimit == 0) {
                if (originalPosition >= 0) originalPosition = -1;
                if (wasOriginal) OnPropertyChanged("IsOriginalFile");
                return;
            }
            Group group = openGroup;
            if (group == null) {
                group = new Group();
                undo.AddLast(group);
                if (groupDepth > 0) openGroup = group;
            }
            var change = new Change { Offset = offset, Removed = removed, Inserted = inserted };
            long size = 2L * (removed.Length + inserted.Length);
            group.Changes.Add(change);
            group.Bytes += size;
            bytes += size;
            if (openGroup == null)
                Trim();
            NotifyState();
        }

        private void Trim()
        {
            while (undo.Count > 0 && undo.First.Value != openGroup && (undo.Count > sizeLimit || bytes > memorySizeLimit)) {
                bytes -= undo.First.Value.Bytes;
                undo.RemoveFirst();
                originalPosition = originalPosition > 0 ? originalPosition - 1 : -1;
            }
        }

        private void NotifyState()
        {
            OnPropertyChanged("CanUndo");
            OnPropertyChanged("CanRedo");
            OnPropertyChanged("IsOriginalFile");
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
