/*
 * Lays out a tab strip whose rows each stretch to fill the available width, and lets the user drag
 * a tab to a new position with animated feedback. Measuring packs tabs into rows by header text
 * width, reserves room on the first row for the host's side buttons, then spreads the leftover
 * width evenly across each row. Once a press on a tab moves past the system drag distance, the
 * panel captures the mouse, copies the tab order into PreviewOrder and lays out from that list
 * instead of Children. Each move keeps the dragged tab under the pointer; crossing a neighbour's
 * midpoint reorders the preview and animates every tab from its old bounds to its new ones.
 * Releasing the button commits the preview index through the host reorder action, while Escape or
 * lost capture passes the press-time index instead. After every arrange, each tab gets the tab
 * that directly follows it in its row through a read-only attached property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control
{
  public class ContentWrapPanel : WrapPanel
  {

    /// <summary>
    /// Width reserved for the close and split-view buttons when they are visible; the navigation
    /// buttons use a fixed 60 instead.
    /// </summary>
    private const double BUTTON_WIDTH = 30;
    /// <summary>
    /// Extra gap added to the first row's outer margins when all chrome is hidden, and to both drag
    /// insets.
    /// </summary>
    private const double HEADER_SIDE_PADDING = 2;
    /// <summary>
    /// Minimum pointer travel since the last reorder before another one is allowed, so a swap that
    /// lands a neighbour's midpoint under the pointer does not flip straight back.
    /// </summary>
    private const double REORDER_HYSTERESIS = 5;
    private static readonly Duration TAB_TRANSITION_DURATION = new(TimeSpan.FromMilliseconds(120));

    /// <summary>
    /// Only this panel holds the key, so only UpdateSeparatorNeighbors can set the value; other
    /// code reads it through NextTabInRowProperty or GetNextTabInRow.
    /// </summary>
    private static readonly DependencyPropertyKey NextTabInRowPropertyKey =
            DependencyProperty.RegisterAttachedReadOnly(
                "NextTabInRow",
                typeof(TabItem),
                typeof(ContentWrapPanel),
                new PropertyMetadata(null));

    public static readonly DependencyProperty NextTabInRowProperty =
        NextTabInRowPropertyKey.DependencyProperty;

    /// <summary>
    /// The two transforms are kept as named objects so animations can be started on them after the
    /// group is assigned; the group applies Scale before Translation.
    /// </summary>
    private sealed class TabTransforms
    {
      public ScaleTransform Scale { get; } = new(1, 1);
      public TranslateTransform Translation { get; } = new();
    }

    /// <summary>
    /// PressedTab is set on every qualifying press, even if it never becomes a drag; DraggedTab is
    /// set only once BeginDrag succeeds.
    /// </summary>
    private TabItem PressedTab;
    private TabItem DraggedTab;
    /// <summary>
    /// The generation lets a late animation-completion callback from an earlier drag see that a
    /// newer press or drag has taken over, and leave z-order alone.
    /// </summary>
    private TabItem ElevatedTab;
    private Action<TabItem, int> DragReorderAction;
    /// <summary>
    /// Non-null only while dragging; its presence switches both OrderedTabItems and ArrangeOverride
    /// to the preview order.
    /// </summary>
    private List<TabItem> PreviewOrder;
    private Point PressPosition;
    /// <summary>
    /// Where the tab was grabbed, as fractions of its width and height in 0 to 1, so the same point
    /// stays under the pointer even while the tab is scaled.
    /// </summary>
    private Point GrabRatio = new(0.5, 0.5);
    private Point LastPointerPosition;
    private Point LastReorderPosition;
    /// <summary>
    /// -1 means no drag or pending press.
    /// </summary>
    private int OriginalIndex = -1;
    private int DragGeneration;
    private int ElevatedGeneration;
    private bool IsDragging;
    private bool IsEscapeHandlerAttached;

    /// <summary>
    /// The transforms currently installed on tabs, keyed by tab; entries are replaced whenever a
    /// new transform group is built.
    /// </summary>
    private readonly Dictionary<TabItem, TabTransforms> WorkingTransforms = [];

    public ContentWrapPanel()
    {
      AllowDrop = true;
      // Preview (tunnelling) events reach the panel before the tab items inside it, so a press or
      // move is seen even if a tab handles it.
      PreviewMouseLeftButtonDown += ContentWrapPanelPreviewMouseLeftButtonDown;
      PreviewMouseMove += ContentWrapPanelPreviewMouseMove;
      PreviewMouseLeftButtonUp += ContentWrapPanelPreviewMouseLeftButtonUp;
      // Capture is taken in BeginDrag; losing it ends an active drag as a cancel.
      LostMouseCapture += ContentWrapPanelLostMouseCapture;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
      // The returned width is always the full available width; only the height depends on the
      // tabs.
      var size = new Size() { Width = availableSize.Width };
      var maxHeight = 0D;
      double rowsWidth = 0D;
      var rows = new List<List<Tuple<double, TabItem>>>(1)
      {
        new() // First row
      };

      var (buttonWidth, navButtonWidth, splitViewButtonWidth) = HeaderChromeWidths();
      // With every header chrome element hidden, reserve a small inset instead of the button widths.
      var hiddenHeaderInset = ReserveHeaderSidePaddingWhenChromeHidden && navButtonWidth + splitViewButtonWidth + buttonWidth == 0 ? 4 : 0;

      // Tabs are packed greedily in OrderedTabItems order, so during a drag the preview order
      // decides the rows.
      foreach (var child in OrderedTabItems())
      {
        double tabWidth = 0;
        if (child.Header is ITabHeader header)
        {
          // Natural width is the header text measured at size 12 plus a fixed 48; a tab whose
          // Header is not ITabHeader starts at 0 and gets width only from the even share.
          tabWidth = ViewUtils.TextWidth(header.TabName(), child.FontFamily, child.FontStyle,
            child.FontWeight, child.FontStretch, 12) + 48;
        }

        // The chrome width is subtracted only while the first row is still being filled; every
        // later row can use the full width.
        double currentRowSideReservation = rows.Count == 1
            ? navButtonWidth + splitViewButtonWidth + buttonWidth + hiddenHeaderInset
            : 0;

        // Example: width 400 with close, navigation and split view all visible reserves 120, so
        // the first row accepts tabs while the running width plus the next tab stays within 279.5.
        if (rowsWidth + tabWidth > availableSize.Width - 0.5 - currentRowSideReservation) //Current line overflow, start a new line
        {
          var newRow = new List<Tuple<double, TabItem>> { new(tabWidth, child) };
          rows.Add(newRow);

          // The overflowing tab opens the new row, so the running width restarts at that tab's own
          // width; a tab wider than the whole row still sits alone on its own row.
          rowsWidth = tabWidth;
        }
        else // Still room in this line
        {
          rows.Last().Add(new Tuple<double, TabItem>(tabWidth, child));
          rowsWidth += tabWidth;
        }
      }

      for (int i = 0; i < rows.Count; i++)
      {
        var row = rows[i];

        double rowWidth = 0;
        foreach (var item in row)
        {
          rowWidth += item.Item1;
        }

        double rowSideReservation = i == 0
            ? navButtonWidth + splitViewButtonWidth + buttonWidth + hiddenHeaderInset
            : 0;

        // Example: width 400, spacing 1, reservation 120 and tabs of 80 and 100 leave (400 - 1 -
        // 120 - 180) / 2 = 49.5 each, giving 129.5 and 149.5. The share goes negative when the
        // tabs already exceed the row.
        var evenTabWidth = ((availableSize.Width - RowWidthSpacing - rowSideReservation - rowWidth) / row.Count);

        foreach (var item in row)
        {
          // Only the first row's outer tabs carry the chrome widths as margins, keeping tab text
          // clear of the buttons; a row with a single tab gets both margins.
          var leftMargin = i == 0 && row.IndexOf(item) == 0 ? buttonWidth + navButtonWidth + (hiddenHeaderInset > 0 ? HEADER_SIDE_PADDING : 0) : 0;
          var rightMargin = i == 0 && row.IndexOf(item) == row.Count - 1 ? splitViewButtonWidth + (hiddenHeaderInset > 0 ? HEADER_SIDE_PADDING : 0) : 0;

          // Margins are added because Measure includes them in the desired size; a non-positive
          // stretched width is raised to 1.
          var width = (item.Item1 + evenTabWidth > 0 ? item.Item1 + evenTabWidth : 1) + leftMargin + rightMargin;
          item.Item2.Margin = new Thickness(leftMargin, 0, rightMargin, 0);
          item.Item2.Measure(new Size(width, availableSize.Height));
          var desiredSize = item.Item2.DesiredSize;

          maxHeight = Math.Max(desiredSize.Height, maxHeight);
        }
      }

      // Every row is given the height of the tallest tab overall.
      size.Height += rows.Count * maxHeight;

      return size;
    }

    /// <summary>
    /// Outside a drag the base WrapPanel arranges Children in their own order. During a drag the
    /// tabs are wrapped manually in preview order, each at its desired width, with each line as
    /// tall as its tallest tab.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
      if (PreviewOrder == null)
      {
        var normalSize = base.ArrangeOverride(finalSize);
        UpdateSeparatorNeighbors();
        return normalSize;
      }

      var children = OrderedTabItems().Cast<UIElement>().ToList();
      double top = 0;
      double lineWidth = 0;
      double maxHeight = 0;
      int lineStart = 0;

      for (int index = 0; index < children.Count; index++)
      {
        var child = children[index];
        var desired = child.DesiredSize;
        // The lineWidth check lets an over-wide tab take a line on its own instead of producing an
        // empty line.
        if (lineWidth > 0 && lineWidth + desired.Width > finalSize.Width)
        {
          ArrangeLine(children, lineStart, index, top, maxHeight);
          top += maxHeight;
          lineStart = index;
          lineWidth = 0;
          maxHeight = 0;
        }

        lineWidth += desired.Width;
        maxHeight = Math.Max(maxHeight, desired.Height);
      }

      ArrangeLine(children, lineStart, children.Count, top, maxHeight);
      UpdateSeparatorNeighbors();

      return finalSize;
    }

    /// <summary>
    /// Places children in the range start up to, but not including, end from left 0, each at its
    /// desired width and the shared line height.
    /// </summary>
    private static void ArrangeLine(
        List<UIElement> children,
        int start,
        int end,
        double top,
        double height)
    {
      double left = 0;
      for (int index = start; index < end; index++)
      {
        var child = children[index];
        child.Arrange(new Rect(left, top, child.DesiredSize.Width, height));
        left += child.DesiredSize.Width;
      }
    }

    /// <summary>
    /// Tab items only; any other child type is skipped in both orders.
    /// </summary>
    private IEnumerable<TabItem> OrderedTabItems()
    {
      return PreviewOrder != null ? PreviewOrder : Children.OfType<TabItem>();
    }

    /// <summary>
    /// Whether a small inset is reserved at the strip edges when all header chrome is hidden.
    /// </summary>
    protected virtual bool ReserveHeaderSidePaddingWhenChromeHidden => true;

    /// <summary>
    /// Device-independent spacing subtracted from the row width when spreading tabs.
    /// </summary>
    protected virtual double RowWidthSpacing => 1;

    /// <summary>
    /// Device-independent widths of the visible side chrome: close button, navigation buttons
    /// and split view button.
    /// </summary>
    protected virtual (double CloseButtonWidth, double NavigationButtonsWidth, double SplitViewButtonWidth) HeaderChromeWidths()
    {
      var contentController = this.VisualUpwardSearch<ContentController>();
      if (contentController == null)
      {
        // Without a ContentController above the panel no chrome space is reserved.
        return (0D, 0D, 0D);
      }

      return
      (
        contentController.CloseBtnVisibility == Visibility.Visible ? BUTTON_WIDTH : 0D,
        contentController.NavigationButtonsVisibility == Visibility.Visible ? 60D : 0D,
        contentController.SplitViewButtonVisibility == Visibility.Visible ? BUTTON_WIDTH : 0D
      );
    }

    /// <summary>
    /// Side insets for the first row, in device-independent pixels, that keep the dragged tab
    /// clear of the header chrome.
    /// </summary>
    protected virtual (double Left, double Right) FirstRowDragInsets()
    {
      var (closeButtonWidth, navigationButtonsWidth, splitViewButtonWidth) = HeaderChromeWidths();

      // Example: with every button visible this gives (30 + 60 + 2, 30 + 2) = (92, 32).
      return (closeButtonWidth + navigationButtonsWidth + HEADER_SIDE_PADDING, splitViewButtonWidth + HEADER_SIDE_PADDING);
    }

    /// <summary>
    /// The host reorder operation is looked up at drag time rather than captured on attach.
    /// </summary>
    protected virtual Action<TabItem, int> GetReorderAction()
    {
      // Null when there is no host, which makes BeginDrag refuse to start.
      return this.VisualUpwardSearch<ContentController>() is { } host ? host.ReorderContentTab : null;
    }

    #region Event Handlers
    private void ContentWrapPanelPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // Clears z-order, elevation and transforms left from an earlier drag animation, so a new
      // press starts from a plain layout even if that animation is still running.
      ResetTabZOrder();
      ElevatedTab = null;
      ElevatedGeneration = 0;
      ResetTransforms();
      ClearPendingDrag();

      // Presses on a Button inside the strip, such as a tab's close button, never start a drag.
      if (e.OriginalSource is not DependencyObject source ||
          source.VisualUpwardSearch<Button>() != null)
      {
        return;
      }

      var tab = FindTabItem(source);
      TabControl tabControl;
      // A strip with fewer than two items has nothing to reorder, so no press is recorded.
      if (tab == null ||
          (tabControl = GetTabControl()) == null ||
          tabControl.Items.Count < 2)
      {
        return;
      }

      PressedTab = tab;
      PressPosition = e.GetPosition(this);
      // Example: pressing 30 units into a tab 120 wide gives a horizontal ratio of 0.25.
      var grabPoint = e.GetPosition(tab);
      GrabRatio = new Point(
        Ratio(grabPoint.X, tab.ActualWidth),
        Ratio(grabPoint.Y, tab.ActualHeight));
    }

    private void ContentWrapPanelPreviewMouseMove(object sender, MouseEventArgs e)
    {
      var pointer = e.GetPosition(this);

      if (!IsDragging)
      {
        if (PressedTab == null || e.LeftButton != MouseButtonState.Pressed)
        {
          ClearPendingDrag();
          return;
        }

        var delta = pointer - PressPosition;
        // The drag starts as soon as either axis reaches the system drag distance; it waits only
        // while both are below it.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
          return;
        }

        if (!BeginDrag(pointer))
        {
          ClearPendingDrag();
          return;
        }
      }

      // A button released without the up event reaching the panel still commits the drag here.
      if (e.LeftButton != MouseButtonState.Pressed)
      {
        EndDrag(commit: true);
        return;
      }

      LastPointerPosition = pointer;
      UpdateDraggedPosition(pointer);
      UpdatePreviewOrder(pointer);
      // Marking the move handled keeps the tab items from reacting to the pointer while a drag is
      // active.
      e.Handled = true;
    }

    private void ContentWrapPanelPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      if (!IsDragging)
      {
        ClearPendingDrag();
        return;
      }

      // The release point is applied first, so a final movement since the last move event still
      // counts toward the position and the order.
      LastPointerPosition = e.GetPosition(this);
      UpdateDraggedPosition(LastPointerPosition);
      UpdatePreviewOrder(LastPointerPosition);
      EndDrag(commit: true);
      e.Handled = true;
    }

    /// <summary>
    /// EndDrag sets IsDragging to false before it releases capture, so the capture loss it causes
    /// itself only clears the pending press.
    /// </summary>
    private void ContentWrapPanelLostMouseCapture(object sender, MouseEventArgs e)
    {
      if (IsDragging)
      {
        EndDrag(commit: false);
      }
      else
      {
        ClearPendingDrag();
      }
    }

    /// <summary>
    /// PreProcessInput is application-wide, so Escape is seen wherever keyboard focus is; the
    /// handler is attached only while a drag is active.
    /// </summary>
    private void ContentWrapPanelPreProcessInput(object sender, PreProcessInputEventArgs e)
    {
      if (IsDragging &&
          e.StagingItem.Input is KeyEventArgs key &&
          key.RoutedEvent == Keyboard.PreviewKeyDownEvent &&
          key.Key == Key.Escape)
      {
        // Cancellation restores the press-time order.
        key.Handled = true;
        EndDrag(commit: false);
      }
    }
    #endregion

    #region Reordering Methods
    private bool BeginDrag(Point pointer)
    {
      // Any missing piece makes the drag fail, and the caller then clears the pending press.
      if (PressedTab is not { } tab ||
          GetTabControl() is not { } tabControl ||
          GetReorderAction() is not { } reorderAction)
      {
        return false;
      }

      var originalIndex = tabControl.Items.IndexOf(tab);
      // Capture is taken before any drag state is set, so a refused capture leaves nothing to
      // undo.
      if (originalIndex < 0 || !Mouse.Capture(this, CaptureMode.Element))
      {
        return false;
      }

      DraggedTab = tab;
      DragReorderAction = reorderAction;
      PreviewOrder = [.. tabControl.Items.OfType<TabItem>()];
      OriginalIndex = originalIndex;
      LastPointerPosition = pointer;
      // Starting from the press point makes the first reorder also wait for REORDER_HYSTERESIS of
      // travel.
      LastReorderPosition = PressPosition;
      IsDragging = true;
      AttachEscapeHandler();
      ElevatedTab = tab;
      // Every drag gets a new generation, which invalidates completion callbacks from earlier
      // drags.
      ElevatedGeneration = ++DragGeneration;
      KeepDraggedTabOnTop();
      // Initially only the translation moves the tab; its transform origin is the grab point.
      CreateDraggedTransforms(pointer, scaleX: 1);
      return true;
    }

    private void UpdatePreviewOrder(Point pointer)
    {
      if (DraggedTab is not { } draggedTab || PreviewOrder == null)
      {
        return;
      }

      // The target is computed from the tabs' current layout positions, before the preview list
      // changes.
      var targetIndex = FindTargetIndex(pointer);
      var sourceIndex = PreviewOrder.IndexOf(draggedTab);
      if (targetIndex < 0 || targetIndex == sourceIndex)
      {
        return;
      }

      var reorderDistance = pointer - LastReorderPosition;
      if (reorderDistance.Length < REORDER_HYSTERESIS)
      {
        return;
      }

      // Bounds are taken as seen, transforms included, before the order changes; ApplyFlip then
      // animates each tab from there to its new layout slot.
      var oldBounds = CaptureVisualBounds();
      ResetTransforms();
      PreviewOrder.Remove(draggedTab);
      // FindTargetIndex counts positions among the other tabs, which matches the list once the
      // dragged tab is removed. Example: for A B C D with B dragged and target 2, the result is A
      // C B D.
      targetIndex = Math.Max(0, Math.Min(targetIndex, PreviewOrder.Count));
      PreviewOrder.Insert(targetIndex, draggedTab);
      LastReorderPosition = pointer;

      InvalidateMeasure();
      InvalidateArrange();
      // Layout runs synchronously so GetLayoutBounds in ApplyFlip reads the new slots.
      UpdateLayout();
      KeepDraggedTabOnTop();
      ApplyFlip(oldBounds, keepDraggedUnderPointer: true);
    }

    /// <summary>
    /// Returns a position among the tabs other than the dragged one. Tabs with no size are skipped;
    /// if every other tab has no size, the dragged tab's current index is returned, which means no
    /// move.
    /// </summary>
    private int FindTargetIndex(Point pointer)
    {
      if (DraggedTab is not { } draggedTab || PreviewOrder == null)
      {
        return -1;
      }

      var others = PreviewOrder
        .Where(tab => !ReferenceEquals(tab, draggedTab))
        .ToList();
      if (others.Count == 0)
      {
        return 0;
      }

      var allSlots = others
        .Select((tab, index) =>
        {
          var bounds = GetLayoutBounds(tab);
          return (Bounds: bounds, Center: bounds.Top + bounds.Height / 2, Index: index);
        })
        .Where(slot => slot.Bounds.Width > 0 && slot.Bounds.Height > 0)
        .ToList();
      if (allSlots.Count == 0)
      {
        return PreviewOrder.IndexOf(draggedTab);
      }

      var working = WorkingTransforms.TryGetValue(draggedTab, out var workingTransform)
        ? workingTransform
        : null;
      // The current horizontal scale is included so a tab that is still shrinking or growing is
      // judged by its visible width.
      var dragWidth = draggedTab.ActualWidth * (working?.Scale.ScaleX ?? 1);
      var dragHeight = draggedTab.ActualHeight;
      // Example: pointer x 200, grab ratio 0.25 and width 120 put the centre at 200 + 0.25 * 120 =
      // 230.
      var draggedCenter = new Point(
        pointer.X + (0.5 - GrabRatio.X) * dragWidth,
        pointer.Y + (0.5 - GrabRatio.Y) * dragHeight);

      // The target row is the one whose vertical centre is nearest the dragged centre; slots
      // within 1 unit of that centre count as the same row.
      var targetRowY = allSlots
        .OrderBy(slot => Math.Abs(slot.Center - draggedCenter.Y))
        .First()
        .Center;

      var targetRow = allSlots
        .Where(slot => Math.Abs(slot.Center - targetRowY) <= 1)
        .OrderBy(slot => slot.Bounds.Left)
        .ToList();

      foreach (var slot in targetRow)
      {
        // The first slot whose horizontal midpoint lies right of the dragged centre is where the
        // tab is inserted.
        if (draggedCenter.X < slot.Bounds.Left + slot.Bounds.Width / 2)
        {
          return slot.Index;
        }
      }

      // Past every midpoint in the row, the tab goes after that row's last tab.
      return targetRow.Last().Index + 1;
    }

    private void EndDrag(bool commit)
    {
      if (!IsDragging)
      {
        return;
      }

      // Fields are copied first because the steps below clear them before they are used.
      var draggedTab = DraggedTab;
      var elevatedTab = ElevatedTab;
      var elevatedGeneration = ElevatedGeneration;
      var reorderAction = DragReorderAction;
      var targetIndex = draggedTab != null && PreviewOrder != null
        ? PreviewOrder.IndexOf(draggedTab)
        : OriginalIndex;
      // Bounds are taken while the preview layout and the drag transforms are still in place, so
      // tabs animate from where the user last saw them.
      var oldBounds = CaptureVisualBounds();

      // IsDragging is cleared before capture is released so the resulting LostMouseCapture does
      // not end the drag a second time.
      IsDragging = false;
      DetachEscapeHandler();
      ResetTransforms();
      // The preview is dropped before the host call and relayout, so arrangement returns to
      // Children in the order the host leaves them.
      PreviewOrder = null;
      if (draggedTab != null && reorderAction != null)
      {
        // A cancel still calls the host, passing the original index so the press-time order is
        // restored.
        reorderAction(draggedTab, commit ? targetIndex : OriginalIndex);
      }
      InvalidateMeasure();
      InvalidateArrange();
      UpdateLayout();
      if (Mouse.Captured == this)
      {
        Mouse.Capture(null);
      }
      ClearPendingDrag();
      // The dragged tab keeps its top z-index until the flip completes, then RestoreElevatedTab
      // drops it, provided no newer press or drag has taken over.
      ApplyFlip(oldBounds, keepDraggedUnderPointer: false, completed: () =>
        RestoreElevatedTab(elevatedTab, elevatedGeneration));
      // Only the dictionary is emptied; the transform groups stay on the tabs, and their
      // animations keep running, until the next ResetTransforms.
      WorkingTransforms.Clear();
    }

    /// <summary>
    /// Tab bounds in panel coordinates, render transforms included; zero-size tabs are left out and
    /// so get no animation.
    /// </summary>
    private Dictionary<TabItem, Rect> CaptureVisualBounds()
    {
      var bounds = new Dictionary<TabItem, Rect>();
      foreach (var tab in OrderedTabItems())
      {
        if (tab.ActualWidth <= 0 || tab.ActualHeight <= 0)
        {
          continue;
        }

        try
        {
          bounds[tab] = tab.TransformToAncestor(this)
            .TransformBounds(new Rect(0, 0, tab.ActualWidth, tab.ActualHeight));
        }
        catch (InvalidOperationException)
        {
          // TransformToAncestor throws when the tab is not a visual descendant of this panel; the
          // untransformed layout slot is used instead.
          bounds[tab] = GetLayoutBounds(tab);
        }
      }

      return bounds;
    }

    private void ResetTransforms()
    {
      WorkingTransforms.Clear();
      foreach (var tab in OrderedTabItems())
      {
        tab.RenderTransform = Transform.Identity;
        tab.RenderTransformOrigin = new Point(0, 0);
      }
    }

    /// <summary>
    /// For each tab with old and new bounds, the scale starts at the old-to-new width ratio,
    /// clamped to 0.1 to 10, and eases to 1. The translation starts at the old-minus-new offset and
    /// eases to 0. Example: a tab moved from left 100 to left 220 starts 120 units to the left.
    /// While dragging, the dragged tab gets only the scale animation; its translation keeps
    /// following the pointer.
    /// </summary>
    private void ApplyFlip(Dictionary<TabItem, Rect> oldBounds, bool keepDraggedUnderPointer, Action completed = null)
    {
      var completedRaised = false;
      foreach (var tab in OrderedTabItems())
      {
        if (!oldBounds.TryGetValue(tab, out var previousBounds))
        {
          continue;
        }

        var newBounds = GetLayoutBounds(tab);
        if (newBounds.Width <= 0 || newBounds.Height <= 0)
        {
          continue;
        }

        var scaleX = Math.Max(0.1, Math.Min(10, previousBounds.Width / newBounds.Width));
        if (keepDraggedUnderPointer && ReferenceEquals(tab, DraggedTab))
        {
          CreateDraggedTransforms(LastPointerPosition, scaleX);
        }
        else
        {
          CreateWorkingTransforms(
            tab,
            origin: new Point(0, 0),
            scaleX,
            translateX: previousBounds.Left - newBounds.Left,
            translateY: previousBounds.Top - newBounds.Top);
        }

        var transforms = WorkingTransforms[tab];
        var scaleAnimation = CreateAnimation(scaleX, 1);
        // The callback is attached to the first scale animation only; all animations share one
        // duration, so it fires when the flip ends. With no animated tab it is called directly at
        // the end.
        if (completed != null && !completedRaised)
        {
          completedRaised = true;
          scaleAnimation.Completed += (_, _) => completed();
        }

        // The base value is set to the final value because FillBehavior.Stop drops the animated
        // value when it ends.
        transforms.Scale.ScaleX = 1;
        transforms.Scale.BeginAnimation(
          ScaleTransform.ScaleXProperty,
          scaleAnimation,
          HandoffBehavior.SnapshotAndReplace);

        if (!keepDraggedUnderPointer || !ReferenceEquals(tab, DraggedTab))
        {
          var xAnimation = CreateAnimation(transforms.Translation.X, 0);
          var yAnimation = CreateAnimation(transforms.Translation.Y, 0);
          transforms.Translation.X = 0;
          transforms.Translation.Y = 0;
          transforms.Translation.BeginAnimation(
            TranslateTransform.XProperty,
            xAnimation,
            HandoffBehavior.SnapshotAndReplace);
          transforms.Translation.BeginAnimation(
            TranslateTransform.YProperty,
            yAnimation,
            HandoffBehavior.SnapshotAndReplace);
        }
      }

      if (keepDraggedUnderPointer)
      {
        KeepDraggedTabOnTop();
      }

      if (completed != null && !completedRaised)
      {
        completed();
      }
    }

    /// <summary>
    /// The origin at the grab ratio keeps the grabbed point fixed while the tab's scale animates.
    /// </summary>
    private void CreateDraggedTransforms(Point pointer, double scaleX)
    {
      if (DraggedTab is not { } tab)
      {
        return;
      }

      CreateWorkingTransforms(tab, GrabRatio, scaleX, translateX: 0, translateY: 0);
      UpdateDraggedPosition(pointer);
    }

    private void CreateWorkingTransforms(
        TabItem tab,
        Point origin,
        double scaleX,
        double translateX,
        double translateY)
    {
      var transforms = new TabTransforms();
      transforms.Scale.ScaleX = scaleX;
      transforms.Translation.X = translateX;
      transforms.Translation.Y = translateY;

      var group = new TransformGroup();
      group.Children.Add(transforms.Scale);
      group.Children.Add(transforms.Translation);
      tab.RenderTransformOrigin = origin;
      tab.RenderTransform = group;
      WorkingTransforms[tab] = transforms;
    }

    /// <summary>
    /// Moves the dragged tab so the grab point sits on the pointer, clamped to keep the whole tab
    /// inside the panel and, in the first row, clear of the chrome. Example: width 120, grab ratio
    /// 0.25, panel width 600 and insets (92, 32) give a horizontal range from 122 to 478; a pointer
    /// at 50 is held at 122, so the tab's left edge sits at 92.
    /// </summary>
    private void UpdateDraggedPosition(Point pointer)
    {
      if (DraggedTab is not { } draggedTab ||
          !WorkingTransforms.TryGetValue(draggedTab, out var transforms))
      {
        return;
      }

      var visualWidth = draggedTab.ActualWidth * transforms.Scale.ScaleX;
      var visualHeight = draggedTab.ActualHeight * transforms.Scale.ScaleY;
      var minY = GrabRatio.Y * visualHeight;
      var maxY = ActualHeight - (1 - GrabRatio.Y) * visualHeight;
      var targetY = ClampToRange(pointer.Y, minY, maxY);
      // The horizontal insets only apply while the dragged tab is within the first row.
      var firstRowHeight = draggedTab.ActualHeight;
      var isFirstRow = targetY - GrabRatio.Y * visualHeight < firstRowHeight;
      var (leftInset, rightInset) = isFirstRow ? FirstRowDragInsets() : (0D, 0D);
      var minX = leftInset + GrabRatio.X * visualWidth;
      var maxX = ActualWidth - rightInset - (1 - GrabRatio.X) * visualWidth;
      var draggedCenter = new Point(ClampToRange(pointer.X, minX, maxX), targetY);

      var layout = GetLayoutBounds(draggedTab);
      var layoutAnchor = new Point(
        layout.Left + GrabRatio.X * layout.Width,
        layout.Top + GrabRatio.Y * layout.Height);
      // The translation is the gap between the grab point's target and where that point lies in
      // the tab's layout slot.
      transforms.Translation.X = draggedCenter.X - layoutAnchor.X;
      transforms.Translation.Y = draggedCenter.Y - layoutAnchor.Y;
      KeepDraggedTabOnTop();
    }

    private static DoubleAnimation CreateAnimation(double from, double to)
    {
      return new DoubleAnimation
      {
        From = from,
        To = to,
        Duration = TAB_TRANSITION_DURATION,
        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        FillBehavior = FillBehavior.Stop
      };
    }

    /// <summary>
    /// Leaves PreviewOrder, IsDragging and the elevation fields untouched.
    /// </summary>
    private void ClearPendingDrag()
    {
      PressedTab = null;
      DraggedTab = null;
      DragReorderAction = null;
      OriginalIndex = -1;
    }

    private void AttachEscapeHandler()
    {
      // Detaching first means the handler is never added twice.
      DetachEscapeHandler();
      InputManager.Current.PreProcessInput += ContentWrapPanelPreProcessInput;
      IsEscapeHandlerAttached = true;
    }

    private void DetachEscapeHandler()
    {
      if (IsEscapeHandlerAttached)
      {
        InputManager.Current.PreProcessInput -= ContentWrapPanelPreProcessInput;
        IsEscapeHandlerAttached = false;
      }
    }

    private void KeepDraggedTabOnTop()
    {
      // Other tabs lose any z-index they carry, and the dragged tab is given the highest possible
      // value so it draws over its neighbours.
      foreach (var tab in Children.OfType<TabItem>())
      {
        if (!ReferenceEquals(tab, DraggedTab) && Panel.GetZIndex(tab) != 0)
        {
          tab.ClearValue(Panel.ZIndexProperty);
        }
      }

      if (DraggedTab != null)
      {
        Panel.SetZIndex(DraggedTab, int.MaxValue);
      }
    }

    private void ResetTabZOrder()
    {
      foreach (var tab in Children.OfType<TabItem>())
      {
        tab.ClearValue(Panel.ZIndexProperty);
      }
    }

    /// <summary>
    /// Resets z-order only if the elevated tab and generation still match what the caller expects;
    /// a newer press clears them and a newer drag advances the generation, so a late callback does
    /// nothing.
    /// </summary>
    private void RestoreElevatedTab(TabItem expectedTab = null, int? expectedGeneration = null)
    {
      if (ElevatedTab != null &&
          (expectedTab == null || ReferenceEquals(ElevatedTab, expectedTab)) &&
          (!expectedGeneration.HasValue || ElevatedGeneration == expectedGeneration.Value))
      {
        ResetTabZOrder();
        ElevatedTab = null;
        ElevatedGeneration = 0;
      }
    }

    private static double Ratio(double value, double length)
    {
      // A length of zero or less gives the middle, 0.5.
      return length <= 0 ? 0.5 : Math.Max(0, Math.Min(1, value / length));
    }

    private static double ClampToRange(double value, double minimum, double maximum)
    {
      // When the range is empty, because the tab is wider than the allowed span, the midpoint is
      // used. Example: a minimum of 122 and a maximum of 100 give 111.
      return maximum < minimum ? (minimum + maximum) / 2 : Math.Max(minimum, Math.Min(maximum, value));
    }

    private static Rect GetLayoutBounds(TabItem tab)
    {
      // The layout slot offset, ignoring render transforms.
      var offset = VisualTreeHelper.GetOffset(tab);
      return new Rect(offset.X, offset.Y, tab.ActualWidth, tab.ActualHeight);
    }

    private static TabItem FindTabItem(DependencyObject element)
    {
      // An element from a TabItem's template reaches the tab through TemplatedParent; anything
      // else is found by searching upward.
      return (element as FrameworkElement)?.TemplatedParent as TabItem ??
          element.VisualUpwardSearch<TabItem>();
    }

    /// <summary>
    /// Resolves the owning <see cref="TabControl"/> of this strip.
    /// </summary>
    protected virtual TabControl GetTabControl()
    {
      return (Parent as FrameworkElement)?.TemplatedParent as TabControl ??
          ((Parent as Border)?.Parent is FrameworkElement host ? host.TemplatedParent as TabControl : null);
    }
    #endregion

    /// <summary>
    /// Gets the visible tab that directly follows the given tab in the same row, if any.
    /// </summary>
    /// <param name="element"></param>
    /// <returns></returns>
    public static TabItem GetNextTabInRow(DependencyObject element) =>
      (TabItem)element.GetValue(NextTabInRowProperty);

    /// <summary>
    /// Walks the tabs in reverse order so each tab already knows the tab that follows it. The
    /// following tab is kept only when both are visible with a size, share a top within 0.5, and
    /// touch within 1 unit, so a row's last tab gets null. Collapsed tabs are cleared and passed
    /// over; a Hidden tab still takes the following position but always gives its neighbour null.
    /// </summary>
    private void UpdateSeparatorNeighbors()
    {
      TabItem nextVisibleItem = null;
      var nextVisibleBounds = Rect.Empty;

      foreach (var item in OrderedTabItems().Reverse())
      {
        if (item.Visibility == Visibility.Collapsed)
        {
          item.ClearValue(NextTabInRowPropertyKey);
          continue;
        }

        var bounds = GetLayoutBounds(item);
        var candidate = item.Visibility == Visibility.Visible &&
                        nextVisibleItem?.Visibility == Visibility.Visible &&
                        bounds.Width > 0 &&
                        bounds.Height > 0 &&
                        nextVisibleBounds.Width > 0 &&
                        nextVisibleBounds.Height > 0 &&
                        Math.Abs(bounds.Top - nextVisibleBounds.Top) < 0.5 &&
                        Math.Abs(bounds.Right - nextVisibleBounds.Left) < 1
          ? nextVisibleItem
          : null;

        // The value is written only when it changes, so no needless change notifications are
        // raised.
        if (!ReferenceEquals(GetNextTabInRow(item), candidate))
        {
          item.SetValue(NextTabInRowPropertyKey, candidate);
        }

        nextVisibleItem = item;
        nextVisibleBounds = bounds;
      }
    }

    protected override void OnVisualChildrenChanged(
        DependencyObject visualAdded,
        DependencyObject visualRemoved)
    {
      base.OnVisualChildrenChanged(visualAdded, visualRemoved);
      if (visualRemoved is TabItem removedItem)
      {
        // A removed tab has its neighbour reference cleared so it keeps no stale neighbour.
        removedItem.ClearValue(NextTabInRowPropertyKey);
      }
    }
  }
}
