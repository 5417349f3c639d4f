using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MelsaVel.Source.Service.Sync
{
    /// <summary>
    /// Hands work to the main (UI) thread: now, after a delay, every so often, or when a task has
    /// finished, with its value or the error it failed with.
    /// </summary>
    internal static class SyncMain
    {
        private static Dispatcher Main => Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        public static bool IsMainThread => Main.CheckAccess();

        /// <summary>Runs the action on the main thread, after what is already waiting there.</summary>
        public static void Async(Action action)
        {
            Main.BeginInvoke(action);
        }

        /// <summary>Runs the action once on the main thread, <paramref name="seconds"/> from now.</summary>
        public static void After(double seconds, Action action)
        {
            Async(() =>
            {
                var timer = new DispatcherTimer(DispatcherPriority.Normal, Main) { Interval = TimeSpan.FromSeconds(Math.Max(0, seconds)) };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    action();
                };
                timer.Start();
            });
        }

        /// <summary>Runs the action on the main thread every <paramref name="seconds"/> until the returned timer is stopped.</summary>
        public static DispatcherTimer Every(double seconds, Action action)
        {
            var timer = new DispatcherTimer(DispatcherPriority.Normal, Main) { Interval = TimeSpan.FromSeconds(Math.Max(0, seconds)) };
            timer.Tick += (_, _) => action();
            timer.Start();
            return timer;
        }

        /// <summary>When the task ends, gives its value (or default) and its error (or null) on the main thread.</summary>
        public static void Then<T>(this Task<T> task, Action<T, SyncError> completion)
        {
            task.ContinueWith(done =>
            {
                var error = ErrorOf(done);
                var value = error == null ? done.Result : default;
                Async(() => completion(value, error));
            }, TaskScheduler.Default);
        }

        /// <summary>When the task ends, gives its error (or null) on the main thread.</summary>
        public static void Then(this Task task, Action<SyncError> completion)
        {
            task.ContinueWith(done =>
            {
                var error = ErrorOf(done);
                Async(() => completion(error));
            }, TaskScheduler.Default);
        }

        private static SyncError ErrorOf(Task task)
        {
            if (task.IsCanceled) return new SyncError(new OperationCanceledException().Message);
            if (!task.IsFaulted) return null;
            var error = task.Exception?.GetBaseException();
            return error as SyncError ?? new SyncError(error?.Message ?? "");
        }
    }
}
