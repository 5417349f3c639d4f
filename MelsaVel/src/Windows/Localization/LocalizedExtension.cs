using System;
using System.Windows;
using System.Windows.Markup;

namespace MelsaVel.Source.Windows.Localization
{
    /// <summary>
    /// <c>{l:Localized Key}</c>: the string of the current language for the key. Like Localizer's
    /// SetLocalizedText it is a resource reference, so the text follows later language switches.
    /// </summary>
    [MarkupExtensionReturnType(typeof(object))]
    public class LocalizedExtension : MarkupExtension
    {
        public LocalizedExtension() { }

        public LocalizedExtension(string key) { Key = key; }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new DynamicResourceExtension(Key).ProvideValue(serviceProvider);
        }
    }
}
