/*
 * Lets the user browse, install, reinstall and remove plugins, shown in two bound sections:
 * installed and available. Installed plugins come from AppDelegate.Plugins. Available ones come
 * from the AppDelegate.AvailablePlugins cache, which is fetched through SourceService only when
 * empty; a matching available entry gives an installed plugin its Source and update flag. Each
 * row's action button opens a context menu whose items carry the plugin in CommandParameter.
 * Installing downloads a zip into the temp folder, extracts it, hands one subfolder to
 * PluginService, then reloads the lists and raises PluginItemInstalled. The window position is
 * restored from the app settings and saved back to them.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;
using MelsaVel;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace;

public partial class PluginWindow : Window, IComponentConnector, IStyleConnector
{
	public delegate void PluginEventHandler(Plugin plugin);

	/// <summary>
	/// Index 0 is the installed section and index 1 the available one, and LoadPlugins,
	/// FinishFetchingAvailablePlugins and IsPluginInstalled depend on that order.
	/// </summary>
	public ObservableCollection<PluginSection> PluginSource { get; set; } = new ObservableCollection<PluginSection>
	{
		new PluginSection(Localizer.Localized("Installed_plugins"), new List<Plugin>()),
		new PluginSection(Localizer.Localized("Available_plugins"), new List<Plugin>())
	};

	public event PluginEventHandler PluginItemRemoved;

	public event PluginEventHandler PluginItemInstalled;

	public PluginWindow()
	{
		InitializeComponent();
		LoadPlugins();
		// The saved position is used only when both coordinates are above zero and the window fits
		// in the work area. For example, Left 300 with Width 800 needs a work area at least 1100
		// wide; otherwise the window is centered.
		double width = SystemParameters.WorkArea.Width;
		double height = SystemParameters.WorkArea.Height;
		double rightEdge = AppDelegate.AppSetting.PluginManagerLeft + base.Width;
		double bottomEdge = AppDelegate.AppSetting.PluginManagerTop + base.Height;
		if (AppDelegate.AppSetting.PluginManagerLeft > 0.0 && AppDelegate.AppSetting.PluginManagerTop > 0.0 && rightEdge <= width && bottomEdge <= height)
		{
			base.WindowStartupLocation = WindowStartupLocation.Manual;
			base.Top = AppDelegate.AppSetting.PluginManagerTop;
			base.Left = AppDelegate.AppSetting.PluginManagerLeft;
		}
		else
		{
			base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		}
	}

	protected override void OnClosing(CancelEventArgs e)
	{
		// The position is saved on close so the next window opens at the same spot.
		AppDelegate.AppSetting.PluginManagerTop = base.Top;
		AppDelegate.AppSetting.PluginManagerLeft = base.Left;
		AppDelegate.AppSetting.Save();
		base.OnClosing(e);
	}

	private void LoadPlugins()
	{
		PluginSection pluginSection = PluginSource[0];
		PluginSection pluginSection2 = PluginSource[1];
		// Both sections are cleared before refilling, so calling this again after an install or
		// removal adds no duplicates.
		pluginSection.Plugins.Clear();
		pluginSection2.Plugins.Clear();
		foreach (Plugin installedPlugin in AppDelegate.Plugins)
		{
			pluginSection.Plugins.Add(installedPlugin);
		}
		// When the cache is empty, the callback fills it before merging, so later windows reuse it
		// instead of fetching again.
		if (AppDelegate.AvailablePlugins.Count == 0)
		{
			SourceService.GetAvailablePlugins(delegate(List<Plugin> plugins)
			{
				AppDelegate.AvailablePlugins.Clear();
				AppDelegate.AvailablePlugins.AddRange(plugins);
				FinishFetchingAvailablePlugins(plugins);
			});
		}
		else
		{
			FinishFetchingAvailablePlugins(AppDelegate.AvailablePlugins);
		}
	}

	private void FinishFetchingAvailablePlugins(List<Plugin> plugins)
	{
		PluginSection pluginSection = PluginSource[0];
		PluginSection pluginSection2 = PluginSource[1];
		// For each installed plugin, the first available entry with the same Identifier supplies
		// its Source. An update is flagged when that entry's VersionDouble is higher, for example
		// 1.2 available against 1.1 installed. Then every fetched plugin is added to the available
		// section, installed ones included.
		foreach (Plugin installedPlugin in pluginSection.Plugins)
		{
			foreach (Plugin plugin in plugins)
			{
				if (!(installedPlugin.Identifier != plugin.Identifier))
				{
					installedPlugin.Source = plugin.Source;
					if (plugin.VersionDouble > installedPlugin.VersionDouble)
					{
						installedPlugin.SetUpdateAvailable(value: true, plugin.Version);
					}
					break;
				}
			}
		}
		plugins.ForEach(delegate(Plugin o)
		{
			pluginSection2.Plugins.Add(o);
		});
	}

	private void ActionClicked(object sender, RoutedEventArgs e)
	{
		// Whether the plugin is installed is checked by Identifier at click time, and this picks
		// which menu is shown.
		if (sender is Button { DataContext: Plugin plugin } button)
		{
			ShowContextMenu(button, plugin, IsPluginInstalled(plugin));
		}
	}

	private void ShowContextMenu(Button button, Plugin plugin, bool isInstalled)
	{
		ContextMenu contextMenu = new ContextMenu();
		if (isInstalled)
		{
			MenuItem reinstallItem = Localizer.SetLocalizedHeader(new MenuItem
			{
				Tag = "0"
			}, "Reinstall");
			MenuItem removeItem = Localizer.SetLocalizedHeader(new MenuItem(), "Remove");
			MenuItem websiteItem = Localizer.SetLocalizedHeader(new MenuItem(), "Website");
			reinstallItem.Click += ReinstallPlugin;
			removeItem.Click += RemovePlugin;
			websiteItem.Click += VisitPluginWebsite;
			reinstallItem.CommandParameter = plugin;
			removeItem.CommandParameter = plugin;
			websiteItem.CommandParameter = plugin;
			if (plugin.UpdateAvailable)
			{
				reinstallItem.Header = "Update";
			}
			contextMenu.Items.Add(reinstallItem);
			contextMenu.Items.Add(new Separator());
			contextMenu.Items.Add(removeItem);
			contextMenu.Items.Add(websiteItem);
		}
		else
		{
			MenuItem installItem = Localizer.SetLocalizedHeader(new MenuItem(), "Install");
			MenuItem websiteItem = Localizer.SetLocalizedHeader(new MenuItem(), "Website");
			installItem.Click += InstallPlugin;
			websiteItem.Click += VisitPluginWebsite;
			installItem.CommandParameter = plugin;
			websiteItem.CommandParameter = plugin;
			contextMenu.Items.Add(installItem);
			contextMenu.Items.Add(websiteItem);
		}
		contextMenu.PlacementTarget = button;
		contextMenu.Placement = PlacementMode.Bottom;
		contextMenu.VerticalOffset = 4.0;
		contextMenu.IsOpen = true;
	}

	private void InstallPlugin(object sender, RoutedEventArgs e)
	{
		if (sender is MenuItem { CommandParameter: Plugin plugin })
		{
			InstallPluginAsync(plugin);
		}
	}

	private void ReinstallPlugin(object sender, RoutedEventArgs e)
	{
		if (sender is MenuItem { CommandParameter: Plugin plugin })
		{
			InstallPluginAsync(plugin);
		}
	}

	private void RemovePlugin(object sender, RoutedEventArgs e)
	{
		if (sender is not MenuItem { CommandParameter: Plugin plugin })
		{
			return;
		}
		try
		{
			// The lists are rebuilt before PluginItemRemoved fires. On failure, the error is
			// logged and shown in an alert, and no event is raised.
			PluginService.RemovePlugin(plugin);
			LoadPlugins();
			this.PluginItemRemoved?.Invoke(plugin);
		}
		catch (Exception ex)
		{
			AppDelegate.Logger("Remove plugin error: " + ex.Message);
			Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
		}
	}

	private void VisitPluginWebsite(object sender, RoutedEventArgs e)
	{
		if (sender is MenuItem { CommandParameter: Plugin plugin } && !string.IsNullOrEmpty(plugin.Site))
		{
			AppDelegate.OpenURL(plugin.Site);
		}
	}

	private async void InstallPluginAsync(Plugin plugin)
	{
		string tmpPath = HistoryService.TmpPath();
		string pluginZipPath = tmpPath + "\\" + plugin.Identifier + ".zip";
		string pluginFolder = tmpPath + "\\" + plugin.Identifier;
		try
		{
			// The identifier is joined into both temp paths, so it must be a single plain file
			// name before any file is written.
			if (!IsPlainFileName(plugin.Identifier))
			{
				throw new InvalidOperationException("Invalid plugin identifier: " + plugin.Identifier);
			}
			using (HttpClient httpClient = new HttpClient())
			{
				using HttpResponseMessage httpResponseMessage = await httpClient.GetAsync(plugin.Source);
				using Stream stream = await httpResponseMessage.Content.ReadAsStreamAsync();
				using FileStream destination = File.Create(pluginZipPath);
				stream.CopyTo(destination);
			}
			// ExtractToDirectory fails on files that already exist, so leftovers from an earlier
			// run are deleted first.
			SystemService.DelDir(pluginFolder);
			System.IO.Compression.ZipFile.ExtractToDirectory(pluginZipPath, pluginFolder);
			if (Directory.Exists(pluginFolder))
			{
				string[] directories = Directory.GetDirectories(pluginFolder);
				if (directories != null && directories.Length != 0)
				{
					List<string> list = new List<string>();
					list.AddRange(directories);
					// A descending sort by string.CompareTo puts the greatest subfolder path
					// first. With subfolders ending in "a" and "b", the "b" folder is the only one
					// installed.
					list.Sort((string lhs, string rhs) => rhs.CompareTo(lhs));
					if (PluginService.InstallPlugin(list[0]))
					{
						// LoadPlugins changes the bound collections, so it and the event run on
						// the application's dispatcher. If InstallPlugin returns false, nothing is
						// reloaded.
						Application.Current.Dispatcher.Invoke(delegate
						{
							LoadPlugins();
							this.PluginItemInstalled?.Invoke(plugin);
						});
					}
				}
			}
			SystemService.DelDir(pluginFolder);
			SystemService.DelFile(pluginZipPath);
		}
		catch (Exception ex)
		{
			AppDelegate.Logger("Install plugin error: " + ex.Message);
			ToastInAppService.Shared.ShowToast(Localizer.Localized("Error"), ex.Message, NotificationState.Error);
		}
	}

	/// <summary>
	/// Rejects null or empty names, names with any character invalid in a file name (path
	/// separators included), and "." or "..".
	/// </summary>
	private static bool IsPlainFileName(string name)
	{
		return !string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name != "." && name != "..";
	}

	private bool IsPluginInstalled(Plugin plugin)
	{
		if (PluginSource.Count == 0)
		{
			return false;
		}
		foreach (Plugin installedPlugin in PluginSource[0].Plugins)
		{
			if (installedPlugin.Identifier == plugin.Identifier)
			{
				return true;
			}
		}
		return false;
	}
}
