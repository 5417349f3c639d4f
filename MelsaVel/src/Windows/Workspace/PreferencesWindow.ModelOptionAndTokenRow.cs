/*
 * Defines two small row types for the preferences window: a model entry with an on/off flag, and a
 * display row built from an MCP auth token. McpTokenRow's constructor copies the token once and
 * turns its fields into localized, formatted strings. Later changes to the token are not reflected
 * in the row. Date text comes from FormatMcpTokenDate.
 */
using ICSharpCode.AvalonEdit;
using SkiaSharp;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using WebPreferences = Microsoft.Web.WebView2.Core.CoreWebView2Settings;
using WPFColor = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using TabControl = System.Windows.Controls.TabControl;
using Timers = System.Timers;
using TreeView = System.Windows.Controls.TreeView;
using Version = System.Version;
using Window = System.Windows.Window;
using System.Windows.Input;
using MelsaVel.Source.Windows.MCP;
using MelsaVel.Source.MCP;
using Clipboard = System.Windows.Clipboard;
using WndProcHookCallback = System.Func<System.IntPtr, int, System.IntPtr, System.IntPtr, bool, System.IntPtr>;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class PreferencesWindow
        : Window,
          INotifyPropertyChanged
    {
        /// <summary>
        /// A model name paired with whether it is switched on.
        /// </summary>
        public class ModelOption
        {
            /// <summary>
            /// isEnabled defaults to true, so a name alone gives an enabled option.
            /// </summary>
            public ModelOption(string name, bool isEnabled = true)
            {
                Name = name;
                IsEnabled = isEnabled;
            }

            public string Name { get; set; }
            public bool IsEnabled { get; set; }

            /// <summary>
            /// Returns Name, so any control that shows the object as text displays just the model
            /// name.
            /// </summary>
            public override string ToString() => Name;
        }

        internal sealed partial class McpTokenRow
        {
            public McpTokenRow(MCPAuthToken token)
            {
                Id = token.Id;
                Name = token.Name;
                Prefix = token.Prefix;
                // Custom permissions show one shared localized label instead of the permission
                // set's display name.
                Permissions = token.HasCustomPermissions
                    ? Localizer.Localized("MCP_Permission_custom")
                    : token.Permissions.DisplayName();
                // Checks active first, then expired; a token that is neither is shown as revoked.
                Status = Localizer.Localized(
                    token.IsEffectivelyActive ? "MCP_Token_active" : token.IsExpired ? "MCP_Token_expired" : "MCP_Token_revoked"
                );
                // Keeps the raw timestamp next to the formatted CreatedAt string.
                CreatedAtDate = token.CreatedAt;
                CreatedAt = FormatMcpTokenDate(token.CreatedAt);
                // A token with no LastUsedAt value shows "-".
                LastUsedAt = token.LastUsedAt.HasValue ? FormatMcpTokenDate(token.LastUsedAt.Value) : "-";
                // Comes from IsActive rather than from the status text above.
                IsRevocable = token.IsActive;
            }
        }
    }
}
