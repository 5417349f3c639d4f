namespace MelsaVel.Source.Windows.Workspace.Control {
    internal sealed partial class RowDetailNativeHost {
        /// <summary>One undo/redo step of the cell editor: its text and selection.</summary>
        private readonly struct EditorHistoryEntry {
            internal EditorHistoryEntry(string text, int selectionStart, int selectionEnd) {
                Text = text;
                SelectionStart = selectionStart;
                SelectionEnd = selectionEnd;
            }

            internal string Text { get; }
            internal int SelectionStart { get; }
            internal int SelectionEnd { get; }
        }

        /// <summary>
        /// One undo/redo step of the cell editor in large-value mode: a snapshot of the text
        /// buffer, the selection, the character at the top of the viewport, the start of the
        /// shown window, and whether everything was selected.
        /// </summary>
        internal readonly struct LargeEditorHistoryEntry {
            internal LargeEditorHistoryEntry(RowDetailV3LargeTextBuffer.Snapshot snapshot, int selectionStart, int selectionEnd, int viewportCharacter, int windowStart, bool selectAll) {
                Snapshot = snapshot;
                SelectionStart = selectionStart;
                SelectionEnd = selectionEnd;
                ViewportCharacter = viewportCharacter;
                WindowStart = windowStart;
                SelectAll = selectAll;
            }

            internal RowDetailV3LargeTextBuffer.Snapshot Snapshot { get; }
            internal int SelectionStart { get; }
            internal int SelectionEnd { get; }
            internal int ViewportCharacter { get; }
            internal int WindowStart { get; }
            internal bool SelectAll { get; }
        }
    }
}
