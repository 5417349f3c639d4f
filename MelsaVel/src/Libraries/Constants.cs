using System;
using System.IO;

namespace MelsaVel.Libraries
{
    public static class Constants
    {
        /// <summary>
        /// The app's data folder, under the user's local application data. The MCP bridge finds the
        /// server's handshake file here too (%LOCALAPPDATA%\com.evradex.MelsaVel\MCP\mcp-server.json).
        /// </summary>
        public static string HomePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "com.evradex.MelsaVel");
    }
}
