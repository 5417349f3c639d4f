// Stands in for AvalonEdit's FileReader (with the modified copy's cancellable OpenFile): opens text files,
// detecting the encoding from a byte order mark and otherwise taking the given default.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace ICSharpCode.AvalonEdit.Utils
{
    public static class FileReader
    {
        /// <summary>A reader over <paramref name="stream"/>: a BOM picks the encoding, else <paramref name="defaultEncoding"/>.</summary>
        public static StreamReader OpenStream(Stream stream, Encoding defaultEncoding)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (defaultEncoding == null) throw new ArgumentNullException("defaultEncoding");
            return new StreamReader(stream, defaultEncoding, detectEncodingFromByteOrderMarks: true);
        }

        public static StreamReader OpenFile(string fileName, Encoding defaultEncoding, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            try {
                return OpenStream(stream, defaultEncoding);
            } catch {
                stream.Dispose();
                throw;
            }
        }

        public static string ReadFileContent(string fileName, Encoding defaultEncoding)
        {
            using (StreamReader reader = OpenFile(fileName, defaultEncoding, CancellationToken.None))
                return reader.ReadToEnd();
        }
    }
}
