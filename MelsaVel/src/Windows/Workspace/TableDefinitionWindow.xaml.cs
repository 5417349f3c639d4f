/*
 * Shows information about one SQL item in a window titled with the item's name, with an embedded
 * editor that cannot be edited and has no border. Escape closes the window. The reset button
 * builds a one-entry context menu when clicked and wires that entry to ResetAutoIncrement.
 */
using ICSharpCode.AvalonEdit;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
	public partial class TableDefinitionWindow : Window
	{
		private readonly DatabaseService DatabaseSv;
		private readonly SQLItem Item;

		public TableDefinitionWindow(DatabaseService databaseSv, SQLItem item)
		{
			DatabaseSv = databaseSv;
			Item = item;
			// InitializeComponent must run before EditorController is touched, because the
			// XAML-named fields are only assigned during it.
			InitializeComponent();
			// For an item named "users" the title becomes "users - " followed by the localized
			// text for the "Info" key.
			this.Title = Item.Name + " - " + Localizer.Localized("Info");
			
			// Setup EditorController
			EditorController.QueryEditor.IsReadOnly = true;
			EditorController.Container.BorderThickness = new Thickness(0);
		}

	private void ResetAutoIncrement(object sender, RoutedEventArgs e)
	{
	}

			private void WindowKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				this.Close();
			}
		}

		private void ResetAutoIncrementButtonClicked(object sender, RoutedEventArgs e)
		{
			// A new menu is built on every click and shown by setting IsOpen, rather than being
			// attached to the button's ContextMenu property.
			ContextMenu contextMenu = new ContextMenu();
			MenuItem menuItem = Localizer.SetLocalizedHeader(new MenuItem(), "Reset_auto_increment_dots");
			contextMenu.Items.Add(menuItem);
			menuItem.Click += new RoutedEventHandler(this.ResetAutoIncrement);
			contextMenu.IsOpen = true;
		}
	}
}
