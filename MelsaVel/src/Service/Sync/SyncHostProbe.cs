/*
 * Immutable records describing the host: its temp folder and free space, the tools it found with
 * their role, vendor and version, skipped entries, and the compressors it can use. Compressor
 * selects one compressor from that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaVel.Source.Service.Sync
{
    internal sealed record SyncFileTarget
    {
        public string Name { get; init; } = "";

        public string Folder { get; init; } = "";

        public long FreeBytes { get; init; }

        /// <summary>
        /// A target counts as writable and on the work volume unless it is built with these set to
        /// false.
        /// </summary>
        public bool IsWritable { get; init; } = true;

        public bool OnWorkVolume { get; init; } = true;

        /// <summary>
        /// Path.Combine returns Name alone when Name is a rooted path, so Folder is then ignored.
        /// </summary>
        public string FilePath => Path.Combine(Folder, Name);
    }

    internal sealed record SyncHostTool
    {
        public string Name { get; init; } = "";

        public string Path { get; init; } = "";

        public SyncHostToolRole Role { get; init; }

        public SyncEngine Vendor { get; init; }

        public SyncVersion Version { get; init; }

        public string VersionText { get; init; } = "";

        /// <summary>
        /// An empty VersionText still adds the space, leaving a trailing blank after the name.
        /// </summary>
        public string Label => Name + " " + VersionText;
    }

    internal sealed record SyncHostCompressor
    {
        public string Name { get; init; } = "";

        public string Path { get; init; } = "";

        public bool TakesLevel { get; init; }

        public string Applet { get; init; }
    }

    internal sealed record SyncHostProbe
    {
        public string System { get; init; } = "";

        public string TempFolder { get; init; } = "";

        // Null when that volume could not be measured.
        public long? FreeBytes { get; init; }

        public IReadOnlyList<SyncHostTool> Tools { get; init; } = Array.Empty<SyncHostTool>();

        public IReadOnlyList<string> Skipped { get; init; } = Array.Empty<string>();

        public IReadOnlyList<SyncHostCompressor> Compressors { get; init; } = Array.Empty<SyncHostCompressor>();

        // pigz over everything else when there is a choice.
        public SyncHostCompressor Compressor =>
            Compressors.FirstOrDefault(compressor => compressor.Name == "pigz") ??
            Compressors.FirstOrDefault();
    }
}
