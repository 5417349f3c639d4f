/*
 * A tab that hosts a result list of query results and always measures to the full finite available
 * width. The constructor wires the pin buttons on both the list and the tab header to MakePinned.
 * CleanUp undoes that wiring, cleans up the ResultController of each QueryResultTreeItem entry,
 * empties the list and detaches it from the tab.
 */
using System.Windows;

namespace MelsaVel.Source.Windows.Workspace.Control {
    internal class QueryResultListTab : ResultTabItem {
        /// <summary>
        /// Negative sizes are clamped to zero before measuring, and the result reports the finite
        /// full available width, so the tab stretches horizontally whatever its content asks for.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) {
            var availableSize2 = availableSize;
            if (availableSize2.Width < 0)
                availableSize2.Width = 0;

            if (availableSize2.Height < 0)
                availableSize2.Height = 0;

            var outSize = base.MeasureOverride(availableSize2);
            if (!double.IsInfinity(availableSize2.Width))
                outSize.Width = availableSize2.Width;

            return outSize;
        }

        public readonly ResultListController ResultList = new ResultListController();

        public QueryResultListTab() {
            SetResourceReference(StyleProperty, typeof(System.Windows.Controls.TabItem));
            Content = ResultList;

            // Negative top and bottom margins let the list extend 1 unit above and 5 units below
            // the tab's content area.
            ResultList.Margin = new Thickness(0, -1, 0, -5);

            // Both buttons share one handler, so pinning from the list or from the header changes
            // the same tab state.
            ResultList.PinButton.Click += MakePinned;
            ItemHeader.PinButton.Click += MakePinned;
        }

        public void ClearCurrentVisibleSelection() {
            // Only QueryResultTreeItem entries have a grid to unselect, and any other item type in
            // the source is skipped.
            foreach (var item in ResultList.ResultSource) {
                if (item is QueryResultTreeItem result)    
                    result.ResultController.TableData.UnselectAll();
            }
        }

        public override void CleanUp() {
            base.CleanUp();

            // These unsubscriptions mirror the two subscriptions made in the constructor.
            ResultList.PinButton.Click -= MakePinned;
            ItemHeader.PinButton.Click -= MakePinned;

            foreach (var item in ResultList.ResultSource) {
                if (item is QueryResultTreeItem result)
                    result.ResultController.CleanUp();
            }

            // The list is cleared only after the loop above, because the loop reads its entries.
            ResultList.ResultSource.Clear();

            Content = null;
        }

        public override void MakePinned(object sender, RoutedEventArgs e) {
            base.MakePinned(sender, e);

            // The base handler runs first, so the list receives IsPinned as the base leaves it.
            ResultList.MakePinned(IsPinned);
        }
    }
}
