/*
 * Shows a message body only when the role is "user"; other roles, or any other number of bound
 * values, give empty text.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MelsaVel.Source.Windows.Workspace.Control;

public sealed class UserMessageTextConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length == 2
            && values[0] is string role
            && role == "user"
            && values[1] is string body)
        {
            return body;
        }

        return "";
    }

    /// <summary>
    /// Leaves the role binding untouched and sends the edited text back to the body binding.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        new object[] { Binding.DoNothing, value };
}
