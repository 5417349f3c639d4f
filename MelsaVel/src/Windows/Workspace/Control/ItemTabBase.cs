using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SkiaSharp;
using MelsaVel;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control {
    public class ItemTabBase : TabItem {

        private ItemStatisticCacheState ItemStatisticState;
        private ItemStatisticSnapshot ItemStatistic;
        private string ItemStatisticIdentity;
        private int ItemStatisticGeneration;
        private int RemovalCleanupState;

#region Properties
        /* ========== Control ==========   */

        public SQLItem Item { get; set; }
        public DatabaseService DatabaseSv { get; set; }

#endregion

        public ItemTabBase(SQLItem item, DatabaseService databaseSv) {
            Item = item;
            DatabaseSv = databaseSv;
        }

        public virtual void RowDidChange() {}

        /// <summary>
        /// Reload data in current Tab
        /// </summary>
        public virtual void ReloadTabData() {}

        /// <summary>
        /// Tells derived-class to note that item is being removed or replaced by the current Tab,
        /// so any in-flight long-running work in that class can SafelyCancel — set a “tab is dead”
        /// flag, unsubscribe event handlers / timers, or unwire UI bindings so the OS doesn’t
        /// freeze the window while a background operation tries to update a control that no
        /// longer exists.
        /// </summary>
        internal virtual void ForceSupersedeActiveLoad() {}

        /// <summary>
        /// Performs workspace-close cleanup exactly once before calling derived cleanup.
        /// </summary>
        internal void CleanUpForRemoval() {
            // Exchange sets the flag and returns the old value in one atomic step, so only the
            // first caller sees 0. Later or concurrent calls return here, and derived cleanup runs
            // at most once.
            if (System.Threading.Interlocked.Exchange(ref RemovalCleanupState, 1) != 0) {
                return;
            }

            // Disposing first bumps the generation, so any load still in flight when
            // OnCleanUpForRemoval runs gets rejected when it completes.
            DisposeItemStatisticCache();
            OnCleanUpForRemoval();
        }

        /// <summary>
        /// Allows derived tab types to cancel active operations and release tab-owned resources.
        /// </summary>
        protected virtual void OnCleanUpForRemoval() {}

        /// <summary>
        /// Reports whether this tab currently has a real result-grid row selection.
        /// </summary>
        internal virtual bool HasActiveRowSelection() => false;

        internal bool TryGetItemStatistic(out ItemStatisticSnapshot statistic) {
            statistic = null;
            if (ItemStatisticState != ItemStatisticCacheState.Loaded
                || ItemStatisticIdentity != BuildItemStatisticIdentity(Item)) return false;
            statistic = ItemStatistic;
            return true;
        }

        internal bool TryBeginItemStatisticLoad(out int generation, out SQLItem item) {
            generation = 0;
            // item is set even when this returns false.
            item = Item;
            // Disposed is terminal. Nothing here moves the state out of it, so no load can start
            // afterwards.
            if (ItemStatisticState == ItemStatisticCacheState.Disposed) return false;

            var identity = BuildItemStatisticIdentity(Item);
            // Skip a duplicate request for the same identity. A Failed state falls through, so a
            // failed load can be retried.
            if ((ItemStatisticState == ItemStatisticCacheState.Loading
                 || ItemStatisticState == ItemStatisticCacheState.Loaded)
                && ItemStatisticIdentity == identity) return false;

            ItemStatisticGeneration++;
            generation = ItemStatisticGeneration;
            ItemStatisticIdentity = identity;
            ItemStatistic = null;
            ItemStatisticState = ItemStatisticCacheState.Loading;
            return true;
        }

        internal bool CompleteItemStatisticLoad(int generation, SQLItem item,
                                                ItemStatisticSnapshot statistic) {
            var identity = BuildItemStatisticIdentity(item);
            // A stale result is dropped if a newer load started, if the cache was disposed, or if
            // Item or the loaded item now yields a different identity. For example, a load started
            // at generation 3 is discarded once another begins at 4.
            if (ItemStatisticState == ItemStatisticCacheState.Disposed
                || ItemStatisticState != ItemStatisticCacheState.Loading
                || ItemStatisticGeneration != generation
                || ItemStatisticIdentity != identity
                || BuildItemStatisticIdentity(Item) != identity) return false;
            ItemStatistic = statistic;
            ItemStatisticState = ItemStatisticCacheState.Loaded;
            return true;
        }

        internal void FailItemStatisticLoad(int generation) {
            // Only the current generation can mark failure. An older load's failure leaves a newer
            // state alone.
            if (ItemStatisticState == ItemStatisticCacheState.Disposed
                || ItemStatisticGeneration != generation) return;
            ItemStatistic = null;
            ItemStatisticState = ItemStatisticCacheState.Failed;
        }

        internal void DisposeItemStatisticCache() {
            ItemStatisticGeneration++;
            ItemStatistic = null;
            ItemStatisticIdentity = null;
            ItemStatisticState = ItemStatisticCacheState.Disposed;
        }

        /// <summary>
        /// Throws if item is null.
        /// </summary>
        private static string BuildItemStatisticIdentity(SQLItem item) =>
            // NUL cannot appear in identifiers, so this avoids delimiter ambiguity.
            string.Join("\0", item.Type, item.Oid, item.Schema, item.Name);

        public delegate void ClosedEventHandler(object sender);
    }
}
