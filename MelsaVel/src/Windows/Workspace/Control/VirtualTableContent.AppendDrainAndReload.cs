/*
 * Feeds queued rows into the grid a slice at a time on the UI dispatcher, and finishes loading
 * once the queue is empty. Each pass is capped by a time budget and by row and cell limits, and
 * those caps tighten while the user scrolls or drags a scrollbar thumb. During a thumb drag,
 * drains are spaced out by a DispatcherTimer based on how long ago the last drain finished, and
 * releasing the thumb runs a waiting drain at once. A generation counter, bumped by cancellation,
 * makes any dispatcher operation or timer tick already in flight do nothing. The file also holds a
 * synchronous full reload, per-row refresh helpers, and column reload logic that rebuilds columns
 * only when their identity changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MelsaVel.Source.Core;
using MelsaVel.Source.Database;
using MelsaVel.Source.Drivers.Redis.Interfaces;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Environment.Settings;
using MelsaVel.Source.Extensions;
using MelsaVel.Source.Models;
using MelsaVel.Source.Models.Table;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Common.Control;
using MelsaVel.Source.Windows.Common.Control.QueryEditor;
using MelsaVel.Source.Windows.Main.Toolbar;
using MelsaVel.Source.Windows.Workspace.Component;
using MelsaVel.Source.Windows.Workspace.Table;
using MelsaVel.Source.Windows.Workspace.TableEditor;
using MelsaVel.Source.Windows.Workspace.Tree;
using static MelsaVel.Source.Windows.Workspace.TableEditor.EasyTablePropertyEditor;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class VirtualTableContent : DataGrid, PluginDelegate
    {
        /// <summary>
        /// Reacts only when the drag starts inside a ScrollBar. Setting both timestamps makes
        /// IsAppendScrollActive report activity, so the drain uses its tighter drag budgets.
        /// </summary>
        private void TableContentThumbDragStarted(object sender, DragStartedEventArgs e)
        {
            if (!IsScrollBarThumbInteraction(e.OriginalSource as DependencyObject))
            {
                return;
            }

            IsScrollBarThumbDragging = true;
            LastAppendThumbDragTicks = Stopwatch.GetTimestamp();
            LastAppendScrollTicks = LastAppendThumbDragTicks;
            // Must run after IsScrollBarThumbDragging is set, so the drain it queues again sees
            // the drag and can move onto the throttle timer.
            ReschedulePendingAppendDrainForThumbDrag();
            if (PendingAppendDataBatches.Count > 0)
            {
                ScheduleAppendDrain();
            }
        }

        /// <summary>
        /// Stamps the release time, so IsAppendScrollActive keeps reporting scrolling for
        /// AppendScrollActiveWindowMs after the thumb is let go.
        /// </summary>
        private void TableContentThumbDragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (!IsScrollBarThumbInteraction(e.OriginalSource as DependencyObject))
            {
                return;
            }

            IsScrollBarThumbDragging = false;
            ScheduleVisibleCellRendererInvalidation();

            var completionTicks = Stopwatch.GetTimestamp();
            LastAppendThumbDragTicks = completionTicks;
            LastAppendScrollTicks = LastAppendThumbDragTicks;
            // With dragging now false, ScheduleAppendDrain no longer throttles, so a timer that is
            // still counting down is cut short.
            ResumePendingAppendDrainAfterThumbDrag();
            if (PendingAppendDataBatches.Count > 0)
            {
                ScheduleAppendDrain();
            }
        }

        private bool IsScrollBarThumbInteraction(DependencyObject source)
        {
            return TryGetScrollBarThumbInteraction(source, out _);
        }

        /// <summary>
        /// Walks up the visual tree from the event source to the nearest ScrollBar. A null source,
        /// or no ScrollBar above it, returns false and leaves scrollBar null.
        /// </summary>
        private bool TryGetScrollBarThumbInteraction(DependencyObject source, out ScrollBar scrollBar)
        {
            scrollBar = null;
            if (source == null)
            {
                return false;
            }

            var foundScrollBar = ViewUtils.VisualUpwardSearch<ScrollBar>(source);
            if (foundScrollBar == null)
            {
                return false;
            }

            scrollBar = foundScrollBar;
            return true;
        }

        /// <summary>
        /// A zero stamp means no scroll has been recorded. TicksToMilliseconds clamps a negative
        /// difference to 0, which also counts as active.
        /// </summary>
        private bool IsAppendScrollActive()
        {
            if (LastAppendScrollTicks == 0)
            {
                return false;
            }

            return TicksToMilliseconds(Stopwatch.GetTimestamp() - LastAppendScrollTicks) <= AppendScrollActiveWindowMs;
        }

        /// <summary>
        /// Single entry point for queuing a drain. IsAppendDrainScheduled absorbs duplicate
        /// requests, and IsAppendDrainRunning blocks re-entry during a pass. During a thumb drag, a
        /// drain requested too soon after the last one is handed to the throttle timer instead of
        /// the dispatcher.
        /// </summary>
        private void ScheduleAppendDrain()
        {
            if (PendingAppendDataBatches.Count == 0 || IsAppendDrainScheduled || IsAppendDrainRunning)
            {
                return;
            }

            if (IsScrollBarThumbDragging)
            {
                var dragThrottleDelayMs = GetThumbDragAppendDrainThrottleDelayMs();
                if (dragThrottleDelayMs > 0)
                {
                    ScheduleAppendDrainThrottle(dragThrottleDelayMs);
                    return;
                }
            }

            IsAppendDrainScheduled = true;
            // Captured so that a CancelPendingAppendData between queuing and running makes
            // DrainPendingAppendData drop this call.
            var generation = AppendDrainGeneration;
            var priority = GetAppendDrainDispatcherPriority();
            AppendDrainOperation = Dispatcher.BeginInvoke(new Action(() =>
            {
                // Cleared before draining, so ReschedulePendingAppendDrainForThumbDrag never tries
                // to abort an operation that is already executing.
                AppendDrainOperation = null;
                DrainPendingAppendData(generation);
            }), priority);
        }

        /// <summary>
        /// Returns how long to wait until a full interval has passed since the last drain finished.
        /// For example, with a 40 ms interval and 15 ms elapsed, the delay is 25 ms. If no drain
        /// has finished yet, the delay is 0.
        /// </summary>
        private double GetThumbDragAppendDrainThrottleDelayMs()
        {
            if (LastAppendDrainCompletedTicks == 0)
            {
                return 0;
            }

            var elapsedMs = TicksToMilliseconds(Stopwatch.GetTimestamp() - LastAppendDrainCompletedTicks);
            return elapsedMs >= AppendThumbDragDrainIntervalMs
                ? 0
                : AppendThumbDragDrainIntervalMs - elapsedMs;
        }

        /// <summary>
        /// Sets the scheduled flag at once, so other ScheduleAppendDrain calls are absorbed while
        /// the timer waits. The current generation is stored for the tick to compare. The timer is
        /// created lazily and reused; stopping it before setting Interval restarts the countdown,
        /// and the delay is kept at no less than 1 ms.
        /// </summary>
        private void ScheduleAppendDrainThrottle(double delayMs)
        {
            if (PendingAppendDataBatches.Count == 0 || IsAppendDrainScheduled || IsAppendDrainRunning)
            {
                return;
            }

            IsAppendDrainScheduled = true;
            AppendDrainThrottleGeneration = AppendDrainGeneration;
            if (AppendDrainThrottleTimer == null)
            {
                AppendDrainThrottleTimer = CreateAppendDrainThrottleTimer();
            }

            AppendDrainThrottleTimer.Stop();
            AppendDrainThrottleTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, delayMs));
            AppendDrainThrottleTimer.Start();
        }

        private DispatcherTimer CreateAppendDrainThrottleTimer()
        {
            var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
            timer.Tick += AppendDrainThrottleTimerTick;
            return timer;
        }

        /// <summary>
        /// Stops the timer first so each schedule fires only once. A stale generation just clears
        /// the flag. Otherwise the drain is queued again, or throttled once more if the drag
        /// interval still has not elapsed.
        /// </summary>
        private void AppendDrainThrottleTimerTick(object sender, EventArgs e)
        {
            AppendDrainThrottleTimer?.Stop();
            if (AppendDrainThrottleGeneration != AppendDrainGeneration)
            {
                IsAppendDrainScheduled = false;
                return;
            }

            IsAppendDrainScheduled = false;
            ScheduleAppendDrain();
        }

        /// <summary>
        /// Background priority lets input and rendering run ahead of each drain pass.
        /// </summary>
        private DispatcherPriority GetAppendDrainDispatcherPriority()
        {
            return DispatcherPriority.Background;
        }

        /// <summary>
        /// Acts only when the drain is waiting as a dispatcher operation whose status is still
        /// Pending. A drain that is executing, or waiting on the timer, is left alone.
        /// </summary>
        private void ReschedulePendingAppendDrainForThumbDrag()
        {
            if (!IsAppendDrainScheduled || IsAppendDrainRunning || AppendDrainOperation == null)
            {
                return;
            }

            if (AppendDrainOperation.Status != DispatcherOperationStatus.Pending)
            {
                return;
            }

            AppendDrainOperation.Abort();
            AppendDrainOperation = null;
            IsAppendDrainScheduled = false;
            ScheduleAppendDrain();
        }

        /// <summary>
        /// Acts only when the throttle timer is the path currently holding the scheduled drain.
        /// </summary>
        private void ResumePendingAppendDrainAfterThumbDrag()
        {
            if (!IsAppendDrainScheduled || IsAppendDrainRunning || AppendDrainThrottleTimer?.IsEnabled != true)
            {
                return;
            }

            AppendDrainThrottleTimer.Stop();
            IsAppendDrainScheduled = false;
            ScheduleAppendDrain();
        }

        /// <summary>
        /// Runs one bounded pass over the batch queue. A stale generation or a re-entrant call only
        /// clears the scheduled flag. An empty queue completes any finish-loading request that was
        /// waiting.
        /// </summary>
        private void DrainPendingAppendData(long generation)
        {
            if (generation != AppendDrainGeneration)
            {
                IsAppendDrainScheduled = false;
                return;
            }

            if (IsAppendDrainRunning)
            {
                IsAppendDrainScheduled = false;
                return;
            }

            IsAppendDrainScheduled = false;
            if (PendingAppendDataBatches.Count == 0)
            {
                FinishLoadingDataIfPending();
                return;
            }

            IsAppendDrainRunning = true;
            var drainStartedTicks = Stopwatch.GetTimestamp();
            // The mode is read once per pass, and the budgets are picked in this order: thumb drag
            // first, then recent scroll, then idle.
            var thumbDragging = IsScrollBarThumbDragging;
            var scrollActive = thumbDragging || IsAppendScrollActive();
            var drainBudgetMs = GetAppendDrainBudgetMs(scrollActive, thumbDragging);
            var maxRowsPerPass = GetAppendDrainMaxRowsPerPass(scrollActive, thumbDragging);
            var maxCellsPerPass = GetAppendDrainMaxCellsPerPass(scrollActive, thumbDragging);
            var budgetTicks = MillisecondsToTicks(drainBudgetMs);
            var materializedRows = 0;
            var materializedCells = 0;
            var pendingRows = new List<TableContentRowItem>();
            try
            {
                var hitPassBudget = false;
                while (PendingAppendDataBatches.Count > 0)
                {
                    var batch = PendingAppendDataBatches.Peek();
                    // Each row costs at least one cell, so batches with no columns still count
                    // toward the cell cap.
                    var columnCount = Math.Max(1, batch.ColumnInfos.Count);
                    while (batch.NextRowIndex < batch.Rows.Count)
                    {
                        var rowItem = MaterializeQueuedAppendRow(batch);
                        pendingRows.Add(rowItem);
                        materializedRows++;
                        materializedCells += columnCount;
                        // Decremented for each materialized row and kept at or above zero. This
                        // keeps SourceRows.Count plus PendingAppendRowCount as the expected total
                        // used for row header width and capacity.
                        if (PendingAppendRowCount > 0)
                        {
                            PendingAppendRowCount--;
                        }

                        var elapsedTicks = Stopwatch.GetTimestamp() - drainStartedTicks;
                        // Checked after each row, so a pass always materializes at least one row.
                        // Example: with 20 columns, a 5000-cell cap and a 500-row cap, the pass
                        // stops at 250 rows, because 5000 / 20 = 250 hits the cell cap first.
                        if (materializedRows >= maxRowsPerPass ||
                            materializedCells >= maxCellsPerPass ||
                            elapsedTicks >= budgetTicks)
                        {
                            hitPassBudget = true;
                            break;
                        }
                    }

                    // A fully consumed batch has its rows published before batch.Complete is
                    // called and it leaves the queue.
                    if (batch.NextRowIndex >= batch.Rows.Count)
                    {
                        PublishAppendRowItems(pendingRows);

                        PendingAppendDataBatches.Dequeue();
                        batch.Complete();
                    }

                    // A partly consumed batch stays at the head with its NextRowIndex, so the next
                    // pass resumes where this one stopped.
                    if (hitPassBudget)
                    {
                        break;
                    }
                }

                // Publishes rows from a batch that was cut off partway by the budget.
                if (pendingRows.Count > 0)
                {
                    PublishAppendRowItems(pendingRows);
                }
            }
            catch (Exception ex)
            {
                // On any exception, every queued batch, including the current one, is failed with
                // it and the counter is reset. The exception is then rethrown; the finally block
                // still runs.
                while (PendingAppendDataBatches.Count > 0)
                {
                    var batch = PendingAppendDataBatches.Dequeue();
                    batch.Fail(ex);
                }

                PendingAppendRowCount = 0;
                throw;
            }
            finally
            {
                // Recorded even on failure, because the drag throttle measures from this stamp.
                // Row height is adjusted and listeners are notified only when rows were
                // materialized.
                LastAppendDrainCompletedTicks = Stopwatch.GetTimestamp();
                if (materializedRows > 0)
                {
                    UpdateRowHeightAfterAppend();
                    NotifyRenderedRowsChanged();
                }

                IsAppendDrainRunning = false;
            }

            // Remaining work is queued as a new Background pass, which lets the dispatcher handle
            // input between passes.
            if (PendingAppendDataBatches.Count > 0)
            {
                ScheduleAppendDrain();
                return;
            }

            FinishLoadingDataIfPending();
        }

        /// <summary>
        /// Time budget for one drain pass. Thumb drag takes precedence over scroll activity.
        /// </summary>
        private static double GetAppendDrainBudgetMs(bool scrollActive, bool thumbDragging)
        {
            if (thumbDragging)
            {
                return AppendDrainThumbDragBudgetMs;
            }

            return scrollActive ? AppendDrainScrollBudgetMs : AppendDrainIdleBudgetMs;
        }

        /// <summary>
        /// Row cap for one pass, chosen with the same precedence as the time budget.
        /// </summary>
        private static int GetAppendDrainMaxRowsPerPass(bool scrollActive, bool thumbDragging)
        {
            if (thumbDragging)
            {
                return AppendDrainThumbDragMaxRowsPerPass;
            }

            return scrollActive ? AppendDrainScrollMaxRowsPerPass : AppendDrainIdleMaxRowsPerPass;
        }

        /// <summary>
        /// Cell cap for one pass, chosen with the same precedence as the time budget.
        /// </summary>
        private static int GetAppendDrainMaxCellsPerPass(bool scrollActive, bool thumbDragging)
        {
            if (thumbDragging)
            {
                return AppendDrainThumbDragMaxCellsPerPass;
            }

            return scrollActive ? AppendDrainScrollMaxCellsPerPass : AppendDrainIdleMaxCellsPerPass;
        }

        private void PublishAppendRowItems(List<TableContentRowItem> rowItems)
        {
            if (rowItems.Count == 0)
            {
                return;
            }

            PublishSourceRows(rowItems);
        }

        /// <summary>
        /// The first publish after a replacement was requested swaps out SourceRows wholesale;
        /// later publishes append. Capacity is grown first so that large appends do not reallocate
        /// repeatedly. Row header width is sized for published rows plus rows still pending.
        /// </summary>
        private void PublishSourceRows(List<TableContentRowItem> rowItems)
        {
            if (rowItems.Count == 0)
            {
                return;
            }

            var appendCount = rowItems.Count;
            if (ReplaceSourceRowsOnNextPublish)
            {
                EnsureSourceRowsCapacity(appendCount);
                SourceRows.ReplaceWith(rowItems);
                ReplaceSourceRowsOnNextPublish = false;
            }
            else
            {
                EnsureSourceRowsCapacity(SourceRows.Count + appendCount);
                SourceRows.AddRange(rowItems);
            }

            UpdateRowHeaderWidthForRows(SourceRows.Count + PendingAppendRowCount);
            // Needed because DrainPendingAppendData reuses this list after publishing a finished
            // batch. Without clearing, those rows would be published a second time at the end of
            // the pass.
            rowItems.Clear();
        }

        /// <summary>
        /// Capacity only ever grows. The target may include pending rows when the grid is idle.
        /// </summary>
        private void EnsureSourceRowsCapacity(int targetRows)
        {
            var previousCapacity = SourceRows.Capacity;
            var capacityTarget = GetSourceRowsCapacityTarget(
                previousCapacity,
                targetRows,
                ShouldForecastPendingRowsForCapacity());
            if (capacityTarget <= previousCapacity)
            {
                return;
            }

            SourceRows.EnsureCapacity(capacityTarget);
        }

        /// <summary>
        /// Passes the current count, so any growth comes only from the pending-row forecast.
        /// </summary>
        private void EnsureSourceRowsCapacityForPendingAppend()
        {
            if (PendingAppendRowCount <= 0 || !ShouldForecastPendingRowsForCapacity())
            {
                return;
            }

            EnsureSourceRowsCapacity(SourceRows.Count);
        }

        /// <summary>
        /// Forecasting is skipped while scrolling or dragging, so a possibly large reallocation is
        /// put off until the user stops.
        /// </summary>
        private bool ShouldForecastPendingRowsForCapacity()
        {
            return !IsScrollBarThumbDragging && !IsAppendScrollActive();
        }

        /// <summary>
        /// Example without forecast: previous capacity 10000 and target 10500 give a base of 20000
        /// by doubling. The result is the larger of that base and the rounded block size. Long
        /// arithmetic plus clamping keeps the result at or below int.MaxValue, and it is never
        /// below targetRows.
        /// </summary>
        private int GetSourceRowsCapacityTarget(int previousCapacity, int targetRows, bool includePendingRows)
        {
            var effectiveTargetRows = targetRows;
            if (includePendingRows && PendingAppendRowCount > 0)
            {
                var forecastRows = (long)targetRows + PendingAppendRowCount;
                effectiveTargetRows = forecastRows >= int.MaxValue
                    ? int.MaxValue
                    : Math.Max(effectiveTargetRows, (int)forecastRows);
            }

            if (effectiveTargetRows <= previousCapacity)
            {
                return previousCapacity;
            }

            // An empty list starts at 16384. Otherwise capacity doubles, capped at int.MaxValue.
            var baseCapacity = previousCapacity <= 0 ? 16384L : Math.Min((long)int.MaxValue, previousCapacity * 2L);
            var roundedCapacity = RoundUpSourceRowsCapacity(effectiveTargetRows);
            var grownCapacity = Math.Max(baseCapacity, roundedCapacity);
            grownCapacity = Math.Max(grownCapacity, targetRows);

            return grownCapacity >= int.MaxValue ? int.MaxValue : (int)grownCapacity;
        }

        /// <summary>
        /// Doubles SourceRowsCapacityGrowthBlock until it reaches max(rowCount, block). If the
        /// block were 4096 and rowCount 10000, it would go 4096, 8192, 16384. If further doubling
        /// would overflow, int.MaxValue is returned.
        /// </summary>
        private static int RoundUpSourceRowsCapacity(int rowCount)
        {
            var minimumCapacity = Math.Max(rowCount, SourceRowsCapacityGrowthBlock);
            var block = SourceRowsCapacityGrowthBlock;
            while (block < minimumCapacity && block <= int.MaxValue / 2)
            {
                block *= 2;
            }

            return block >= minimumCapacity ? block : int.MaxValue;
        }

        /// <summary>
        /// Reads the row at the batch cursor, fills every column using one context shared across
        /// the row, then advances the cursor. The caller must ensure the cursor is still below
        /// Rows.Count.
        /// </summary>
        private TableContentRowItem MaterializeQueuedAppendRow(PendingAppendDataBatch batch)
        {
            var row = batch.Rows[batch.NextRowIndex];
            var rowItem = new TableContentRowItem(row, batch.ColumnStorageCapacity);
            var rowContext = new RowMaterializationContext(row);
            foreach (var info in batch.ColumnInfos)
            {
                SetRowValue(row, info, rowItem, rowContext, false);
            }

            batch.NextRowIndex++;
            return rowItem;
        }

        /// <summary>
        /// The drag and replacement flags are reset on every call; the rest runs only if some
        /// append state exists. Bumping the generation neutralizes an in-flight dispatcher
        /// operation or timer tick. Queued batches are cancelled, and any finish-loading request
        /// and its callbacks are dropped without running.
        /// </summary>
        private void CancelPendingAppendData()
        {
            IsScrollBarThumbDragging = false;
            ReplaceSourceRowsOnNextPublish = false;
            if (PendingAppendDataBatches.Count == 0 &&
                PendingAppendRowCount == 0 &&
                !FinishLoadingDataAfterAppendDrain &&
                !IsAppendDrainScheduled &&
                !IsAppendDrainRunning)
            {
                return;
            }

            AppendDrainGeneration++;
            IsAppendDrainScheduled = false;
            AppendDrainOperation?.Abort();
            AppendDrainOperation = null;
            AppendDrainThrottleTimer?.Stop();
            LastAppendThumbDragTicks = 0;

            while (PendingAppendDataBatches.Count > 0)
            {
                var batch = PendingAppendDataBatches.Dequeue();
                batch.Cancel();
            }

            PendingAppendRowCount = 0;
            FinishLoadingDataAfterAppendDrain = false;
            PendingFinishLoadingCallbacks.Clear();
        }

        /// <summary>
        /// The flag is cleared before FinishLoadingDataCore, so a nested call cannot run the finish
        /// twice.
        /// </summary>
        private void FinishLoadingDataIfPending()
        {
            if (!FinishLoadingDataAfterAppendDrain)
            {
                return;
            }

            FinishLoadingDataAfterAppendDrain = false;
            FinishLoadingDataCore();
        }

        /// <summary>
        /// Only ever raises RowHeight, comparing the current height truncated to an int against the
        /// measured height.
        /// </summary>
        private void UpdateRowHeightAfterAppend()
        {
            var actualRowHeight = ActualRowHeight();
            if ((int)RowHeight >= actualRowHeight)
            {
                return;
            }

            RowHeight = actualRowHeight;
        }

        private void NotifyRenderedRowsChanged()
        {
            RenderedRowsChanged?.Invoke(this, EventArgs.Empty);
        }

        private static long MillisecondsToTicks(double milliseconds)
        {
            return (long)(Stopwatch.Frequency * milliseconds / 1000.0);
        }

        /// <summary>
        /// Non-positive tick counts give 0 ms.
        /// </summary>
        private static double TicksToMilliseconds(long ticks)
        {
            return ticks <= 0 ? 0 : ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// The callback is queued before the check, so it also runs when finishing is deferred.
        /// While appends are pending, finishing waits for the drain to empty the queue. Callbacks
        /// from repeated calls pile up and all run once when it finishes.
        /// </summary>
        public void FinishLoadingData(Action completed = null)
        {
            if (completed != null)
            {
                PendingFinishLoadingCallbacks.Enqueue(completed);
            }

            if (HasPendingAppendData)
            {
                FinishLoadingDataAfterAppendDrain = true;
                ScheduleAppendDrain();
                return;
            }

            FinishLoadingDataCore();
        }

        /// <summary>
        /// Appends the table's will-insert rows of the query's row type; an unrecognized type adds
        /// none. If a replacement is still flagged because nothing was published since the reload,
        /// SourceRows is cleared so stale rows do not stay. Column widths are then re-measured and
        /// callbacks run.
        /// </summary>
        private void FinishLoadingDataCore()
        {
            var queryTable = GetQueryTable();
            var table = queryTable.Table;
            var type = queryTable.Type;

            if (table != null)
            {
                var drs = new List<RowInterface>();
                switch (type)
                {
                    case RowType.Data:
                        drs.AddRange(table.WillInsertRows);
                        break;
                    case RowType.Structure:
                        drs.AddRange(table.WillInsertColumns);
                        break;
                    case RowType.Index:
                        drs.AddRange(table.WillInsertIndices);
                        break;
                    case RowType.Trigger:
                        drs.AddRange(table.WillInsertTriggers);
                        break;
                    default:
                        break;
                }
                var columnInfos = BuildColumnMaterializationInfos(FilteredColumns);
                var pendingRows = new List<TableContentRowItem>(drs.Count);
                foreach (var dr in drs)
                {
                    pendingRows.Add(CreateRowItem(dr, columnInfos));
                }

                PublishSourceRows(pendingRows);
            }

            ClearPendingSourceRowsReplacementIfNeeded();
            UpdateInitialColumnWidthSampling(forceMeasure: true);
            UpdateTableIfNeeded();
            InvokeFinishLoadingCallbacks();
        }

        private void ClearPendingSourceRowsReplacementIfNeeded()
        {
            if (!ReplaceSourceRowsOnNextPublish)
            {
                return;
            }

            SourceRows.Clear();
            ReplaceSourceRowsOnNextPublish = false;
            UpdateRowHeaderWidthForRows(0);
        }

        /// <summary>
        /// Dequeuing one at a time means callbacks queued during a callback also run here.
        /// </summary>
        private void InvokeFinishLoadingCallbacks()
        {
            while (PendingFinishLoadingCallbacks.Count > 0)
            {
                PendingFinishLoadingCallbacks.Dequeue()();
            }
        }

        /// <summary>
        /// Recomputes values for each item whose Row appears in rows, found by a linear Contains
        /// for each item. Only the given column is refreshed, or every filtered column if none is
        /// given. Unlike ReloadDataRow, realized visuals are not invalidated.
        /// </summary>
        public void ReloadRowInterfaces(List<RowInterface> rows, ColumnInterface column = null)
        {
            var columns = column == null ? FilteredColumns : [column];

            if (rows.Count > 0)
            {
                foreach (var rowItem in SourceRows)
                {
                    var row = rowItem.Row;
                    if (rows.Contains(row))
                    {
                        foreach (var aColumn in columns)
                        {
                            SetRowValue(row, aColumn, rowItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same refresh for selected items; selected items that are not row items are skipped.
        /// </summary>
        public void ReloadSelectedRows(ColumnInterface column = null)
        {
            var columns = column == null ? FilteredColumns : [column];

            foreach (var item in SelectedItems)
            {
                if (item is TableContentRowItem rowItem)
                {
                    var row = rowItem.Row;
                    foreach (var aColumn in columns)
                    {
                        SetRowValue(row, aColumn, rowItem);
                    }
                }
            }
        }

        /// <summary>
        /// Indexes at or beyond SourceRows.Count are ignored.
        /// </summary>
        public void ReloadRow(int index)
        {
            if (index < SourceRows.Count)
            {
                var rowItem = SourceRows[index];
                var row = rowItem.Row;
                foreach (var aColumn in FilteredColumns)
                {
                    SetRowValue(row, aColumn, rowItem);
                }
            }
        }

        private void ReloadDataRow(TableContentRowItem rowItem)
        {
            ReloadDataRow(rowItem, FilteredColumns);
        }

        /// <summary>
        /// Acts only on a CustomDataRow with a non-null Row. The first item holding that exact
        /// instance is reloaded.
        /// </summary>
        public void ReloadDataRow(DataRow dr)
        {
            if (dr is CustomDataRow customDr && customDr.Row is { } targetRow)
            {
                ReloadDataRow(targetRow);
            }
        }

        private void ReloadDataRow(RowInterface targetRow)
        {
            foreach (var rowItem in SourceRows)
            {
                if (ReferenceEquals(rowItem.Row, targetRow))
                {
                    ReloadDataRow(rowItem);
                    return;
                }
            }
        }

        /// <summary>
        /// Updates values, then forces the realized row and its cells to redraw.
        /// </summary>
        private void ReloadDataRow(TableContentRowItem rowItem, List<ColumnInterface> columns)
        {
            var row = rowItem.Row;
            foreach (var aColumn in columns)
            {
                SetRowValue(row, aColumn, rowItem);
            }

            InvalidateRealizedRowVisual(rowItem);
        }

        /// <summary>
        /// Returns -1 when the row has no container, for example when it is virtualized away.
        /// Returns 0 when no cells presenter is found. Otherwise returns the number of cells
        /// invalidated; columns without a generated cell are skipped.
        /// </summary>
        private int InvalidateRealizedRowVisual(TableContentRowItem rowItem)
        {
            if (ItemContainerGenerator.ContainerFromItem(rowItem) is not DataGridRow row)
            {
                return -1;
            }

            row.InvalidateVisual();

            var cellsPresenter = ViewUtils.VisualDownwardSearch<DataGridCellsPresenter>(row);
            if (cellsPresenter == null)
            {
                return 0;
            }

            var invalidatedCells = 0;
            for (var index = 0; index < Columns.Count; index++)
            {
                if (cellsPresenter.ItemContainerGenerator.ContainerFromIndex(index) is not DataGridCell cell)
                {
                    continue;
                }

                InvalidateCellVisual(cell);
                invalidatedCells++;
            }

            return invalidatedCells;
        }

        /// <summary>
        /// Reloads only the first item holding this exact instance, then raises RowDataChanged with
        /// null arguments.
        /// </summary>
        public void ReloadStructureRowVisual(RowInterface targetRow)
        {
            foreach (var rowItem in SourceRows)
            {
                if (ReferenceEquals(rowItem.Row, targetRow))
                {
                    ReloadDataRow(rowItem);
                    RowDataChanged?.Invoke(this, null);
                    return;
                }
            }
        }

        /// <summary>
        /// Synchronous full rebuild. It cancels appends, materializes every filtered row, then adds
        /// the table's will-insert rows of the query type.
        /// </summary>
        public void ReloadData()
        {
            CancelPendingAppendData();
            SourceRows.Clear();
            var columns = FilteredColumns;
            var columnInfos = BuildColumnMaterializationInfos(columns);
            var drs = FilteredRows.ToList();
            var pendingRows = new List<TableContentRowItem>(drs.Count);
            var columnStorageCapacity = GetColumnStorageCapacity(columnInfos);
            foreach (var dr in drs)
            {
                var rowItem = new TableContentRowItem(dr, columnStorageCapacity);
                var rowContext = new RowMaterializationContext(dr);
                foreach (var info in columnInfos)
                {
                    SetRowValue(dr, info, rowItem, rowContext, false);
                }

                pendingRows.Add(rowItem);
            }

            // Pre-sizes the row header for the full batch; PublishSourceRows updates it again
            // afterwards.
            UpdateRowHeaderWidthForRows(pendingRows.Count);
            PublishSourceRows(pendingRows);

            var queryTable = GetQueryTable();
            var table = queryTable.Table;
            var type = queryTable.Type;

            if (table != null)
            {
                var drs1 = new List<RowInterface>();
                switch (type)
                {
                    case RowType.Data:
                        drs1.AddRange(table.WillInsertRows);
                        break;
                    case RowType.Structure:
                        drs1.AddRange(table.WillInsertColumns);
                        break;
                    case RowType.Index:
                        drs1.AddRange(table.WillInsertIndices);
                        break;
                    case RowType.Trigger:
                        drs1.AddRange(table.WillInsertTriggers);
                        break;
                    default:
                        break;
                }
                var pendingInsertRows = new List<TableContentRowItem>(drs1.Count);
                var insertColumnStorageCapacity = GetColumnStorageCapacity(columnInfos);
                foreach (var dr in drs1)
                {
                    // With local filtering on and a keyword set, a will-insert row whose
                    // "column_name" scores 0 against the keyword is skipped. Rows without that
                    // value are kept.
                    if (AllowLocalFilter && !string.IsNullOrEmpty(Keyword) && dr.Raw("column_name") is { } columnName && StringUtils.Score(columnName, Keyword) == 0)
                    {
                        continue;
                    }

                    var rowItem = new TableContentRowItem(dr, insertColumnStorageCapacity);
                    var rowContext = new RowMaterializationContext(dr);
                    foreach (var info in columnInfos)
                    {
                        SetRowValue(dr, info, rowItem, rowContext, false);
                    }

                    pendingInsertRows.Add(rowItem);
                }

                UpdateRowHeaderWidthForRows(SourceRows.Count + pendingInsertRows.Count);
                PublishSourceRows(pendingInsertRows);
            }
        }

        /// <summary>
        /// Clears both the model and view columns and the Source schema, and resets width sampling,
        /// before loading from FilteredColumns.
        /// </summary>
        private void ReloadColumns(List<ColumnInterface> columns)
        {
            ResColumns.Clear();
            HideResetColumnLayoutButton();
            Columns.Clear();
            Source.Columns.Clear();
            ResetInitialColumnWidthSampling(resetPreservedWidths: true);
            ResColumns.AddRange(columns);
            LoadColumns(FilteredColumns);
        }

        /// <summary>
        /// An empty list only hides the reset button and leaves the current columns in place. A
        /// change in count forces a full reload. Otherwise, an identity difference at any index
        /// reloads the columns, and a render-only change refreshes templates only.
        /// </summary>
        private void ReloadColumnsIfNeeded(List<ColumnInterface> columns)
        {
            if (columns.Count == 0)
            {
                HideResetColumnLayoutButton();
                return;
            }

            if (ResColumns.Count != columns.Count)
            {
                PopulateColumns(columns);
                ReloadColumns(columns);
                return;
            }

            // Taken before PopulateColumns, so any render metadata it changes in ResColumns can be
            // detected by comparison afterwards.
            var previousRenderMetadata = SnapshotColumnRenderMetadata(ResColumns);
            PopulateColumns(columns);
            var shouldReloadColumns = false;
            for (var i = 0; i < columns.Count; i++)
            {
                if (IsDiffColumn(columns[i], ResColumns[i]))
                {
                    shouldReloadColumns = true;
                    break;
                }
            }

            if (shouldReloadColumns)
            {
                ReloadColumns(columns);
            }
            else if (HasColumnRenderMetadataChanged(previousRenderMetadata, ResColumns))
            {
                ReloadColumnTemplatesIfNeeded();
            }
        }

        private static List<ColumnRenderMetadataSnapshot> SnapshotColumnRenderMetadata(List<ColumnInterface> columns)
        {
            var renderMetadata = new List<ColumnRenderMetadataSnapshot>(columns.Count);
            foreach (var column in columns)
            {
                renderMetadata.Add(new ColumnRenderMetadataSnapshot(column));
            }

            return renderMetadata;
        }

        private static bool HasColumnRenderMetadataChanged(
            List<ColumnRenderMetadataSnapshot> snapshots,
            List<ColumnInterface> columns)
        {
            if (snapshots.Count != columns.Count)
            {
                return true;
            }

            for (var index = 0; index < columns.Count; index++)
            {
                if (snapshots[index].IsDifferentFrom(columns[index]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Columns differ when their name, type, foreign keys, or the presence or content of
        /// DefinedType differ.
        /// </summary>
        private bool IsDiffColumn(ColumnInterface lhs, ColumnInterface rhs)
        {
            if (lhs.Name != rhs.Name || lhs.Type != rhs.Type)
            {
                return true;
            }

            if (!lhs.ForeignKeys.Compare(rhs.ForeignKeys))
            {
                return true;
            }

            if (lhs.DefinedType == null && rhs.DefinedType != null)
            {
                return true;
            }

            if (lhs.DefinedType != null && rhs.DefinedType == null)
            {
                return true;
            }

            if (lhs.DefinedType != null && rhs.DefinedType != null && !lhs.DefinedType.Compare(rhs.DefinedType))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each column adds four Source columns keyed by its index: color, background, kind and
        /// value. A cached layout may replace the list of grid columns, and preserved widths are
        /// reset only when that layout was restored.
        /// </summary>
        private void LoadColumns(List<ColumnInterface> columns)
        {
            HideResetColumnLayoutButton();
            var tableColumns = new List<DataGridColumn>();
            foreach (var columnModel in columns)
            {
                var columnIndex = columnModel.Index.ToString();
                var table = TextColumn(columnModel);

                Source.Columns.Add(columnIndex + "_color");
                Source.Columns.Add(columnIndex + "_background");
                Source.Columns.Add(columnIndex + "_kind");
                Source.Columns.Add(columnIndex);
                tableColumns.Add(table);
            }

            var restoredCachedLayout = TryRestoreCachedColumnLayout(tableColumns, out tableColumns);

            foreach (var virtualColumn in tableColumns)
            {
                Columns.Add(virtualColumn);
            }

            ResetInitialColumnWidthSampling(resetPreservedWidths: restoredCachedLayout);
            UpdateInitialColumnWidthSampling(forceMeasure: false);
            RefreshResetColumnLayoutButtonVisibility();
        }
    }
}
