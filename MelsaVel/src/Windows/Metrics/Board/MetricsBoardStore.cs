/*
 * Turns a board's JSON text into a MetricsBoardDocument, and builds the dictionary to write back
 * without losing data the schema does not describe. Read and Document split the top-level object
 * into settings, known items (normalized, with unique ids) and unknown items kept as they were.
 * FileData later takes the edited settings and items plus the document loaded earlier. It uses
 * Merged to carry over unrecognized keys and connections from each matching loaded item, then
 * appends the unknown items. PlacingUnpositioned, Frame and Position lay items out on a grid, and
 * Copy deep-copies nested dictionary and list values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MelsaVel.Source.Windows.Metrics.Board
{
    public static class MetricsBoardStore
    {
        /// <summary>
        /// A missing file, blank text, a top level that is not a JSON object, or any exception each
        /// yield an empty document instead of an error.
        /// </summary>
        public static MetricsBoardDocument Read(string path)
        {
            try
            {
                if (!System.IO.File.Exists(path))
                    return new MetricsBoardDocument();

                var text = System.IO.File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text))
                    return new MetricsBoardDocument();

                if (!(JsonHelper.Deserialize(text) is Dictionary<string, object> json))
                    return new MetricsBoardDocument();

                return Document(json);
            }
            catch (Exception)
            {
                return new MetricsBoardDocument();
            }
        }

        /// <summary>
        /// A missing "id" or a non-string value both give "", so callers never see null; Type below
        /// follows the same rule.
        /// </summary>
        public static string Id(Dictionary<string, object> item) =>
            item.TryGetValue("id", out var value) ? value as string ?? "" : "";

        public static string Type(Dictionary<string, object> item) =>
            item.TryGetValue("type", out var value) ? value as string ?? "" : "";

        public static MetricsBoardDocument Document(Dictionary<string, object> json)
        {
            var document = new MetricsBoardDocument();
            foreach (var pair in json)
            {
                // Every top-level key except "objects" is kept as a setting, including keys the
                // schema does not know.
                if (pair.Key != "objects")
                    document.Settings[pair.Key] = pair.Value;
            }

            // Unknown items are read in the same pass, so their ids are reserved as well; a known
            // item that reuses one of them is given a fresh id.
            var usedItemIDs = new HashSet<string>();
            var objects = json.TryGetValue("objects", out var value) ? value as List<object> : null;
            if (objects == null) objects = new List<object>();
            foreach (var raw in objects)
            {
                if (!(raw is Dictionary<string, object> obj)) continue;
                var item = NormalizedItem(obj);
                if (item == null)
                {
                    document.UnknownItems.Add(obj);
                    // Unknown items are kept unchanged even when their id repeats; only a string
                    // id is reserved.
                    if (obj.TryGetValue("id", out var rawId) && rawId is string id)
                        usedItemIDs.Add(id);
                    continue;
                }

                // Duplicate ids among known items are resolved first come, first kept: a second
                // item with id "a" gets a new lowercase GUID.
                if (usedItemIDs.Contains(Id(item)))
                    item["id"] = System.Guid.NewGuid().ToString().ToLower();
                usedItemIDs.Add(Id(item));
                document.Items.Add(item);
            }

            return document;
        }

        public static Dictionary<string, object> NormalizedItem(Dictionary<string, object> @object)
        {
            if (!MetricsBoardSchema.IsKnownType(Type(@object))) return null;

            // The item is a shallow copy, so setting id or event_type does not change the source
            // dictionary, though nested values are shared.
            var item = new Dictionary<string, object>(@object);
            if (string.IsNullOrWhiteSpace(Id(item)))
                item["id"] = System.Guid.NewGuid().ToString().ToLower();

            var eventType = MetricsBoardSchema.EventType(item);
            if (eventType != null) item["event_type"] = eventType;

            return item;
        }

        public static Dictionary<string, object> FileData(Dictionary<string, object> settings, List<Dictionary<string, object>> items, MetricsBoardDocument loaded)
        {
            // Without a loaded document, no ids count as unknown and each item is written as
            // given.
            var unknownIDs = loaded?.UnknownItemIDs ?? new HashSet<string>();
            var objects = items
                .Select(item => Merged(item, loaded?.Item(Id(item)), unknownIDs))
                .Cast<object>()
                .ToList();

            var merged = new Dictionary<string, object>();
            // Loaded settings survive only for keys outside KnownBoardKeys; the edited settings
            // are applied afterwards, so they win any clash.
            foreach (var pair in loaded?.Settings ?? new Dictionary<string, object>())
            {
                if (!MetricsBoardSchema.KnownBoardKeys.Contains(pair.Key))
                    merged[pair.Key] = pair.Value;
            }
            foreach (var pair in settings)
                merged[pair.Key] = pair.Value;

            // Unknown items go after the known ones, and "objects" and "format_version" are set
            // last, so they override same-named settings.
            objects.AddRange(loaded?.UnknownItems?.Cast<object>() ?? new List<Dictionary<string, object>>());
            merged["objects"] = objects;
            merged["format_version"] = 2;
            return merged;
        }

        public static Dictionary<string, object> Merged(Dictionary<string, object> saved, Dictionary<string, object> loaded, HashSet<string> unknownItemIDs)
        {
            // An item with no loaded counterpart, or of a type outside the schema, is written
            // exactly as edited.
            if (loaded == null || !MetricsBoardSchema.IsKnownType(Type(saved)))
                return saved;

            var knownKeys = MetricsBoardSchema.KnownKeys(Type(saved));
            var merged = new Dictionary<string, object>();
            // Only loaded keys the schema does not list for this type are kept; every saved key
            // then overwrites, so edited values take precedence.
            foreach (var pair in loaded)
            {
                if (!knownKeys.Contains(pair.Key))
                    merged[pair.Key] = pair.Value;
            }
            foreach (var pair in saved)
                merged[pair.Key] = pair.Value;

            var loadedArrows = Arrows(loaded);
            var knownArrowKeys = MetricsBoardSchema.KnownArrowKeys;
            var arrows = Arrows(saved).Select(arrow =>
            {
                var target = arrow.TryGetValue("target", out var rawTarget) ? rawTarget as string : null;
                // Arrows are paired by target, taking the first loaded arrow with that target; an
                // arrow with no target pairs with a loaded arrow that also has none.
                var loadedArrow = loadedArrows.FirstOrDefault(candidate =>
                    (candidate.TryGetValue("target", out var value) ? value as string : null) == target);
                if (loadedArrow == null) return arrow;

                var mergedArrow = new Dictionary<string, object>();
                foreach (var pair in loadedArrow)
                {
                    if (!knownArrowKeys.Contains(pair.Key))
                        mergedArrow[pair.Key] = pair.Value;
                }
                foreach (var pair in arrow)
                    mergedArrow[pair.Key] = pair.Value;
                return mergedArrow;
            }).Cast<object>().ToList();

            // Loaded arrows that point at unknown items are appended, so they survive the save
            // even when the saved list lacks them.
            foreach (var arrow in loadedArrows)
            {
                var target = arrow.TryGetValue("target", out var value) ? value as string ?? "" : "";
                if (unknownItemIDs.Contains(target))
                    arrows.Add(arrow);
            }
            // "connections" is always written, as an empty list when neither side has arrows.
            merged["connections"] = arrows;
            return merged;
        }

        public static List<Dictionary<string, object>> Arrows(Dictionary<string, object> item)
        {
            // A string is IEnumerable of char, so it is excluded explicitly; entries that are not
            // dictionaries are dropped.
            if (!item.TryGetValue("connections", out var value) ||
                !(value is System.Collections.IEnumerable enumerable) ||
                value is string) return new List<Dictionary<string, object>>();
            return enumerable.OfType<Dictionary<string, object>>().ToList();
        }

        /// <summary>
        /// Items that already have a position are returned untouched; the rest fill rows under the
        /// bounding box of the placed ones, or from one grid step in when none are placed.
        /// </summary>
        public static List<Dictionary<string, object>> PlacingUnpositioned(List<Dictionary<string, object>> items)
        {
            const double grid = MetricsBoardSchema.GridSize;
            var frames = items.Select(Frame).Where(frame => frame.HasValue).Select(frame => frame.Value).ToList();

            double left, top = grid;
            // Rows are at least 48 grid units wide, or as wide as the existing layout if that is
            // wider.
            double maxWidth = 48d * grid;
            if (frames.Count > 0)
            {
                var union = frames[0];
                foreach (var frame in frames.Skip(1))
                    union.Union(frame);
                left = union.Left;
                top = union.Bottom + grid;
                maxWidth = Math.Max(union.Width, maxWidth);
            }
            else
            {
                left = grid;
            }

            var x = left;
            var rowTop = top;
            var rowHeight = 0d;
            return items.Select(item =>
            {
                if (Frame(item).HasValue) return item;
                // Item size is in grid units; types missing from TypeInfo default to 12 by 8.
                var size = MetricsBoardSchema.TypeInfo.TryGetValue(Type(item), out var info) ? info.Size : (12, 8);
                double width = size.Item1 * grid;
                double height = size.Item2 * grid;
                // With default 12-unit items and a 48-unit row, items start at offsets 0, 13 and
                // 26; the next would end at 39 + 12 = 51 > 48, so it wraps. The x > left check
                // keeps an oversized item on its own row instead of looping.
                if (x > left && x + width > left + maxWidth)
                {
                    x = left;
                    rowTop += rowHeight + grid;
                    rowHeight = 0;
                }

                var positioned = new Dictionary<string, object>(item);
                positioned["position"] = Position(new Rect(x, rowTop, width, height));
                x += width + grid;
                // The next row starts below the tallest item in the current one, plus one grid
                // step.
                rowHeight = Math.Max(rowHeight, height);
                return positioned;
            }).ToList();
        }

        /// <summary>
        /// Math.Round defaults to rounding halves to even, so 2.5 is stored as 2 and 3.5 as 4.
        /// </summary>
        public static Dictionary<string, object> Position(Rect frame) => new Dictionary<string, object>
        {
            ["x"] = (int)Math.Round(frame.X),
            ["y"] = (int)Math.Round(frame.Y),
            ["w"] = (int)Math.Round(frame.Width),
            ["h"] = (int)Math.Round(frame.Height)
        };

        public static Rect? Frame(Dictionary<string, object> item)
        {
            if (!item.TryGetValue("position", out var raw) || !(raw is Dictionary<string, object> position))
                return null;

            // Missing or non-numeric coordinates read as 0, and width and height are clamped to
            // zero or more.
            double Value(string key) => position.TryGetValue(key, out var value)
                ? MetricsBoardSchema.NumberValue(value) ?? 0 : 0;
            return new Rect(Value("x"), Value("y"), Math.Max(0, Value("w")), Math.Max(0, Value("h")));
        }

        /// <summary>
        /// Dictionaries and List&lt;object&gt; are copied recursively; any other value is returned
        /// as the same instance.
        /// </summary>
        public static object Copy(object value)
        {
            switch (value)
            {
                case Dictionary<string, object> dict:
                    return dict.ToDictionary(pair => pair.Key, pair => Copy(pair.Value));
                case List<object> list:
                    return list.Select(Copy).ToList();
                // A List<string> becomes a new List<object> holding the same strings, so the copy
                // matches the list type the other cases produce.
                case List<string> stringList:
                    return stringList.Cast<object>().ToList();
                default:
                    return value;
            }
        }

        public static Dictionary<string, object> CopyItem(Dictionary<string, object> item) => (Dictionary<string, object>)Copy(item);
    }
}
