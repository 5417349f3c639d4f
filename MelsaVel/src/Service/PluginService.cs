/*
 * Finds plugins by reading manifest.json in each subfolder of the Plugins folder and turns their
 * scripts into menu controls for one location. Install copies a source folder into
 * "<identifier>.melsavelplugin", replacing any earlier copy, and remove deletes that folder. Both
 * then reload the plugin list. Any path built from an identifier must resolve inside the plugin
 * folder.
 */
using SimpleJSON;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Libraries;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Service
{
	internal class PluginService
	{
		public static readonly string PluginPath = Constants.HomePath + "\\Plugins";

		private static void InitDirs()
		{
			System.IO.Directory.CreateDirectory(PluginPath);
		}

		private static bool IsInsidePluginPath(string path)
		{
			// The trailing backslash stops a sibling such as "Plugins2" from passing the prefix
			// test. GetFullPath resolves "..", so an identifier of "..\\x" resolves to a path
			// outside the root and is rejected.
			string root = System.IO.Path.GetFullPath(PluginPath).TrimEnd('\\') + "\\";
			string full = System.IO.Path.GetFullPath(path);
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		private static Plugin GetPluginInfo(string path)
		{
			try
			{
				JObject plugin = SystemService.ParseJson(SystemService.ReadFile(path));
				Plugin plugin2 = new Plugin();
				plugin2.Load(plugin);
				return plugin2;
			}
			catch (Exception ex)
			{
				AppDelegate.Logger("Get plugin info error: " + ex.Message);
			}
			// A manifest that fails to read or parse yields null, and GetPlugins and InstallPlugin
			// skip it.
			return null;
		}

		public static List<Plugin> GetPlugins()
		{
			InitDirs();
			List<Plugin> list = new List<Plugin>();
			string[] allDirs = SystemService.GetAllDirs(PluginPath);
			foreach (string text in allDirs)
			{
				if (System.IO.File.Exists(text + "\\manifest.json"))
				{
					Plugin pluginInfo = GetPluginInfo(text + "\\manifest.json");
					if (pluginInfo != null)
					{
						list.Add(pluginInfo);
					}
				}
			}
			return list;
		}

		public static List<Control> GetPluginMenuItems(string type, PluginDelegate @delegate)
		{
			List<Control> list = new List<Control>();
			foreach (Plugin plugin in AppDelegate.Plugins)
			{
				foreach (PluginScript script in plugin.Scripts)
				{
					// Only scripts whose Location equals the requested type are kept, and script
					// types that produce no control are dropped.
					if (!(script.Location != type))
					{
						Control pluginMenuItem = GetPluginMenuItem(plugin, script, @delegate);
						if (pluginMenuItem != null)
						{
							list.Add(pluginMenuItem);
						}
					}
				}
			}
			return list;
		}

		private static Control GetPluginMenuItem(Plugin plugin, PluginScript script, PluginDelegate @delegate)
		{
			string type = script.Type;
			PluginMenuItem pluginMenuItem;
			// "separator" becomes a Separator, "submenu" an item whose children are built
			// recursively, and "action" an item whose click runs the script. Any other type gives
			// null.
			if (!(type == "separator"))
			{
				if (!(type == "submenu"))
				{
					if (!(type == "action"))
					{
						return null;
					}
					PluginMenuItem pluginMenuItem2 = new PluginMenuItem(script.Name, plugin, script);
					pluginMenuItem2.Click += @delegate.RunScript;
					return pluginMenuItem2;
				}
				pluginMenuItem = new PluginMenuItem(script.Name, plugin, script);
				{
					foreach (PluginScript child in script.children)
					{
						Control pluginMenuItem3 = GetPluginMenuItem(plugin, child, @delegate);
						pluginMenuItem.Items.Add(pluginMenuItem3);
					}
					return pluginMenuItem;
				}
			}
			return new Separator();
		}

		public static string LoadScript(Plugin plugin, PluginScript script)
		{
			InitDirs();
			return SystemService.ReadFile(PluginPath + "\\" + plugin.Identifier + ".melsavelplugin\\" + script.Script);
		}

		public static bool RemovePlugin(Plugin plugin)
		{
			InitDirs();
			// A null or empty identifier deletes nothing but still returns true.
			if (plugin.Identifier != null && !(plugin.Identifier == ""))
			{
				string text = PluginPath + "\\" + plugin.Identifier + ".melsavelplugin";
				if (!IsInsidePluginPath(text))
				{
					AppDelegate.Logger("Remove plugin error: invalid identifier " + plugin.Identifier);
					return false;
				}
				SystemService.DelDir(text);
				AppDelegate.ReloadPlugins();
			}
			return true;
		}

		public static bool InstallPlugin(string path)
		{
			try
			{
				InitDirs();
				Plugin pluginInfo = GetPluginInfo(path + "\\manifest.json");
				if (pluginInfo != null)
				{
					if (pluginInfo.Identifier != null && !(pluginInfo.Identifier == ""))
					{
						string text = PluginPath + "\\" + pluginInfo.Identifier + ".melsavelplugin";
						if (!IsInsidePluginPath(text))
						{
							AppDelegate.Logger("Install plugin error: invalid identifier " + pluginInfo.Identifier);
							return false;
						}
						// Deleting the old folder first makes a reinstall replace the previous
						// files instead of merging with them.
						SystemService.DelDir(text);
						// Folders with these four names are left out of the copy.
						SystemService.DirectoryCopy(path, text, copySubDirs: true, new string[4] { "node_modules", ".cache", ".git", "__pycache__" });
						AppDelegate.ReloadPlugins();
						ToastInAppService.Shared.ShowToast(Localizer.Localized("Plugin_Installation"), string.Format(Localizer.Localized("Plugin_name_has_been_installed"), pluginInfo.Name), NotificationState.Ok, null);
					}
					return true;
				}
			}
			catch (Exception ex)
			{
				AppDelegate.Logger("Install plugin exception: " + ex.ToString());
			}
			// False when the manifest is missing or unreadable, or when copying throws.
			return false;
		}
	}
}
