/*
 * Converts a metrics board document into the dictionary shape shown to agent tools, and turns an
 * agent's list of edit operations back into new settings and items. Positions cross that boundary
 * as whole grid cells of Grid points, measured from an Origin, which is the top-left of the union
 * of the item frames. Apply works on copies, runs the operations in order, and records every arrow
 * they create. Only after the last operation does it check those arrows, normalize the changed
 * items and collect overlap warnings. Any invalid input throws MetricsBoardFailure, so the caller
 * gets either the whole result or nothing. Arranged gives the same cell view to
 * MetricsBoardLayout.Arrange and converts the returned cells back into points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MelsaVel.Source.Windows.Metrics.Board;

/// <summary>
/// Shows a metrics board to the agent tools and applies the agent's operations to the
/// board's document.
///
/// Positions are grid cells counted from the board's top-left, with the same rounding on
/// the way in and out, so reading positions and writing them back leaves them unchanged.
/// </summary>
public static class MetricsBoardAgent
{
    /// <summary>
    /// Size of one grid cell in points; every cell/point conversion in this class divides or
    /// multiplies by it.
    /// </summary>
    private const double Grid = 30;

    /// <summary>Where the board's top-left is, in points.</summary>
    public readonly struct Origin
    {
        public Origin(double x, double top)
        {
            X = x;
            Top = top;
        }

        public double X { get; }
        public double Top { get; }
    }

    /// <summary>
    /// Takes the top-left of the smallest rectangle enclosing every item that has a frame, so cell
    /// (0, 0) is the board's top-left corner.
    /// </summary>
    public static Origin OriginOf(List<Dictionary<string, object?>> items)
    {
        var frames = items.Select(MetricsBoardStore.Frame).Where(frame => frame is not null).Select(frame => frame!.Value).ToList();
        // With no framed items (including an empty list) the origin is one cell in from the
        // corner, at (30, 30).
        if (frames.Count == 0) return new Origin(Grid, Grid);

        var union = frames[0];
        // Rect is a struct, so Union grows the local copy in place; the frames list itself is left
        // unchanged.
        foreach (var frame in frames.Skip(1)) union.Union(frame);
        return new Origin(union.Left, union.Top);
    }

    /// <summary>
    /// Settings are filled in for every setting key, whether or not the document stores it, and
    /// items are positioned before the origin is computed so unpositioned items also receive cells.
    /// </summary>
    public static Dictionary<string, object?> AgentBoard(string name, MetricsBoardDocument document)
    {
        var items = MetricsBoardStore.PlacingUnpositioned(document.Items);
        var origin = OriginOf(items);

        var settings = new Dictionary<string, object?>();
        foreach (var key in SettingKeys)
        {
            var field = MetricsBoardSchema.Board.First(candidate => candidate.Key == key);
            // A stored null counts as missing and falls back to the schema default; each key in
            // SettingKeys must appear in MetricsBoardSchema.Board, or First throws.
            settings[key] = document.Settings.TryGetValue(key, out var value) && value is not null ? value : field.DefaultValue;
        }

        var board = new Dictionary<string, object?>
        {
            ["board"] = name,
            ["settings"] = settings,
            ["items"] = items.Select(item => (object?)AgentItem(item, origin)).ToList(),
        };

        // The "other_items" and "other_items_note" keys only appear when the document has items of
        // types this code does not know.
        if (document.UnknownItems.Count > 0)
        {
            board["other_items"] = document.UnknownItems.Select(item => (object?)new Dictionary<string, object?>
            {
                // Only id and type are shown for these; a missing or null value becomes an empty
                // string.
                ["id"] = item.TryGetValue("id", out var id) ? id ?? "" : "",
                ["type"] = item.TryGetValue("type", out var type) ? type ?? "" : "",
            }).ToList();
            board["other_items_note"] = "Items from a newer MelsaVel: they can't be changed here.";
        }
        return board;
    }

    /// <summary>One item as the agent sees it: only its agent fields, with its position in
    /// grid cells and its arrows.</summary>
    public static Dictionary<string, object?> AgentItem(Dictionary<string, object?> item, Origin origin)
    {
        var type = MetricsBoardStore.Type(item);
        // Items of an unknown type are reduced to id and type, and their other fields are not
        // shown.
        if (!MetricsBoardSchema.IsKnownType(type))
            return new Dictionary<string, object?> { ["id"] = item.TryGetValue("id", out var id) ? id ?? "" : "", ["type"] = type };

        var agentItem = new Dictionary<string, object?>
        {
            ["id"] = MetricsBoardStore.Id(item),
            ["type"] = type,
        };
        foreach (var field in MetricsBoardSchema.Fields(type))
        {
            if (!field.IsAgentField) continue;
            // These four keys are built separately below: id and type come first, position is
            // converted to cells, and connections are rebuilt from the item's arrows.
            if (field.Key is "id" or "type" or "position" or "connections") continue;
            if (item.TryGetValue(field.Key, out var value) && value is not null) agentItem[field.Key] = value;
        }

        // Items without a frame get no "position" key at all.
        if (MetricsBoardStore.Frame(item) is { } frame)
            agentItem["position"] = Cells(frame, origin);

        var arrows = new List<object?>();
        foreach (var arrow in MetricsBoardStore.Arrows(item))
        {
            // Arrows whose target is not a string are left out; the source is implied by the item
            // that holds them.
            if (!arrow.TryGetValue("target", out var target) || target is not string targetID) continue;
            var entry = new Dictionary<string, object?> { ["target"] = targetID };
            foreach (var side in new[] { "source_side", "target_side" })
            {
                // A side is copied only when it is a string, so a malformed side is dropped rather
                // than shown.
                if (arrow.TryGetValue(side, out var value) && value is string cardinal) entry[side] = cardinal;
            }
            arrows.Add(entry);
        }
        // The "connections" key is omitted when no valid arrow remains, rather than sent as an
        // empty list.
        if (arrows.Count > 0) agentItem["connections"] = arrows;
        return agentItem;
    }

    private static int Round(double value)
    {
        // Midpoints round away from zero: 1.5 becomes 2 and -1.5 becomes -2. Position and Cells
        // both use this, so a cell value read back from Cells and written again lands on the same
        // cell.
        return (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Example with origin.X = 30: a frame with Left 75 and Width 100 gives x = Round(45 / 30 =
    /// 1.5) = 2 and w = Round(3.33) = 3.
    /// </summary>
    public static Dictionary<string, object?> Cells(Rect frame, Origin origin)
    {
        return new Dictionary<string, object?>
        {
            ["x"] = Round((frame.Left - origin.X) / Grid),
            ["y"] = Round((frame.Top - origin.Top) / Grid),
            ["w"] = Round(frame.Width / Grid),
            ["h"] = Round(frame.Height / Grid),
        };
    }

    /// <summary>
    /// Inverse of Cells for whole cells. With origin (30, 30), cell x = 2, y = 1 becomes the point
    /// (90, 60).
    /// </summary>
    public static Rect FrameOfCells(int x, int y, int w, int h, Origin origin)
    {
        return new Rect(origin.X + x * Grid, origin.Top + y * Grid, w * Grid, h * Grid);
    }

    // ------------------------------------------------------------------------------------
    // Arranging: the repair path for overlaps and messy placements, laying out the whole
    // board along its arrows.

    /// <summary>The items, laid out by <see cref="MetricsBoardLayout.Arrange"/>, with each
    /// moved item's new position in points.</summary>
    public static List<Dictionary<string, object?>> Arranged(List<Dictionary<string, object?>> items, MetricsBoardLayout.Direction direction)
    {
        // Unpositioned items are placed first so they take part in the layout, and the origin is
        // taken from the placed set.
        var items1 = MetricsBoardStore.PlacingUnpositioned(items);
        var origin = OriginOf(items1);

        var boxes = new List<MetricsBoardLayout.Node>();
        foreach (var item in items1)
        {
            var id = MetricsBoardStore.Id(item);
            // Items without an id or a frame are left out of the layout, and the final Select
            // returns them unchanged.
            if (id.Length == 0 || MetricsBoardStore.Frame(item) is not { } frame) continue;
            var cells = Cells(frame, origin);
            // Cells stores each value as a boxed int, so these casts unbox directly.
            boxes.Add(new MetricsBoardLayout.Node(id, (int)cells["w"]!, (int)cells["h"]!, (int)cells["x"]!, (int)cells["y"]!));
        }

        // Every arrow with a string target is passed on; whether its source or target is one of
        // the laid-out nodes is not checked here.
        var arrows = new List<(string Source, string Target)>();
        foreach (var item in items1)
        {
            var source = MetricsBoardStore.Id(item);
            foreach (var arrow in MetricsBoardStore.Arrows(item))
                if (arrow.TryGetValue("target", out var target) && target is string targetID) arrows.Add((source, targetID));
        }

        var positions = MetricsBoardLayout.Arrange(boxes, arrows, direction);
        var sizes = new Dictionary<string, (int W, int H)>();
        // When ids are duplicated, only the first node's size is kept.
        foreach (var node in boxes) if (!sizes.ContainsKey(node.Id)) sizes[node.Id] = (node.Width, node.Height);

        return items1.Select(item =>
        {
            var id = MetricsBoardStore.Id(item);
            // An item keeps its current dictionary when the layout gave it no cell, or when it has
            // no size or frame.
            if (!positions.TryGetValue(id, out var cell) || !sizes.TryGetValue(id, out var size)
                || MetricsBoardStore.Frame(item) is not { } existing) return item;

            // Only the cell position is used. The width and height stay at the existing frame's
            // exact points, so layout never resizes a box, even one whose size was rounded when
            // converted to cells.
            var frame = FrameOfCells(cell.X, cell.Y, size.W, size.H, origin);
            // The copy keeps every other field, so the input item dictionaries are not modified.
            return new Dictionary<string, object?>(item)
            {
                ["position"] = MetricsBoardStore.Position(new Rect(frame.X, frame.Y, existing.Width, existing.Height)),
            };
        }).ToList();
    }

    // ------------------------------------------------------------------------------------
    // Reading from a database: the agent proposes the SQL that fills a box.

    /// <summary>The queries that the operations' items or changed fields carry.</summary>
    public static List<string> Queries(List<Dictionary<string, object?>> operations)
    {
        var queries = new List<string>();
        foreach (var operation in operations)
        {
            // An "item" dictionary, as in add_item, takes precedence. "fields", as in update_item,
            // is consulted only when "item" is missing or is not a dictionary.
            var fields =
                operation.TryGetValue("item", out var item) && item is Dictionary<string, object?> itemFields ? itemFields
                : operation.TryGetValue("fields", out var changed) && changed is Dictionary<string, object?> changedFields ? changedFields
                : null;
            // Blank or whitespace-only queries and non-string query values are skipped.
            if (fields is not null && fields.TryGetValue("query", out var query) && query is string sql && !string.IsNullOrWhiteSpace(sql))
                queries.Add(sql);
        }
        return queries;
    }

    // ------------------------------------------------------------------------------------
    // Applying the agent's edits to the board: add, change, remove items and arrows, and
    // set the board's own switches — leaving everything the agent didn't ask about alone.

    public static readonly string[] OperationNames
        = { "add_item", "update_item", "remove_item", "connect", "disconnect", "set_settings" };

    /// <summary>
    /// Used both to build the settings shown to the agent and to limit which keys set_settings
    /// accepts.
    /// </summary>
    private static readonly string[] SettingKeys
        = { "is_locked", "is_show_grid", "is_show_connections" };

    /// <summary>For each colour field: the field holding its palette index, and the index
    /// written there when the colour is cleared.</summary>
    private static readonly Dictionary<string, (string Slot, int Clear)> ColorSlots = new()
    {
        ["color"] = ("color_index", 0),
        ["score_color"] = ("score_color_index", 1),
        ["detail_color"] = ("detail_color_index", 3),
    };

    /// <summary>The board's settings and items after the operations, the ids of the added
    /// items, and the warnings for the agent.</summary>
    public sealed class Applied
    {
        public Dictionary<string, object?> Settings { get; set; } = new();
        public List<Dictionary<string, object?>> Items { get; set; } = new();
        public List<string> Warnings { get; } = new();
        public List<string> AddedIDs { get; } = new();
    }

    /// <summary>
    /// Applies the operations to a copy of the document's settings and items.
    /// Any failure fails the whole edit.
    /// </summary>
    public static Applied Apply(List<Dictionary<string, object?>> operations, MetricsBoardDocument document)
    {
        // The lock is read from the document before any operation runs, so a set_settings in this
        // same list cannot unlock the board for its own edits.
        if (document.Settings.TryGetValue("is_locked", out var locked) && locked is bool and true)
            throw new MetricsBoardFailure("The board is locked. Ask the user to unlock it (the lock button in the board's toolbar).");
        if (operations.Count == 0) throw new MetricsBoardFailure("operations is empty.");

        // The origin is computed once, before any edits, so every position in this batch is read
        // against the same corner even after items move or are added.
        var origin = OriginOf(document.Items);
        var applied = new Applied
        {
            Settings = new Dictionary<string, object?>(document.Settings),
            Items = document.Items.Select(MetricsBoardStore.CopyItem).ToList(),
        };
        // Ids added or updated in this batch; only these items are normalized at the end and
        // included in overlap checks.
        var changedIDs = new HashSet<string>();
        // Arrows created in this batch, each with its operation path for the error message. They
        // are checked together once all operations have run, so an arrow may target an item added
        // by a later operation.
        var arrows = new List<(string Source, string Target, string Path)>();

        for (var index = 0; index < operations.Count; index++)
        {
            var operation = operations[index];
            var opName = operation.TryGetValue("op", out var raw) ? raw as string ?? "" : "";
            // For example, index 2 with op "connect" gives "operations[2] (connect)", the prefix
            // of every error and warning for that operation.
            var path = "operations[" + index + "] (" + (opName.Length == 0 ? "no op" : opName) + ")";

            switch (opName)
            {
                case "add_item":
                    var newItem = operation.TryGetValue("item", out var addFields) && addFields is Dictionary<string, object?> addDictionary
                        ? addDictionary
                        : throw new MetricsBoardFailure(path + ": needs an item object.");
                    // NewItem checks new ids against the items as they stand after earlier
                    // operations, so two adds in one batch cannot take the same id.
                    var item = NewItem(newItem, applied.Items, origin, path, applied.Warnings);
                    var itemID = MetricsBoardStore.Id(item);
                    applied.Items.Add(item);
                    applied.AddedIDs.Add(itemID);
                    changedIDs.Add(itemID);
                    // Arrows given inside the new item are recorded for the final check under this
                    // operation's path.
                    foreach (var addedTarget in Targets(item)) arrows.Add((itemID, addedTarget, path));
                    break;

                case "update_item":
                    // ExistingID has already confirmed that the id exists; FindIndex then picks
                    // the first item with it if ids repeat.
                    var updateID = ExistingID(operation.TryGetValue("id", out var updateRaw) ? updateRaw : null, applied.Items, path);
                    var fieldValues = operation.TryGetValue("fields", out var fieldsRaw) && fieldsRaw is Dictionary<string, object?> changed
                        ? changed
                        : throw new MetricsBoardFailure(path + ": needs a fields object.");
                    var updateIndex = applied.Items.FindIndex(candidate => MetricsBoardStore.Id(candidate) == updateID);
                    if (updateIndex < 0) throw new MetricsBoardFailure(path + ": no item has the id " + updateID + ".");
                    var updated = UpdatedItem(applied.Items[updateIndex], fieldValues, origin, path, applied.Warnings);
                    applied.Items[updateIndex] = updated;
                    changedIDs.Add(updateID);
                    // Arrows are re-checked only when this update replaced the item's connections.
                    if (fieldValues.ContainsKey("connections"))
                        foreach (var updatedTarget in Targets(updated)) arrows.Add((updateID, updatedTarget, path));
                    break;

                case "remove_item":
                    var removeID = ExistingID(operation.TryGetValue("id", out var removeRaw) ? removeRaw : null, applied.Items, path);
                    // Every item with this id is removed, and the removal is not recorded in
                    // changedIDs.
                    applied.Items.RemoveAll(candidate => MetricsBoardStore.Id(candidate) == removeID);
                    var dropped = 0;
                    foreach (var candidate in applied.Items)
                    {
                        // Each remaining item has its connections list rewritten without arrows to
                        // the removed id, and the dropped arrows are counted for the warning.
                        var all = MetricsBoardStore.Arrows(candidate);
                        var kept = all.Where(arrow => (arrow.TryGetValue("target", out var to) ? to as string : null) != removeID).ToList();
                        dropped += all.Count - kept.Count;
                        candidate["connections"] = kept.Cast<object?>().ToList();
                    }
                    // Arrows recorded earlier in this batch that point at the removed id remain in
                    // the arrows list, so the final check fails if their source still exists.
                    if (dropped > 0) applied.Warnings.Add("Removing " + removeID + " also removed " + dropped + " arrow(s) to it.");
                    break;

                case "connect":
                case "disconnect":
                    var source = ExistingID(operation.TryGetValue("source", out var sourceRaw) ? sourceRaw : null, applied.Items, path);
                    // The target is not checked here; a missing or unknown target fails in
                    // CheckArrows after all operations.
                    var target = operation.TryGetValue("target", out var targetRaw) ? targetRaw as string ?? "" : "";
                    var sourceIndex = applied.Items.FindIndex(candidate => MetricsBoardStore.Id(candidate) == source);
                    if (sourceIndex < 0) throw new MetricsBoardFailure(path + ": no item has the id " + source + ".");
                    var found = MetricsBoardStore.Arrows(applied.Items[sourceIndex]);
                    if (opName == "connect")
                    {
                        // A connect repeated for the same target does not add a second arrow, but
                        // it is still recorded for the final check.
                        if (!found.Any(arrow => (arrow.TryGetValue("target", out var to) ? to as string : null) == target))
                            found.Add(new Dictionary<string, object?> { ["source"] = source, ["target"] = target });
                        arrows.Add((source, target, path));
                    }
                    else
                    {
                        var before = found.Count;
                        found.RemoveAll(arrow => (arrow.TryGetValue("target", out var to) ? to as string : null) == target);
                        // Disconnecting an arrow that does not exist produces a warning rather
                        // than a failure.
                        if (found.Count == before) applied.Warnings.Add(path + ": there was no arrow from " + source + " to " + target + ".");
                    }
                    // The edited arrow list is written back as the item's connections in both
                    // cases.
                    applied.Items[sourceIndex]["connections"] = found.Cast<object?>().ToList();
                    break;

                case "set_settings":
                    var values = operation.TryGetValue("settings", out var settingsRaw) && settingsRaw is Dictionary<string, object?> settingsDictionary
                        ? settingsDictionary
                        : throw new MetricsBoardFailure(path + ": needs a settings object.");
                    foreach (var setting in values)
                    {
                        // Only the three keys in SettingKeys are accepted, and each must be a real
                        // boolean.
                        if (!SettingKeys.Contains(setting.Key))
                            throw new MetricsBoardFailure(path + ": " + setting.Key + " isn't a board setting; use " + string.Join(", ", SettingKeys) + ".");
                        if (setting.Value is not bool)
                            throw new MetricsBoardFailure(path + ": " + setting.Key + " must be true or false.");
                        applied.Settings[setting.Key] = setting.Value;
                    }
                    break;

                default:
                    throw new MetricsBoardFailure(path + ": unknown op; use one of " + string.Join(", ", OperationNames) + ".");
            }
        }

        // Arrows are checked against the final item list, so the order of operations in the batch
        // does not matter for targets, with one exception: arrows to items removed later in the
        // batch still fail.
        CheckArrows(arrows, applied.Items, document.UnknownItemIDs);
        // Only added or updated items are normalized. If normalization returns null, the item is
        // kept as it was.
        applied.Items = applied.Items.Select(item => changedIDs.Contains(MetricsBoardStore.Id(item))
            ? MetricsBoardStore.NormalizedItem(item) ?? item
            : item).ToList();
        // Overlaps are reported as warnings for pairs that involve a changed item; they do not
        // fail the edit.
        applied.Warnings.AddRange(Overlaps(applied.Items, changedIDs));
        return applied;
    }

    private static string ExistingID(object? value, List<Dictionary<string, object?>> items, string path)
    {
        // A missing value, a non-string value or an empty string all fail with the same message.
        if (value is not string id || id.Length == 0)
            throw new MetricsBoardFailure(path + ": needs the item's id.");
        if (!items.Any(item => MetricsBoardStore.Id(item) == id))
            throw new MetricsBoardFailure(path + ": no item has the id " + id + ".");
        return id;
    }

    /// <summary>
    /// Builds a new item from the agent's fields, supplying an id when none is given. id and type
    /// are removed from the fields before Set so they cannot be written twice.
    /// </summary>
    private static Dictionary<string, object?> NewItem(Dictionary<string, object?> item, List<Dictionary<string, object?>> existing, Origin origin, string path, List<string> warnings)
    {
        var typeName = item.TryGetValue("type", out var typeRaw) ? typeRaw as string ?? "" : "";
        if (!MetricsBoardSchema.IsKnownType(typeName))
            throw new MetricsBoardFailure(path + ": type must be one of " + string.Join(", ", MetricsBoardSchema.Types) + ".");

        // A non-string id is treated as if no id had been given.
        var id = item.TryGetValue("id", out var idRaw) ? idRaw as string ?? "" : "";
        if (id.Length == 0)
        {
            // Picks the lowest free suffix: when <type>_1 and <type>_2 are taken, the new item
            // gets <type>_3.
            var count = 1;
            while (existing.Any(candidate => MetricsBoardStore.Id(candidate) == typeName + "_" + count)) count++;
            id = typeName + "_" + count;
        }
        else if (existing.Any(candidate => MetricsBoardStore.Id(candidate) == id))
            throw new MetricsBoardFailure(path + ": the id " + id + " is taken; use update_item to change that item.");

        var fields = new Dictionary<string, object?>(item);
        fields.Remove("id");
        fields.Remove("type");
        // The id is set before Set runs, because Set uses it as the source of any connections.
        var fresh = new Dictionary<string, object?> { ["id"] = id, ["type"] = typeName };
        Set(fields, fresh, typeName, origin, path, warnings);
        return fresh;
    }

    /// <summary>
    /// Changes a copy of an existing item; keys the update does not mention keep their values.
    /// </summary>
    private static Dictionary<string, object?> UpdatedItem(Dictionary<string, object?> item, Dictionary<string, object?> fields, Origin origin, string path, List<string> warnings)
    {
        var type = MetricsBoardStore.Type(item);
        if (!MetricsBoardSchema.IsKnownType(type))
            throw new MetricsBoardFailure(path + ": that item is from a newer MelsaVel and can't be changed here.");

        // A type or id equal to the current one is allowed and then ignored.
        if (fields.TryGetValue("type", out var newType) && newType is string changedType && changedType != type)
            throw new MetricsBoardFailure(path + ": an item's type can't change; remove it and add a new one.");
        if (fields.TryGetValue("id", out var changedID) && changedID is string changedIDString && changedIDString != MetricsBoardStore.Id(item))
            throw new MetricsBoardFailure(path + ": an item's id can't change.");

        var updated = new Dictionary<string, object?>(item);
        var changes = new Dictionary<string, object?>(fields);
        changes.Remove("id");
        changes.Remove("type");
        Set(changes, updated, type, origin, path, warnings);

        // Changing refresh_rate or submit_type removes any stored event_type from the updated
        // item.
        if (changes.ContainsKey("refresh_rate") || changes.ContainsKey("submit_type")) updated.Remove("event_type");
        return updated;
    }

    /// <summary>
    /// Writes each given field into item after checking it against the type's schema; the first
    /// invalid field throws, so a failing operation leaves no partial item behind.
    /// </summary>
    private static void Set(Dictionary<string, object?> fields, Dictionary<string, object?> item, string type, Origin origin, string path, List<string> warnings)
    {
        var typeFields = MetricsBoardSchema.Fields(type);
        // info stays null for a type without an entry, and the connections case then refuses
        // arrows.
        MetricsBoardSchema.TypeInfo.TryGetValue(type, out var info);

        foreach (var fieldValue in fields)
        {
            var key = fieldValue.Key;
            var value = fieldValue.Value;
            // Keys are matched exactly; a key the type's schema does not list fails immediately.
            var field = typeFields.FirstOrDefault(candidate => candidate.Key == key);
            if (field is null) throw new MetricsBoardFailure(path + ": " + type + " has no field " + key + "; the guide lists its fields.");
            // Fields the schema hides from the agent are refused with the reason. AgentWritable
            // separates fields that MelsaVel computes from fields that only the user sets.
            if (!field.IsAgentField)
            {
                var why = field.AgentWritable ? "MelsaVel works it out" : "only the user sets it";
                throw new MetricsBoardFailure(path + ": leave " + key + " out: " + why + ".");
            }

            switch (key)
            {
                // Position is given in cells, and Position converts it to points using the batch
                // origin.
                case "position": item["position"] = Position(value, info, origin, path, warnings); break;
                case "connections":
                    if (info is null || !info.StartsArrows) throw new MetricsBoardFailure(path + ": " + type + " items can't start arrows.");
                    // Every entry must be a dictionary; the whole list is checked before any entry
                    // is read.
                    if (value is not List<object?> arrows || !arrows.All(entry => entry is Dictionary<string, object?>))
                        throw new MetricsBoardFailure(path + ": connections must be an array of {\"target\": \"<item id>\"}.");
                    var source = MetricsBoardStore.Id(item);
                    var links = new List<Dictionary<string, object?>>();
                    foreach (var arrow in arrows.Cast<Dictionary<string, object?>>())
                    {
                        if (!arrow.TryGetValue("target", out var t) || t is not string target || target.Length == 0)
                            throw new MetricsBoardFailure(path + ": every connection needs a target id.");
                        // A repeated target keeps its first entry, and later entries for the same
                        // target are skipped, including their sides.
                        if (links.Any(connection => (string)connection["target"]! == target)) continue;
                        var link = new Dictionary<string, object?> { ["source"] = source, ["target"] = target };
                        foreach (var connectionKey in arrow)
                        {
                            if (connectionKey.Key == "target") continue;
                            // Only target, source_side and target_side are allowed, and each side
                            // must be one of MetricsBoardSchema.ArrowSides.
                            if (connectionKey.Key is not "source_side" and not "target_side")
                                throw new MetricsBoardFailure(path + ": a connection takes target, source_side and target_side, not " + connectionKey.Key + ".");
                            if (connectionKey.Value is not string side || !MetricsBoardSchema.ArrowSides.Contains(side))
                                throw new MetricsBoardFailure(path + ": " + connectionKey.Key + " must be one of " + string.Join(", ", MetricsBoardSchema.ArrowSides) + ".");
                            link[connectionKey.Key] = side;
                        }
                        links.Add(link);
                    }
                    item["connections"] = links.Cast<object?>().ToList();
                    break;
                default:
                    // Fields without special handling are stored as returned by CheckedValue,
                    // which may change their form, such as whole doubles to int or options reduced
                    // to title and value.
                    item[key] = CheckedValue(value, field, path);
                    // Setting a colour also updates its palette index: an empty string writes the
                    // clear index (score_color "" sets score_color_index to 1), and any other
                    // string removes the index field.
                    if (ColorSlots.TryGetValue(key, out var pair) && item[key] is string hex)
                    {
                        if (hex.Length == 0) item[pair.Slot] = pair.Clear;
                        else item.Remove(pair.Slot);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the value in the form the field's schema type expects, or throws. Booleans are
    /// rejected for integer and number fields.
    /// </summary>
    private static object CheckedValue(object? value, MetricsField field, string path)
    {
        object? checkedValue = null;
        switch (field.Type)
        {
            case "string": checkedValue = value as string; break;
            case "boolean": checkedValue = value is bool ? value : null; break;
            case "integer":
                // Accepts only whole numbers: 3.0 becomes the int 3, and 3.5 fails.
                if (value is not bool && MetricsBoardSchema.NumberValue(value) is { } whole && whole == Math.Truncate(whole)) checkedValue = (int)whole;
                break;
            case "number": if (value is not bool && MetricsBoardSchema.NumberValue(value) is { } number) checkedValue = number; break;
            case "array": checkedValue = CheckedArray(value, field.Key, path); break;
            case "object":
                // Only dictionaries whose values are all strings are accepted.
                checkedValue = value is Dictionary<string, object?> option && option.Values.All(entry => entry is string) ? option : null;
                break;
            // Other schema types pass through as given, but a null value still fails below.
            default: checkedValue = value; break;
        }
        if (checkedValue is null) throw new MetricsBoardFailure(path + ": " + field.Key + " must be a " + field.Type + ".");

        // Allowed values are compared with Same, so the int 2 matches an allowed 2.0, while
        // strings must match exactly.
        if (field.Values is not null && !field.Values.Any(allowed => Same(allowed, checkedValue)))
            throw new MetricsBoardFailure(path + ": " + field.Key + " must be one of " + string.Join(", ", field.Values.Select(allowed => Convert.ToString(allowed, System.Globalization.CultureInfo.InvariantCulture))) + ".");
        // These range checks only apply when the value is a double, that is, for fields of type
        // "number".
        if (field.Key == "label_count" && checkedValue is double count && count is not (>= 0 and <= 1)) throw new MetricsBoardFailure(path + ": label_count goes from 0 to 1.");
        if (field.Key == "label_rotation_angle" && checkedValue is double angle && angle is not (>= -90 and <= 90)) throw new MetricsBoardFailure(path + ": label_rotation_angle goes from -90 to 90.");
        return checkedValue;
    }

    private static object? CheckedArray(object? value, string key, string path)
    {
        if (key == "options")
        {
            // An options list is rebuilt so that each entry keeps only its title and value, and
            // any other keys are dropped.
            if (value is not List<object?> options || !options.All(option => option is Dictionary<string, object?>)) return null;
            // The first option that lacks a string title or value fails the whole operation.
            return options.Cast<Dictionary<string, object?>>().Select(option => option.TryGetValue("title", out var title) && title is string name && option.TryGetValue("value", out var valueRaw) && valueRaw is string sendValue
                ? (object?)new Dictionary<string, object?> { ["title"] = name, ["value"] = sendValue }
                : throw new MetricsBoardFailure(path + ": every option needs a title and a value, both text.")).ToList();
        }
        // Other arrays must contain only strings and are returned as given.
        return value is List<object?> entries && entries.All(entry => entry is string) ? entries : null;
    }

    /// <summary>
    /// Converts a cell position into a point position. Out-of-range values are adjusted with a
    /// warning rather than rejected.
    /// </summary>
    private static Dictionary<string, object?> Position(object? value, MetricsTypeInfo? info, Origin origin, string path, List<string> warnings)
    {
        if (value is not Dictionary<string, object?> cells)
            throw new MetricsBoardFailure(path + ": position must be {\"x\", \"y\", \"w\", \"h\"} in grid cells.");

        var whole = new Dictionary<string, int>();
        foreach (var key in new[] { "x", "y", "w", "h" })
        {
            // Every one of x, y, w and h must be present and numeric; booleans count as missing.
            if (!cells.TryGetValue(key, out var number) || number is bool || MetricsBoardSchema.NumberValue(number) is not { } cellValue)
                throw new MetricsBoardFailure(path + ": position needs x, y, w and h, whole numbers of grid cells.");
            // Fractions are rounded, not rejected: 2.5 becomes 3, and -0.4 becomes 0 without a
            // warning.
            whole[key] = Round(cellValue);
        }

        // Without type info, the minimum size is 1 x 1 cell.
        var (minWidth, minHeight) = info?.MinSize ?? (1, 1);
        var warned = new List<string>();
        // Both coordinates are clamped together, with a single warning; for example x = -1 becomes
        // 0.
        if (whole["x"] < 0 || whole["y"] < 0)
        {
            whole["x"] = Math.Max(0, whole["x"]);
            whole["y"] = Math.Max(0, whole["y"]);
            warned.Add("moved to x, y of at least 0");
        }
        // Width and height are each raised to the type's minimum, with a single warning for both.
        if (whole["w"] < minWidth || whole["h"] < minHeight)
        {
            whole["w"] = Math.Max(minWidth, whole["w"]);
            whole["h"] = Math.Max(minHeight, whole["h"]);
            warned.Add("grown to its minimum size " + minWidth + " x " + minHeight);
        }
        // The height cap is applied after the minimum, so it wins if the two conflict; a MaxHeight
        // of 0 or less means no cap.
        if (info is not null && info.MaxHeight > 0 && whole["h"] > info.MaxHeight)
        {
            whole["h"] = info.MaxHeight;
            warned.Add("cut to its maximum height " + info.MaxHeight);
        }
        if (warned.Count > 0) warnings.Add(path + ": position " + string.Join(" and ", warned) + ".");

        var frame = FrameOfCells(whole["x"], whole["y"], whole["w"], whole["h"], origin);
        // Very large cell counts are refused when their point values fall outside the int range.
        if (!FitsInt(frame.X) || !FitsInt(frame.Y) || !FitsInt(frame.Width) || !FitsInt(frame.Height))
            throw new MetricsBoardFailure(path + ": position is too large.");
        return MetricsBoardStore.Position(frame);
    }

    private static bool FitsInt(double value)
    {
        // Compares the value after rounding with the int range.
        var rounded = Math.Round(value);
        return rounded is >= int.MinValue and <= int.MaxValue;
    }

    /// <summary>Checks the arrows the operations made: the source must be able to start
    /// arrows, an arrow can't point at its own item, the target must be a known item that
    /// isn't a connection item, and an item takes its database from one connection item
    /// at most.</summary>
    private static void CheckArrows(List<(string Source, string Target, string Path)> arrows, List<Dictionary<string, object?>> items, HashSet<string> unknownIDs)
    {
        // Each id maps to the type of the first item of a known type with that id.
        var typeByID = new Dictionary<string, string>();
        foreach (var item in items)
        {
            var itemID = MetricsBoardStore.Id(item);
            var type = MetricsBoardStore.Type(item);
            if (itemID.Length > 0 && MetricsBoardSchema.IsKnownType(type) && !typeByID.ContainsKey(itemID)) typeByID[itemID] = type;
        }

        // Arrows whose source is no longer present or has an unknown type, for example because the
        // source was removed later in the batch, are skipped.
        foreach (var arrow in arrows)
        {
            if (!typeByID.TryGetValue(arrow.Source, out var sourceType)) continue;
            if (!MetricsBoardSchema.TypeInfo.TryGetValue(sourceType, out var provider) || !provider.StartsArrows)
                throw new MetricsBoardFailure(arrow.Path + ": " + sourceType + " items can't start arrows.");
            // Self-arrows are refused here, so Set and connect do not check for them.
            if (arrow.Source == arrow.Target) throw new MetricsBoardFailure(arrow.Path + ": an arrow can't point at its own item.");
            // A missing target is reported separately when it belongs to an item of a type this
            // code does not know.
            if (!typeByID.TryGetValue(arrow.Target, out var targetType))
            {
                if (unknownIDs.Contains(arrow.Target)) throw new MetricsBoardFailure(arrow.Path + ": " + arrow.Target + " is from a newer MelsaVel and can't take arrows here.");
                throw new MetricsBoardFailure(arrow.Path + ": no item has the id " + arrow.Target + ".");
            }
            // Items of type "connection" can start arrows but cannot receive them.
            if (targetType == "connection") throw new MetricsBoardFailure(arrow.Path + ": connection items can't be an arrow's target.");
            // The count covers all connection items in the final list. A second connection item
            // pointing at the same target pushes it past 1 and fails the edit.
            if (sourceType == "connection" && items.Count(item => MetricsBoardStore.Type(item) == "connection" && MetricsBoardStore.Arrows(item).Any(candidate => candidate.TryGetValue("target", out var to) && to as string == arrow.Target)) > 1)
                throw new MetricsBoardFailure(arrow.Path + ": " + arrow.Target + " already takes its database from another connection item.");
        }
    }

    /// <summary>Pairs of boxes that share grid cells, where at least one of the two
    /// changed.</summary>
    private static List<string> Overlaps(List<Dictionary<string, object?>> items, HashSet<string> changedIDs)
    {
        // Each pair is checked once (left before right), and the message names them in item order.
        var overlaps = new List<string>();
        var placed = new List<(string ID, Rect Frame)>();
        foreach (var item in items)
        {
            var id = MetricsBoardStore.Id(item);
            // Items without an id or a frame are not checked.
            if (id.Length > 0 && MetricsBoardStore.Frame(item) is { } frame) placed.Add((id, frame));
        }
        for (var left = 0; left < placed.Count; left++)
        {
            for (var right = left + 1; right < placed.Count; right++)
            {
                // Pairs where neither item changed are skipped, so overlaps that already existed
                // are not reported.
                if (!changedIDs.Contains(placed[left].ID) && !changedIDs.Contains(placed[right].ID)) continue;
                if (MetricsBoardLayout.Overlaps(placed[left].Frame, placed[right].Frame))
                    overlaps.Add(placed[left].ID + " and " + placed[right].ID + " overlap; move one of them.");
            }
        }
        return overlaps;
    }

    /// <summary>
    /// Lists the item's arrow targets that are strings, without removing duplicates.
    /// </summary>
    private static List<string> Targets(Dictionary<string, object?> item)
    {
        return MetricsBoardStore.Arrows(item)
            .Select(arrow => arrow.TryGetValue("target", out var target) ? target as string : null)
            .Where(target => target is not null)
            .Select(target => target!).ToList();
    }

    private static bool Same(object? left, object? right)
    {
        // If either side is a string, both must be strings with equal text.
        if (left is string || right is string) return left is string l && right is string r && l == r;
        // Otherwise both must convert to numbers with equal values; a value that does not convert
        // never matches.
        return MetricsBoardSchema.NumberValue(left) is { } a && MetricsBoardSchema.NumberValue(right) is { } b && a == b;
    }
}
