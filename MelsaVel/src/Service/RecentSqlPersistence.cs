using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.AvalonEdit.Document;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Keeps the text of a query editor that is bound to no file in its recent-SQL file, so the
    /// editor gets it back when the workspace opens again. Texts that open as large documents are
    /// not kept.
    /// </summary>
    public static class RecentSqlPersistence
    {
        /// <summary>The editor's large-document size: larger texts are not kept.</summary>
        private const int MaxCharacters = 4 * 1024 * 1024;

        /// <summary>Texts of more lines are not kept either.</summary>
        private const int MaxLines = 200_000;

        private const int WriteChunk = 65536;

        public static bool CanPersist(int textLength, int lineCount)
        {
            return textLength <= MaxCharacters && lineCount <= MaxLines;
        }

        /// <summary>Writes the text in the background; a cancelled save leaves the old file.</summary>
        public static Task SaveAsync(string path, ITextSource snapshot, CancellationToken cancellationToken)
        {
            return Task.Run(() => EditorTextFileWriter.WriteAtomic(path, writer =>
            {
                for (int offset = 0; offset < snapshot.TextLength; offset += WriteChunk)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    snapshot.WriteTextTo(writer, offset, Math.Min(WriteChunk, snapshot.TextLength - offset));
                }
            }, new UTF8Encoding(false), () => !cancellationToken.IsCancellationRequested, cancellationToken), cancellationToken);
        }

        /// <summary>Reads the kept text into a new document, or null when none is kept (or it is too large).</summary>
        public static Task<TextDocument> LoadAsync(string path, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                if (new FileInfo(path).Length > (long)MaxCharacters * 4) return null;
                string text = File.ReadAllText(path, Encoding.UTF8);
                cancellationToken.ThrowIfCancellationRequested();
                var document = new TextDocument(text);
                return CanPersist(document.TextLength, document.LineCount) ? document : null;
            }, cancellationToken);
        }
    }
}
