using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Metrics.Extension;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Windows.Workspace.Control;
using RalraRa;

namespace MelsaVel.Source.Windows.Metrics.Dropdown
{
    /// <summary>
    /// The dropdown card: a combo box whose options come from the saved options or from its
    /// query's rows (the title column shown, the value column submitted). Picking an option hands
    /// "$name" = value to the cards it is linked to, unless it waits for an event.
    /// </summary>
    public partial class MetricsDropdownController : UserControl, IFlowCanvasContent
    {
        /// <summary>One option as saved: the title shown and the value submitted.</summary>
        public class DropdownValue
        {
            public string Title { get; set; }
            public string Value { get; set; }

            public DropdownValue(string title, string value)
            {
                Title = title;
                Value = value;
            }
        }

        private readonly MetricsObjectSetting Setting;
        private readonly MetricsObject MObject;
        DatabaseService DatabaseSv;
        /// <summary>
        /// These are not filled in this class; DataLoaded reads them to rebuild Values.
        /// </summary>
        public readonly List<RowInterface> ResRows = new List<RowInterface>();
        public readonly List<ColumnInterface> ResColumns = new List<ColumnInterface>();
        /// <summary>
        /// Values holds the options; ReloadData rebuilds Items from it.
        /// </summary>
        public readonly List<DropdownValue> Values = new List<DropdownValue>();
        public ObservableCollection<MetricsDropdownItem> Items { get; } = new ObservableCollection<MetricsDropdownItem>();
        public ObservableCollection<string> TitleColumnSource { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> ValueColumnSource { get; } = new ObservableCollection<string>();
        /// <summary>
        /// DataLoaded replaces an empty or unknown key: the title with the first column, the value
        /// with the title column.
        /// </summary>
        public string TitleKey { get; set; } = "";
        public string ValueKey { get; set; } = "";
        /// <summary>The option index to select once the options are in; -1 for none.</summary>
        public int LastSelectedValue { get; set; } = -1;
        // Set while the selection is changed in code, so only a pick by the user submits.
        private bool IsSelectingInCode;

        public delegate void UpdateMessageEventHandler(string message, bool ignoreEditing);
        public event UpdateMessageEventHandler UpdateMessage;

        public MetricsDropdownController(DatabaseService databaseSv, MetricsObjectSetting setting, MetricsObject mObject)
        {
            DatabaseSv = databaseSv;
            Setting = setting;
            MObject = mObject;

            InitializeComponent();

            LabelTb.TextChanged += (o, e) =>
            {
                InputLabel.Text = LabelTb.Text;
                MObject.Label = LabelTb.Text;
            };
            NameTb.TextChanged += (o, e) =>
            {
                DescriptionTb.Text = string.Format(Localizer.Localized("Value_will_be_submitted_with_variable_name_0"), NameTb.Text);
            };
            // Moving focus to another field or pressing in the popup closes the column sub-popups.
            LabelTb.GotFocus += (o, e) => CloseSubPopups();
            NameTb.GotFocus += (o, e) => CloseSubPopups();
            EventTypeCbb.DropDownOpened += (o, e) => CloseSubPopups();
            EditPopup.MouseDown += (o, e) => CloseSubPopups();

            EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
            EditorController.AutoCompletionSv.IsCompletionTopMost = true;
            EditorController.QueryEditor.DatabaseSv = databaseSv;
            EditorController.QueryEditor.GotFocus += (o, e) => CloseSubPopups();

            TitleTokenField.TokenFieldChanged += TitleTokenFieldDidChange;
            ValueTokenField.TokenFieldChanged += ValueTokenFieldDidChange;

            Loaded += (o, e) =>
            {
                var window = Window.GetWindow(this);
                if (window != null)
                    window.Deactivated += (a, b) => CloseEditing();
            };
        }

        internal void UpdateDatabaseService(DatabaseService databaseSv)
        {
            // Only the editor follows the new service; the options already shown are not reloaded.
            DatabaseSv = databaseSv;
            EditorController.AutoCompletionSv.DatabaseSv = databaseSv;
            EditorController.QueryEditor.DatabaseSv = databaseSv;
        }

        #region Edit
        public void ShowEditing()
        {
            // Only an unloaded card is skipped; an open popup is simply set open again.
            if (!IsLoaded)
                return;
            EditPopup.CustomPopupPlacementCallback = PopupPlacement;
            EditPopup.IsOpen = true;
        }

        public void CloseEditing()
        {
            // The sub-popups close first so none stays open after the editor is gone.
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
            var canvasItem = ViewUtils.VisualUpwardSearch<FlowCanvasItem>(this);
            if (canvasItem is null)
                return;
            var canvas = ViewUtils.VisualUpwardSearch<FlowCanvas>(this);
            canvas?.RemoveItem(canvasItem);
        }

        /// <summary>
        /// -2 is manual, -1 reloads the options on events, any other number is the refresh
        /// interval in seconds.
        /// </summary>
        private void EventTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EventTypeCbb.SelectedItem is not ComboBoxItem item || item.DataContext is not string str || !int.TryParse(str, out int value))
                return;
            if (value == -2)
            {
                Setting.EventType = MetricsEventType.None;
                Setting.RefreshRate = -2;
            }
            else if (value == -1)
            {
                Setting.EventType = MetricsEventType.Event;
                Setting.RefreshRate = -1;
                // Only event mode posts a message here.
                UpdateMessage?.Invoke(Localizer.Localized("Waiting_for_events_dots"), true);
            }
            else
            {
                Setting.EventType = MetricsEventType.Tick;
                Setting.RefreshRate = value;
            }
        }

        private void SubmitEventChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SubmitCbb.SelectedItem is ComboBoxItem item && item.DataContext is string str && int.TryParse(str, out int value))
                Setting.SubmitType = value.ToMetricsSubmitType();
        }
        #endregion

        #region Options
        /// <summary>
        /// Builds the options from the query's rows when there are any, then shows them and
        /// selects the remembered option.
        /// </summary>
        public void DataLoaded()
        {
            // With no columns, Values is left as it is, for example the saved options, and is only
            // shown again.
            if (ResColumns.Count > 0)
            {
                var names = ResColumns.Select(o => o.Name).ToList();
                // A key that names no column of the result falls back to the first column.
                var titleKey = names.Contains(TitleKey) ? TitleKey : names[0];
                // The value falls back to the title column, not the first column: with columns id
                // and name, TitleKey "name" and ValueKey "", each option submits its name.
                var valueKey = names.Contains(ValueKey) ? ValueKey : titleKey;
                // Values is rebuilt from scratch, so a result with columns but no rows leaves no
                // options.
                Values.Clear();
                foreach (var row in ResRows)
                    Values.Add(new DropdownValue(row.Raw(titleKey) ?? "", row.Raw(valueKey) ?? ""));
            }
            ReloadData();
        }

        /// <summary>
        /// Shows the options held in Values and selects LastSelectedValue when it is one of them.
        /// </summary>
        public void ReloadData()
        {
            // Clearing and refilling Items raises selection changes; the flag makes
            // ItemSelectionChanged ignore them so nothing is submitted.
            IsSelectingInCode = true;
            Items.Clear();
            foreach (var value in Values)
                Items.Add(new MetricsDropdownItem(value.Title, value.Value));
            // An out-of-range index clears the selection, but LastSelectedValue itself is kept: 5
            // with three options selects nothing and stays 5.
            ItemsCbb.SelectedIndex = LastSelectedValue >= 0 && LastSelectedValue < Items.Count ? LastSelectedValue : -1;
            IsSelectingInCode = false;
        }

        public int GetItemIndex()
        {
            // Falls back to the remembered index, which may be -1 or past the current options.
            return ItemsCbb.SelectedIndex >= 0 ? ItemsCbb.SelectedIndex : LastSelectedValue;
        }

        public string GetItemValue()
        {
            return (ItemsCbb.SelectedItem as MetricsDropdownItem)?.Value ?? "";
        }

        public List<Dictionary<string, object>> GetOptions()
        {
            return Values.Select(value => new Dictionary<string, object>
            {
                { "title", value.Title },
                { "value", value.Value },
            }).ToList();
        }

        /// <summary>
        /// Selects the option with this value, or else with this title; false when there is none.
        /// </summary>
        public bool SelectItem(string value)
        {
            // A value match anywhere in the list wins over a title match.
            var item = Items.FirstOrDefault(o => o.Value == value) ?? Items.FirstOrDefault(o => o.Title == value);
            if (item == null)
                return false;
            IsSelectingInCode = true;
            ItemsCbb.SelectedItem = item;
            // Stored here because ItemSelectionChanged ignores changes made in code.
            LastSelectedValue = ItemsCbb.SelectedIndex;
            IsSelectingInCode = false;
            return true;
        }

        /// <summary>
        /// A pick by the user is remembered and, unless the card submits on events, handed on.
        /// </summary>
        private void ItemSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection is neither remembered nor submitted.
            if (IsSelectingInCode || ItemsCbb.SelectedIndex < 0)
                return;
            LastSelectedValue = ItemsCbb.SelectedIndex;
            if (Setting.SubmitType == MetricsSubmitType.Event)
                return;
            // The pick is submitted only when the direct parent is the dropdown card; otherwise it
            // is remembered but not sent.
            if (Parent is MetricsDropdownObjectView obj)
                obj.SendEvent();
        }
        #endregion

        #region Title and value columns
        public void CloseSubPopups()
        {
            TitlePopup.IsOpen = false;
            ValuePopup.IsOpen = false;
        }

        public void ShowYAxisPopup()
        {
            // With the editor closed, the sub-popup is kept shut so it does not show on its own.
            if (!EditPopup.IsOpen)
            {
                TitlePopup.IsOpen = false;
                return;
            }
            // Only one column sub-popup is open at a time.
            ValuePopup.IsOpen = false;
            // The handler is unhooked while the token is replaced, so refilling the field does not
            // run TitleTokenFieldDidChange and rebuild the options.
            TitleTokenField.TokenFieldChanged -= TitleTokenFieldDidChange;
            TitleTokenField.ClearTokens();
            TitleTokenField.AddToken(TitleKey);
            TitleTokenField.TokenFieldChanged += TitleTokenFieldDidChange;
            TitlePopup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => SubPopupPlacement(TitleBtn, TitlePopup);
            TitlePopup.IsOpen = true;
        }

        public void ShowValuePopup()
        {
            if (!EditPopup.IsOpen)
            {
                ValuePopup.IsOpen = false;
                return;
            }
            TitlePopup.IsOpen = false;
            ValueTokenField.TokenFieldChanged -= ValueTokenFieldDidChange;
            ValueTokenField.ClearTokens();
            ValueTokenField.AddToken(ValueKey);
            ValueTokenField.TokenFieldChanged += ValueTokenFieldDidChange;
            ValuePopup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => SubPopupPlacement(ValueBtn, ValuePopup);
            ValuePopup.IsOpen = true;
        }

        public void BuildTitleColumnSource()
        {
            BuildColumnSource(TitleColumnSource, TitleColumnCbb);
        }

        public void BuildValueColumnSource()
        {
            BuildColumnSource(ValueColumnSource, ValueColumnCbb);
        }

        private void BuildColumnSource(ObservableCollection<string> source, ComboBox comboBox)
        {
            var columnNames = ResColumns.Select(o => o.Name).ToList();
            // A setting of 1 sorts the names; any other value keeps the result's column order.
            if (AppDelegate.AppSetting.DefaultAvancedFilterColumnSort == 1)
                columnNames.Sort();
            source.Clear();
            foreach (var columnName in columnNames)
                source.Add(columnName);
            // The prompt text is set only when there is a column to add.
            if (columnNames.Count > 0)
                comboBox.Text = Localizer.Localized("Add_a_column");
        }

        private void TitleColumnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is string selectedItem)
            {
                // Resetting to -1 lets the same column be picked again; the event this raises has
                // no added items and is skipped.
                TitleColumnCbb.SelectedIndex = -1;
                TitleTokenField.ClearTokens();
                TitleTokenField.AddToken(selectedItem);
            }
        }

        private void ValueColumnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is string selectedItem)
            {
                ValueColumnCbb.SelectedIndex = -1;
                ValueTokenField.ClearTokens();
                ValueTokenField.AddToken(selectedItem);
            }
        }

        private void TitleTokenFieldDidChange(object sender, EventArgs e)
        {
            // Unhooked because SingleToken may clear and re-add tokens, which could otherwise
            // re-enter this handler.
            TitleTokenField.TokenFieldChanged -= TitleTokenFieldDidChange;
            TitleKey = SingleToken(TitleTokenField);
            DataLoaded();
            TitleTokenField.TokenFieldChanged += TitleTokenFieldDidChange;
        }

        private void ValueTokenFieldDidChange(object sender, EventArgs e)
        {
            ValueTokenField.TokenFieldChanged -= ValueTokenFieldDidChange;
            ValueKey = SingleToken(ValueTokenField);
            DataLoaded();
            ValueTokenField.TokenFieldChanged += ValueTokenFieldDidChange;
        }

        /// <summary>Only the last token typed is kept: a title or value is one column.</summary>
        private static string SingleToken(TokenField field)
        {
            // For tokens a, b and c, the field is left holding c and c is returned; no tokens give
            // "".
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
        #endregion

        #region Placement
        public CustomPopupPlacement[] PopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                var area = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
                var (scaleX, _) = ScreenUtils.ScreenScaling();
                var origin = Container.PointToScreen(new Point(0, 0));
                // Opens to the left when the right side would pass the working area's width, with
                // the offset divided by the horizontal scale.
                var x = origin.X + ActualWidth + EditPopup.Width + 10 > area.Width
                    ? -(EditPopup.Width + 10) / scaleX
                    : (ActualWidth + 10) / scaleX;
                return new[] { new CustomPopupPlacement(new Point(x, 0), PopupPrimaryAxis.Horizontal) };
            }
            return new[] { new CustomPopupPlacement(new Point(ActualWidth + 10, 0), PopupPrimaryAxis.Horizontal) };
        }

        private CustomPopupPlacement[] SubPopupPlacement(Button button, Popup popup)
        {
            var window = Window.GetWindow(this);
            if (window == null)
                return new[] { new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.Vertical) };
            var area = ScreenUtils.WorkingAreaAt(new Point(window.Left, window.Top));
            var (scaleX, scaleY) = ScreenUtils.ScreenScaling();
            var onScreen = button.PointToScreen(new Point(0, 0));
            var inCard = button.TranslatePoint(new Point(0, 0), this);
            // Centres the popup on the button: a button at x 40 and 30 wide with a popup 200 wide
            // at scale 1 gives 40 + 15 - 100 = -45.
            var x = (inCard.X + button.ActualWidth / 2 - popup.Width / 2) / scaleX;
            // The popup goes below the button unless that would pass the working area's bottom,
            // and then above it, with a 10 gap either way.
            var y = onScreen.Y + button.ActualHeight + popup.Height + 10 > area.Height
                ? (inCard.Y - popup.Height - 10) / scaleY
                : (inCard.Y + button.ActualHeight + 10) / scaleY;
            return new[] { new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.Vertical) };
        }
        #endregion
    }
}
