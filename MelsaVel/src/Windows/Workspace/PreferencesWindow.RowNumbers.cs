using System.Linq;
using System.Windows;

namespace MelsaVel.Source.Windows.Workspace;

public partial class PreferencesWindow
{
    /// <summary>
    /// A row-number setting changed: every workspace window reports its header visibilities as
    /// changed, and the grids that follow them show or hide their row numbers.
    /// </summary>
    public static void NotifyRowNumbersChanged()
    {
        foreach (var window in Application.Current.Windows.OfType<WorkspaceWindow>().ToList())
        {
            window.OnPropertyChanged(nameof(WorkspaceWindow.TableAndViewHeadersVisibility));
            window.OnPropertyChanged(nameof(WorkspaceWindow.QueryResultHeadersVisibility));
        }
    }
}
