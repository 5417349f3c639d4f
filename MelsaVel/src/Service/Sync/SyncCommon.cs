/*
 * Shared pieces for sync code: a result that carries either a value or an error, an error whose
 * text is only its message, host details, and display formatting for byte counts and file names. A
 * result counts as a success exactly when its error is null, so a failed result holds only a
 * default value.
 */
using System;
using System.Globalization;
using System.IO;

namespace MelsaVel.Source.Service.Sync
{
    internal readonly struct SyncResult<T>
    {
        public T Value { get; }
        public SyncError? Error { get; }

        public bool IsSuccess => Error == null;

        private SyncResult(T value, SyncError? error)
        {
            Value = value;
            Error = error;
        }

        public static SyncResult<T> Success(T value) => new SyncResult<T>(value, null);
        /// <summary>
        /// Failures store the type's default as the value, so callers must check IsSuccess before
        /// reading Value.
        /// </summary>
        public static SyncResult<T> Failure(SyncError error) => new SyncResult<T>(default!, error);
    }

    internal sealed class SyncError : Exception
    {
        public SyncError(string message) : base(message)
        {
        }

        /// <summary>
        /// Returns only the message, without the type name or stack trace.
        /// </summary>
        public override string ToString() => Message;
    }

    internal sealed record SyncHostInfo()
    {
        public string Host { get; init; } = "";
        public SyncHostProbe? Probe { get; init; }
        public string? Unavailable { get; init; }
    }

    internal static class SyncFormat
    {
        public static string Bytes(long count)
        {
            if (count == 0) return Localizer.Localized("Sync_zero_KB");

            bool negative = count < 0;
            double value = Math.Abs((double)count);

            string text;
            if (value < 1000)
            {
                text = value == 1
                    ? Localizer.Localized("Sync_one_byte")
                    : string.Format(Localizer.Localized("Sync_n_bytes"), (long)value);
            }
            else
            {
                string[] suffixes = { "KB", "MB", "GB", "TB", "PB", "EB" };
                int index = -1;
                // Uses decimal units (1000, not 1024) and stops at EB; for example, 1,500,000
                // bytes becomes 1.5 with index 1, shown as MB.
                while (value >= 1000 && index < suffixes.Length - 1)
                {
                    value /= 1000;
                    index++;
                }

                // KB values are shown whole, MB values with one decimal, and larger units with
                // two.
                int decimals = index switch
                {
                    0 => 0,
                    1 => 1,
                    _ => 2
                };
                double rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
                // Rounding can reach 1000: for example, 999,500 bytes gives 999.5 KB, which rounds
                // to 1000, so the value moves up to 1 MB.
                if (rounded >= 1000 && index < suffixes.Length - 1)
                {
                    rounded /= 1000;
                    index++;
                    decimals = index == 1 ? 1 : 2;
                    rounded = Math.Round(rounded, decimals, MidpointRounding.AwayFromZero);
                }

                text = rounded.ToString("0." + new string('#', Math.Max(decimals, 1)),
                    CultureInfo.CurrentCulture);
                if (decimals == 0)
                {
                    text = rounded.ToString("0", CultureInfo.CurrentCulture);
                }

                text = text + " " + suffixes[index];
            }

            // The magnitude is formatted first, and the sign is added afterwards.
            return negative ? "-" + text : text;
        }

        public static bool IsValidFileName(string name) =>
            !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
}
