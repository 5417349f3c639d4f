using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// A tree whose items are selected many at a time: a click selects one item, Ctrl+click toggles
    /// one, Shift+click selects the run from the last clicked item. Each item container carries the
    /// attached IsItemSelected flag; the tree's attached SelectedItems list, when one is set,
    /// follows the selected data items.
    /// </summary>
    public class MultiSelectTreeView : TreeView
    {
        public static readonly DependencyProperty IsItemSelectedProperty = DependencyProperty.RegisterAttached(
            "IsItemSelected", typeof(bool), typeof(MultiSelectTreeView), new PropertyMetadata(false, OnIsItemSelectedChanged));

        public static bool GetIsItemSelected(DependencyObject element) => (bool)element.GetValue(IsItemSelectedProperty);
        public static void SetIsItemSelected(DependencyObject element, bool value) => element.SetValue(IsItemSelectedProperty, value);

        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.RegisterAttached(
            "SelectedItems", typeof(IList), typeof(MultiSelectTreeView), new PropertyMetadata(null));

        public static IList GetSelectedItems(DependencyObject element) => (IList)element.GetValue(SelectedItemsProperty);
        public static void SetSelectedItems(DependencyObject element, IList value) => element.SetValue(SelectedItemsProperty, value);

        /// <summary>
        /// The item a Shift+click range starts from: the last item clicked without Shift.
        /// </summary>
        private TreeViewItem StartItem;

        public MultiSelectTreeView()
        {
            AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ItemPreviewMouseLeftButtonDown), true);
        }

        private static void OnIsItemSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TreeViewItem treeViewItem)
                return;
            var tree = FindTree(treeViewItem);
            var list = tree == null ? null : GetSelectedItems(tree);
            if (list == null)
                return;
            var item = tree.ItemContainerGenerator.ItemFromContainer(treeViewItem);
            if (item == DependencyProperty.UnsetValue)
                item = treeViewItem.Header;
            if ((bool)e.NewValue)
            {
                if (!list.Contains(item) && CanHold(list, item))
                    list.Add(item);
            }
            else
            {
                list.Remove(item);
            }
        }

        /// <summary>
        /// A typed list (an ObservableCollection of SQLItem, say) only takes items of its type.
        /// </summary>
        private static bool CanHold(IList list, object item)
        {
            var elementType = list.GetType().GetInterfaces()
                .FirstOrDefault(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>))?
                .GetGenericArguments()[0];
            return elementType == null || elementType.IsInstanceOfType(item);
        }

        private static MultiSelectTreeView FindTree(DependencyObject element)
        {
            while (element != null && element is not MultiSelectTreeView)
            {
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return element as MultiSelectTreeView;
        }

        private static TreeViewItem FindItem(DependencyObject element)
        {
            while (element != null && element is not TreeViewItem)
            {
                if (element is MultiSelectTreeView)
                    return null;
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return element as TreeViewItem;
        }

        private void ItemPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = FindItem(e.OriginalSource as DependencyObject);
            if (item == null)
                return;
            bool control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (shift && StartItem != null)
            {
                SelectMultipleItemsContinuously(StartItem, item, control);
                return;
            }
            if (control)
            {
                SetIsItemSelected(item, !GetIsItemSelected(item));
            }
            else if (!GetIsItemSelected(item) || e.ClickCount > 1 || SelectedContainers().Count() == 1)
            {
                // A press on an item of a larger selection keeps the selection, so it can be
                // dragged or opened in its context menu.
                DeselectAllItems();
                SetIsItemSelected(item, true);
            }
            StartItem = item;
        }

        private IEnumerable<TreeViewItem> SelectedContainers() => EnumerateItemsDepthFirst(this).Where(GetIsItemSelected);

        public virtual void DeselectAllItems()
        {
            foreach (var item in EnumerateItemsDepthFirst(this))
            {
                if (GetIsItemSelected(item))
                    SetIsItemSelected(item, false);
            }
        }

        public void SelectAllItems()
        {
            foreach (var item in EnumerateItemsDepthFirst(this))
            {
                SetIsItemSelected(item, true);
            }
        }

        /// <summary>
        /// Selects the items shown from startItem to endItem, in either order; with shiftControl
        /// the items selected before stay selected.
        /// </summary>
        public virtual void SelectMultipleItemsContinuously(TreeViewItem startItem, TreeViewItem endItem, bool shiftControl = false)
        {
            if (startItem == null || endItem == null)
                return;
            bool inRange = false;
            foreach (var item in EnumerateItemsDepthFirst(this).Where(item => item.IsVisible))
            {
                bool isEdge = item == startItem || item == endItem;
                if (isEdge || inRange)
                {
                    SetIsItemSelected(item, true);
                }
                else if (!shiftControl)
                {
                    SetIsItemSelected(item, false);
                }
                if (isEdge && startItem != endItem)
                    inRange = !inRange;
            }
        }

        /// <summary>
        /// Selects the shown items that are in the list or that the predicate accepts, and only
        /// those.
        /// </summary>
        public void SelectItems(List<object> items, Func<object, bool> match)
        {
            foreach (var container in EnumerateItemsDepthFirst(this))
            {
                var item = container.Header;
                SetIsItemSelected(container, items.Contains(item) || match(item));
            }
        }

        /// <summary>
        /// The generated item containers under the given control, parents before their children,
        /// in the order they are shown.
        /// </summary>
        protected static IEnumerable<TreeViewItem> EnumerateItemsDepthFirst(ItemsControl parent)
        {
            if (parent == null)
                yield break;
            for (int index = 0; index < parent.Items.Count; index++)
            {
                if (parent.ItemContainerGenerator.ContainerFromIndex(index) is TreeViewItem item)
                {
                    yield return item;
                    foreach (var child in EnumerateItemsDepthFirst(item))
                        yield return child;
                }
            }
        }
    }
}
