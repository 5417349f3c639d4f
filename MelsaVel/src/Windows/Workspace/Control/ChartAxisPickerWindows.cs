/*
 * Builds the two borderless popups that edit a result chart's axes, one for the value columns and
 * one for the category column. Each control reports its change at once through an event of its
 * window, so the window that subscribed applies it; nothing is handed back when the popup closes.
 * ChartPickerChrome gives both popups their look and their close on deactivation or Escape, and
 * builds their toggle and slider rows. Starting values are set before handlers are attached, so
 * building a popup raises no event. A pie chart gets its own rows in place of the colour, grid,
 * value and minimum rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Chart;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The popup of a result chart's value axis: which numeric columns are drawn, the series
    /// colour, separators, the values on the points, the axis minimum and, for a pie, values
    /// outside the chart and percentages. Every change is reported at once; the popup closes when
    /// it loses focus.
    /// </summary>
    public class YAxisColumnsPickerWindow : Window
    {
        /// <summary>
        /// Raised with every checked column, in the order of the columns given to the constructor,
        /// after any box changes.
        /// </summary>
        public event Action<List<string>> ColumnsPicked;
        public event Action<bool> YAxisShowSeparatorsToggled;
        public event Action<bool?, RoutedEventArgs> ShowYAxisValueChanged;
        public event Action<SolidColorBrush, int> ChartSeriesBrushChanged;
        public event Action<double?> YAxisMinValueChanged;
        public event Action<bool> YAxisShowValueOutside;
        public event Action<bool> YAxisCalculatePercent;

        /// <summary>
        /// The column boxes in list order, read by ColumnToggled to rebuild the full selection.
        /// </summary>
        private readonly List<CheckBox> columnBoxes = new List<CheckBox>();

        public YAxisColumnsPickerWindow(List<string> columns, List<string> selected, SolidColorBrush seriesBrush,
            bool showSeparators, bool showValuesOutside, bool calculatePercentage, TPChartStyle style, double? minValue)
        {
            ChartPickerChrome.Apply(this);
            var panel = new StackPanel { Margin = new Thickness(10) };

            var list = new StackPanel();
            foreach (string column in columns)
            {
                // IsChecked is set before Checked and Unchecked are wired, so the starting
                // selection is not reported back.
                var box = new CheckBox { Content = column, IsChecked = selected.Contains(column), Margin = new Thickness(0, 2, 0, 2) };
                box.Checked += ColumnToggled;
                box.Unchecked += ColumnToggled;
                columnBoxes.Add(box);
                list.Children.Add(box);
            }
            panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            panel.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6) });

            if (style == TPChartStyle.Pie)
            {
                panel.Children.Add(ChartPickerChrome.Toggle("Show values outside chart", showValuesOutside, value => YAxisShowValueOutside?.Invoke(value)));
                panel.Children.Add(ChartPickerChrome.Toggle("Show percentage", calculatePercentage, value => YAxisCalculatePercent?.Invoke(value)));
            }
            else
            {
                var colours = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                for (int index = 0; index < ChartColorSelection.PresetCount; index++)
                {
                    // A copy of the loop index, so each swatch's click reports its own preset
                    // rather than the index's final value.
                    int presetIndex = index;
                    SolidColorBrush brush = ChartColorSelection.Preset(index).Brush;
                    var swatch = new Button
                    {
                        Width = 18,
                        Height = 18,
                        Margin = new Thickness(0, 0, 4, 0),
                        Background = brush,
                        BorderThickness = new Thickness(brush.Color == seriesBrush?.Color ? 2 : 0)
                    };
                    swatch.Click += (sender, e) => ChartSeriesBrushChanged?.Invoke(brush, presetIndex);
                    colours.Children.Add(swatch);
                }
                panel.Children.Add(colours);
                panel.Children.Add(ChartPickerChrome.Toggle("Show grid lines", showSeparators, value => YAxisShowSeparatorsToggled?.Invoke(value)));
                // Unlike the other toggles it starts unchecked, whatever the chart shows, and
                // passes the event args on with the new state.
                var showValues = new CheckBox { Content = "Show values", Margin = new Thickness(0, 2, 0, 2) };
                showValues.Checked += (sender, e) => ShowYAxisValueChanged?.Invoke(showValues.IsChecked, e);
                showValues.Unchecked += (sender, e) => ShowYAxisValueChanged?.Invoke(showValues.IsChecked, e);
                panel.Children.Add(showValues);

                var minimum = new TextBox { Text = minValue?.ToString(CultureInfo.CurrentCulture) ?? "", Margin = new Thickness(0, 4, 0, 0) };
                // Empty text clears the minimum (null); text that does not parse in the current
                // culture is left as it is and reports nothing, so the chart keeps its last
                // minimum.
                void ApplyMinimum()
                {
                    string text = minimum.Text.Trim();
                    if (text.Length == 0) YAxisMinValueChanged?.Invoke(null);
                    else if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)) YAxisMinValueChanged?.Invoke(value);
                }
                // Both Return and leaving the box apply the value, so pressing Return and then
                // clicking away reports the same value twice.
                minimum.KeyDown += (sender, e) => { if (e.Key == Key.Return) ApplyMinimum(); };
                minimum.LostFocus += (sender, e) => ApplyMinimum();
                var minimumLabel = new TextBlock { Text = "Min value", Margin = new Thickness(0, 4, 0, 0) };
                panel.Children.Add(minimumLabel);
                panel.Children.Add(minimum);
            }
            Content = panel;
        }

        private void ColumnToggled(object sender, RoutedEventArgs e)
        {
            // Sends the whole selection each time, not the one box that changed; unchecking every
            // box sends an empty list.
            ColumnsPicked?.Invoke(columnBoxes.Where(box => box.IsChecked == true).Select(box => (string)box.Content).ToList());
        }
    }

    /// <summary>
    /// The popup of a result chart's category axis: the column the labels come from, separators,
    /// how many labels are shown (in percent) and their rotation.
    /// </summary>
    public class XAxisColumnPickerWindow : Window
    {
        public event Action<string> ColumnPicked;
        public event Action<bool> XAxisShowSeparatorsToggled;
        public event Action<double> XAxisLabelCountChanged;
        public event Action<double> XAxisLabelRotationChanged;

        public XAxisColumnPickerWindow(List<string> columns, string selected, bool showSeparators, double labelCounter,
            double labelRotate, TPChartStyle style)
        {
            ChartPickerChrome.Apply(this);
            var panel = new StackPanel { Margin = new Thickness(10) };

            var list = new ListBox { MaxHeight = 240, BorderThickness = new Thickness(0) };
            foreach (string column in columns) list.Items.Add(column);
            // A selected name not in the list leaves nothing selected. The selection is set before
            // the handler is attached, so it is not reported.
            list.SelectedItem = columns.Contains(selected) ? selected : null;
            list.SelectionChanged += (sender, e) =>
            {
                // Clearing the selection makes SelectedItem null and reports nothing; only a
                // picked column is reported.
                if (list.SelectedItem is string column) ColumnPicked?.Invoke(column);
            };
            panel.Children.Add(list);

            if (style != TPChartStyle.Pie)
            {
                panel.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6) });
                panel.Children.Add(ChartPickerChrome.Toggle("Show grid lines", showSeparators, value => XAxisShowSeparatorsToggled?.Invoke(value)));
                // The share of labels shown, in percent from 0 to 100.
                panel.Children.Add(ChartPickerChrome.SliderRow("Labels", 0, 100, labelCounter, value => XAxisLabelCountChanged?.Invoke(value)));
                // The label angle in degrees, from -90 to 90.
                panel.Children.Add(ChartPickerChrome.SliderRow("Rotation", -90, 90, labelRotate, value => XAxisLabelRotationChanged?.Invoke(value)));
            }
            Content = panel;
        }
    }

    /// <summary>What the two axis popups share: the borderless look and their rows.</summary>
    internal static class ChartPickerChrome
    {
        public static void Apply(Window window)
        {
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.NoResize;
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.ShowInTaskbar = false;
            window.MinWidth = 200;
            window.SetResourceReference(Window.BackgroundProperty, "WindowBackgroundBrush");
            window.SetResourceReference(Window.ForegroundProperty, "CommonTextBrush");
            // Any loss of activation, such as a click outside, closes the popup; the IsVisible
            // check leaves a window that is not shown alone.
            window.Deactivated += (sender, e) =>
            {
                if (window.IsVisible) window.Close();
            };
            window.KeyDown += (sender, e) =>
            {
                if (e.Key == Key.Escape) window.Close();
            };
        }

        /// <summary>
        /// Builds a checkbox that reports true on check and false on uncheck; the starting value
        /// raises neither.
        /// </summary>
        public static CheckBox Toggle(string text, bool value, Action<bool> changed)
        {
            var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 2, 0, 2) };
            box.Checked += (sender, e) => changed(true);
            box.Unchecked += (sender, e) => changed(false);
            return box;
        }

        public static FrameworkElement SliderRow(string text, double minimum, double maximum, double value, Action<double> changed)
        {
            var label = new TextBlock { Text = text, Margin = new Thickness(0, 4, 0, 0) };
            var slider = new Slider { Minimum = minimum, Maximum = maximum, Value = value, Width = 180 };
            // Raised on each step of a drag, so the owner gets a stream of values rather than one
            // at the end.
            slider.ValueChanged += (sender, e) => changed(e.NewValue);
            var row = new StackPanel();
            row.Children.Add(label);
            row.Children.Add(slider);
            return row;
        }
    }
}
