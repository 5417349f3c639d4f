/*
 * Collects rows and a selection anchor for one load request, shared between threads under a single
 * lock. Rows appended with TryAppendRows build up until TryTakeBufferedRows hands over the whole
 * list and starts a fresh one. After Abandon, the buffers and anchor are dropped, and each later
 * append, take or anchor call fails or has no effect.
 */
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Interfaces;

#nullable enable
namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed class TableDataLoadSession
    {
        private readonly object Sync = new object();
        private List<RowInterface> BufferedRows = new List<RowInterface>();
        private bool IsAbandonedValue;
        /// <summary>
        /// Set by the first capture, even when it passes a null anchor, so that later captures are
        /// ignored.
        /// </summary>
        private bool SelectionAnchorCaptured;
        private TableContentV4SelectionAnchor? SelectionAnchor;
        internal TableDataLoadSession(TableDataLoadRequest request)
        {
            Request = request;
        }

        internal TableDataLoadRequest Request { get; }
        internal bool IsAbandoned { get { lock (Sync) return IsAbandonedValue; } }
        internal int BufferedRowCount { get { lock (Sync) return BufferedRows.Count; } }
        internal bool TryAppendRows(List<RowInterface> rows)
        {
            lock (Sync)
            {
                // Rows offered after abandonment are not kept, and false reports this.
                if (IsAbandonedValue) return false;
                BufferedRows.AddRange(rows);
                return true;
            }
        }

        internal bool TryTakeBufferedRows(out List<RowInterface> rows)
        {
            lock (Sync)
            {
                if (IsAbandonedValue)
                {
                    rows = new List<RowInterface>();
                    return false;
                }
                // The caller receives the existing list itself while the session swaps in a new
                // one, so later appends never touch the returned rows and no copy is made.
                rows = BufferedRows;
                BufferedRows = new List<RowInterface>();
                return true;
            }
        }

        internal void CaptureSelectionAnchor(TableContentV4SelectionAnchor? selectionAnchor)
        {
            lock (Sync)
            {
                // Only the first capture counts; a capture after DiscardSelectionAnchor is still
                // ignored because the flag stays set.
                if (IsAbandonedValue || SelectionAnchorCaptured) return;
                SelectionAnchorCaptured = true;
                SelectionAnchor = selectionAnchor;
            }
        }

        internal bool TryGetSelectionAnchor(out TableContentV4SelectionAnchor selectionAnchor)
        {
            lock (Sync)
            {
                if (IsAbandonedValue || !SelectionAnchor.HasValue)
                {
                    selectionAnchor = default;
                    return false;
                }
                selectionAnchor = SelectionAnchor.Value;
                return true;
            }
        }

        internal void DiscardSelectionAnchor()
        {
            lock (Sync)
            {
                SelectionAnchor = null;
            }
        }

        internal void DiscardBufferedRows()
        {
            lock (Sync)
            {
                BufferedRows.Clear();
                // TrimExcess also releases the list's spare capacity, not just its contents.
                BufferedRows.TrimExcess();
            }
        }

        internal void Abandon()
        {
            lock (Sync)
            {
                IsAbandonedValue = true;
                SelectionAnchor = null;
                BufferedRows.Clear();
                BufferedRows.TrimExcess();
            }
        }
    }

}
