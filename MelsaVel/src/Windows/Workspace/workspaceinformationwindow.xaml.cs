/*
 * Shows the details of one database connection (server, host, driver or version, cipher, database
 * name, user) and lets the user change the connection's status color, the app-wide progress bar
 * style and the theme, and ask to edit, reconnect or disconnect. The constructor wires the status
 * color picker, then fills the connection fields, the style list and the theme list in that order.
 * The IsLoadingOptions flag is shared by every code path that fills or selects combo box items, so
 * the selection-changed handlers ignore changes made by code and react only to the user. The
 * window closes itself when it loses focus, unless a color dialog is open or it is already
 * closing. The Energy squares capability check runs on a background thread, and its result is
 * posted back to the window's dispatcher.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Windows.Workspace.Control;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Form;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Interaction logic for WorkspaceInformationWindow.xaml
    /// </summary>
    public partial class WorkspaceInformationWindow : System.Windows.Window
    {
        /// <summary>
        /// The constructor reads databaseSv.connection before anything else, so the argument must
        /// not be null.
        /// </summary>
        private readonly DatabaseService DatabaseSv;
        /// <summary>
        /// Set just before the picker opens its color dialog and cleared when a color is picked;
        /// while it is set, OnDeactivated leaves the window open even though the dialog has taken
        /// focus.
        /// </summary>
        private bool IsColorPicking = false;
        /// <summary>
        /// Set once a close goes ahead, so OnDeactivated does not call Close again while the window
        /// is closing.
        /// </summary>
        private bool IsClosingWindow = false;
        /// <summary>
        /// While true, ProgressBarStyleChanged and ThemeChanged return at once, so clearing, adding
        /// or selecting items from code saves no setting and switches no theme.
        /// </summary>
        private bool IsLoadingOptions = false;
        /// <summary>
        /// Stops a second background capability check from starting while one is still pending.
        /// </summary>
        private bool IsCheckingEnergySquaresCapability = false;
        public event RoutedEventHandler OnDisconnect;
        public event RoutedEventHandler OnReconnect;
        public event RoutedEventHandler OnEdit;
        public Connection conn { get => DatabaseSv?.connection; }
        /// <summary>
        /// Stored in each theme ComboBoxItem's DataContext; Name is compared with
        /// AppSetting.ThemeName and passed to SwitchTheme together with BaseOn.
        /// </summary>
        private sealed class ThemeOption
        {
            public ThemeOption(string name, string baseOn)
            {
                Name = name;
                BaseOn = baseOn;
            }

            public string Name { get; }
            public string BaseOn { get; }
        }

        public WorkspaceInformationWindow(DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;
            ConnectionService.EnsureStatusColorIndex(databaseSv.connection);
            InitializeComponent();
            ConnectionStatusColorPicker.BeforeColorDialog += (_, _) => IsColorPicking = true;
            // Item1 is the color and Item2 its index. If the update fails, the connection goes
            // back to its stored color and index when one exists, and nothing is notified; only a
            // successful update reaches NotifyEditConfigsChanged.
            ConnectionStatusColorPicker.StatusColorPicked += (_, selection) =>
            {
                IsColorPicking = false;
                if (!ConnectionService.UpdateConnectionStatusColor(DatabaseSv.connection, selection.Item1, selection.Item2))
                {
                    if (ConnectionService.TryGetStoredStatusColor(DatabaseSv.connection.Key, out var storedStatusColor, out var storedStatusColorIndex))
                    {
                        DatabaseSv.connection.UpdateStatusColor(storedStatusColor, storedStatusColorIndex, false);
                        DatabaseSv.connection.AcceptStatusColorChanges();
                    }
                    return;
                }
                NotifyEditConfigsChanged(selection.Item1, selection.Item2);
            };
            LoadConnection();
            LoadProgressBarStyles();
            LoadThemes();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // A close that a handler cancels leaves the flag unset, so the window still closes
            // itself when focus is later lost.
            if (!e.Cancel)
            {
                IsClosingWindow = true;
            }
        }

        protected override void OnDeactivated(System.EventArgs e)
        {
            base.OnDeactivated(e);
            if (IsColorPicking || IsClosingWindow)
                return;
            this.Close();
        }

        private void LoadConnection()
        {
            if (DatabaseSv == null) return;
            if (DatabaseSv.connection == null) return;
            // For an SSH connection the server field shows the SSH server host; the Host field
            // always shows the database host.
            if (DatabaseSv.connection.IsOverSSH == 1)
            {
                ServerTb.Text = DatabaseSv.connection.ServerHost;
            }
            else
            {
                ServerTb.Text = DatabaseSv.connection.DatabaseHost;
            }
            HostTb.Text = DatabaseSv.connection.DatabaseHost;
            // With no database object the driver comes from the connection. With one, the version
            // is shown, and the SSL cipher only when it is non-empty; otherwise CipherTb keeps the
            // text it already had.
            if (DatabaseSv.database == null)
            {
                DriverTb.Text = DatabaseSv.connection.Driver().ToString();
            }
            else
            {
                DriverTb.Text = DatabaseSv.database.Version;
                var cipher = DatabaseSv.database.SSLCipher();
                if (cipher != null && !string.IsNullOrEmpty(cipher))
                {
                    this.CipherTb.Text = cipher;
                }
            }
            DatabaseTb.Text = DatabaseSv.DatabaseName;
            UserTb.Text = DatabaseSv.connection.DatabaseUser;
        }

        private void LoadProgressBarStyles()
        {
            IsLoadingOptions = true;
            ProgressBarStyleCbb.Items.Clear();
            // DataContext holds the numeric style id (0, 1, 2), which SelectProgressBarStyle and
            // ProgressBarStyleChanged read back.
            ProgressBarStyleCbb.Items.Add(new ComboBoxItem { Content = LocalizedString("Line"), DataContext = 0 });
            ProgressBarStyleCbb.Items.Add(new ComboBoxItem { Content = LocalizedString("Energy_square_wave"), DataContext = 1 });
            ProgressBarStyleCbb.Items.Add(new ComboBoxItem { Content = LocalizedString("Energy_square_burst"), DataContext = 2 });
            IsLoadingOptions = false;
            SelectConfiguredProgressBarStyle();
        }

        private void SelectConfiguredProgressBarStyle()
        {
            // The stored value goes through ProgressBarStyleIDs.Normalize before it is matched
            // against the items' ids.
            var selectedStyle = NormalizeProgressBarStyle(AppDelegate.AppSetting.ProgressBarStyleID);
            SelectProgressBarStyle(selectedStyle);
            // There are three outcomes for an Energy square style. With no cached result, a
            // "checking" message is shown and a check is started. A cached result that cannot be
            // used shows its own message. A usable result hides the warning.
            if (ProgressBarStyleIDs.IsEnergySquare(selectedStyle))
            {
                var capability = EnergySquaresCapability.CachedResult;
                if (capability == null)
                {
                    ShowProgressBarStyleWarning("Energy_squares_checking_support", null);
                    BeginEnergySquaresCapabilityCheck();
                }
                else if (!capability.CanUse)
                {
                    ShowProgressBarStyleWarning(capability);
                }
                else
                {
                    HideProgressBarStyleWarning();
                }
            }
            else
            {
                HideProgressBarStyleWarning();
            }
        }

        /// <summary>
        /// If no item has the given id the selection stays as it is. The flag keeps
        /// ProgressBarStyleChanged from saving this change made by code.
        /// </summary>
        private void SelectProgressBarStyle(int style)
        {
            IsLoadingOptions = true;
            foreach (var item in ProgressBarStyleCbb.Items)
            {
                if (item is ComboBoxItem comboItem && comboItem.DataContext is int value && value == style)
                {
                    ProgressBarStyleCbb.SelectedItem = comboItem;
                    break;
                }
            }
            IsLoadingOptions = false;
        }

        private void ProgressBarStyleChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingOptions) return;
            int selectedStyle;
            // A null selection, or an item without an int DataContext, changes nothing.
            if (ProgressBarStyleCbb.SelectedItem is ComboBoxItem { DataContext: int styleValue })
            {
                selectedStyle = styleValue;
            }
            else
            {
                return;
            }
            selectedStyle = NormalizeProgressBarStyle(selectedStyle);
            // The style is saved before the capability is known, so an Energy square style stays
            // saved even when its warning is then shown.
            SaveProgressBarStyle(selectedStyle);
            if (ProgressBarStyleIDs.IsEnergySquare(selectedStyle))
            {
                var capability = EnergySquaresCapability.CachedResult;
                if (capability == null)
                {
                    ShowProgressBarStyleWarning("Energy_squares_checking_support", null);
                    BeginEnergySquaresCapabilityCheck();
                }
                else if (!capability.CanUse)
                {
                    ShowProgressBarStyleWarning(capability);
                }
                else
                {
                    HideProgressBarStyleWarning();
                }
            }
            else
            {
                HideProgressBarStyleWarning();
            }
        }

        private static int NormalizeProgressBarStyle(int style)
        {
            return ProgressBarStyleIDs.Normalize(style);
        }

        private void SaveProgressBarStyle(int style)
        {
            // Picking the style that is already stored writes no settings and sends no
            // notification.
            if (AppDelegate.AppSetting.ProgressBarStyleID == style) return;
            AppDelegate.AppSetting.ProgressBarStyleID = style;
            AppDelegate.AppSetting.Save();
            PreferencesWindow.NotifyProgressBarStyleChanged();
        }

        private void BeginEnergySquaresCapabilityCheck()
        {
            if (IsCheckingEnergySquaresCapability) return;
            var cached = EnergySquaresCapability.CachedResult;
            // The cache may have been filled since the caller looked, in which case the check
            // completes at once on the calling thread.
            if (cached != null)
            {
                EnergySquaresCapabilityCheckCompleted(cached);
                return;
            }
            IsCheckingEnergySquaresCapability = true;
            var dispatcher = Dispatcher;
            var thread = new Thread(() =>
            {
                // The check runs on the worker thread and its result is posted to the UI thread
                // with BeginInvoke. Any exception thrown by BeginInvoke is swallowed, so the
                // thread ends quietly.
                var capability = EnergySquaresCapability.EnsureChecked();
                try
                {
                    dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        EnergySquaresCapabilityCheckCompleted(capability);
                    }));
                }
                catch
                {
                }
            })
            {
                // A background thread does not keep the process alive if the app exits during the
                // check.
                IsBackground = true,
                Name = "Energy Squares capability check"
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs on the UI thread. If the user has since moved to a non-Energy style, the warning is
        /// hidden only when the saved setting is also not an Energy style. Otherwise the result
        /// decides whether the warning is shown or hidden.
        /// </summary>
        private void EnergySquaresCapabilityCheckCompleted(EnergySquaresCapabilityResult capability)
        {
            IsCheckingEnergySquaresCapability = false;
            var selectedStyle = GetSelectedProgressBarStyle();
            if (!ProgressBarStyleIDs.IsEnergySquare(selectedStyle))
            {
                if (!ProgressBarStyleIDs.IsEnergySquare(AppDelegate.AppSetting.ProgressBarStyleID))
                {
                    HideProgressBarStyleWarning();
                }
                return;
            }
            if (capability.CanUse)
            {
                HideProgressBarStyleWarning();
            }
            else
            {
                ShowProgressBarStyleWarning(capability);
                // Selects the same style again inside the IsLoadingOptions guard; the saved
                // setting is left unchanged.
                SelectProgressBarStyle(selectedStyle);
            }
        }

        /// <summary>
        /// Falls back to the saved setting when nothing is selected.
        /// </summary>
        private int GetSelectedProgressBarStyle()
        {
            if (ProgressBarStyleCbb.SelectedItem is ComboBoxItem { DataContext: int styleValue })
            {
                return NormalizeProgressBarStyle(styleValue);
            }
            return NormalizeProgressBarStyle(AppDelegate.AppSetting.ProgressBarStyleID);
        }

        private void ShowProgressBarStyleWarning(EnergySquaresCapabilityResult capability)
        {
            ShowProgressBarStyleWarning(capability.MessageKey, capability.Details);
        }

        private void ShowProgressBarStyleWarning(string messageKey, string details)
        {
            ProgressBarStyleWarningText.Text = LocalizedString(messageKey);
            // The details appear as the tooltip; a null value leaves no tooltip.
            ProgressBarStyleWarningText.ToolTip = details;
            ProgressBarStyleWarningText.Visibility = Visibility.Visible;
        }

        private void HideProgressBarStyleWarning()
        {
            ProgressBarStyleWarningText.Visibility = Visibility.Collapsed;
            // Clears the tooltip so old details do not show up when the warning is shown again.
            ProgressBarStyleWarningText.ToolTip = null;
        }

        /// <summary>
        /// Items are added in this order: three localized system entries, then the built-in catalog
        /// themes, then user themes from the settings sorted by key, skipping names found in
        /// TPTheme.SystemThemes.
        /// </summary>
        private void LoadThemes()
        {
            IsLoadingOptions = true;
            ThemeCbb.Items.Clear();
            AddThemeOption("Auto", "auto", "Auto", true);
            AddThemeOption("Light", "light", "Light", true);
            AddThemeOption("Dark", "dark", "Dark", true);
            foreach (var builtInTheme in ThemeCatalog.GetBuiltInThemes(null))
            {
                AddThemeOption(builtInTheme.Id, builtInTheme.BaseOn, builtInTheme.Name);
            }
            foreach (var item in from i in AppDelegate.AppSetting.Themes orderby i.Key select i)
            {
                if (!TPTheme.SystemThemes.Contains(item.Key))
                {
                    // The base comes from the theme's "base" entry in lower case; a missing
                    // dictionary or key gives an empty string.
                    var baseOn = item.Value != null && item.Value.ContainsKey("base")
                        ? item.Value["base"].ToString().ToLower()
                        : "";
                    AddThemeOption(item.Key, baseOn, item.Key);
                }
            }
            SelectTheme(AppDelegate.AppSetting.ThemeName);
            // If the stored theme name matches no item, "Auto" is selected instead.
            if (ThemeCbb.SelectedItem == null)
                SelectTheme("Auto");
            IsLoadingOptions = false;
        }

        private void AddThemeOption(string name, string baseOn, string title, bool localizeTitle = false)
        {
            ThemeCbb.Items.Add(new ComboBoxItem { Content = localizeTitle ? LocalizedString(title) : title, DataContext = new ThemeOption(name, baseOn) });
        }

        /// <summary>
        /// Returns the resource string for the key. A missing, non-string or blank resource, or an
        /// exception during lookup, returns the key itself; for example "Line" with no resource
        /// shows "Line".
        /// </summary>
        private static string LocalizedString(string key)
        {
            try
            {
                if (Application.Current.TryFindResource(key) is string value && !string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            catch
            {
            }
            return key;
        }

        /// <summary>
        /// The first item whose Name matches is selected; with no match the selection is left as it
        /// was.
        /// </summary>
        private void SelectTheme(string themeName)
        {
            foreach (var item in ThemeCbb.Items)
            {
                if (item is ComboBoxItem comboItem && comboItem.DataContext is ThemeOption option && option.Name == themeName)
                {
                    ThemeCbb.SelectedItem = comboItem;
                    return;
                }
            }
        }

        /// <summary>
        /// The list is rebuilt each time the drop-down opens, so themes added to the settings
        /// meanwhile appear, and the current theme is selected again while the guard flag is set.
        /// </summary>
        private void ThemeComboBoxDropDownOpened(object sender, System.EventArgs e)
        {
            LoadThemes();
        }

        private void ThemeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoadingOptions) return;
            if (!(ThemeCbb.SelectedItem is ComboBoxItem { DataContext: ThemeOption option })) return;
            // Choosing the theme that is already active does nothing.
            if (option.Name == AppDelegate.AppSetting.ThemeName) return;
            TPTheme.SwitchTheme(option.Name, option.BaseOn, true, false);
            // Selects whatever theme is now stored. This happens outside the guard, so
            // ThemeChanged runs again but returns at the name check above.
            SelectTheme(AppDelegate.AppSetting.ThemeName);
        }

        private void NotifyEditConfigsChanged(string statusColor, int colorIndex)
        {
            if (DatabaseSv == null || DatabaseSv.connection == null) return;
            // For a connection that is not saved or has no ID, the icons in every open
            // WorkspaceWindow are refreshed directly with the new color and index; otherwise
            // ConnectionService.NotifyStatusColorChanged is called.
            if (!DatabaseSv.connection.ShouldSave || string.IsNullOrWhiteSpace(DatabaseSv.connection.ID))
            {
                foreach (var window in Application.Current.Windows.OfType<WorkspaceWindow>())
                    window.RefreshDatabaseIconForConnection(DatabaseSv.connection.ID, statusColor, colorIndex, DatabaseSv.connection, null);
            }
            else
            {
                ConnectionService.NotifyStatusColorChanged(DatabaseSv.connection);
            }
        }

        private void EditClicked(object sender, RoutedEventArgs e)
        {
            // The window is hidden, not closed, before the event is raised; subscribers receive
            // the original sender and event arguments.
            Hide();
            OnEdit?.Invoke(sender, e);
        }

        private void ReconnectClicked(object sender, RoutedEventArgs e)
        {
            Hide();
            OnReconnect?.Invoke(sender, e);
        }

        private void DisconnectClicked(object sender, RoutedEventArgs e)
        {
            Hide();
            OnDisconnect?.Invoke(sender, e);
        }
    }
}
