/*
 * Shows a single result row as a scoreboard card: the score column's value in large text and the
 * detail column's value beneath it, each formatted with an optional thousand separator and unit.
 * ResRows and ResColumns hold the current result, and ReloadData reads only the first row from
 * them. ReloadData reruns whenever a column token, unit text or separator checkbox changes, so the
 * card reformats without a new query. The edit popup hosts two sub popups for picking the score
 * and detail columns; only one of them is open at a time, and both close when focus moves
 * elsewhere in the popup or the window deactivates. The refresh dropdown writes the event type and
 * rate into Setting and recolours the status button to match.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelsaVel.Source.Chart;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Windows.Workspace.Control;
using RalraRa;

namespace MelsaVel.Source.Windows.Metrics.Scoreboard
{
    /// <summary>
    /// The scoreboard card: one large value (the score column of the first result row) over a
    /// detail line (the detail column), each with its unit, thousand separator and colour. The
    /// edit popup holds the label, the query, the refresh choice and the score and detail pickers.
    /// </summary>
    public partial class MetricsScoreBoardController : UserControl, IFlowCanvasContent
    {
        /// <summary>
        /// Holds the refresh mode, rate, pause flag and colours that this card reads and writes.
        /// </summary>
        private readonly MetricsObjectSetting Setting;
        /// <summary>
        /// Receives the label text on every keystroke in LabelTb.
        /// </summary>
        private readonly MetricsObject MObject;
        /// <summary>
        /// Not readonly because UpdateDatabaseService replaces it.
        /// </summary>
        DatabaseService DatabaseSv;
        /// <summary>
        /// Only the first row is shown; both lists are read by ReloadData, and the column names
        /// also feed the pickers.
        /// </summary>
        public readonly List<RowInterface> ResRows = new List<RowInterface>();
        public readonly List<ColumnInterface> ResColumns = new List<ColumnInterface>();
        /// <summary>
        /// An empty string means no column is chosen. A name that is absent from ResColumns is
        /// treated the same way by ReloadData.
        /// </summary>
        public string ScoreColumn { get; set; } = "";
        public string DetailColumn { get; set; } = "";
        /// <summary>
        /// The same instance is cleared and refilled by BuildColumnSource rather than replaced.
        /// </summary>
        public ObservableCollection<string> ScoreColumnSource { get; set; } = new();
        public ObservableCollection<string> DetailColumnSource { get; set; } = new();

        /// <summary>
        /// Raised with a status text when the refresh choice becomes manual or event-driven.
        /// </summary>
        public delegate void UpdateMessageEventHandler(string message, bool ignoreEditing);
        public event UpdateMessageEventHandler UpdateMessage;

        /// <summary>
        /// Setting and MObject are assigned before InitializeComponent, so any handler the markup
        /// triggers during it already finds them set.
        /// </summary>
        public MetricsScoreBoardController(DatabaseService databaseSv, MetricsObjectSetting setting, MetricsObject mObject)
        {
            DatabaseSv = databaseSv;
            Setting = setting;
            MObject = mObject;

            InitializeComponent();
            MetricsObjectView.AttachInspectableText(ScoreTbl);
            MetricsObjectView.AttachInspectableText(StatusTbl);

            // Focusing the label, opening the refresh dropdown or clicking inside the edit popup
            // closes the column sub popups.
            LabelTb.GotFocus += (o, e) => CloseSubPopups();
            EventTypeCbb.DropDownOpened += (o, e) => CloseSubPopups();
            EditPopup.MouseDown += (o, e) => CloseSubPopups();

            // The completion service and the query editor get the same connection.
            // UpdateDatabaseService must keep all three in step.
            EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
            EditorController.AutoCompletionSv.IsCompletionTopMost = true;
            EditorController.QueryEditor.DatabaseSv = databaseSv;
            EditorController.QueryEditor.GotFocus += (o, e) => CloseSubPopups();

            LabelTb.TextChanged += (o, e) =>
            {
                InputLabel.Text = LabelTb.Text;
                MObject.Label = LabelTb.Text;
            };
            ScoreTokenField.TokenFieldChanged += ScoreTokenFieldDidChange;
            DetailTokenField.TokenFieldChanged += DetailTokenFieldDidChange;
            // ReloadData reads the unit boxes and checkboxes directly, so each edit reformats the
            // current values at once.
            ScoreUnitTb.TextChanged += (o, e) => ReloadData();
            DetailUnitTb.TextChanged += (o, e) => ReloadData();
            ScoreThousandCbx.Checked += (o, e) => ReloadData();
            ScoreThousandCbx.Unchecked += (o, e) => ReloadData();
            DetailThousandCbx.Checked += (o, e) => ReloadData();
            DetailThousandCbx.Unchecked += (o, e) => ReloadData();

            // The popups stay open on their own, so leaving the window closes the edit popup.
            Loaded += (o, e) =>
            {
                // GetWindow only finds a window once the card is in one, which is why this runs on
                // Loaded.
                var window = Window.GetWindow(this);
                if (window != null)
                    window.Deactivated += (a, b) => CloseEditing();
                // Colours the status button from the saved Setting once the card is shown.
                UpdateStatusButton();
            };
        }

        /// <summary>
        /// Swaps the connection for this card and its editor; the shown values stay until the
        /// next run.
        /// </summary>
        internal void UpdateDatabaseService(DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;
            EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
            EditorController.QueryEditor.DatabaseSv = databaseSv;
        }

        #region Edit
        public void ShowEditing()
        {
            // PopupPlacement measures the card's position on screen, which needs the card to be
            // loaded.
            if (!IsLoaded)
                return;
            EditPopup.CustomPopupPlacementCallback = PopupPlacement;
            EditPopup.IsOpen = true;
        }

        public void CloseEditing()
        {
            // The sub popups are closed first. They also refuse to open while the edit popup is
            // closed.
            CloseSubPopups();
            EditPopup.IsOpen = false;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            CloseEditing();
        }

        private void DeleteClicked(object sender, RoutedEventArgs e)
        {
            CloseEditing();
            // Walks up the visual tree to find the hosting canvas item. A card that is not inside
            // one is left in place.
            var canvasItem = ViewUtils.VisualUpwardSearch<FlowCanvasItem>(this);
            if (canvasItem is null)
                return;
            var canvas = ViewUtils.VisualUpwardSearch<FlowCanvas>(this);
            canvas?.RemoveItem(canvasItem);
        }

        private void PauseBtnClicked(object sender, RoutedEventArgs e)
        {
            // The pause only shows in the button colour while the mode is Tick; the Event and
            // manual colours ignore it.
            Setting.StopRefresh = !Setting.StopRefresh;
            UpdateStatusButton();
        }

        /// <summary>
        /// -2 is manual, -1 runs on events, any other number is the refresh interval in seconds.
        /// </summary>
        private void EventTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each dropdown item carries its number as a string in DataContext; items without a
            // number are ignored. For example, "30" selects Tick with a RefreshRate of 30.
            if (EventTypeCbb.SelectedItem is not ComboBoxItem item || item.DataContext is not string str || !int.TryParse(str, out int value))
                return;
            if (value == -2)
            {
                Setting.EventType = MetricsEventType.None;
                Setting.RefreshRate = -2;
                UpdateMessage?.Invoke(Localizer.Localized("NO_DATA"), true);
            }
            else if (value == -1)
            {
                Setting.EventType = MetricsEventType.Event;
                Setting.RefreshRate = -1;
                UpdateMessage?.Invoke(Localizer.Localized("Waiting_for_events_dots"), true);
            }
            else
            {
                Setting.EventType = MetricsEventType.Tick;
                Setting.RefreshRate = value;
            }
            UpdateStatusButton();
        }

        public void UpdateStatusButton()
        {
            // Tick uses one colour when paused and another when running, and Event has its own.
            // None and Unknown share the not-auto colour. Resource references follow theme
            // changes.
            if (Setting.EventType == MetricsEventType.Tick)
                StatusBtn.SetResourceReference(ForegroundProperty, Setting.StopRefresh ? "MetricsDisableStatusColorBrush" : "MetricsTickStatusColorBrush");
            else if (Setting.EventType == MetricsEventType.Event)
                StatusBtn.SetResourceReference(ForegroundProperty, "MetricsEventStatusColorBrush");
            else
                StatusBtn.SetResourceReference(ForegroundProperty, "MetricsNotAutoStatusColorBrush");
        }
        #endregion

        #region Score and detail
        public void CloseSubPopups()
        {
            ScorePopup.IsOpen = false;
            DetailPopup.IsOpen = false;
        }

        /// <summary>
        /// Opens only while the edit popup is open, and never together with the detail popup.
        /// </summary>
        public void ShowYAxisPopup()
        {
            // The placement is rebuilt on every open, from the button's current position.
            if (!EditPopup.IsOpen)
            {
                ScorePopup.IsOpen = false;
                return;
            }
            DetailPopup.IsOpen = false;
            ScorePopup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => SubPopupPlacement(ScoreBtn, ScorePopup);
            ScorePopup.IsOpen = true;
        }

        public void ShowDetailPopup()
        {
            if (!EditPopup.IsOpen)
            {
                DetailPopup.IsOpen = false;
                return;
            }
            ScorePopup.IsOpen = false;
            DetailPopup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => SubPopupPlacement(DetailBtn, DetailPopup);
            DetailPopup.IsOpen = true;
        }

        public void BuildScoreColumnSource()
        {
            BuildColumnSource(ScoreColumnSource, ScoreColumnCbb);
        }

        public void BuildDetailColumnSource()
        {
            BuildColumnSource(DetailColumnSource, DetailColumnCbb);
        }

        /// <summary>
        /// Keeps the result's column order unless the app setting is 1, in which case names are
        /// sorted with the default string comparer.
        /// </summary>
        private void BuildColumnSource(ObservableCollection<string> source, ComboBox comboBox)
        {
            var columnNames = ResColumns.Select(o => o.Name).ToList();
            if (AppDelegate.AppSetting.DefaultAvancedFilterColumnSort == 1)
                columnNames.Sort();
            source.Clear();
            foreach (var columnName in columnNames)
                source.Add(columnName);
            // The prompt text is set only when there is at least one column to pick.
            if (columnNames.Count > 0)
                comboBox.Text = Localizer.Localized("Add_a_column");
        }

        private void ScoreColumnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is string selectedItem)
            {
                // Resetting the index lets the same column be picked again. The SelectionChanged
                // this raises has no added items, so the guard skips it.
                ScoreColumnCbb.SelectedIndex = -1;
                // Clearing first makes the pick replace any earlier column.
                ScoreTokenField.ClearTokens();
                ScoreTokenField.AddToken(selectedItem);
            }
        }

        private void DetailColumnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is string selectedItem)
            {
                DetailColumnCbb.SelectedIndex = -1;
                DetailTokenField.ClearTokens();
                DetailTokenField.AddToken(selectedItem);
            }
        }

        private void ScoreTokenFieldDidChange(object sender, EventArgs e)
        {
            // Unsubscribing keeps the token rewrite inside SingleToken from re-entering this
            // handler.
            ScoreTokenField.TokenFieldChanged -= ScoreTokenFieldDidChange;
            ScoreColumn = SingleToken(ScoreTokenField);
            ReloadData();
            ScoreTokenField.TokenFieldChanged += ScoreTokenFieldDidChange;
        }

        private void DetailTokenFieldDidChange(object sender, EventArgs e)
        {
            DetailTokenField.TokenFieldChanged -= DetailTokenFieldDidChange;
            DetailColumn = SingleToken(DetailTokenField);
            ReloadData();
            DetailTokenField.TokenFieldChanged += DetailTokenFieldDidChange;
        }

        /// <summary>
        /// A score or detail is one column: only the last token typed is kept.
        /// </summary>
        private static string SingleToken(TokenField field)
        {
            // For example, tokens [a, b, c] are cleared and c is re-added, so the result is "c".
            // With no tokens the result is "".
            var tokens = field.GetTokens();
            if (tokens.Count > 1)
            {
                var last = tokens[tokens.Count - 1];
                field.ClearTokens();
                field.AddToken(last);
                tokens = field.GetTokens();
            }
            return tokens.Count > 0 ? tokens[0] : "";
        }

        private void ScoreColorChanged(object sender, RoutedEventArgs e)
        {
            // The button Tag holds the preset index as a string. Non-numeric or out-of-range tags
            // leave the colour unchanged.
            if (sender is Button btn && int.TryParse(btn.Tag as string, out var index) && index >= 0 && index < ChartColorSelection.PresetCount)
            {
                var preset = ChartColorSelection.Preset(index);
                Setting.ScoreColor.Set(preset.Hex, index);
                // Only the swatch is repainted here; the text colour is not touched by ReloadData.
                ScoreColorGrid.Background = Setting.ScoreBrush;
            }
        }

        private void DetailColorChanged(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && int.TryParse(btn.Tag as string, out var index) && index >= 0 && index < ChartColorSelection.PresetCount)
            {
                var preset = ChartColorSelection.Preset(index);
                Setting.DetailColor.Set(preset.Hex, index);
                DetailColorGrid.Background = Setting.DetailBrush;
            }
        }

        /// <summary>
        /// Shows the first row's score and detail values. With no rows, or no score column
        /// chosen, the score area says why instead.
        /// </summary>
        public void ReloadData()
        {
            // Missing columns or rows blank the detail line and put the no-data text in the score
            // area.
            if (ResColumns.Count == 0 || ResRows.Count == 0)
            {
                ScoreTbl.Text = Localizer.Localized("NO_DATA");
                DetailTbl.Text = "";
                return;
            }
            if (string.IsNullOrEmpty(ScoreColumn) || !ResColumns.Any(o => o.Name == ScoreColumn))
            {
                ScoreTbl.Text = Localizer.Localized("Please_select_a_y_axis_column");
            }
            else
            {
                ScoreTbl.Text = FormatValue(ResRows[0].Raw(ScoreColumn), ScoreThousandCbx.IsChecked == true, ScoreUnitTb.Text);
            }
            // The detail line is computed even when the score column is missing, so it can show
            // while the score area asks for a column.
            DetailTbl.Text = string.IsNullOrEmpty(DetailColumn) || !ResColumns.Any(o => o.Name == DetailColumn)
                ? ""
                : FormatValue(ResRows[0].Raw(DetailColumn), DetailThousandCbx.IsChecked == true, DetailUnitTb.Text);
        }

        /// <summary>
        /// Numbers get the thousand separator when asked, keeping their decimals; anything else is
        /// shown as it came. The unit follows the value after a space.
        /// </summary>
        private static string FormatValue(string raw, bool useThousandSeparator, string unit)
        {
            // A null raw value shows as empty text.
            var text = raw ?? "";
            // Parsing accepts signs, a dot and commas under the invariant culture. Values such as
            // "1e5" or text fail to parse and are shown unchanged.
            if (useThousandSeparator && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
            {
                int dot = text.IndexOf('.');
                // The decimals are counted from the raw text, so trailing zeros are kept. For
                // example, "1234.50" has its dot at index 4 in a length of 7, giving 2 decimals.
                // With a unit of "kg" it becomes "1,234.50 kg" under an English culture.
                int decimals = dot >= 0 ? text.Length - dot - 1 : 0;
                text = number.ToString("N" + decimals, CultureInfo.CurrentCulture);
            }
            return string.IsNullOrEmpty(unit) ? text : text + " " + unit;
        }
        #endregion

        #region Placement
        public CustomPopupPlacement[] PopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // The working area is taken from the screen at the window's top-left corner.
                var area = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
                var (scaleX, _) = ScreenUtils.ScreenScaling();
                // The card's right edge on screen, plus the popup width and a 10-unit gap, decides
                // the side. For example, an origin of 1000, a width of 300 and a popup of 400 give
                // 1710; in a 1600-wide area the popup goes left at -410 divided by the scale.
                var origin = Container.PointToScreen(new Point(0, 0));
                // Beside the card on the right, or on the left when the screen ends first.
                var x = origin.X + ActualWidth + EditPopup.Width + 10 > area.Width
                    ? -(EditPopup.Width + 10) / scaleX
                    : (ActualWidth + 10) / scaleX;
                return new[] { new CustomPopupPlacement(new Point(x, 0), PopupPrimaryAxis.Horizontal) };
            }
            // Without a window the popup sits to the right of the card, unscaled.
            return new[] { new CustomPopupPlacement(new Point(ActualWidth + 10, 0), PopupPrimaryAxis.Horizontal) };
        }

        /// <summary>
        /// Centred under its button, or above it when it would pass the bottom of the screen.
        /// </summary>
        private CustomPopupPlacement[] SubPopupPlacement(Button button, Popup popup)
        {
            var window = Window.GetWindow(this);
            if (window == null)
                return new[] { new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.Vertical) };
            var area = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
            var (scaleX, scaleY) = ScreenUtils.ScreenScaling();
            var onScreen = button.PointToScreen(new Point(0, 0));
            var inCard = button.TranslatePoint(new Point(0, 0), this);
            // Centres the popup on the button. For example, a button at x 50 that is 40 wide, with
            // a 200-wide popup, gives 50 + 20 - 100 = -30 before scaling. This relies on the
            // popup's own Width and Height being set.
            var x = (inCard.X + button.ActualWidth / 2 - popup.Width / 2) / scaleX;
            // Flips above the button when the space below it plus the popup height and the gap
            // would pass the working area's height.
            var y = onScreen.Y + button.ActualHeight + popup.Height + 10 > area.Height
                ? (inCard.Y - popup.Height - 10) / scaleY
                : (inCard.Y + button.ActualHeight + 10) / scaleY;
            return new[] { new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.Vertical) };
        }
        #endregion
    }
}
