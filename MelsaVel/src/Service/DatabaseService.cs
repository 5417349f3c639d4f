/*
 * Keeps undo and redo history for pending, uncommitted edits: item-level changes (create, clone,
 * rename, primary key), multi-item deletes and truncates, cell edits on rows, and column-position
 * changes in structure views. An AddUndoStack overload records each change on the undo stack and
 * clears the redo stack. Undo pops an entry, applies its stored state and pushes a snapshot of the
 * state it replaced onto the redo stack; Redo does the same in the other direction, so the two
 * stacks keep trading inverse entries. Group entries are replayed member by member, and the
 * entries this produces are folded back into one group by PushGroup. RetireCommittedRows removes
 * history that refers to rows which have been committed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Newtonsoft.Json;
using MelsaVel;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Service
{
    public partial class DatabaseService : IUndoRedo, PluginDelegate
    {
        /// <summary>
        /// Volatile so a write from one thread is seen by reads on another without a lock.
        /// </summary>
        private volatile bool transferStopped = false;

        private bool isTransferConnection = false;

        private Task TransferCancellation = null;

        private string TransferCancelQuery;

        private DatabaseService.QueryResponseWatch queryResponseWatch;

        private DatabaseInterface driver;

        public Connection connection;

        /// <summary>
        /// Volatile for the same cross-thread visibility as transferStopped.
        /// </summary>
        private volatile bool isShutdown = false;

        private volatile bool isDisconnected = false;

        public bool IsSchemaInfoUpdated = false;

        private ConnectionParams p;

        private SSH ssh;

        private System.Timers.Timer timer;

        private bool connectsWithFormPasswords;

        /// <summary>
        /// Native SQLite entry point that asks a running operation on the given connection handle
        /// to stop; Cdecl matches how the library exports it.
        /// </summary>
        [DllImport("arm64\\sqlite3.dll", CallingConvention=CallingConvention.Cdecl)]
        private static extern void sqlite3_interrupt(IntPtr database);

        /// <summary>
        /// Optional. Every use goes through a null-conditional call, so when it is unset, snapshots
        /// carry null metadata and restores skip the cell-history step.
        /// </summary>
        internal ICellHistoryExtension CellHistoryExtension { get; set; }

        /// <summary>
        /// Raised by ApplyEditRowUndoRedo after a cell value is written back, with the column
        /// already resolved against the row's document shape.
        /// </summary>
        internal event Action<SQLItem, RowInterface, ColumnInterface> MongoCellChanged;

        internal void NotifyMongoCellChanged(SQLItem item, RowInterface row, ColumnInterface column) =>
            MongoCellChanged?.Invoke(item, row, column);

        public event UndoRedoUIEventHandler Refresh;

        public event UndoRedoUIEventHandler PendingChangeAdded;

        public event EventHandler EnableDisableUndoRedoFeature;
        
        /// <summary>
        /// Empties both stacks and notifies listeners. ClearUnRedo, by contrast, clears only the
        /// undo stack and raises nothing.
        /// </summary>
        public void DiscardUndoRedoStacks()
        {
            this._UndoActionsCollection.Clear();
            this._RedoActionsCollection.Clear();
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        /// <summary>
        /// Rebuilds both stacks so that no entry still points at a row in the committed set.
        /// Undoing such an entry would revert data that is no longer pending.
        /// </summary>
        internal void RetireCommittedRows(HashSet<RowInterface> rows)
        {
            this._UndoActionsCollection = Retire(this._UndoActionsCollection, rows);
            this._RedoActionsCollection = Retire(this._RedoActionsCollection, rows);
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        /// <summary>
        /// Builds and returns a new stack and leaves the argument untouched, so callers must assign
        /// the result back, as RetireCommittedRows does.
        /// </summary>
        private static Stack<IChangeObject> Retire(Stack<IChangeObject> stack, HashSet<RowInterface> rows)
        {
            // A stack enumerates from the top, so the kept entries are pushed back bottom first to
            // keep their order.
            var kept = new Stack<IChangeObject>();
            foreach (IChangeObject change in stack.Reverse())
            {
                // Null means every row this entry touched has been committed, so the whole entry
                // is dropped.
                IChangeObject remaining = RetireChange(change, rows);
                if (remaining != null)
                {
                    kept.Push(remaining);
                }
            }
            return kept;
        }

        /// <summary>
        /// Row entries are dropped whole. Multi-row entries are trimmed: with three rows of which
        /// one is committed, a new entry with the other two is returned; with none committed, the
        /// same instance comes back; with all committed, null. Groups are rebuilt from their
        /// surviving members and vanish when empty. A structure-position entry is dropped whole as
        /// soon as any one of its rows is committed. Other kinds, such as item changes, are kept
        /// unchanged.
        /// </summary>
        private static IChangeObject RetireChange(IChangeObject change, HashSet<RowInterface> rows)
        {
            switch (change)
            {
                case RowChangeObject row:
                    return row.Row != null && rows.Contains(row.Row) ? null : change;
                case MultiRowsChangeObject multi:
                    // A null Objects list yields null here, which the next line treats as "keep
                    // the entry unchanged".
                    var objects = multi.Objects?.Where(o => o.Row == null || !rows.Contains(o.Row)).ToList();
                    if (objects == null || objects.Count == multi.Objects.Count) return change;
                    return objects.Count == 0 ? null : new MultiRowsChangeObject(objects, multi.Action);
                case GroupChangeObject group:
                    var changes = group.Changes.Select(c => RetireChange(c, rows)).Where(c => c != null).ToList();
                    return changes.Count == 0 ? null : new GroupChangeObject(changes);
                case StructurePositionChangeObject position:
                    return position.Rows != null && position.Rows.Any(state => state.Row != null && rows.Contains(state.Row)) ? null : change;
                default:
                    return change;
            }
        }

        /// <summary>
        /// Pops and undoes up to level entries. If the stack is empty at the start of a step, the
        /// method returns at once, and EnableDisableUndoRedoFeature is not raised on that path.
        /// With level 3 and two entries, both are undone and the third step returns. A level of 0
        /// only raises the event.
        /// </summary>
        public void Undo(int level = 1)
        {
            for (int i = 1; i <= level; i++)
            {
                if (this._UndoActionsCollection.Count == 0)
                {
                    return;
                }
                IChangeObject dataObject = this._UndoActionsCollection.Pop();
                UndoChange(dataObject);
            }
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        /// <summary>
        /// Each handler applies one entry and pushes its inverse onto the redo stack. The type
        /// checks are separate ifs rather than else-ifs; an entry matching none of them still
        /// triggers Refresh but leaves nothing on the redo stack.
        /// </summary>
        private void UndoChange(IChangeObject undo)
        {
            if (undo is GroupChangeObject group)
            {
                // Records the redo stack's height so that the inverses pushed by the members can
                // be collected afterwards. Example: if the height is 4 and the group has three
                // members, it becomes 7, and PushGroup folds the top three back into one entry,
                // leaving 5.
                int redoMark = this._RedoActionsCollection.Count;
                foreach (IChangeObject change in group.Changes)
                {
                    UndoChange(change);
                }
                // PushGroup pops from the top, so the new group lists its members in the reverse
                // of the order they were undone. Redo therefore replays them in the opposite
                // order, which is what reversing a sequence of steps needs.
                PushGroup(this._RedoActionsCollection, redoMark);
                // A group raises no Refresh of its own; each member already raised one during the
                // recursive calls.
                return;
            }
            if (undo is ItemChangeObject itemChange)
            {
                UndoItemChange(itemChange);
            }
            if (undo is MultiItemsChangeObject multiItemsChange)
            {
                UndoMultiItemChange(multiItemsChange);
            }
            if (undo is RowChangeObject rowChange)
            {
                UndoRowChange(rowChange);
            }
            if (undo is MultiRowsChangeObject multiRowChange)
            {
                UndoMultiRowsChange(multiRowChange);
            }
            if (undo is StructurePositionChangeObject structurePosition)
            {
                UndoStructurePositionChange(structurePosition);
            }
            if (undo is StateChangeObject state)
            {
                // Whatever Restore returns becomes the redo entry.
                this._RedoActionsCollection.Push(state.Restore());
            }
            Refresh?.Invoke(undo);
        }

        /// <summary>
        /// Mirror of Undo: same early return when the stack empties, and the event is raised only
        /// when the loop finishes.
        /// </summary>
        public void Redo(int level = 1)
        {
            for (int i = 1; i <= level; i++)
            {
                if (this._RedoActionsCollection.Count == 0)
                {
                    return;
                }
                IChangeObject dataObject = this._RedoActionsCollection.Pop();
                RedoChange(dataObject);
            }
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        private void RedoChange(IChangeObject redo)
        {
            if (redo is GroupChangeObject group)
            {
                // Same height-mark technique as UndoChange, applied here to the undo stack.
                int undoMark = this._UndoActionsCollection.Count;
                foreach (IChangeObject change in group.Changes)
                {
                    RedoChange(change);
                }
                PushGroup(this._UndoActionsCollection, undoMark);
                return;
            }
            if (redo is ItemChangeObject itemChange)
            {
                RedoItemChange(itemChange);
            }
            if (redo is MultiItemsChangeObject multiItemsChange)
            {
                RedoMultiItemsChange(multiItemsChange);
            }
            if (redo is RowChangeObject rowChange)
            {
                RedoRowChange(rowChange);
            }
            if (redo is MultiRowsChangeObject multiRowChange)
            {
                RedoMultiRowsChange(multiRowChange);
            }
            if (redo is StructurePositionChangeObject structurePosition)
            {
                RedoStructurePositionChange(structurePosition);
            }
            if (redo is StateChangeObject state)
            {
                this._UndoActionsCollection.Push(state.Restore());
            }
            Refresh?.Invoke(redo);
        }

        /// <summary>
        /// Pops every entry above mark into one GroupChangeObject, top entry first. A single entry
        /// also becomes a group of one. If nothing sits above the mark, nothing is pushed.
        /// </summary>
        private static void PushGroup(Stack<IChangeObject> stack, int mark)
        {
            List<IChangeObject> changes = new List<IChangeObject>();
            while (stack.Count > mark)
            {
                changes.Add(stack.Pop());
            }
            if (changes.Count > 0)
            {
                stack.Push(new GroupChangeObject(changes));
            }
        }

        /// <summary>
        /// Read before a multi-step operation to get the mark that is later passed to
        /// GroupUndoStack.
        /// </summary>
        public int UndoStackCount
        {
            get
            {
                return this._UndoActionsCollection.Count;
            }
        }

        // Combine the changes recorded since 'mark' into one group so a
        // multi-step query can be undone or redone with a single step.
        public void GroupUndoStack(int mark)
        {
            // Fewer than two entries since the mark leave nothing to merge. Example: mark 5 and
            // count 6 leaves the single entry as it is; count 8 folds three entries into one and
            // the count becomes 6. A count below the mark gives a negative difference and also
            // returns.
            if (this._UndoActionsCollection.Count - mark < 2)
            {
                return;
            }

            PushGroup(this._UndoActionsCollection, mark);
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        /// <summary>
        /// Every recording overload clears the redo stack, because redo entries belong to the
        /// branch of history that the new edit has just replaced.
        /// </summary>
        public void AddUndoStack(ItemChangeObject dataObject)
        {
            this._UndoActionsCollection.Push(dataObject);
            this._RedoActionsCollection.Clear();
            this.PendingChangeAdded?.Invoke(dataObject);
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        public void AddUndoStack(StateChangeObject dataObject)
        {
            this._UndoActionsCollection.Push(dataObject);
            this._RedoActionsCollection.Clear();
            this.PendingChangeAdded?.Invoke(dataObject);
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        public void AddUndoStack(SQLItem item, ActionType action)
        {
            // The item's current Name is stored as TableName. For a Rename undo, this is the name
            // passed to UpdateName, and -1 marks the list position as unknown.
            ItemChangeObject dataObject = new ItemChangeObject(item, action, -1, item.Name, null);
            this._UndoActionsCollection.Push(dataObject);
            this._RedoActionsCollection.Clear();
            this.PendingChangeAdded?.Invoke(dataObject);
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        public void AddUndoStack(List<SQLItem> items, ActionType type)
        {
            // Each item gets index -1. If a Delete is undone before any redo has stored a real
            // position, AddCreateTableRedo clamps -1 to 0, so a pending item goes back at the
            // front of its list.
            List<ItemChangeObject> array = items.Select<SQLItem, ItemChangeObject>((SQLItem item) => {
                return new ItemChangeObject(item, type, -1, null, null);
            }).ToList<ItemChangeObject>();
            MultiItemsChangeObject dataObject = new MultiItemsChangeObject(array, type);
            this._UndoActionsCollection.Push(dataObject);
            this._RedoActionsCollection.Clear();
            this.PendingChangeAdded?.Invoke(dataObject);
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        public void AddUndoStack(SQLItem item, RowType rowType, RowInterface row, ColumnInterface column, ActionType action)
        {
            string value;
            string constant;
            bool restoreOriginal;
            object metadata;
            bool hexValue;
            // The snapshot is the cell as it stands at the moment of the call, and it is what undo
            // writes back.
            this.CaptureEditSnapshot(row, column, out value, out constant, out restoreOriginal, out metadata, out hexValue);
            RowChangeObject dataObject = new RowChangeObject(item, rowType, row, column, action, value, constant, -1, restoreOriginal, metadata, hexValue);
            this._UndoActionsCollection.Push(dataObject);
            this._RedoActionsCollection.Clear();
            this.PendingChangeAdded?.Invoke(dataObject);
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        public void AddStructurePositionUndoStack(SQLItem item, RowInterface activeRow)
        {
            // The structure rows whose positions can change together: the active row, rows with
            // AfterColumn set, and rows whose ordinal_position has been edited. Matching is by
            // reference.
            List<RowInterface> rows = Enumerable.ToList<RowInterface>(
                Enumerable.Where<RowInterface>(
                    item.CachedStructure,
                    (RowInterface row) => object.ReferenceEquals(row, activeRow) || row.AfterColumn != null || row.IsModified("ordinal_position")));
            // The active row is added if it was not in CachedStructure, so its own position is
            // always part of the snapshot.
            if (!Enumerable.Any<RowInterface>(rows, (RowInterface row) => object.ReferenceEquals(row, activeRow)))
            {
                rows.Add(activeRow);
            }

            StructurePositionChangeObject dataObject = CaptureStructurePositionChange(item, rows);
            this._UndoActionsCollection.Push(dataObject);
            this._RedoActionsCollection.Clear();
            this.PendingChangeAdded?.Invoke(dataObject);
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        public void AddUndoStack(SQLItem item, RowType rowType, List<RowInterface> rows, ColumnInterface column, List<int> indexes, ActionType action)
        {
            List<RowChangeObject> array = new List<RowChangeObject>();
            for (int i = 0; i < rows.Count; i++)
            {
                RowInterface row = rows[i];
                // indexes is paired with rows by position. With three rows and two indexes, the
                // third row gets -1.
                int tableIndex = i < indexes.Count ? indexes[i] : -1;
                this.CaptureEditSnapshot(row, column, out string value, out string constant, out bool restoreOriginal, out object metadata, out bool hexValue);
                array.Add(new RowChangeObject(item, rowType, row, column, action, value, constant, tableIndex, restoreOriginal, metadata, hexValue));
            }

            MultiRowsChangeObject dataObject = new MultiRowsChangeObject(array, action);
            this._UndoActionsCollection.Push(dataObject);
            this._RedoActionsCollection.Clear();
            this.PendingChangeAdded?.Invoke(dataObject);
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        /// <summary>
        /// Each tuple may name a different item and column, so one undo step can span several
        /// grids. An empty list records nothing and raises no events.
        /// </summary>
        public void AddUndoStack(IReadOnlyList<(SQLItem Item, RowType RowType, RowInterface Row, ColumnInterface Column)> changes, ActionType action)
        {
            if (changes.Count == 0)
            {
                return;
            }

            List<RowChangeObject> conversions = new List<RowChangeObject>(changes.Count);
            foreach ((SQLItem Item, RowType RowType, RowInterface Row, ColumnInterface Column) in changes)
            {
                this.CaptureEditSnapshot(Row, Column, out string value, out string constant, out bool restoreOriginal,
                    out object cellMetadata, out bool hexValue);
                conversions.Add(new RowChangeObject(Item, RowType, Row, Column, action, value, constant, -1,
                    restoreOriginal, cellMetadata, hexValue));
            }

            MultiRowsChangeObject dataObject = new MultiRowsChangeObject(conversions, action);
            this._UndoActionsCollection.Push(dataObject);
            this._RedoActionsCollection.Clear();
            this.PendingChangeAdded?.Invoke(dataObject);
            this.EnableDisableUndoRedoFeature?.Invoke(null, null);
        }

        /// <summary>
        /// Clears only the undo stack. The redo stack stays as it is, and no event is raised.
        /// </summary>
        public void ClearUnRedo()
        {
            this._UndoActionsCollection.Clear();
        }

        /// <summary>
        /// Each case applies the inverse of the recorded item change and pushes a redo entry
        /// holding the state it replaced. Actions not listed are popped with no redo entry.
        /// </summary>
        private void UndoItemChange(ItemChangeObject undo)
        {
            int tableIndex;
            string newName;
            SQLItem item = undo.Item;
            switch (undo.Action)
            {
                case ActionType.Add:
                    {
                        // The returned index is where the pending item sat in its list, so redo
                        // can put it back in the same place.
                        tableIndex = this.AddCreateTableUndo(undo);
                        this._RedoActionsCollection.Push(new ItemChangeObject(item, undo.Action, tableIndex, null, null));
                        break;
                    }
                case ActionType.Clone:
                    {
                        this.AddCloneTableUndo(undo);
                        this._RedoActionsCollection.Push(new ItemChangeObject(item, undo.Action, -1, null, null));
                        break;
                    }
                case ActionType.Rename:
                    {
                        newName = this.AddRenameTableUndoRedo(undo);
                        this._RedoActionsCollection.Push(new ItemChangeObject(item, undo.Action, -1, newName, null));
                        break;
                    }
                case ActionType.Primary:
                    {
                        tableIndex = -1;
                        List<string> lastUpdatedPrimaries = this.AddUpdateTableUndoRedo(undo);
                        this._RedoActionsCollection.Push(new ItemChangeObject(item, undo.Action, tableIndex, null, lastUpdatedPrimaries));
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        private void RedoItemChange(ItemChangeObject redo)
        {
            string name;
            SQLItem item = redo.Item;
            switch (redo.Action)
            {
                case ActionType.Add:
                    {
                        this.AddCreateTableRedo(redo);
                        // The index is stored as -1 because the next undo recomputes the position
                        // from the list itself.
                        this._UndoActionsCollection.Push(new ItemChangeObject(item, redo.Action, -1, null, null));
                        break;
                    }
                case ActionType.Clone:
                    {
                        this.AddCloneTableRedo(redo);
                        this._UndoActionsCollection.Push(new ItemChangeObject(item, redo.Action, -1, null, null));
                        break;
                    }
                case ActionType.Rename:
                    {
                        name = this.AddRenameTableUndoRedo(redo);
                        this._UndoActionsCollection.Push(new ItemChangeObject(item, redo.Action, -1, name, null));
                        break;
                    }
                case ActionType.Primary:
                    {
                        List<string> lastUpdatedPrimaries = this.AddUpdateTableUndoRedo(redo);
                        this._UndoActionsCollection.Push(new ItemChangeObject(item, redo.Action, -1, null, lastUpdatedPrimaries));
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Marks the item for deletion. A pending, not-yet-created item (WillInsert) is also
        /// removed from the first of Tables, Functions or Sequences that holds it, and its position
        /// is returned. The result is 0 if the item is not pending or is in none of these lists.
        /// </summary>
        private int AddCreateTableUndo(ItemChangeObject dataObject)
        {
            SQLItem item = dataObject.Item;
            int index = 0;
            item.WillDelete = true;
            if (item.WillInsert)
            {
                int tableIndex = this.Tables.IndexOf(item);
                if (tableIndex >= 0 && tableIndex < this.Tables.Count)
                {
                    index = tableIndex;
                    this.Tables.RemoveAt(tableIndex);
                }
                else
                {
                    int functionIndex = this.Functions.IndexOf(item);
                    if (functionIndex < 0 || functionIndex >= this.Functions.Count)
                    {
                        int sequenceIndex = this.Sequences.IndexOf(item);
                        if (sequenceIndex >= 0 && sequenceIndex < this.Sequences.Count)
                        {
                            index = sequenceIndex;
                            this.Sequences.RemoveAt(sequenceIndex);
                        }
                    }
                    else
                    {
                        index = functionIndex;
                        this.Functions.RemoveAt(functionIndex);
                    }
                }
            }
            return index;
        }

        private void AddCreateTableRedo(ItemChangeObject dataObject)
        {
            SQLItem item = dataObject.Item;
            item.WillDelete = false;
            if (item.WillInsert)
            {
                // The list is chosen by Type: "function" or "procedure" go to Functions,
                // "sequence" to Sequences, and anything else to Tables.
                List<SQLItem> tables = (item.Type == "function" || item.Type == "procedure" ? this.Functions : (item.Type == "sequence" ? this.Sequences : this.Tables));
                // Clamps the stored index into the list's current range. With three entries, 7
                // becomes 3 (append) and -1 becomes 0.
                int index = Math.Max(0, Math.Min(tables.Count, dataObject.TableIndex));
                tables.Insert(index, item);
            }
        }

        private void AddCloneTableUndo(ItemChangeObject dataObject)
        {
            // false makes MakeClone undo the clone, using the clone flags stored on the item.
            dataObject.Item.MakeClone(false, dataObject.Item.WillCloneWithData, dataObject.Item.WillCloneWithName);
        }

        private void AddCloneTableRedo(ItemChangeObject dataObject)
        {
            dataObject.Item.MakeClone(true, dataObject.Item.WillCloneWithData, dataObject.Item.WillCloneWithName);
        }

        /// <summary>
        /// Swaps names: the stored TableName is applied, and the name being replaced is returned
        /// for the opposite entry. With EditedName "orders_new" and TableName "orders", the item
        /// becomes "orders" and the next entry carries "orders_new", so replaying it renames the
        /// item back.
        /// </summary>
        private string AddRenameTableUndoRedo(ItemChangeObject dataObject)
        {
            string editedName = dataObject.Item.EditedName;
            dataObject.Item.UpdateName(dataObject.TableName);
            return editedName;
        }

        /// <summary>
        /// Same swap as the rename, applied to the list of primary key columns.
        /// </summary>
        private List<string> AddUpdateTableUndoRedo(ItemChangeObject dataObject)
        {
            List<string> editedPrimary = dataObject.Item.EditedPrimary;
            dataObject.Item.UpdatePrimary(dataObject.TablePrimary);
            return editedPrimary;
        }

        private void UndoMultiItemChange(MultiItemsChangeObject undo)
        {
            if (undo.Action == ActionType.Delete)
            {
                foreach (ItemChangeObject obj in undo.Objects)
                {
                    // Undoing a delete reuses the create-redo path: it clears WillDelete and puts
                    // pending items back at their stored index.
                    this.AddCreateTableRedo(obj);
                }
                // The redo entry shares the same Objects list, so the indexes it carries are the
                // ones that were used here.
                this._RedoActionsCollection.Push(new MultiItemsChangeObject(undo.Objects, undo.Action));
                return;
            }
            
            if (undo.Action == ActionType.Truncate)
            {
                this.AddTruncateTablesUndo(undo);
                this._RedoActionsCollection.Push(new MultiItemsChangeObject(undo.Objects, undo.Action));
            }
        }

        private void RedoMultiItemsChange(MultiItemsChangeObject redo)
        {
            if (redo.Action == ActionType.Delete)
            {
                // ToList forces the lazy Select at once, so each item is removed here and its
                // fresh position is stored for the next undo to reinsert at.
                List<ItemChangeObject> array = redo.Objects.Select<ItemChangeObject, ItemChangeObject>((ItemChangeObject obj) => {
                    return new ItemChangeObject(obj.Item, redo.Action, this.AddCreateTableUndo(obj), null, null);
                }).ToList<ItemChangeObject>();
                this._UndoActionsCollection.Push(new MultiItemsChangeObject(array, redo.Action));
                return;
            }
            if (redo.Action == ActionType.Truncate)
            {
                this.AddTruncateTablesRedo(redo);
                this._UndoActionsCollection.Push(new MultiItemsChangeObject(redo.Objects, redo.Action));
            }
        }

        private void AddTruncateTablesUndo(MultiItemsChangeObject dataObject)
        {
            foreach (ItemChangeObject itemChangeObject in dataObject.Objects)
            {
                itemChangeObject.Item.WillTruncate = false;
            }
        }

        private void AddTruncateTablesRedo(MultiItemsChangeObject dataObject)
        {
            foreach (ItemChangeObject itemChangeObject in dataObject.Objects)
            {
                itemChangeObject.Item.WillTruncate = true;
            }
        }

        /// <summary>
        /// Only Modified entries are replayed. Other row actions are popped with no redo entry
        /// pushed.
        /// </summary>
        private void UndoRowChange(RowChangeObject undo)
        {
            ActionType action = undo.Action;
            if (action != ActionType.Modified)
            {
                return;
            }
            (RowInterface row, string value, string constant, bool restoreOriginal, object metadata, bool hexValue) = this.AddEditRowUndoRedo(undo);
            this._RedoActionsCollection.Push(new RowChangeObject(undo.Item, undo.RowType, row, undo.Column, undo.Action, value, constant, -1, restoreOriginal, metadata, hexValue));
        }

        private void RedoRowChange(RowChangeObject redo)
        {
            ActionType action = redo.Action;
            if (action != ActionType.Modified)
            {
                return;
            }
            (RowInterface row, string value, string constant, bool restoreOriginal, object metadata, bool hexValue) = this.AddEditRowUndoRedo(redo);
            this._UndoActionsCollection.Push(new RowChangeObject(redo.Item, redo.RowType, row, redo.Column, redo.Action, value, constant, -1, restoreOriginal, metadata, hexValue));
        }

        private (RowInterface Row, string Value, string Constant, bool RestoreOriginal, object Metadata, bool HexValue) AddEditRowUndoRedo(RowChangeObject dataObject)
        {
            // RowForUndo maps the stored row to the row the item now holds for this row type. The
            // edit is applied to that row, which is then registered as pending so a later commit
            // includes it.
            RowInterface theRow = dataObject.Item.RowForUndo(dataObject.Row, dataObject.RowType);
            (RowInterface Row, string Value, string Constant, bool RestoreOriginal, object Metadata, bool HexValue) savedState = this.ApplyEditRowUndoRedo(dataObject, theRow);
            RegisterEditedRows(dataObject.Item, dataObject.RowType, new RowInterface[] { theRow });
            return savedState;
        }

        /// <summary>
        /// Snapshots the cell before overwriting it, so the returned tuple is the inverse entry for
        /// the other stack. With a null column, nothing is written or registered, and the tuple
        /// holds defaults.
        /// </summary>
        private (RowInterface Row, string Value, string Constant, bool RestoreOriginal, object Metadata, bool HexValue) ApplyEditRowUndoRedo(RowChangeObject dataObject,
            RowInterface theRow)
        {
            string value = null;
            string constant = null;
            bool restoreOriginal = false;
            object metadata = null;
            bool hexValue = false;
            ColumnInterface column = dataObject.Column;
            if (column != null)
            {
                if (MongoDocumentShape.TryGet(theRow, out MongoDocumentShape mongoDocument))
                {
                    // Document rows may hold the field under a different column object; the
                    // resolved one is used when it exists. ApplyCapturedEdit resolves the same
                    // way, so the snapshot and the write refer to the same column.
                    column = MongoDocumentShape.ResolveColumn(theRow, column) ?? column;
                }

                this.CaptureEditSnapshot(theRow, column, out value, out constant, out restoreOriginal, out metadata,
                    out hexValue);
                ApplyCapturedEdit(theRow, dataObject);
                NotifyMongoCellChanged(dataObject.Item, theRow, column);
            }
            return (theRow, value, constant, restoreOriginal, metadata, hexValue);
        }

        /// <summary>
        /// Records what is needed to put the cell back: its raw value, any constant, whether the
        /// edit is hex, and extension metadata. Hex is set only when the cell is modified and its
        /// edit is hex.
        /// </summary>
        private void CaptureEditSnapshot(RowInterface row, ColumnInterface column, out string value, out string constant, out bool restoreOriginal,
            out object metadata, out bool hexValue)
        {
            value = null;
            constant = null;
            restoreOriginal = false;
            metadata = column == null ? null : this.CellHistoryExtension?.Capture(row, column);
            hexValue = false;
            if (column == null)
            {
                return;
            }

            hexValue = row.IsModified(column.Index) && row.EditedIsHex(column.Index) == true;
            constant = row.Constant(column.Index);
            // An untouched large UTF-8 value is not copied. The flag tells ApplyCapturedEdit to
            // revert the column instead, and Value stays null.
            if (row is CompactRowData compactRow && compactRow.HasUnmodifiedLargeUtf8(column.Index))
            {
                restoreOriginal = true;
                return;
            }

            value = row.LastRaw(column.Index);
        }

        /// <summary>
        /// Picks the first matching form: a compact-row revert, then a non-empty constant, then a
        /// hex value, then the plain value. A recorded constant therefore takes precedence over
        /// Value. Cell metadata is restored after each write.
        /// </summary>
        private void ApplyCapturedEdit(RowInterface theRow, RowChangeObject dataObject)
        {
            if (dataObject.Column == null)
            {
                return;
            }

            ColumnInterface column = dataObject.Column;
            if (MongoDocumentShape.TryGet(theRow, out MongoDocumentShape mongoDocument))
            {
                column = MongoDocumentShape.ResolveColumn(theRow, column) ?? column;
            }

            if (dataObject.RestoreOriginal && theRow is CompactRowData compactRow)
            {
                compactRow.RevertColumn(column.Index);
                this.CellHistoryExtension?.Restore(theRow, column, dataObject.CellMetadata);
            }
            else if (!string.IsNullOrEmpty(dataObject.Constant))
            {
                theRow.UpdateConstant(dataObject.Constant, column.Index);
                this.CellHistoryExtension?.Restore(theRow, column, dataObject.CellMetadata);
            }
            else if (dataObject.HexValue)
            {
                theRow.UpdateHex(dataObject.Value, column.Index);
                this.CellHistoryExtension?.Restore(theRow, column, dataObject.CellMetadata);
            }
            else
            {
                theRow.Update(dataObject.Value, column.Index);
                this.CellHistoryExtension?.Restore(theRow, column, dataObject.CellMetadata);
            }
        }

        /// <summary>
        /// Distinct stops a row that appears twice from being registered twice. Rows still pending
        /// insert stay in the insert set instead of becoming updates; updates are registered in one
        /// batch.
        /// </summary>
        private static void RegisterEditedRows(SQLItem item, RowType rowType, IEnumerable<RowInterface> rows)
        {
            List<RowInterface> insertRows = new List<RowInterface>();
            List<RowInterface> updateRows = new List<RowInterface>();
            foreach (RowInterface row in rows.Distinct())
            {
                if (row.WillInsert)
                {
                    insertRows.Add(row);
                }
                else
                {
                    updateRows.Add(row);
                }
            }

            foreach (RowInterface row in insertRows)
            {
                item.AddInsertRows(rowType, row);
            }
            item.AddUpdateRows(updateRows, rowType);
        }

        /// <summary>
        /// Stores one state per distinct row (by reference) holding its ordinal_position raw value,
        /// constant and AfterColumn. Rows without an ordinal_position column are skipped. The
        /// item's display-order override is copied with ToList, or is null when absent.
        /// </summary>
        private static StructurePositionChangeObject CaptureStructurePositionChange(SQLItem item,
            IEnumerable<RowInterface> rows)
        {
            List<StructurePositionRowState> states = new List<StructurePositionRowState>();
            foreach (RowInterface row in rows)
            {
                if (states.Any(state => ReferenceEquals(state.Row, row)))
                {
                    continue;
                }

                ColumnInterface position = row.AllColumns.FirstOrDefault(column =>
                    column.Name == "ordinal_position");
                if (position != null)
                {
                    states.Add(new StructurePositionRowState(row, position, row.LastRaw(position.Index),
                        row.Constant(position.Index), row.AfterColumn));
                }
            }

            return new StructurePositionChangeObject(item, states,
                item.ColumnDisplayOrderOverride?.ToList());
        }

        private void UndoStructurePositionChange(StructurePositionChangeObject change)
        {
            IEnumerable<RowInterface> rows = change.Rows.Select(state => state.Row);
            // The current positions of the same rows must be captured before the stored change is
            // applied. Capturing afterwards would record the restored state, and redo would then
            // change nothing.
            StructurePositionChangeObject redo = CaptureStructurePositionChange(change.Item, rows);
            ApplyStructurePositionChange(change);
            this._RedoActionsCollection.Push(redo);
        }
    }
}
