/*
 * Draws one cell of a table content grid entirely in OnRender rather than from child elements. It
 * paints the change-state or selection background, an optional leading kind icon, the value text,
 * an optional trailing action glyph and a current-cell border. Dependency property callbacks copy
 * Column, alignment, action and leading-icon values into plain Render* fields, which measuring,
 * rendering and mouse handling then read. Cell values and metadata come from a
 * TableContentRowItem, or from any other DataContext through
 * VirtualTableContent.ReadCellMetaFromItem. Brushes, typeface, FormattedText and the icon
 * transform are cached per instance and rebuilt only when their inputs change. A press and release
 * that both land inside the action strip are forwarded to the owning VirtualTableContent, and row
 * PropertyChanged notifications for this cell's column keys trigger a redraw.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Derives from FrameworkElement rather than Control, so there is no template. Every visual
    /// comes from OnRender, and every hit test comes from HitTestCore.
    /// </summary>
    internal class TableContentCellView : FrameworkElement
    {
        /// <summary>
        /// Only AffectsRender is set, and ColumnChanged mirrors the new value into RenderColumn.
        /// Measure and render read that field, so a cell without a Column measures to zero width
        /// and draws nothing.
        /// </summary>
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.Register(
            "Column",
            typeof(MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface),
            typeof(TableContentCellView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, ColumnChanged));

        public static readonly DependencyProperty ForegroundProperty = System.Windows.Controls.Control.ForegroundProperty.AddOwner(
            typeof(TableContentCellView),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IconBrushProperty = DependencyProperty.Register(
            "IconBrush",
            typeof(Brush),
            typeof(TableContentCellView),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The font properties below inherit from ancestors and affect measure as well as render.
        /// Both the unconstrained content width and the minimum height in MeasureOverride are
        /// computed from them.
        /// </summary>
        public static readonly DependencyProperty FontFamilyProperty = System.Windows.Controls.Control.FontFamilyProperty.AddOwner(
            typeof(TableContentCellView),
            new FrameworkPropertyMetadata(
                SystemFonts.MessageFontFamily,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FontStyleProperty = System.Windows.Controls.Control.FontStyleProperty.AddOwner(
            typeof(TableContentCellView),
            new FrameworkPropertyMetadata(
                FontStyles.Normal,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FontWeightProperty = System.Windows.Controls.Control.FontWeightProperty.AddOwner(
            typeof(TableContentCellView),
            new FrameworkPropertyMetadata(
                FontWeights.Normal,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FontStretchProperty = System.Windows.Controls.Control.FontStretchProperty.AddOwner(
            typeof(TableContentCellView),
            new FrameworkPropertyMetadata(
                FontStretches.Normal,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// FontSize also sets the minimum height, Max(22, Ceiling(FontSize + 6)). For size 12 that
        /// is Max(22, 18) = 22, and for size 20 it is 26.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty = System.Windows.Controls.Control.FontSizeProperty.AddOwner(
            typeof(TableContentCellView),
            new FrameworkPropertyMetadata(
                SystemFonts.MessageFontSize,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The callback copies the value into RenderTextAlignment and drops CachedFormattedText.
        /// The next render therefore builds new text with the new alignment.
        /// </summary>
        public static readonly DependencyProperty CellTextAlignmentProperty = DependencyProperty.Register(
            "CellTextAlignment",
            typeof(TextAlignment),
            typeof(TableContentCellView),
            new FrameworkPropertyMetadata(TextAlignment.Left, FrameworkPropertyMetadataOptions.AffectsRender, CellTextAlignmentChanged));

        /// <summary>
        /// Any value other than None reserves a 16-wide strip on the right. That strip becomes
        /// ActionRect, which is both where the glyph is drawn and the click target.
        /// </summary>
        public static readonly DependencyProperty CellActionProperty = DependencyProperty.Register(
            "CellAction",
            typeof(TableContentCellAction),
            typeof(TableContentCellView),
            new FrameworkPropertyMetadata(TableContentCellAction.None, FrameworkPropertyMetadataOptions.AffectsRender, CellActionChanged));

        /// <summary>
        /// When true, a 16-wide strip on the left is reserved for the kind icon, and the text
        /// starts after it.
        /// </summary>
        public static readonly DependencyProperty HasLeadingIconProperty = DependencyProperty.Register(
            "HasLeadingIcon",
            typeof(bool),
            typeof(TableContentCellView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, HasLeadingIconChanged));

        /// <summary>
        /// These layout widths are in device-independent units and are shared by BuildTextRect, the
        /// unconstrained measure and the ActionRect calculation in OnRender.
        /// </summary>
        private const double LeadingIconWidth = 16;
        private const double TrailingIconWidth = 16;
        private const double TextLeftMargin = 3;
        private const double TextRightMargin = 3;
        /// <summary>
        /// Each icon loads once per process on first use and is shared by every cell. LoadImage
        /// yields null on failure, which DrawOverviewIcon treats as no icon.
        /// </summary>
        private static readonly Lazy<ImageSource> TableIcon = new Lazy<ImageSource>(() => LoadImage("pack://application:,,,/Images/suggestion_table_light@2x.png"));
        private static readonly Lazy<ImageSource> ViewIcon = new Lazy<ImageSource>(() => LoadImage("pack://application:,,,/Images/suggestion_view_light@2x.png"));
        private static readonly Lazy<ImageSource> MaterializedViewIcon = new Lazy<ImageSource>(() => LoadImage("pack://application:,,,/Images/suggestion_materializedview_light@2x.png"));
        /// <summary>
        /// The path is parsed and frozen once. DrawGeometryIcon scales its bounds uniformly into
        /// the icon box, so the raw coordinate range of the path does not affect the drawn size.
        /// </summary>
        private static readonly Lazy<Geometry> ForeignKeyIconGeometry = new Lazy<Geometry>(() => FreezeGeometry("M323.300061,61 L126.790054,61 C111.492671,61.0069184 99.0982763,73.4021068 99.1052005,88.6857295 C99.106066,90.2588019 99.2410888,91.8284152 99.5085376,93.378138 C102.259193,107.003938 114.40518,116.688841 128.313387,116.347245 L236.331573,116.347245 C242.018973,116.336002 247.670886,115.448717 253.08824,113.71825 L262.228241,110.81252 L69.8727789,303.005827 C59.7867539,312.62587 58.0920455,328.101478 65.8567182,339.673376 C74.8937204,352.004569 92.2242343,354.681992 104.566697,345.652608 C105.563788,344.922716 106.511544,344.1271 107.402174,343.270947 L301.142485,150.247432 L298.926727,156.335629 C296.735204,162.368478 295.61088,168.736006 295.603091,175.153692 L295.603091,283.495923 C295.261206,297.392405 304.95428,309.527289 318.591576,312.27649 C333.665653,314.876081 347.994507,304.774344 350.596292,289.71384 C350.887975,288.026614 351.022133,286.315173 350.997032,284.602868 L350.997032,88.6736223 C350.997032,73.3899996 338.596579,61 323.300061,61 Z"));
        private static readonly Lazy<Geometry> DropdownIconGeometry = new Lazy<Geometry>(() => FreezeGeometry("M-0,6 L-0,8 8,8 8,-0 6,-0 6,6 z"));

        /// <summary>
        /// The Render* fields are written only by the property-changed callbacks. They keep the
        /// last value of each dependency property, so hot paths avoid GetValue.
        /// </summary>
        private MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface RenderColumn;
        private TextAlignment RenderTextAlignment = TextAlignment.Left;
        private TableContentCellAction RenderAction = TableContentCellAction.None;
        private bool RenderHasLeadingIcon;
        /// <summary>
        /// Recomputed on every render from RenderAction and RenderSize. It is empty when there is
        /// no action or after a DataContext change. The mouse handlers test against the rectangle
        /// from the last render.
        /// </summary>
        private Rect ActionRect = Rect.Empty;
        /// <summary>
        /// Set by AttachContainerContext and kept across visual parent changes. The Cached* lookups
        /// are reset to these values whenever the tree changes.
        /// </summary>
        private VirtualTableContent DirectOwner;
        private DataGridCell DirectCell;
        /// <summary>
        /// The DataContext whose PropertyChanged is currently handled. It is kept so the handler
        /// can be detached when the context changes or the element unloads.
        /// </summary>
        private System.ComponentModel.INotifyPropertyChanged RowNotificationSource;

        /// <summary>
        /// int.MinValue is the "not built" marker, so the first EnsureColumnKeys call always builds
        /// the keys. For column index 3 the keys are "3", "3_color", "3_background" and "3_kind".
        /// </summary>
        private int CachedColumnKeyIndex = int.MinValue;
        private string CachedValueKey = "";
        private string CachedColorKey = "";
        private string CachedBackgroundKey = "";
        private string CachedKindKey = "";
        /// <summary>
        /// The action icon transform is cached against the exact geometry reference, target
        /// rectangle and rotation. A null transform marks the cache as empty.
        /// </summary>
        private Rect CachedActionIconTarget = Rect.Empty;
        private Geometry CachedActionIconGeometry;
        private double CachedActionIconRotate = double.NaN;
        private MatrixTransform CachedActionIconTransform;
        /// <summary>
        /// Memoized results of FindOwner, FindCell and FindRow. OnVisualParentChanged resets them,
        /// and AttachContainerContext and CellDataContextChanged also clear CachedRow.
        /// </summary>
        private VirtualTableContent CachedOwner;
        private DataGridCell CachedCell;
        private DataGridRow CachedRow;
        /// <summary>
        /// The brush cache is valid only for this owner reference and theme name. A change in
        /// either one makes EnsureBrushCache reload every brush.
        /// </summary>
        private VirtualTableContent CachedBrushOwner;
        private string CachedBrushThemeName = "";
        /// <summary>
        /// Filled lazily by GetPixelsPerDip or directly by OnDpiChanged. Clearing
        /// HasCachedPixelsPerDip forces the next read to query the visual tree again.
        /// </summary>
        private double CachedPixelsPerDip = 1;
        private bool HasCachedPixelsPerDip;
        /// <summary>
        /// Each of these fields records one input of the last FormattedText. GetFormattedText
        /// reuses the object only when every input still matches.
        /// </summary>
        private FormattedText CachedFormattedText;
        private string CachedFormattedTextValue;
        private Brush CachedFormattedTextBrush;
        private FontFamily CachedFormattedTextFontFamily;
        private FontStyle CachedFormattedTextFontStyle;
        private FontWeight CachedFormattedTextFontWeight;
        private FontStretch CachedFormattedTextFontStretch;
        private double CachedFormattedTextFontSize;
        private double CachedFormattedTextMaxWidth;
        private double CachedFormattedTextMaxHeight;
        private double CachedFormattedTextPixelsPerDip;
        private TextAlignment CachedFormattedTextAlignment;
        private bool CachedFormattedTextFastClip;
        /// <summary>
        /// The last Typeface and the four font values it was built from.
        /// </summary>
        private Typeface CachedTypeface;
        private FontFamily CachedTypefaceFontFamily;
        private FontStyle CachedTypefaceFontStyle;
        private FontWeight CachedTypefaceFontWeight;
        private FontStretch CachedTypefaceFontStretch;
        private Brush CachedSelectedBackgroundBrush;
        private Brush CachedSelectedForegroundBrush;
        private Brush CachedSecondaryTextBrush;
        private Brush CachedGridRowBoolBrush;
        private Brush CachedGridRowDateTimeBrush;
        private Brush CachedGridRowNumberBrush;
        private Brush CachedGridRowStringBrush;
        private Brush CachedGridRowOtherBrush;
        private Brush CachedGridAddedBrush;
        private Brush CachedGridDeletedBrush;
        private Brush CachedGridModifiedBrush;
        private Pen CachedGridSelectionPen;
        /// <summary>
        /// True between a press inside ActionRect and the following release or loss of mouse
        /// capture.
        /// </summary>
        private bool PendingActionClick;

        public TableContentCellView()
        {
            // The element never takes keyboard focus itself. The current-cell border logic reads
            // focus from the hosting DataGridCell instead.
            Focusable = false;
            DataContextChanged += CellDataContextChanged;
            // Detaching on unload stops the row item from keeping a handler that points at this
            // element.
            Unloaded += (_, _) =>
            {
                UpdateRowNotificationSource(null);
            };
            // Unloaded detached the row subscription, so Loaded attaches it again to the current
            // DataContext and repaints with any changes made while unloaded.
            Loaded += (_, _) =>
            {
                UpdateRowNotificationSource(DataContext as System.ComponentModel.INotifyPropertyChanged);
                InvalidateVisual();
            };

            IsHitTestVisible = true;
            // Display mode lays glyphs out on the pixel grid, which suits the small grid text
            // drawn in OnRender.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        }

        public MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface Column
        {
            get => (MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface)GetValue(ColumnProperty);
            set => SetValue(ColumnProperty, value);
        }

        public Brush Foreground
        {
            get => (Brush)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        public Brush IconBrush
        {
            get => (Brush)GetValue(IconBrushProperty);
            set => SetValue(IconBrushProperty, value);
        }

        public FontFamily FontFamily
        {
            get => (FontFamily)GetValue(FontFamilyProperty);
            set => SetValue(FontFamilyProperty, value);
        }

        public FontStyle FontStyle
        {
            get => (FontStyle)GetValue(FontStyleProperty);
            set => SetValue(FontStyleProperty, value);
        }

        public FontWeight FontWeight
        {
            get => (FontWeight)GetValue(FontWeightProperty);
            set => SetValue(FontWeightProperty, value);
        }

        public FontStretch FontStretch
        {
            get => (FontStretch)GetValue(FontStretchProperty);
            set => SetValue(FontStretchProperty, value);
        }

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public TextAlignment CellTextAlignment
        {
            get => (TextAlignment)GetValue(CellTextAlignmentProperty);
            set => SetValue(CellTextAlignmentProperty, value);
        }

        public TableContentCellAction CellAction
        {
            get => (TableContentCellAction)GetValue(CellActionProperty);
            set => SetValue(CellActionProperty, value);
        }

        public bool HasLeadingIcon
        {
            get => (bool)GetValue(HasLeadingIconProperty);
            set => SetValue(HasLeadingIconProperty, value);
        }

        /// <summary>
        /// Seeding the cached lookups here lets FindOwner and FindCell skip the visual tree walk.
        /// Clearing CachedRow makes FindRow search again, starting from the new cell.
        /// </summary>
        internal void AttachContainerContext(VirtualTableContent owner, DataGridCell cell)
        {
            DirectOwner = owner;
            DirectCell = cell;
            CachedOwner = owner;
            CachedCell = cell;
            CachedRow = null;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // An infinite width means the grid is asking for the content size, which is computed.
            // Otherwise the cell takes the full width offered. The height never drops below the
            // FontSize-based minimum. For example, an offered height of 18 with FontSize 12
            // measures as 22.
            double width = double.IsInfinity(availableSize.Width) ? MeasureUnconstrainedWidth() : availableSize.Width;
            double minimumHeight = Math.Max(22, Math.Ceiling(FontSize + 6));
            double height = double.IsInfinity(availableSize.Height) ? minimumHeight : Math.Max(availableSize.Height, minimumHeight);
            return new Size(width, height);
        }

        /// <summary>
        /// During fast scrolling the cell skips text measurement and reports the current column
        /// width, rounded up. It falls back to 80 when that width is zero, negative, NaN or
        /// infinite. The width is read from DirectCell only, not from the searched cell.
        /// </summary>
        private double MeasureUnconstrainedWidth()
        {
            var owner = CachedOwner ?? DirectOwner;
            if (owner?.IsFastScrollingForCellRender == true)
            {
                double columnWidth = DirectCell?.Column?.ActualWidth ?? DirectCell?.ActualWidth ?? RenderSize.Width;
                if (columnWidth > 0 && !double.IsNaN(columnWidth) && !double.IsInfinity(columnWidth))
                {
                    return Math.Ceiling(columnWidth);
                }
                return 80;
            }

            return MeasureUnconstrainedContentWidth();
        }

        /// <summary>
        /// A null value is measured as the placeholder "EMPTY". Text is cut to 500 characters
        /// before measuring, and the result is clamped to 0..520 and rounded up. For example, text
        /// 100 wide with a leading icon and an action gives 3 + 100 + 3 + 16 + 16 = 138.
        /// </summary>
        private double MeasureUnconstrainedContentWidth()
        {
            var column = RenderColumn;
            if (column == null)
            {
                return 0;
            }

            var rowItem = DataContext as TableContentRowItem;
            string value = ReadCellValue(rowItem, column) ?? "EMPTY";
            if (value.Length > 500)
            {
                value = value.Substring(0, 500);
            }

            var action = RenderAction;
            bool hasLeadingIcon = RenderHasLeadingIcon;
            double width = TextLeftMargin +
                           ViewUtils.TextWidth(value, FontFamily, FontStyle, FontWeight, FontStretch, FontSize) +
                           TextRightMargin;

            if (hasLeadingIcon)
            {
                width += LeadingIconWidth;
            }

            if (action != TableContentCellAction.None)
            {
                width += TrailingIconWidth;
            }

            return Math.Ceiling(Math.Min(520, Math.Max(0, width)));
        }

        /// <summary>
        /// The drawing order matters: background first, then the kind icon, text and action glyph,
        /// and the current-cell border last so it stays on top. EnsureBrushCache must run before
        /// the Resolve* calls, because those only read the cached brushes.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            var column = RenderColumn;
            if (column == null || RenderSize.Width <= 0 || RenderSize.Height <= 0)
            {
                return;
            }

            var owner = FindOwner();
            bool fastScrolling = owner?.IsFastScrollingForCellRender == true;
            EnsureBrushCache(owner);
            var cell = FindCell();
            var rowItem = DataContext as TableContentRowItem;
            string text = ReadCellValue(rowItem, column) ?? "";
            bool isSelected = IsSelected(cell);
            Brush foreground = ResolveForegroundBrush(owner, column, rowItem, isSelected);
            Brush background = ResolveBackgroundBrush(column, rowItem, isSelected);
            Brush iconBrush = ResolveIconBrush(owner, isSelected);
            TableContentCellAction action = RenderAction;
            bool hasLeadingIcon = RenderHasLeadingIcon;
            TextAlignment textAlignment = RenderTextAlignment;
            Rect textRect = BuildTextRect(action, hasLeadingIcon);
            // The action strip is the rightmost 16 units at full height. For a width of 120 it
            // starts at x = 104. For widths under 16 it starts at 0 and extends past the right
            // edge.
            ActionRect = action == TableContentCellAction.None
                ? Rect.Empty
                : new Rect(Math.Max(0, RenderSize.Width - TrailingIconWidth), 0, TrailingIconWidth, RenderSize.Height);

            // A null background means the cell is neither changed nor selected. Nothing is
            // painted, so whatever lies behind the element shows through.
            if (background != null)
            {
                drawingContext.DrawRectangle(background, null, new Rect(RenderSize));
            }

            DrawOverviewIcon(drawingContext, rowItem, column, hasLeadingIcon);
            DrawText(drawingContext, text, foreground, textRect, textAlignment, fastScrolling);
            DrawActionIcon(drawingContext, owner, action, iconBrush);
            DrawCurrentCellBorder(drawingContext, owner, cell);
        }

        /// <summary>
        /// Any point inside the render bounds counts as a hit, even where nothing was drawn, so
        /// blank parts of the cell still receive mouse events. Points outside return null.
        /// </summary>
        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            Point point = hitTestParameters.HitPoint;
            if (point.X < 0 || point.Y < 0 || point.X >= RenderSize.Width || point.Y >= RenderSize.Height)
            {
                return null;
            }

            return new PointHitTestResult(this, point);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A press on the action strip captures the mouse so the matching release arrives here
            // even if the pointer leaves the cell. Marking the event handled stops normal handlers
            // further along the route.
            if (!ActionRect.IsEmpty && ActionRect.Contains(e.GetPosition(this)) && Column != null)
            {
                PendingActionClick = true;
                CaptureMouse();
                e.Handled = true;
                return;
            }

            base.OnMouseLeftButtonDown(e);
        }

        /// <summary>
        /// The action fires only if the release is also inside ActionRect, and only when owner,
        /// cell and a non-None action are all available. Releasing elsewhere cancels it. The flag
        /// is cleared before capture is released, so OnLostMouseCapture finds nothing left to
        /// cancel.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (PendingActionClick)
            {
                PendingActionClick = false;
                if (IsMouseCaptured)
                {
                    ReleaseMouseCapture();
                }

                if (!ActionRect.IsEmpty && ActionRect.Contains(e.GetPosition(this)))
                {
                    var column = Column;
                    if (column != null)
                    {
                        var owner = FindOwner();
                        var cell = FindCell();
                        var action = RenderAction;
                        if (owner != null && cell != null && action != TableContentCellAction.None)
                        {
                            owner.HandleRenderedCellAction(cell, column, action);
                        }
                    }
                }

                e.Handled = true;
                return;
            }

            base.OnMouseLeftButtonUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The hand cursor shows only over the action strip. Setting null restores the cursor
            // inherited from ancestors.
            Cursor = ActionRect.IsEmpty == false && ActionRect.Contains(e.GetPosition(this))
                ? Cursors.Hand
                : null;
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            Cursor = null;
            base.OnMouseLeave(e);
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            // Losing capture before the release, for example when another element takes capture,
            // cancels the pending action click.
            PendingActionClick = false;
            base.OnLostMouseCapture(e);
        }

        /// <summary>
        /// A new visual parent can mean a different owner, cell, row, resource scope or DPI. Every
        /// tree-derived cache is therefore dropped and rebuilt on demand.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            CachedOwner = DirectOwner;
            CachedCell = DirectCell;
            CachedRow = null;
            ResetBrushCache();
            HasCachedPixelsPerDip = false;
            base.OnVisualParentChanged(oldParent);
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            // The new DPI is stored directly. The cached text was shaped for the old
            // pixels-per-dip value, so it is discarded.
            CachedPixelsPerDip = newDpi.PixelsPerDip;
            HasCachedPixelsPerDip = true;
            CachedFormattedText = null;
            base.OnDpiChanged(oldDpi, newDpi);
        }

        /// <summary>
        /// Left inset: 19 with a leading icon, otherwise 3. Right inset: 16 with an action; with no
        /// action, 0 if there is a leading icon and 3 otherwise. For width 100 with a leading icon
        /// and no action, this gives a rect from x 19 that is 81 wide. Negative widths clamp to 0.
        /// </summary>
        private Rect BuildTextRect(TableContentCellAction action, bool hasLeadingIcon)
        {
            double left = hasLeadingIcon ? LeadingIconWidth + TextLeftMargin : TextLeftMargin;
            double right = action == TableContentCellAction.None
                ? hasLeadingIcon ? 0 : TextRightMargin
                : TrailingIconWidth;
            double width = Math.Max(0, RenderSize.Width - left - right);
            return new Rect(left, 0, width, RenderSize.Height);
        }

        /// <summary>
        /// Normal mode relies on FormattedText for trimming and alignment and draws at the rect's
        /// left edge. Fast-clip mode positions the text by hand and clips it to the rect. The text
        /// is centered vertically and raised by 1. For example, rect height 22 and text height 16
        /// give y = 3 - 1 = 2.
        /// </summary>
        private void DrawText(DrawingContext drawingContext, string text, Brush foreground, Rect textRect, TextAlignment textAlignment, bool fastClip)
        {
            if (textRect.Width <= 0 || textRect.Height <= 0)
            {
                return;
            }

            var formattedText = GetFormattedText(text, foreground, textRect, textAlignment, fastClip);
            double y = textRect.Top + Math.Max(0, (textRect.Height - formattedText.Height) / 2) - 1;
            if (!fastClip)
            {
                drawingContext.DrawText(formattedText, new Point(textRect.Left, y));
                return;
            }

            double x = textRect.Left;
            if (textAlignment == TextAlignment.Right)
            {
                // Right alignment places the text so it ends at the rect's right edge. For
                // example, a rect from 3 to 103 and text 40 wide give x = 63. Text wider than the
                // rect starts at the left edge, and the clip cuts its end.
                x = Math.Max(textRect.Left, textRect.Right - formattedText.WidthIncludingTrailingWhitespace);
            }
            else if (textAlignment == TextAlignment.Center)
            {
                // Centering adds half of the spare width. When the text is wider than the rect
                // there is no spare width, so it starts at the left edge.
                x = textRect.Left + Math.Max(0, (textRect.Width - formattedText.WidthIncludingTrailingWhitespace) / 2);
            }

            drawingContext.PushClip(new RectangleGeometry(textRect));
            drawingContext.DrawText(formattedText, new Point(x, y));
            drawingContext.Pop();
        }

        /// <summary>
        /// The brush is compared by reference and the font family with Equals. The numeric inputs
        /// use exact Equals. Any difference, including a one-unit change in width while resizing,
        /// rebuilds the text.
        /// </summary>
        private FormattedText GetFormattedText(string text, Brush foreground, Rect textRect, TextAlignment textAlignment, bool fastClip)
        {
            double maxHeight = Math.Max(0, textRect.Height);
            double pixelsPerDip = GetPixelsPerDip();
            FontFamily fontFamily = FontFamily;
            FontStyle fontStyle = FontStyle;
            FontWeight fontWeight = FontWeight;
            FontStretch fontStretch = FontStretch;
            double fontSize = FontSize;

            if (CachedFormattedText != null
                && CachedFormattedTextValue == text
                && ReferenceEquals(CachedFormattedTextBrush, foreground)
                && Equals(CachedFormattedTextFontFamily, fontFamily)
                && CachedFormattedTextFontStyle == fontStyle
                && CachedFormattedTextFontWeight == fontWeight
                && CachedFormattedTextFontStretch == fontStretch
                && CachedFormattedTextFontSize.Equals(fontSize)
                && CachedFormattedTextMaxWidth.Equals(textRect.Width)
                && CachedFormattedTextMaxHeight.Equals(maxHeight)
                && CachedFormattedTextPixelsPerDip.Equals(pixelsPerDip)
                && CachedFormattedTextAlignment == textAlignment
                && CachedFormattedTextFastClip == fastClip)
            {
                return CachedFormattedText;
            }

            CachedFormattedTextValue = text;
            CachedFormattedTextBrush = foreground;
            CachedFormattedTextFontFamily = fontFamily;
            CachedFormattedTextFontStyle = fontStyle;
            CachedFormattedTextFontWeight = fontWeight;
            CachedFormattedTextFontStretch = fontStretch;
            CachedFormattedTextFontSize = fontSize;
            CachedFormattedTextMaxWidth = textRect.Width;
            CachedFormattedTextMaxHeight = maxHeight;
            CachedFormattedTextPixelsPerDip = pixelsPerDip;
            CachedFormattedTextAlignment = textAlignment;
            CachedFormattedTextFastClip = fastClip;
            // The text uses the current UI culture and always flows left to right, whatever the
            // element's FlowDirection is. A null text becomes an empty string.
            CachedFormattedText = new FormattedText(
                text ?? "",
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                GetTypeface(fontFamily, fontStyle, fontWeight, fontStretch),
                fontSize,
                foreground,
                pixelsPerDip);
            // In fast-clip mode no width limit, trimming or alignment is set, so no ellipsis is
            // computed. DrawText positions the text itself, and the clip removes any overflow.
            if (!fastClip)
            {
                CachedFormattedText.MaxTextWidth = textRect.Width;
                CachedFormattedText.MaxTextHeight = maxHeight;
                CachedFormattedText.Trimming = TextTrimming.CharacterEllipsis;
                CachedFormattedText.TextAlignment = textAlignment;
            }

            return CachedFormattedText;
        }

        /// <summary>
        /// The Typeface is rebuilt only when one of the four font values changes; otherwise the
        /// same instance is returned.
        /// </summary>
        private Typeface GetTypeface(FontFamily fontFamily, FontStyle fontStyle, FontWeight fontWeight, FontStretch fontStretch)
        {
            if (CachedTypeface != null
                && Equals(CachedTypefaceFontFamily, fontFamily)
                && CachedTypefaceFontStyle == fontStyle
                && CachedTypefaceFontWeight == fontWeight
                && CachedTypefaceFontStretch == fontStretch)
            {
                return CachedTypeface;
            }

            CachedTypefaceFontFamily = fontFamily;
            CachedTypefaceFontStyle = fontStyle;
            CachedTypefaceFontWeight = fontWeight;
            CachedTypefaceFontStretch = fontStretch;
            CachedTypeface = new Typeface(fontFamily, fontStyle, fontWeight, fontStretch);
            return CachedTypeface;
        }

        private void DrawOverviewIcon(DrawingContext drawingContext, TableContentRowItem rowItem, MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface column, bool hasLeadingIcon)
        {
            if (!hasLeadingIcon)
            {
                return;
            }

            // The "kind" metadata selects the icon. Any other value, a null value, or an image
            // that failed to load draws nothing, and the 16-unit strip stays empty.
            ImageSource icon = ReadCellMeta(rowItem, column, "kind") switch
            {
                "table" => TableIcon.Value,
                "view" => ViewIcon.Value,
                "materialized view" => MaterializedViewIcon.Value,
                _ => null
            };

            if (icon == null)
            {
                return;
            }

            // The icon is at most 14 square and leaves 2 units of room above and below. It is
            // centered vertically at x = 2. For height 22 it is 14 square at y = 4, and for height
            // 10 it is 6 square at y = 2.
            double iconSize = Math.Min(14, Math.Max(0, RenderSize.Height - 4));
            var rect = new Rect(2, Math.Max(0, (RenderSize.Height - iconSize) / 2), iconSize, iconSize);
            drawingContext.DrawImage(icon, rect);
        }

        /// <summary>
        /// The glyph is skipped without an owner, even though ActionRect is still set and clicks
        /// are still captured.
        /// </summary>
        private void DrawActionIcon(DrawingContext drawingContext, VirtualTableContent owner, TableContentCellAction action, Brush brush)
        {
            if (action == TableContentCellAction.None || ActionRect.IsEmpty || owner == null)
            {
                return;
            }

            // A 6 by 6 box centered in the action strip. In a 16 by 22 strip starting at x = 104
            // it sits at (109, 8).
            const double iconSize = 6;
            var rect = new Rect(
                ActionRect.Left + Math.Max(0, (ActionRect.Width - iconSize) / 2),
                ActionRect.Top + Math.Max(0, (ActionRect.Height - iconSize) / 2),
                iconSize,
                iconSize);

            // ForeignKey uses its own shape, and every other non-None action uses the dropdown
            // shape. Both are drawn rotated 45 degrees.
            Geometry geometryShape = action == TableContentCellAction.ForeignKey
                ? ForeignKeyIconGeometry.Value
                : DropdownIconGeometry.Value;
            DrawGeometryIcon(drawingContext, geometryShape, brush, rect, 45);
        }

        private void DrawGeometryIcon(DrawingContext drawingContext, Geometry geometry, Brush brush, Rect target, double rotate)
        {
            // A null transform means the geometry or target has no area, so nothing is drawn.
            var transform = GetActionIconTransform(geometry, target, rotate);
            if (transform == null)
            {
                return;
            }

            drawingContext.PushTransform(transform);
            drawingContext.DrawGeometry(brush, null, geometry);
            drawingContext.Pop();
        }

        /// <summary>
        /// The result is cached. It is recomputed only when the geometry reference, the target
        /// rectangle or the rotation differs from the previous call.
        /// </summary>
        private MatrixTransform GetActionIconTransform(Geometry geometry, Rect target, double rotate)
        {
            if (CachedActionIconTransform != null
                && ReferenceEquals(CachedActionIconGeometry, geometry)
                && CachedActionIconTarget.Equals(target)
                && CachedActionIconRotate.Equals(rotate))
            {
                return CachedActionIconTransform;
            }

            Rect bounds = geometry.Bounds;
            if (bounds.Width <= 0 || bounds.Height <= 0 || target.Width <= 0 || target.Height <= 0)
            {
                return null;
            }

            // A uniform scale fits the larger side of the bounds into the target, and translation
            // then centers the scaled shape and cancels the bounds' offset. For bounds 8 by 8 at
            // the origin and a 6 by 6 target at (109, 8), the scale is 0.75 and the translation is
            // (109, 8).
            double scale = Math.Min(target.Width / bounds.Width, target.Height / bounds.Height);
            double translateX = target.Left + (target.Width - bounds.Width * scale) / 2 - bounds.Left * scale;
            double translateY = target.Top + (target.Height - bounds.Height * scale) / 2 - bounds.Top * scale;

            var matrix = Matrix.Identity;
            // Matrix operations append, so points are scaled first, then translated, and finally
            // rotated about the target's center. That keeps the rotated glyph centered in its box.
            matrix.Scale(scale, scale);
            matrix.Translate(translateX, translateY);
            matrix.RotateAt(rotate, target.Left + target.Width / 2, target.Top + target.Height / 2);

            var transform = new MatrixTransform(matrix);
            // Freezing lets the cached transform be reused across renders without change tracking.
            if (transform.CanFreeze)
            {
                transform.Freeze();
            }

            CachedActionIconGeometry = geometry;
            CachedActionIconTarget = target;
            CachedActionIconRotate = rotate;
            CachedActionIconTransform = transform;
            return CachedActionIconTransform;
        }

        /// <summary>
        /// Selection takes priority over data type. With a row item, the color comes from its typed
        /// category at column.Index. Without one, the "color" metadata string is read through
        /// ReadCellMeta, which then uses the generic item reader. Each branch falls back to black
        /// or gray when the theme supplied no brush.
        /// </summary>
        private Brush ResolveForegroundBrush(VirtualTableContent owner, MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface column, TableContentRowItem rowItem, bool isSelected)
        {
            if (isSelected)
            {
                return CachedSelectedForegroundBrush ?? Brushes.White;
            }

            if (rowItem != null)
            {
                return rowItem.GetColor(column.Index) switch
                {
                    TableContentCellColor.Bool => CachedGridRowBoolBrush ?? Brushes.Black,
                    TableContentCellColor.DateTime => CachedGridRowDateTimeBrush ?? Brushes.Black,
                    TableContentCellColor.Number => CachedGridRowNumberBrush ?? Brushes.Black,
                    TableContentCellColor.String => CachedGridRowStringBrush ?? Brushes.Black,
                    TableContentCellColor.SecondaryText => CachedSecondaryTextBrush ?? Brushes.Gray,
                    _ => CachedGridRowOtherBrush ?? Brushes.Black
                };
            }

            return ReadCellMeta(rowItem, column, "color") switch
            {
                "GridRowBool" => CachedGridRowBoolBrush ?? Brushes.Black,
                "GridRowDateTime" => CachedGridRowDateTimeBrush ?? Brushes.Black,
                "GridRowNumber" => CachedGridRowNumberBrush ?? Brushes.Black,
                "GridRowString" => CachedGridRowStringBrush ?? Brushes.Black,
                "SecondaryTextBrush" => CachedSecondaryTextBrush ?? Brushes.Gray,
                _ => CachedGridRowOtherBrush ?? Brushes.Black
            };
        }

        /// <summary>
        /// A New, Deleted or Modified state wins over selection, so a selected modified row still
        /// shows the modified color. An unchanged, unselected cell returns null and is not painted.
        /// </summary>
        private Brush ResolveBackgroundBrush(MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface column, TableContentRowItem rowItem, bool isSelected)
        {
            Brush changedBrush = ReadCellMeta(rowItem, column, "background") switch
            {
                "New" => CachedGridAddedBrush,
                "Deleted" => CachedGridDeletedBrush,
                "Modified" => CachedGridModifiedBrush,
                _ => null
            };

            if (changedBrush != null)
            {
                return changedBrush;
            }

            return isSelected ? CachedSelectedBackgroundBrush : null;
        }

        private void DrawCurrentCellBorder(DrawingContext drawingContext, VirtualTableContent owner, DataGridCell cell)
        {
            if (!ShouldDrawCurrentCellBorder(owner, cell) || CachedGridSelectionPen == null)
            {
                return;
            }

            // The 1-unit pen is inset by 0.5 so its stroke falls on whole pixels just inside the
            // bounds. For a 100 by 22 cell the rectangle is (0.5, 0.5, 99, 21).
            var rect = new Rect(0.5, 0.5, Math.Max(0, RenderSize.Width - 1), Math.Max(0, RenderSize.Height - 1));
            drawingContext.DrawRectangle(null, CachedGridSelectionPen, rect);
        }

        /// <summary>
        /// The border is drawn when the hosting cell has focus or contains the keyboard focus.
        /// Otherwise it is drawn when the owner's CurrentCell refers to the same item, compared
        /// with ==, and to the same column instance.
        /// </summary>
        private static bool ShouldDrawCurrentCellBorder(VirtualTableContent owner, DataGridCell cell)
        {
            if (cell == null)
            {
                return false;
            }

            if (cell.IsFocused || cell.IsKeyboardFocusWithin)
            {
                return true;
            }

            if (owner == null || !owner.CurrentCell.IsValid)
            {
                return false;
            }

            return owner.CurrentCell.Item == cell.DataContext &&
                   ReferenceEquals(owner.CurrentCell.Column, cell.Column);
        }

        /// <summary>
        /// Selected cells use the selected foreground brush so the glyph matches the text. Other
        /// cells use the secondary text brush, falling back to white or gray.
        /// </summary>
        private Brush ResolveIconBrush(VirtualTableContent owner, bool isSelected)
        {
            return isSelected ? (CachedSelectedForegroundBrush ?? Brushes.White) : CachedSecondaryTextBrush ?? Brushes.Gray;
        }

        /// <summary>
        /// Resource lookup starts at the owner, so resources set on the grid and its ancestors
        /// apply. A null owner, a missing key or a non-brush resource yields the fallback.
        /// </summary>
        private static Brush FindResourceBrush(FrameworkElement owner, string key, Brush fallback)
        {
            return owner?.TryFindResource(key) as Brush ?? fallback;
        }

        /// <summary>
        /// The cache is keyed by owner reference and current theme name, so switching theme reloads
        /// everything on the next render. Selection and secondary brushes come from resources,
        /// while data-type and change-state colors come from application settings.
        /// </summary>
        private void EnsureBrushCache(VirtualTableContent owner)
        {
            var themeName = TPTheme.GetThemeName(TPTheme.Current);
            if (ReferenceEquals(CachedBrushOwner, owner) && CachedBrushThemeName == themeName)
            {
                return;
            }

            CachedBrushOwner = owner;
            CachedBrushThemeName = themeName;
            CachedSelectedBackgroundBrush = FindResourceBrush(owner, "DataGridRowSelectedBrush", Brushes.Transparent);
            CachedSelectedForegroundBrush = FindResourceBrush(owner, "DataGridRowSelectedForegroundBrush", Brushes.White);
            CachedSecondaryTextBrush = FindResourceBrush(owner, "SecondaryTextBrush", Brushes.Gray);
            CachedGridRowBoolBrush = AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowBool);
            CachedGridRowDateTimeBrush = AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowDateTime);
            CachedGridRowNumberBrush = AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowNumber);
            CachedGridRowStringBrush = AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowString);
            CachedGridRowOtherBrush = AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowOther);
            CachedGridAddedBrush = AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridAdded);
            CachedGridDeletedBrush = AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridDeleted);
            CachedGridModifiedBrush = AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridModified);
            // The selection pen is frozen after creation so the same instance can be drawn every
            // frame without change notifications.
            CachedGridSelectionPen = new Pen(AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridSelection), 1);
            if (CachedGridSelectionPen.CanFreeze)
            {
                CachedGridSelectionPen.Freeze();
            }
        }

        /// <summary>
        /// Clearing the stored owner and theme name means the cache key no longer matches a
        /// previous owner.
        /// </summary>
        private void ResetBrushCache()
        {
            CachedBrushOwner = null;
            CachedBrushThemeName = "";
            CachedSelectedBackgroundBrush = null;
            CachedSelectedForegroundBrush = null;
            CachedSecondaryTextBrush = null;
            CachedGridRowBoolBrush = null;
            CachedGridRowDateTimeBrush = null;
            CachedGridRowNumberBrush = null;
            CachedGridRowStringBrush = null;
            CachedGridRowOtherBrush = null;
            CachedGridAddedBrush = null;
            CachedGridDeletedBrush = null;
            CachedGridModifiedBrush = null;
            CachedGridSelectionPen = null;
        }

        private bool IsSelected(DataGridCell cell)
        {
            // A cell counts as selected if the cell itself or its whole row is selected, so
            // full-row selection highlights every cell.
            return cell?.IsSelected == true || FindRow()?.IsSelected == true;
        }

        private string ReadCellValue(TableContentRowItem rowItem, MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface column)
        {
            return ReadCellMeta(rowItem, column, null);
        }

        /// <summary>
        /// With a row item, the value and known metadata are read by column.Index. An unknown
        /// suffix with a row item, or no row item at all, goes to the generic reader on the raw
        /// DataContext with the same suffix.
        /// </summary>
        private string ReadCellMeta(TableContentRowItem rowItem, MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface column, string suffix)
        {
            if (rowItem != null)
            {
                if (suffix != null)
                {
                    switch (suffix)
                    {
                        case "color":
                            return rowItem.GetValue(column.Index, TableContentCellMeta.Color);
                        case "background":
                            return rowItem.GetValue(column.Index, TableContentCellMeta.Background);
                        case "kind":
                            return rowItem.GetValue(column.Index, TableContentCellMeta.Kind);
                    }
                }
                else
                {
                    return rowItem.GetValue(column.Index, TableContentCellMeta.Value);
                }
            }

            return VirtualTableContent.ReadCellMetaFromItem(DataContext, column, suffix);
        }

        /// <summary>
        /// Keys are rebuilt only when the column index changes. They are plain strings compared
        /// against PropertyChangedEventArgs.PropertyName in RowPropertyChanged.
        /// </summary>
        private void EnsureColumnKeys(MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface column)
        {
            if (CachedColumnKeyIndex == column.Index)
            {
                return;
            }

            CachedColumnKeyIndex = column.Index;
            CachedValueKey = column.Index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            CachedColorKey = CachedValueKey + "_color";
            CachedBackgroundKey = CachedValueKey + "_background";
            CachedKindKey = CachedValueKey + "_kind";
        }

        /// <summary>
        /// The attached owner is preferred over a tree walk. A null search result is not
        /// remembered, so the next call searches again.
        /// </summary>
        private VirtualTableContent FindOwner()
        {
            return CachedOwner ?? (CachedOwner = DirectOwner ?? ViewUtils.VisualUpwardSearch<VirtualTableContent>(this));
        }

        private DataGridCell FindCell()
        {
            // The attached cell is preferred over a tree walk. A null search result is not
            // remembered, so the next call searches again.
            return CachedCell ?? (CachedCell = DirectCell ?? ViewUtils.VisualUpwardSearch<DataGridCell>(this));
        }

        /// <summary>
        /// The search starts from the attached cell, because its ancestors include the row. It
        /// falls back to searching from this element, and the result is memoized until CachedRow is
        /// cleared.
        /// </summary>
        private DataGridRow FindRow()
        {
            if (CachedRow != null)
            {
                return CachedRow;
            }

            if (DirectCell != null)
            {
                CachedRow = ViewUtils.VisualUpwardSearch<DataGridRow>(DirectCell);
                if (CachedRow != null)
                {
                    return CachedRow;
                }
            }

            return CachedRow = ViewUtils.VisualUpwardSearch<DataGridRow>(this);
        }

        private double GetPixelsPerDip()
        {
            if (HasCachedPixelsPerDip)
            {
                return CachedPixelsPerDip;
            }

            // Queried from the visual tree only once, until a parent change clears the flag or
            // OnDpiChanged supplies a new value.
            CachedPixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            HasCachedPixelsPerDip = true;
            return CachedPixelsPerDip;
        }

        private static void ColumnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TableContentCellView)d).RenderColumn = e.NewValue as MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface;
        }

        private static void CellTextAlignmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cell = (TableContentCellView)d;
            // Anything that is not a TextAlignment falls back to Left.
            cell.RenderTextAlignment = e.NewValue is TextAlignment alignment ? alignment : TextAlignment.Left;
            cell.CachedFormattedText = null;
        }

        private static void CellActionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cell = (TableContentCellView)d;
            // Anything that is not a TableContentCellAction falls back to None, which removes the
            // action strip.
            cell.RenderAction = e.NewValue is TableContentCellAction action ? action : TableContentCellAction.None;
        }

        private static void HasLeadingIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cell = (TableContentCellView)d;
            // Only a boxed true enables the icon; anything else counts as false.
            cell.RenderHasLeadingIcon = e.NewValue is bool value && value;
        }

        /// <summary>
        /// The container now shows another row. The cached row, any pending click and the old
        /// ActionRect are stale, so they are cleared, and the row subscription moves to the new
        /// context.
        /// </summary>
        private void CellDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            CachedRow = null;
            PendingActionClick = false;
            ActionRect = Rect.Empty;
            UpdateRowNotificationSource(e.NewValue as System.ComponentModel.INotifyPropertyChanged);
            InvalidateVisual();
        }

        /// <summary>
        /// Passing the same source does nothing, so repeated Loaded or DataContextChanged events do
        /// not attach the handler twice. Passing null only detaches.
        /// </summary>
        private void UpdateRowNotificationSource(System.ComponentModel.INotifyPropertyChanged next)
        {
            if (ReferenceEquals(RowNotificationSource, next))
            {
                return;
            }

            if (RowNotificationSource != null)
            {
                RowNotificationSource.PropertyChanged -= RowPropertyChanged;
            }

            RowNotificationSource = next;

            if (RowNotificationSource != null)
            {
                RowNotificationSource.PropertyChanged += RowPropertyChanged;
            }
        }

        /// <summary>
        /// A null or empty property name means every property may have changed, so the cell
        /// redraws. Otherwise it redraws only for this column's value, color, background or kind
        /// key. For column 3, "3_color" triggers a redraw but "4" does not. Without a Column, every
        /// notification redraws.
        /// </summary>
        private void RowPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var column = Column;
            if (column == null)
            {
                InvalidateVisual();
                return;
            }

            EnsureColumnKeys(column);
            if (string.IsNullOrEmpty(e.PropertyName) ||
                e.PropertyName == CachedValueKey ||
                e.PropertyName == CachedColorKey ||
                e.PropertyName == CachedBackgroundKey ||
                e.PropertyName == CachedKindKey)
            {
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Any failure while creating the image returns null instead of throwing. Freezing lets one
        /// bitmap be shared by every cell through the static Lazy fields.
        /// </summary>
        private static ImageSource LoadImage(string uri)
        {
            try
            {
                var image = new System.Windows.Media.Imaging.BitmapImage(new Uri(uri));
                if (image.CanFreeze)
                {
                    image.Freeze();
                }
                return image;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the path markup and freezes the result when possible, so one instance can be
        /// shared by all cells.
        /// </summary>
        private static Geometry FreezeGeometry(string geometry)
        {
            var value = Geometry.Parse(geometry);
            if (value.CanFreeze)
            {
                value.Freeze();
            }
            return value;
        }
    }
}
