/*
 * Records which tables of a DatabaseService have pending inserts, deletes or modifications, along
 * with the flags and column names that those pending edits touch. Capture filters the service's
 * tables and builds one DatabaseItemChangeSnapshot per matching item through FromItem. FromItem
 * copies the item's identity fields and sets the change flags first. It then collects column names
 * from column edits and from changed foreign keys into one case-insensitively de-duplicated list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Service
{
  /// <summary>
  /// A snapshot of the items that hold pending inserts, deletes or modifications,
  /// with the structural and relationship changes made to each of them.
  /// </summary>
  public sealed class DatabaseChangeFinalizeScope
  {
    public List<DatabaseItemChangeSnapshot> Items { get; } = new List<DatabaseItemChangeSnapshot>();
    public bool IsEmpty => Items.Count == 0;

    public static DatabaseChangeFinalizeScope Capture(DatabaseService databaseSv)
    {
      var scope = new DatabaseChangeFinalizeScope();
      // Items with no pending insert, delete or modification are left out, so a service with none
      // yields an empty scope whose IsEmpty is true.
      foreach (var item in databaseSv.Tables.Where(item => item.WillInsert || item.WillDelete || item.IsModified()))
      {
        scope.Items.Add(DatabaseItemChangeSnapshot.FromItem(item));
      }
      return scope;
    }
  }

  public sealed class DatabaseItemChangeSnapshot
  {
    public SQLItem Item { get; private set; }
    public string Oid { get; private set; } = "";
    public string Schema { get; private set; } = "";
    public string Name { get; private set; } = "";
    /// <summary>
    /// Falls back to the current Name, then to an empty string, when LastName is null.
    /// </summary>
    public string LastName { get; private set; } = "";
    public string Type { get; private set; } = "";
    public bool WasInsert { get; private set; }
    public bool WasDelete { get; private set; }
    public bool WasRename { get; private set; }
    public bool HasStructureChanges { get; private set; }
    public bool HasIndexChanges { get; private set; }
    public bool HasRelationshipChanges { get; private set; }
    public bool HasColumnDelete { get; private set; }
    public bool HasColumnNameChange { get; private set; }
    public List<string> ChangedColumns { get; } = new List<string>();

    /// <summary>
    /// Index-only changes leave this false, because HasIndexChanges is not part of the check.
    /// </summary>
    public bool AffectsRelations => WasInsert || WasDelete || WasRename || HasStructureChanges || HasRelationshipChanges;

    /// <summary>
    /// Builds a snapshot in two stages. The initializer sets flags from the item's pending
    /// collections, and the two collectors then fill ChangedColumns.
    /// </summary>
    public static DatabaseItemChangeSnapshot FromItem(SQLItem item)
    {
      var snapshot = new DatabaseItemChangeSnapshot
      {
        Item = item,
        Oid = item.Oid ?? "",
        Schema = item.Schema ?? "",
        Name = item.Name ?? "",
        LastName = item.LastName ?? item.Name ?? "",
        Type = item.GetTypeString(),
        WasInsert = item.WillInsert,
        WasDelete = item.WillDelete,
        WasRename = item.EditedName != null && item.EditedName != item.Name,
        HasStructureChanges = item.WillInsertColumns.Count > 0 || item.WillUpdateColumns.Count > 0,
        HasIndexChanges = item.WillInsertIndices.Count > 0 || item.WillUpdateIndices.Count > 0,
        HasRelationshipChanges = item.ForeignKeys.Any(key => key.WillInsert || key.WillDelete || key.EditedForeignKey != null)
      };

      // Both collectors append to the same list, so ChangedColumns holds inserted columns first,
      // then updated columns, then foreign-key columns, each keeping its first spelling.
      snapshot.CaptureStructureChanges(item);
      snapshot.CaptureRelationshipColumns(item);

      return snapshot;
    }

    private void CaptureStructureChanges(SQLItem item)
    {
      // Inserted columns are recorded under the name found by preferring the LastRaw values.
      foreach (var row in item.WillInsertColumns)
      {
        AddChangedColumn(ColumnName(row, true));
      }

      foreach (var row in item.WillUpdateColumns)
      {
        // The flags are OR-accumulated across rows, so once any updated column sets one, it stays
        // true for the whole item.
        HasColumnDelete |= row.WillDelete;
        HasColumnNameChange |= row.IsModified("column_name") || row.IsModified("name");
        // Both name lookups are added. A column whose two lookups differ contributes both names,
        // while identical names collapse to one entry through the de-duplication in
        // AddChangedColumn.
        AddChangedColumn(ColumnName(row, false));
        AddChangedColumn(ColumnName(row, true));
      }
    }

    private void CaptureRelationshipColumns(SQLItem item)
    {
      // Uses the same predicate as HasRelationshipChanges, so columns are collected exactly for
      // the keys that set that flag.
      foreach (var key in item.ForeignKeys.Where(key => key.WillInsert || key.WillDelete || key.EditedForeignKey != null))
      {
        foreach (var column in key.ChildColumns)
        {
          AddChangedColumn(column);
        }

        foreach (var column in key.ParentColumns)
        {
          AddChangedColumn(column);
        }

        // For an edited key, the edited version's child and parent columns are added as well, so
        // the list covers the columns on both sides of the edit.
        if (key.EditedForeignKey != null)
        {
          foreach (var column in key.EditedForeignKey.ChildColumns)
          {
            AddChangedColumn(column);
          }

          foreach (var column in key.EditedForeignKey.ParentColumns)
          {
            AddChangedColumn(column);
          }
        }
      }
    }

    /// <summary>
    /// Trims the name, drops blank or null names, and ignores names already present under a
    /// case-insensitive match. For example, adding "Id " and then "ID" leaves only "Id".
    /// </summary>
    private void AddChangedColumn(string name)
    {
      var trimmed = name?.Trim() ?? "";
      if (trimmed.Length == 0)
      {
        return;
      }

      if (ChangedColumns.Any(column => string.Equals(column, trimmed, StringComparison.OrdinalIgnoreCase)))
      {
        return;
      }

      ChangedColumns.Add(trimmed);
    }

    /// <summary>
    /// Looks up a column's name from the row. With preferLast false the order is
    /// Raw("column_name"), Raw("name"), LastRaw("column_name"), LastRaw("name"). With preferLast
    /// true, the two LastRaw lookups come first.
    /// </summary>
    private static string ColumnName(RowInterface row, bool preferLast)
    {
      if (!preferLast)
      {
        return FirstNotEmpty(row.Raw("column_name"), row.Raw("name"), row.LastRaw("column_name"), row.LastRaw("name"));
      }

      return FirstNotEmpty(row.LastRaw("column_name"), row.LastRaw("name"), row.Raw("column_name"), row.Raw("name"));
    }

    private static string FirstNotEmpty(params string[] values)
    {
      // Returns null when every value is null or whitespace, and AddChangedColumn then discards
      // that result.
      return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }
  }
}
