/*
 * Port selection is Automatic or Fixed; Automatic is the zero value and so the default.
 */
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public enum MCPServerPortMode
    {
        Automatic,
        Fixed
    }
}
