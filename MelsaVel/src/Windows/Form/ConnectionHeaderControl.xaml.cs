/*
 * Builds a connection form header with name, tag, a status picker and a safe-mode combo box filled
 * from a fixed table of five level and advanced pairs. Setting Connection clears any pending
 * choice and unlock and selects the item matching the stored values. A new selection is kept as
 * pending, either directly or only after SafeMode.Change returns true for a request built from a
 * copy of the connection with the saved password. ApplySafeMode later writes the pending pair onto
 * a connection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Form
{
    public partial class ConnectionHeaderControl : UserControl
    {
        /// <summary>
        /// Each entry holds the level, the advanced flag, a localization key and an icon resource
        /// key; its position is the combo item index.
        /// </summary>
        private static readonly (int Level, int Advanced, string Key, string Icon)[] SafeModeChoices = new (int, int, string, string)[]
        {
            (0, 0, "Pref_Silent_mode_default", "UnlockIcon"),
            (1, 0, "Alert_mode_1", "WarningMode_1"),
            (1, 1, "Alert_mode_2", "WarningMode_2"),
            (2, 0, "Safe_mode_1", "SafeMode_1"),
            (2, 1, "Safe_mode_2", "SafeMode_2")
        };

        public ConnectionHeaderControl()
        {
            InitializeComponent();
            foreach (var choice in SafeModeChoices)
            {
                // Items are added in table order so SelectedIndex indexes SafeModeChoices
                // directly.
                SafeModeInput.Items.Add(new ComboBoxItem
                {
                    ContentTemplate = SafeModeItemTemplate(choice.Icon)
                }.SetLocalizedContent(choice.Key));
            }
        }

        public TextBox NameTextBox => NameInput;
        public ComboBox TagComboBox => TagInput;
        public Connection Connection
        {
            get => StatusPicker.Connection;
            set
            {
                StatusPicker.Connection = value;
                _connection = value;
                // Keep the original password for the caution dialog.
                _savedPassword = value?.DatabasePassword ?? "";
                // A new connection discards any pending choice and unlock.
                _pendingSafeMode = null;
                _isSafeModeUnlocked = false;
                UpdateSafeModeSelection();
            }
        }

        /// <summary>
        /// Writes only a pending pair; without one the connection's values stay as they are.
        /// </summary>
        public void ApplySafeMode(Connection connection)
        {
            if (_pendingSafeMode is { } pending)
            {
                connection.SafeMode = pending.Level;
                connection.AdvancedSafeMode = pending.Advanced;
            }
        }

        private void SafeModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made by UpdateSafeModeSelection itself are ignored through the flag.
            if (_isUpdatingSafeMode || _connection is null)
            {
                return;
            }

            Connection connection = _connection;
            int index = SafeModeInput.SelectedIndex;
            if (index < 0 || index >= SafeModeChoices.Length)
            {
                return;
            }

            var choice = SafeModeChoices[index];
            // Compared against the pending pair if any, else the stored values, so picking the
            // already effective item does nothing.
            var current = _pendingSafeMode ?? (_connection.SafeMode, _connection.AdvancedSafeMode);
            if (choice.Level == current.Item1 && choice.Advanced == current.Item2)
            {
                return;
            }

            // Unsaved connections, connections below Safe and already unlocked ones
            // change silently. Otherwise the caution dialog is shown once
            // SelectionChanged has finished.
            if (string.IsNullOrEmpty(_connection.ID)
                || _connection.SafeMode < 2
                || _isSafeModeUnlocked)
            {
                // Stored as pending without the dialog.
                _pendingSafeMode = (choice.Level, choice.Advanced);
                return;
            }

            // Reverts the combo box to the effective value until the dialog accepts.
            UpdateSafeModeSelection();
            Dispatcher.BeginInvoke(new Action(() => UnlockSafeMode(connection, choice.Level, choice.Advanced)), DispatcherPriority.Background);
        }

        private void UnlockSafeMode(Connection connection, int level, int advanced)
        {
            // Dropped if Connection was replaced meanwhile or the control is in no window.
            if (!ReferenceEquals(connection, _connection) || Window.GetWindow(this) is not Window owner)
            {
                return;
            }

            // The dialog gets a fresh object carrying the name, the stored levels and the password
            // saved when Connection was set.
            var request = new Connection
            {
                Name = connection.Name,
                SafeMode = connection.SafeMode,
                AdvancedSafeMode = connection.AdvancedSafeMode,
                DatabasePassword = _savedPassword
            };
            if (!SafeMode.Change(level, advanced, request, owner))
            {
                return;
            }

            // After one accepted change, later changes stay silent until Connection is set again.
            _isSafeModeUnlocked = true;
            _pendingSafeMode = (level, advanced);
            UpdateSafeModeSelection();
        }

        private void UpdateSafeModeSelection()
        {
            if (_connection is null)
            {
                return;
            }

            var current = _pendingSafeMode ?? (_connection.SafeMode, _connection.AdvancedSafeMode);
            int level = current.Item1;
            int advanced = current.Item2;
            _isUpdatingSafeMode = true;
            // Level 0 matches regardless of the advanced flag, so (0, 1) selects index 0; a pair
            // with no entry, such as (3, 0), gives -1 and clears the selection.
            SafeModeInput.SelectedIndex = Array.FindIndex(
                SafeModeChoices,
                choice => choice.Level == level && (level == 0 || choice.Advanced == advanced));
            _isUpdatingSafeMode = false;
        }

        /// <summary>
        /// Template of a 12 by 12 icon from the resource key followed by the item text, trimmed
        /// with an ellipsis.
        /// </summary>
        private static DataTemplate SafeModeItemTemplate(string icon)
        {
            var stack = new FrameworkElementFactory(typeof(DockPanel));
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetResourceReference(Image.SourceProperty, icon);
            image.SetValue(FrameworkElement.WidthProperty, 12d);
            image.SetValue(FrameworkElement.HeightProperty, 12d);
            image.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
            image.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            stack.AppendChild(image);

            var text = new FrameworkElementFactory(typeof(TextBlock));
            // A path-less Binding shows the item's whole content, here the localized string.
            text.SetBinding(TextBlock.TextProperty, new Binding());
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            stack.AppendChild(text);
            return new DataTemplate { VisualTree = stack };
        }

        private Connection _connection;
        private string _savedPassword = "";
        private (int Level, int Advanced)? _pendingSafeMode;
        private bool _isSafeModeUnlocked;
        private bool _isUpdatingSafeMode;
    }
}
