/*
 * An init-only record describing one dump-tool run: the tool, engine, database, objects, switches,
 * host, dump options and encoding data. Its string and collection properties default to non-null
 * empty values.
 */
namespace MelsaVel.Source.Service.Sync
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Serialization;

    internal sealed record SyncToolSpec()
    {
        public string Tool { get; init; } = "";

        public SyncEngine Engine { get; init; }

        public string Database { get; init; } = "";

        /// <summary>
        /// Record equality compares Objects and NameCodes by reference, while Options compares by
        /// value through SyncDumpOptions.Equals.
        /// </summary>
        public IReadOnlyList<SyncToolObject> Objects { get; init; } = Array.Empty<SyncToolObject>();

        public bool IncludeRoutines { get; init; }

        public bool SetGTIDPurgedOff { get; init; }

        public bool ColumnStatisticsOff { get; init; }

        public bool SetNamesOnConnect { get; init; }

        public SyncHostTool Host { get; init; }

        public SyncDumpOptions Options { get; init; } = new();

        public string DatabaseEncoding { get; init; } = "";

        public IReadOnlyDictionary<string, string> NameCodes { get; init; } = new Dictionary<string, string>();

        public string DatabaseBytes { get; init; } = "";
    }
}
