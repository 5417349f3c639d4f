/*
 * Manages the MCP token list in the preferences window: a double-click opens a token's details,
 * and the revoke and delete buttons act on the selected token after an OK/Cancel confirmation.
 * Each handler gets the token store from McpTokenStoreForSettingsAsync and runs the store call
 * through Task.Run; revoke and delete then reload the grid with RefreshMcpTokensAsync. Each async
 * void handler catches its own exceptions and reports them through MelsaVel.Notice, so failures
 * are shown to the user and do not escape the event handler.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MelsaVel.Source;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.MCP;

namespace MelsaVel.Source.Windows.Workspace;
using MelsaVel = global::MelsaVel.Source.MCP.MelsaVel;

public partial class PreferencesWindow : INotifyPropertyChanged
{
    private async void McpTokenGridMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
            {
                return;
            }

            // Only clicks inside a DataGridRow continue; clicks on headers or empty grid space
            // have no row ancestor and are ignored.
            var row = FindMcpAncestor<System.Windows.Controls.DataGridRow>(e.OriginalSource as DependencyObject);
            if (row == null)
            {
                return;
            }

            if (row.Item is not McpTokenRow rowModel)
            {
                return;
            }

            // The details window is shown for the token read back from the store by id, not for
            // the row model; if no stored token has that id, the grid is refreshed instead.
            var tokenId = rowModel.Id;
            var store = await McpTokenStoreForSettingsAsync();
            var all = await Task.Run(() => store.List());
            var token = all.FirstOrDefault(t => t.Id == tokenId);
            if (token == null)
            {
                await RefreshMcpTokensAsync();
                return;
            }

            MCPTokenSetupWindow.ShowDetails(token);
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Failed to open MCP token details: " + ex.Message);
        }
    }

    private async void McpRevokeTokenClick(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var token = SelectedMcpTokenRow();
            // Rows not marked revocable are ignored without feedback, while delete has no such
            // check.
            if (token == null || !token.IsRevocable)
            {
                return;
            }

            var confirm = Alert.Show(
                McpFormat("MCP_Revoke_token_message", token.Name),
                Localizer.Localized("MCP_Revoke_token_title"),
                new AlertOption(this, null, MessageBoxButton.OKCancel, okTitle: Localizer.Localized("MCP_Revoke")));
            if (confirm != MessageBoxResult.OK)
            {
                return;
            }

            var store = await McpTokenStoreForSettingsAsync();
            await Task.Run(() => store.Revoke(token.Id));
            await RefreshMcpTokensAsync();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Failed to revoke MCP token: " + ex.Message);
        }
    }

    private async void McpDeleteTokenClick(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var token = SelectedMcpTokenRow();
            if (token == null)
            {
                return;
            }

            var confirm = Alert.Show(
                McpFormat("MCP_Delete_token_message", token.Name),
                Localizer.Localized("MCP_Delete_token_title"),
                new AlertOption(this, null, MessageBoxButton.OKCancel, okTitle: Localizer.Localized("Delete")));
            if (confirm != MessageBoxResult.OK)
            {
                return;
            }

            var store = await McpTokenStoreForSettingsAsync();
            await Task.Run(() => store.Delete(token.Id, true));
            await RefreshMcpTokensAsync();
        }
        catch (Exception ex)
        {
            MelsaVel.Notice("Failed to delete MCP token: " + ex.Message);
        }
    }

    /// <summary>
    /// When the localized template does not fit the arguments, it falls back to joining them:
    /// "Revoke {1}" with one name throws FormatException and yields "Revoke {1} name".
    /// </summary>
    private static string McpFormat(string key, params object[] args)
    {
        var template = Localizer.Localized(key);
        try
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, template, args);
        }
        catch (System.FormatException)
        {
            return template + " " + string.Join(" ", args);
        }
    }

    private static string FormatMcpTokenDate(DateTime date)
    {
        // Local values are converted to UTC, and both Utc and Unspecified values are taken as UTC.
        // For example, an Unspecified 12:00 on a UTC+2 machine displays as 14:00.
        var utc = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : DateTime.SpecifyKind(date, DateTimeKind.Utc);
        return utc.ToLocalTime().ToString(
            McpTokenDateFormat,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the node itself if it is already a T, and null if no ancestor is a T. Visual nodes
    /// use visual parents, and other nodes, such as text content elements, use logical parents,
    /// because VisualTreeHelper.GetParent throws on non-visual objects.
    /// </summary>
    private static T? FindMcpAncestor<T>(DependencyObject? node)
        where T : DependencyObject
    {
        while (node != null && node is not T)
        {
            node = node is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : System.Windows.LogicalTreeHelper.GetParent(node);
        }

        return node as T;
    }
}
