using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Asks once how long the query history is kept. Years is the choice, or 0 when the dialog
    /// closed without one (keeping forever is also 0, which is what an unset retention means).
    /// </summary>
    public class HistoryRetentionWindow : Window
    {
        public int Years { get; private set; }

        public HistoryRetentionWindow()
        {
            Title = Localizer.Localized("History_keep");
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = Localizer.Localized("History_keep"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 12)
            });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // Buttons appear left to right in the order of HistoryRetention.Choices.
            foreach (var years in HistoryRetention.Choices)
            {
                var button = new Button
                {
                    Content = Localizer.Localized(HistoryRetention.MenuKey(years)),
                    MinWidth = 80,
                    Margin = new Thickness(0, 0, 8, 0),
                    Padding = new Thickness(8, 2, 8, 2)
                };
                // Each button's handler keeps its own copy of the choice, so a click stores the
                // years shown on that button.
                var choice = years;
                button.Click += (sender, e) =>
                {
                    // Years is set before Close, so it is already in place when the caller reads
                    // it after the dialog returns.
                    Years = choice;
                    Close();
                };
                buttons.Children.Add(button);
            }
            panel.Children.Add(buttons);
            Content = panel;
        }
    }
}
