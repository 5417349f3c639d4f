/*
 * Describes how one compact result column is typed and how its stored values become text. A plan
 * can only be built through one of the For* factories, each of which fixes Kind and at most one
 * optional formatter. The Format overload that matches Kind tries that formatter first and
 * otherwise falls back to the value's own ToString. CompactTypedColumnStorage reads Kind to decide
 * which array to allocate. It calls back into Format the first time a cell is read as a string.
 */
using System;

namespace MelsaVel.Source.Drivers.SQL.Core {
    /// <summary>
    /// The constructor is private and every factory fills only its own formatter, so each instance
    /// has one Kind and at most one non-null formatter field; the other nine always stay null.
    /// </summary>
    internal sealed class CompactResultColumnPlan {
        private readonly Func<long, string> Int64Formatter;
        private readonly Func<ulong, string> UInt64Formatter;
        private readonly Func<decimal, string> DecimalFormatter;
        private readonly Func<double, string> DoubleFormatter;
        private readonly Func<float, string> SingleFormatter;
        private readonly Func<bool, string> BooleanFormatter;
        private readonly Func<DateTime, string> DateTimeFormatter;
        private readonly Func<DateTimeOffset, string> DateTimeOffsetFormatter;
        private readonly Func<TimeSpan, string> TimeSpanFormatter;
        private readonly Func<Guid, string> GuidFormatter;

        /// <summary>
        /// Every formatter parameter defaults to null so each factory can name only its own
        /// argument; a null formatter makes the matching Format overload use ToString.
        /// </summary>
        private CompactResultColumnPlan(CompactResultValueKind kind,
                                        Func<long, string> int64Formatter = null,
                                        Func<ulong, string> uint64Formatter = null,
                                        Func<decimal, string> decimalFormatter = null,
                                        Func<double, string> doubleFormatter = null,
                                        Func<float, string> singleFormatter = null,
                                        Func<bool, string> booleanFormatter = null,
                                        Func<DateTime, string> dateTimeFormatter = null,
                                        Func<DateTimeOffset, string> dateTimeOffsetFormatter = null,
                                        Func<TimeSpan, string> timeSpanFormatter = null,
                                        Func<Guid, string> guidFormatter = null) {
            Kind = kind;
            Int64Formatter = int64Formatter;
            UInt64Formatter = uint64Formatter;
            DecimalFormatter = decimalFormatter;
            DoubleFormatter = doubleFormatter;
            SingleFormatter = singleFormatter;
            BooleanFormatter = booleanFormatter;
            DateTimeFormatter = dateTimeFormatter;
            DateTimeOffsetFormatter = dateTimeOffsetFormatter;
            TimeSpanFormatter = timeSpanFormatter;
            GuidFormatter = guidFormatter;
        }

        /// <summary>
        /// Fixed at construction; the storage class switches on it both to allocate its single
        /// value array and to pick the Format overload when reading.
        /// </summary>
        internal CompactResultValueKind Kind { get; }

        /// <summary>
        /// String columns get no formatter because their values are stored as text already and
        /// never pass through Format.
        /// </summary>
        internal static CompactResultColumnPlan ForString() {
            return new CompactResultColumnPlan(CompactResultValueKind.String);
        }

        /// <summary>
        /// With no formatter, output is plain ToString, so 1234 becomes "1234"; a supplied
        /// formatter replaces that for every cell of the column.
        /// </summary>
        internal static CompactResultColumnPlan ForInt64(Func<long, string> formatter = null) {
            return new CompactResultColumnPlan(CompactResultValueKind.Int64, int64Formatter: formatter);
        }

        internal static CompactResultColumnPlan ForUInt64(Func<ulong, string> formatter = null) {
            return new CompactResultColumnPlan(CompactResultValueKind.UInt64, uint64Formatter: formatter);
        }

        internal static CompactResultColumnPlan ForDecimal(Func<decimal, string> formatter = null) {
            return new CompactResultColumnPlan(CompactResultValueKind.Decimal, decimalFormatter: formatter);
        }

        internal static CompactResultColumnPlan ForDouble(Func<double, string> formatter = null) {
            return new CompactResultColumnPlan(CompactResultValueKind.Double, doubleFormatter: formatter);
        }

        internal static CompactResultColumnPlan ForSingle(Func<float, string> formatter = null) {
            return new CompactResultColumnPlan(CompactResultValueKind.Single, singleFormatter: formatter);
        }

        internal static CompactResultColumnPlan ForBoolean(Func<bool, string> formatter = null) {
            return new CompactResultColumnPlan(CompactResultValueKind.Boolean, booleanFormatter: formatter);
        }

        internal static CompactResultColumnPlan ForDateTime(Func<DateTime, string> formatter = null) {
            return new CompactResultColumnPlan(CompactResultValueKind.DateTime, dateTimeFormatter: formatter);
        }

        internal static CompactResultColumnPlan ForDateTimeOffset(Func<DateTimeOffset, string> formatter = null) {
            return new CompactResultColumnPlan(CompactResultValueKind.DateTimeOffset, dateTimeOffsetFormatter: formatter);
        }

        internal static CompactResultColumnPlan ForTimeSpan(Func<TimeSpan, string> formatter = null) {
            return new CompactResultColumnPlan(CompactResultValueKind.TimeSpan, timeSpanFormatter: formatter);
        }

        internal static CompactResultColumnPlan ForGuid(Func<Guid, string> formatter = null) {
            return new CompactResultColumnPlan(CompactResultValueKind.Guid, guidFormatter: formatter);
        }

        /// <summary>
        /// The formatter runs first, and if it is absent or returns null, ?? falls back to
        /// ToString, so the result is never null. Calling an overload whose formatter belongs to
        /// another Kind just uses ToString.
        /// </summary>
        internal string Format(long value) {
            return Int64Formatter?.Invoke(value) ?? value.ToString();
        }

        internal string Format(ulong value) {
            return UInt64Formatter?.Invoke(value) ?? value.ToString();
        }

        internal string Format(decimal value) {
            return DecimalFormatter?.Invoke(value) ?? value.ToString();
        }

        /// <summary>
        /// The ToString fallback for double follows the current culture, so 1.5 can come out as
        /// "1,5" where the decimal separator is a comma; pass a formatter when fixed output is
        /// needed.
        /// </summary>
        internal string Format(double value) {
            return DoubleFormatter?.Invoke(value) ?? value.ToString();
        }

        internal string Format(float value) {
            return SingleFormatter?.Invoke(value) ?? value.ToString();
        }

        internal string Format(bool value) {
            return BooleanFormatter?.Invoke(value) ?? value.ToString();
        }

        /// <summary>
        /// The DateTime fallback likewise uses the current culture's date and time patterns, so the
        /// same value can print differently on different machines.
        /// </summary>
        internal string Format(DateTime value) {
            return DateTimeFormatter?.Invoke(value) ?? value.ToString();
        }

        internal string Format(DateTimeOffset value) {
            return DateTimeOffsetFormatter?.Invoke(value) ?? value.ToString();
        }

        internal string Format(TimeSpan value) {
            return TimeSpanFormatter?.Invoke(value) ?? value.ToString();
        }

        internal string Format(Guid value) {
            return GuidFormatter?.Invoke(value) ?? value.ToString();
        }
    }
}
