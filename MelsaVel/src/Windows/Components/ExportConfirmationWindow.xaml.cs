using System;
using System.Threading.Tasks;
using System.Windows;

namespace MelsaVel.Source.Windows.Components
{
    /// <summary>
    /// Asks how connections are exported: which passwords go along and an optional password that
    /// encrypts the file. Export closes the window and hands the choices to the callback.
    /// </summary>
    public partial class ExportConfirmationWindow : Window
    {
        private readonly Func<string, bool, bool, Task> _export;

        /// <param name="export">Called with (password, includeDatabasesPassword, includeServersPassword).</param>
        public ExportConfirmationWindow(Func<string, bool, bool, Task> export)
        {
            InitializeComponent();
            _export = export;
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ExportClicked(object sender, RoutedEventArgs e)
        {
            var password = PasswordInput.Password;
            var includeDatabasesPassword = IncludeDatabasesPasswordCheckBox.IsChecked == true;
            var includeServersPassword = IncludeServersPasswordCheckBox.IsChecked == true;
            Close();
            _ = _export(password, includeDatabasesPassword, includeServersPassword);
        }
    }
}
