/*
 * Holds editable text as a piece table: the content is the concatenation of Pieces, each a window
 * (Offset, Length) into either a RowDetailV3TextOrigin or a string. Replace splits the pieces at
 * both edit boundaries, drops those in between, inserts the new text as one string piece, bumps
 * Version and joins neighbours that are contiguous windows of the same backing object. Snapshots
 * capture the piece list as an array together with length and version, and Restore or the snapshot
 * constructor rebuild a list from it. Reads validate the range and then copy across however many
 * pieces it spans.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Owns draft replacements while sharing immutable source regions.
    /// </summary>
    internal sealed class RowDetailV3LargeTextBuffer
    {
        /// <summary>
        /// Replace and the constructors keep TextLength equal to the sum of the piece lengths, and
        /// they add a piece only when its length is positive.
        /// </summary>
        private List<Piece> Pieces;
        private int TextLength;
        /// <summary>
        /// VersionValue rises by one on each Replace that changes something and is reset to the
        /// snapshot's version by Restore.
        /// </summary>
        private int VersionValue;

        internal RowDetailV3LargeTextBuffer(string original)
            : this(RowDetailV3TextOrigin.FromString(original))
        {
        }

        internal RowDetailV3LargeTextBuffer(RowDetailV3TextOrigin origin)
        {
            // A null origin yields an empty buffer with no pieces.
            origin = origin ?? RowDetailV3TextOrigin.FromString(string.Empty);
            TextLength = origin.Length;
            Pieces = TextLength == 0
                ? new List<Piece>()
                : new List<Piece> { new Piece(origin, 0, origin.Length) };
        }

        /// <summary>
        /// Each non-empty chunk becomes its own string piece; null chunks count as empty, a null
        /// list gives an empty buffer, and chunks are not merged because they are distinct strings.
        /// </summary>
        internal RowDetailV3LargeTextBuffer(IReadOnlyList<string> chunks)
        {
            Pieces = new List<Piece>(chunks == null ? 0 : chunks.Count);
            if (chunks == null)
            {
                return;
            }
            for (int index = 0; index < chunks.Count; index++)
            {
                string chunk = chunks[index] ?? string.Empty;
                if (chunk.Length == 0)
                {
                    continue;
                }
                Pieces.Add(new Piece(chunk, 0, chunk.Length));
                TextLength = checked(TextLength + chunk.Length);
            }
        }

        internal RowDetailV3LargeTextBuffer(Snapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            // Copying into a new list keeps later edits from writing into the snapshot's array.
            Pieces = new List<Piece>(snapshot.Pieces);
            TextLength = snapshot.Length;
            VersionValue = snapshot.Version;
        }

        internal int Length
        {
            get { return TextLength; }
        }

        internal int Version
        {
            get { return VersionValue; }
        }

        internal int PieceCount
        {
            get { return Pieces.Count; }
        }

        internal Snapshot CreateSnapshot()
        {
            // ToArray freezes the current piece order, so later Replace calls, which only change
            // the list, leave the snapshot intact.
            return new Snapshot(Pieces.ToArray(), TextLength, VersionValue);
        }

        internal void Restore(Snapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            Pieces = new List<Piece>(snapshot.Pieces);
            TextLength = snapshot.Length;
            VersionValue = snapshot.Version;
        }

        internal string GetText(int offset, int length)
        {
            ValidateRange(offset, length);
            if (length == 0)
            {
                return string.Empty;
            }
            // With one piece the text comes straight from its backing string or origin without an
            // intermediate char array.
            if (Pieces.Count == 1)
            {
                return Pieces[0].GetText(offset, length);
            }

            char[] destination = new char[length];
            CopyTo(offset, destination, 0, length);
            return new string(destination);
        }

        internal void Replace(int offset, int removeLength, string insertedText)
        {
            ValidateRange(offset, removeLength);
            insertedText = insertedText ?? string.Empty;
            // A call that removes and inserts nothing returns before Version changes.
            if (removeLength == 0 && insertedText.Length == 0)
            {
                return;
            }

            // Splitting at the start first is safe because the end split happens at the same or a
            // later index, leaving start valid. Example: one origin piece of 11 chars, Replace(6,
            // 5, "there"): SplitAt(6) yields (0,6),(6,5) and returns 1, SplitAt(11) returns 2,
            // piece 1 is removed, "there" goes in at 1, and Length stays 11.
            int start = SplitAt(offset);
            int end = SplitAt(offset + removeLength);
            int removeCount = Math.Max(0, end - start);
            if (removeCount > 0)
            {
                Pieces.RemoveRange(start, removeCount);
            }
            if (insertedText.Length > 0)
            {
                Pieces.Insert(start, new Piece(insertedText, 0, insertedText.Length));
            }

            TextLength = checked(TextLength - removeLength + insertedText.Length);
            VersionValue++;
            MergeAdjacentPieces();
        }

        /// <summary>
        /// Returns the index of the piece that begins at logicalOffset, splitting the piece that
        /// straddles it; offsets at or beyond the ends map to 0 or Pieces.Count. Example: with
        /// pieces of lengths 5 and 4, offset 7 splits the second into windows of 2 and 2 and
        /// returns 2, while offset 5 returns 1 unchanged.
        /// </summary>
        private int SplitAt(int logicalOffset)
        {
            if (logicalOffset <= 0)
            {
                return 0;
            }
            if (logicalOffset >= TextLength)
            {
                return Pieces.Count;
            }

            int position = 0;
            for (int index = 0; index < Pieces.Count; index++)
            {
                Piece piece = Pieces[index];
                int nextPosition = position + piece.Length;
                if (logicalOffset == position)
                {
                    return index;
                }
                if (logicalOffset < nextPosition)
                {
                    int left = logicalOffset - position;
                    int right = piece.Length - left;
                    Pieces[index] = ClonePiece(piece, piece.Offset, left);
                    Pieces.Insert(index + 1, ClonePiece(piece, piece.Offset + left, right));
                    return index + 1;
                }
                position = nextPosition;
            }
            return Pieces.Count;
        }

        /// <summary>
        /// Keeps the piece's backing kind, origin or string, and only changes the window.
        /// </summary>
        private static Piece ClonePiece(Piece piece, int offset, int length)
        {
            if (piece.Origin != null)
            {
                return new Piece(piece.Origin, offset, length);
            }

            return new Piece(piece.Text ?? string.Empty, offset, length);
        }

        private void MergeAdjacentPieces()
        {
            // Walking from the end lets RemoveAt(index + 1) shrink the list without shifting
            // pieces still to be checked.
            for (int index = Pieces.Count - 2; index >= 0; index--)
            {
                Piece left = Pieces[index];
                Piece right = Pieces[index + 1];
                bool sameText = left.Text != null && object.ReferenceEquals(left.Text, right.Text);
                bool sameOrigin = left.Origin != null && object.ReferenceEquals(left.Origin, right.Origin);
                // Pieces join only when they share the same string or origin object by reference
                // and the left window ends where the right begins. So (origin,0,6) and
                // (origin,6,5) become (origin,0,11), while two equal but separate inserted strings
                // stay apart.
                if ((sameText || sameOrigin) && left.Offset + left.Length == right.Offset)
                {
                    Pieces[index] = ClonePiece(left, left.Offset, left.Length + right.Length);
                    Pieces.RemoveAt(index + 1);
                }
            }
        }

        private void CopyTo(int sourceOffset, char[] destination, int destinationOffset, int count)
        {
            CopyPieces(Pieces, sourceOffset, destination, destinationOffset, count);
        }

        private static void CopyPieces(IReadOnlyList<Piece> pieces, int sourceOffset, char[] destination,
            int destinationOffset, int count)
        {
            int position = 0;
            int remaining = count;
            for (int index = 0; index < pieces.Count && remaining > 0; index++)
            {
                Piece piece = pieces[index];
                int nextPosition = position + piece.Length;
                if (sourceOffset >= nextPosition)
                {
                    position = nextPosition;
                    continue;
                }

                // Only the first overlapping piece has a nonzero start, since sourceOffset then
                // advances to the next piece's boundary. Example: with lengths 5 and 4,
                // sourceOffset 3 and count 4 copy 2 chars from the first piece at 3 and 2 from the
                // second at 0.
                int within = Math.Max(0, sourceOffset - position);
                int toCopy = Math.Min(piece.Length - within, remaining);
                piece.CopyTo(within, destination, destinationOffset, toCopy);
                destinationOffset += toCopy;
                remaining -= toCopy;
                sourceOffset += toCopy;
                position = nextPosition;
            }
        }

        private void ValidateRange(int offset, int length)
        {
            // The check uses TextLength - length instead of offset + length so it cannot overflow.
            // With TextLength 10, offset 8 and length 3 fail because 8 > 7.
            if (offset < 0 || length < 0 || offset > TextLength - length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset),
                    "The requested range is outside the large-text buffer.");
            }
        }

        /// <summary>
        /// A window into either a string (Text set, Origin null) or an origin (Text null); CopyTo
        /// and GetText read Text when it is set and the origin otherwise, adding Offset to the
        /// caller's position.
        /// </summary>
        internal readonly struct Piece
        {
            internal Piece(string text, int offset, int length)
            {
                Text = text ?? string.Empty;
                Origin = null;
                Offset = offset;
                Length = length;
            }

            internal Piece(RowDetailV3TextOrigin origin, int offset, int length)
            {
                Text = null;
                Origin = origin;
                Offset = offset;
                Length = length;
            }

            internal string Text { get; }
            internal RowDetailV3TextOrigin Origin { get; }
            internal int Offset { get; }
            internal int Length { get; }

            internal void CopyTo(int within, char[] destination, int destinationOffset, int count)
            {
                if (count <= 0)
                {
                    return;
                }
                if (Text != null)
                {
                    Text.CopyTo(Offset + within, destination, destinationOffset, count);
                    return;
                }
                Origin.CopyTo(Offset + within, destination, destinationOffset, count);
            }

            internal string GetText(int within, int count)
            {
                if (count <= 0)
                {
                    return string.Empty;
                }
                if (Text != null)
                {
                    return Text.Substring(Offset + within, count);
                }
                return Origin.GetText(Offset + within, count);
            }
        }

        internal sealed class Snapshot
        {
            /// <summary>
            /// The array passed to the constructor is stored as is, not copied.
            /// </summary>
            internal readonly Piece[] Pieces;

            internal Snapshot(Piece[] pieces, int length, int version)
            {
                Pieces = pieces;
                Length = length;
                Version = version;
            }

            internal int Length { get; }
            internal int Version { get; }
            internal int PieceCount { get { return Pieces.Length; } }

            internal string GetText(int offset, int length)
            {
                if (offset < 0 || length < 0 || offset > Length - length)
                {
                    throw new ArgumentOutOfRangeException(nameof(offset),
                        "The requested range is outside the large-text snapshot.");
                }
                if (length == 0)
                {
                    return string.Empty;
                }
                if (Pieces.Length == 1)
                {
                    return Pieces[0].GetText(offset, length);
                }

                char[] destination = new char[length];
                CopyPieces(Pieces, offset, destination, 0, length);
                return new string(destination);
            }

            internal unsafe string Materialize()
            {
                if (Length == 0)
                {
                    return string.Empty;
                }
                if (Pieces.Length == 1)
                {
                    Piece single = Pieces[0];
                    // A single piece covering its whole backing object returns the origin's
                    // Materialize result or the very same string instance.
                    if (single.Origin != null && single.Offset == 0 && single.Length == single.Origin.Length)
                    {
                        return single.Origin.Materialize();
                    }
                    if (single.Text != null && single.Offset == 0 && single.Length == single.Text.Length)
                    {
                        return single.Text;
                    }
                    return single.GetText(0, single.Length);
                }

                // For several pieces the result string is allocated once and filled in place
                // through a fixed pointer, staging each piece through a chunk of at most 65,536
                // chars. Example: pieces of 70,000 and 30,000 chars copy 65,536, then 4,464, then
                // 30,000.
                string result = new string('\0', Length);
                int destinationOffset = 0;
                char[] chunk = new char[Math.Min(Length, 64 * 1024)];
                fixed (char* destinationPointer = result)
                {
                    for (int pieceIndex = 0; pieceIndex < Pieces.Length; pieceIndex++)
                    {
                        Piece piece = Pieces[pieceIndex];
                        int remaining = piece.Length;
                        int within = 0;
                        while (remaining > 0)
                        {
                            int count = Math.Min(remaining, chunk.Length);
                            piece.CopyTo(within, chunk, 0, count);
                            fixed (char* chunkPointer = chunk)
                            {
                                // The destination size passed is the bytes still free in result,
                                // so Buffer.MemoryCopy throws instead of writing past its end.
                                Buffer.MemoryCopy(chunkPointer, destinationPointer + destinationOffset,
                                    (Length - destinationOffset) * sizeof(char), count * sizeof(char));
                            }
                            destinationOffset += count;
                            within += count;
                            remaining -= count;
                        }
                    }
                }
                return result;
            }
        }
    }
}
