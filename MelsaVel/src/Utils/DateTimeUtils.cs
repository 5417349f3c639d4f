using System;

namespace MelsaVel.Source.Utils
{
    /// <summary>
    /// Unix time in seconds (with fractions) to and from DateTime. Local times are converted to
    /// UTC first; times read back are local.
    /// </summary>
    public static class DateTimeUtils
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static double ConvertToUnixTimestamp(DateTime date)
        {
            return (date.ToUniversalTime() - Epoch).TotalSeconds;
        }

        public static DateTime ConvertFromUnixTimestamp(double timestamp)
        {
            return Epoch.AddSeconds(timestamp).ToLocalTime();
        }
    }
}
