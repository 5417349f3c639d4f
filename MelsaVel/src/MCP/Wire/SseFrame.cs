/*
 * Holds one server-sent event as an immutable value with required Data and optional Event, Id and
 * Retry, compared ordinally on all four fields.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>Immutable Server-Sent Event value.</summary>
    public sealed class SseFrame : IEquatable<SseFrame>
    {
        public SseFrame(string data, string @event = null, string id = null, long? retry = null)
        {
            // Data may be empty but never null, which lets GetHashCode hash it without a null
            // check.
            Data = data ?? throw new ArgumentNullException("data");
            Event = @event;
            Id = id;
            Retry = retry;
        }

        public string Event { get; }
        public string Id { get; }
        public string Data { get; }
        public long? Retry { get; }

        public bool Equals(SseFrame other)
        {
            if (ReferenceEquals(this, other)) return true;
            return other != null &&
                string.Equals(Event, other.Event, StringComparison.Ordinal) &&
                string.Equals(Id, other.Id, StringComparison.Ordinal) &&
                string.Equals(Data, other.Data, StringComparison.Ordinal) &&
                Retry == other.Retry;
        }

        public override bool Equals(object obj) => Equals(obj as SseFrame);

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = StringComparer.Ordinal.GetHashCode(Data);
                // Multiplying by 397 and then XORing mixes each field in turn; a null string
                // contributes 0.
                hash = hash * 397 ^ (Event == null ? 0 : StringComparer.Ordinal.GetHashCode(Event));
                hash = hash * 397 ^ (Id == null ? 0 : StringComparer.Ordinal.GetHashCode(Id));
                // A null Retry hashes the same as 0, while Equals still tells them apart.
                return hash * 397 ^ Retry.GetValueOrDefault().GetHashCode();
            }
        }
    }
}
