/*
 * Hosts a native Win32 STATIC child window inside WPF and routes its window messages to the grid's
 * painting, pointer, wheel and editing handlers, while the owning TableContentV4 supplies rows,
 * columns and editing decisions. BuildWindowCore creates the window, refreshes DPI and font,
 * creates the child editor and subscribes to scroll-bar mode changes. DestroyWindowCore undoes
 * that subscription, cleans up and destroys the window. Keyboard input reaches the editor through
 * TranslateAcceleratorCore only while the editor is visible and focused. Hovering a binary cell
 * that holds an image opens a delayed tooltip preview, which closes again as soon as a gesture,
 * the editor or another cell takes over.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace.Control;

internal sealed partial class TableContentV4NativeHost : HwndHost
{
  /// <summary>
  /// Binary values longer than this many bytes are never decoded for a preview, so very large
  /// images are not loaded just for a hover.
  /// </summary>
  private const int BinaryPreviewMaximumBytes = 33_554_432;
  /// <summary>
  /// Longest side, in device-independent units, that a preview image is shown at; smaller images
  /// keep their own size.
  /// </summary>
  private const int BinaryPreviewMaximumSize = 320;
  private System.Windows.Threading.DispatcherTimer BinaryPreviewTimer;
  private System.Windows.Controls.ToolTip BinaryPreviewToolTip;
  /// <summary>
  /// Row and column of the cell whose preview is pending or open; -1 in both means no preview cell.
  /// </summary>
  private int BinaryPreviewRow = -1;
  private int BinaryPreviewColumn = -1;
  private const int WsChild = 0x40000000;
  private const int WsVisible = 0x10000000;
  private const int WsTabStop = 0x00010000;
  private const int WsClipChildren = 0x02000000;
  private const int WsClipSiblings = 0x04000000;
  private const int StaticNotify = 0x00000100;
  private const int EsMultiline = 0x0004;
  private const int EsAutoVScroll = 0x0040;
  private const int EsAutoHScroll = 0x0080;
  private const int SwHide = 0;
  private const int SwShow = 5;
  private const int SwpNoActivate = 0x0010;
  private const int SwpNoZOrder = 0x0004;
  private const int SwpNoMove = 0x0002;
  private const int SwpNoSize = 0x0001;
  private const int SwpFrameChanged = 0x0020;
  private const int GwlpWndProc = -4;
  private const int GwlStyle = -16;
  private const int WmPaint = 0x000F;
  private const int WmSetText = 0x000C;
  private const int WmEraseBkgnd = 0x0014;
  private const int WmCancelMode = 0x001F;
  private const int WmSetCursor = 0x0020;
  private const int WmSize = 0x0005;
  private const int WmSetFocus = 0x0007;
  private const int WmKillFocus = 0x0008;
  private const int WmSetFont = 0x0030;
  private const int WmGetDlgCode = 0x0087;
  private const int WmKeyDown = 0x0100;
  private const int WmSystemKeyDown = 0x0104;
  private const int WmChar = 0x0102;
  private const int WmUniChar = 0x0109;
  private const int WmImeComposition = 0x010F;
  private const int WmMouseMove = 0x0200;
  private const int WmMouseLeave = 0x02A3;
  private const int WmLButtonDown = 0x0201;
  private const int WmLButtonUp = 0x0202;
  private const int WmLButtonDblClk = 0x0203;
  private const int WmRButtonDown = 0x0204;
  private const int WmRButtonUp = 0x0205;
  private const int WmMButtonDown = 0x0207;
  private const int WmXButtonDown = 0x020B;
  private const int WmMouseWheel = 0x020A;
  private const int WmMouseHWheel = 0x020E;
  private const int WmPointerWheel = 0x024E;
  private const int WmPointerHWheel = 0x024F;
  private const int WmCaptureChanged = 0x0215;
  private const int WmDpiChanged = 0x02E0;
  private const int WmDpiChangedAfterParent = 0x02E3;
  private const int WmImeChar = 0x0286;
  private const int WmCut = 0x0300;
  private const int WmPaste = 0x0302;
  private const int WmClear = 0x0303;
  private const int WmUndo = 0x0304;
  private const int WmCommand = 0x0111;
  private const int WmControlColorEdit = 0x0133;
  private const int EnChange = 0x0300;
  private const int EmGetSelection = 0x00B0;
  private const int EmSetSelection = 0x00B1;
  private const int EmSetRect = 0x00B3;
  private const int EmScrollCaret = 0x00B7;
  private const int EmLineIndex = 0x00BB;
  private const int EmLineLength = 0x00C1;
  private const int EmReplaceSelection = 0x00C2;
  private const int EmSetLimitText = 0x00C5;
  private const int EmUndo = 0x00C7;
  private const int EmLineFromCharacter = 0x00C9;
  private const int TransparentBackgroundMode = 1;
  private const int DtCenter = 0x00000001;
  private const int DtRight = 0x00000002;
  private const int DtVerticalCenter = 0x00000004;
  private const int DtSingleLine = 0x00000020;
  private const int DtNoPrefix = 0x00000800;
  private const int EsLeft = 0x0000;
  private const int EsCenter = 0x0001;
  private const int EsRight = 0x0002;
  private const int DlGcWantArrows = 0x0001;
  private const int DlGcWantTab = 0x0002;
  private const int DlGcWantAllKeys = 0x0004;
  private const int DlGcWantChars = 0x0080;
  private const int VkLeftButton = 0x01;
  private const int VkRightMenu = 0xA5;
  private const int VkProcessKey = 0xE5;
  private const int VkPacket = 0xE7;
  private const int MapVkToCharacter = 2;
  private const double ScrollBarThicknessDip = 12;
  private const double ScrollBarMinimumThumbDip = 30;
  private const double OverlayKnobThinDip = 2;
  private const double OverlayKnobHoverDip = 6;
  private const double OverlayKnobEdgeDip = 3;
  private const double OverlayArrowLengthDip = 8;
  private const double OverlayArrowDepthDip = 6;
  private const double OverlayArrowInsetDip = 5;
  private const double CellHorizontalPaddingDip = 5;
  private const double RowHeaderHorizontalPaddingDip = 12;
  private const double StructureReorderGutterWidthDip = 22;
  private const double StructureReorderGripWidthDip = 9;
  private const double StructureReorderGripHeightDip = 14;
  private const double StructureReorderGripOuterDiameterDip = 3.94156;
  private const double StructureReorderGripInnerDiameterDip = 1.9674;
  private const double StructureReorderGripColumnPitchDip = 4.97559;
  private const double StructureReorderGripRowPitchDip = 4.65821;
  private const double StructureReorderTransitionMilliseconds = 175;
  private const int StructureReorderGripAlpha = 217;
  private const int DisabledStructureReorderGripAlpha = 112;
  private const double EditorInsetDip = 1;
  private const double EditorHorizontalMarginDip = 4;
  private const int RectangularSelectionBorderHitDip = 6;
  private const double RectangularSelectionBorderThicknessDip = 1.8;
  private const double RectangularSelectionHandleDiameterDip = 7.5;
  private const string EllipsisText = "…";
  private const int TextLayoutCacheCapacity = 8192;
  private const int TmeLeave = 2;
  private const int HtClient = 1;
  private const int IdcSizeNwSe = 32642;
  private const int IdcSizeNeSw = 32643;
  private const int IdcSizeWe = 32644;
  private const int IdcSizeNs = 32645;
  private const int IdcSizeAll = 32646;
  private const int IdcHand = 32649;
  private readonly TableContentV4 Owner;
  private nint Handle;
  private nint EditorHandle;
  private nint MemoryDc;
  private nint MemoryBitmap;
  private nint PreviousBitmap;
  private nint NativeFont;
  private nint TextMeasurementDc;
  private nint PreviousTextMeasurementFont;
  private nint EditorBackgroundBrush;
  private int EditorTextColor;
  private int EditorBackgroundColor;
  private int BodyTextCommandCount;
  private int RenderColumnStateFirst;
  private BodyTextCommand[] BodyTextCommands = Array.Empty<BodyTextCommand>();
  private RenderColumnState[] RenderColumnStates = Array.Empty<RenderColumnState>();
  private Font Font;
  private int Dpi = 96;
  private int RowHeightPixels = 24;
  private int HeaderHeightPixels = 25;
  private int RowHeaderWidthPixels = 58;
  private int BufferWidth;
  private int BufferHeight;
  private int ClientWidth;
  private int ClientHeight;
  private int ScrollBarPixels = 14;
  private bool FullPaintPending = true;
  private long HorizontalOffset;
  private long VerticalOffset;
  private DragMode Drag;
  private int DragThumbGrabOffset;
  private int ResizingColumn = -1;
  private int ResizeStartX;
  private int ResizeStartWidth;
  private int PendingHeaderColumn = -1;
  private int HeaderPressX;
  private bool HeaderDragging;
  private int HeaderDropColumn = -1;
  private int HoveredHeaderColumn = -1;
  private int RowHeaderDigitCount;
  private bool RowHeaderShowsStructureGrips;
  private bool EditorVisible;
  private bool EditorClosing;
  private bool TrackingMouseLeave;
  private bool CornerHovered;
  private int HeaderToolTipColumn = -1;
  private readonly System.Windows.Threading.DispatcherTimer HeaderToolTipTimer;
  private readonly System.Windows.Threading.DispatcherTimer RowSelectionAutoScrollTimer;
  private readonly System.Windows.Threading.DispatcherTimer ScrollBarRepeatTimer;
  private System.Windows.Controls.ToolTip HeaderToolTip;
  private int RowSelectionPointerX;
  private int RowSelectionPointerY;
  private int RectangularSelectionPressX;
  private int RectangularSelectionPressY;
  private bool RectangularSelectionDragThresholdPassed;
  private ScrollBarRepeatAction ActiveScrollBarRepeatAction;
  private bool OverlayAnimating;
  private readonly System.Windows.Threading.DispatcherTimer OverlayIdleTimer;
  private double OverlayVerticalOpacity;
  private double OverlayVerticalOpacityTarget;
  private double OverlayHorizontalOpacity;
  private double OverlayHorizontalOpacityTarget;
  private double OverlayExpansion;
  private double OverlayExpansionTarget;
  private bool OverlayPointerOverBar;
  private long OverlayAnimationTimestamp;
  private int StructureReorderOriginalIndex = -1;
  private readonly System.Windows.Threading.DispatcherTimer StructureReorderTransitionTimer;
  private RowInterface StructureReorderRow;
  private List<RowInterface> StructureReorderOriginalRows;
  private int StructureReorderPressY;
  private bool StructureReorderDragThresholdPassed;
  private Dictionary<RowInterface, int> StructureReorderTransitionOffsets;
  private long StructureReorderTransitionStartedTimestamp;
  private bool SuppressNextLeftButtonUp;
  private bool SuppressNextRightButtonUp;
  /// <summary>
  /// A -1 rectangle and -1 client sizes mean no clip region has been applied yet, so the first
  /// update always differs from them.
  /// </summary>
  private Rectangle NativeClipRectangle = new(-1, -1, -1, -1);
  private int NativeClipClientWidth = -1;
  private int NativeClipClientHeight = -1;
  private bool NativeClipInitialized;
  private bool NativeClipActive;
  private bool NativeClipUpdatePending;
  /// <summary>
  /// Fixed-size array of cached text layouts, allocated once with TextLayoutCacheCapacity entries.
  /// </summary>
  private readonly TextLayoutCacheEntry[] TextLayoutCache = new TextLayoutCacheEntry[TextLayoutCacheCapacity];
  private NativeMethods.WindowProc EditorProc;
  private nint PreviousEditorProc;
  private int EllipsisWidthPixels = 1;
  private int MaximumAsciiCharacterWidthPixels;

  /// <summary>
  /// Called with client pixel coordinates on pointer movement; it decides whether to arm, keep or
  /// drop the image preview for the cell under the pointer.
  /// </summary>
  private void UpdateBinaryPreviewHover(int x, int y)
  {
    // Any drag, column resize, pending header gesture or open editor cancels the preview, as does
    // a point outside the cells or a column that is not a binary file column.
    if (Drag != DragMode.None || ResizingColumn >= 0 || PendingHeaderColumn >= 0 || EditorVisible
        || !TryHitCell(x, y, out var row, out var column) || !Owner.IsBinaryFileColumn(Owner.Columns[column]))
    {
      CloseBinaryPreview();
      return;
    }
    // Moving within the same cell keeps the running timer or open tooltip, so the 400 ms delay is
    // not restarted on every mouse move.
    if (row == BinaryPreviewRow && column == BinaryPreviewColumn) return;
    // A different cell first closes the old preview, which also resets the stored cell, and then
    // records the new one.
    CloseBinaryPreview();
    BinaryPreviewRow = row;
    BinaryPreviewColumn = column;
    // The timer is created only once, on first use, and reused for later cells;
    // CleanUpBinaryPreview detaches its handler.
    if (BinaryPreviewTimer == null)
    {
      BinaryPreviewTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
      {
        Interval = TimeSpan.FromMilliseconds(400)
      };
      BinaryPreviewTimer.Tick += OpenBinaryPreview;
    }
    BinaryPreviewTimer.Start();
  }

  /// <summary>
  /// Timer tick handler that shows the preview tooltip once the pointer has rested on a cell for
  /// the timer interval.
  /// </summary>
  private void OpenBinaryPreview(object sender, EventArgs e)
  {
    // Stopping first makes the tick fire at most once per armed cell.
    BinaryPreviewTimer?.Stop();
    var row = BinaryPreviewRow;
    var column = BinaryPreviewColumn;
    // Everything is checked again at tick time: the window must be active, the stored indices must
    // still fit the current rows and columns, and the cursor, read in screen coordinates and
    // converted to client coordinates, must still be over the same cell; otherwise nothing opens.
    if (System.Windows.Window.GetWindow(Owner)?.IsActive != true || row < 0 || row >= Owner.Rows.Count || column < 0 || column >= Owner.Columns.Count
        || Handle == IntPtr.Zero || !NativeMethods.GetCursorPos(out var point) || !NativeMethods.ScreenToClient(Handle, ref point)
        || !TryHitCell(point.X, point.Y, out var hitRow, out var hitColumn) || hitRow != row || hitColumn != column)
      return;
    // A null result means the value is not a decodable image within the size limit, and no tooltip
    // is shown.
    var image = BinaryPreviewImage(Owner.Rows[row], Owner.Columns[column]);
    if (image == null) return;
    // Scales down, never up, so the longest side fits BinaryPreviewMaximumSize. For example, a
    // 640x480 decode gives 320/640 = 0.5 and shows at 320x240, while a 200x100 image gives a
    // factor above 1, capped at 1.0.
    var scale = Math.Min(1.0, (double)BinaryPreviewMaximumSize / Math.Max(image.PixelWidth, image.PixelHeight));
    BinaryPreviewToolTip = new System.Windows.Controls.ToolTip
    {
      Content = new System.Windows.Controls.Image
      {
        Source = image,
        Width = Math.Max(1.0, image.PixelWidth * scale),
        Height = Math.Max(1.0, image.PixelHeight * scale),
        Stretch = Stretch.Uniform
      },
      Padding = new Thickness(0),
      PlacementTarget = Owner,
      Placement = PlacementMode.MousePoint,
      HorizontalOffset = 12,
      VerticalOffset = 16,
      IsHitTestVisible = false,
      StaysOpen = true
    };
    // StaysOpen keeps the tooltip up until CloseBinaryPreview sets IsOpen to false; the tooltip is
    // not hit-testable, so it does not take the pointer away from the grid.
    BinaryPreviewToolTip.IsOpen = true;
  }

  /// <summary>
  /// Decodes a cell's bytes into a frozen bitmap, or returns null when the value is missing, too
  /// long, not recognised as an image or fails to decode.
  /// </summary>
  private static BitmapSource BinaryPreviewImage(RowInterface row, ColumnInterface column)
  {
    // Only the first 16 bytes and the total length are read first, so oversized or non-image
    // values are rejected before all their bytes are fetched.
    if (!BinaryCellData.TryGetHead(row, column, 16, out var head, out var length, out _) || length > BinaryPreviewMaximumBytes || !BinaryCellData.IsImage(head))
      return null;
    var bytes = BinaryCellData.GetBytes(row, column);
    if (bytes == null) return null;
    try
    {
      using (var stream = new MemoryStream(bytes, false))
      {
        // The first frame is created with delayed creation only to learn the pixel size before
        // choosing a decode size.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        // Caps the decoded longest side. For example, a 1920x1080 frame is wider than tall and
        // over 640, so only DecodePixelWidth is set to 640 and WPF keeps the aspect ratio, giving
        // 640x360, which then shows at 320x180.
        const int decodeLimit = 640;
        // The size probe read from the stream, so it is rewound before the second decode reads it
        // from the start.
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes fully during EndInit, so the image stays valid after the using block
        // disposes the stream.
        image.CacheOption = BitmapCacheOption.OnLoad;
        if (frame.PixelWidth >= frame.PixelHeight && frame.PixelWidth > decodeLimit) image.DecodePixelWidth = decodeLimit;
        else if (frame.PixelHeight > frame.PixelWidth && frame.PixelHeight > decodeLimit) image.DecodePixelHeight = decodeLimit;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap immutable and usable outside the thread that created it.
        image.Freeze();
        return image;
      }
    }
    catch (Exception)
    {
      // Any decoding failure on malformed data just means no preview.
      return null;
    }
  }

  /// <summary>
  /// Stops a pending preview and closes an open one; resetting the cell to -1 makes the next hover
  /// on the same cell arm the timer again.
  /// </summary>
  private void CloseBinaryPreview()
  {
    BinaryPreviewTimer?.Stop();
    BinaryPreviewRow = -1;
    BinaryPreviewColumn = -1;
    if (BinaryPreviewToolTip == null) return;
    BinaryPreviewToolTip.IsOpen = false;
    BinaryPreviewToolTip = null;
  }

  /// <summary>
  /// Full teardown of the preview: besides closing it, the tick handler is detached and the timer
  /// dropped, so a later hover builds a new one.
  /// </summary>
  private void CleanUpBinaryPreview()
  {
    CloseBinaryPreview();
    if (BinaryPreviewTimer != null)
    {
      BinaryPreviewTimer.Tick -= OpenBinaryPreview;
      BinaryPreviewTimer = null;
    }
  }

  /// <summary>
  /// All timers are bound to this element's Dispatcher, so their ticks run on the UI thread that
  /// owns the window; input-priority timers drive auto-scroll and scroll-bar repeat at about 16 ms
  /// or the repeat delay.
  /// </summary>
  internal TableContentV4NativeHost(TableContentV4 owner)
  {
    Owner = owner;
    Focusable = true;
    SnapsToDevicePixels = true;
    HeaderToolTipTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
    {
      Interval = TimeSpan.FromMilliseconds(500)
    };
    HeaderToolTipTimer.Tick += OpenHeaderToolTip;
    RowSelectionAutoScrollTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input, Dispatcher)
    {
      Interval = TimeSpan.FromMilliseconds(16)
    };
    RowSelectionAutoScrollTimer.Tick += AutoScrollRowSelection;
    ScrollBarRepeatTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input, Dispatcher)
    {
      Interval = ScrollBarRepeatDelay
    };
    ScrollBarRepeatTimer.Tick += RepeatScrollBar;
    OverlayIdleTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
    {
      Interval = OverlayIdleDelay
    };
    OverlayIdleTimer.Tick += HideOverlayScrollBarsWhenIdle;
    // When overlay scroll bars are set to always visible, opacity and its target start at 1, so
    // the bars show at once instead of fading in.
    if (OverlayScrollBarsAlwaysVisible)
    {
      OverlayVerticalOpacity = OverlayVerticalOpacityTarget = 1;
      OverlayHorizontalOpacity = OverlayHorizontalOpacityTarget = 1;
    }
    // Render priority with a 16 ms interval gives roughly one transition step per frame for row
    // reorder animation.
    StructureReorderTransitionTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render, Dispatcher)
    {
      Interval = TimeSpan.FromMilliseconds(16)
    };
    StructureReorderTransitionTimer.Tick += AdvanceStructureReorderTransition;
  }
  /// <summary>
  /// Converts physical row height to device-independent units; for example, 36 pixels at 144 DPI
  /// gives 36 * 96 / 144 = 24. Max(1, Dpi) guards against a zero DPI.
  /// </summary>
  internal double RowHeightDip { get { return RowHeightPixels * 96.0 / Math.Max(1, Dpi); } }
  /// <summary>
  /// Adds one for a partly shown last row; a 100-pixel body with 24-pixel rows gives 100 / 24 + 1 =
  /// 5.
  /// </summary>
  internal int VisibleRowCount { get { return Math.Max(0, BodyHeight / Math.Max(1, RowHeightPixels) + 1); } }
  internal double CellTextHorizontalPaddingDip { get { return CellHorizontalPaddingDip * 2.0; } }

  /// <summary>
  /// Returns false only when no font is loaded yet; an empty or null string with a font gives width
  /// 0 and true.
  /// </summary>
  internal bool TryMeasureTextWidthDip(string value, out double width)
  {
    if (Font == null || string.IsNullOrEmpty(value)) { width = 0; return Font != null; }
    var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
    var size = TextRenderer.MeasureText(value, Font, System.Drawing.Size.Empty, flags);
    // TextRenderer measures in device pixels, so the result is converted to device-independent
    // units with the current DPI.
    width = size.Width * 96.0 / Math.Max(1, Dpi);
    return true;
  }

  /// <summary>
  /// These layout properties each run the full ResolveScrollLayout on every access and return one
  /// of its outputs.
  /// </summary>
  private int BodyWidth { get { int width, height; bool horizontal, vertical; ResolveScrollLayout(out width, out height, out horizontal, out vertical); return width; } }
  private int CellActionGlyphRadiusPixels { get { return Math.Max(2, Scale(3)); } }
  private int CellActionHitWidthPixels { get { return Math.Max(12, Scale(16)); } }
  private int CellActionTextInsetPixels { get { return ScaleDip(CellHorizontalPaddingDip) + (CellActionGlyphRadiusPixels * 2); } }
  private int HeaderViewportWidth { get { return Math.Max(0, ClientWidth); } }
  private int BodyHeight { get { int width, height; bool horizontal, vertical; ResolveScrollLayout(out width, out height, out horizontal, out vertical); return height; } }
  private bool HasHorizontalScrollBar { get { bool horizontal; int width, height; bool vertical; ResolveScrollLayout(out width, out height, out horizontal, out vertical); return horizontal; } }
  private bool HasVerticalScrollBar { get { bool vertical; int width, height; bool horizontal; ResolveScrollLayout(out width, out height, out horizontal, out vertical); return vertical; } }

  protected override HandleRef BuildWindowCore(HandleRef hwndParent)
  {
    // The size is clamped to at least 1x1 pixel, because ActualWidth or ActualHeight can be zero
    // before layout.
    Handle = NativeMethods.CreateWindowEx(0, "STATIC", string.Empty,
      WsChild | WsVisible | WsClipChildren | WsClipSiblings | StaticNotify,
      0, 0, Math.Max(1, (int)ActualWidth), Math.Max(1, (int)ActualHeight), hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
    // Without a window handle the host cannot work, so creation failure is raised rather than
    // returning an empty handle.
    if (Handle == IntPtr.Zero) throw new InvalidOperationException("Unable to create the TableContentV4 native window.");
    // DPI and font are refreshed before the editor child is created.
    RefreshDpiAndFont();
    CreateEditor();
    // The handler is subscribed to a static event here and unsubscribed in DestroyWindowCore;
    // without that pairing the event would keep this host reachable after its window is destroyed.
    OverlayScrollBarBehavior.ScrollBarModeChanged += OnScrollBarModeChanged;
    // A new window starts with no clip region applied, so the cached clip state is reset to its
    // sentinel values.
    NativeClipRectangle = new Rectangle(-1, -1, -1, -1);
    NativeClipClientWidth = -1;
    NativeClipClientHeight = -1;
    NativeClipInitialized = false;
    NativeClipActive = false;
    NativeClipUpdatePending = false;
    return new HandleRef(this, Handle);
  }

  protected override void OnWindowPositionChanged(Rect rcBoundingBox)
  {
    base.OnWindowPositionChanged(rcBoundingBox);
    // The clip region is applied now and also queued for another update, so it is corrected again
    // after the position change settles.
    UpdateNativeClipRegion();
    QueueNativeClipRegionUpdate();
  }

  protected override void DestroyWindowCore(HandleRef hwnd)
  {
    OverlayScrollBarBehavior.ScrollBarModeChanged -= OnScrollBarModeChanged;
    CleanUp();
    if (hwnd.Handle != IntPtr.Zero) NativeMethods.DestroyWindow(hwnd.Handle);
    Handle = IntPtr.Zero;
    NativeClipRectangle = new Rectangle(-1, -1, -1, -1);
    NativeClipClientWidth = -1;
    NativeClipClientHeight = -1;
    NativeClipInitialized = false;
    NativeClipActive = false;
    NativeClipUpdatePending = false;
  }

  /// <summary>
  /// Each message the grid handles itself sets handled to true; unhandled ones fall through to the
  /// switch's final return with handled still false, so default window processing runs.
  /// </summary>
  protected override nint WndProc(nint hwnd, int msg, nint wParam, IntPtr lParam, ref bool handled)
  {
    switch (msg)
    {
      // Reporting the background as erased stops the system from clearing the window before Paint
      // draws over it.
      case WmEraseBkgnd:
        handled = true;
        return new IntPtr(1);
      case WmPaint:
        Paint();
        handled = true;
        return IntPtr.Zero;
      case WmSetCursor:
        // Only the client area is customised, and only when SetNativeCursor picks a cursor;
        // otherwise the default cursor handling runs.
        if (LowWord(lParam) == HtClient && SetNativeCursor())
        { handled = true; return new IntPtr(1); }
        break;
      // The low and high words of lParam are the new client width and height. Offsets are clamped
      // to the new size before the editor is repositioned and the grid repainted.
      case WmSize:
        CloseHeaderToolTip();
        ClientWidth = LowWord(lParam);
        ClientHeight = HighWord(lParam);
        ClampOffsets();
        ReleaseBackBuffer();
        PositionEditor();
        UpdateNativeClipRegion();
        QueueNativeClipRegionUpdate();
        InvalidateGrid();
        handled = true;
        return IntPtr.Zero;
      case WmDpiChanged:
      case WmDpiChangedAfterParent:
        CloseHeaderToolTip();
        RefreshDpiAndFont();
        ClampOffsets();
        PositionEditor();
        UpdateNativeClipRegion();
        QueueNativeClipRegionUpdate();
        InvalidateGrid();
        handled = true;
        return IntPtr.Zero;
      case WmLButtonDown:
        // The owner can claim the press in its preview handler; the matching button-up is then
        // swallowed through SuppressNextLeftButtonUp, so the grid never sees half a click.
        SuppressNextLeftButtonUp = Owner.RaiseNativePreviewPointerDown(System.Windows.Input.MouseButton.Left);
        if (SuppressNextLeftButtonUp) { handled = true; return IntPtr.Zero; }
        HandleLeftButtonDown(LowWordSigned(lParam), HighWordSigned(lParam));
        handled = true;
        return IntPtr.Zero;
      case WmLButtonDblClk:
        HandleDoubleClick(LowWordSigned(lParam), HighWordSigned(lParam));
        handled = true;
        return IntPtr.Zero;
      case WmMouseMove:
        // Mouse-leave tracking is renewed on each move, because the tracking request expires once
        // a leave message is delivered.
        EnsureMouseLeaveTracking();
        HandleMouseMove(LowWordSigned(lParam), HighWordSigned(lParam));
        // The move counts as handled only while a drag, column resize or pending header press is
        // in progress; plain hover still gets default processing.
        handled = Drag != DragMode.None || ResizingColumn >= 0 || PendingHeaderColumn >= 0;
        return IntPtr.Zero;
      case WmMouseLeave:
        TrackingMouseLeave = false;
        UpdateOverlayPointer(-1, -1);
        CloseHeaderToolTip();
        if (CornerHovered || HoveredHeaderColumn >= 0)
        {
          CornerHovered = false;
          HoveredHeaderColumn = -1;
          InvalidateHeader();
        }
        handled = true;
        return IntPtr.Zero;
      case WmLButtonUp:
        if (SuppressNextLeftButtonUp) { SuppressNextLeftButtonUp = false; handled = true; return IntPtr.Zero; }
        HandleLeftButtonUp();
        handled = true;
        return IntPtr.Zero;
      // Capture can be lost in the middle of a gesture. The active gesture kinds are read before
      // Drag and the header state are reset, because the reset would erase what needs to be
      // cancelled.
      case WmCaptureChanged:
        StopScrollBarRepeat(false);
        bool hadHeaderGesture = PendingHeaderColumn >= 0 || HeaderDragging;
        bool cancelledRectangularSelection = Drag == DragMode.RectangularSelection;
        bool cancelledStructureReorder = Drag == DragMode.StructureRowReorder;
        StopRowSelectionAutoScroll();
        Drag = DragMode.None;
        SettleOverlayScrollBarsAfterDrag();
        RectangularSelectionDragThresholdPassed = false;
        ResizingColumn = -1;
        ClearHeaderGesture();
        if (cancelledRectangularSelection) Owner.NativeCancelRectangularPointer(true);
        if (cancelledStructureReorder) CancelStructureRowReorder();
        if (hadHeaderGesture) InvalidateHeader();
        break;
      case WmCancelMode:
        StopScrollBarRepeat(true);
        break;
      case WmMouseWheel:
      case WmMouseHWheel:
      case WmPointerWheel:
      case WmPointerHWheel:
        if (TryHandleWheelMessage(msg, wParam)) { handled = true; return IntPtr.Zero; }
        break;
      case WmRButtonDown:
        CloseHeaderToolTip();
        // A right press is always handled here; the context action happens on button-up through
        // NativeRightButtonUp unless the preview handler claimed the press.
        SuppressNextRightButtonUp = Owner.RaiseNativePreviewPointerDown(System.Windows.Input.MouseButton.Right);
        handled = true;
        return IntPtr.Zero;
      case WmRButtonUp:
        CloseHeaderToolTip();
        if (SuppressNextRightButtonUp) { SuppressNextRightButtonUp = false; handled = true; return IntPtr.Zero; }
        Owner.NativeRightButtonUp(LowWordSigned(lParam), HighWordSigned(lParam));
        handled = true;
        return IntPtr.Zero;
      case WmMButtonDown:
        if (Owner.RaiseNativePreviewPointerDown(System.Windows.Input.MouseButton.Middle)) { handled = true; return IntPtr.Zero; }
        // When not claimed by the preview handler, a middle click opens quick look at the pointer
        // position.
        Owner.NativeShowQuickLook(LowWordSigned(lParam), HighWordSigned(lParam));
        handled = true;
        return IntPtr.Zero;
      case WmXButtonDown:
        // The high word of wParam is 1 for the first extended button and 2 for the second.
        var extendedButton = HighWord(wParam) == 1 ? System.Windows.Input.MouseButton.XButton1 : System.Windows.Input.MouseButton.XButton2;
        if (Owner.RaiseNativePreviewPointerDown(extendedButton)) { handled = true; return IntPtr.Zero; }
        break;
      // An EN_CHANGE notification from the editor child arrives as a command whose lParam is the
      // editor's handle; other commands are ignored.
      case WmCommand:
        if (EditorHandle != IntPtr.Zero && lParam == EditorHandle && HighWord(wParam) == EnChange)
          Owner.NativeEditorTextChanged();
        break;
      // Colours the editor only once its brush exists; returning the brush handle makes the edit
      // control paint its background with it.
      case WmControlColorEdit:
        if (EditorHandle != IntPtr.Zero && lParam == EditorHandle && EditorBackgroundBrush != IntPtr.Zero)
        {
          NativeMethods.SetTextColor(wParam, EditorTextColor);
          NativeMethods.SetBkMode(wParam, 2);
          NativeMethods.SetBkColor(wParam, EditorBackgroundColor);
          handled = true;
          return EditorBackgroundBrush;
        }
        break;
    }
    return IntPtr.Zero;
  }

  internal static bool IsWheelMessage(int message)
  {
    return message is WmMouseWheel or WmMouseHWheel or WmPointerWheel or WmPointerHWheel;
  }

  /// <summary>
  /// True when the window under the cursor is the grid or any of its descendants, such as the
  /// editor.
  /// </summary>
  internal bool IsWheelCursorOverGrid()
  {
    if (Handle == IntPtr.Zero || !NativeMethods.GetCursorPos(out var point)) return false;
    var target = NativeMethods.WindowFromPoint(point);
    return target == Handle || (target != IntPtr.Zero && NativeMethods.IsChild(Handle, target));
  }

  /// <summary>
  /// Converts wheel rotation into pixels. One 120-unit notch with 24-pixel rows gives 120 * 24 / 40
  /// = 72 pixels, or three rows. Forward rotation is positive, so the vertical scroll is negated to
  /// move up. Shift turns the vertical wheel into negated horizontal scrolling.
  /// </summary>
  internal bool TryHandleWheelMessage(int message, nint wParam)
  {
    if (!IsWheelMessage(message)) return false;
    var delta = HighWordSigned(wParam) * RowHeightPixels / 40;
    if (message == WmMouseHWheel || message == WmPointerHWheel) ScrollHorizontal(delta);
    else if (IsShiftWheel(GetModifiers())) ScrollHorizontal(-delta);
    else ScrollVertical(-delta);
    return true;
  }

  /// <summary>
  /// Key presses are routed to the native editor only while it is visible, exists and holds native
  /// focus; all other cases go to default WPF handling.
  /// </summary>
  protected override bool TranslateAcceleratorCore(ref System.Windows.Interop.MSG message, System.Windows.Input.ModifierKeys modifiers)
  {
    if (message.message != WmKeyDown && message.message != WmSystemKeyDown)
      return base.TranslateAcceleratorCore(ref message, modifiers);
    if (!EditorVisible || EditorHandle == IntPtr.Zero || NativeMethods.GetFocus() != EditorHandle)
      return base.TranslateAcceleratorCore(ref message, modifiers);
    var virtualKey = (int)message.wParam;
    var key = KeyInterop.KeyFromVirtualKey(virtualKey);
    // System key presses, such as those made with Alt, go to default handling unless Control is
    // also held or the key is Return.
    if (message.message == WmSystemKeyDown && (modifiers & ModifierKeys.Control) == 0
        && key != Key.Return && key != Key.Return)
      return base.TranslateAcceleratorCore(ref message, modifiers);
    // The owner gets the first chance at the key, for editing commands such as committing or
    // cancelling.
    if (Owner.TryHandleEditingKeyDown(virtualKey, modifiers)) return true;
    if (ShouldDispatchToNativeEditor(virtualKey, key, modifiers))
    {
      // The message is re-aimed at the editor before translation, so the character messages made
      // by TranslateMessage also reach the editor.
      var editorMessage = message;
      editorMessage.hwnd = EditorHandle;
      NativeMethods.TranslateMessage(ref editorMessage);
      NativeMethods.DispatchMessage(ref editorMessage);
      return true;
    }
    return base.TranslateAcceleratorCore(ref message, modifiers);
  }

  /// <summary>
  /// Decides whether a key press inside the editor goes to the native edit control rather than to
  /// WPF. For example, Ctrl+C has only Control among the activation modifiers and is in the list,
  /// so it returns true; Ctrl+Shift+Delete returns false before any other check.
  /// </summary>
  internal static bool ShouldDispatchToNativeEditor(int virtualKey, Key key, ModifierKeys modifiers)
  {
    if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Windows)) == (ModifierKeys.Control | ModifierKeys.Shift)
        && (key == Key.Delete || key == Key.Back))
      return false;
    // Shift is left out on purpose, so shifted characters and shifted navigation follow the same
    // rules as unshifted keys.
    var activationModifiers = modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows);
    if (IsAltGrInput(activationModifiers))
      return IsCharacterInputKey(virtualKey);
    if (activationModifiers == ModifierKeys.None)
      return IsCharacterInputKey(virtualKey) || IsNativeEditorNavigationKey(key);
    // Any combination other than Control alone, such as one with Alt or the Windows key, is kept
    // from the editor unless IsAltGrInput accepted it above.
    if (activationModifiers != ModifierKeys.Control)
      return false;
    switch (key)
    {
      case Key.A: case Key.C: case Key.V: case Key.X: case Key.Y: case Key.Z:
      case Key.Insert: case Key.Delete: case Key.Back: case Key.Left: case Key.Right:
      case Key.Home: case Key.End: case Key.Up: case Key.Down:
        return true;
      default:
        return false;
    }
  }
}
