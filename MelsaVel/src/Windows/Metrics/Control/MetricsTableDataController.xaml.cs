/*
 * Hosts a data table for one metrics query together with a popup editor for the query, the label
 * and the refresh mode. The constructor wires the table and the query editor to a database
 * service, and UpdateDatabaseService later rebinds them or disables the table when the service
 * goes away. The refresh-mode combo box writes the event type and rate into the shared setting
 * object, and the status button colour and the message text follow from them. The Show methods
 * switch between the table and the message text block, each making one visible and hiding the
 * other.
 */
namespace MelsaVel.Source.Windows.Metrics.Control
{
    using System;

    using Utils;

    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    using Service;
    using Drivers.SQL.Interfaces;

    using Windows.Metrics.Models;
    
    using RalraRa;
    using Windows.Workspace.Control;

    public partial class MetricsTableDataController: UserControl, IFlowCanvasContent
    {
        #region Properties
        private DatabaseService DatabaseSv = null;
        /// <summary>
        /// Database name remembered alongside the service so a change of database on the same
        /// service object can be detected; a null name is kept as an empty string.
        /// </summary>
        private string DatabaseScope = "";

        /// <summary>
        /// Query, StopRefresh, EventType and RefreshRate are read and written directly on this
        /// object, so changes made here are seen by whoever else holds it.
        /// </summary>
        private readonly MetricsObjectSetting Setting;

        /// <summary>
        /// Receives the label text on every keystroke in the label box.
        /// </summary>
        private readonly MetricsObject MObject = null;

        public readonly TableContentV4 Table;

        #endregion
        #region Init
        public MetricsTableDataController(DatabaseService databaseSv, MetricsObjectSetting setting, MetricsObject mObject)
        {
            this.DatabaseSv = databaseSv;
            this.DatabaseScope = databaseSv.DatabaseName ?? "";
            this.Setting = setting;
            this.MObject = mObject;

            this.InitializeComponent();

            // Setup Table
            this.Table = new TableContentV4(databaseSv);
            // The table can only be added after InitializeComponent, because TableHost does not
            // exist before it.
            this.TableHost.Children.Add(this.Table);
            MetricsObjectView.AttachInspectableText(this.MessageTbl);
            MetricsObjectView.AttachInspectableText(this.StatusTbl);

            this.Table.Type = RowType.Data;
            this.Table.Query = setting.Query;
            this.Table.HeadersVisibility = DataGridHeadersVisibility.Column;

            // Setup Editor Controller
            this.EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
            this.EditorController.AutoCompletionSv.IsCompletionTopMost = true;
            this.EditorController.QueryEditor.DatabaseSv = databaseSv;
            this.EditorController.QueryEditor.EnableHighlightCurrentQuery = !AppDelegate.AppSetting.DisableHighlightCurrentQuery;
            this.SetupData();

            // The owning window is only reachable once the control is loaded, so the Deactivated
            // hook that closes the editing popup is attached here.
            this.Loaded += (o, e) => {
                var window = Window.GetWindow(this);
                if (window != null) {
                    window.Deactivated += (object sender, EventArgs args) => {
                        this.CloseEditing();
                    };
                }
                this.ShowInitialMessageIfEmpty();
            };
        }

        internal void UpdateDatabaseService(DatabaseService databaseSv)
        {
            var newScope = databaseSv?.DatabaseName ?? "";
            // The scope counts as changed for a different service object or a different name, e.g.
            // the same service whose DatabaseName went from "a" to "b".
            var scopeChanged =
                !object.ReferenceEquals(this.DatabaseSv, databaseSv) ||
                this.DatabaseScope != newScope;

            this.DatabaseSv = databaseSv;
            this.DatabaseScope = newScope;
            this.EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
            this.EditorController.QueryEditor.DatabaseSv = databaseSv;

            // Without a service, any pending edit is cancelled before the table is made read-only
            // and emptied.
            if (databaseSv == null) {
                this.Table.CancelEdit();
                this.Table.IsReadOnly = true;
                this.Table.CleanUpData();
                return;
            }

            // Rebinding happens only on a scope change, so the same service with the same name
            // keeps its current binding.
            if (scopeChanged) {
                this.Table.RebindDatabaseService(databaseSv, true);
            }

            this.Table.IsReadOnly = false;
            this.Table.Query = this.Setting.Query;
        }

        private void SetupData()
        {
            this.LabelTb.TextChanged += LabelChanged;
        }
        #endregion

        #region UI function
        public void ShowEditing()
        {
            // Opening is skipped before load, since placement needs the window, and skipped when
            // already open.
            if (!IsLoaded || EditPopup.IsOpen) return;
            EditPopup.CustomPopupPlacementCallback = PopupPlacement;
            EditPopup.IsOpen = true;
        }

        public void CloseEditing()
        {
            if (!EditPopup.IsOpen) return;
            EditPopup.IsOpen = false;
        }

        private void LabelChanged(object sender, TextChangedEventArgs e)
        {
            InputLabel.Text = LabelTb.Text;
            this.MObject.Label = LabelTb.Text;
        }
        #endregion

        #region Event
        private void OkClick(object sender, RoutedEventArgs e)
        {
            CloseEditing();
        }

        private void DeleteClicked(object sender, RoutedEventArgs e)
        {
            CloseEditing();

            // The popup is closed first; the item is removed only when both the enclosing canvas
            // item and the flow canvas are found, otherwise nothing else happens.
            var item = this.VisualUpwardSearch<FlowCanvasItem>();
            if (item != null)
            {
                var flowCanvas = this.VisualUpwardSearch<RalraRa.FlowCanvas>();
                if (flowCanvas != null)
                {
                    flowCanvas.RemoveItem(item);
                }
            }
        }

        private void PauseBtnClicked(object sender, RoutedEventArgs e)
        {
            // Toggling the pause flag changes the status colour only in Tick mode.
            this.Setting.StopRefresh = !this.Setting.StopRefresh;
            UpdateStatusButton();
        }

        private void EventTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ComboBox comboBox))
            {
                return;
            }

            // The selected item's DataContext carries the rate as a string: "-2" means no refresh,
            // "-1" means event driven, and any other number, e.g. "5", selects Tick with
            // RefreshRate 5. Non-numeric values are ignored.
            if (comboBox.SelectedItem is ComboBoxItem item && item.DataContext is string value && int.TryParse(value, out var rate))
            {
                if (rate == -2)
                {
                    this.Setting.EventType = MetricsEventType.None;
                    this.Setting.RefreshRate = -2;
                    this.MessageTbl.Text = Localizer.Localized("NO_DATA");
                }
                else if (rate == -1)
                {
                    this.Setting.EventType = MetricsEventType.Event;
                    this.Setting.RefreshRate = -1;
                    this.MessageTbl.Text = Localizer.Localized("Waiting_for_events_dots");
                }
                else
                {
                    this.Setting.EventType = MetricsEventType.Tick;
                    this.Setting.RefreshRate = rate;
                    this.MessageTbl.Text = Localizer.Localized("NO_DATA");
                }

                this.UpdateStatusButton();
                // ShowMessage clears the table by default, so changing the mode discards the
                // current results.
                this.ShowMessage();
            }
        }
        #endregion

        #region Popup
        public CustomPopupPlacement[] PopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Screen position comes in device pixels while popup offsets are in
                // device-independent units, so the offsets below are divided by the horizontal
                // scale factor.
                var area = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
                var scale = ScreenUtils.ScreenScaling().Item1;

                var pos = Container.PointToScreen(new Point());
                // If the popup would run past the right edge of the working area, it is placed to
                // the left of the control; otherwise to the right, with a 10-unit gap.
                if (pos.X + ActualWidth + this.EditPopup.Width + 10 > area.Width)
                {
                    return new CustomPopupPlacement[]
                    {
                        new CustomPopupPlacement(new Point(-(this.EditPopup.Width + 10) / scale, 0), PopupPrimaryAxis.Horizontal),
                    };
                }
                else
                {
                    return new CustomPopupPlacement[]
                    {
                        new CustomPopupPlacement(new Point((ActualWidth + 10) / scale, 0), PopupPrimaryAxis.Horizontal),
                    };
                }
            }

            // Without a window the scale is unknown, so the unscaled right-hand offset is used.
            return new CustomPopupPlacement[]
            {
                new CustomPopupPlacement(new Point(ActualWidth + 10, 0), PopupPrimaryAxis.Horizontal),
            };
        }
        #endregion

        #region UI
        public void UpdateStatusButton()
        {
            switch (this.Setting.EventType)
            {
                case MetricsEventType.Tick:
                    // A resource reference rather than a fixed brush keeps the colour in step with
                    // theme resources; a paused Tick shows the disabled colour.
                    this.StatusBtn.SetResourceReference(ForegroundProperty, this.Setting.StopRefresh ? "MetricsDisableStatusColorBrush" : "MetricsTickStatusColorBrush");
                    break;
                case MetricsEventType.Event:
                    this.StatusBtn.SetResourceReference(ForegroundProperty, "MetricsEventStatusColorBrush");
                    break;
                default:
                    this.StatusBtn.SetResourceReference(ForegroundProperty, "MetricsNotAutoStatusColorBrush");
                    break;
            }
        }

        public void ShowMessage(bool clearTable = true)
        {
            if (clearTable)
            {
                // Reloading after clearing makes the grid reflect the now empty data before it is
                // hidden.
                this.Table.CleanUpData();
                this.Table.ReloadData();
            }

            this.Table.Visibility = Visibility.Hidden;
            this.MessageTbl.Visibility = Visibility.Visible;
        }

        public void ShowInitialMessageIfEmpty()
        {
            // Nothing is done when columns, rows or an append in progress exist, so data already
            // arriving is not hidden behind the message.
            if (this.Table.ResColumns.Count > 0 || this.Table.ResRows.Count > 0 || this.Table.IsAppendingData)
            {
                return;
            }

            // An existing message, such as the event-waiting text, is kept; only a blank one is
            // replaced.
            if (string.IsNullOrWhiteSpace(this.MessageTbl.Text))
            {
                this.MessageTbl.Text = Localizer.Localized("NO_DATA");
            }

            this.Table.Visibility = Visibility.Hidden;
            this.MessageTbl.Visibility = Visibility.Visible;
        }

        public void ShowData()
        {
            this.Table.Visibility = Visibility.Visible;
            this.MessageTbl.Visibility = Visibility.Hidden;
        }

        public void ShowResult()
        {
            // Only columns are checked, so a result with columns but zero rows still shows the
            // table.
            if (this.Table.ResColumns.Count == 0)
            {
                this.MessageTbl.Text = Localizer.Localized("NO_DATA");
                this.ShowMessage();
            }
            else
            {
                this.ShowData();
            }
        }
        #endregion

        #region UI event
        private void DataScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Marking the routed scroll event handled stops it from bubbling to ancestor elements.
            e.Handled = true;
        }
        #endregion
    }
}
