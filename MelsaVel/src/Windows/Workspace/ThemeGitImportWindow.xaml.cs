/*
 * Dialog code for a Git theme import. It reads the repository URL, reference kind and reference,
 * then awaits ThemeGitRepository.ImportAsync while the inputs are disabled. A shared
 * CancellationTokenSource marks an import in progress, and the _isClosed flag stops any later UI
 * updates once the window has closed. On success it stores the themes and closes the dialog with a
 * true result; on failure it shows the message in the status text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Asks for a Git repository of themes and imports it. On success <see cref="ImportedThemes"/> holds the
    /// imported themes.
    /// </summary>
    public partial class ThemeGitImportWindow : Window
    {
        /// <summary>
        /// Non-null only while an import runs. It blocks a second start, and OnClosed uses it to
        /// cancel the import.
        /// </summary>
        private CancellationTokenSource _operationCancellation;
        private bool _isClosed;

        public Dictionary<string, Dictionary<string, string>> ImportedThemes { get; private set; }

        public string RepositoryUrl => RepositoryUrlInput.Text;

        public ThemeGitImportWindow()
        {
            InitializeComponent();
            if (!TPTheme.IsDarkTheme())
            {
                // In a light appearance the window surface uses the content background.
                if (TryFindResource("AppContentBackgroundBrush") is SolidColorBrush background)
                {
                    var surface = new SolidColorBrush(background.Color);
                    // Freezing makes the copied brush read-only. It is then placed in this
                    // window's own resources under the surface key.
                    surface.Freeze();
                    Resources["AppWindowSurfaceBrush"] = surface;
                }
            }
            Loaded += (sender, args) => RepositoryUrlInput.Focus();
        }

        private async void InstallClicked(object sender, RoutedEventArgs e)
        {
            if (_operationCancellation != null)
            {
                return;
            }
            var cancellation = new CancellationTokenSource();
            _operationCancellation = cancellation;
            InputPanel.IsEnabled = false;
            InstallButton.IsEnabled = false;
            ShowStatus("Downloading themes...");
            try
            {
                var themes = await ThemeGitRepository.ImportAsync(
                    RepositoryUrlInput.Text,
                    (ThemeGitReferenceKind)PullFromInput.SelectedIndex,
                    ReferenceInput.Text,
                    cancellation.Token);
                // The window may have closed during the await. Setting DialogResult on a closed
                // window would throw, so the result is dropped instead.
                if (_isClosed || cancellation.IsCancellationRequested)
                {
                    return;
                }
                ImportedThemes = themes;
                DialogResult = true;
            }
            catch (OperationCanceledException)
            {
                if (!_isClosed) ShowStatus("Import cancelled.");
            }
            catch (Exception ex)
            {
                if (!_isClosed)
                {
                    var message = ex.Message;
                    // Long messages are cut to 400 characters plus "...", so a 1000-character
                    // message shows 403 characters.
                    ShowStatus(message.Length > 400 ? message.Substring(0, 400) + "..." : message);
                }
            }
            finally
            {
                // Cleared before the re-enable, so another Install click can start a new import.
                _operationCancellation = null;
                cancellation.Dispose();
                if (!_isClosed)
                {
                    InputPanel.IsEnabled = true;
                    InstallButton.IsEnabled = true;
                }
            }
        }

        private void ShowStatus(string message)
        {
            StatusText.Text = message;
            StatusText.Visibility = Visibility.Visible;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The flag is set before cancelling, so the import's continuation sees the window as
            // closed and skips touching controls.
            _isClosed = true;
            _operationCancellation?.Cancel();
            base.OnClosed(e);
        }

        private void WindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it runs only for a left-button
            // press.
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
