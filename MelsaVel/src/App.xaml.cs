using System;
using System.Linq;
using System.Threading;
using System.Windows;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Models.WorkspaceCache;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel
{
    /// <summary>
    /// The application: its start runs the start-up work in order, then opens the start window.
    /// </summary>
    public partial class App : Application
    {
        public static LocalPasscodeService LocalPasscode { get; } = new LocalPasscodeService();

        public static string ApplicationVersion => "27.4.1";

        public static string BuildNumber => "418";

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // A path or link given on the command line goes to a copy that already runs, and this
            // one quits.
            string argument = e.Args.FirstOrDefault();
            if (argument != null && AppUtils.CheckAndSendPathToRunningApplication(argument))
            {
                Shutdown();
                return;
            }

            // Until the start window shows, the app stays up through the licence windows that open
            // and close before it (the takeover alert, the blocking activation window): with
            // OnLastWindowClose their closing would end it. Quitting from them shuts down
            // explicitly.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            LicenseAutoActivation.Prepare();
            Localizer.LoadLocale();
            TPApplicationTheme.ApplyResources();

            // The launch goes on when activation has finished; a blocked licence shows its window
            // first, and quitting from it ends the app.
            LicenseAutoActivation.StartIfNeeded(() => Launch(argument));
            if (!LicenseAutoActivation.BlockUntilActivated())
            {
                Shutdown();
            }
        }

        private void Launch(string argument)
        {
            AppDelegate.RegisterUriScheme();
            AppDelegate.SetupCheckForUpdate();
            AppDelegate.ReloadPlugins();
            BackupScheduler.Shared.Start();

            bool isIntegrationUrl = argument != null && MCPAppIntegration.ParseIntegrationUrl(argument) != null;
            MCPAppIntegration.DeferLaunchStartUntilUrlHandled = argument != null && MCPAppIntegration.IsStartMcpUrl(argument);
            MCPAppIntegration.StartMCPServerIfNeeded();

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            Localizer.ShowPendingLocaleError();
            RestoreWorkspaces();
            LocalPasscode.ApplicationLoaded();

            if (isIntegrationUrl)
            {
                MCPAppIntegration.HandleIntegrationUrl(argument);
            }
            else if (argument != null)
            {
                SystemService.HandleOpenPath(argument, mainWindow);
            }
        }

        /// <summary>
        /// Reopens, in one window, the workspaces kept when a workspace window last closed. The
        /// cache is read once: it is cleared whether or not it still points at a saved connection.
        /// </summary>
        private static void RestoreWorkspaces()
        {
            if (!WorkspaceCacheService.IsCacheAvailable()) return;
            var cache = WorkspaceCacheService.Load();
            WorkspaceCacheService.ClearCache();
            ConnectionService.LoadConnectionListSnapshot();
            var connections = ConnectionService.connections;
            if (cache == null || !cache.IsValid(connections)) return;
            var window = new WorkspaceWindow();
            window.Show();
            var promptGate = new SemaphoreSlim(1);
            foreach (var workspace in cache.Workspaces)
            {
                var connection = workspace.FindConnection(connections);
                if (connection != null) window.AddConnection(connection, workspace.Database, workspace, promptGate);
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            LocalPasscode.ActivateApplication();
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            LocalPasscode.DeactiveApplication();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            MCPAppIntegration.StopOnShutdown();
            base.OnExit(e);
        }
    }
}
