/*
 * Stores one column of result values in a single typed array chosen by the plan's Kind, and turns
 * them into strings only when they are read. Non-string cells carry a presence bit, so an unset
 * cell reads as null rather than as a default such as 0. Formatted text is cached in 64-entry
 * blocks that are created lazily. Strings written to a non-string column go into an override map
 * that wins over the typed value. Values are written through the typed Set methods or SetString
 * and read back only as text through Get, which formats them via CompactResultColumnPlan.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MelsaVel.Source.Drivers.SQL.Core {
    internal sealed class CompactTypedColumnStorage {
        /// <summary>
        /// Offsets map to cache blocks by shift and mask: offset 200 lands in block 200 &gt;&gt; 6
        /// = 3, at slot 200 &amp; 63 = 8.
        /// </summary>
        private const int FormattedBlockShift = 6;
        private const int FormattedBlockSize = 1 << FormattedBlockShift;
        private const int FormattedBlockMask = FormattedBlockSize - 1;

        private readonly CompactResultColumnPlan Plan;
        /// <summary>
        /// Holds one bit per offset, 32 per int, so offset 37 is bit 5 of word 1. String columns
        /// leave this null because a null string already means absent.
        /// </summary>
        private readonly int[] PresentWords;
        private readonly string[] StringValues;
        private readonly long[] Int64Values;
        private readonly ulong[] UInt64Values;
        private readonly decimal[] DecimalValues;
        private readonly double[] DoubleValues;
        private readonly float[] SingleValues;
        private readonly bool[] BooleanValues;
        private readonly DateTime[] DateTimeValues;
        private readonly DateTimeOffset[] DateTimeOffsetValues;
        private readonly TimeSpan[] TimeSpanValues;
        private readonly Guid[] GuidValues;

        /// <summary>
        /// Created on the first formatted read, both the outer array and each block, so a column
        /// that is never read as text allocates no cache.
        /// </summary>
        private string[][] FormattedBlocks;
        /// <summary>
        /// Only non-string columns use this, and it stays null until the first SetString on such a
        /// column.
        /// </summary>
        private Dictionary<int, string> StringOverrides;

        /// <summary>
        /// capacity fixes every array length, and later offsets must stay below it. For example,
        /// capacity 40 gives (40 + 31) &gt;&gt; 5 = 2 presence words covering 64 offsets. An
        /// unknown Kind throws, so every constructed storage has exactly one value array.
        /// </summary>
        internal CompactTypedColumnStorage(CompactResultColumnPlan plan, int capacity) {
            Plan = plan ?? throw new ArgumentNullException(nameof(plan));
            if (plan.Kind != CompactResultValueKind.String) {
                PresentWords = new int[((capacity + 31) >> 5)];
            }

            switch (plan.Kind) {
                case CompactResultValueKind.String:
                    StringValues = new string[capacity];
                    break;
                case CompactResultValueKind.Int64:
                    Int64Values = new long[capacity];
                    break;
                case CompactResultValueKind.UInt64:
                    UInt64Values = new ulong[capacity];
                    break;
                case CompactResultValueKind.Decimal:
                    DecimalValues = new decimal[capacity];
                    break;
                case CompactResultValueKind.Double:
                    DoubleValues = new double[capacity];
                    break;
                case CompactResultValueKind.Single:
                    SingleValues = new float[capacity];
                    break;
                case CompactResultValueKind.Boolean:
                    BooleanValues = new bool[capacity];
                    break;
                case CompactResultValueKind.DateTime:
                    DateTimeValues = new DateTime[capacity];
                    break;
                case CompactResultValueKind.DateTimeOffset:
                    DateTimeOffsetValues = new DateTimeOffset[capacity];
                    break;
                case CompactResultValueKind.TimeSpan:
                    TimeSpanValues = new TimeSpan[capacity];
                    break;
                case CompactResultValueKind.Guid:
                    GuidValues = new Guid[capacity];
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(plan));
            }
        }

        internal CompactResultValueKind Kind {
            get { return Plan.Kind; }
        }

        /// <summary>
        /// For non-string columns the lookup order is: override map, then presence bit, then cached
        /// text, then fresh formatting. An override entry holding null still returns null even when
        /// a typed value was set.
        /// </summary>
        internal string Get(int offset) {
            if (Plan.Kind == CompactResultValueKind.String) {
                return Volatile.Read(ref StringValues[offset]);
            }

            Dictionary<int, string> overrides = StringOverrides;
            string overrideValue;
            if (overrides != null && overrides.TryGetValue(offset, out overrideValue)) {
                return overrideValue;
            }
            if (!IsPresent(offset)) {
                return null;
            }

            string[] block = EnsureFormattedBlock(offset);
            int blockOffset = offset & FormattedBlockMask;
            string cached = Volatile.Read(ref block[blockOffset]);
            if (cached != null) {
                return cached;
            }

            string formatted = Format(offset);
            if (formatted == null) {
                return null;
            }
            // Two readers can format the same cell at once; CompareExchange keeps the first
            // published string, and both callers return that same instance.
            string existing = Interlocked.CompareExchange(ref block[blockOffset], formatted, null);
            return existing ?? formatted;
        }

        /// <summary>
        /// Writing a string to a typed column leaves the typed array and presence bit untouched;
        /// the override only shadows them inside Get.
        /// </summary>
        internal void SetString(int offset, string value) {
            if (Plan.Kind == CompactResultValueKind.String) {
                Volatile.Write(ref StringValues[offset], value);
                return;
            }
            if (StringOverrides == null) {
                StringOverrides = new Dictionary<int, string>();
            }
            StringOverrides[offset] = value;
        }

        /// <summary>
        /// Each typed setter assumes Kind matches, because the arrays of other kinds are null. The
        /// value is stored before its presence bit is set.
        /// </summary>
        internal void SetInt64(int offset, long value) { Int64Values[offset] = value; MarkPresent(offset); }
        internal void SetUInt64(int offset, ulong value) { UInt64Values[offset] = value; MarkPresent(offset); }
        internal void SetDecimal(int offset, decimal value) { DecimalValues[offset] = value; MarkPresent(offset); }
        internal void SetDouble(int offset, double value) { DoubleValues[offset] = value; MarkPresent(offset); }
        internal void SetSingle(int offset, float value) { SingleValues[offset] = value; MarkPresent(offset); }
        internal void SetBoolean(int offset, bool value) { BooleanValues[offset] = value; MarkPresent(offset); }
        internal void SetDateTime(int offset, DateTime value) { DateTimeValues[offset] = value; MarkPresent(offset); }
        internal void SetDateTimeOffset(int offset, DateTimeOffset value) { DateTimeOffsetValues[offset] = value; MarkPresent(offset); }
        internal void SetTimeSpan(int offset, TimeSpan value) { TimeSpanValues[offset] = value; MarkPresent(offset); }
        internal void SetGuid(int offset, Guid value) { GuidValues[offset] = value; MarkPresent(offset); }

        private bool IsPresent(int offset) {
            // offset >> 5 picks the word and offset & 31 the bit inside it, so offset 70 checks
            // bit 6 of word 2.
            int bit = 1 << (offset & 31);
            return (Volatile.Read(ref PresentWords[offset >> 5]) & bit) != 0;
        }

        private void MarkPresent(int offset) {
            int wordIndex = offset >> 5;
            int bit = 1 << (offset & 31);
            int current = Volatile.Read(ref PresentWords[wordIndex]);
            Volatile.Write(ref PresentWords[wordIndex], current | bit);
        }

        private string[] EnsureFormattedBlock(int offset) {
            string[][] blocks = Volatile.Read(ref FormattedBlocks);
            if (blocks == null) {
                // The block count covers every offset the presence words can address, rounded up
                // to whole blocks: capacity 100 gives 4 words and 128 bits, so (128 + 63) >> 6 = 2
                // blocks.
                int count = ((PresentWords.Length * 32) + FormattedBlockMask) >> FormattedBlockShift;
                string[][] created = new string[count][];
                // If another thread installed the outer array first, CompareExchange returns that
                // one and the local array is dropped; otherwise created becomes the shared array.
                blocks = Interlocked.CompareExchange(ref FormattedBlocks, created, null) ?? created;
            }

            int blockIndex = offset >> FormattedBlockShift;
            string[] block = Volatile.Read(ref blocks[blockIndex]);
            if (block != null) {
                return block;
            }
            // The same publish-once pattern is applied per block, so all readers of a block share
            // one array.
            string[] fresh = new string[FormattedBlockSize];
            string[] existingBlock = Interlocked.CompareExchange(ref blocks[blockIndex], fresh, null);
            return existingBlock ?? fresh;
        }

        /// <summary>
        /// Dispatches on Kind to the matching array and Plan.Format overload. String columns never
        /// reach here because Get returns their values directly, which is why the default case
        /// yields null.
        /// </summary>
        private string Format(int offset) {
            switch (Plan.Kind) {
                case CompactResultValueKind.Int64: return Plan.Format(Int64Values[offset]);
                case CompactResultValueKind.UInt64: return Plan.Format(UInt64Values[offset]);
                case CompactResultValueKind.Decimal: return Plan.Format(DecimalValues[offset]);
                case CompactResultValueKind.Double: return Plan.Format(DoubleValues[offset]);
                case CompactResultValueKind.Single: return Plan.Format(SingleValues[offset]);
                case CompactResultValueKind.Boolean: return Plan.Format(BooleanValues[offset]);
                case CompactResultValueKind.DateTime: return Plan.Format(DateTimeValues[offset]);
                case CompactResultValueKind.DateTimeOffset: return Plan.Format(DateTimeOffsetValues[offset]);
                case CompactResultValueKind.TimeSpan: return Plan.Format(TimeSpanValues[offset]);
                case CompactResultValueKind.Guid: return Plan.Format(GuidValues[offset]);
                default: return null;
            }
        }
    }
}
