/*
 * Base window for connection forms. It binds a shared header and a shared actions control, both
 * found by name in the markup, to one Connection. It keeps a tag combo box in sync with the
 * app-wide tag list and mirrors SSH key passphrase changes into the form. SetupConnectionTag must
 * run first: it sets the save guard that gives new connections an ID, registers handlers that the
 * Unloaded event removes, and fills the tag list. ApplyConnectionTag then writes the chosen tag
 * back before saving. Virtual hooks let derived forms add host checks and startup-script editing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Components;
using MelsaVel.Source.Windows.Form.Tags;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace MelsaVel.Source.Windows.Form
{
    public class FormConnection : Window
    {
        /// <summary>
        /// The HRESULT this returns is ignored by OnSourceInitialized, so a system without this
        /// attribute just keeps square corners.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int attributeValue, int attributeSize);

        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        /// <summary>
        /// Raised with the sender set to the boxed close flag and null event args, so handlers must
        /// read the bool from the sender.
        /// </summary>
        public event EventHandler ConnectionReload;

        /// <summary>
        /// Both lookups run FindName on every access and throw if the markup lacks the named
        /// control, so they only work after the XAML has been loaded.
        /// </summary>
        private ConnectionHeaderControl SharedHeader => FindName("SharedConnectionHeader") as ConnectionHeaderControl ?? throw new InvalidOperationException("SharedConnectionHeader is missing from the connection form.");
        private ConnectionFormActionsControl SharedActions => FindName("SharedConnectionActions") as ConnectionFormActionsControl ?? throw new InvalidOperationException("SharedConnectionActions is missing from the connection form.");
        protected TextBox ConnectionName => SharedHeader.NameTextBox;
        protected ComboBox ConnectionTag => SharedHeader.TagComboBox;
        /// <summary>
        /// The next four fields are filled by SetupConnectionTag and hold the tag picker's state;
        /// _selectedConnectionTag is the last real tag choice, restored when the user picks a
        /// non-tag entry.
        /// </summary>
        private ComboBox _connectionTagComboBox;
        private Connection _connectionTagConnection;
        private string _selectedConnectionTag;
        private bool _isUpdatingConnectionTagSelection;
        /// <summary>
        /// Holds the startup script decision across test runs, so each new test service starts with
        /// the answer from the previous one.
        /// </summary>
        private StartupScriptDecision _testStartupScriptDecision;
        protected Button TestButton => SharedActions.TestButtonControl;
        protected System.Windows.Controls.Primitives.ToggleButton OverSSH => SharedActions.OverSSH;
        protected TextBox ServerAddress => SharedActions.SSH.ServerAddress;
        protected TextBox ServerPort => SharedActions.SSH.ServerPort;
        protected TextBox ServerUser => SharedActions.SSH.ServerUser;
        protected PasswordBox ServerPassword => SharedActions.SSH.ServerPassword;
        protected ComboBox SvPasswordModeCbb => SharedActions.SSH.ServerPasswordMode;
        protected CheckBox UseSSHKey => SharedActions.SSH.UseSSHKey;
        protected Button SelectPrivateKey => SharedActions.SSH.SelectPrivateKey;
        protected PasswordBox PrivateKeyPass => SharedActions.SSH.PrivateKeyPass;

        /// <summary>
        /// Builds a service for the Test button, seeded with the remembered startup script
        /// decision.
        /// </summary>
        protected DatabaseService TestService(Connection connection)
        {
            var service = new DatabaseService(connection)
            {
                StartupScriptDecision = _testStartupScriptDecision
            };
            // Once the test service connects, its possibly updated decision is copied back so the
            // next TestService call reuses it.
            service.DatabaseConnect += delegate
            {
                _testStartupScriptDecision = service.StartupScriptDecision;
            };
            return service;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Get the window handle
            var hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero if no native window exists yet; in that case nothing is applied.
            if (hwnd == IntPtr.Zero) return;

            // Apply rounded corners
            int preference = DWMWCP_ROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, Marshal.SizeOf<int>());
        }

        /// <summary>
        /// A null or blank stored value leaves the button's current content unchanged instead of
        /// clearing it.
        /// </summary>
        protected static void RestoreOptionalPath(Button button, object value)
        {
            var path = value?.ToString();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            button.Content = path;
        }

        protected static bool TryNormalizeDatabasePath(TextBox pathTextBox, out string path)
        {
            // Trims spaces, then quotes, then spaces again, so the input `  "C:\db.sqlite"  `
            // becomes C:\db.sqlite.
            path = pathTextBox.Text.Trim().Trim('"').Trim();
            var invalidCharacterIndex = path.IndexOfAny(Path.GetInvalidPathChars());
            if (invalidCharacterIndex >= 0)
            {
                var invalidCharacter = path[invalidCharacterIndex];
                // A control character is shown by its code point, for example U+0009 for a tab,
                // because it would not be visible in the warning.
                var invalidCharacterText = char.IsControl(invalidCharacter)
                    ? $"U+{(int) invalidCharacter:X4}"
                    : invalidCharacter.ToString();
                Alert.ShowInMain(
                    string.Format(Localizer.Localized("Invalid_character_in_database_path"), invalidCharacterText),
                    Localizer.Localized("Warning"));
                return false;
            }

            // The text box is rewritten only when the path passes, so a rejected path stays as the
            // user typed it.
            pathTextBox.Text = path;
            return true;
        }


        public void FireConnectionReload(bool close = false)
        {
            ConnectionReload?.Invoke(close, null);
        }

        /// <summary>
        /// Call once per form before it is shown; it links both shared controls to the connection
        /// and subscribes handlers that WindowConnectionTagUnloaded later detaches.
        /// </summary>
        protected void SetupConnectionTag(ComboBox comboBox, Connection connection)
        {
            SharedHeader.Connection = connection;

            SharedActions.Connection = connection;
            // The guard returns true to block saving; when it allows saving, a new connection is
            // first given an ID and added to its source's list.
            SharedActions.RefusesSaving = async () =>
            {
                if (await ConnectionSourceGuard.RefusesSavingAsync(connection, this)) return true;
                JoinListIfNew(connection);
                return false;
            };
            SharedActions.SSH.UpdateAuthenticationState();

            _connectionTagComboBox = comboBox;
            _connectionTagConnection = connection;
            _selectedConnectionTag = null;
            Unloaded += WindowConnectionTagUnloaded;
            ConnectionService.SSHPrivateKeyPassphraseChanged += SSHPrivateKeyPassphraseChanged;
            LoadConnectionTags(false);
        }

        /// <summary>
        /// A connection without an ID is new (from "New connection" or a pasted URL): before Save
        /// or Connect it gets its ID and joins its Source's list, so the form's Save then writes
        /// its settings there. An existing connection is left as it is.
        /// </summary>
        private static void JoinListIfNew(Connection connection)
        {
            if (!string.IsNullOrWhiteSpace(connection.ID)) return;
            var record = connection.BuildRaw();
            // The new ID is set through the raw record and InitData rather than directly, so it
            // goes through the same loading path as a stored connection, keeping its SourceID.
            record["ID"] = Guid.NewGuid().ToString().ToUpperInvariant();
            connection.InitData(record, connection.SourceID);
            ConnectionService.CreateConnection(connection);
        }

        protected void ApplyConnectionTag(Connection connection)
        {
            // Only items whose DataContext is a string carry a tag: "" means no tag, and the
            // manage entry's null is never applied.
            if (_connectionTagComboBox?.SelectedItem is ComboBoxItem selectedItem && selectedItem.DataContext is string tag)
            {
                connection.Tag = tag;
            }

            SharedHeader.ApplySafeMode(connection);
        }

        private void WindowConnectionTagUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaches everything SetupConnectionTag attached, including the static service event,
            // so the closed form is no longer referenced or updated.
            Unloaded -= WindowConnectionTagUnloaded;
            ConnectionService.SSHPrivateKeyPassphraseChanged -= SSHPrivateKeyPassphraseChanged;
            if (_connectionTagComboBox != null)
            {
                _connectionTagComboBox.SelectionChanged -= ConnectionTagChanged;
            }
        }

        private void SSHPrivateKeyPassphraseChanged(Connection connection, string passphrase)
        {
            // The event is shared by all forms, so only the one editing this exact connection
            // object reacts.
            if (connection != _connectionTagConnection)
            {
                return;
            }

            // The event may be raised off the UI thread; the call is marshalled synchronously and
            // re-enters this method on the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SSHPrivateKeyPassphraseChanged(connection, passphrase));
                return;
            }

            PrivateKeyPass.Password = passphrase;
        }

        private void LoadConnectionTags(bool preserveSelection)
        {
            if (_connectionTagComboBox == null || _connectionTagConnection == null)
            {
                return;
            }

            // Detached while the list is rebuilt so that setting ItemsSource and SelectedIndex
            // does not run ConnectionTagChanged; it is reattached at the end.
            _connectionTagComboBox.SelectionChanged -= ConnectionTagChanged;

            var tags = new List<object>();
            foreach (var tagEntry in AppDelegate.AppSetting.Tags ?? new Dictionary<string, string>())
            {
                tags.Add(new ComboBoxItem
                {
                    Content = tagEntry.Key,
                    DataContext = tagEntry.Key
                });
            }

            // The final order is every tag, a separator, "No tag" with "", and the manage entry
            // with null.
            tags.Add(new Separator());
            tags.Add(new ComboBoxItem
            {
                Content = Localizer.Localized("No_tag"),
                DataContext = ""
            });
            tags.Add(new ComboBoxItem
            {
                Content = Localizer.Localized("Add_remove_tags_dots"),
                DataContext = null
            });

            // After the tags window changes the list, the user's unsaved choice is kept; on first
            // load the connection's stored tag is used. If that tag was removed, the lookup gives
            // -1 and "No tag" is selected.
            var selectedTag = preserveSelection ? _selectedConnectionTag : _connectionTagConnection.Tag;
            var selectedIndex = FindConnectionTagIndex(tags, selectedTag);
            if (selectedIndex < 0)
            {
                selectedIndex = FindConnectionTagIndex(tags, "");
            }

            _connectionTagComboBox.ItemsSource = tags;
            _connectionTagComboBox.SelectedIndex = selectedIndex;
            _selectedConnectionTag = SelectedConnectionTag();
            _connectionTagComboBox.SelectionChanged += ConnectionTagChanged;
        }

        private void ConnectionTagChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes made by RestoreSelectedConnectionTag itself.
            if (_isUpdatingConnectionTagSelection || _connectionTagComboBox == null)
            {
                return;
            }

            if (_connectionTagComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                if (selectedItem.DataContext is string tag)
                {
                    _selectedConnectionTag = tag;
                }
                else
                {
                    // The selection is moved back off the manage entry before the modal dialog
                    // opens, so the combo never stays on it; any tag edits reload the list keeping
                    // the current choice.
                    RestoreSelectedConnectionTag();
                    var tagsWindow = new FormTagsManageWindow { Owner = this };
                    tagsWindow.TagsChanged += (_, _) => LoadConnectionTags(true);
                    tagsWindow.ShowDialog();
                }
                return;
            }

            // Reached when the separator or nothing is selected; the last real tag is put back.
            RestoreSelectedConnectionTag();
        }

        private void RestoreSelectedConnectionTag()
        {
            if (_connectionTagComboBox?.ItemsSource is not List<object> tags)
            {
                return;
            }

            var selectedIndex = FindConnectionTagIndex(tags, _selectedConnectionTag);
            if (selectedIndex < 0)
            {
                selectedIndex = FindConnectionTagIndex(tags, "");
            }

            // The flag is set only around the index change so ConnectionTagChanged ignores this
            // programmatic selection.
            _isUpdatingConnectionTagSelection = true;
            _connectionTagComboBox.SelectedIndex = selectedIndex;
            _isUpdatingConnectionTagSelection = false;
            _selectedConnectionTag = SelectedConnectionTag();
        }

        private string SelectedConnectionTag()
        {
            if (_connectionTagComboBox?.SelectedItem is ComboBoxItem { DataContext: string tag })
            {
                return tag;
            }

            return null;
        }

        /// <summary>
        /// A null tag always yields -1; matching is ordinal, so tags that differ only in case are
        /// distinct.
        /// </summary>
        private static int FindConnectionTagIndex(List<object> tags, string selectedTag)
        {
            if (selectedTag == null)
            {
                return -1;
            }

            return tags.FindIndex(tag => tag is ComboBoxItem { DataContext: string tagValue } &&
                                          string.Equals(tagValue, selectedTag, StringComparison.Ordinal));
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Owner?.Activate();
        }

        /// <summary>
        /// The warning only appears when a derived form's ShouldWarningOnSameHosts returns true;
        /// choosing the change button runs ValidationCallback, while Continue does nothing.
        /// </summary>
        internal virtual void Validation()
        {
            if (ShouldWarningOnSameHosts())
            {
                var alertResult = Alert
                    .Show("You're using SSH Tunnel but the Host IP and SSH Server IP are the same, this could cause a connection issue. We recommend you to replace the Host IP with 127.0.0.1",
                        title: "Warning", options: new AlertOption(owner: this, buttonType: MessageBoxButton.YesNo, okTitle: "Change to 127.0.0.1", noTitle: "Continue", noMargin: new Thickness(0, 0, 155, 0)));

                if (alertResult == MessageBoxResult.Yes)
                {
                    ValidationCallback();
                }
            }
        }

        internal virtual bool ShouldWarningOnSameHosts() => false;

        internal virtual void ValidationCallback() { }

        /// <summary>
        /// These two scripts are edited through ShowStartupWindow and change only when that window
        /// closes.
        /// </summary>
        public string StartupCommands = "";

        public string StartupBashScript = "";

        internal virtual void ShowStartupWindow(Point mousePoint, double offset)
        {
            var window = new StartupCommandsWindow();
            window.EditorController.SetText(StartupCommands);
            window.BashScripEditor.SetText(StartupBashScript);

            // Both texts are copied back on Closed, so closing the window in any way keeps the
            // edits.
            window.Closed += (object o, EventArgs e) =>
            {
                StartupCommands = window.EditorController.QueryEditor.Text;
                StartupBashScript = window.BashScripEditor.QueryEditor.Text;
            };

            window.ShowHorAlignAt(mousePoint, offset);
        }
    }
}
