using System.Windows;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows.Layout;

namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>
    /// Prompts for what a connection from another source lacks on this PC.
    /// </summary>
    internal static class ConnectionSourcePrompts
    {
        /// <summary>
        /// Asks for the database or SSH server password the connection has no stored value for,
        /// then whether to save it on this PC. Null when the prompt is cancelled.
        /// </summary>
        public static (string value, bool persist)? AskForMissingPassword(Connection connection, ConnectionSecret secret)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                string title = secret == ConnectionSecret.Server ? "Server password" : "Database password";
                string kind = secret == ConnectionSecret.Server ? "server" : "database";
                var prompt = new AlertInputWindow(
                    "Please enter " + kind + " password for " + connection.Name + ".",
                    title,
                    new AlertOption { ButtonType = MessageBoxButton.OKCancel, AllowEscapeToDismiss = true, IsSecure = true })
                {
                    Owner = Windows.AppDelegate.GetOwnerWindow() ?? Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                prompt.ShowDialog();
                if (prompt.Result == null)
                {
                    return ((string value, bool persist)?)null;
                }
                MessageBoxResult save = Alert.Show(
                    "Save the " + kind + " password of " + connection.Name + " on this PC?",
                    title,
                    new AlertOption { ButtonType = MessageBoxButton.YesNo, AllowEscapeToDismiss = true });
                return (prompt.Result, save == MessageBoxResult.Yes);
            });
        }
    }
}
