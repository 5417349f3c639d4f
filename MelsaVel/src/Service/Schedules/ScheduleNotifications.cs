using System;
using System.Windows.Forms;
using Process = System.Diagnostics.Process;
using System.IO;
using System.Drawing;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Service.Schedules
{
    /// <summary>The scheduler's notifications: a balloon shown on a temporary notify icon, which is
    /// removed when the balloon closes, is clicked, or its lifetime ends.</summary>
    static class ScheduleNotifications
    {
        const int ShowTime = 10000;
        /// <summary>
        /// Removes the icon after two minutes in case neither close nor click ever fires.
        /// </summary>
        const double IconLifetime = 120; // past the balloon's show time

        static System.Drawing.Icon? appIcon;

        /// <summary>Raised with the schedule and the run when a balloon is clicked.</summary>
        public static event Action<Guid, Guid?>? Clicked;

        public static void PushBackupNotification(string title, string content, Guid scheduleID, Guid runID)
        {
            if (!SyncMain.IsMainThread)
            {
                SyncMain.Async(() => PushBackupNotification(title, content, scheduleID, runID));
                return;
            }

            NotifyIcon icon;
            try
            {
                icon = new() { Icon = AppIcon(), Text = "MelsaVel", Visible = true };
            }
            catch (Exception error)
            {
                MelsaVel.Source.Windows.AppDelegate.LogFile("Schedules: the notification couldn't show: " + error.Message);
                return;
            }

            bool removed = false;
            // Click, close and lifetime can all call this; the flag disposes the icon only once.
            void remove() { if (removed) return; removed = true; icon.Visible = false; icon.Dispose(); }
            icon.BalloonTipClicked += (_, _) => { remove(); Clicked?.Invoke(scheduleID, runID); };
            icon.BalloonTipClosed += (_, _) => remove();
            SyncMain.After(IconLifetime, remove);
            // Balloon title and text are cut to 63 and 255 characters, the ellipsis counted within
            // the limit.
            icon.ShowBalloonTip(ShowTime, Shortened(title, 63), Shortened(content, 255), ToolTipIcon.None);
        }

        /// <summary>`…`, not three dots (a single character).</summary>
        static string Shortened(string text, int limit) =>
            text.Length > limit ? text.Substring(0, limit - 1) + "…" : text;

        /// <summary>The process image's icon, read once; the system application icon stands in
        /// where it can't be extracted.</summary>
        static Icon? AppIcon()
        {
            if (appIcon is not null)
                return appIcon;
            try
            {
                var image = Process.GetCurrentProcess().MainModule?.FileName;
                if (image is not null && File.Exists(image))
                {
                    var icon = Icon.ExtractAssociatedIcon(image);
                    if (icon is not null)
                    {
                        appIcon = icon;
                        return icon;
                    }
                }
            }
            catch (Exception) { }
            // Also cached, so a failed extraction isn't retried on every notification.
            appIcon = SystemIcons.Application;
            return appIcon;
        }
    }
}
