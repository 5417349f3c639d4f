/*
 * Turns a logo path into an image, both for code and for bindings through the shared converter;
 * empty paths or any load failure give null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaVel.Source.Windows.Schedules
{
	internal sealed class BackupLogoConverter : IValueConverter
	{
		public static readonly BackupLogoConverter Shared = new BackupLogoConverter();

		public static ImageSource Logo(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return null;
			}
			try
			{
				return new BitmapImage(new Uri(path.StartsWith("/", StringComparison.Ordinal) ? ("pack://application:,,," + path) : path, UriKind.Absolute));
			}
			catch
			{
				return null;
			}
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Logo(value as string);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
