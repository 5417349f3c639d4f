/*
 * Builds a fixed panel at construction: a lock-shaped icon, a localized title and a localized
 * subtitle stacked in the centre. The colours come from resource references rather than fixed
 * brushes, so they follow changes to those resources. A transparent background, unlike a null one,
 * lets the whole grid take mouse hits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace MelsaVel.Source.Windows.Layout {

    /// <summary>
    /// A lock icon, the title and the explanation, centred on a transparent backdrop.
    /// </summary>
    public class LicenseLockedView : Grid {

        /// <summary>
        /// Caps the stack width so the wrapping text breaks into lines no wider than 360.
        /// </summary>
        private const double MaxTextWidth = 360;

        public LicenseLockedView() {
            Background = Brushes.Transparent;
            Focusable = false;

            // Uniform stretch scales the geometry to fit 38 by 38 while keeping its aspect ratio.
            var lockIcon = new Path {
                Data = Geometry.Parse("M12,2 L4,5.5 V11 C4,16 7.4,20.3 12,21.5 C16.6,20.3 20,16 20,11 V5.5 Z M9.5,11.5 H14.5 V15.5 H9.5 Z M10.5,11.5 V10 A1.5,1.5 0 0 1 13.5,10 V11.5"),
                StrokeThickness = 1.4,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 38,
                Height = 38,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
            };
            // A resource reference is looked up dynamically, so the stroke updates when the brush
            // resource changes.
            lockIcon.SetResourceReference(Shape.StrokeProperty, "SecondaryTextBrush");

            // The return value is used as the TextBlock itself, so the setter chain stays on one
            // expression.
            var title = Localizer.SetLocalizedText(new TextBlock {
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            }, "MDM_Locked_title");
            title.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");

            var subtitle = Localizer.SetLocalizedText(new TextBlock {
                Margin = new Thickness(0, 6, 0, 0),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            }, "MDM_Locked_subtitle");
            subtitle.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

            // Centred in the grid, with a margin of 24 keeping the text off the edges.
            var stack = new StackPanel {
                MaxWidth = MaxTextWidth,
                Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Children stack in the order added: icon, title, then subtitle.
            stack.Children.Add(lockIcon);
            stack.Children.Add(title);
            stack.Children.Add(subtitle);
            Children.Add(stack);
        }

    }

}
