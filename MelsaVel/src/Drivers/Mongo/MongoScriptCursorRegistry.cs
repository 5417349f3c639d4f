/*
 * Holds query cursors for a script session. Each MongoScriptCursor stores its filter or pipeline
 * and its options, loads all results once through a caller-supplied loader on first read, then
 * hands them out from a position, either everything left or one page at a time.
 * MongoScriptCursorRegistry assigns increasing integer handles, looks cursors up, closes them and
 * prunes the oldest ones. Configure must run before the first read, and after that it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Drivers.Mongo
{
    internal sealed class MongoScriptCursor
    {
        internal enum CursorKind
        {
            Find,
            Aggregate
        }

        private MongoScriptCursorOptions options;
        /// <summary>
        /// Stays null until the first read and is cleared again by Close.
        /// </summary>
        private MongoScriptDocumentBatch? materialised;
        /// <summary>
        /// Index of the next document to hand out from the materialised list.
        /// </summary>
        private int position;

        internal MongoScriptCursor(int handle, CursorKind kind, string sourceJson, string database, string collection, MongoScriptCursorOptions? options = null)
        {
            Handle = handle;
            Kind = kind;
            SourceJson = sourceJson;
            Database = database;
            Collection = collection;
            this.options = options ?? MongoScriptCursorOptions.None;
        }

        internal int Handle { get; }

        internal CursorKind Kind { get; }

        internal string SourceJson { get; }

        internal string Database { get; }

        internal string Collection { get; }

        internal MongoScriptCursorOptions Options => options;

        internal bool IsStarted { get; private set; }

        internal bool IsClosed { get; private set; }

        internal bool IsFind => Kind == CursorKind.Find;

        /// <summary>
        /// Find cursors have no pipeline and aggregate cursors have no filter, so each property
        /// supplies an empty JSON value for the other kind.
        /// </summary>
        internal string FilterJson => IsFind ? SourceJson : "{}";

        internal string PipelineJson => IsFind ? "[]" : SourceJson;

        internal void Configure(string key, string value)
        {
            if (IsStarted)
            {
                throw new MongoScriptException(MongoScriptText.CursorAlreadyStarted(key));
            }

            options.Apply(key, value);
        }

        /// <summary>
        /// Returns every document after position and moves position to the end. Once exhausted, it
        /// returns a batch with a null list that still carries the truncation flag.
        /// </summary>
        internal MongoScriptDocumentBatch Remaining(Func<MongoScriptCursor, MongoScriptDocumentBatch> loader)
        {
            MongoScriptDocumentBatch loaded = Materialise(loader);

            if (position >= loaded.Json.Count)
            {
                return new MongoScriptDocumentBatch(null, loaded.IsTruncated);
            }

            List<string> remaining = loaded.Json.Skip(position).ToList();
            position = loaded.Json.Count;
            return new MongoScriptDocumentBatch(remaining, loaded.IsTruncated);
        }

        /// <summary>
        /// A size below 1 is treated as 1. Example: with 5 documents, position 3 and size 10, end
        /// is min(13, 5) = 5, two documents are returned and Done is true. Done is also true when a
        /// page ends exactly on the last document.
        /// </summary>
        internal MongoScriptCursorPage Page(int size, Func<MongoScriptCursor, MongoScriptDocumentBatch> loader)
        {
            MongoScriptDocumentBatch loaded = Materialise(loader);

            if (position >= loaded.Json.Count)
            {
                return new MongoScriptCursorPage(new MongoScriptDocumentBatch(null, loaded.IsTruncated), true);
            }

            int end = Math.Min(position + Math.Max(size, 1), loaded.Json.Count);
            List<string> page = loaded.Json.GetRange(position, end - position);
            position = end;
            return new MongoScriptCursorPage(new MongoScriptDocumentBatch(page, loaded.IsTruncated), position >= loaded.Json.Count);
        }

        /// <summary>
        /// IsStarted stays true and position is not reset. The registry's Get rejects the cursor
        /// from then on.
        /// </summary>
        internal void Close()
        {
            IsClosed = true;
            materialised = null;
        }

        /// <summary>
        /// IsStarted is set before the loader runs. If the loader throws, Configure is already
        /// blocked while materialised stays null, so the next read calls the loader again.
        /// </summary>
        private MongoScriptDocumentBatch Materialise(Func<MongoScriptCursor, MongoScriptDocumentBatch> loader)
        {
            if (materialised != null)
            {
                return materialised;
            }

            IsStarted = true;
            materialised = loader(this);
            return materialised;
        }
    }

    internal sealed class MongoScriptCursorPage
    {
        internal MongoScriptCursorPage(MongoScriptDocumentBatch batch, bool done)
        {
            Batch = batch;
            Done = done;
        }

        internal MongoScriptDocumentBatch Batch { get; }

        internal bool Done { get; }
    }

    internal sealed class MongoScriptCursorRegistry
    {
        private readonly Dictionary<int, MongoScriptCursor> cursors = new();
        /// <summary>
        /// Handles start at 1 and only increase. RemoveAll does not reset the counter, so a handle
        /// is never handed out twice by one registry.
        /// </summary>
        private int nextHandle = 1;

        internal MongoScriptCursor Open(MongoScriptCursor.CursorKind kind, string sourceJson, string database, string collection, MongoScriptCursorOptions? options = null)
        {
            MongoScriptCursor cursor = new(nextHandle, kind, sourceJson, database, collection, options);
            cursors[nextHandle] = cursor;
            nextHandle++;
            return cursor;
        }

        internal MongoScriptCursor Get(int handle)
        {
            // An unknown handle and a closed cursor produce the same error.
            if (!cursors.TryGetValue(handle, out MongoScriptCursor cursor) || cursor.IsClosed)
            {
                throw new MongoScriptException("This cursor has already been closed.");
            }

            return cursor;
        }

        /// <summary>
        /// An unknown handle is ignored, so closing twice does no harm.
        /// </summary>
        internal void Close(int handle)
        {
            if (cursors.TryGetValue(handle, out MongoScriptCursor cursor))
            {
                cursor.Close();
            }

            cursors.Remove(handle);
        }

        /// <summary>
        /// Handles increase with each Open, so ordering them closes the oldest cursors first.
        /// Example: with handles 1 to 5 and keeping 3, handles 1 and 2 are closed. ToList copies
        /// the keys because Close removes entries during the loop.
        /// </summary>
        internal void Prune(int keeping)
        {
            if (cursors.Count <= keeping)
            {
                return;
            }

            foreach (int handle in cursors.Keys.OrderBy(value => value).Take(cursors.Count - keeping).ToList())
            {
                Close(handle);
            }
        }

        internal void RemoveAll()
        {
            foreach (MongoScriptCursor cursor in cursors.Values)
            {
                cursor.Close();
            }

            cursors.Clear();
        }
    }
}
