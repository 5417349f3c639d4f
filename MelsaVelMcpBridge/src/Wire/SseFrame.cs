/*
 * Holds one Server-Sent Events message as an immutable value: required data plus an optional event
 * name, id and retry value. Equality compares all four fields ordinally, and the hash combines the
 * same fields, so equal frames hash alike.
 */
using System;

namespace MelsaVel.Source.MCP.Wire
{
    public sealed class SseFrame : IEquatable<SseFrame>
    {
        public SseFrame(string data, string? @event = null, string? id = null, long? retry = null)
        {
            // Data may be empty but not null, because the encoder splits it into data lines.
            Data = data ?? throw new ArgumentNullException(nameof(data));
            Event = @event;
            Id = id;
            Retry = retry;
        }

        public string? Event { get; }
        public string? Id { get; }
        public string Data { get; }
        public long? Retry { get; }

        public bool Equals(SseFrame? other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other is null) return false;

            return string.Equals(Event, other.Event, StringComparison.Ordinal)
                && string.Equals(Id, other.Id, StringComparison.Ordinal)
                && string.Equals(Data, other.Data, StringComparison.Ordinal)
                && Retry == other.Retry;
        }

        public override bool Equals(object? obj) => Equals(obj as SseFrame);

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = StringComparer.Ordinal.GetHashCode(Data);
                hash = (hash * 397) ^ (Event is null ? 0 : StringComparer.Ordinal.GetHashCode(Event));
                hash = (hash * 397) ^ (Id is null ? 0 : StringComparer.Ordinal.GetHashCode(Id));
                // A null Retry hashes the same as Retry 0, but Equals still tells the two apart,
                // so only collisions arise, not false equality.
                hash = (hash * 397) ^ Retry.GetValueOrDefault().GetHashCode();
                return hash;
            }
        }
    }
}
