/*
 * Implements a two-pane JSON editor: a tree viewer on one side and, for the selected token, a
 * detail list of name/value rows whose textboxes edit the underlying JToken tree in place. Typing
 * only marks a textbox as pending; the edit is committed when focus leaves it, when the type menu
 * closes, or when CommitPendingEdit or CloseJsonEditor is called. A commit parses the text
 * according to the token's current type, or the type picked from the menu, then replaces the token
 * in its parent object or array, refreshes the tree and raises JsonEditorDidEdit. Text that fails
 * to parse is reverted and reported with a single alert, guarded by flags that keep text resets
 * and focus shifts from re-entering the commit path.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;
using static MelsaVel.Source.Windows.AppDelegate;
using MelsaVel.Source.Windows.Components;

namespace MelsaVel.Source.JsonViewer
{

    /// <summary>
    /// Interaction logic for JsonEditor.xaml
    /// </summary>
    public partial class JsonEditor : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Once true, ValueTextChanged stops marking textboxes as pending, so text changes made
        /// while closing are never treated as edits.
        /// </summary>
        public bool WillClose = false;

        /// <summary>
        /// Raised after every applied change, including removals, once the tree has been refreshed.
        /// </summary>
        public event EventHandler JsonEditorDidEdit;

        // At most one textbox can carry uncommitted changes at once: the last one being typed in.
        private TextBox EditingTextBox;

        // Set by ValueButtonClicked while the value menu opens, so the focus change it causes
        // doesn't commit the pending edit. Cleared after a single use, in SetValue and on ContextMenu.Closed.
        private bool OpeningValueMenu = false;

        // True while RejectTextEdit restores a textbox's text to its row's Content.
        // That assignment raises TextChanged synchronously, so without this it would re-arm
        // EditingTextBox from inside the rejection path.
        private bool SuppressValueTextChanged = false;

        // True while the "Invalid format" alert is on screen, so only one alert is raised at a time.
        private bool ShowingValidationAlert = false;

        public JsonEditor()
        {
            InitializeComponent();
            // Selecting a node in the tree rebuilds the detail rows for that node.
            JsonViewer.SelectedItemChanged += JsonViewerSelectedItemChanged;
            LoadJsonPaneSettings();
        }

        public void Load(string json)
        {
            JsonViewer.Load(json);
        }

        public void Load(JToken token)
        {
            JsonViewer.Load(token);
        }

        public string RevertJsonToString()
        {
            // Serializes only the first root child; returns null when nothing has been loaded.
            if (JsonViewer.Children.Count > 0)
            {
                return LosslessJson.Serialize(JsonViewer.Children[0], Newtonsoft.Json.Formatting.Indented);
            }
            return null;
        }

        public void LoadJsonPaneSettings() {
            // A stored width of zero or less leaves the column width declared in XAML unchanged.
            if (AppDelegate.AppSetting.JsonPanedWidth > 0) {
                JsonViewerColumnDefinition.Width = new GridLength(AppDelegate.AppSetting.JsonPanedWidth);
            }
        }

        public void CloseJsonEditor()
        {
            // Set before committing so that text changes caused by the commit or its rejection are
            // not recorded as new pending edits.
            WillClose = true;
            CommitPendingEdit();
        }

        public void CommitPendingEdit()
        {
            // The field is cleared before committing so that anything the commit triggers, such as
            // the alert moving focus, finds nothing left to commit.
            TextBox textbox = EditingTextBox;
            EditingTextBox = null;
            if (textbox != null)
            {
                CommitTextEdit(textbox);
            }
        }

        private void ValueTextChanged(object sender, TextChangedEventArgs e)
        {
            if (WillClose || SuppressValueTextChanged)
            {
                return;
            }
            EditingTextBox = sender as TextBox;
        }

        private void ValueTextLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Only the textbox recorded as pending commits on focus loss; tabbing through unedited
            // rows does nothing.
            if (EditingTextBox != null && EditingTextBox == sender)
            {
                // Focus moving into the value menu opened by ValueButtonClicked is not a real
                // focus-away, so it doesn't commit; the menu's Closed handler commits instead.
                if (OpeningValueMenu) {
                    OpeningValueMenu = false;
                } else {
                    EditingTextBox = null;
                    if (sender is TextBox textbox)
                    {
                        CommitTextEdit(textbox);
                    }
                }
            }
        }

        private void CommitTextEdit(TextBox textbox)
        {
            JsonDetailRow row = textbox.DataContext as JsonDetailRow;
            // Text identical to the row's current Content is a no-op, so refocusing and leaving a
            // row without changes never rewrites the token.
            if (row == null || string.Equals(textbox.Text, row.Content, StringComparison.Ordinal))
            {
                return;
            }
            EditingTextBox = null;

            JToken value;
            // Parsing follows the token's existing type, so a plain edit cannot change the type;
            // changing it requires the value menu.
            if (!TryGetValue(textbox.Text, row.Token, out value) || value == null)
            {
                RejectTextEdit(textbox, row);
                return;
            }
            ApplyValue(row, value);
        }

        private void ApplyValue(JsonDetailRow row, JToken newValue)
        {
            // Model first, then the tree view, then the event, so listeners always see the
            // already-updated tree.
            UpdateRow(row, newValue);
            JsonViewer.Refresh(); // Refresh the JsonViewer to reflect the updated data
            JsonEditorDidEdit?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateRow(JsonDetailRow row, JToken newValue)
        {
            // A token that sits under an object property is replaced through the property; one
            // inside an array is handled below.
            JProperty property = row.Token.Parent as JProperty;
            if (property != null)
            {
                JObject parent = property.Parent as JObject;
                if (parent != null)
                {
                    // Swap the property's value in place, keeping its key and position: remove the
                    // old property and re-insert a new one next to its former neighbour.
                    JToken after = parent.Property(property.Name)?.Next;
                    JToken before = parent.Property(property.Name)?.Previous;
                    parent.Property(property.Name)?.Remove();
                    if (newValue != null)
                    {
                        if (after != null)
                        {
                            after.AddBeforeSelf(new JProperty(property.Name, newValue));
                        }
                        else if (before != null)
                        {
                            before.AddAfterSelf(new JProperty(property.Name, newValue));
                        }
                        else
                        {
                            parent.Add(new JProperty(property.Name, newValue));
                        }
                        // After this the row points at the new token, whose parent is the new
                        // JProperty, so the array branch below does not match it.
                        row.Token = newValue;
                    }
                }
            }

            // For an array element, the element is replaced at the same index. For example,
            // editing index 1 of [1,2,3] to 5 removes 2 and inserts 5 at index 1, giving [1,5,3];
            // a null value just removes the element.
            JArray array = row.Token.Parent as JArray;
            if (array != null)
            {
                int index = array.IndexOf(row.Token);
                array.RemoveAt(index);
                if (newValue != null)
                {
                    array.Insert(index, newValue);
                    row.Token = newValue;
                }
            }
        }

        private bool TryGetValue(string text, JToken token, out JToken value)
        {
            // Numeric tokens are parsed by LosslessJson rather than by the type switch, so numbers
            // keep the form LosslessJson gives them.
            if (LosslessJson.IsNumber(token))
            {
                return LosslessJson.TryParseNumber(text, out value);
            }
            return TryGetValue(text, token.Type, out value);
        }

        private bool TryGetValue(string text, JTokenType type, out JToken value)
        {
            value = null;
            switch (type)
            {
                case JTokenType.Null:
                    // Only the literal lowercase null, ignoring surrounding whitespace, is
                    // accepted for a null token.
                    if (string.Equals(text.Trim(), "null", StringComparison.Ordinal))
                    {
                        value = JValue.CreateNull();
                        return true;
                    }
                    return false;
                case JTokenType.Boolean:
                    bool boolean;
                    // bool.TryParse accepts true or false in any letter case, so "TRUE" is
                    // accepted and stored as true.
                    if (bool.TryParse(text.Trim(), out boolean))
                    {
                        value = new JValue(boolean);
                        return true;
                    }
                    return false;
                case JTokenType.Integer:
                case JTokenType.Float:
                    return LosslessJson.TryParseNumber(text, out value);
                case JTokenType.Object:
                case JTokenType.Array:
                    JToken parsed;
                    if (LosslessJson.TryParseValue(text, out parsed) && parsed != null)
                    {
                        // The parsed value must have the same type as the original: typing [1]
                        // into an object row fails and is rejected.
                        if (parsed.Type == type)
                        {
                            value = parsed;
                            return true;
                        }
                    }
                    return false;
                default:
                    // Strings and every other token type store the text as a string value, so
                    // these edits never fail.
                    value = new JValue(text);
                    return true;
            }
        }

        // Restores the textbox to its row's text and shows a one-shot alert. Afterwards WillClose
        // is reset if the editor wasn't closing before and its window is still loaded.
        private void RejectTextEdit(TextBox textbox, JsonDetailRow row)
        {
            // Clearing the pending textbox first keeps a later focus change from committing the
            // rejected text again.
            EditingTextBox = null;
            SuppressValueTextChanged = true;
            try
            {
                // Re-reading the binding restores the displayed text from the row's Content;
                // without a binding the text is set directly.
                BindingExpression expression = textbox.GetBindingExpression(TextBox.TextProperty);
                if (expression != null)
                {
                    expression.UpdateTarget();
                }
                else
                {
                    textbox.SetCurrentValue(TextBox.TextProperty, row.Content);
                }
            }
            finally
            {
                SuppressValueTextChanged = false;
            }

            if (ShowingValidationAlert)
            {
                return;
            }
            ShowingValidationAlert = true;
            bool wasClosing = !WillClose;

            Window messageOwner = Window.GetWindow(this);
            try
            {
                // When the editor is inside a window, the alert is given that window as owner.
                Alert.ShowInMain(Localizer.Localized("Invalid_format"), Localizer.Localized("Error"), messageOwner == null ? (AlertOption?)null : new AlertOption(messageOwner));
            }
            finally
            {
                ShowingValidationAlert = false;
                // Only reset WillClose when it was false before the alert and the window is still loaded.
                if (wasClosing && messageOwner?.IsLoaded == true)
                {
                    WillClose = false;
                }
            }
        }

        private void ValueTextKeyDown(object sender, KeyEventArgs e)
        {
            // AcceptsTab = false avoid tab break line with \t inside the JValue
            if (sender is TextBox textBox)
            {
                // Tab turns AcceptsTab off before the key is processed, so Tab moves focus instead
                // of being typed, while any other key turns it back on for later input.
                if (e.Key == Key.Tab)
                {
                    textBox.AcceptsTab = false;
                }
                else
                {
                    textBox.AcceptsTab = true;
                }
            }
        }

        private void JsonViewerSelectedItemChanged(object sender, JToken token)
        {
            LoadJsonDetail(token);
        }

        private void LoadJsonDetail(JToken token)
        {
            // Clearing the source first makes the list drop its old rows before the new ones are
            // bound.
            JsonRowDetail.ItemsSource = null;
            var source = ParseJsonKey(token, 0);
            JsonRowDetail.ItemsSource = source;
        }

        /// <summary>
        /// Flattens the selected token into detail rows. An object recurses into its properties at
        /// depth + 1, where each property becomes one row. For example, selecting {"a":1,"b":[2]}
        /// gives rows a and b. A property selected directly (depth 0) shows one row if its value is
        /// primitive; otherwise it shows its value's children.
        /// </summary>
        private List<JsonDetailRow> ParseJsonKey(JToken token, int deepLevel)
        {
            var source = new List<JsonDetailRow>();
            if (token is JObject)
            {
                foreach(JToken child in token.Children())
                {
                    source.AddRange(ParseJsonKey(child, deepLevel + 1));
                }
            }
            else if (token is JArray)
            {
                var children = token.Children().ToList();
                foreach(JToken child in children)
                {
                    // Each array element's row is named by its index, so [true,false] gives rows 0
                    // and 1.
                    int index = children.IndexOf(child);
                    source.Add(new JsonDetailRow
                    {
                        Name= index.ToString(),
                        Token= child
                    });
                }
            }
            else if(token is JProperty)
            {
                var child = ((JProperty)token).Value;
                if (deepLevel > 0 || ((JProperty)token).Value is JValue)
                {
                    source.Add(new JsonDetailRow
                    {
                        Name = ((JProperty)token).Name,
                        Token = child
                    });
                }
                else
                {
                    source.AddRange(ParseJsonKey(child, deepLevel + 1));
                }
            }
            else if (token is JValue)
            {
                // A primitive selected on its own gets an empty name unless it sits in an array,
                // where its index is used.
                string key = string.Empty;
                if (token.Parent is JArray)
                {
                    int index = ((JArray)token.Parent).IndexOf(token);
                    key = index.ToString();
                }
                source.Add(new JsonDetailRow
                {
                    Name = key,
                    Token = (JValue)token
                });
            }
            return source;
        }

        private void SetValue(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                object content = menuItem.Header;
                if (content != null)
                {
                    if (menuItem.CommandParameter is TextBox textbox && textbox.DataContext is JsonDetailRow row)
                    {
                        // The menu has done its job, so the flag is cleared before anything can
                        // commit or reject.
                        OpeningValueMenu = false;
                        string type = content.ToString();
                        // REMOVE deletes the property or array element through UpdateRow's null
                        // path.
                        if (string.Equals(type, "REMOVE", StringComparison.OrdinalIgnoreCase))
                        {
                            EditingTextBox = null;
                            ApplyValue(row, null);
                            return;
                        }
                        JToken value;
                        bool valueConverted;
                        if (string.Equals(type, "String", StringComparison.OrdinalIgnoreCase))
                        {
                            // String takes the text as typed, and Null ignores the text, so
                            // neither can be rejected; Boolean and Number can fail and are then
                            // reverted.
                            value = new JValue(textbox.Text);
                            valueConverted = true;
                        }
                        else if (string.Equals(type, "Boolean", StringComparison.OrdinalIgnoreCase))
                        {
                            valueConverted = TryGetValue(textbox.Text, JTokenType.Boolean, out value);
                        }
                        else if (string.Equals(type, "Number", StringComparison.OrdinalIgnoreCase))
                        {
                            valueConverted = LosslessJson.TryParseNumber(textbox.Text, out value);
                        }
                        else if (string.Equals(type, "Null", StringComparison.OrdinalIgnoreCase))
                        {
                            value = JValue.CreateNull();
                            valueConverted = true;
                        }
                        else
                        {
                            // Any other header returns without changing state.
                            return;
                        }

                        // Cleared before applying so that the menu's Closed handler finds no
                        // pending edit on this textbox and does not commit it a second time.
                        EditingTextBox = null;
                        if (!valueConverted || value == null)
                        {
                            RejectTextEdit(textbox, row);
                            return;
                        }
                        ApplyValue(row, value);
                    }
                }
            }
        }

        private void ValueButtonClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is JsonDetailRow)
            {
                TextBox textbox = FindDetailRowTextBox(button);
                if (textbox != null)
                {
                    // HasFocus must be sampled before the menu opens -- focus moves into it on open.
                    OpeningValueMenu = textbox.IsKeyboardFocusWithin && EditingTextBox == textbox;
                    ShowJsonSetCtxMenu(textbox);
                }
            }
        }

        /// <summary>
        /// Finds the row's value textbox by matching the button against the named parts of each
        /// generated row template. Returns null if no generated container holds the button.
        /// </summary>
        private TextBox FindDetailRowTextBox(Button button)
        {
            for (int i = 0; i < JsonRowDetail.Items.Count; i++)
            {
                // ContainerFromItem returns null for rows whose containers are not generated;
                // those rows are skipped.
                if (JsonRowDetail.ItemContainerGenerator.ContainerFromItem(JsonRowDetail.Items[i]) is ContentPresenter container && container.ContentTemplate != null)
                {
                    if (container.ContentTemplate.FindName("ValueButton", container) == button
                        && container.ContentTemplate.FindName("ValueTextBox", container) is TextBox textbox)
                    {
                        return textbox;
                    }
                }
            }
            return null;
        }

        private void ShowJsonSetCtxMenu(TextBox textbox)
        {
            ContextMenu menu = new ContextMenu();
            MenuItem TypeString = new MenuItem { Header = "String" };
            MenuItem TypeBoolean = new MenuItem { Header = "Boolean" };
            MenuItem TypeNumber = new MenuItem { Header = "Number" };
            MenuItem TypeNull = new MenuItem { Header = "Null" };
            MenuItem nextLine = new MenuItem { Header = "REMOVE" };
            TypeString.Click += SetValue;
            TypeBoolean.Click += SetValue;
            TypeNumber.Click += SetValue;
            TypeNull.Click += SetValue;
            nextLine.Click += SetValue;
            // Every item carries the target textbox as CommandParameter, which is how SetValue
            // knows which row it acts on.
            TypeString.CommandParameter = textbox;
            TypeBoolean.CommandParameter = textbox;
            TypeNumber.CommandParameter = textbox;
            TypeNull.CommandParameter = textbox;
            nextLine.CommandParameter = textbox;
            menu.Closed += (sender, args) => 
            {
                // Once the menu is gone, commit an edit still pending on this textbox.
                OpeningValueMenu = false;
                // Queued on the dispatcher so the commit runs after the current event handling; if
                // a menu choice has already cleared EditingTextBox, the check skips it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (EditingTextBox == textbox)
                    {
                        CommitPendingEdit();
                    }
                }));
            };

            menu.Items.Add(TypeString);
            menu.Items.Add(TypeBoolean);
            menu.Items.Add(TypeNumber);
            menu.Items.Add(TypeNull);
            menu.Items.Add(new Separator());
            menu.Items.Add(nextLine);

            menu.IsOpen = true;
        }


    }

    /// <summary>
    /// One row of the detail list: a name, the token it edits, and display values bound by the row
    /// template.
    /// </summary>
    public class JsonDetailRow
    {
        public string Name { get; set; } = "";
        public string Content {
            get {
                // Numbers are shown as LosslessJson serializes them; other tokens use their
                // ToString form.
                if (LosslessJson.IsNumber(Token)) {
                    return LosslessJson.Serialize(Token, Newtonsoft.Json.Formatting.None);
                }
                return Token + "";
            }
            // The setter discards writes; the text is always derived from Token, and edits reach
            // the model only through CommitTextEdit.
            set { }
        }
        public string PlaceHolder {
            get { return "Object"; }
        }
        /// <summary>
        /// Gives "number" for any numeric token, otherwise the lowercased token type name, such as
        /// "string" or "object".
        /// </summary>
        public string DataType {
            get {
                if (LosslessJson.IsNumber(Token)) {
                    return "number";
                }
                switch (Token.Type) {
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        return "number";
                    default:
                        return Token.Type.ToString().ToLower();
                }
            }
        }

        public JToken Token { get; set; } = JToken.FromObject("");
        public FontFamily FontFamily
        {
            // The font values are read from application settings on every get, so each row
            // reflects the current settings when bound.
            get { return  FontUtils.GetSafeFontFamily(AppDelegate.AppSetting.GetDataFontFamily()); }
        }

        public System.Windows.FontStyle FontStyle
        {
            get { return SystemService.GetFontStyle(AppDelegate.AppSetting.GetDataFontStyle()); }
        }
        public FontWeight FontWeight
        {
            get { return SystemService.GetFontWeight(AppDelegate.AppSetting.GetDataFontWeight()); }
        }
        public FontStretch FontStretch
        {
            get { return SystemService.GetFontStretch(AppDelegate.AppSetting.GetDataFontWeight()); }
        }
        public float FontSize
        {
            get { return AppDelegate.AppSetting.GetDataFontSize(); }
        }
    }
  
}
