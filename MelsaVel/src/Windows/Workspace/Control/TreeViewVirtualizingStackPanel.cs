using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Items panel of virtualized trees. It can bring an item in by index, so the container of an
    /// item that was never scrolled into view can still be found.
    /// </summary>
    public class TreeViewVirtualizingStackPanel : VirtualizingStackPanel
    {
        public void BringIntoView(int index)
        {
            BringIndexIntoView(index);
        }

        /// <summary>
        /// The container of the item under the given tree or tree item, searched depth first. The
        /// parents on the way are expanded to generate their containers; branches that do not hold
        /// the item are collapsed again. Null when the item is not in the tree.
        /// </summary>
        public static TreeViewItem GetTreeViewItem(ItemsControl container, object item)
        {
            if (container == null)
                return null;
            if (container.DataContext == item && container is TreeViewItem found)
                return found;

            if (container is TreeViewItem treeViewItem && !treeViewItem.IsExpanded)
                container.SetValue(TreeViewItem.IsExpandedProperty, true);

            container.ApplyTemplate();
            var itemsPresenter = container.Template?.FindName("ItemsHost", container) as ItemsPresenter;
            if (itemsPresenter != null)
            {
                itemsPresenter.ApplyTemplate();
            }
            else
            {
                itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                if (itemsPresenter == null)
                {
                    container.UpdateLayout();
                    itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                }
            }
            if (itemsPresenter == null || VisualTreeHelper.GetChildrenCount(itemsPresenter) == 0)
                return null;

            var itemsHostPanel = VisualTreeHelper.GetChild(itemsPresenter, 0) as Panel;
            // Reading the children makes the panel create its generator.
            _ = itemsHostPanel?.Children;
            var virtualizingPanel = itemsHostPanel as TreeViewVirtualizingStackPanel;

            for (int index = 0; index < container.Items.Count; index++)
            {
                TreeViewItem subContainer;
                if (virtualizingPanel != null)
                {
                    virtualizingPanel.BringIntoView(index);
                    subContainer = container.ItemContainerGenerator.ContainerFromIndex(index) as TreeViewItem;
                }
                else
                {
                    subContainer = container.ItemContainerGenerator.ContainerFromIndex(index) as TreeViewItem;
                    subContainer?.BringIntoView();
                }

                if (subContainer == null)
                    continue;
                if (subContainer.DataContext == item)
                    return subContainer;
                var result = GetTreeViewItem(subContainer, item);
                if (result != null)
                    return result;
                subContainer.IsExpanded = false;
            }
            return null;
        }

        private static T FindVisualChild<T>(Visual visual) where T : Visual
        {
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(visual); index++)
            {
                if (VisualTreeHelper.GetChild(visual, index) is Visual child)
                {
                    if (child is T correctlyTyped)
                        return correctlyTyped;
                    var descendent = FindVisualChild<T>(child);
                    if (descendent != null)
                        return descendent;
                }
            }
            return null;
        }
    }
}
