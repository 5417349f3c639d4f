using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MelsaVel.Source.Service.Schedules
{
    /// <summary>Keeps the computer awake while runs are in progress.
    ///
    /// SetThreadExecutionState acts on the calling thread only, so a dedicated thread holds the
    /// state until End() is called.</summary>
    sealed class ScheduleKeepAwake
    {
        const uint ES_CONTINUOUS = 0x80000000;
        const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint esFlags);

        readonly ManualResetEvent ended = new(false);

        public ScheduleKeepAwake()
        {
            var thread = new Thread(() =>
            {
                // ES_CONTINUOUS keeps the request in force until the same thread changes it, which
                // is why this thread stays alive.
                SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
                ended.WaitOne(); // End wakes this
                // Clearing from the same thread that set the state.
                SetThreadExecutionState(ES_CONTINUOUS);
                // Disposing here makes a late End hit ObjectDisposedException, which End ignores.
                ended.Dispose();
            }) { IsBackground = true, Name = "MelsaVel backup keep-awake" };
            thread.Start();
        }

        /// <summary>Lets the computer sleep again.</summary>
        public void End()
        {
            try { ended.Set(); }
            catch (ObjectDisposedException) { } // already ended
        }
    }
}
