using System;
using System.Windows.Threading;

namespace MelsaVel.Source.Utils
{
    public static class DispatcherExtensions
    {
        /// <summary>Runs the action once on the dispatcher's thread after the given milliseconds.</summary>
        public static void Delay(this Dispatcher dispatcher, int milliseconds, Action action)
        {
            var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(milliseconds)
            };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                action();
            };
            timer.Start();
        }
    }
}
