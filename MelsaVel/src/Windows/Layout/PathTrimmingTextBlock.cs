/*
 * Shows its Path with the middle replaced by "..." so that it fits the width of its parent
 * element. On Loaded it captures the parent, subscribes to the parent's SizeChanged and sets Text.
 * Text is recomputed on each resize. GetTrimmedPath measures candidate strings with the control's
 * own font settings and DPI, cutting more characters from the middle until one fits.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Layout
{
    public class PathTrimmingTextBlock : TextBlock, INotifyPropertyChanged
    {
        public static readonly DependencyProperty PathProperty = DependencyProperty.Register
            (
                "Path",
                typeof(String),
                typeof(PathTrimmingTextBlock),
                new UIPropertyMetadata("")
             );

        /// <summary>
        /// Set only in the Loaded handler; its ActualWidth is the width that trimming must fit.
        /// </summary>
        private FrameworkElement _container;

        public PathTrimmingTextBlock()
        {
            this.Loaded += PathTrimmingTextBlockLoaded;
        }

        private void PathTrimmingTextBlockLoaded(object sender, RoutedEventArgs e)
        {
            // The parent's width drives trimming, so a control without a parent throws.
            if (this.Parent == null)
                throw new InvalidOperationException("PathTrimmingTextBlock must have a container such as a Grid.");

            _container = (FrameworkElement)Parent;
            _container.SizeChanged += ContainerSizeChanged;

            Text = GetTrimmedPath(_container.ActualWidth);
        }

        private void ContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_container != null)
                Text = GetTrimmedPath(_container.ActualWidth);
        }

        public string Path
        {
            get { return (String)GetValue(PathProperty); }
            set { SetValue(PathProperty, value); }
        }

        private string GetTrimmedPath(double width)
        {
            // Null, empty or whitespace paths are returned unchanged without measuring.
            if (string.IsNullOrWhiteSpace(Path)) return Path;

            var tf = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

            // Each step removes i characters on either side of the middle. For "abcdefgh" (length
            // 8, half 4): i=0 gives "abcd...efgh", i=1 "abc...fgh", i=2 "ab...gh", i=3 "a...h".
            for (int i = 0; i < Path.Length / 2; i++)
            {
                var text = String.Format("{0}...{1}",
                                         Path.Substring(0, (Path.Length / 2) - i),
                                         Path.Substring((Path.Length / 2) + i));

               
                var ft = new FormattedText(
                                             text,
                                             CultureInfo.CurrentCulture,
                                             FlowDirection.LeftToRight,
                                             tf,
                                             FontSize,
                                             Foreground,
                                             VisualTreeHelper.GetDpi(this).PixelsPerDip);

                // A 12-unit margin is kept clear; if the first candidate (nothing removed) already
                // fits, the plain Path is shown without an ellipsis.
                if (ft.Width < width - 12)
                {
                    if (i == 0)
                        return Path;
                    else
                        return text;
                }
            }
            // If even the shortest candidate is too wide, the full untrimmed Path is returned.
            return Path;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
