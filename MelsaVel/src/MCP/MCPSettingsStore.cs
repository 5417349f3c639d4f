using System;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Keeps the MCP settings in the app's settings (the mcpServer* fields) and saves them there.
    /// </summary>
    public static class MCPSettingsStore
    {
        private const string FixedPortMode = "fixed";
        private const string AutomaticPortMode = "automatic";

        public static MCPSettings Current
        {
            get
            {
                // Each get builds a new snapshot, so later changes to AppSetting do not show in an
                // earlier one.
                var setting = AppDelegate.AppSetting;
                // Any stored mode other than "automatic" reads as fixed, the stored default.
                var portMode = string.Equals(setting.MCPServerPortMode, AutomaticPortMode, StringComparison.OrdinalIgnoreCase)
                    ? MCPServerPortMode.Automatic
                    : MCPServerPortMode.Fixed;
                return new MCPSettings(
                    setting.MCPServerEnabled,
                    portMode,
                    setting.MCPServerPort,
                    setting.MCPAllowRemoteConnections,
                    setting.MCPEnableQueryApproval,
                    setting.MCPAutoGenerateMelsaVelMCPAccessToken);
            }
            set
            {
                // Rejected before any field is written, so a null value never leaves the settings
                // half-updated.
                if (value == null) throw new ArgumentNullException(nameof(value));
                var setting = AppDelegate.AppSetting;
                setting.MCPServerEnabled = value.Enabled;
                // Written in lower case; the getter compares ignoring case.
                setting.MCPServerPortMode = value.PortMode == MCPServerPortMode.Automatic ? AutomaticPortMode : FixedPortMode;
                // The port is kept even in Automatic mode, so switching back to Fixed restores the
                // user's port.
                setting.MCPServerPort = value.Port;
                setting.MCPAllowRemoteConnections = value.AllowRemoteConnections;
                setting.MCPEnableQueryApproval = value.EnableQueryApproval;
                setting.MCPAutoGenerateMelsaVelMCPAccessToken = value.AutoGenerateMelsaVelMCPAccessToken;
                // Saved once, after every field is set.
                setting.Save();
            }
        }
    }
}
