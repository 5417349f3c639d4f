/*
 * Finds which pending row updates of known tables correspond to a batch of rows, and re-adds those
 * rows as update rows on their tables. Tables are resolved per column, first from a lock-guarded
 * cache and then from DatabaseService, with newly found tables added to the cache.
 * PrepareRestorePlan matches rows against each table's dirty rows, by document identity or by key
 * columns, within a time limit and a compare limit, recording counters as it goes.
 * ApplyRestorePlan then writes the matched actions back, but only if ClearCache has not bumped
 * Version since the plan was prepared. RestoreUpdateToRows is an unplanned variant that re-adds
 * every row to each resolved table already holding pending updates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service
{
  /// <summary>
  /// Keeps restore lookups bounded even when a local edit queue is large.
  /// The item cache is versioned so a plan prepared before the cache was cleared
  /// is not applied afterwards.
  /// </summary>
  public class RowUpdateService
  {
    public readonly struct RestoreAction
    {
      public RestoreAction(SQLItem item, RowInterface row)
      {
        Item = item;
        Row = row;
      }

      public SQLItem Item { get; }
      public RowInterface Row { get; }
    }

    public sealed class RestorePlan
    {
      public long Version { get; set; }
      public int RowCount { get; set; }
      public int ColumnCount { get; set; }
      public int CandidateItemCount { get; set; }
      public int DirtyItemCount { get; set; }
      public int DirtyRowCount { get; set; }
      public int NoPrimaryItemCount { get; set; }
      public int UnknownTableColumns { get; set; }
      public int MissingPrimaryKeySkips { get; set; }
      public int EmptyKeySkips { get; set; }
      public int PrefilterCompareCount { get; set; }
      public int PrefilterRejectedRows { get; set; }
      public int ExactCompareCount { get; set; }
      public int NoPrimaryExactCompareCount { get; set; }
      public int MatchedRows { get; set; }
      public bool BudgetExceeded { get; set; }
      public double ElapsedMilliseconds { get; set; }
      public List<RestoreAction> Actions { get; } = new List<RestoreAction>();

      /// <summary>
      /// Stamps the elapsed time and returns the same plan, so every exit of PrepareRestorePlan can
      /// return in a single expression.
      /// </summary>
      public RestorePlan Complete(Stopwatch stopwatch)
      {
        ElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        return this;
      }
    }

    public sealed class RestoreApplyResult
    {
      public int RequestedActions { get; set; }
      public int AppliedActions { get; set; }
      public bool SkippedByVersion { get; set; }
      public double ElapsedMilliseconds { get; set; }
    }

    /// <summary>
    /// The key-column prefilter compares at most this many columns per row pair;
    /// SelectPrefilterIndices trims longer key lists down to it.
    /// </summary>
    private const int MaxPrefilterColumns = 8;
    /// <summary>
    /// Items without a primary key compare the requested row with every dirty row.
    /// Bound that quadratic pass per plan.
    /// </summary>
    private const int MaxNoPrimaryExactComparesPerPlan = 2_000;
    /// <summary>
    /// Shared between callers, so every read or write happens under SyncRoot, and readers take a
    /// copy before iterating.
    /// </summary>
    private readonly List<SQLItem> CachedUpdateItems = [];
    private readonly object SyncRoot = new object();
    /// <summary>
    /// Incremented by each ClearCache. Plans carry the value seen when they were prepared, and
    /// ApplyRestorePlan rejects a plan whose value no longer matches.
    /// </summary>
    private long Version;
    /// <summary>
    /// Elapsed-time budget for PrepareRestorePlan. It is checked before each table and after each
    /// row, so one row's comparisons can run past it before the plan stops.
    /// </summary>
    const int MaxPrepareMilliseconds = 80;

    public RowUpdateService()
    {
      DatabaseSv = null;
    }

    public DatabaseService DatabaseSv { get; set; }

    public void ClearCache()
    {
      lock (SyncRoot)
      {
        CachedUpdateItems.Clear();
        Version++;
      }
    }

    /// <summary>
    /// Sets MetaLoaded before enqueueing, so a repeat call does not queue the same table twice even
    /// though the metadata load itself runs later on DatabaseSv.Queue.
    /// </summary>
    public void LoadMetaForCache()
    {
      if (DatabaseSv == null)
      {
        return;
      }

      foreach (var item in SnapshotCachedUpdateItems())
      {
        if (item.MetaLoaded)
        {
          continue;
        }

        item.MetaLoaded = true;
        DatabaseSv.Queue.Enqueue(() =>
        {
          DatabaseSv.LoadTableMetaData(item);
        });
      }
    }

    /// <summary>
    /// Column layout and identity checks all come from rows[0], so every row in the batch is
    /// treated as having that row's columns. A non-null knownItem skips resolution and becomes the
    /// sole candidate.
    /// </summary>
    public RestorePlan PrepareRestorePlan(List<RowInterface> rows, SQLItem knownItem = null)
    {
      var stopwatch = Stopwatch.StartNew();
      var plan = new RestorePlan { Version = CurrentVersion(), RowCount = rows.Count };
      if (rows.Count == 0)
      {
        return plan.Complete(stopwatch);
      }

      var columns = rows[0].AllColumns;
      plan.ColumnCount = columns.Count;

      var candidateItems = knownItem == null
        ? ResolveItemsForColumns(columns, plan)
        : [knownItem];
      plan.CandidateItemCount = candidateItems.Count;
      if (candidateItems.Count == 0)
      {
        return plan.Complete(stopwatch);
      }

      foreach (var item in candidateItems)
      {
        if (stopwatch.ElapsedMilliseconds > MaxPrepareMilliseconds)
        {
          plan.BudgetExceeded = true;
          break;
        }

        var dirtyRows = SnapshotDirtyRows(item);
        // For rows without document identity, dirty rows whose layout differs from the first
        // requested row are dropped before matching.
        if (!MongoDocumentShape.HasDocumentIdentity(rows[0]))
        {
          dirtyRows = dirtyRows.Where(dirtyRow => item.SameRowLayout(dirtyRow, rows[0])).ToList();
        }

        if (dirtyRows.Count == 0)
        {
          continue;
        }

        plan.DirtyItemCount++;
        plan.DirtyRowCount += dirtyRows.Count;

        if (MongoDocumentShape.HasDocumentIdentity(rows[0]))
        {
          // Dirty rows whose IdentityKey is null are left out of the set by OfType<string>.
          // Requested rows then match only on an ordinal, case-sensitive key hit, and each hit
          // becomes one action.
          var wantedIds = new HashSet<string>(dirtyRows.Select(MongoDocumentShape.IdentityKey).OfType<string>(), StringComparer.Ordinal);
          foreach (var row in rows)
          {
            var id = MongoDocumentShape.IdentityKey(row);
            plan.ExactCompareCount++;
            if (id == null || !wantedIds.Contains(id))
            {
              continue;
            }

            plan.Actions.Add(new RestoreAction(item, row));
            plan.MatchedRows++;
          }

          continue;
        }

        var hasPrimary = item.Primary != null && item.Primary.Count > 0;
        // Key column positions are taken from the first requested row and de-duplicated. If none
        // are found, the table is skipped and counted as a missing primary key when the table
        // defines one, or as an empty key otherwise.
        var keyIndices = item.GetPrimaryKeys(rows[0]).Select(column => column.Index).Distinct().ToList();
        if (keyIndices.Count == 0)
        {
          if (hasPrimary)
          {
            plan.MissingPrimaryKeySkips++;
          }
          else
          {
            plan.EmptyKeySkips++;
          }
          continue;
        }

        if (!hasPrimary)
        {
          plan.NoPrimaryItemCount++;
        }

        var prefilterIndices = SelectPrefilterIndices(keyIndices, dirtyRows);
        foreach (var row in rows)
        {
          // A false result means the compare limit for tables without a primary key was reached;
          // BudgetExceeded is already set, and the outer check below stops the whole plan.
          if (!TryAddRestoreAction(plan, item, row, dirtyRows, keyIndices, prefilterIndices, hasPrimary))
          {
            break;
          }

          if (stopwatch.ElapsedMilliseconds > MaxPrepareMilliseconds)
          {
            plan.BudgetExceeded = true;
            break;
          }
        }

        if (plan.BudgetExceeded)
        {
          break;
        }
      }

      return plan.Complete(stopwatch);
    }

    public RestoreApplyResult ApplyRestorePlan(RestorePlan plan)
    {
      var stopwatch = Stopwatch.StartNew();
      var result = new RestoreApplyResult { RequestedActions = plan.Actions.Count };
      // A plan prepared before a ClearCache carries an older Version. It is reported as skipped
      // and none of its actions are applied.
      if (plan.Version != CurrentVersion())
      {
        result.SkippedByVersion = true;
        result.ElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        return result;
      }

      // Actions are grouped per table. For document-identity rows, detected from the group's first
      // row, the whole group is handed over in one AddUpdateRows call; other rows are added one at
      // a time.
      foreach (var group in plan.Actions.GroupBy(action => action.Item))
      {
        if (MongoDocumentShape.HasDocumentIdentity(group.First().Row))
        {
          var rows = group.Select(action => action.Row).ToList();
          group.Key.AddUpdateRows(rows, RowType.Data);
          result.AppliedActions += rows.Count;
          continue;
        }

        foreach (var action in group)
        {
          action.Item.AddUpdateRow(RowType.Data, action.Row);
          result.AppliedActions++;
        }
      }

      result.ElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
      return result;
    }

    /// <summary>
    /// Unlike the plan path, this does no matching against dirty rows and no version check. Each
    /// row is re-added to every distinct table that its columns resolve to, provided that table
    /// already has pending row updates.
    /// </summary>
    public void RestoreUpdateToRows(List<RowInterface> rows)
    {
      foreach (var pastRow in rows)
      {
        var addedItems = new HashSet<SQLItem>();
        foreach (var column in pastRow.AllColumns)
        {
          var queryItem = ResolveItemForColumn(column);
          // Rows are re-added only when the item already holds pending row updates. A row is added
          // at most once to each such item.
          if (queryItem != null && queryItem.WillUpdateRows.Count > 0 && addedItems.Add(queryItem))
          {
            queryItem.AddUpdateRow(RowType.Data, pastRow);
          }
        }
      }
    }

    /// <summary>
    /// Matching is case-insensitive on names. When the column carries a table OID other than blank
    /// or "0", only the OID is compared. Otherwise a blank schema matches on table name alone, and
    /// a non-blank schema must match as well. The first cached table that matches wins.
    /// </summary>
    private SQLItem FindItemFromCache(ColumnInterface column)
    {
      var colSchema = column.Org_Schema.ToLower();
      var colTable = column.Org_Table.ToLower();
      var colTableOid = column.Org_TableOid;
      lock (SyncRoot)
      {
        return CachedUpdateItems.ToList().Find(table =>
        {
          if (!string.IsNullOrWhiteSpace(colTableOid) && colTableOid != "0")
          {
            return table.Oid == colTableOid;
          }

          if (string.IsNullOrWhiteSpace(colSchema))
          {
            if (table.Name.ToLower() == colTable)
              return true;
          }
          else if (table.Schema.ToLower() == colSchema && table.Name.ToLower() == colTable)
          {
            return true;
          }
          return false;
        });
      }
    }

    private List<SQLItem> SnapshotCachedUpdateItems()
    {
      lock (SyncRoot)
      {
        return CachedUpdateItems.ToList();
      }
    }

    private long CurrentVersion()
    {
      lock (SyncRoot)
      {
        return Version;
      }
    }

    /// <summary>
    /// Returns each resolved table once, in order of first appearance, and counts every column
    /// whose table cannot be resolved.
    /// </summary>
    private List<SQLItem> ResolveItemsForColumns(List<ColumnInterface> columns, RestorePlan plan)
    {
      var result = new List<SQLItem>();
      foreach (var column in columns)
      {
        var item = ResolveItemForColumn(column);
        if (item == null)
        {
          plan.UnknownTableColumns++;
          continue;
        }

        if (!result.Contains(item))
        {
          result.Add(item);
        }
      }

      return result;
    }

    /// <summary>
    /// A table found through DatabaseSv is cached for later lookups. With no DatabaseSv set, only
    /// cached tables can be found.
    /// </summary>
    private SQLItem ResolveItemForColumn(ColumnInterface column)
    {
      var cached = FindItemFromCache(column);
      if (cached != null)
      {
        return cached;
      }

      var result = DatabaseSv?.GetQueryTable(column);
      var item = result?.Table;
      if (item == null)
      {
        return null;
      }

      lock (SyncRoot)
      {
        if (!CachedUpdateItems.Contains(item))
        {
          CachedUpdateItems.Add(item);
        }
      }

      return item;
    }

    /// <summary>
    /// Works on a copy of the dirty rows. If taking the copy throws, the table is treated as having
    /// none and is skipped by the caller.
    /// </summary>
    private static List<RowInterface> SnapshotDirtyRows(SQLItem item)
    {
      try
      {
        return item.WillUpdateRows.ToList();
      }
      catch
      {
        return [];
      }
    }

    /// <summary>
    /// Keeps every key column when there are at most eight. Otherwise it prefers columns that are
    /// non-empty in some dirty row, then samples first, last, middle and quarter positions and
    /// fills up from the start. For example, 20 non-empty columns n0 to n19 give n0, n19, n10, n5,
    /// n15, n1, n2, n3.
    /// </summary>
    private static List<int> SelectPrefilterIndices(List<int> keyIndices, List<RowInterface> dirtyRows)
    {
      if (keyIndices.Count <= MaxPrefilterColumns)
      {
        return keyIndices;
      }

      var nonEmpty = keyIndices.Where(index => dirtyRows.Any(row => !string.IsNullOrEmpty(row.Raw(index)))).ToList();
      if (nonEmpty.Count == 0)
      {
        nonEmpty = keyIndices;
      }

      if (nonEmpty.Count <= MaxPrefilterColumns)
      {
        return nonEmpty;
      }

      var selected = new List<int>();
      AddPrefilterIndex(selected, nonEmpty[0]);
      AddPrefilterIndex(selected, nonEmpty[nonEmpty.Count - 1]);
      AddPrefilterIndex(selected, nonEmpty[nonEmpty.Count / 2]);
      AddPrefilterIndex(selected, nonEmpty[nonEmpty.Count / 4]);
      AddPrefilterIndex(selected, nonEmpty[(nonEmpty.Count * 3) / 4]);

      foreach (var index in nonEmpty)
      {
        AddPrefilterIndex(selected, index);
        if (selected.Count >= MaxPrefilterColumns)
        {
          break;
        }
      }

      return selected;
    }

    private static void AddPrefilterIndex(List<int> indices, int index)
    {
      if (!indices.Contains(index))
      {
        indices.Add(index);
      }
    }

    private static bool TryAddRestoreAction(
      RestorePlan plan,
      SQLItem item,
      RowInterface row,
      List<RowInterface> dirtyRows,
      List<int> keyIndices,
      List<int> prefilterIndices,
      bool hasPrimary)
    {
      // Each requested row yields at most one action per table, because the loop returns on the
      // first dirty row that matches on identity. The cheap prefilter runs before the full
      // SameIdentity check.
      foreach (var dirtyRow in dirtyRows)
      {
        plan.PrefilterCompareCount++;
        if (!RowsMatch(row, dirtyRow, prefilterIndices))
        {
          plan.PrefilterRejectedRows++;
          continue;
        }

        // The limit is checked before counting, so at most MaxNoPrimaryExactComparesPerPlan exact
        // compares run across the whole plan for tables without a primary key.
        if (!hasPrimary && plan.NoPrimaryExactCompareCount >= MaxNoPrimaryExactComparesPerPlan)
        {
          plan.BudgetExceeded = true;
          return false;
        }

        plan.ExactCompareCount++;
        if (!hasPrimary)
        {
          plan.NoPrimaryExactCompareCount++;
        }

        if (MongoDocumentShape.SameIdentity(dirtyRow, row, keyIndices))
        {
          plan.Actions.Add(new RestoreAction(item, row));
          plan.MatchedRows++;
          return true;
        }
      }

      return true;
    }

    /// <summary>
    /// Compares raw values by ordinal string equality at the given positions only. An empty index
    /// list matches every pair.
    /// </summary>
    private static bool RowsMatch(RowInterface row, RowInterface dirtyRow, List<int> indices)
    {
      foreach (var index in indices)
      {
        if (dirtyRow.Raw(index) != row.Raw(index))
        {
          return false;
        }
      }

      return true;
    }
  }
}
