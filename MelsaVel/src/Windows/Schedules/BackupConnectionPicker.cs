/*
 * Builds a popup with a search box, an optional folder row and a tree of connection groups and
 * connections, and reports the user's pick through the ChoseConnection or ChoseFolder callbacks.
 * Toggle opens it under a field, focuses the list and, once layout has run, highlights the current
 * connection; Select sets isSelecting around that so the list's Selected handler ignores it. A
 * mouse pick chooses at once, while a keyboard move only stores a pending connection that Return
 * confirms. Each pick closes the popup first and then queues its callback through SyncMain.Async.
 * Item templates are built in code on first use and cached in a static field.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows.Sync;

namespace MelsaVel.Source.Windows.Schedules {
	/// <summary>A popup connection picker for choosing backup targets.</summary>
	internal sealed class BackupConnectionPicker {
		readonly Popup popup;
		readonly Border box;
		readonly TextBox search;
		readonly TreeView tree;
		readonly SyncConnectionList list;
		/// <summary>
		/// Connection reached by keyboard but not yet confirmed; Return chooses it, and opening,
		/// closing or choosing clears it.
		/// </summary>
		Connection pending;
		/// <summary>
		/// True only while Select changes the selection itself, so list.Selected does not treat
		/// that change as a user pick.
		/// </summary>
		bool isSelecting;

		public Action<Connection> ChoseConnection { get; set; }
		public Action ChoseFolder { get; set; }
		/// <summary>
		/// Time of the last close, which Toggle checks; MinValue lets the first Toggle open the
		/// popup.
		/// </summary>
		DateTime closedAt = DateTime.MinValue;

		public BackupConnectionPicker(string folderTitle) {
			search = new TextBox {
				Height = 28,
				Margin = new Thickness(8, 8, 8, 0),
				VerticalContentAlignment = VerticalAlignment.Center,
				TextWrapping = TextWrapping.NoWrap
			};
			search.SetResourceReference(TextBox.StyleProperty, "SearchTextBoxStyle");
			TextBoxHooks.SetIsClearButtonEnabled(search, true);
			TextBoxHooks.SetIsMagnifyIconVisible(search, true);
			search.SetResourceReference(TextBoxHooks.PlaceholderProperty, "Search_for_connection_dots");

			tree = new TreeView {
				Margin = new Thickness(0, 4, 0, 4),
				Background = null,
				BorderBrush = null,
				Foreground = null,
				FocusVisualStyle = null,
				ItemContainerStyle = ItemStyle()
			};
			ScrollViewer.SetCanContentScroll(tree, false);
			ScrollViewer.SetHorizontalScrollBarVisibility(tree, ScrollBarVisibility.Disabled);
			ScrollViewer.SetVerticalScrollBarVisibility(tree, ScrollBarVisibility.Auto);
			tree.Resources.MergedDictionaries.Add(Templates());
			list = new SyncConnectionList(tree, search);
			// Each change to the search text reloads the list, which was handed this search box in
			// its constructor.
			search.TextChanged += (sender, args) => list.Reload();

			var content = new Grid();
			content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
			content.Children.Add(search);
			// With a null title the folder row is left out, and its Auto-height grid row takes no
			// space.
			if (folderTitle != null) {
				var folder = new BackupFolderChoiceRow(folderTitle) { Margin = new Thickness(4, 6, 4, 0) };
				// Closes before the callback is queued, so the handler runs with the popup already
				// shut.
				folder.Pressed = () => {
					Close();
					SyncMain.Async(() => ChoseFolder?.Invoke());
				};
				Grid.SetRow(folder, 1);
				content.Children.Add(folder);
			}
			Grid.SetRow(tree, 2);
			content.Children.Add(tree);

			box = new Border {
				Width = 340,
				Height = 360,
				Margin = new Thickness(0, 4, 8, 8),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(8),
				Child = content,
				Effect = new DropShadowEffect { BlurRadius = 10, Opacity = 0.25, ShadowDepth = 2 }
			};
			// Tab and Shift+Tab wrap around inside the box instead of leaving the popup.
			KeyboardNavigation.SetTabNavigation(box, KeyboardNavigationMode.Cycle);
			box.SetResourceReference(Border.BackgroundProperty, "ControlBackgroundColorBrush");
			box.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");

			popup = new Popup {
				Child = box,
				AllowsTransparency = true,
				Placement = PlacementMode.Bottom,
				StaysOpen = false
			};
			// Closed fires on every path that closes the popup, including the light dismiss from
			// StaysOpen = false, so the close time and pending are reset in one place.
			popup.Closed += (sender, args) => {
				closedAt = DateTime.UtcNow;
				pending = null;
			};
			// Runs in the tunnelling phase before children see the key. Return from the folder row
			// is skipped here and left to that row's KeyDown handler. Return with nothing pending
			// closes the popup unless it came from a TextBox.
			popup.PreviewKeyDown += (sender, args) => {
				if (args.Key == Key.Escape) {
					args.Handled = true;
					Close();
				} else if (args.Key == Key.Return && !(args.OriginalSource is BackupFolderChoiceRow)) {
					var connection = pending;
					if (connection != null) {
						args.Handled = true;
						Choose(connection);
					} else if (!(args.OriginalSource is TextBox)) {
						args.Handled = true;
						Close();
					}
				}
			};
			// A keyboard selection only becomes pending, so arrowing through rows does not close
			// the popup; a selection made by other means is chosen at once.
			list.Selected = connection => {
				if (isSelecting) { return; }
				if (list.SelectedByKey) {
					pending = connection;
				} else {
					Choose(connection);
				}
			};
			// Loads the first snapshot off the UI thread; later ConnectionsChanged events apply a
			// fresh snapshot through SyncMain.Async.
			LoadConnections();
			ConnectionService.ConnectionsChanged += (sender, args) =>
				SyncMain.Async(() => list.Apply(ConnectionService.GetConnectionListSnapshotForUi()));
		}

		public bool IsOpen => popup.IsOpen;

		async void LoadConnections() {
			ConnectionListSnapshot snapshot = null;
			// The lambda writes the captured local, and the await resumes on the calling context
			// before list.Apply uses it; a null snapshot leaves the list unchanged.
			await Task.Run(() => snapshot = ConnectionService.LoadConnectionListSnapshot());
			if (snapshot != null) { list.Apply(snapshot); }
		}

		public void Toggle(FrameworkElement field, Connection selected) {
			if (popup.IsOpen) {
				Close();
				return;
			}
			// Refuses to reopen within 300 ms of a close, and refuses when the field has no
			// PresentationSource, since the popup cannot be placed against it.
			if ((DateTime.UtcNow - closedAt).TotalMilliseconds < 300 ||
					PresentationSource.FromVisual(field) == null) {
				return;
			}
			pending = null;
			// Clamps the width to 300–440: a 250-wide field gives 300, a 380-wide field gives 380
			// and a 500-wide field gives 440.
			box.Width = Math.Min(440, Math.Max(300, field.ActualWidth));
			popup.PlacementTarget = field;
			popup.IsOpen = true;
			list.Focus();
			// Loaded priority lets the tree create its item containers first, since Row only finds
			// rows in the visual tree; the IsOpen check skips this when the popup closed in
			// between.
			tree.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
				new Action(() => { if (popup.IsOpen) { Select(selected); } }));
		}

		public void Close() {
			if (popup.IsOpen) { popup.IsOpen = false; }
		}

		/// <summary>
		/// If the connection is null or its row cannot be found, the list is deselected instead, so
		/// no old highlight remains.
		/// </summary>
		void Select(Connection connection) {
			isSelecting = true;
			try {
				var item = connection == null ? null : Row(tree, connection.Key);
				if (item != null) {
					item.IsSelected = true;
					item.BringIntoView();
				} else {
					list.DeselectAll();
				}
			} finally {
				isSelecting = false;
			}
		}

		void Choose(Connection connection) {
			pending = null;
			Close();
			SyncMain.Async(() => ChoseConnection?.Invoke(connection));
		}

		/// <summary>
		/// Depth-first search of the visual tree for a TreeViewItem whose Connection DataContext
		/// has an equal Key; returns the first match, or null when no created row matches.
		/// </summary>
		static TreeViewItem Row(DependencyObject parent, Service.ConnectionSources.ConnectionItemKey key) {
			for (int i = 0, count = VisualTreeHelper.GetChildrenCount(parent); i < count; i++) {
				var child = VisualTreeHelper.GetChild(parent, i);
				if (child is TreeViewItem item && item.DataContext is Connection connection &&
						connection.Key.Equals(key)) {
					return item;
				}
				var branch = Row(child, key);
				if (branch != null) { return branch; }
			}
			return null;
		}

		/// <summary>
		/// IsExpanded is bound to each item's Expanded property. The full-row template is applied
		/// only when the application defines the TreeViewItemFullRowSelection resource; otherwise
		/// the default template stays.
		/// </summary>
		static Style ItemStyle() {
			var style = new Style(typeof(TreeViewItem));
			style.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding("Expanded")));
			style.Setters.Add(new Setter(Control.ForegroundProperty,
				new DynamicResourceExtension("CommonTextBrush")));
			if (Application.Current?.TryFindResource("TreeViewItemFullRowSelection") is ControlTemplate row) {
				style.Setters.Add(new Setter(Control.TemplateProperty, row));
			}
			return style;
		}

		/// <summary>
		/// Built once and shared by every picker instance.
		/// </summary>
		static ResourceDictionary templates;

		static ResourceDictionary Templates() {
			if (templates != null) { return templates; }
			var resources = new ResourceDictionary();
			// Binds text colour to the nearest TreeViewItem's Foreground, which ItemStyle ties to
			// CommonTextBrush.
			var foreground = new Binding("Foreground") {
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(TreeViewItem), 1)
			};
			// Group rows take their children from Members; the connection template below has no
			// ItemsSource, so connections are leaves.
			var group = new HierarchicalDataTemplate(typeof(ConnectionGroup)) {
				ItemsSource = new Binding("Members")
			};
			var groupRow = new FrameworkElementFactory(typeof(StackPanel));
			groupRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			groupRow.SetValue(StackPanel.MinWidthProperty, 200.0);
			var groupLogo = new FrameworkElementFactory(typeof(Image));
			groupLogo.SetValue(Image.WidthProperty, 30.0);
			groupLogo.SetValue(Image.HeightProperty, 30.0);
			groupLogo.SetValue(Image.MarginProperty, new Thickness(0, 0, 5, 0));
			groupLogo.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
			var groupImage = BackupLogoConverter.Logo("/MelsaVel;component/Images/connection@2x.png");
			// Freezing lets the single image object be shared by every group row the cached
			// template creates.
			if (groupImage?.CanFreeze == true) { groupImage.Freeze(); }
			groupLogo.SetValue(Image.SourceProperty, groupImage);
			groupRow.AppendChild(groupLogo);
			var groupName = new FrameworkElementFactory(typeof(TextBlock));
			groupName.SetValue(TextBlock.MarginProperty, new Thickness(0, 7, 0, 0));
			groupName.SetValue(TextBlock.FontSizeProperty, 12.0);
			groupName.SetValue(TextBlock.FontWeightProperty, FontWeights.Medium);
			groupName.SetBinding(TextBlock.ForegroundProperty, foreground);
			groupName.SetBinding(TextBlock.TextProperty, new Binding("Name"));
			groupRow.AppendChild(groupName);
			group.VisualTree = groupRow;
			resources[group.DataTemplateKey] = group;
			var connection = new DataTemplate(typeof(Connection));
			var row = new FrameworkElementFactory(typeof(StackPanel));
			row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			row.SetValue(StackPanel.MinWidthProperty, 200.0);
			row.SetValue(StackPanel.MarginProperty, new Thickness(0, 1, 0, 1));
			var logo = new FrameworkElementFactory(typeof(Image));
			logo.SetValue(Image.WidthProperty, 25.0);
			logo.SetValue(Image.HeightProperty, 25.0);
			logo.SetValue(Image.MarginProperty, new Thickness(0, 0, 5, 0));
			logo.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
			logo.SetBinding(Image.SourceProperty,
				new Binding("LogoPath") { Converter = BackupLogoConverter.Shared });
			row.AppendChild(logo);
			var texts = new FrameworkElementFactory(typeof(StackPanel));
			var labels = new FrameworkElementFactory(typeof(StackPanel));
			labels.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			var title = new FrameworkElementFactory(typeof(TextBlock));
			title.SetBinding(TextBlock.ForegroundProperty, foreground);
			title.SetBinding(TextBlock.TextProperty, new Binding("Name"));
			labels.AppendChild(title);
			var tag = new FrameworkElementFactory(typeof(Border));
			tag.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
			tag.SetValue(Border.PaddingProperty, new Thickness(5, 0, 5, 0));
			tag.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			tag.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
			tag.SetBinding(Border.BackgroundProperty, new Binding("ConnectionTagBackground"));
			// The tag border is collapsed when Tag is empty, so a connection without a tag shows
			// no empty pill.
			tag.SetBinding(FrameworkElement.VisibilityProperty,
				new Binding("Tag") { Converter = BackupTagVisibilityConverter.Shared });
			var tagLabel = new FrameworkElementFactory(typeof(TextBlock));
			tagLabel.SetBinding(TextBlock.ForegroundProperty, new Binding("TagColor"));
			tagLabel.SetBinding(TextBlock.TextProperty, new Binding("Tag"));
			tag.AppendChild(tagLabel);
			labels.AppendChild(tag);
			texts.AppendChild(labels);
			var detail = new FrameworkElementFactory(typeof(TextBlock));
			detail.SetValue(TextBlock.FontSizeProperty, 11.0);
			detail.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
			detail.SetBinding(TextBlock.TextProperty, new Binding("Detail"));
			texts.AppendChild(detail);
			row.AppendChild(texts);
			connection.VisualTree = row;
			resources[connection.DataTemplateKey] = connection;
			templates = resources;
			return resources;
		}
	}

	/// <summary>
	/// Maps any value that is not a non-empty string, null included, to Collapsed, and every other
	/// value to Visible.
	/// </summary>
	internal sealed class BackupTagVisibilityConverter : IValueConverter {

		public static readonly BackupTagVisibilityConverter Shared = new BackupTagVisibilityConverter();

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// Only one-way bindings use it; converting back always throws.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			throw new NotSupportedException();
		}
	}

	/// <summary>Clickable folder row shown above the connection search results.</summary>
	internal sealed class BackupFolderChoiceRow : UserControl {
		public Action Pressed { get; set; }
		/// <summary>
		/// Wrapper whose background shows the hover and focus highlight.
		/// </summary>
		readonly Border highlight = new Border();

		public BackupFolderChoiceRow(string title) {
			Focusable = true;
			FocusVisualStyle = null;
			highlight.CornerRadius = new CornerRadius(6);
			highlight.Padding = new Thickness(8, 5, 8, 5);
			highlight.Background = Brushes.Transparent;
			var panel = new StackPanel { Orientation = Orientation.Horizontal };
			var icon = new System.Windows.Controls.Image {
				Width = 20,
				Height = 20,
				Margin = new Thickness(0, 0, 8, 0),
				Source = SyncColors.Image("FolderIcon")
			};
			var label = new TextBlock {
				Text = title,
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 12
			};
			label.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
			panel.Children.Add(icon);
			panel.Children.Add(label);
			highlight.Child = panel;
			Content = highlight;
			Cursor = Cursors.Hand;
			AutomationProperties.SetName(this, title);
			// Hover and keyboard focus each set the highlight; the leave and lost-focus handlers
			// clear it only when the other state has also ended.
			MouseEnter += (sender, args) =>
				highlight.SetResourceReference(Border.BackgroundProperty, "ControlBorderColorBrush");
			MouseLeave += (sender, args) => {
				if (!IsKeyboardFocused) { highlight.Background = Brushes.Transparent; }
			};
			GotKeyboardFocus += (sender, args) =>
				highlight.SetResourceReference(Border.BackgroundProperty, "ControlBorderColorBrush");
			LostKeyboardFocus += (sender, args) => {
				if (!IsMouseOver) { highlight.Background = Brushes.Transparent; }
			};
			MouseLeftButtonUp += (sender, args) => Pressed?.Invoke();
			// Space and Return both press the row; Return gets here because the popup's
			// PreviewKeyDown skips Return when the row is its source.
			KeyDown += (sender, args) => {
				if (args.Key == Key.Space || args.Key == Key.Return) {
					args.Handled = true;
					Pressed?.Invoke();
				}
			};
		}
	}
}
