/*
 * Draws a small two-row stepper. Its top button raises Stepped with +1 and its bottom button with
 * -1, and the owner applies the step. The stepper fades to half opacity when disabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Schedules
{
	internal sealed class BackupStepper : Border
	{
		public event Action<int> Stepped;

		public BackupStepper()
		{
			Width = 16.0;
			Height = 24.0;
			CornerRadius = new CornerRadius(4.0);
			BorderThickness = new Thickness(1.0);
			Margin = new Thickness(4.0, 0.0, 0.0, 0.0);
			SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");
			SetResourceReference(Border.BackgroundProperty, "ControlBackgroundColorBrush");
			Grid grid = new Grid();
			grid.RowDefinitions.Add(new RowDefinition());
			grid.RowDefinitions.Add(new RowDefinition());
			RepeatButton element = Arrow("\uE70E", 1);
			RepeatButton repeatButton = Arrow("\uE70D", -1);
			Grid.SetRow(repeatButton, 1);
			grid.Children.Add(element);
			grid.Children.Add(repeatButton);
			Child = grid;
			IsEnabledChanged += delegate
			{
				Opacity = (IsEnabled ? 1.0 : 0.5);
			};
		}

		private RepeatButton Arrow(string glyph, int step)
		{
			TextBlock textBlock = new TextBlock
			{
				Text = glyph,
				FontFamily = new FontFamily("Segoe MDL2 Assets"),
				FontSize = 7.0,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			textBlock.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
			// Holding a button fires at the press, again after 400 ms and then every 80 ms, so a
			// two-second hold gives about 22 steps; Focusable false keeps the press from taking
			// keyboard focus.
			RepeatButton result = new RepeatButton
			{
				Content = textBlock,
				Focusable = false,
				Delay = 400,
				Interval = 80,
				Cursor = Cursors.Arrow,
				Template = BackupFormLayout.PlainButtonTemplate()
			};
			result.Click += delegate
			{
				// Each repeat raises the event again with the same step.
				this.Stepped?.Invoke(step);
			};
			return result;
		}
	}
}
