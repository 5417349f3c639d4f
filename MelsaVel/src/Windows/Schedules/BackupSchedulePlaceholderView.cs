/*
 * A centred placeholder panel with a clock icon, a title, a message and a button. The constructor
 * builds the visual tree once. The title text and the button's visibility stay unset until Update
 * is called. Clicking the button forwards to the NewSchedule callback. Update can be called again
 * whenever the schedule state changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelsaVel.Source.Windows.Schedules
{
    internal sealed class BackupSchedulePlaceholderView : Grid
    {
        /// <summary>
        /// Callback for the button; while it is null, a click does nothing.
        /// </summary>
        public Action NewSchedule { get; set; }
        /// <summary>
        /// Kept as a field so Update can show or collapse it after construction.
        /// </summary>
        private readonly Button button = new Button
        {
            Content     = Localizer.Localized("Schedule_form_new_schedule"),
            Height      = 26, MinWidth = 110,
            Padding     = new Thickness(12, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        /// <summary>
        /// Kept as a field so Update can rewrite its text; it stays empty until Update runs.
        /// </summary>
        private readonly TextBlock title = new TextBlock
        {
            FontSize = 15, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };

        public BackupSchedulePlaceholderView()
        {
            Background = Brushes.Transparent;

            // Clock glyph (16px scaled up to 48px)
            var clockCanvas = new Canvas { Width = 16, Height = 16 };
            // A 13px circle offset by 1.5 on each side fills the 16px canvas (1.5 + 13 + 1.5), so
            // its centre sits at (8,8).
            var clockFace = new Ellipse { Width = 13, Height = 13, StrokeThickness = 0.6 };
            Canvas.SetLeft(clockFace, 1.5);
            Canvas.SetTop(clockFace, 1.5);
            // The hands start at the 12 o'clock side (8,4.4), meet at the circle's centre (8,8),
            // then run toward roughly four o'clock.
            var clockHands = new Path
            {
                Data = Geometry.Parse("M 8,4.4 L 8,8 L 10.6,9.6"),
                StrokeThickness = 0.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap   = PenLineCap.Round,
                StrokeLineJoin     = PenLineJoin.Round,
            };
            // Resource references, not fixed brushes, so the strokes follow theme changes.
            clockFace.SetResourceReference(Shape.StrokeProperty, "SecondaryTextBrush");
            clockHands.SetResourceReference(Shape.StrokeProperty, "SecondaryTextBrush");
            clockCanvas.Children.Add(clockFace);
            clockCanvas.Children.Add(clockHands);

            // Scaling 16px to 48px triples everything, so the 0.6 strokes draw about 1.8px wide.
            var icon = new Viewbox
            {
                Width = 48,
                Height = 48,
                Child = clockCanvas,
                Opacity = 0.6,
                Margin = new Thickness(0, 0, 0, 14),
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");

            var message = new TextBlock
            {
                Text = Localizer.Localized("Schedule_form_placeholder_text"),
                FontSize = 12,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
            };
            message.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

            // The lambda reads NewSchedule at click time, so the callback may be assigned after
            // construction.
            button.Click += (_, __) => NewSchedule?.Invoke();

            // MaxWidth makes the title and message wrap rather than stretch across wide windows.
            var stack = new StackPanel
            {
                MaxWidth = 320,
                Margin = new Thickness(24, 0, 24, 32),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            stack.Children.Add(icon);
            stack.Children.Add(title);
            stack.Children.Add(message);
            stack.Children.Add(button);
            Children.Add(stack);
        }

        public void Update(bool hasSchedules, bool canCreate)
        {
            title.Text = hasSchedules
                ? Localizer.Localized("Schedule_form_no_schedule_selected")
                : Localizer.Localized("Schedule_form_no_backup_schedules");
            // Set after the title so the accessible name matches the current text.
            System.Windows.Automation.AutomationProperties.SetName(this, title.Text);
            // Shown only when both flags are true; for example, hasSchedules=false with
            // canCreate=true still collapses it.
            button.Visibility = canCreate && hasSchedules ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
