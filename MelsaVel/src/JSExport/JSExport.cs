/*
 * Exposes static application facts and a few host services under lowercase names, in the style of
 * a script-facing API. JSApplication returns fixed version, build and platform strings, the
 * current theme's display name and the plugin root path. JSAppService copies text to the clipboard
 * on the UI thread and raises an in-app toast.
 */
using System;
using System.Windows;
using MelsaVel.Source.JSExport;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using static MelsaVel.Source.Windows.AppDelegate;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.JSExport
{
    public class JSApplication
    {
        public static string appVersion()
        {
            return "27.4.1";
        }
        public static string appBuild()
        {
            return "418";
        }
        public static string platform()
        {
            return "Windows";
        }
        public static string themeName()
        {
            // The theme's display name is lowercased, so callers compare against lowercase names
            // only.
            return
	            ThemeCatalog.GetDisplayName(TPTheme.GetThemeName(TPTheme.Current))
		            .ToLower();
        }

        public static string pluginRootPath()
        {
            return PluginService.PluginPath;
        }
    }
}

namespace MelsaVel.Source.JSExport
{
    public class JSAppService
    {
        public static void insertToClipboard(string content)
        {
	        // Invoke is synchronous: the caller blocks until the clipboard write has run on the
	        // application's dispatcher thread.
	        Application.Current.Dispatcher.Invoke(
		        System.Windows.Threading.DispatcherPriority.Normal,
		        new Action(() =>
                {
	                SystemService.TrySaveToClipboard(content);
                }));
        }

        public static void notify(string title, string content)
        {
	        ToastInAppService.Shared.ShowToast(title, content, NotificationState.Ok);
        }
    }
}
