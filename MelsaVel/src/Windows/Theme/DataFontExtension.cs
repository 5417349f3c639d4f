using System;
using System.Windows.Markup;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Theme
{
    /// <summary>
    /// <c>{th:DataFont}</c>: the font family the settings choose for data (grids, values, the quick look editor).
    /// </summary>
    [MarkupExtensionReturnType(typeof(FontFamily))]
    public class DataFontExtension : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new FontFamily(AppDelegate.AppSetting.GetDataFontFamily());
        }
    }
}
