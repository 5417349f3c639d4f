/*
 * Draws a clickable field that shows a connection (logo, name, tag, detail), a placeholder, a
 * missing-connection warning or a folder, and reports activation through Pressed. Show,
 * ShowMissing and ShowFolder each rewrite the shared text and icon elements. Each of them ends by
 * resetting the automation name to the field title plus the shown name. Mouse clicks and Space or
 * Enter raise Pressed only while the field is enabled.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows.Sync;

namespace MelsaVel.Source.Windows.Schedules
{
	internal sealed class BackupSideField : UserControl
	{
		private readonly Border box = new Border();

		private readonly Image icon = new Image();

		private readonly TextBlock name = new TextBlock();

		private readonly Border tag = new Border();

		private readonly TextBlock tagText = new TextBlock();

		private readonly TextBlock detail = new TextBlock();

		/// <summary>
		/// Read when Show(null) runs; the constructor already calls it, so a value set later
		/// appears only at the next Show(null) or ShowMissing.
		/// </summary>
		public string Placeholder { get; set; } = Localizer.Localized("Sync_choose_connection_placeholder");

		public Action Pressed { get; set; }

		public string SideTitle { get; }

		public BackupSideField(string title)
		{
			SideTitle = title;
			Height = 44.0;
			Focusable = true;
			FocusVisualStyle = null;
			box.CornerRadius = new CornerRadius(8.0);
			box.BorderThickness = new Thickness(1.0);
			box.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundSecondaryBrush");
			box.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");
			box.Padding = new Thickness(8.0, 4.0, 10.0, 4.0);
			Grid grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			icon.Width = 25.0;
			icon.Height = 25.0;
			icon.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
			icon.VerticalAlignment = VerticalAlignment.Center;
			RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
			grid.Children.Add(icon);
			StackPanel stackPanel = new StackPanel
			{
				VerticalAlignment = VerticalAlignment.Center
			};
			tag.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
			tag.Padding = new Thickness(5.0, 0.0, 5.0, 0.0);
			tag.CornerRadius = new CornerRadius(4.0);
			tag.VerticalAlignment = VerticalAlignment.Center;
			tag.Child = tagText;
			name.TextTrimming = TextTrimming.CharacterEllipsis;
			name.FontSize = 12.0;
			StackPanel stackPanel2 = new StackPanel
			{
				Orientation = Orientation.Horizontal
			};
			stackPanel2.Children.Add(name);
			stackPanel2.Children.Add(tag);
			detail.FontSize = 11.0;
			detail.TextTrimming = TextTrimming.CharacterEllipsis;
			detail.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
			stackPanel.Children.Add(stackPanel2);
			stackPanel.Children.Add(detail);
			Grid.SetColumn(stackPanel, 1);
			grid.Children.Add(stackPanel);
			TextBlock textBlock = new TextBlock
			{
				FontFamily = new FontFamily("Segoe MDL2 Assets"),
				Text = "\uE70D",
				FontSize = 10.0,
				VerticalAlignment = VerticalAlignment.Center
			};
			textBlock.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
			Grid.SetColumn(textBlock, 2);
			grid.Children.Add(textBlock);
			box.Child = grid;
			base.Content = box;
			base.Cursor = Cursors.Hand;
			// Pressing captures the mouse so the release is seen even off the field; the press is
			// marked handled only if capture succeeds.
			base.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs args)
			{
				if (IsEnabled && CaptureMouse())
				{
					args.Handled = true;
				}
			};
			base.MouseLeftButtonUp += delegate(object _, MouseButtonEventArgs args)
			{
				if (IsMouseCaptured)
				{
					ReleaseMouseCapture();
					// Pressed fires only when the release is inside the field, so dragging off
					// cancels the click; focus moves here first.
					if (IsEnabled && new Rect(RenderSize).Contains(args.GetPosition(this)))
					{
						Focus();
						Pressed?.Invoke();
					}
				}
			};
			KeyDown += delegate(object _, KeyEventArgs args)
			{
				// Space and Enter give keyboard users the same action as a click.
				if (IsEnabled && (args.Key == Key.Space || args.Key == Key.Return))
				{
					args.Handled = true;
					Pressed?.Invoke();
				}
			};
			IsEnabledChanged += delegate
			{
				// Half opacity signals the disabled state.
				Opacity = (IsEnabled ? 1.0 : 0.5);
			};
			// Starts in the placeholder state.
			Show(null);
		}

		/// <summary>
		/// A null model shows the placeholder in secondary text, with icon, tag and detail hidden.
		/// </summary>
		public void Show(Connection model)
		{
			if (model != null)
			{
				name.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
				name.Text = model.Name;
				icon.Source = BackupLogoConverter.Logo(model.LogoPath);
				// A logo that fails to load collapses the icon instead of leaving an empty gap.
				icon.Visibility = ((icon.Source != null) ? Visibility.Visible : Visibility.Collapsed);
				// An empty tag hides the badge; otherwise the badge takes the connection's tag
				// colors.
				if (string.IsNullOrEmpty(model.Tag))
				{
					tag.Visibility = Visibility.Collapsed;
				}
				else
				{
					tag.Background = model.ConnectionTagBackground;
					tagText.Foreground = model.TagColor;
					tagText.Text = model.Tag;
					tag.Visibility = Visibility.Visible;
				}
				detail.Text = model.Detail;
				detail.Visibility = Visibility.Visible;
			}
			else
			{
				name.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
				name.Text = Placeholder;
				icon.Source = null;
				icon.Visibility = Visibility.Collapsed;
				tag.Visibility = Visibility.Collapsed;
				detail.Text = "";
				detail.Visibility = Visibility.Collapsed;
			}
			// The automation name tracks the visible text, so screen readers hear the title
			// followed by the connection name or the placeholder.
			AutomationProperties.SetName(this, SideTitle + ": " + name.Text);
		}

		public void ShowMissing(string connectionName)
		{
			// Resets to the placeholder layout first, then overwrites name and detail with warning
			// text naming the missing connection.
			Show(null);
			name.SetResourceReference(TextBlock.ForegroundProperty, "NoticeWarningColorBrush");
			name.Text = string.Format(Localizer.Localized("Schedule_form_connection_name_missing"), connectionName);
			detail.Text = Localizer.Localized("Schedule_form_connection_is_missing");
			detail.Visibility = Visibility.Visible;
			AutomationProperties.SetName(this, SideTitle + ": " + name.Text);
		}

		public void ShowFolder(string folder)
		{
			name.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
			// Trailing separators are trimmed so C:\dumps\ shows "dumps"; a root such as C:\
			// yields an empty name and falls back to the full path.
			string fileName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
			name.Text = ((fileName.Length > 0) ? fileName : folder);
			icon.Source = SyncColors.Image("FolderIcon");
			// Collapses the icon when no folder image comes back.
			icon.Visibility = ((icon.Source != null) ? Visibility.Visible : Visibility.Collapsed);
			tag.Visibility = Visibility.Collapsed;
			detail.Text = SyncDumpFile.DisplayPath(folder);
			detail.Visibility = Visibility.Visible;
			AutomationProperties.SetName(this, SideTitle + ": " + name.Text);
		}
	}
}
