namespace MelsaVel.Source.Windows.Workspace;

using System;
using MelsaVel.Source.Service;

/// <summary>
/// Opens the main window and defers the new-connection step until its first render, so the dialog
/// comes up over a visible window.
/// </summary>
public static class NewConnectionFlow {
    /// <summary>
    /// Shows the main window and, once it has rendered, starts creating a new connection in it.
    /// </summary>
    /// <param name="groupID">Group to create the connection in, or "" for no group.</param>
    /// <param name="sourceID">Source to create the connection in.</param>
    public static void PresentMainWindowForNewConnection(string groupID = "", string sourceID = "local") {
        ConnectionService.EnsureConnectionListFileWatching();
        MainWindow main = new();
        // Subscribe *before* Show so the event can't fire in between.
        EventHandler onRendered = null;
        onRendered = (_, _) => {
            // Detaches at once so the connection step runs only once, even if ContentRendered is
            // raised again later.
            main.ContentRendered -= onRendered;
            // Defer past WPF's own post-render work so it can't steal focus back from the dialog.
            _ = main.Dispatcher.BeginInvoke(new Action(() => {
                main.CreateConnectionIn(groupID, sourceID);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        };
        main.ContentRendered += onRendered;
        main.Show();
    }
}
