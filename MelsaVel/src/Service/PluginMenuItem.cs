/*
 * A menu item that carries the plugin and script it was built from, styled with the application's
 * MenuItem style.
 */
using MelsaVel.Source.Models;
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Service
{
	internal class PluginMenuItem : MenuItem
	{
		public Plugin Plugin { get; set; }

		public PluginScript Script { get; set; }

		public PluginMenuItem(string header, Plugin plugin, PluginScript script)
		{
			SetResourceReference(FrameworkElement.StyleProperty, typeof(MenuItem));
			base.Header = header;
			Script = script;
			Plugin = plugin;
		}
	}
}
