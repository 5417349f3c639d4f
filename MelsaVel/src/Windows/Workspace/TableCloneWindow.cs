/*
 * A confirm dialog whose OK can first await an optional async check. If the check throws, the
 * dialog shows the message and stays open with OK enabled again. On success it sets IsOk and
 * closes. Cancel, Escape, or closing during the check leaves IsOk false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Workspace {
    public partial class TableCloneWindow : Window {
        /// <summary>Runs before the window confirms - awaited while its OK button stays disabled.</summary>
        private readonly Func<Task> BeforeConfirm;

        public TableCloneWindow(Func<Task> beforeConfirm = null) {
            BeforeConfirm = beforeConfirm;
            InitializeComponent();
        }

        public bool IsOk { get; private set; }

        #region Button Menu

        private async void Ok(object sender, RoutedEventArgs e) {
            // A second Return or click while the check is running finds OK disabled and does
            // nothing.
            if (!OkButton.IsEnabled)
                return;

            OkButton.IsEnabled = false;

            try {
                if (BeforeConfirm != null)
                    await BeforeConfirm();

                // If the window closed during the await, it returns without setting IsOk.
                if (!IsVisible)
                    return; // closed while the check ran

                IsOk = true;
                Close();
            }
            catch (Exception ex) {
                // Keep the window open so the user can correct the input or cancel.
                if (IsVisible)
                    Alert.Show(ex.Message, Localizer.Localized("Error"), new AlertOption(owner: this));
            }
            finally {
                // Re-enables OK after a failure so the user can retry. After a successful Close
                // the window is no longer visible and this is skipped.
                if (IsVisible)
                    OkButton.IsEnabled = true;
            }
        }

        private void Cancel(object sender, RoutedEventArgs e) {
            IsOk = false;
            Close();
        }

        private void WindowKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) {
                Cancel(sender, e);
            }
        }

        private void CommitName(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return || e.Key == Key.Enter) Ok(sender, e);
        }

        #endregion
    }
}
