using System;
using System.Windows.Threading;

namespace MelsaVel.Source.Windows
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Runs the action on this dispatcher's thread once, after the given milliseconds.
        /// </summary>
        public static void Delay(this Dispatcher dispatcher, int milliseconds, Action action)
        {
            var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(milliseconds),
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                action();
            };
            timer.Start();
        }
    }
}
