using System;
using System.Windows.Markup;

namespace MelsaVel.Source.Windows.Theme
{
    /// <summary>
    /// <c>{th:DataFontSize}</c>: the font size the settings choose for data, as the double a FontSize takes.
    /// </summary>
    [MarkupExtensionReturnType(typeof(double))]
    public class DataFontSizeExtension : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return (double)AppDelegate.AppSetting.GetDataFontSize();
        }
    }
}
