using System;
using System.Collections.Generic;
using System.Runtime;
using System.Threading.Tasks;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Keeps account of the large documents the editors hold (each owner registers its document
    /// while it is memory-intensive) and gives the memory of a released large document back: once
    /// the released document is no longer reachable, a full collection runs, compacting the large
    /// object heap unless a live large document asked not to have its memory decommitted.
    /// </summary>
    internal static class LargeDocumentMemoryReclaimer
    {
        /// <summary>A document whose text and lines take this much is memory-intensive.</summary>
        private const long MemoryIntensiveDocumentBytes = 8L * 1024 * 1024;

        /// <summary>What a document line costs besides its characters (line tree node and segment).</summary>
        private const long BytesPerLine = 72;

        private static readonly object Gate = new object();
        private static readonly Dictionary<object, Registration> Active = new Dictionary<object, Registration>(ReferenceEqualityComparer.Instance);
        private static bool ReclaimScheduled;

        private readonly struct Registration
        {
            public Registration(bool allowsLowMemoryDecommit, long estimatedBytes)
            {
                AllowsLowMemoryDecommit = allowsLowMemoryDecommit;
                EstimatedBytes = estimatedBytes;
            }

            public bool AllowsLowMemoryDecommit { get; }
            public long EstimatedBytes { get; }
        }

        /// <summary>The bytes a document of that many characters and lines takes in the editor.</summary>
        public static long EstimateDocumentBytes(long characters, long lines)
        {
            return Math.Max(0, characters) * sizeof(char) + Math.Max(1, lines) * BytesPerLine;
        }

        public static bool IsMemoryIntensiveDocument(long characters, long lines)
        {
            return EstimateDocumentBytes(characters, lines) >= MemoryIntensiveDocumentBytes;
        }

        /// <summary>The bytes an active document of that size is accounted with.</summary>
        public static long GetActiveDocumentAccountingBytes(long characters, long lines)
        {
            return EstimateDocumentBytes(characters, lines);
        }

        /// <summary>Registers (or, with isActive false, drops) the large document of an owner.</summary>
        public static void SetLargeDocumentActive(object owner, bool isActive, bool allowsLowMemoryDecommit = false, long estimatedBytes = 0)
        {
            if (owner == null) return;
            lock (Gate)
            {
                if (isActive)
                    Active[owner] = new Registration(allowsLowMemoryDecommit, estimatedBytes);
                else
                    Active.Remove(owner);
            }
        }

        /// <summary>
        /// Sets the owner's registration and, when the document it let go of (its size and its
        /// lifetime sentinel) is memory-intensive, reclaims that memory once the document is gone.
        /// </summary>
        public static void TransitionLargeDocument(object owner, bool isActive, long releasedCharacters, long releasedLines = 1,
            object releasedDocument = null, bool allowsLowMemoryDecommit = false, long estimatedBytes = 0)
        {
            SetLargeDocumentActive(owner, isActive, allowsLowMemoryDecommit, estimatedBytes);
            if (IsMemoryIntensiveDocument(releasedCharacters, releasedLines))
                ScheduleReclaim(releasedDocument == null ? null : new WeakReference(releasedDocument));
        }

        private static void ScheduleReclaim(WeakReference released)
        {
            lock (Gate)
            {
                if (ReclaimScheduled) return;
                ReclaimScheduled = true;
            }
            Task.Run(async () =>
            {
                // The releasing code still holds the document for a moment; wait (a few tries)
                // until it is unreachable.
                for (int attempt = 0; attempt < 10 && released != null && released.IsAlive; attempt++)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                    GC.Collect(0);
                }
                bool compact;
                lock (Gate)
                {
                    ReclaimScheduled = false;
                    compact = true;
                    foreach (Registration registration in Active.Values)
                    {
                        if (!registration.AllowsLowMemoryDecommit) compact = false;
                    }
                }
                if (compact)
                    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: compact);
            });
        }
    }
}
