/*
 * Shows a query executor's results as a tab by hosting a `ResultController` as its content. The
 * pin buttons on the controller and on the header share one handler, which passes the tab's pinned
 * state on to the controller. The controller can be detached to be used elsewhere, and after that
 * `CleanUp` does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal class QueryResultTab : ResultTabItem
    {
        public readonly ResultController ResultController;
        private bool IsControllerDetached;
        /// <summary>
        /// Negative sizes are clamped to zero, and the full finite available width is reported
        /// instead of the content's desired width.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var originalAvailableSize = availableSize;

            if (originalAvailableSize.Width < 0)
            {
                originalAvailableSize.Width = 0;
            }

            if (originalAvailableSize.Height < 0)
            {
                originalAvailableSize.Height = 0;
            }

            var baseSize = base.MeasureOverride(originalAvailableSize);

            if (!double.IsInfinity(originalAvailableSize.Width))
                baseSize.Width = originalAvailableSize.Width;

            return baseSize;
        }

        public QueryResultTab(DatabaseService databaseSv, QueryExecutor executor) {
            ResultController = new ResultController(databaseSv);

            SetResourceReference(StyleProperty, typeof(TabItem));
            
            Content = ResultController;
            ResultController.Executor = executor;

            ResultController.Margin = new Thickness(0, -1, 0, 0);

            ResultController.PinButton.Click += MakePinned;
            ItemHeader.PinButton.Click += MakePinned;
        }

        public void ClearCurrentVisibleSelection()
        {
            ResultController.TableData.UnselectAll();
        }

        /// <summary>
        /// Only the first call does work: it unhooks both pin handlers and clears `Content` without
        /// calling `ResultController.CleanUp`, so the caller receives a controller that is still
        /// live. Later calls return the same instance.
        /// </summary>
        public ResultController DetachResultController()
        {
            if (!IsControllerDetached)
            {
                IsControllerDetached = true;
                base.CleanUp();
                ResultController.PinButton.Click -= MakePinned;
                ItemHeader.PinButton.Click -= MakePinned;
                Content = null;
            }
            return ResultController;
        }

        /// <summary>
        /// Once the controller is detached this returns at once, so neither the base cleanup nor
        /// the controller's cleanup runs a second time.
        /// </summary>
        public override void CleanUp()
        {
            if (IsControllerDetached)
            {
                return;
            }

            base.CleanUp();

            ResultController.PinButton.Click -= MakePinned;
            ItemHeader.PinButton.Click -= MakePinned;

            ResultController.CleanUp();

            Content = null;
        }

        /// <summary>
        /// After the base handler runs, the resulting `IsPinned` is passed to the controller so
        /// both pin buttons show the same state.
        /// </summary>
        public override void MakePinned(object sender, RoutedEventArgs e)
        {
            base.MakePinned(sender, e);
            ResultController.MakePinned(IsPinned);
        }
    }
}
