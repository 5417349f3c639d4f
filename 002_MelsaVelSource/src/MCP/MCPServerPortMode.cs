using System.Windows;
using System.Windows.Threading;
using MelsaVel.Source.MCP.Wire;
using System.Windows.Controls;
using System.Windows.Forms;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Automatic is 0, so an unset port mode is Automatic.
    /// </summary>
    public enum MCPServerPortMode
    {
        Automatic,
        Fixed
    }
}
