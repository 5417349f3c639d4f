using System;
using System.IO;
using System.Text;
using System.Threading;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Writes an editor's text to a file atomically: into a temporary file beside it, which then
    /// replaces the file, so a failed or abandoned write leaves the old file whole.
    /// </summary>
    public static class EditorTextFileWriter
    {
        /// <summary>
        /// Writes the text and puts it in place unless <paramref name="shouldCommit"/> says no at
        /// the end (the write was superseded). True when the file was replaced.
        /// </summary>
        public static bool WriteAtomic(string path, Action<TextWriter> write, Encoding encoding,
            Func<bool> shouldCommit = null, CancellationToken cancellationToken = default)
        {
            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath) ?? ".";
            Directory.CreateDirectory(directory);
            string temporary = Path.Combine(directory, "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, encoding))
                {
                    write(writer);
                    writer.Flush();
                    stream.Flush(true);
                }
                cancellationToken.ThrowIfCancellationRequested();
                if (shouldCommit != null && !shouldCommit())
                {
                    return false;
                }
                File.Move(temporary, fullPath, true);
                return true;
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}
