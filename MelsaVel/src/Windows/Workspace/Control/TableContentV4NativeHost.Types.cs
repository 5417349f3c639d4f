using System.Drawing;
using System.Windows;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed partial class TableContentV4NativeHost
    {
        /// <summary>
        /// What the pointer drag under way moves: a scrollbar thumb, the row selection, the
        /// rectangular cell selection (from a cell or from its anchor handle) or a structure row.
        /// </summary>
        private enum DragMode
        {
            None,
            VerticalThumb,
            HorizontalThumb,
            RowSelection,
            RectangularSelection,
            RectangularAnchorSelection,
            StructureRowReorder
        }

        /// <summary>
        /// The scroll step a held scrollbar button or track repeats.
        /// </summary>
        private enum ScrollBarRepeatAction
        {
            None,
            VerticalLineDecrease,
            VerticalLineIncrease,
            VerticalPageDecrease,
            VerticalPageIncrease,
            HorizontalLineDecrease,
            HorizontalLineIncrease,
            HorizontalPageDecrease,
            HorizontalPageIncrease
        }

        private enum ArrowDirection
        {
            Up,
            Down,
            Left,
            Right
        }

        /// <summary>
        /// How the cells of one visible column are painted in this frame.
        /// </summary>
        private struct RenderColumnState
        {
            public bool AlignRight;
            public bool AlignCenter;
            public bool IsBytea;
            public bool IsBool;
            public Color ValueColor;
            public TableContentV4CellAction Action;
            public bool HasLeadingIcon;
        }

        /// <summary>
        /// A cell text shortened (with an ellipsis) to a width, cached by hash and width.
        /// </summary>
        private struct TextLayoutCacheEntry
        {
            public int Hash;
            public int AvailableWidth;
            public string Value;
            public string DisplayValue;
        }

        /// <summary>
        /// A cell text queued in a frame and drawn in one GDI pass: its text, bounds, COLORREF
        /// colour and alignment.
        /// </summary>
        private struct BodyTextCommand
        {
            public string Value;
            public Rectangle Bounds;
            public int Color;
            public TextAlignment Alignment;
        }
    }
}
