/*
 * Wraps caller-supplied rows in a themed, shadowed card and shows it in a light-dismiss popup
 * above a target button. Toggle opens or closes it. The Closed handler records the time, so a
 * close caused by the button's own click is not undone by Toggle reopening the popup at once.
 * Escape also closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace MelsaVel.Source.Windows.Schedules
{
	internal sealed class BackupAdvancedPopup
	{
		private readonly Popup popup;

		/// <summary>
		/// Time of the last close in UTC; MinValue lets the first Toggle open immediately.
		/// </summary>
		private DateTime closedAt = DateTime.MinValue;

		public bool IsOpen => popup.IsOpen;

		public BackupAdvancedPopup(FrameworkElement rows)
		{
			Border border = new Border
			{
				Width = 392.0,
				Padding = new Thickness(16.0, 14.0, 16.0, 16.0),
				Margin = new Thickness(8.0, 8.0, 8.0, 8.0),
				CornerRadius = new CornerRadius(8.0),
				BorderThickness = new Thickness(1.0),
				Child = rows,
				Effect = new DropShadowEffect
				{
					BlurRadius = 10.0,
					Opacity = 0.25,
					ShadowDepth = 2.0
				}
			};
			border.SetResourceReference(Border.BackgroundProperty, "ControlBackgroundColorBrush");
			border.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");
			popup = new Popup
			{
				Child = border,
				StaysOpen = false,
				AllowsTransparency = true,
				Placement = PlacementMode.Top
			};
			popup.Closed += delegate
			{
				closedAt = DateTime.UtcNow;
			};
			popup.PreviewKeyDown += delegate(object _, KeyEventArgs args)
			{
				if (args.Key == Key.Escape)
				{
					popup.IsOpen = false;
					args.Handled = true;
				}
			};
		}

		public void Toggle(FrameworkElement button)
		{
			if (popup.IsOpen)
			{
				popup.IsOpen = false;
			}
			else if (!((DateTime.UtcNow - closedAt).TotalMilliseconds < 300.0))
			{
				popup.PlacementTarget = button;
				popup.IsOpen = true;
			}
		}

		public void Close()
		{
			popup.IsOpen = false;
		}
	}
}
