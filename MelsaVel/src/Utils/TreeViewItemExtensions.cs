using System.Windows.Controls;

namespace MelsaVel.Source.Utils
{
    public static class TreeViewItemExtensions
    {
        /// <summary>
        /// How deep the item sits in its tree: 0 for an item of the tree itself, 1 for the item of
        /// an item, and so on.
        /// </summary>
        public static int GetDepth(this TreeViewItem item)
        {
            int depth = 0;
            ItemsControl parent = ItemsControl.ItemsControlFromItemContainer(item);
            while (parent is TreeViewItem parentItem)
            {
                depth++;
                parent = ItemsControl.ItemsControlFromItemContainer(parentItem);
            }
            return depth;
        }
    }
}
