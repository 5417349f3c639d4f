using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Runs MCP work on the app's UI thread, where windows, tabs and workspaces live. Without a
    /// running application (during shutdown, or in a process where WPF is missing or cannot start,
    /// as the server's tests are) the work runs on the calling thread.
    /// </summary>
    public static class MCPMainThread
    {
        public static bool IsMainThread
        {
            get
            {
                try
                {
                    return Ui.HasAccess();
                }
                catch (Exception error) when (IsMissingWpf(error))
                {
                    return false;
                }
            }
        }

        public static Task RunAsync(Action work)
        {
            Task posted = Post(() => Ui.Post(work));
            if (posted != null) return posted;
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

        public static Task<T> RunAsync<T>(Func<T> work)
        {
            Task<T> posted = Post(() => Ui.Post(work));
            if (posted != null) return posted;
            try
            {
                return Task.FromResult(work());
            }
            catch (Exception error)
            {
                return Task.FromException<T>(error);
            }
        }

        /// <summary>
        /// The returned task ends when the work's own task ends, not when the UI thread has only
        /// started it.
        /// </summary>
        public static Task RunAsync(Func<Task> work)
        {
            Task posted = Post(() => Ui.Post(work));
            if (posted != null) return posted;
            try
            {
                return work();
            }
            catch (Exception error)
            {
                return Task.FromException(error);
            }
        }

        /// <summary>The UI thread's task for the work, or null when there is no UI thread.</summary>
        private static TTask Post<TTask>(Func<TTask> post) where TTask : Task
        {
            try
            {
                return post();
            }
            catch (Exception error) when (IsMissingWpf(error))
            {
                return null;
            }
        }

        private static bool IsMissingWpf(Exception error)
        {
            return error is FileNotFoundException || error is FileLoadException || error is TypeLoadException
                || error is TypeInitializationException;
        }

        /// <summary>
        /// Every use of WPF's types stays in here, so that where WPF is absent only these calls
        /// fail, and the callers above can tell.
        /// </summary>
        private static class Ui
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            private static Dispatcher Current()
            {
                try
                {
                    Dispatcher dispatcher = Application.Current?.Dispatcher;
                    return dispatcher == null || dispatcher.HasShutdownStarted ? null : dispatcher;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool HasAccess()
            {
                return Current()?.CheckAccess() ?? false;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Task Post(Action work)
            {
                return Current()?.InvokeAsync(work).Task;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Task<T> Post<T>(Func<T> work)
            {
                return Current()?.InvokeAsync(work).Task;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static Task Post(Func<Task> work)
            {
                return Current()?.InvokeAsync(work).Task.Unwrap();
            }
        }
    }
}
