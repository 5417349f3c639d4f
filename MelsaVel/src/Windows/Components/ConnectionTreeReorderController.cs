/*
 * Turns a left-button press on a connection or group row of a WPF TreeView into a drag that either
 * reorders items within their source or hands them to another source. A press only records a
 * candidate; once the pointer passes the system drag distance, the tree captures the mouse and
 * ghost copies of the dragged headers are drawn on an overlay canvas. Each move then collects the
 * visible rows, computes a layout with the dragged rows removed, resolves the nearest drop slot,
 * and slides the other rows to open a gap there. A timer auto-scrolls near the top and bottom
 * edges and re-runs the same update. On release, the chosen slot goes to ConnectionService within
 * the same source, or to a confirmation flow when the host reported another source under the
 * pointer, while window events, right clicks, keys, outside clicks and expand or collapse all
 * route to Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;

namespace MelsaVel.Source.Windows.Components
{
    // Owns pointer-driven ordering for a ConnectionTreeView.  A press is only a candidate; drag becomes
    // active after a real pointer movement.
    internal sealed class ConnectionTreeReorderController : IDisposable
    {
        /// <summary>
        /// Ghosts are at least this wide unless the overlay is narrower, in which case
        /// GetGhostWidth lowers the minimum to the widest allowed ghost.
        /// </summary>
        private const double DragGhostMinimumWidth = 120;
        /// <summary>
        /// Added to the right edge of the rightmost cloned icon or name, so a name ending at x=80
        /// gives 92, which the 120 px minimum then raises to 120.
        /// </summary>
        private const double DragGhostContentPadding = 12;
        /// <summary>
        /// Subtracted from the overlay width to get the widest ghost: a 100 px overlay allows 92
        /// px, and that also lowers the 120 px minimum to 92.
        /// </summary>
        private const double DragViewportInset = 8;
        /// <summary>
        /// Height of the band at the top and bottom of the overlay that triggers auto-scroll,
        /// reduced to a third of the overlay height when the overlay is shorter than 144 px.
        /// </summary>
        private const double AutoScrollEdgeSize = 48;
        /// <summary>
        /// Per-tick step at the inner edge of that band, growing linearly to AutoScrollMaximumStep
        /// at the overlay edge and beyond it.
        /// </summary>
        private const double AutoScrollMinimumStep = 2;
        private const double AutoScrollMaximumStep = 12;

        private readonly Window owner;
        private readonly TreeView treeView;
        private readonly Canvas overlay;
        /// <summary>
        /// Queried on press and on every move; a false answer keeps a press from becoming a
        /// candidate and cancels a running gesture.
        /// </summary>
        private readonly Func<bool> canStartDrag;
        private readonly Func<long> getRevision;
        /// <summary>
        /// Invoked only when a move reports a stale snapshot or a persistence failure.
        /// </summary>
        private readonly Action reloadSnapshot;
        /// <summary>
        /// Maps the pressed row's item to everything that travels with it; only Connection and
        /// ConnectionGroup entries of the answer are kept.
        /// </summary>
        private readonly Func<object, IReadOnlyList<object>> getPayload;
        /// <summary>
        /// Called once per drag, after capture is taken and the ghosts are on the overlay.
        /// </summary>
        private readonly Action notifyDragStarted;
        /// <summary>
        /// About 60 ticks per second; started by StartDrag and stopped by Cancel or by a tick that
        /// finds no drag.
        /// </summary>
        private readonly DispatcherTimer autoScrollTimer;
        /// <summary>
        /// Handler delegates are kept in fields so Dispose removes the same instances the
        /// constructor added through AddHandler.
        /// </summary>
        private readonly MouseButtonEventHandler treeMouseDownHandler;
        private readonly MouseButtonEventHandler ownerMouseDownHandler;
        private readonly KeyEventHandler ownerKeyDownHandler;
        private readonly RoutedEventHandler groupStateChangedHandler;
        private readonly System.ComponentModel.CancelEventHandler ownerClosingHandler;
        /// <summary>
        /// Filled on press and emptied by ResetCandidate; its order is getPayload's order and it is
        /// what the move calls receive.
        /// </summary>
        private readonly List<object> dragPayload = [];
        /// <summary>
        /// Keys of dragged items that have a non-blank ID; IsDraggedItem falls back to reference
        /// identity for items without one.
        /// </summary>
        private readonly HashSet<ConnectionItemKey> draggedConnectionKeys = [];
        private readonly HashSet<ConnectionItemKey> draggedGroupKeys = [];
        /// <summary>
        /// Dragged groups plus every group nested under them at any depth; rows and slots inside
        /// these groups are rejected as destinations.
        /// </summary>
        private readonly HashSet<ConnectionItemKey> invalidDestinationGroupKeys = [];
        /// <summary>
        /// Per-gesture cache of ConnectionService.IsReadOnly answers, cleared in ResetCandidate so
        /// each new press asks again.
        /// </summary>
        private readonly Dictionary<string, bool> readOnlySources = new(StringComparer.Ordinal);
        /// <summary>
        /// Normalized source ID shared by every payload item; compared with the destination to
        /// choose an in-source move or a cross-source move.
        /// </summary>
        private string dragSourceID = "local";
        /// <summary>
        /// Applies per-row vertical offsets between BeginUpdate and EndUpdate, and reports the
        /// animated offset that CollectRows subtracts to recover resting positions.
        /// </summary>
        private readonly ConnectionTreeDragPresentation presentation = new();
        private readonly List<DragGhost> dragGhosts = [];
        private Point dragStartPoint;
        /// <summary>
        /// Pointer minus the primary header's top-left at press time, which keeps the ghost under
        /// the spot where it was grabbed.
        /// </summary>
        private Vector dragGrabOffset;
        private bool isDragCandidate;
        private bool isDragging;
        /// <summary>
        /// Value of getRevision at press time, handed to the move calls as the expected revision.
        /// </summary>
        private long dragRevision;
        private FrameworkElement dragSourceHeader;
        private TreeViewItem dragSourceContainer;
        /// <summary>
        /// Ghost of the primary row; its size bounds the clamping of every ghost, and while it is
        /// null UpdateDrag does nothing.
        /// </summary>
        private FrameworkElement dragGhost;
        private Border dragCountBadge;

        // The row the preview gap currently opens above.
        private TreeViewItem previewBeforeContainer;
        /// <summary>
        /// Gap state left by the previous UpdateDrag; ResolveDropSlot hit-tests against it because
        /// the rows on screen are still displaced by that gap.
        /// </summary>
        private bool hasPreviewGap;
        private double previewGapY;
        private double previewGapHeight;
        /// <summary>
        /// Pointer, scroll offset and viewport of the last full row pass; setting resolvedPointer
        /// to null forces the next UpdateDrag to recompute.
        /// </summary>
        private Point? resolvedPointer;
        private double resolvedScrollOffset;
        private Size resolvedViewport;

        /// <summary>
        /// Slot from the last full pass; it is null over a forbidden row, beside the list or while
        /// any external target answer exists, and on release it is used as the in-source
        /// destination.
        /// </summary>
        private DropSlot dropSlot;
        private ScrollViewer scrollViewer;
        /// <summary>
        /// Last pointer in overlay coordinates, reused by the auto-scroll timer, which gets no
        /// mouse event of its own.
        /// </summary>
        private Point pointerPosition;
        private bool disposed;
        /// <summary>
        /// Another writable source that the host reported under the pointer; when set, a release
        /// moves the payload there instead of into a slot.
        /// </summary>
        private string externalDropSourceID;

        /// <summary>
        /// True from an accepted press until Cancel or release, covering both the candidate phase
        /// and the dragging phase.
        /// </summary>
        public bool IsActive => isDragCandidate || isDragging;

        // Invoked with the pointer in owner coordinates while dragging.  The host answers with the ID of
        // the source under the pointer, or null.
        public Func<Point, string> ExternalDropTarget { get; set; }
        /// <summary>
        /// Raised with the new target ID, or with null when the pointer leaves the target or the
        /// drag is cancelled; an unchanged value raises nothing.
        /// </summary>
        public event Action<string> ExternalDropTargetChanged;
        /// <summary>
        /// Raised after a confirmed move to another source, with one selection key per payload item
        /// in payload order.
        /// </summary>
        public event Action<IReadOnlyList<string>> MovedToSource;
        public ConnectionTreeReorderController(
            Window owner, TreeView treeView, Canvas overlay, Func<bool> canStartDrag, Func<long> getRevision,
            Action reloadSnapshot, Func<object, IReadOnlyList<object>> getPayload = null, Action notifyDragStarted = null)
        {
            this.owner = owner;
            this.treeView = treeView;
            this.overlay = overlay;
            this.canStartDrag = canStartDrag;
            this.getRevision = getRevision;
            this.reloadSnapshot = reloadSnapshot;
            // Without a payload provider the pressed item travels alone; without a start callback
            // nothing is notified.
            this.getPayload = getPayload ?? (item => [item]);
            this.notifyDragStarted = notifyDragStarted ?? (() => { });
            this.treeMouseDownHandler = this.TreeItemPreviewMouseLeftButtonDown;
            this.ownerMouseDownHandler = this.OwnerPreviewMouseLeftButtonDown;
            this.ownerKeyDownHandler = this.OwnerPreviewKeyDown;
            this.groupStateChangedHandler = this.GroupStateChanged;
            this.ownerClosingHandler = this.OwnerClosing;
            this.autoScrollTimer = new () { Interval = TimeSpan.FromMilliseconds(16) };
            this.autoScrollTimer.Tick += this.AutoScrollTick;
            // handledEventsToo is true, so presses that tree items already handled still reach the
            // controller.
            this.treeView.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, this.treeMouseDownHandler, true);
            this.treeView.PreviewMouseMove += this.TreePreviewMouseMove;
            this.treeView.PreviewMouseLeftButtonUp += this.TreePreviewMouseLeftButtonUp;
            this.treeView.PreviewMouseRightButtonDown += this.TreePreviewMouseRightButtonDown;
            this.treeView.LostMouseCapture += this.TreeLostMouseCapture;
            // Expand and collapse are also observed when already handled, so any change to the set
            // of visible rows ends a gesture.
            this.treeView.AddHandler(TreeViewItem.ExpandedEvent, this.groupStateChangedHandler, true);
            this.treeView.AddHandler(TreeViewItem.CollapsedEvent, this.groupStateChangedHandler, true);
            this.owner.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, this.ownerMouseDownHandler, true);
            this.owner.AddHandler(UIElement.PreviewKeyDownEvent, this.ownerKeyDownHandler, true);
            // Losing activation, a window state change, closing and unloading all abandon any
            // gesture.
            this.owner.Deactivated += this.OwnerStateChanged;
            this.owner.StateChanged += this.OwnerStateChanged;
            this.owner.Closing += this.ownerClosingHandler;
            this.owner.Unloaded += this.OwnerUnloaded;
        }

        /// <summary>
        /// Returns the controller to idle from any phase and can be called when nothing is active.
        /// Capture is released last; isDragging is already false by then, so the LostMouseCapture
        /// that follows does not re-enter Cancel.
        /// </summary>
        public void Cancel()
        {
            this.autoScrollTimer.Stop();
            this.presentation.Reset();
            this.isDragging = false;
            this.dropSlot = null;
            this.scrollViewer = null;
            this.dragGhost = null;
            this.dragGhosts.Clear();
            this.dragCountBadge = null;
            this.previewBeforeContainer = null;
            this.hasPreviewGap = false;
            this.resolvedPointer = null;
            // Removes every overlay child, which is where StartDrag put the ghosts and the count
            // badge.
            this.overlay.Children.Clear();
            // Raises ExternalDropTargetChanged with null if a target was set, so the host can drop
            // its highlight.
            this.SetExternalDropSource(null);
            this.ResetCandidate();
            if (Mouse.Captured == this.treeView)
            {
                Mouse.Capture(null);
            }
        }

        /// <summary>
        /// A second call returns at once; the first call cancels any gesture and then detaches
        /// every handler the constructor attached.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
            this.Cancel();
            this.autoScrollTimer.Tick -= this.AutoScrollTick;
            this.treeView.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, this.treeMouseDownHandler);
            this.treeView.PreviewMouseMove -= this.TreePreviewMouseMove;
            this.treeView.PreviewMouseLeftButtonUp -= this.TreePreviewMouseLeftButtonUp;
            this.treeView.PreviewMouseRightButtonDown -= this.TreePreviewMouseRightButtonDown;
            this.treeView.LostMouseCapture -= this.TreeLostMouseCapture;
            this.treeView.RemoveHandler(TreeViewItem.ExpandedEvent, this.groupStateChangedHandler);
            this.treeView.RemoveHandler(TreeViewItem.CollapsedEvent, this.groupStateChangedHandler);
            this.owner.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, this.ownerMouseDownHandler);
            this.owner.RemoveHandler(UIElement.PreviewKeyDownEvent, this.ownerKeyDownHandler);
            this.owner.Deactivated -= this.OwnerStateChanged;
            this.owner.StateChanged -= this.OwnerStateChanged;
            this.owner.Closing -= this.ownerClosingHandler;
            this.owner.Unloaded -= this.OwnerUnloaded;
        }

        /// <summary>
        /// Clears only the press-time data; ghosts, capture, timer and drop slot belong to Cancel,
        /// which calls this. A release without a drag calls it directly.
        /// </summary>
        private void ResetCandidate()
        {
            this.dragStartPoint = default;
            this.dragGrabOffset = default;
            this.dragSourceHeader = null;
            this.dragSourceContainer = null;
            this.dragPayload.Clear();
            this.draggedConnectionKeys.Clear();
            this.draggedGroupKeys.Clear();
            this.invalidDestinationGroupKeys.Clear();
            this.readOnlySources.Clear();
            this.dragSourceID = "local";
            this.isDragCandidate = false;
        }

        /// <summary>
        /// Each press first cancels any leftovers, then records a candidate only when the press
        /// lands inside the header of a connection or group row, the payload is not empty, and
        /// every item belongs to one writable source. Nothing is handled or captured here, so the
        /// TreeView still selects the row.
        /// </summary>
        private void TreeItemPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.Cancel();
                if (!this.canStartDrag())
                {
                    return;
                }

                TreeViewItem container = GetNearestContainer(e.OriginalSource as DependencyObject);
                // Section rows and any other headers never start a drag.
                if (container?.Header is not (Connection or ConnectionGroup))
                {
                    return;
                }

                FrameworkElement header = GetHeader(container);
                // Presses on the container outside PART_Header, such as the expander toggle or the
                // indent, are ignored.
                if (header == null || !IsDescendantOf(e.OriginalSource as DependencyObject, header))
                {
                    return;
                }

                List<object> payload = [.. this.getPayload(container.Header).Where(item => item is Connection or ConnectionGroup)];
                if (payload.Count == 0)
                {
                    return;
                }

                // Source IDs are normalized through SourceIdOf before comparison, so a payload
                // spanning two sources yields two entries and starts no drag.
                List<string> sources = [.. payload.Select(item => ConnectionService.SourceIdOf(item is Connection connection ? connection.SourceID : ((ConnectionGroup)item).SourceID)).Distinct(StringComparer.Ordinal)];
                if (sources.Count != 1 || this.IsReadOnlySource(sources[0]))
                {
                    return;
                }

                Point pointer = e.GetPosition(this.overlay);
                // Example: a press at (30,110) on a header whose top-left is (10,100) stores a
                // grab offset of (20,10).
                Point headerOrigin = header.TranslatePoint(default, this.overlay);
                this.dragStartPoint = pointer;
                this.dragGrabOffset = pointer - headerOrigin;
                this.dragSourceHeader = header;
                this.dragSourceContainer = container;
                this.dragPayload.AddRange(payload);
                this.dragSourceID = sources[0];
                // The lookups are built after the payload is copied in, because they read
                // dragPayload.
                this.BuildDragLookups();
                this.dragRevision = this.getRevision();
                this.isDragCandidate = true;
            }
            catch (Exception ex)
            {
                // Any exception leaves no partial candidate behind; the error is only logged.
                this.Cancel();
                AppDelegate.Logger("Connection tree mouse down error: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves below the threshold are ignored. The first move past it starts the drag, and every
        /// later move repositions the ghosts and the slot. The event is marked handled only once
        /// dragging, so the tree's own move handling is untouched before that.
        /// </summary>
        private void TreePreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (!this.IsActive)
                {
                    return;
                }

                // A button that is no longer pressed, or a host that now refuses drags, ends the
                // gesture.
                if (e.LeftButton != MouseButtonState.Pressed || !this.canStartDrag())
                {
                    this.Cancel();
                    return;
                }

                Point pointer = e.GetPosition(this.overlay);
                this.pointerPosition = pointer;
                if (!this.isDragging)
                {
                    double dx = Math.Abs(pointer.X - this.dragStartPoint.X);
                    double dy = Math.Abs(pointer.Y - this.dragStartPoint.Y);
                    // The drag starts as soon as either axis reaches the system minimum drag
                    // distance; both must stay below it to keep waiting.
                    if (dx < SystemParameters.MinimumHorizontalDragDistance && dy < SystemParameters.MinimumVerticalDragDistance)
                    {
                        return;
                    }

                    // When the start fails, StartDrag has either cancelled or left the candidate
                    // in place, and the move stays unhandled.
                    if (!this.StartDrag(pointer))
                    {
                        return;
                    }
                }

                this.UpdateDrag(pointer);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                this.Cancel();
                AppDelegate.Logger("Connection tree mouse move error: " + ex.Message);
            }
        }

        /// <summary>
        /// Without an active drag, only the candidate is dropped and the click stays unhandled.
        /// With a drag, the needed state is copied into locals before Cancel clears it, then the
        /// move runs; the release is marked handled in every case.
        /// </summary>
        private void TreePreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!this.isDragging)
            {
                this.ResetCandidate();
                return;
            }

            try
            {
                // A TreeView that has just resized does not reliably redeliver Move at the release
                // position, so settle the final slot here before applying it.
                this.UpdateDrag(e.GetPosition(this.overlay));
                List<object> payload = [.. this.dragPayload];
                string sourceID = this.dragSourceID;
                string externalTarget = this.externalDropSourceID;
                // An external target wins over any in-list slot; its destination has an empty
                // parent group ID, as a top-level slot does, and int.MaxValue for both indexes.
                DropSlot destination = externalTarget == null ? this.dropSlot : new DropSlot
                {
                    SourceID = externalTarget,
                    ParentGroupID = "",
                    ConnectionIndex = int.MaxValue,
                    GroupIndex = int.MaxValue
                };
                long expectedRevision = this.dragRevision;
                // Cancel runs before the move, so ghosts, row offsets and capture are gone before
                // the tree reloads or a dialog opens.
                this.Cancel();
                // No slot means the pointer ended over a forbidden row, beside the list, or over
                // an external answer that was not accepted; the release then just ends the drag.
                if (destination == null)
                {
                    return;
                }

                // A move to another source shows a modal dialog, so release the tree first and run
                // that move on a fresh stack.
                if (destination.SourceID == sourceID)
                {
                    this.MoveWithinSource(payload, destination, expectedRevision);
                }
                else
                {
                    // Background priority lets the current input handling finish before
                    // MoveToSource starts.
                    this.owner.Dispatcher.BeginInvoke(
                        () => this.MoveToSource(payload, destination, expectedRevision),
                        DispatcherPriority.Background);
                }
            }
            catch (Exception ex)
            {
                this.Cancel();
                AppDelegate.Logger("Connection tree drop error: " + ex.Message);
            }
            finally
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Unpacks the slot. For the local source the move runs synchronously and its result
        /// decides at once whether to reload; only the result is used and the out value is
        /// discarded.
        /// </summary>
        private void MoveWithinSource(List<object> payload, DropSlot destination, long expectedRevision)
        {
            string sourceID = destination.SourceID;
            string groupID = destination.ParentGroupID;
            int connectionIndex = destination.ConnectionIndex;
            int groupIndex = destination.GroupIndex;
            bool expandsGroup = destination.ExpandParentAfterDrop;
            if (sourceID == "local")
            {
                this.ReloadAfterFailedMove(ConnectionService.MoveConnectionListItems(payload, sourceID, groupID,
                    connectionIndex, groupIndex, expandsGroup, expectedRevision, out _));
                return;
            }

            // Other sources are moved off the UI thread.
            _ = this.MoveWithinAddedSourceAsync(payload, sourceID, groupID, connectionIndex, groupIndex,
                expandsGroup, expectedRevision);
        }

        /// <summary>
        /// The caller discards this task, so exceptions are caught and logged here. The await
        /// resumes on the dispatcher, where reloadSnapshot runs, and the reload is skipped once the
        /// controller is disposed.
        /// </summary>
        private async Task MoveWithinAddedSourceAsync(List<object> payload, string sourceID, string groupID,
            int connectionIndex, int groupIndex, bool expandsGroup, long expectedRevision)
        {
            try
            {
                ConnectionListMoveResult result = await Task.Run(() => ConnectionService.MoveConnectionListItems(
                    payload, sourceID, groupID, connectionIndex, groupIndex, expandsGroup, expectedRevision, out _));
                if (!this.disposed)
                {
                    this.ReloadAfterFailedMove(result);
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Logger("Connection tree drop error: " + ex.Message);
            }
        }

        /// <summary>
        /// Only StaleSnapshot and PersistenceFailed trigger reloadSnapshot; every other result
        /// causes no reload here.
        /// </summary>
        private void ReloadAfterFailedMove(ConnectionListMoveResult result)
        {
            if (result is ConnectionListMoveResult.StaleSnapshot or ConnectionListMoveResult.PersistenceFailed)
            {
                this.reloadSnapshot();
            }
        }

        /// <summary>
        /// async void because it runs from a dispatcher callback, so all exceptions are caught and
        /// logged. It returns early when the controller is disposed or the window is no longer
        /// loaded, because that window is handed to the confirmation flow.
        /// </summary>
        private async void MoveToSource(List<object> payload, DropSlot destination, long expectedRevision)
        {
            try
            {
                if (this.disposed || !this.owner.IsLoaded)
                {
                    return;
                }

                string destinationSourceID = destination.SourceID;
                // The final argument is true only when the slot names a parent group.
                IReadOnlyDictionary<ConnectionItemKey, ConnectionItemKey> renames =
                    await ConnectionSourceMoveFlow.ConfirmAndMoveAsync(this.owner, payload, destinationSourceID,
                        destination.ParentGroupID, destination.ConnectionIndex, destination.GroupIndex,
                        !string.IsNullOrEmpty(destination.ParentGroupID), expectedRevision);
                // A null result ends the method without raising MovedToSource.
                if (renames == null || this.disposed)
                {
                    return;
                }

                // These keys describe where the moved items reappear in the destination source; the host
                // uses them to restore the selection after its own reload.
                List<string> moved = [.. payload.Select(item =>
                {
                    // Items missing from the rename map keep their ID under the destination
                    // source; for example, connection c1 from local becomes the key of the
                    // destination source with ID c1.
                    ConnectionItemKey oldKey = KeyOf(item);
                    return ConnectionTreeSelectionController.SelectionKeyFor(
                        renames.TryGetValue(oldKey, out ConnectionItemKey newKey) ? newKey : new ConnectionItemKey(destinationSourceID, oldKey.ID),
                        item is ConnectionGroup);
                })];
                this.MovedToSource?.Invoke(moved);
            }
            catch (Exception ex)
            {
                AppDelegate.Logger("Connection tree move to another source failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Only when the host supplies a target provider does leaving the overlay sideways count as
        /// beside the list; vertical exits still resolve slots, so auto-scroll keeps working.
        /// </summary>
        private bool IsBesideList(Point position)
        {
            return this.ExternalDropTarget != null && (position.X < 0 || position.X > this.overlay.ActualWidth);
        }

        /// <summary>
        /// Any change clears the cached pointer, so the next UpdateDrag does a full pass, and then
        /// notifies the host.
        /// </summary>
        private void SetExternalDropSource(string sourceID)
        {
            if (this.externalDropSourceID == sourceID)
            {
                return;
            }

            this.externalDropSourceID = sourceID;
            // A changed target invalidates the cached drop slot.
            this.resolvedPointer = null;
            this.ExternalDropTargetChanged?.Invoke(sourceID);
        }

        // Releasing the button finishes the gesture, so a capture loss while dragging always means the
        // capture broke, never that the user let go.
        private void TreeLostMouseCapture(object sender, MouseEventArgs e)
        {
            // Only a drag whose capture is no longer held by the tree is cancelled. Cancel clears
            // isDragging before releasing capture, so its own release does not loop back here.
            if (this.isDragging && Mouse.Captured != this.treeView)
            {
                this.Cancel();
            }
        }

        private void TreePreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Do not capture or consume: the TreeView still needs to select and show the normal context
            // menu.
            this.Cancel();
        }

        /// <summary>
        /// Presses inside the tree are left to TreeItemPreviewMouseLeftButtonDown, which cancels
        /// and re-evaluates on its own.
        /// </summary>
        private void OwnerPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsDescendantOf(e.OriginalSource as DependencyObject, this.treeView))
            {
                this.Cancel();
            }
        }

        /// <summary>
        /// Any key cancels an active gesture; only Escape is consumed, so other keys still reach
        /// their normal handlers.
        /// </summary>
        private void OwnerPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!this.IsActive)
            {
                return;
            }

            this.Cancel();
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Expanding or collapsing changes which rows exist and where they sit under the ghosts, so
        /// the gesture ends.
        /// </summary>
        private void GroupStateChanged(object sender, RoutedEventArgs e)
        {
            if (this.IsActive)
            {
                this.Cancel();
            }
        }

        private void OwnerStateChanged(object sender, EventArgs e)
        {
            this.Cancel();
        }

        private void OwnerClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.Cancel();
        }

        private void OwnerUnloaded(object sender, RoutedEventArgs e)
        {
            this.Cancel();
        }

        /// <summary>
        /// Returns false when there is no header or payload, and cancels when capture fails or the
        /// primary row gets no ghost. SubTree capture keeps moves and the release coming to the
        /// tree even when the pointer leaves it.
        /// </summary>
        private bool StartDrag(Point position)
        {
            if (this.dragSourceHeader == null || this.dragPayload.Count == 0)
            {
                return false;
            }

            if (!Mouse.Capture(this.treeView, CaptureMode.SubTree))
            {
                this.Cancel();
                return false;
            }

            this.isDragging = true;
            this.isDragCandidate = false;
            // Ghost offsets are measured from the primary header, so rows at tops 100 and 148 with
            // the primary at 100 keep their 48 px spacing while they move.
            List<TreeRow> initialRows = this.GetRows();
            Point primaryOrigin = this.dragSourceHeader.TranslatePoint(default, this.overlay);
            foreach (TreeRow row in initialRows.Where(row => this.IsDraggedItem(row.Item)))
            {
                FrameworkElement sourceHeader = GetHeader(row.Container);
                if (sourceHeader == null)
                {
                    continue;
                }

                FrameworkElement visual = this.CreateGhost(sourceHeader, row.Item);
                this.dragGhosts.Add(new DragGhost { Visual = visual, Offset = row.Bounds.TopLeft - primaryOrigin });
                Panel.SetZIndex(visual, 1);
                this.overlay.Children.Add(visual);
                if (row.Container == this.dragSourceContainer)
                {
                    this.dragGhost = visual;
                }
            }

            // The primary row gets no ghost when it is not among the collected rows, for example
            // when its header is hidden; the drag then stops.
            if (this.dragGhost == null)
            {
                this.Cancel();
                return false;
            }
            // A badge showing the item count is added only when more than one item travels.
            if (this.dragPayload.Count > 1)
            {
                this.dragCountBadge = new Border
                {
                    Background = Brushes.Crimson,
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(5, 1, 5, 1),
                    IsHitTestVisible = false,
                    Child = new TextBlock { Text = this.dragPayload.Count.ToString(), Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.SemiBold }
                };
                Panel.SetZIndex(this.dragCountBadge, 2);
                this.overlay.Children.Add(this.dragCountBadge);
            }

            // ApplyTemplate makes the template's ScrollViewer exist before it is searched for;
            // auto-scroll and UpdateDrag's cache key both read its offset.
            this.treeView.ApplyTemplate();
            this.scrollViewer = FindVisualDescendant<ScrollViewer>(this.treeView);
            this.pointerPosition = position;
            this.autoScrollTimer.Start();
            // The first UpdateDrag places the ghosts and opens the gap where the primary row sat.
            this.notifyDragStarted();
            this.UpdateDrag(position);
            return true;
        }

        /// <summary>
        /// Builds a semi-transparent, clipped canvas of the header's height and copies each Image
        /// and TextBlock under the header into it at the same offset. All other visuals, such as
        /// borders and backgrounds, are left out.
        /// </summary>
        private FrameworkElement CreateGhost(FrameworkElement header, object item)
        {
            double width = GetGhostWidth(
                header,
                Math.Max(1, this.overlay.ActualWidth - DragViewportInset),
                (item as Connection)?.Detail);
            Canvas ghost = new()
            {
                Width = width,
                Height = Math.Max(1, header.ActualHeight),
                Opacity = .82,
                ClipToBounds = true,
                IsHitTestVisible = false
            };
            string itemName = item is Connection connection ? connection.Name : ((ConnectionGroup)item).Name;
            Brush nameBrush = this.treeView.TryFindResource("CommonTextBrush") as Brush ?? Brushes.Black;
            foreach (FrameworkElement element in GetVisualDescendants<FrameworkElement>(header))
            {
                FrameworkElement clone;
                if (element is Image image)
                {
                    clone = new Image
                    {
                        Source = image.Source,
                        Width = image.ActualWidth,
                        Height = image.ActualHeight,
                        Stretch = image.Stretch
                    };
                }
                else if (element is TextBlock text)
                {
                    // The header renders the detail as a second line; the ghost is just the name, so the
                    // grabbed row reads the same on a single line as multi-line rows do on two.
                    if (item is Connection source && text.Text == source.Detail)
                    {
                        continue;
                    }
                    clone = new TextBlock
                    {
                        Text = text.Text,
                        FontFamily = text.FontFamily,
                        FontSize = text.FontSize,
                        FontWeight = text.FontWeight,
                        FontStyle = text.FontStyle,
                        // A group's name actually renders in CommonTextBrush, but its TextBlock leaves the
                        // Foreground unset and the header relies on implicit-style inheritance, so clone by
                        // value does not recover it; only the name is cloned this way, so restate it.
                        Foreground = text.Text == itemName ? nameBrush : text.Foreground,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                }
                else
                {
                    continue;
                }

                // Offsets are taken from the live header, so the copies keep the header's
                // arrangement inside the ghost.
                Point origin = element.TranslatePoint(default, header);
                Canvas.SetLeft(clone, origin.X);
                Canvas.SetTop(clone, origin.Y);
                ghost.Children.Add(clone);
            }

            return ghost;
        }

        /// <summary>
        /// Runs on every move, on release and after each auto-scroll step. It always repositions
        /// the ghosts and checks for external targets, but skips the row pass when the pointer,
        /// scroll offset and viewport match the last pass.
        /// </summary>
        private void UpdateDrag(Point position)
        {
            if (!this.isDragging || this.dragGhost == null)
            {
                return;
            }

            this.pointerPosition = position;
            // With grab offset (20,10) and pointer (50,200), the primary ghost sits at (30,190),
            // clamped inside the overlay; the other ghosts follow at their fixed offsets and are
            // not clamped one by one.
            double left = Clamp(position.X - this.dragGrabOffset.X, 0, Math.Max(0, this.overlay.ActualWidth - this.dragGhost.Width));
            double top = Clamp(position.Y - this.dragGrabOffset.Y, 0, Math.Max(0, this.overlay.ActualHeight - this.dragGhost.Height));
            foreach (DragGhost ghost in this.dragGhosts)
            {
                Canvas.SetLeft(ghost.Visual, left + ghost.Offset.X);
                Canvas.SetTop(ghost.Visual, top + ghost.Offset.Y);
            }
            if (this.dragCountBadge != null)
            {
                // The badge sits 12 px below and right of the pointer and is kept inside the
                // overlay, with 30 by 24 px reserved for its size.
                Canvas.SetLeft(this.dragCountBadge, Clamp(position.X + 12, 0, Math.Max(0, this.overlay.ActualWidth - 30)));
                Canvas.SetTop(this.dragCountBadge, Clamp(position.Y + 12, 0, Math.Max(0, this.overlay.ActualHeight - 24)));
            }

            // The host receives owner coordinates; its answer is accepted only if it differs from
            // the drag's source and that source is writable.
            string nearby = this.ExternalDropTarget?.Invoke(this.overlay.TranslatePoint(position, this.owner));
            this.SetExternalDropSource(nearby != null && nearby != this.dragSourceID && !this.IsReadOnlySource(nearby) ? nearby : null);
            // Over an external target the ghosts and badge are hidden.
            Visibility ghostVisibility = this.externalDropSourceID == null ? Visibility.Visible : Visibility.Hidden;
            foreach (DragGhost ghost in this.dragGhosts)
            {
                ghost.Visual.Visibility = ghostVisibility;
            }
            if (this.dragCountBadge != null)
            {
                this.dragCountBadge.Visibility = ghostVisibility;
            }

            // Rows only change when the pointer, the scroll position or the viewport does; every other
            // mousemove event is dispatcher traffic with nothing new to decide, so skip the whole pass.
            double scrollOffset = this.scrollViewer?.VerticalOffset ?? 0;
            Size viewport = new(this.overlay.ActualWidth, this.overlay.ActualHeight);
            if (this.resolvedPointer == position && this.resolvedScrollOffset == scrollOffset && this.resolvedViewport == viewport)
            {
                return;
            }

            // An empty tree, or a primary row that is no longer collected, ends the drag.
            List<TreeRow> rows = this.GetRows();
            if (rows.Count == 0)
            {
                this.Cancel();
                return;
            }

            // Compact tops lay the rows out as if the dragged rows were removed.
            double collapsed = 0;
            // Example with 24 px rows at tops 0, 24, 48 and 72 and the second one dragged: the
            // compact tops become 0, 24, 24 and 48, so the row after a dragged row shares its
            // compact top.
            foreach (TreeRow row in rows)
            {
                row.CompactTop = row.Bounds.Top - collapsed;
                if (this.IsDraggedItem(row.Item))
                {
                    collapsed += row.RowHeight;
                }
            }
            TreeRow draggedRow = rows.FirstOrDefault(row => row.Container == this.dragSourceContainer);
            if (draggedRow == null)
            {
                this.Cancel();
                return;
            }

            // The gap first opens where the primary dragged row sat; afterwards it stays above the row it
            // last opened above.
            if (this.hasPreviewGap)
            {
                // The reused gap is what the screen currently shows. If its anchor row is gone,
                // the gap is placed after the last row.
                TreeRow previous = rows.FirstOrDefault(row => row.Container == this.previewBeforeContainer);
                this.previewGapY = previous?.CompactTop ?? GetCompactEnd(rows);
            }
            else
            {
                this.previewGapY = draggedRow.CompactTop;
                this.previewGapHeight = draggedRow.RowHeight;
                this.hasPreviewGap = true;
            }
            // The resolver sees the pointer clamped to the overlay, so a pointer above the list
            // resolves as if it were at y=0, while auto-scroll still uses the raw value.
            Point resolverPosition = new(
                Clamp(position.X, 0, this.overlay.ActualWidth),
                Clamp(position.Y, 0, this.overlay.ActualHeight));
            this.dropSlot = nearby != null || this.IsBesideList(position) ? null : this.ResolveDropSlot(resolverPosition, rows);
            // Without a slot, the gap returns to the primary row's own compact position.
            double gapY = this.dropSlot == null ? draggedRow.CompactTop : this.GetPreviewTop(this.dropSlot, rows);
            this.previewGapHeight = draggedRow.RowHeight;
            this.previewGapY = gapY;
            this.hasPreviewGap = true;
            // The .01 tolerance absorbs floating-point differences between equal tops. The first
            // non-dragged row at or below the gap becomes the anchor for the next pass.
            this.previewBeforeContainer = rows.FirstOrDefault(row => !this.IsDraggedItem(row.Item) && row.CompactTop >= gapY - .01)?.Container;
            this.presentation.BeginUpdate();
            foreach (TreeRow row in rows)
            {
                bool dragged = this.IsDraggedItem(row.Item);
                // Continuing the earlier example with the gap at 48: the row resting at 48 has
                // compact top 24 and moves up by 24, and the row at 72 has compact top 48, targets
                // 72 and stays put, so the gap opens between them. Dragged rows keep offset 0 and
                // are flagged.
                double target = row.CompactTop + (row.CompactTop >= gapY - .01 ? this.previewGapHeight : 0);
                this.presentation.Update(row.Chrome, dragged ? 0 : target - row.Bounds.Top, dragged);
            }

            this.presentation.EndUpdate();
            // The cache key is stored only after a completed pass.
            this.resolvedPointer = position;
            this.resolvedScrollOffset = scrollOffset;
            this.resolvedViewport = viewport;
        }

        // Picks the nearest boundary in the compacted layout, preferring deeper slots whose parent
        // indentation the pointer has reached.
        private DropSlot ResolveDropSlot(Point position, List<TreeRow> rows)
        {
            // Returns null when the pointer is over a forbidden or read-only row, over a dragged
            // group's own gap before any slot existed, or when the chosen slot fails
            // IsValidDropSlot.
            double gapY = this.hasPreviewGap ? this.previewGapY : double.PositiveInfinity;
            double gapHeight = this.hasPreviewGap ? this.previewGapHeight : 0;
            // Hit-testing uses displayed positions: the compact top, plus the gap height for rows
            // at or below the gap, which matches the offsets UpdateDrag applied.
            TreeRow hit = rows.FirstOrDefault(row => !this.IsDraggedItem(row.Item)
                && position.Y >= row.CompactTop + (row.CompactTop >= gapY - .01 ? gapHeight : 0)
                && position.Y < row.CompactTop + (row.CompactTop >= gapY - .01 ? gapHeight : 0) + row.RowHeight);
            if (hit != null)
            {
                if (this.IsForbiddenRow(hit) || this.IsReadOnlySource(hit.SourceID))
                {
                    return null;
                }
            }
            // Before any slot is resolved, a dragged group hovering over its own gap has nowhere to go.
            if (hit == null && this.dropSlot == null && this.dragSourceContainer?.Header is ConnectionGroup
                && this.hasPreviewGap && position.Y >= gapY && position.Y < gapY + gapHeight)
            {
                return null;
            }

            // compactY maps the pointer back into the gap-free layout; with the gap at 48 to 72, a
            // pointer at 60 maps to 48 and one at 80 maps to 56.
            double compactY = position.Y;
            if (this.hasPreviewGap && position.Y >= gapY)
            {
                compactY = position.Y <= gapY + gapHeight ? gapY : position.Y - gapHeight;
            }
            // Sibling lists are keyed by reference; CollectRows gives one list instance to every
            // row of a parent, so that parent's counts are built once per pass.
            Dictionary<IReadOnlyList<object>, SiblingPrefixCounts> prefixCounts = new();
            // The first row for each group key, used to give child boundaries their parent's icon
            // edge.
            Dictionary<ConnectionItemKey, TreeRow> groupRows = new();
            foreach (TreeRow row in rows)
            {
                if (row.Item is ConnectionGroup group && !groupRows.ContainsKey(group.Key))
                {
                    groupRows[group.Key] = row;
                }
            }

            // Closed sections have 0px bodies; they get explicit into-section slots instead.
            if (hit?.Item is ConnectionSourceSection && !hit.Container.IsExpanded)
            {
                DropSlot intoSec = this.CreateSectionSlot(hit, hit.CompactTop + hit.RowHeight, prefixCounts);
                return this.IsValidDropSlot(intoSec) ? intoSec : null;
            }
            // Only a pointer at or right of the group's icon can use the middle band to drop into
            // the group; left of it, the ordinary boundaries apply.
            if (hit?.Item is ConnectionGroup hitGroup && position.X >= hit.IconLeft)
            {
                double ty = hit.CompactTop + (hit.CompactTop >= gapY - .01 ? gapHeight : 0);
                // Example: on a 24 px row, a pointer 10 px below the displayed top gives .42,
                // inside the band, so the items go in at index 0; 4 px gives .17, which falls
                // through to the boundary slots.
                double triggerT = (position.Y - ty) / Math.Max(1, hit.RowHeight);
                if (triggerT >= .25 && triggerT <= .75)
                {
                    // The middle half of a group row drops into the group.
                    DropSlot intoGroup = this.CreateDropSlot(hit.SourceID, hit.Section, hitGroup, [.. hit.Container.Items.Cast<object>()], 0, hit.Depth + 1, hit.CompactTop + hit.RowHeight, !hit.Container.IsExpanded, prefixCounts);
                    intoGroup.ParentIconLeft = hit.IconLeft;
                    return this.IsValidDropSlot(intoGroup) ? intoGroup : null;
                }
            }

            // Each non-section row adds a before slot at its compact top and an after slot at its
            // subtree end, both at the row's depth; groups add a deeper into slot, and section
            // rows add one slot into their members.
            List<DropSlot> slots = [];
            for (int i = 0; i < rows.Count; i++)
            {
                TreeRow row = rows[i];
                if (row.Item is ConnectionSourceSection)
                {
                    slots.Add(this.CreateSectionSlot(row, row.CompactTop + row.RowHeight, prefixCounts));
                    continue;
                }
                slots.Add(this.CreateSlot(row, row.SiblingIndex, row.CompactTop, prefixCounts, groupRows));
                double subtreeEnd = this.GetSubtreeEnd(rows, i);
                slots.Add(this.CreateSlot(row, row.SiblingIndex + 1, subtreeEnd, prefixCounts, groupRows));
                // An expanded group gets a slot after its last child; a collapsed one gets index 0
                // with a request to expand after the drop.
                if (row.Item is ConnectionGroup group && row.Container.IsExpanded)
                {
                    DropSlot intoSlot = this.CreateDropSlot(row.SourceID, row.Section, group, [.. row.Container.Items.Cast<object>()], row.Container.Items.Count, row.Depth + 1, subtreeEnd, false, prefixCounts);
                    intoSlot.ParentIconLeft = row.IconLeft;
                    slots.Add(intoSlot);
                }
                else if (row.Item is ConnectionGroup collapsedGroup)
                {
                    DropSlot intoSlot = this.CreateDropSlot(row.SourceID, row.Section, collapsedGroup, [.. row.Container.Items.Cast<object>()], 0, row.Depth + 1, subtreeEnd, true, prefixCounts);
                    intoSlot.ParentIconLeft = row.IconLeft;
                    slots.Add(intoSlot);
                }
            }

            // Slots within 1 px of the nearest distance compete, those whose parent icon lies
            // right of the pointer drop out, and the deepest remaining slot wins. At a group's
            // end, its last child's after slot and the group's own after slot share a y; right of
            // the group's icon the child-level slot wins, and left of it the group-level slot
            // wins.
            double distance = slots.Min(slot => Math.Abs(slot.BoundaryY - compactY));
            DropSlot resolved = slots.Where(slot => Math.Abs(slot.BoundaryY - compactY) <= distance + 1)
                .Where(slot => position.X >= slot.ParentIconLeft)
                .OrderByDescending(slot => slot.Depth)
                .ThenBy(slot => Math.Abs(slot.BoundaryY - compactY))
                .FirstOrDefault();
            return resolved == null || !this.IsValidDropSlot(resolved) ? null : resolved;
        }

        /// <summary>
        /// Only the row itself and its direct parent are checked; deeper nesting is still caught
        /// because invalidDestinationGroupKeys holds every nested group.
        /// </summary>
        private bool IsForbiddenRow(TreeRow row)
        {
            // A dragged group and anything inside it is never a destination.
            return row.ParentGroup != null && this.invalidDestinationGroupKeys.Contains(row.ParentGroup.Key)
                || row.Item is ConnectionGroup group && this.invalidDestinationGroupKeys.Contains(group.Key);
        }

        /// <summary>
        /// The first lookup of each source asks ConnectionService, and the answer is cached for the
        /// rest of the gesture.
        /// </summary>
        private bool IsReadOnlySource(string sourceID)
        {
            if (!this.readOnlySources.TryGetValue(sourceID, out bool readOnly))
            {
                readOnly = ConnectionService.IsReadOnly(sourceID);
                this.readOnlySources[sourceID] = readOnly;
            }
            return readOnly;
        }

        // The last descendant row sits flush against the next sibling, so the subtree end is where the
        // sibling boundary below this subtree belongs.
        private double GetSubtreeEnd(List<TreeRow> rows, int index)
        {
            // Walks forward while rows are deeper than the start row; a dragged last row adds no
            // height because it is absent from the compact layout.
            int depth = rows[index].Depth;
            int last = index;
            while (last + 1 < rows.Count && rows[last + 1].Depth > depth)
            {
                last++;
            }
            TreeRow lastRow = rows[last];
            return lastRow.CompactTop + (this.IsDraggedItem(lastRow.Item) ? 0 : lastRow.RowHeight);
        }

        /// <summary>
        /// End of the compacted list, used when the anchor row of a reused gap has disappeared.
        /// </summary>
        private double GetCompactEnd(List<TreeRow> rows)
        {
            TreeRow lastRow = rows[^1];
            return lastRow.CompactTop + (this.IsDraggedItem(lastRow.Item) ? 0 : lastRow.RowHeight);
        }

        /// <summary>
        /// Chooses where the gap opens. It tries the non-dragged sibling of the dragged kind at the
        /// slot's index, then the end of the last sibling's subtree, then just below the parent
        /// group or section row, and finally the first row.
        /// </summary>
        private double GetPreviewTop(DropSlot slot, List<TreeRow> rows)
        {
            // A closed section shows its gap just below the section row.
            if (slot.IntoClosedSection)
            {
                return GetSectionTop(slot, rows) ?? rows[0].CompactTop;
            }
            bool groupIsPrimary = this.dragSourceContainer?.Header is ConnectionGroup;
            // A dragged group going into a parent group uses the slot's own boundary directly.
            if (groupIsPrimary && slot.ParentGroup != null)
            {
                return slot.BoundaryY;
            }
            List<object> siblings = [.. slot.Siblings.Where(item => item is Connection or ConnectionGroup && !this.IsDraggedItem(item))];
            List<object> types = [.. siblings.Where(item => groupIsPrimary ? item is ConnectionGroup : item is Connection)];
            int boundary = groupIsPrimary ? slot.GroupIndex : slot.ConnectionIndex;
            // When the group index runs past every group, the gap opens above the first connection
            // sibling; connections past the end have no anchor and fall through.
            object before = boundary < types.Count ? types[boundary]
                : groupIsPrimary ? siblings.FirstOrDefault(item => item is Connection) : null;
            if (before != null && rows.FirstOrDefault(row => row.Item == before) is TreeRow beforeRow)
            {
                return beforeRow.CompactTop;
            }
            if (siblings.Count > 0)
            {
                int last = rows.FindIndex(row => row.Item == siblings[^1]);
                if (last >= 0)
                {
                    return this.GetSubtreeEnd(rows, last);
                }
            }
            if (slot.ParentGroup != null)
            {
                ConnectionItemKey parentKey = slot.ParentGroup.Key;
                if (rows.FirstOrDefault(row => row.Item is ConnectionGroup group && group.Key == parentKey) is TreeRow parentRow)
                {
                    return parentRow.CompactTop + parentRow.RowHeight;
                }
            }
            else if (GetSectionTop(slot, rows) is { } top)
            {
                return top;
            }
            return rows[0].CompactTop;
        }

        /// <summary>
        /// Bottom of the slot's section row, or null when the slot has no section or that row was
        /// not collected.
        /// </summary>
        private static double? GetSectionTop(DropSlot slot, List<TreeRow> rows)
        {
            if (slot.Section == null)
            {
                return null;
            }
            if (rows.FirstOrDefault(row => ReferenceEquals(row.Item, slot.Section)) is not TreeRow sectionRow)
            {
                return null;
            }
            return sectionRow.CompactTop + sectionRow.RowHeight;
        }

        /// <summary>
        /// Scrolls every tick while the pointer is inside the edge band or beyond it. With a 300 px
        /// overlay the band is 48 px: a pointer at y=12 gives proximity .75 and a step of -(2 + 10
        /// × .75) = -9.5 px, and a pointer above the overlay steps the full 12 px.
        /// </summary>
        private void AutoScrollTick(object sender, EventArgs e)
        {
            try
            {
                if (!this.isDragging)
                {
                    this.autoScrollTimer.Stop();
                    return;
                }

                // The viewer is searched for again if StartDrag found none, and kept once it is
                // found.
                ScrollViewer viewer = this.scrollViewer ?? FindVisualDescendant<ScrollViewer>(this.treeView);
                if (viewer == null || this.overlay.ActualHeight <= 0)
                {
                    return;
                }

                this.scrollViewer = viewer;
                double edge = Math.Min(AutoScrollEdgeSize, this.overlay.ActualHeight / 3);
                if (edge <= 0)
                {
                    return;
                }

                if (this.IsBesideList(this.pointerPosition))
                {
                    return;
                }

                double pointer = this.pointerPosition.Y;
                double direction;
                double proximity;
                if (pointer < edge)
                {
                    direction = -1;
                    proximity = Math.Min(1, (edge - pointer) / edge);
                }
                else if (pointer > this.overlay.ActualHeight - edge)
                {
                    direction = 1;
                    proximity = Math.Min(1, (pointer - (this.overlay.ActualHeight - edge)) / edge);
                }
                else
                {
                    return;
                }

                double step = direction * (AutoScrollMinimumStep + (AutoScrollMaximumStep - AutoScrollMinimumStep) * proximity);
                double target = Clamp(viewer.VerticalOffset + step, 0, viewer.ScrollableHeight);
                // At either end of the scroll range the clamped target equals the current offset,
                // so nothing is updated.
                if (Math.Abs(target - viewer.VerticalOffset) < .01)
                {
                    return;
                }

                viewer.ScrollToVerticalOffset(target);
                // UpdateLayout makes the row positions reflect the new offset before UpdateDrag
                // collects them; the changed offset also defeats UpdateDrag's cache.
                this.treeView.UpdateLayout();
                this.UpdateDrag(this.pointerPosition);
            }
            catch (Exception ex)
            {
                this.Cancel();
                AppDelegate.Logger("Connection tree auto scroll error: " + ex.Message);
            }
        }

        /// <summary>
        /// One visible row from CollectRows, in display order. Bounds is the header's resting
        /// rectangle in overlay coordinates, CompactTop is filled by UpdateDrag, and Chrome is the
        /// element the presentation offsets.
        /// </summary>
        private sealed class TreeRow
        {
            public object Item { get; set; }
            public ConnectionGroup ParentGroup { get; set; }
            public ConnectionSourceSection Section { get; set; }
            public string SourceID { get; set; } = "local";
            /// <summary>
            /// The parent's item list, shared by all rows of that parent and also used as the key
            /// of the prefix-count cache.
            /// </summary>
            public IReadOnlyList<object> Siblings { get; set; } = [];
            public int SiblingIndex { get; set; }
            public int Depth { get; set; }
            public TreeViewItem Container { get; set; }
            public Rect Bounds { get; set; }
            public FrameworkElement Chrome { get; set; }
            public double RowHeight { get; set; }
            public double CompactTop { get; set; }
            public double IconLeft { get; set; }
        }
        /// <summary>
        /// A ghost visual and its offset from the primary ghost, fixed at drag start.
        /// </summary>
        private sealed class DragGhost
        {
            public FrameworkElement Visual { get; set; }
            public Vector Offset { get; set; }
        }
        /// <summary>
        /// Destination of a drop: the source, the parent group ID (empty at top level), and insert
        /// positions counted separately among non-dragged connections and groups. BoundaryY is in
        /// the compacted layout, and Depth ranks slots that compete.
        /// </summary>
        private sealed class DropSlot
        {
            public ConnectionSourceSection Section { get; set; }
            public bool IntoClosedSection { get; set; }
            public string SourceID { get; set; } = "local";
            public string ParentGroupID { get; set; } = "";
            public IReadOnlyList<object> Siblings { get; set; } = [];
            public int ConnectionIndex { get; set; }
            public int GroupIndex { get; set; }
            public int Depth { get; set; }
            public double BoundaryY { get; set; }
            // Indent edge of the parent group row; slots only claim a boundary under the pointer
            // when this sits left of the pointer, i.e. on the parent's indentation line.
            public double ParentIconLeft { get; set; } = double.NegativeInfinity;
            public bool ExpandParentAfterDrop { get; set; }
            // The group the slot's boundary y belongs to: null for a top-level boundary in a section.
            public ConnectionGroup ParentGroup { get; set; }
        }
        // Prefix counts of the non-dragged connections and groups before each sibling index, cached per
        // sibling list so ResolveDropSlot does not rescan the siblings for every candidate.
        private sealed class SiblingPrefixCounts
        {
            /// <summary>
            /// Each array has one more entry than there are siblings; entry i counts the matching
            /// non-dragged items before index i.
            /// </summary>
            public int[] Connections { get; set; } = [];
            public int[] Groups { get; set; } = [];
        }

        /// <summary>
        /// Rejects read-only destinations and any parent group in invalidDestinationGroupKeys; an
        /// empty parent ID means top level and passes the group check.
        /// </summary>
        private bool IsValidDropSlot(DropSlot slot)
        {
            return !this.IsReadOnlySource(slot.SourceID) && (string.IsNullOrEmpty(slot.ParentGroupID)
                || !this.invalidDestinationGroupKeys.Contains(new ConnectionItemKey(slot.SourceID, slot.ParentGroupID)));
        }

        /// <summary>
        /// Example with siblings C1, G1, C2 (dragged), C3: Connections is 0,1,1,1,2 and Groups is
        /// 0,0,1,1,1, so boundary 3 yields connection index 1 and group index 1.
        /// </summary>
        private SiblingPrefixCounts BuildSiblingPrefixCounts(IReadOnlyList<object> siblings)
        {
            SiblingPrefixCounts counts = new()
            {
                Connections = new int[siblings.Count + 1],
                Groups = new int[siblings.Count + 1],
            };
            for (int i = 0; i < siblings.Count; i++)
            {
                counts.Connections[i + 1] = counts.Connections[i];
                counts.Groups[i + 1] = counts.Groups[i];
                if (!this.IsDraggedItem(siblings[i]))
                {
                    if (siblings[i] is Connection)
                    {
                        counts.Connections[i + 1]++;
                    }
                    if (siblings[i] is ConnectionGroup)
                    {
                        counts.Groups[i + 1]++;
                    }
                }
            }
            return counts;
        }

        /// <summary>
        /// Items with a non-blank ID match by key, so a different object for the same item still
        /// counts as dragged; items without an ID match only by reference against the payload.
        /// </summary>
        private bool IsDraggedItem(object candidate)
        {
            if (candidate is Connection connection && !string.IsNullOrWhiteSpace(connection.ID))
            {
                return this.draggedConnectionKeys.Contains(connection.Key);
            }
            if (candidate is ConnectionGroup group && !string.IsNullOrWhiteSpace(group.ID))
            {
                return this.draggedGroupKeys.Contains(group.Key);
            }
            return this.dragPayload.Any(item => ReferenceEquals(item, candidate));
        }

        /// <summary>
        /// Keys only payload items with non-blank IDs, then walks the Members of each dragged group
        /// depth-first and marks every nested group as invalid. A group already in the set is not
        /// walked again, so a group reached twice is expanded once.
        /// </summary>
        private void BuildDragLookups()
        {
            foreach (Connection connection in this.dragPayload.OfType<Connection>().Where(connection => !string.IsNullOrWhiteSpace(connection.ID)))
            {
                this.draggedConnectionKeys.Add(connection.Key);
            }
            List<ConnectionGroup> directGroups = [.. this.dragPayload.OfType<ConnectionGroup>()];
            foreach (ConnectionGroup group in directGroups.Where(group => !string.IsNullOrWhiteSpace(group.ID)))
            {
                this.draggedGroupKeys.Add(group.Key);
            }
            Stack<ConnectionGroup> groups = new(directGroups);
            while (groups.Count > 0)
            {
                ConnectionGroup group = groups.Pop();
                if (string.IsNullOrWhiteSpace(group.ID) || !this.invalidDestinationGroupKeys.Add(group.Key))
                {
                    continue;
                }
                foreach (ConnectionGroup child in group.Members.OfType<ConnectionGroup>())
                {
                    groups.Push(child);
                }
            }
        }

        /// <summary>
        /// Normalizes the source ID through SourceIdOf, as the press handler does when checking
        /// that the payload has one source.
        /// </summary>
        private static ConnectionItemKey KeyOf(object item)
        {
            if (item is Connection connection)
            {
                return new(ConnectionService.SourceIdOf(connection.SourceID), connection.ID);
            }
            ConnectionGroup group = (ConnectionGroup)item;
            return new(ConnectionService.SourceIdOf(group.SourceID), group.ID);
        }

        private List<TreeRow> GetRows()
        {
            List<TreeRow> rows = [];
            this.CollectRows(this.treeView, null, null, 0, rows);
            return rows;
        }

        /// <summary>
        /// Walks depth-first in display order and descends only into expanded sections and groups.
        /// A row with no generated container, a hidden or zero-height header, or no Bd element in
        /// its template is skipped together with its children.
        /// </summary>
        private void CollectRows(ItemsControl ownerControl, ConnectionGroup parentGroup, ConnectionSourceSection parentSection, int depth, List<TreeRow> rows)
        {
            // Rows belong to the section row they were found under; a section row is its own section.
            List<object> items = [.. ownerControl.Items.Cast<object>()];
            for (int i = 0; i < items.Count; i++)
            {
                TreeViewItem container = ownerControl.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (container == null)
                {
                    continue;
                }

                FrameworkElement header = GetHeader(container);
                if (header == null || !header.IsVisible || header.ActualHeight <= 0)
                {
                    continue;
                }

                // The template's Bd border carries the row's preview offset.
                FrameworkElement chrome = container.Template.FindName("Bd", container) as FrameworkElement;
                if (chrome == null)
                {
                    continue;
                }

                Point origin = header.TranslatePoint(default, this.overlay);
                // Remove any animated preview offset so the bounds reflect the resting layout.
                origin.Y -= this.presentation.GetAnimatedOffset(chrome);
                Image icon = FindVisualDescendant<Image>(header);
                double iconLeft = icon == null ? origin.X : icon.TranslatePoint(default, this.overlay).X;
                // The row height is the larger of the header and the chrome's parent, so a
                // container taller than its header still reserves its full height.
                double rowHeight = Math.Max(header.ActualHeight, (chrome.Parent as FrameworkElement)?.ActualHeight ?? header.ActualHeight);
                // A section row is its own section and passes it down to its children. Entering a
                // section resets the parent group to null, while groups keep the section they sit
                // in.
                ConnectionSourceSection containerSection = items[i] as ConnectionSourceSection ?? parentSection;
                rows.Add(new ()
                {
                    Item = items[i],
                    ParentGroup = parentGroup,
                    Section = containerSection,
                    SourceID = containerSection?.SourceID ?? SourceIDOfItem(items[i]),
                    Siblings = items,
                    SiblingIndex = i,
                    Depth = depth,
                    Container = container,
                    Chrome = chrome,
                    RowHeight = rowHeight,
                    IconLeft = iconLeft,
                    Bounds = new (origin, new Size(Math.Max(1, header.ActualWidth), header.ActualHeight))
                });
                if (items[i] is ConnectionSourceSection containedSection && container.IsExpanded)
                {
                    this.CollectRows(container, null, containedSection, depth + 1, rows);
                }
                else if (items[i] is ConnectionGroup expandedGroup && container.IsExpanded)
                {
                    this.CollectRows(container, expandedGroup, containerSection, depth + 1, rows);
                }
            }
        }

        /// <summary>
        /// A null or empty source ID falls back to local, the same default that TreeRow and
        /// DropSlot use.
        /// </summary>
        private static string SourceIDOfItem(object item)
        {
            string sourceID = (item as Connection)?.SourceID ?? (item as ConnectionGroup)?.SourceID;
            return string.IsNullOrEmpty(sourceID) ? "local" : sourceID;
        }

        /// <summary>
        /// Creates a sibling boundary at the row's depth. Child rows inherit their parent group
        /// row's icon edge, so the slot counts only when the pointer is on or right of that
        /// indentation.
        /// </summary>
        private DropSlot CreateSlot(TreeRow row, int boundaryIndex, double boundaryY, Dictionary<IReadOnlyList<object>, SiblingPrefixCounts> prefixCounts, Dictionary<ConnectionItemKey, TreeRow> groupRows)
        {
            DropSlot slot = this.CreateDropSlot(
                row.SourceID,
                row.Section,
                row.ParentGroup,
                row.Siblings,
                boundaryIndex,
                row.Depth,
                boundaryY,
                false,
                prefixCounts);
            if (row.ParentGroup != null && groupRows.TryGetValue(row.ParentGroup.Key, out TreeRow parentHit))
            {
                slot.ParentIconLeft = parentHit.IconLeft;
            }
            return slot;
        }

        private DropSlot CreateDropSlot(
            string sourceID,
            ConnectionSourceSection section,
            ConnectionGroup parentGroup,
            IReadOnlyList<object> siblings,
            int boundaryIndex,
            int depth,
            double boundaryY,
            bool expandParentAfterDrop,
            IDictionary<IReadOnlyList<object>, SiblingPrefixCounts> prefixCounts)
        {
            // Out-of-range boundaries are clamped; with three siblings, an index of 4 becomes 3.
            int clampedBoundary = Math.Max(0, Math.Min(boundaryIndex, siblings.Count));
            if (!prefixCounts.TryGetValue(siblings, out SiblingPrefixCounts counts))
            {
                counts = this.BuildSiblingPrefixCounts(siblings);
                prefixCounts[siblings] = counts;
            }
            return new ()
            {
                SourceID = sourceID,
                Section = section,
                ParentGroupID = parentGroup?.ID ?? "",
                ParentGroup = parentGroup,
                Siblings = siblings,
                ConnectionIndex = counts.Connections[clampedBoundary],
                GroupIndex = counts.Groups[clampedBoundary],
                Depth = depth,
                BoundaryY = boundaryY,
                ExpandParentAfterDrop = expandParentAfterDrop
            };
        }

        /// <summary>
        /// An expanded section inserts at the top of its members and a collapsed one after all of
        /// them; the slot is one level deeper than the section row.
        /// </summary>
        private DropSlot CreateSectionSlot(TreeRow row, double boundaryY, Dictionary<IReadOnlyList<object>, SiblingPrefixCounts> prefixCounts)
        {
            ConnectionSourceSection sec = (ConnectionSourceSection)row.Item;
            bool expanded = row.Container.IsExpanded;
            List<object> members = [.. sec.Members];
            DropSlot slot = this.CreateDropSlot(sec.SourceID, sec, null, members, expanded ? 0 : members.Count, row.Depth + 1, boundaryY, false, prefixCounts);
            slot.IntoClosedSection = !expanded;
            return slot;
        }

        /// <summary>
        /// Applies the template first so that PART_Header can be found on containers that are not
        /// yet templated; the result is null when the template has no such part.
        /// </summary>
        private static FrameworkElement GetHeader(TreeViewItem container)
        {
            container.ApplyTemplate();
            return container.Template.FindName("PART_Header", container) as FrameworkElement;
        }

        /// <summary>
        /// Climbs from the pressed element to the first TreeViewItem; an exception during the walk
        /// yields null, so the press is ignored.
        /// </summary>
        private static TreeViewItem GetNearestContainer(DependencyObject element)
        {
            try
            {
                DependencyObject current = element;
                while (current != null && current is not TreeViewItem)
                {
                    current = GetVisualOrLogicalParent(current);
                }
                return current as TreeViewItem;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsDescendantOf(DependencyObject source, DependencyObject ancestor)
        {
            for (DependencyObject current = source; current != null; current = GetVisualOrLogicalParent(current))
            {
                if (current == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Content elements such as text runs are not Visuals and have only a logical parent; for
        /// Visuals, the logical parent is the fallback when there is no visual parent.
        /// </summary>
        private static DependencyObject GetVisualOrLogicalParent(DependencyObject current)
        {
            if (current is Visual or System.Windows.Media.Media3D.Visual3D)
            {
                return VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
            }
            return LogicalTreeHelper.GetParent(current);
        }

        /// <summary>
        /// Measures the rightmost edge of the header's icons and texts, leaving out the detail line
        /// that CreateGhost also drops, then adds padding and clamps between the minimum and the
        /// overlay-based maximum.
        /// </summary>
        private static double GetGhostWidth(FrameworkElement header, double maximumWidth, string detail)
        {
            double contentRight = 0;
            foreach (FrameworkElement element in GetVisualDescendants<FrameworkElement>(header))
            {
                if (element is not (TextBlock or Image))
                {
                    continue;
                }
                if (element is TextBlock text && text.Text == detail)
                {
                    continue;
                }

                Point origin = element.TranslatePoint(default, header);
                double width = element.ActualWidth;
                // Taking the smaller of actual and desired width keeps a TextBlock stretched wider
                // than its text from widening the ghost.
                if (element is TextBlock && element.DesiredSize.Width > 0)
                {
                    width = Math.Min(width, element.DesiredSize.Width);
                }
                contentRight = Math.Max(contentRight, origin.X + width);
            }

            double minimumWidth = Math.Min(DragGhostMinimumWidth, maximumWidth);
            return Clamp(contentRight + DragGhostContentPadding, minimumWidth, maximumWidth);
        }

        private static T FindVisualDescendant<T>(DependencyObject parent) where T : DependencyObject
        {
            return GetVisualDescendants<T>(parent).FirstOrDefault();
        }

        /// <summary>
        /// Pre-order, depth-first and lazy, so FindVisualDescendant stops walking at the first
        /// match.
        /// </summary>
        private static IEnumerable<T> GetVisualDescendants<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                if (child is T match)
                {
                    yield return match;
                }
                foreach (T descendant in GetVisualDescendants<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// When the minimum exceeds the maximum, the minimum wins; callers use Math.Max(0, …) or
        /// Math.Min bounds to keep the range ordered.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }
    }
}
