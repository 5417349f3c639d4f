/*
 * Maps metrics event types and submit types to and from their string, integer and display forms,
 * so that stored settings, combo box tags and UI labels share one encoding. Every converter
 * returns a fixed default instead of throwing when it gets a value it does not know.
 */
using System;
using System.Collections.Generic;
using MelsaVel.Source.Windows.Metrics.Models;

namespace MelsaVel.Source.Windows.Metrics.Extension
{
    public static class MeticsEventTypeExtension
    {

        /// <summary>
        /// Matching is exact and case-sensitive, so "Event" or null falls through to Tick.
        /// </summary>
        public static MetricsEventType ToMetricsEventType(this string value)
        {
            switch (value)
            {
                case "tick":
                    return MetricsEventType.Tick;
                case "event":
                    return MetricsEventType.Event;
                case "none":
                    return MetricsEventType.None;
            }
            return MetricsEventType.Tick;
        }

        /// <summary>
        /// A non-blank string takes priority; only a null or whitespace string falls back to the
        /// refresh rate, so ("", -1) gives Event while ("EVENT", -1) gives Tick.
        /// </summary>
        public static MetricsEventType ToMetricsEventType(this string value, int refreshRate)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.ToMetricsEventType();
            }

            return refreshRate.ToMetricsEventType();

        }

        /// <summary>
        /// Only the sentinels -1 and -2 are special; zero, positive or other negative rates all
        /// mean Tick.
        /// </summary>
        public static MetricsEventType ToMetricsEventType(this int refreshRate)
        {
            switch (refreshRate)
            {
                case -1:
                    return MetricsEventType.Event;
                case -2:
                    return MetricsEventType.None;
            }
            return MetricsEventType.Tick;
        }

        /// <summary>
        /// The inverse of the string overload, so each enum value round-trips through its string.
        /// </summary>
        public static string ToMetricsEventString(this MetricsEventType type)
        {
            switch (type)
            {
                case MetricsEventType.Tick:
                    return "tick";
                case MetricsEventType.Event:
                    return "event";
                case MetricsEventType.None:
                    return "none";
            }
            return "tick";
        }

        /// <summary>
        /// Turns a count of seconds into text; because there are only two units, it divides by 60
        /// at most once and truncates, so 59 gives "59 seconds", 90 gives "1 minute", and 7200
        /// gives "120 minutes".
        /// </summary>
        public static string ToMetricsRefreshRateString(this int value)
        {
            List<string> units = new List<string> { "seconds", "minutes" };
            int v = value;
            int index = 0;
            while (v >= 60 && index < units.Count - 1)
            {
                v /= 60;
                index += 1;
            }

            if (v == 1)
            {
                // TrimEnd drops the plural "s" when the value is exactly 1.
                return $"{v} {units[index].TrimEnd('s')}";
            }

            return $"{v} {units[index]}";
        }

        /// <summary>
        /// The codes are 0 Enter, 1 EndEditing and 2 Event; any other value gives Enter. The int
        /// overload below uses the same table.
        /// </summary>
        public static MetricsSubmitType ToMetricsSubmitType(this long value)
        {
            if (value == 0)
            {
                return MetricsSubmitType.Enter;
            }
            else if (value == 1)
            {
                return MetricsSubmitType.EndEditing;
            }
            else if (value == 2)
            {
                return MetricsSubmitType.Event;
            }

            return MetricsSubmitType.Enter;
        }

        public static MetricsSubmitType ToMetricsSubmitType(this int value)
        {
            if (value == 0)
            {
                return MetricsSubmitType.Enter;
            }
            else if (value == 1)
            {
                return MetricsSubmitType.EndEditing;
            }
            else if (value == 2)
            {
                return MetricsSubmitType.Event;
            }

            return MetricsSubmitType.Enter;
        }

        /// <summary>
        /// The inverse of ToMetricsSubmitType, so the code written out reads back as the same type.
        /// </summary>
        public static int ToInt(this MetricsSubmitType value)
        {
            if (value == MetricsSubmitType.Enter)
            {
                return 0;
            }
            else if (value == MetricsSubmitType.EndEditing)
            {
                return 1;
            }
            else if (value == MetricsSubmitType.Event)
            {
                return 2;
            }

            return 0;

        }

        /// <summary>
        /// An unknown value gets the End Editing label.
        /// </summary>
        public static string GetName(this MetricsSubmitType value)
        {
            if (value == MetricsSubmitType.Enter)
            {
                return "Submit on Enter";
            }
            else if (value == MetricsSubmitType.EndEditing)
            {
                return "Submit on End Editing";
            }
            else if (value == MetricsSubmitType.Event)
            {
                return "Submit on Event";
            }

            return "Submit on End Editing";

        }
    }
}
