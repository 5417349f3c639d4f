using System;
using System.IO;

namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>
    /// What a file looked like when it was last read (whether it exists, its length and its write
    /// time), so a later look can tell whether it changed. Shared by the connection sources and
    /// the MCP token store.
    /// </summary>
    internal readonly struct FileStamp : IEquatable<FileStamp>
    {
        private FileStamp(bool exists, long length, DateTime lastWriteTimeUtc)
        {
            Exists = exists;
            Length = length;
            LastWriteTimeUtc = lastWriteTimeUtc;
        }

        public bool Exists { get; }
        public long Length { get; }
        public DateTime LastWriteTimeUtc { get; }

        public static FileStamp? Read(string path)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists
                    ? new FileStamp(true, info.Length, info.LastWriteTimeUtc)
                    : new FileStamp(false, 0, DateTime.MinValue);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Two stamps are equal when existence, length and write time all match; a same-size
        /// rewrite within the timestamp resolution is not detected.
        /// </summary>
        public bool Equals(FileStamp other) =>
            Exists == other.Exists &&
            Length == other.Length &&
            LastWriteTimeUtc == other.LastWriteTimeUtc;

        public override bool Equals(object? obj) => obj is FileStamp other && Equals(other);

        /// <summary>
        /// Hash consistency only matters for Equals; the value is not used to index anything here.
        /// </summary>
        public override int GetHashCode()
            => (Exists ? 1 : 0) ^ Length.GetHashCode() * 397 ^ LastWriteTimeUtc.GetHashCode();
    }
}
