using System.Linq;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// The keymap actions the workspace window answers, and which of them a pressed gesture runs.
    /// </summary>
    internal static class WorkspaceKeymap
    {
        /// <summary>
        /// In the catalogue's order: the Global, Workspace and Navigate scopes, and the table
        /// grid's page switches that the split view answers.
        /// </summary>
        private static readonly string[] Actions = KeymapService.AllActions
            .Where(action => action.Scope is KeymapScope.Global or KeymapScope.Workspace or KeymapScope.Navigate
                || action.Id is "tableGrid.showTableData" or "tableGrid.showTableStructure")
            .Select(action => action.Id)
            .ToArray();

        /// <summary>
        /// The first action whose shortcut (the user's own, else the default) is the pressed
        /// gesture, compared as KeymapService.Matches compares them; null when none is.
        /// </summary>
        internal static string ActionFor(KeymapGesture pressed)
        {
            return pressed == null ? null : Actions.FirstOrDefault(id => KeymapService.GetGesture(id)?.Equals(pressed) == true);
        }
    }
}
