/*
 * Refers to one UTF-8 value inside a Utf8ColumnStorage by its offset and forwards every query to
 * that storage with the offset.
 */
namespace MelsaVel.Source.Drivers.SQL.Core
{
  internal readonly struct CompactUtf8Field
  {
    internal CompactUtf8Field(Utf8ColumnStorage storage, int offset, int byteLength)
    {
      Storage = storage;
      Offset = offset;
      ByteLength = byteLength;
    }

    internal Utf8ColumnStorage Storage { get; }
    internal int Offset { get; }
    internal int ByteLength { get; }
    internal bool IsAscii() => Storage.IsAscii(Offset);

    internal string GetSlice(int start, int count) => Storage.DecodeWindow(Offset, start, count);

    internal void CopySlice(int start, char[] destination, int destinationOffset, int count) =>
        Storage.CopyWindow(Offset, start, destination, destinationOffset, count);

    /// <summary>
    /// Returns an empty string when the storage yields null for this offset.
    /// </summary>
    internal string Materialize() => Storage.Get(Offset) ?? string.Empty;

    /// <summary>
    /// Passes both storages and offsets along, so fields held in different storages can be
    /// compared.
    /// </summary>
    internal bool ContentsEqual(CompactUtf8Field other) =>
        Storage.Utf8ContentsEqual(Offset, other.Storage, other.Offset);
  }
}
