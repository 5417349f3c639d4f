using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Runs MCP work on the app's UI thread, where windows, tabs and workspaces live. Without a
    /// running application (during shutdown) the work runs on the calling thread.
    /// </summary>
    public static class MCPMainThread
    {
        private static Dispatcher AppDispatcher
        {
            get
            {
                try
                {
                    Dispatcher dispatcher = Application.Current?.Dispatcher;
                    return dispatcher == null || dispatcher.HasShutdownStarted ? null : dispatcher;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public static bool IsMainThread => AppDispatcher?.CheckAccess() ?? false;

        public static Task RunAsync(Action work)
        {
            Dispatcher dispatcher = AppDispatcher;
            if (dispatcher == null)
            {
                try
                {
                    work();
                    return Task.CompletedTask;
                }
                catch (Exception error)
                {
                    return Task.FromException(error);
                }
            }
            return dispatcher.InvokeAsync(work).Task;
        }

        public static Task<T> RunAsync<T>(Func<T> work)
        {
            Dispatcher dispatcher = AppDispatcher;
            if (dispatcher == null)
            {
                try
                {
                    return Task.FromResult(work());
                }
                catch (Exception error)
                {
                    return Task.FromException<T>(error);
                }
            }
            return dispatcher.InvokeAsync(work).Task;
        }

        /// <summary>
        /// The returned task ends when the work's own task ends, not when the UI thread has only
        /// started it.
        /// </summary>
        public static Task RunAsync(Func<Task> work)
        {
            Dispatcher dispatcher = AppDispatcher;
            if (dispatcher == null)
            {
                try
                {
                    return work();
                }
                catch (Exception error)
                {
                    return Task.FromException(error);
                }
            }
            return dispatcher.InvokeAsync(work).Task.Unwrap();
        }
    }
}
