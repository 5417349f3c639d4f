/*
 * Token permission levels ReadOnly, ReadWrite and FullAccess, with values 0 to 2.
 */
using System.Collections.Concurrent;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public enum TokenPermissions
    {
        ReadOnly,
        ReadWrite,
        FullAccess
    }
}
