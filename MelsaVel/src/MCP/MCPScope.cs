/*
 * Permission scopes: tool read, write and control, resource reading, and Admin.
 */
using System.ComponentModel.Design;
using MelsaVel.Source.MCP.Wire;
using System.Windows;

namespace MelsaVel.Source.MCP
{
    public enum MCPScope
    {
        ToolsRead,
        ToolsWrite,
        ToolsControl,
        ResourcesRead,
        Admin
    }
}
