using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// Opens a SQL file for import, plain or gzip-compressed (told by the gzip magic bytes, not
    /// the extension), as one text reader in the chosen encoding. BytesRead counts the bytes
    /// taken from the file so far and Length is the file's size, so both measure progress on the
    /// same scale, compressed or not. Every read checks the cancellation token.
    /// </summary>
    public sealed class SqlImportReader : IDisposable
    {
        private readonly FileStream File;
        private readonly CountingStream Counter;

        public StreamReader Reader { get; }
        public bool IsGzip { get; }
        public long Length { get; }
        public long BytesRead => Counter.BytesRead;

        public SqlImportReader(string path, Encoding encoding, CancellationToken cancellation)
        {
            File = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            try
            {
                Length = File.Length;
                var magic = new byte[2];
                int read = File.Read(magic, 0, 2);
                IsGzip = read == 2 && magic[0] == 0x1f && magic[1] == 0x8b;
                File.Position = 0;
                Counter = new CountingStream(File, cancellation);
                Stream input = IsGzip ? new GZipStream(Counter, CompressionMode.Decompress) : Counter;
                Reader = new StreamReader(input, encoding, !IsGzip, 65536);
            }
            catch
            {
                File.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            Reader?.Dispose();
            File.Dispose();
        }

        /// A read-only pass-through stream that counts the bytes read and stops on cancellation.
        private sealed class CountingStream : Stream
        {
            private readonly Stream Inner;
            private readonly CancellationToken Cancellation;
            private long Count;

            public long BytesRead => Interlocked.Read(ref Count);

            public CountingStream(Stream inner, CancellationToken cancellation)
            {
                Inner = inner;
                Cancellation = cancellation;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                Cancellation.ThrowIfCancellationRequested();
                int read = Inner.Read(buffer, offset, count);
                Interlocked.Add(ref Count, read);
                return read;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => Inner.Length;
            public override long Position { get => BytesRead; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing) Inner.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
