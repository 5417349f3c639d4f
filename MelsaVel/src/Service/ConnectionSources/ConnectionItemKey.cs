using System;

namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>
    /// A connection or group named by its source and its ID within that source: two sources may
    /// hold items with the same ID, so the ID alone names nothing.
    /// </summary>
    public readonly struct ConnectionItemKey : IEquatable<ConnectionItemKey>
    {
        public ConnectionItemKey(string sourceID, string id)
        {
            // A missing source is the local list, as everywhere else item source IDs are read.
            SourceID = string.IsNullOrEmpty(sourceID) ? "local" : sourceID;
            ID = id ?? "";
        }

        public string SourceID { get; }
        public string ID { get; }

        public bool Equals(ConnectionItemKey other)
            => string.Equals(SourceID, other.SourceID, StringComparison.Ordinal)
               && string.Equals(ID, other.ID, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is ConnectionItemKey other && Equals(other);

        public override int GetHashCode()
            => StringComparer.Ordinal.GetHashCode(SourceID ?? "") * 397 ^ StringComparer.Ordinal.GetHashCode(ID ?? "");

        public static bool operator ==(ConnectionItemKey lhs, ConnectionItemKey rhs) => lhs.Equals(rhs);

        public static bool operator !=(ConnectionItemKey lhs, ConnectionItemKey rhs) => !lhs.Equals(rhs);

        public override string ToString() => SourceID + "/" + ID;
    }
}
