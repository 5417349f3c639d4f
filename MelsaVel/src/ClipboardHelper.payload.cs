/*
 * Snapshots content as format/value pairs, captured on the caller's thread. The worker thread
 * later rebuilds the pairs into a fresh WPF DataObject.
 */
using System.Collections.Generic;
using System.Windows;

public static partial class ClipboardHelper
{
    private sealed class ClipboardPayload
    {
        private readonly KeyValuePair<string, object>[] _entries;

        private ClipboardPayload(KeyValuePair<string, object>[] entries)
        {
            _entries = entries;
        }

        internal static readonly ClipboardPayload Empty =
            new ClipboardPayload(new KeyValuePair<string, object>[0]);

        internal static ClipboardPayload FromText(string text)
        {
            return new ClipboardPayload(new[]
            {
                new KeyValuePair<string, object>(
                    DataFormats.UnicodeText,
                    text)
            });
        }

        internal static ClipboardPayload From(IDataObject dataObject)
        {
            // GetFormats(false) lists only native formats. Each value is read now, rather than
            // when the worker writes.
            string[] formats = dataObject.GetFormats(false);
            var entries = new KeyValuePair<string, object>[formats.Length];
            for (int i = 0; i < formats.Length; i++)
            {
                string format = formats[i];
                entries[i] = new KeyValuePair<string, object>(
                    format,
                    dataObject.GetData(format, false));
            }

            return new ClipboardPayload(entries);
        }

        internal DataObject CreateDataObject()
        {
            var dataObject = new DataObject();
            // Entries are set in captured order, and an empty payload yields an empty DataObject.
            foreach (var entry in _entries)
            {
                dataObject.SetData(entry.Key, entry.Value);
            }
            return dataObject;
        }
    }
}
