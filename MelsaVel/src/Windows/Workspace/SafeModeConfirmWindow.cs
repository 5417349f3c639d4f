/*
 * A modal confirm dialog with a read-only query preview and an optional password box. The
 * constructor lays it out by connection.SafeMode: level 0 is a preview, level 1 a warning with
 * Confirm as the focused default, and level 2 shows the password box. An empty query collapses the
 * query rows into a fixed 127-high window that cannot be resized. ShowValidation blocks in
 * ShowDialog and returns Result, which only SendQuery sets to true. The caller then reads
 * DatabasePasswordBox.Password and does the comparison itself.
 */
using ICSharpCode.AvalonEdit.Highlighting;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace {
    public partial class SafeModeConfirmWindow : Window {
        /// <summary>
        /// Stays false unless SendQuery runs, so Cancel, Escape and the close box all report a
        /// decline.
        /// </summary>
        private bool Result;
        private bool KeepsContentWithinWindow; // keep the content clear of the shrunk NC edges

        public SafeModeConfirmWindow(Connection conn, string query = "") {
            InitializeComponent();
            RenderLayout(query, conn);
        }

        public bool ShowValidation() {
            ShowDialog();
            return Result;
        }

        public delegate void CompletedEventHandler(string password);

        private event CompletedEventHandler Completed;

        #region Buttons

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void DragWindow(object sender, MouseButtonEventArgs e) {
            // DragMove is only valid while the left button is down, so the guard avoids calling it
            // at any other time.
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void CancelQuery(object sender, RoutedEventArgs e) {
            Close();
        }

        private void SendQuery(object sender, RoutedEventArgs e) {
            SendQuery();
        }

        private void SendQuery() {
            Result = true;
            Completed?.Invoke(DatabasePasswordBox.Password);
            Close();
        }

        private void WindowKeyDown(object sender, KeyEventArgs e) {
            // Reacts only when the window itself raised the event.
            if (sender != this) return;
            if (e.Key == Key.Escape) {
                Close();
            }
        }

        private void PasswordKeyDown(object sender, KeyEventArgs e) {
            if (sender != DatabasePasswordBox) return;
            // Return in the password box confirms just as the Confirm button does, setting Result
            // before the window closes.
            if (e.Key == Key.Return) SendQuery();
        }

        #endregion

        #region Layout

        private void RenderLayout(string query, Connection connection) {
            EditorController.QueryEditor.IsReadOnly = true;
            EditorController.Container.BorderThickness = new Thickness(1);
            if (string.IsNullOrEmpty(query)) {
                Height = 127;
                TitleLabel.TextAlignment = TextAlignment.Left;
                QueryDescription.Height = new GridLength(0);
                QueryRow.Height = new GridLength(0);
                PaddingRow.Height = new GridLength(0);
                ResizeMode = ResizeMode.NoResize;
                // The minimum is applied at SourceInitialized, once the native window exists. It
                // equals the current size less the borders, so the compact window cannot shrink.
                SourceInitialized += (_, _) =>
                    WindowNativeFrame.SetMinimumContentSize(this,
                        Width - BorderThickness.Left - BorderThickness.Right,
                        Height - BorderThickness.Top - BorderThickness.Bottom);
            }

            switch (connection.SafeMode) {
                case 0:
                    Localizer.SetLocalizedText(TitleLabel, "Preview_sql");
                    PasswordContainer.Visibility = Visibility.Collapsed;
                    PaddingRow.Height = new GridLength(0);
                    break;
                case 1:
                    Localizer.SetLocalizedText(TitleLabel, "Warning_mode_is_enabled");
                    PasswordContainer.Visibility = Visibility.Collapsed;
                    PaddingRow.Height = new GridLength(0);
                    ConfirmButton.IsDefault = true;
                    System.Windows.Input.FocusManager.SetFocusedElement(ContentGrid, ConfirmButton);
                    Loaded += (_, _) => ConfirmButton.Focus();
                    // need to disable repeat by holding the button
                    PreviewKeyDown += (_, e) => {
                        // Only the repeats are swallowed; the first Return press still reaches the
                        // default Confirm button.
                        if (e.Key == Key.Return && e.IsRepeat) e.Handled = true;
                    };
                    break;
                case 2:
                    Localizer.SetLocalizedText(TitleLabel, "Safe_mode_is_enabled");
                    // At level 2 with no query, the caption is hidden and the password row carries
                    // the prompt.
                    if (String.IsNullOrEmpty(query)) CaptionLabel.Visibility = Visibility.Collapsed;
                    break;
            }

            EditorController.SetText(query);
        }

        #endregion
    }
}
