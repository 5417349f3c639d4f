/*
 * Keeps a multi-row selection for a WPF TreeView of connections, groups and source sections, in
 * place of the TreeView's own selection; it marks the mouse-down events it acts on as handled.
 * Preview mouse and key handlers, registered even for already-handled events, turn clicks,
 * Ctrl/Shift modifiers and navigation keys into changes to a set of string keys plus anchor, focus
 * and context-target keys. Rows are tracked by these keys rather than by object identity, so a
 * selection can be captured and restored after the tree's items are rebuilt. State changes
 * schedule a single dispatcher pass that copies the state onto realized TreeViewItem containers
 * through attached properties that styles can bind, including corner radii that join adjacent
 * selected rows. Container generators found in that pass are subscribed, so newly generated
 * containers trigger another pass; Dispose detaches all of this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;

namespace MelsaVel.Source.Windows.Components
{
    /// <summary>
    /// Owns selection, anchor, focus and context-target state for one TreeView from construction
    /// until Dispose. Callers use the public methods for programmatic selection and the two events
    /// for double-click and section-toggle reactions.
    /// </summary>
    public sealed class ConnectionTreeSelectionController : IDisposable
    {
        /// <summary>
        /// Prefixes keep keys of different item kinds apart, so a connection and a group with the
        /// same ConnectionItemKey text never collide in selectedKeys. Keys with the section prefix
        /// can be focused or context targets but never selected.
        /// </summary>
        private const string ConnectionKeyPrefix = "C:";
        private const string GroupKeyPrefix = "G:";
        private const string SectionKeyPrefix = "S:";

        /// <summary>
        /// Handlers are kept in fields so that Dispose passes the same delegate instances to
        /// RemoveHandler that the constructor passed to AddHandler.
        /// </summary>
        private readonly TreeView treeView;
        private readonly MouseButtonEventHandler previewMouseLeftButtonDownHandler;
        private readonly MouseButtonEventHandler previewMouseLeftButtonUpHandler;
        private readonly MouseButtonEventHandler previewMouseRightButtonDownHandler;
        private readonly KeyEventHandler previewKeyDownHandler;
        private readonly RoutedEventHandler collapsedHandler;
        private readonly RoutedEventHandler expandedHandler;
        /// <summary>
        /// The selection itself, compared ordinally. It may hold keys whose rows are currently
        /// hidden or gone, for example after items are rebuilt and before RestoreSelectionKeys
        /// runs.
        /// </summary>
        private readonly HashSet<string> selectedKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Generators whose StatusChanged event is currently subscribed. RefreshContainerVisuals
        /// keeps this set in step with the generators it reaches, so no generator is subscribed
        /// twice.
        /// </summary>
        private readonly HashSet<ItemContainerGenerator> subscribedGenerators = new HashSet<ItemContainerGenerator>();
        /// <summary>
        /// Fixed end of a Shift range. It is reset by plain and Ctrl clicks but kept by Shift
        /// clicks, so repeated Shift clicks pivot around the same row.
        /// </summary>
        private string anchorKey;
        /// <summary>
        /// Keyboard cursor row: arrow keys move from it, and it gets the focused visual when it is
        /// not selected.
        /// </summary>
        private string focusedKey;
        /// <summary>
        /// Row highlighted as the target of a context action. The highlight is shown only while the
        /// row is not also selected.
        /// </summary>
        private string contextTargetKey;
        /// <summary>
        /// Set when a plain click lands on a row of an existing multi-selection. The collapse to
        /// that single row waits for mouse up, so a drag can still carry the whole selection.
        /// </summary>
        private string pendingSingleClickKey;
        /// <summary>
        /// Key of the row that received a first click (ClickCount 1). A second press (ClickCount 2)
        /// counts as a double-click only if it hits the same row.
        /// </summary>
        private string pendingDoubleClickKey;
        private bool pendingSingleClickWasDragged;
        /// <summary>
        /// True while a refresh is queued on the dispatcher, so bursts of changes collapse into one
        /// pass.
        /// </summary>
        private bool visualRefreshPending;
        private bool disposed;

        /// <summary>
        /// Set on the TreeView and inherited down the element tree, so item templates can tell that
        /// this controller draws the selection.
        /// </summary>
        public static readonly DependencyProperty IsSelectionManagedProperty = DependencyProperty.RegisterAttached(
            "IsSelectionManaged", typeof(bool), typeof(ConnectionTreeSelectionController),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty IsItemSelectedProperty = DependencyProperty.RegisterAttached(
            "IsItemSelected", typeof(bool), typeof(ConnectionTreeSelectionController),
            new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IsContextTargetProperty = DependencyProperty.RegisterAttached(
            "IsContextTarget", typeof(bool), typeof(ConnectionTreeSelectionController),
            new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty IsItemFocusedProperty = DependencyProperty.RegisterAttached(
            "IsItemFocused", typeof(bool), typeof(ConnectionTreeSelectionController),
            new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Corner radius the container's selection background should use; defaults to 4 and is
        /// rewritten on each refresh pass.
        /// </summary>
        public static readonly DependencyProperty SelectionCornerRadiusProperty = DependencyProperty.RegisterAttached(
            "SelectionCornerRadius", typeof(CornerRadius), typeof(ConnectionTreeSelectionController),
            new FrameworkPropertyMetadata(new CornerRadius(4)));

        public ConnectionTreeSelectionController(TreeView treeView)
        {
            // Handlers are added with handledEventsToo set to true, so they still run when a
            // template part has already handled the event.
            this.treeView = treeView ?? throw new ArgumentNullException(nameof(treeView));
            previewMouseLeftButtonDownHandler = TreePreviewMouseLeftButtonDown;
            previewMouseLeftButtonUpHandler = TreePreviewMouseLeftButtonUp;
            previewMouseRightButtonDownHandler = TreePreviewMouseRightButtonDown;
            previewKeyDownHandler = TreePreviewKeyDown;
            collapsedHandler = TreeItemCollapsed;
            expandedHandler = TreeItemExpanded;

            SetIsSelectionManaged(treeView, true);
            treeView.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, previewMouseLeftButtonDownHandler, true);
            treeView.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, previewMouseLeftButtonUpHandler, true);
            treeView.AddHandler(UIElement.PreviewMouseRightButtonDownEvent, previewMouseRightButtonDownHandler, true);
            treeView.AddHandler(UIElement.PreviewKeyDownEvent, previewKeyDownHandler, true);
            treeView.AddHandler(TreeViewItem.CollapsedEvent, collapsedHandler, true);
            treeView.AddHandler(TreeViewItem.ExpandedEvent, expandedHandler, true);
            treeView.Unloaded += TreeUnloaded;
            // The immediate pass covers containers that already exist; the queued pass runs after
            // layout has produced the rest.
            RefreshContainerVisuals();
            ScheduleVisualRefresh();
        }

        /// <summary>
        /// Raised from the mouse-down handler on a double-click over a connection row, not on mouse
        /// up.
        /// </summary>
        public event Action<Connection> ConnectionDoubleClicked;
        public event Action<ConnectionSourceSection> SectionToggled;

        public object FocusedItem => FindCurrentItem(focusedKey);
        public int SelectedCount => selectedKeys.Count;

        /// <summary>
        /// Called by the drag code once a drag begins. A pending collapse to one row is then
        /// cancelled at mouse up, and a following press cannot complete a double-click.
        /// </summary>
        public void NotifyDragStarted()
        {
            if (pendingSingleClickKey != null)
            {
                pendingSingleClickWasDragged = true;
            }
            pendingDoubleClickKey = null;
        }

        public static bool GetIsSelectionManaged(DependencyObject obj) => (bool)obj.GetValue(IsSelectionManagedProperty);
        public static void SetIsSelectionManaged(DependencyObject obj, bool value) => obj.SetValue(IsSelectionManagedProperty, value);
        public static bool GetIsItemSelected(DependencyObject obj) => (bool)obj.GetValue(IsItemSelectedProperty);
        public static void SetIsItemSelected(DependencyObject obj, bool value) => obj.SetValue(IsItemSelectedProperty, value);
        public static bool GetIsContextTarget(DependencyObject obj) => (bool)obj.GetValue(IsContextTargetProperty);
        public static void SetIsContextTarget(DependencyObject obj, bool value) => obj.SetValue(IsContextTargetProperty, value);
        public static bool GetIsItemFocused(DependencyObject obj) => (bool)obj.GetValue(IsItemFocusedProperty);
        public static void SetIsItemFocused(DependencyObject obj, bool value) => obj.SetValue(IsItemFocusedProperty, value);
        public static CornerRadius GetSelectionCornerRadius(DependencyObject obj) => (CornerRadius)obj.GetValue(SelectionCornerRadiusProperty);
        public static void SetSelectionCornerRadius(DependencyObject obj, CornerRadius value) => obj.SetValue(SelectionCornerRadiusProperty, value);

        /// <summary>
        /// Returns null for connections and groups with a blank ID and for any other item type,
        /// such as placeholders; such items take no part in selection, focus or navigation.
        /// </summary>
        public static string GetSelectionKey(object item)
        {
            if (item is Connection connection && !String.IsNullOrWhiteSpace(connection.ID)) return SelectionKeyFor(connection.Key, false);
            if (item is ConnectionGroup group && !String.IsNullOrWhiteSpace(group.ID)) return SelectionKeyFor(group.Key, true);
            if (item is ConnectionSourceSection section) return SectionKeyPrefix + section.SourceID;
            return null;
        }

        public static string SelectionKeyFor(ConnectionItemKey key, bool isGroup)
        {
            return (isGroup ? GroupKeyPrefix : ConnectionKeyPrefix) + key;
        }

        /// <summary>
        /// Null keys and section keys are rejected, so section headers can be clicked and focused
        /// but never selected, dragged or acted on.
        /// </summary>
        private static bool IsSelectableKey(string key)
            => key != null && !key.StartsWith(SectionKeyPrefix, StringComparison.Ordinal);

        public bool IsSelected(object item) => GetSelectionKey(item) is string key && selectedKeys.Contains(key);

        /// <summary>
        /// Visual order is the flattened order of expanded items from GetCurrentItems, not the
        /// order in which keys were added.
        /// </summary>
        public IReadOnlyList<object> GetSelectedItemsInVisualOrder()
            => GetCurrentItems().Where(IsSelected).ToList();

        /// <summary>
        /// Visible selected keys come first, in visual order. Selected keys without a visible row
        /// follow in set order; resultSet.Add returns false for keys already listed, which filters
        /// them out.
        /// </summary>
        public IReadOnlyList<string> CaptureSelectionKeys()
        {
            var result = GetSelectedItemsInVisualOrder()
                .Select(GetSelectionKey)
                .Where(key => key != null)
                .Cast<string>()
                .ToList();
            var resultSet = new HashSet<string>(result, StringComparer.Ordinal);
            result.AddRange(selectedKeys.Where(resultSet.Add));
            return result;
        }

        /// <summary>
        /// Only requested keys that are currently visible (not under a collapsed parent and not
        /// section keys) survive, and a null sequence counts as empty. Example: request {C:a, C:z}
        /// while C:z is not in the tree; only C:a is selected.
        /// </summary>
        public void RestoreSelectionKeys(IEnumerable<string> keys)
        {
            var requestedKeys = new HashSet<string>(keys ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var currentItems = GetCurrentItems();
            var currentKeys = new HashSet<string>(currentItems
                .Select(GetSelectionKey)
                .Where(key => key != null)
                .Cast<string>(), StringComparer.Ordinal);
            requestedKeys.IntersectWith(currentKeys);

            ReplaceSelection(requestedKeys);
            var firstSelectableKey = currentItems
                .Select(GetSelectionKey)
                .FirstOrDefault(key => key != null && requestedKeys.Contains(key));
            // Focus is kept while its row is still visible; otherwise it moves to the first
            // restored key in visual order, or to null when nothing was restored.
            if (focusedKey == null || !currentKeys.Contains(focusedKey)) focusedKey = firstSelectableKey;
            if (anchorKey == null || !currentKeys.Contains(anchorKey)) anchorKey = focusedKey;
            // A context target stays when its row is still visible or is a visible section header;
            // currentKeys alone would miss section keys because it excludes sections.
            if (contextTargetKey != null &&
                !currentKeys.Contains(contextTargetKey) &&
                !GetCurrentItems(false, true).Any(item => string.Equals(GetSelectionKey(item), contextTargetKey, StringComparison.Ordinal)))
            {
                contextTargetKey = null;
            }
            ScheduleVisualRefresh();
        }

        /// <summary>
        /// Unlike RestoreSelectionKeys, a null sequence is not treated as empty. Requested keys
        /// that are not visible are ignored; if none are visible, selection, anchor and focus stay
        /// as they were.
        /// </summary>
        public void SelectKeys(IEnumerable<string> keys)
        {
            var requestedKeys = new HashSet<string>(keys, StringComparer.Ordinal);
            var orderedKeys = GetCurrentItems().Select(GetSelectionKey)
                .Where(key => key != null && requestedKeys.Contains(key))
                .Cast<string>()
                .ToList();
            if (orderedKeys.Count == 0) return;

            ReplaceSelection(orderedKeys);
            // The first requested key in visual order, not in the caller's order, becomes anchor
            // and focus and is scrolled into view.
            anchorKey = orderedKeys[0];
            focusedKey = orderedKeys[0];
            BringItemIntoView(orderedKeys[0]);
        }

        /// <summary>
        /// The key only has to exist somewhere in the tree, collapsed descendants included, so an
        /// item hidden under a collapsed group can still be selected this way.
        /// </summary>
        public void SelectOnly(object item)
        {
            if (GetSelectionKey(item) is not string key ||
                !IsSelectableKey(key) ||
                !ContainsCurrentKey(key)) return;

            ReplaceSelection(new[] { key });
            anchorKey = key;
            focusedKey = key;
            BringItemIntoView(key);
        }

        public void ClearSelection()
        {
            selectedKeys.Clear();
            anchorKey = null;
            focusedKey = null;
            ScheduleVisualRefresh();
        }

        /// <summary>
        /// Focus stays where it is when it already lies in the new selection; otherwise it moves to
        /// the first visible row. The anchor then follows focus, and both become null when nothing
        /// is visible.
        /// </summary>
        public void SelectAllVisible()
        {
            var visibleKeys = GetCurrentItems().Select(GetSelectionKey).Where(k => k != null).Cast<string>().ToList();
            ReplaceSelection(visibleKeys);
            if (focusedKey == null || !selectedKeys.Contains(focusedKey)) focusedKey = visibleKeys.FirstOrDefault();
            anchorKey = focusedKey ?? visibleKeys.FirstOrDefault();
        }

        /// <summary>
        /// Only the sign of offset is used, so offset 3 moves one row just as 1 does, and movement
        /// stops at the first and last rows. With no focused row, a positive offset selects the
        /// first row and a negative one the last.
        /// </summary>
        public bool SelectAdjacentVisible(int offset)
        {
            if (offset == 0) return false;

            var items = GetCurrentItems();
            if (items.Count == 0) return false;

            var currentIndex = focusedKey == null ? -1 : items.FindIndex(item => string.Equals(GetSelectionKey(item), focusedKey, StringComparison.Ordinal));
            var nextIndex = currentIndex < 0
                ? (offset > 0 ? 0 : items.Count - 1)
                : Math.Max(0, Math.Min(items.Count - 1, currentIndex + Math.Sign(offset)));

            SelectOnly(items[nextIndex]);
            return true;
        }

        /// <summary>
        /// Dragging a selected row drags the whole selection in visual order; dragging an
        /// unselected row drags only that row and leaves the selection untouched. Section headers
        /// yield an empty payload.
        /// </summary>
        public IReadOnlyList<object> GetDragPayload(object source)
        {
            if (IsSelected(source)) return GetSelectedItemsInVisualOrder();
            if (!IsSelectableKey(GetSelectionKey(source))) return Array.Empty<object>();
            return new[] { source };
        }

        public void SetContextTarget(object item)
        {
            var key = GetSelectionKey(item);
            // The first comparison skips the tree search when nothing changed. The second avoids a
            // refresh when an unknown key turns into null while the target is already null.
            if (string.Equals(contextTargetKey, key, StringComparison.Ordinal)) return;
            if (key != null && !ContainsCurrentKey(key)) key = null;
            if (string.Equals(contextTargetKey, key, StringComparison.Ordinal)) return;

            contextTargetKey = key;
            ScheduleVisualRefresh();
        }

        public void ClearContextTarget()
        {
            if (contextTargetKey == null) return;
            contextTargetKey = null;
            ScheduleVisualRefresh();
        }

        /// <summary>
        /// Same rule as GetDragPayload, with null added: a right-click on a selected row acts on
        /// the whole selection, elsewhere only on the clicked row.
        /// </summary>
        public IReadOnlyList<object> GetContextActionItems(object clickedTarget)
        {
            if (clickedTarget is null) return Array.Empty<object>();
            if (IsSelected(clickedTarget)) return GetSelectedItemsInVisualOrder();
            if (!IsSelectableKey(GetSelectionKey(clickedTarget))) return Array.Empty<object>();
            return new[] { clickedTarget };
        }

        /// <summary>
        /// Also reached from the Collapsed event handler. Focus and anchor that pointed into the
        /// group move to the group's own key.
        /// </summary>
        public void ClearSelectedDescendantsOnCollapse(ConnectionGroup group)
        {
            if (group is null) return;
            ClearSelectedMembers(group.Members, GetSelectionKey(group));
        }

        /// <summary>
        /// Sections have no selectable key, so focus and anchor inside them become null.
        /// </summary>
        private void ClearSelectedDescendantsOnCollapse(ConnectionSourceSection section)
        {
            ClearSelectedMembers(section.Members, null);
        }

        private void ClearSelectedMembers(IEnumerable<object> members, string collapsedKey)
        {
            // EnumerateMembers walks all nested groups regardless of their own expanded state, so
            // deeper selected items are cleared as well.
            var descendantKeys = EnumerateMembers(members)
                .Select(GetSelectionKey)
                .Where(key => key != null)
                .Cast<string>()
                .ToList();
            if (descendantKeys.Count == 0) return;

            var changed = false;
            foreach (var key in descendantKeys)
            {
                changed |= selectedKeys.Remove(key);
            }
            // Focus, anchor and context target are only adjusted when at least one descendant was
            // actually deselected.
            if (!changed) return;

            if (focusedKey != null && descendantKeys.Contains(focusedKey)) focusedKey = collapsedKey;
            if (anchorKey != null && descendantKeys.Contains(anchorKey)) anchorKey = collapsedKey;
            if (contextTargetKey != null && descendantKeys.Contains(contextTargetKey)) contextTargetKey = null;
            ScheduleVisualRefresh();
        }

        public void Dispose()
        {
            // Setting disposed first also stops refresh passes already queued on the dispatcher,
            // because their callbacks check the flag.
            if (disposed) return;
            disposed = true;
            treeView.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, previewMouseLeftButtonDownHandler);
            treeView.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent, previewMouseLeftButtonUpHandler);
            treeView.RemoveHandler(UIElement.PreviewMouseRightButtonDownEvent, previewMouseRightButtonDownHandler);
            treeView.RemoveHandler(UIElement.PreviewKeyDownEvent, previewKeyDownHandler);
            treeView.RemoveHandler(TreeViewItem.CollapsedEvent, collapsedHandler);
            treeView.RemoveHandler(TreeViewItem.ExpandedEvent, expandedHandler);
            treeView.Unloaded -= TreeUnloaded;
            foreach (var generator in subscribedGenerators) generator.StatusChanged -= ItemContainerGeneratorStatusChanged;
            subscribedGenerators.Clear();
            // Attached values are cleared rather than set to false, so container styles fall back
            // to their own defaults.
            ClearContainerVisuals(treeView);
            // Clearing the inherited flag on the tree removes it from every descendant that
            // inherited it.
            treeView.ClearValue(IsSelectionManagedProperty);
        }

        private void TreePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Each new press cancels any collapse left pending by an earlier one, and any context
            // highlight.
            ResetPendingSingleClick();
            ClearContextTarget();
            var source = e.OriginalSource as DependencyObject;
            var clickedContainer = FindNearestContainer(source) as TreeViewItem;
            if (clickedContainer is null)
            {
                pendingDoubleClickKey = null;
                // A press on empty tree space clears the selection, but a press on the scroll bar
                // does not, so scrolling keeps the selection.
                if (!IsScrollBarSource(source)) ClearSelection();
                return;
            }

            if (clickedContainer.Header is ConnectionSourceSection sourceSection)
            {
                pendingDoubleClickKey = null;
                treeView.Focus();
                // Marking the event handled keeps the TreeView from selecting the section itself.
                // Toggling only when ClickCount is 1 stops a double-click from toggling twice.
                e.Handled = true;
                if (e.ClickCount == 1) ToggleSection(clickedContainer, sourceSection);
                return;
            }

            if (clickedContainer.Header is ConnectionSourcePlaceholder)
            {
                pendingDoubleClickKey = null;
                treeView.Focus();
                e.Handled = true;
                return;
            }

            // Presses on the expander arrow are left unhandled so the template's toggle expands or
            // collapses the row without changing the selection.
            if (IsExpanderSource(source, clickedContainer))
            {
                pendingDoubleClickKey = null;
                return;
            }

            var header = clickedContainer.Header;
            var key = GetSelectionKey(header);
            if (key is null)
            {
                pendingDoubleClickKey = null;
                return;
            }
            // Example: a first press on row X with ClickCount 1 records X; the next press with
            // ClickCount 2 on X is a double-click and clears the record. If that second press
            // lands on row Y, it is not a double-click.
            var isDoubleClick = e.ClickCount == 2 && string.Equals(pendingDoubleClickKey, key, StringComparison.Ordinal);
            pendingDoubleClickKey = e.ClickCount == 1 ? key : null;
            treeView.Focus();
            focusedKey = key;
            ScheduleVisualRefresh();

            var modifiers = Keyboard.Modifiers;
            var additive = (modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            // Shift selects from the anchor to this row; with Ctrl also held, the range is added
            // to the existing selection instead of replacing it.
            if ((modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) SelectRange(key, additive);
            else if (additive)
            {
                ToggleSelection(key);
                anchorKey = key;
            }
            else if (selectedKeys.Count > 1 && selectedKeys.Contains(key))
            {
                // Preserve a multi-selection when the user drags from it. A plain
                // click without a drag collapses it to this row on mouse up.
                pendingSingleClickKey = key;
            }
            else
            {
                ReplaceSelection(new[] { key });
                anchorKey = key;
            }
            // Handling the press here stops the TreeView's own selection and focus logic from
            // running.
            e.Handled = true;

            // A managed double-click applies to exactly the row under the cursor:
            // a connection is opened, a group is expanded or collapsed.
            if (isDoubleClick && header is Connection connection)
            {
                ConnectionDoubleClicked?.Invoke(connection);
                return;
            }
            if (isDoubleClick && header is ConnectionGroup)
            {
                // SetCurrentValue changes IsExpanded without replacing any binding on it;
                // collapsing raises Collapsed, which clears selected descendants.
                clickedContainer.SetCurrentValue(TreeViewItem.IsExpandedProperty, !clickedContainer.IsExpanded);
            }
        }

        private void TreePreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a pending collapse from a press on a multi-selected row matters here; other
            // releases are ignored.
            if (e.ChangedButton != MouseButton.Left || pendingSingleClickKey == null) return;
            var key = pendingSingleClickKey;
            // The collapse to one row is skipped after a drag or when the row no longer exists in
            // the tree.
            var shouldCollapse = !pendingSingleClickWasDragged && ContainsCurrentKey(key);
            ResetPendingSingleClick();
            if (!shouldCollapse) return;
            ReplaceSelection(new[] { key });
            anchorKey = key;
            focusedKey = key;
        }

        private void TreePreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right press cancels a pending collapse and breaks a double-click sequence, so the
            // multi-selection survives opening a context menu on it.
            ResetPendingSingleClick();
            pendingDoubleClickKey = null;
        }

        private void TreePreviewKeyDown(object sender, KeyEventArgs e)
        {
            var modifiers = Keyboard.Modifiers;
            // Ctrl+A selects every visible row and is handled before the navigation keys.
            if (e.Key == Key.A && (modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                SelectAllVisible();
                e.Handled = true;
                return;
            }

            // Navigation indexes into the flattened list of visible rows, so Up and Down cross
            // group boundaries and skip collapsed children and section headers.
            var items = GetCurrentItems();
            if (items.Count == 0) return;
            var currentIndex = focusedKey == null ? -1 : items.FindIndex(item => string.Equals(GetSelectionKey(item), focusedKey, StringComparison.Ordinal));
            int? nextIndex = null;
            switch (e.Key)
            {
                // With no focused row, Up starts from the last row and Down from the first; both
                // stop at the ends rather than wrapping.
                case Key.Up: nextIndex = currentIndex < 0 ? items.Count - 1 : Math.Max(0, currentIndex - 1); break;
                case Key.Down: nextIndex = currentIndex < 0 ? 0 : Math.Min(items.Count - 1, currentIndex + 1); break;
                case Key.Home: nextIndex = 0; break;
                case Key.End: nextIndex = items.Count - 1; break;
            }
            if (!nextIndex.HasValue) return;

            var key = GetSelectionKey(items[nextIndex.Value]);
            if (key == null) return;
            var additive = (modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            var ranged = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            focusedKey = key;
            // Ctrl alone moves only the focus and leaves the selection untouched; Shift extends
            // from the anchor, and Ctrl+Shift adds that range to the existing selection.
            if (ranged) SelectRange(key, additive);
            else if (!additive)
            {
                ReplaceSelection(new[] { key });
                anchorKey = key;
            }
            BringItemIntoView(key);
            e.Handled = true;
        }

        private void ToggleSection(TreeViewItem container, ConnectionSourceSection section)
        {
            // The container's state decides the new value, which is written to the section model,
            // to the container and to ConnectionService as the inverse collapsed flag before
            // listeners are told.
            var expanded = !container.IsExpanded;
            section.Expanded = expanded;
            container.SetCurrentValue(TreeViewItem.IsExpandedProperty, expanded);
            ConnectionService.SetCollapsed(section.SourceID, !expanded);
            SectionToggled?.Invoke(section);
        }

        /// <summary>
        /// Collapsed is a bubbling event from nested items, so the container is resolved from
        /// OriginalSource rather than from the sender, which is always the tree.
        /// </summary>
        private void TreeItemCollapsed(object sender, RoutedEventArgs e)
        {
            var container = FindNearestContainer(e.OriginalSource as DependencyObject) as TreeViewItem;
            if (container?.Header is ConnectionGroup group) ClearSelectedDescendantsOnCollapse(group);
            else if (container?.Header is ConnectionSourceSection section) ClearSelectedDescendantsOnCollapse(section);
            ScheduleVisualRefresh();
        }

        /// <summary>
        /// Expanding only reveals containers; selection is unchanged, but the new rows need their
        /// visuals and joins recomputed.
        /// </summary>
        private void TreeItemExpanded(object sender, RoutedEventArgs e) => ScheduleVisualRefresh();

        /// <summary>
        /// Mid-gesture state is dropped when the tree unloads, so a later press starts clean; the
        /// selection itself survives.
        /// </summary>
        private void TreeUnloaded(object sender, RoutedEventArgs e)
        {
            ResetPendingSingleClick();
            pendingDoubleClickKey = null;
            ClearContextTarget();
        }

        private void ToggleSelection(string key)
        {
            // Remove returning false means the key was absent, so it is added instead.
            if (!selectedKeys.Remove(key)) selectedKeys.Add(key);
            ScheduleVisualRefresh();
        }

        private void SelectRange(string targetKey, bool addToSelection)
        {
            // Ranges are measured over visible, non-section rows only. Example: visible [a,b,c,d]
            // with anchor b and target d gives Skip(1).Take(3) = b,c,d; target a gives
            // Skip(0).Take(2) = a,b.
            var visibleKeys = GetCurrentItems().Select(GetSelectionKey).Where(k => k != null).Cast<string>().ToList();
            var targetIndex = visibleKeys.IndexOf(targetKey);
            if (targetIndex < 0) return;

            var anchor = anchorKey;
            var anchorIndex = anchor is null ? -1 : visibleKeys.IndexOf(anchor);
            // With no visible anchor the target becomes the anchor, so the range is just the
            // target row.
            if (anchorIndex < 0)
            {
                anchor = targetKey;
                anchorIndex = targetIndex;
                anchorKey = targetKey;
            }

            // The range is a lazy query that ReplaceSelection enumerates once.
            var rangeKeys = visibleKeys.Skip(Math.Min(anchorIndex, targetIndex)).Take(Math.Abs(anchorIndex - targetIndex) + 1);
            if (addToSelection)
            {
                var union = new HashSet<string>(selectedKeys, StringComparer.Ordinal);
                union.UnionWith(rangeKeys);
                ReplaceSelection(union);
            }
            else ReplaceSelection(rangeKeys);

            focusedKey = targetKey;
        }

        /// <summary>
        /// A refresh is still queued when the set is unchanged, because callers often change focus
        /// or anchor at the same time and rely on the pass to redraw them.
        /// </summary>
        private void ReplaceSelection(IEnumerable<string> replacement)
        {
            var replacementSet = new HashSet<string>(replacement, StringComparer.Ordinal);
            if (selectedKeys.SetEquals(replacementSet))
            {
                ScheduleVisualRefresh();
                return;
            }

            selectedKeys.Clear();
            selectedKeys.UnionWith(replacementSet);
            ScheduleVisualRefresh();
        }

        /// <summary>
        /// Walks the data items, not the containers, so the result does not depend on which
        /// containers are realized. By default it follows the models' Expanded flags and leaves out
        /// section headers.
        /// </summary>
        private List<object> GetCurrentItems(bool includeCollapsedDescendants = false, bool includeSections = false)
        {
            var result = new List<object>();
            foreach (var item in treeView.Items.Cast<object>())
            {
                AppendTreeItem(item, result, includeCollapsedDescendants, includeSections);
            }
            return result;
        }

        private static void AppendTreeItem(object item, ICollection<object> result,
            bool includeCollapsedDescendants, bool includeSections)
        {
            if (item is ConnectionSourceSection section)
            {
                if (includeSections) result.Add(section);
                // Section members are walked when the section is expanded even if the header
                // itself is not listed.
                if (!includeCollapsedDescendants && !section.Expanded) return;
                foreach (var nested in section.Members)
                    AppendTreeItem(nested, result, includeCollapsedDescendants, includeSections);
                return;
            }

            // Keyless items are skipped together with any children they might have.
            if (GetSelectionKey(item) is null) return;

            result.Add(item);
            if (item is not ConnectionGroup group) return;
            if (!includeCollapsedDescendants && !group.Expanded) return;

            foreach (var nested in group.Members)
                AppendTreeItem(nested, result, includeCollapsedDescendants, includeSections);
        }

        /// <summary>
        /// Descends only through groups, in pre-order, and ignores Expanded, so hidden descendants
        /// are included.
        /// </summary>
        private static IEnumerable<object> EnumerateMembers(IEnumerable<object> members)
        {
            foreach (var member in members)
            {
                yield return member;
                if (member is ConnectionGroup group)
                {
                    foreach (var descendant in EnumerateMembers(group.Members)) yield return descendant;
                }
            }
        }

        /// <summary>
        /// Both lookups search the whole tree, collapsed descendants and section headers included.
        /// </summary>
        private bool ContainsCurrentKey(string key) => GetCurrentItems(true, true).Any(item => string.Equals(GetSelectionKey(item), key, StringComparison.Ordinal));
        private object FindCurrentItem(string key) => key == null ? null : GetCurrentItems(true, true).FirstOrDefault(item => string.Equals(GetSelectionKey(item), key, StringComparison.Ordinal));

        private void BringItemIntoView(string key)
        {
            ScheduleVisualRefresh();
            // Waiting for Loaded priority lets containers for newly selected or expanded rows be
            // generated first. Rows that are still not realized are not scrolled to.
            treeView.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (FindRealizedContainer(treeView, key) is TreeViewItem container) container.BringIntoView();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void ScheduleVisualRefresh()
        {
            // Checks disposed both when queuing and when running, so a pass queued just before
            // Dispose does nothing.
            if (disposed || visualRefreshPending) return;
            visualRefreshPending = true;
            treeView.Dispatcher.BeginInvoke(new Action(() =>
            {
                visualRefreshPending = false;
                if (!disposed) RefreshContainerVisuals();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void RefreshContainerVisuals()
        {
            if (disposed) return;
            var visibleSelectionJoins = GetVisibleSelectionJoins();
            var activeGenerators = new HashSet<ItemContainerGenerator>();
            ApplyContainerVisuals(treeView, activeGenerators, visibleSelectionJoins);
            // Generators no longer reached, for example from removed or recycled containers, are
            // unsubscribed; newly reached ones are subscribed once.
            foreach (var generator in subscribedGenerators.Except(activeGenerators).ToList())
            {
                generator.StatusChanged -= ItemContainerGeneratorStatusChanged;
                subscribedGenerators.Remove(generator);
            }
            foreach (var generator in activeGenerators.Where(generator => !subscribedGenerators.Contains(generator)))
            {
                generator.StatusChanged += ItemContainerGeneratorStatusChanged;
                subscribedGenerators.Add(generator);
            }
        }

        private void ApplyContainerVisuals(ItemsControl owner, ISet<ItemContainerGenerator> activeGenerators,
            IReadOnlyDictionary<string, (bool HasSelectedPrevious, bool HasSelectedNext)> visibleSelectionJoins)
        {
            // Record every generator so its status changes trigger a refresh, and
            // walk all realized descendants regardless of whether their parent is expanded.
            activeGenerators.Add(owner.ItemContainerGenerator);
            for (int i = 0; i < owner.Items.Count; i++)
            {
                // Only realized containers are touched; rows whose containers are not generated
                // get their visuals on a later pass triggered by StatusChanged.
                if (owner.ItemContainerGenerator.ContainerFromIndex(i) is not TreeViewItem container) continue;

                var key = GetSelectionKey(container.Header);
                var isSelected = key != null && selectedKeys.Contains(key);
                // Values are written only when they differ, avoiding needless property-change
                // notifications and style re-evaluation on every pass.
                if (GetIsItemSelected(container) != isSelected) SetIsItemSelected(container, isSelected);
                // The unjoined radius comes from TreeViewItemCornerHook on the container and is
                // the value used when the row has no selected neighbour.
                var baseCornerRadius = TreeViewItemCornerHook.GetCornerRadius(container);
                CornerRadius desiredCornerRadius;
                if (isSelected && key != null && visibleSelectionJoins.TryGetValue(key, out var joins))
                {
                    // Keep the item's curve on corners that are not attached to
                    // another visible selected row, so a lone selected row keeps
                    // its full rounded outline.
                    desiredCornerRadius = new CornerRadius(
                        joins.HasSelectedPrevious ? 0d : baseCornerRadius.TopLeft,
                        joins.HasSelectedPrevious ? 0d : baseCornerRadius.TopRight,
                        joins.HasSelectedNext ? 0d : baseCornerRadius.BottomRight,
                        joins.HasSelectedNext ? 0d : baseCornerRadius.BottomLeft);
                }
                else desiredCornerRadius = baseCornerRadius;
                if (GetSelectionCornerRadius(container) != desiredCornerRadius) SetSelectionCornerRadius(container, desiredCornerRadius);
                // Focus and context highlights are suppressed on selected rows so the selection
                // styling always wins.
                var isContextTarget = key != null && string.Equals(key, contextTargetKey, StringComparison.Ordinal) && !isSelected;
                if (GetIsContextTarget(container) != isContextTarget) SetIsContextTarget(container, isContextTarget);

                var isFocused = key != null && string.Equals(key, focusedKey, StringComparison.Ordinal) && !isSelected;
                if (GetIsItemFocused(container) != isFocused) SetIsItemFocused(container, isFocused);
                if (container.HasItems) ApplyContainerVisuals(container, activeGenerators, visibleSelectionJoins);
            }
        }

        /// <summary>
        /// Section headers are included so that a header between two selected rows breaks their
        /// join. Example: visible [S:x, C:a, C:b, S:y, C:c] with a, b, c selected gives
        /// a=(false,true), b=(true,false), c=(false,false).
        /// </summary>
        private IReadOnlyDictionary<string, (bool HasSelectedPrevious, bool HasSelectedNext)> GetVisibleSelectionJoins()
        {
            var visibleKeys = GetCurrentItems(includeSections: true)
                .Select(GetSelectionKey)
                .Where(key => key != null)
                .Cast<string>()
                .ToList();
            var result = new Dictionary<string, (bool, bool)>(StringComparer.Ordinal);
            for (var i = 0; i < visibleKeys.Count; i++)
            {
                var key = visibleKeys[i];
                if (!selectedKeys.Contains(key)) continue;
                result[key] = (
                    i > 0 && selectedKeys.Contains(visibleKeys[i - 1]),
                    i + 1 < visibleKeys.Count && selectedKeys.Contains(visibleKeys[i + 1]));
            }
            return result;
        }

        private static void ClearContainerVisuals(ItemsControl owner)
        {
            for (int i = 0; i < owner.Items.Count; i++)
            {
                if (owner.ItemContainerGenerator.ContainerFromIndex(i) is not TreeViewItem container) continue;
                container.ClearValue(IsItemSelectedProperty);
                container.ClearValue(IsContextTargetProperty);
                container.ClearValue(IsItemFocusedProperty);
                container.ClearValue(SelectionCornerRadiusProperty);
                if (container.HasItems) ClearContainerVisuals(container);
            }
        }

        /// <summary>
        /// Only the ContainersGenerated status schedules a refresh; a refresh pass does not
        /// generate containers itself, so the two cannot feed each other endlessly.
        /// </summary>
        private void ItemContainerGeneratorStatusChanged(object sender, EventArgs e)
        {
            if (sender is ItemContainerGenerator generator && generator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                ScheduleVisualRefresh();
            }
        }

        /// <summary>
        /// Depth-first search over realized containers; returns null when the row's container has
        /// not been generated.
        /// </summary>
        private TreeViewItem FindRealizedContainer(ItemsControl owner, string key)
        {
            for (int i = 0; i < owner.Items.Count; i++)
            {
                if (owner.ItemContainerGenerator.ContainerFromIndex(i) is not TreeViewItem container) continue;
                if (string.Equals(GetSelectionKey(container.Header), key, StringComparison.Ordinal)) return container;
                if (!container.HasItems) continue;
                if (FindRealizedContainer(container, key) is TreeViewItem nested) return nested;
            }
            return null;
        }

        private static TreeViewItem FindNearestContainer(DependencyObject source)
        {
            var current = source;
            while (current != null && current is not TreeViewItem) current = GetVisualOrLogicalParent(current);
            return current as TreeViewItem;
        }

        private static DependencyObject GetVisualOrLogicalParent(DependencyObject current)
        {
            // VisualTreeHelper.GetParent accepts only Visual and Visual3D, so content elements
            // such as text runs are walked through their logical parent.
            if (current is Visual || current is System.Windows.Media.Media3D.Visual3D) return VisualTreeHelper.GetParent(current);
            return LogicalTreeHelper.GetParent(current);
        }

        private static bool IsScrollBarSource(DependencyObject source)
        {
            for (var element = source; element != null; element = GetVisualOrLogicalParent(element))
            {
                if (element is ScrollBar) return true;
            }
            return false;
        }

        private static bool IsExpanderSource(DependencyObject source, TreeViewItem container)
        {
            // The walk stops at the clicked container, so toggles in its header content are
            // checked but nothing above it.
            for (var element = source; element != null && element != container; element = GetVisualOrLogicalParent(element))
            {
                if (element is not ToggleButton toggle) continue;
                // A toggle counts as the expander when it carries the template's
                // expander name or is templated by this container.
                if (toggle.Name == "Expander" || toggle.TemplatedParent == container) return true;
            }
            return false;
        }

        /// <summary>
        /// Clears both the deferred collapse and its drag flag together, so a later press never
        /// inherits a stale drag.
        /// </summary>
        private void ResetPendingSingleClick()
        {
            pendingSingleClickKey = null;
            pendingSingleClickWasDragged = false;
        }
    }
}
