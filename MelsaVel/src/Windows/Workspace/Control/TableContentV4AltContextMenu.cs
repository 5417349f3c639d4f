using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The value menu the grid opens on the current cell from the keyboard (NULL, DEFAULT, the
    /// column's defined values, manual input).
    /// </summary>
    internal sealed class TableContentV4AltContextMenu : ContextMenu
    {
    }
}
