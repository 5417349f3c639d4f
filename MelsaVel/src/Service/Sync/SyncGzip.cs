using System;
using System.IO;
using System.IO.Compression;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Inflates a gzip stream that arrives in pieces: each piece is taken as it comes and what can
/// be inflated from it is written out at once.
/// </summary>
internal sealed class SyncGzipInflater : IDisposable
{
    private readonly Arrivals arrivals = new Arrivals();
    private readonly GZipStream gzip;
    private readonly byte[] buffer = new byte[256 * 1024];

    public SyncGzipInflater()
    {
        gzip = new GZipStream(arrivals, CompressionMode.Decompress, leaveOpen: true);
    }

    /// <summary>Why inflating failed; null while it works.</summary>
    public string Failure { get; private set; }

    /// <summary>Takes the next piece and writes what it inflates to; false when the data is bad or writing failed.</summary>
    public bool Take(byte[] data, Func<byte[], int, bool> write)
    {
        if (Failure != null) return false;
        arrivals.Append(data);
        try
        {
            while (true)
            {
                var read = gzip.Read(buffer, 0, buffer.Length);
                if (read <= 0) return true;
                if (!write(buffer, read)) return false;
            }
        }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            Failure = error.Message;
            return false;
        }
    }

    /// <summary>Whether everything taken was inflated without a fault.</summary>
    public bool Finish() => Failure == null && arrivals.Remaining == 0;

    public void Dispose() => gzip.Dispose();

    /// <summary>The compressed bytes received and not yet read; reading past them gives nothing until more arrive.</summary>
    private sealed class Arrivals : Stream
    {
        private byte[] data = Array.Empty<byte>();
        private int position;

        public int Remaining => data.Length - position;

        public void Append(byte[] more)
        {
            var joined = new byte[Remaining + more.Length];
            Buffer.BlockCopy(data, position, joined, 0, Remaining);
            Buffer.BlockCopy(more, 0, joined, Remaining, more.Length);
            data = joined;
            position = 0;
        }

        public override int Read(byte[] target, int offset, int count)
        {
            var taken = Math.Min(count, Remaining);
            Buffer.BlockCopy(data, position, target, offset, taken);
            position += taken;
            return taken;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] source, int offset, int count) => throw new NotSupportedException();
    }
}

/// <summary>Compresses a file into gzip block by block, for sending while it is read.</summary>
internal sealed class SyncGzipDeflater
{
    private readonly MemoryStream output = new MemoryStream();
    private readonly GZipStream gzip;
    private bool ended;

    public SyncGzipDeflater()
    {
        gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true);
    }

    /// <summary>Why compressing failed; null while it works.</summary>
    public string Failure { get; private set; }

    /// <summary>
    /// Compresses the block and gives the compressed bytes ready so far (possibly none); the last
    /// block ends the gzip stream. Null when compressing failed.
    /// </summary>
    public byte[] Take(byte[] block, int count, bool isLast)
    {
        if (Failure != null || ended) return Failure != null ? null : Array.Empty<byte>();
        try
        {
            if (count > 0) gzip.Write(block, 0, count);
            if (isLast)
            {
                ended = true;
                gzip.Dispose();
            }
            var ready = output.ToArray();
            output.SetLength(0);
            return ready;
        }
        catch (Exception error)
        {
            Failure = error.Message;
            return null;
        }
    }
}
