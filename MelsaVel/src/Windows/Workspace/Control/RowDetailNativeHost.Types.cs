using System.Drawing;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed partial class RowDetailNativeHost
    {
        /// <summary>
        /// The part of a cell's own scrollbar under the pointer.
        /// </summary>
        internal enum CellScrollbarPart
        {
            None,
            Track,
            Thumb,
            UpButton,
            DownButton
        }

        /// <summary>
        /// Where a wheel turn lands: outside the host, on the open editor, or on the row list.
        /// </summary>
        private enum PointerWheelTarget
        {
            Outside,
            Editor,
            RowDetail
        }

        /// <summary>
        /// What a pointer drag in the editor extends by: characters, or whole words after a
        /// double click.
        /// </summary>
        private enum EditorPointerSelectionUnit
        {
            Character,
            Word
        }

        /// <summary>
        /// One drawn line of a value: its row, the offset of its first character in the value,
        /// its text and bounds, and (when the drawn text is a projection of the value, such as pretty
        /// JSON) the value offset of each drawn character.
        /// </summary>
        private readonly struct NativeDocumentVisualLine
        {
            internal NativeDocumentVisualLine(int rowIndex, int sourceOffset, string text, Rectangle bounds, int[] characterSourceOffsets)
            {
                RowIndex = rowIndex;
                SourceOffset = sourceOffset;
                Text = text;
                Bounds = bounds;
                CharacterSourceOffsets = characterSourceOffsets;
            }

            internal int RowIndex { get; }
            internal int SourceOffset { get; }
            internal string Text { get; }
            internal Rectangle Bounds { get; }
            internal int[] CharacterSourceOffsets { get; }
        }
    }
}
