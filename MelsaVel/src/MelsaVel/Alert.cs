/*
 * Shows modal alert and text-input dialogs over an owner window and hands back what the user chose
 * or typed. Every entry point resolves the owner the same way: the caller's owner if it is loaded,
 * otherwise AppDelegate.GetOwnerWindow(). The async variants and ShowInMain also hop onto the
 * application dispatcher. BuildAlert and BuildAlertInput create the window, centre it on that
 * owner and reactivate the owner when it closes. ShowInMain can also decide to show nothing at
 * all, based on the state of the owner window and the database service.
 */
using System;
using System.Windows;

namespace MelsaVel
{
    using System.Threading.Tasks;
    using MelsaVel.Source.Service;
    using MelsaVel.Source.Windows;
    using MelsaVel.Source.Windows.Layout;

    /// <summary>
    /// Bundles the optional settings passed through to AlertWindow and AlertInputWindow; callers
    /// pass it as a nullable, so null means the windows get no options at all.
    /// </summary>
    public struct AlertOption
    {
        public String MoreDetail;
        public Window Owner;
        public MessageBoxButton? ButtonType = MessageBoxButton.OK;
        public String CancelTitle;
        public Double CancelWidth;
        public String OkTitle;
        public Double OkWidth;
        public String NoTitle;
        public Double NoWidth;
        public Thickness? NoButtonMargin;
        /// <summary>
        /// Read here only by ShowInMain, which stays silent once this service reports IsShutdown.
        /// </summary>
        public DatabaseService DatabaseSv;
        public bool AllowEscapeToDismiss;
        public bool IsSecure;
        public double AlertWidth;
        public bool FocusOkButton;
        public int CloseDelayAfter;

        /// <summary>
        /// Every parameter is optional, so named arguments can set just what a call needs; the
        /// defaults give OK-only buttons, Escape dismissal, a width of 500 and no auto-close.
        /// </summary>
        public AlertOption(
            Window owner = null,
            string moreDetail = null,
            MessageBoxButton? buttonType = MessageBoxButton.OK,
            string cancelTitle = null,
            double cancelWidth = 0,
            string okTitle = null,
            double okWidth = 0,
            string noTitle = null,
            double noWidth = 0,
            Thickness? noMargin = null,
            DatabaseService databaseSv = null,
            bool allowEscapeToDismiss = true,
            bool isSecure = false,
            double alertWidth = 500,
            bool focusOkButton = false,
            int closeDelayAfter = 0)
        {
            Owner = owner;
            MoreDetail = moreDetail;
            ButtonType = buttonType;
            CancelTitle = cancelTitle;
            CancelWidth = cancelWidth;
            OkTitle = okTitle;
            OkWidth = okWidth;
            NoTitle = noTitle;
            NoWidth = noWidth;
            NoButtonMargin = noMargin;
            DatabaseSv = databaseSv;
            AllowEscapeToDismiss = allowEscapeToDismiss;
            IsSecure = isSecure;
            AlertWidth = alertWidth;
            FocusOkButton = focusOkButton;
            CloseDelayAfter = closeDelayAfter;
        }
    }

    public static class Alert
    {
        /// <summary>
        /// Shows a fire-and-forget alert from any thread, but drops it when it would be redundant
        /// or land on an inactive owner.
        /// </summary>
        public static void ShowInMain(
            string message,
            string title,
            AlertOption? options = null)
        {
            // Invoke is synchronous, so the calling thread blocks until the dialog closes or is
            // skipped.
            Application.Current.Dispatcher.Invoke(() =>
            {
                bool shouldShow = true;

                // Skipped when the database service is shutting down, so alerts raised during
                // teardown stay quiet.
                if (options.HasValue && options.Value.DatabaseSv is { IsShutdown: true })
                {
                    shouldShow = false;
                }

                Window window = null;

                if (options?.Owner is { IsLoaded: true } alertOwner)
                {
                    window = alertOwner;
                }

                if (window == null)
                {
                    if (AppDelegate.GetOwnerWindow() is { } ownerWindow)
                    {
                        window = ownerWindow;
                    }
                }

                // Later branches of this chain are reached only when earlier ones fail. An
                // inactive owner, an owner that is itself an alert, or an owner already owning an
                // alert each suppress the new one.
                if (window != null)
                {
                    if (!window.IsActive)
                        shouldShow = false;
                    else if (window is AlertWindow)
                        shouldShow = false;
                    else if(window.OwnedWindows is { Count: > 0 })
                    {
                        foreach (var ownedWindow in window.OwnedWindows)
                        {
                            if (ownedWindow is AlertWindow)
                                shouldShow = false;
                        }
                    }
                    else if(message != null && message.ToLower().Contains("connection is disconnected"))
                    {
                        // This is reached only for an active, non-alert owner with no owned
                        // windows, and the text match ignores case. The first disconnection alert
                        // clears the flag, and later ones are dropped while the flag stays false.
                        if(AppDelegate.ShouldShowDisconnectedWarning)
                        {
                            AppDelegate.ShouldShowDisconnectedWarning = false;
                        }
                        else
                        {
                            shouldShow = false;
                        }
                    }
                }

                // When no owner was found, the alert still shows, without an owner.
                if (shouldShow)
                {
                    var overlay = BuildAlert(message, title, options, window);
                    overlay.ShowDialog();
                }
            });
        }

        /// <summary>
        /// Runs on the calling thread with no dispatcher hop. WPF therefore requires a UI thread
        /// here. Unlike the async variants, it has no MainWindow fallback, so the owner can stay
        /// null.
        /// </summary>
        public static MessageBoxResult Show(
            string message, string title = "",
            AlertOption? options = null)
        {
            Window window = null;

            if (options?.Owner is { IsLoaded: true } alertOwner)
            {
                window = alertOwner;
            }

            if (window == null)
            {
                if (AppDelegate.GetOwnerWindow() is { } ownerWindow)
                {
                    window = ownerWindow;
                }
            }

            // ShowDialog blocks until the alert closes, so Result already holds the user's choice.
            var overlay = BuildAlert(message, title, options, window);
            overlay.ShowDialog();
            return overlay.Result;
        }

        /// <summary>
        /// Awaitable form of Show that is safe from any thread. It falls back to MainWindow when no
        /// owner window is available.
        /// </summary>
        public static async Task<MessageBoxResult> ShowAsync(
            string message, string title,
            AlertOption? options = null)
        {
            // Invoke with an async lambda returns the lambda's Task, which is awaited here to
            // yield the button result.
            return await Application.Current.Dispatcher.Invoke(async () =>
            {
                Window window = null;

                if (options?.Owner is { IsLoaded: true } alertOwner)
                {
                    window = alertOwner;
                }

                if (window == null)
                {
                    if (AppDelegate.GetOwnerWindow() is { } ownerWindow)
                    {
                        window = ownerWindow;
                    }
                    else
                    {
                        window = Application.Current.MainWindow;
                    }
                }

                return await ShowPopup(BuildAlert(message, title, options, window));
            });
        }

        /// <summary>
        /// Turns the modal window's close into a Task result.
        /// </summary>
        private static Task<MessageBoxResult> ShowPopup(AlertWindow popup)
        {
            var result = new TaskCompletionSource<MessageBoxResult>();
            popup.Closed += (s, a) =>
            {
                result.SetResult(popup.Result);
            };

            // ShowDialog blocks until the window closes, and Closed has already set the result by
            // then, so the returned task is complete.
            popup.ShowDialog();
            popup.Focus();

            return result.Task;
        }

        /// <summary>
        /// Shared factory for the alert window; it does not show it.
        /// </summary>
        private static AlertWindow BuildAlert(
            string message, string title,
            AlertOption? options, Window owner)
        {
            // A null message becomes an empty string before it reaches the window.
            var overlay = new AlertWindow(message ?? "", title, options)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // Gives focus back to the owner once the alert goes away.
            overlay.Closed += (o, e) =>
            {
                owner?.Activate();
            };

            // A positive CloseDelayAfter (milliseconds) closes the alert by itself once shown.
            if (options?.CloseDelayAfter > 0)
            {
                // The lifted comparison in the condition is false when options is null. With
                // CloseDelayAfter = 3000, the alert closes about three seconds after Loaded fires,
                // unless the user closed it first.
                overlay.Loaded += async (o, e) =>
                {
                    await Task.Delay(options.Value.CloseDelayAfter);
                    overlay.Close();
                };
            }

            return overlay;
        }

        /// <summary>
        /// Same owner resolution and dispatcher hop as ShowAsync, but it shows a text-input window
        /// and yields its Result string.
        /// </summary>
        public static async Task<string> RequestInput(
            string message, string title,
            AlertOption? options = null)
        {
            return await Application.Current.Dispatcher.Invoke(async () =>
            {
                Window window = null;

                if (options?.Owner is { IsLoaded: true } alertOwner)
                {
                    window = alertOwner;
                }

                if (window == null)
                {
                    if (AppDelegate.GetOwnerWindow() is { } ownerWindow)
                    {
                        window = ownerWindow;
                    }
                    else
                    {
                        window = Application.Current.MainWindow;
                    }
                }

                return await ShowInputPopup(BuildAlertInput(message, title, options, window));
            });
        }

        /// <summary>
        /// Mirrors ShowPopup for the input window; the task completes when the window closes.
        /// </summary>
        private static Task<string> ShowInputPopup(AlertInputWindow popup)
        {
            var result = new TaskCompletionSource<string>();
            popup.Closed += (s, a) =>
            {
                result.SetResult(popup.Result);
            };

            popup.ShowDialog();
            popup.Focus();

            return result.Task;
        }

        /// <summary>
        /// Unlike BuildAlert, the message is passed as given without null replacement, and
        /// CloseDelayAfter is not applied.
        /// </summary>
        private static AlertInputWindow BuildAlertInput(
            string message, string title,
            AlertOption? options, Window owner)
        {
            var overlay = new AlertInputWindow(message, title, options)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            overlay.Closed += (o, e) =>
            {
                owner?.Activate();
            };

            return overlay;
        }
    }
}
