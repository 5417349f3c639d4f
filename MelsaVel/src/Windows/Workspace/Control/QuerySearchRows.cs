/*
 * Turns search results into a flat observable list of group, file and match rows with expand and
 * collapse. The groups list holds the full tree, while Rows holds only what Visible yields for the
 * current expansion state. Begin starts a search and forgets collapse state, Add appends batches
 * as they arrive, and Replace rebuilds from a full result list while carrying collapse state over
 * through the collapsed key set. Toggle and SetFilesExpanded change expansion and then reset Rows.
 * String keys built from group key, file path, line and column identify rows across rebuilds for
 * collapse memory and Find.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using MelsaVel.Source.Service;
namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Key identifies a row across rebuilds; rows that are not selectable, such as group headers,
    /// are skipped by Next, First and Last.
    /// </summary>
    public abstract class QuerySearchRow : INotifyPropertyChanged
    {
        public abstract string Key { get; }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public virtual bool IsSelectable => false;
        public virtual string AccessibleName => "";
    }

    public sealed class QuerySearchGroupRow : QuerySearchRow
    {
        private string key;
        private bool isExpanded = true;
        public string GroupKey { get; }
        public string Name { get; }
        public bool IsUserGroup { get; }
        public bool IsHistory { get; }
        public bool IsExpanded {
            get => isExpanded;
            set {
                if (isExpanded == value) return;
                isExpanded = value;
                OnPropertyChanged();
            }
        }
        public List<QuerySearchFileRow> Files { get; } = new();
        /// <summary>
        /// The key is built once and cached; the "group" and "file" prefixes keep a group key from
        /// matching a file key that has the same text.
        /// </summary>
        public override string Key => key ??= "group\n" + GroupKey;
        public override string AccessibleName => Name;

        public QuerySearchGroupRow(string groupKey, string name, bool isUserGroup, bool isHistory)
        {
            GroupKey = groupKey;
            Name = name;
            IsUserGroup = isUserGroup;
            IsHistory = isHistory;
        }
    }

    public sealed class QuerySearchFileRow : QuerySearchRow
    {
        private string key;
        private bool isExpanded = true;
        public QuerySearchResult Result { get; }
        public QuerySearchItem Item => Result.Item;
        public string Name => Item.Name;
        public IReadOnlyList<QuerySearchRange> NameMatches => Result.NameMatches;
        public string Folder => Item.Folder;
        public bool IsHistory => Item.IsHistory;
        public List<QuerySearchMatchRow> Matches { get; } = new();
        public bool HasMatches => Matches.Count > 0;
        /// <summary>
        /// Formatted with digit grouping in the current culture, so 1234 matches read as "1,234"
        /// under an English culture.
        /// </summary>
        public string Count => Matches.Count.ToString("N0", CultureInfo.CurrentCulture);
        public string ToolTip => Item.Path;
        public bool IsExpanded {
            get => isExpanded;
            set {
                if (isExpanded == value) return;
                isExpanded = value;
                OnPropertyChanged();
            }
        }
        public override string Key => key ??= "file\n" + Item.Path;
        public override bool IsSelectable => true;
        /// <summary>
        /// A file with three matches reads as its name, a comma, then "3"; a file without matches
        /// reads as its name only.
        /// </summary>
        public override string AccessibleName => Matches.Count == 0 ? Name : $"{Name}, {Count}";

        public QuerySearchFileRow(QuerySearchResult result) => Result = result;
    }

    public sealed class QuerySearchMatchRow : QuerySearchRow
    {
        private string key;
        /// <summary>Cached on first read.</summary>
        private IReadOnlyList<QuerySearchRange> highlights;
        public QuerySearchFileRow File { get; }
        public QuerySearchMatch Match { get; }
        public string Preview => Match.Preview;
        /// <summary>
        /// The single-element list is built once, so repeated bindings get the same instance.
        /// </summary>
        public IReadOnlyList<QuerySearchRange> Highlights => highlights ?? (highlights = new[] { Match.PreviewMatch });
        public string ToolTip => string.Format(Localizer.Localized("Query_search_line_number"), Match.Line + 1);
        /// <summary>
        /// Column is part of the key, so two matches on the same line still get distinct keys.
        /// </summary>
        public override string Key => key ??= File.Key + "\n" + Match.Line + "\n" + Match.Column;
        public override bool IsSelectable => true;
        public override string AccessibleName => Preview;

        public QuerySearchMatchRow(QuerySearchFileRow file, QuerySearchMatch match)
        {
            File = file;
            Match = match;
        }
    }

    /// <summary>Flattened group, file and match rows of the search results list.</summary>
    public sealed class QuerySearchRows
    {
        /// <summary>Collection that can replace all rows with a single reset notification.</summary>
        public sealed class RowCollection : ObservableCollection<QuerySearchRow>
        {
            /// <summary>
            /// Filling Items directly raises no per-item events; the three notifications after the
            /// loop are the single Count, indexer and Reset update that bound views react to.
            /// </summary>
            public void ReplaceAll(IEnumerable<QuerySearchRow> rows)
            {
                Items.Clear();
                foreach (var row in rows)
                    Items.Add(row);
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
            }
        }

        private readonly List<QuerySearchGroupRow> groups = new();
        /// <summary>
        /// Keys of collapsed groups and files; not readonly because Replace swaps in a freshly
        /// built set.
        /// </summary>
        private HashSet<string> collapsed = new(StringComparer.Ordinal);
        public RowCollection Rows { get; } = new();
        public int ResultCount { get; private set; }
        public int MatchCount { get; private set; }
        /// <summary>
        /// Both checks scan the full tree, so they also count files hidden inside collapsed groups.
        /// </summary>
        public bool HasMatches => groups.Any(group => group.Files.Any(file => file.HasMatches));
        public bool HasExpandedFiles => groups.Any(group => group.Files.Any(file => file.HasMatches && file.IsExpanded));
        public QuerySearchRow First => Rows.FirstOrDefault(row => row.IsSelectable);
        public QuerySearchRow Last => Rows.LastOrDefault(row => row.IsSelectable);

        public void Clear()
        {
            groups.Clear();
            ResultCount = MatchCount = 0;
            // An already empty list is left alone, which avoids a needless reset notification.
            if (Rows.Count > 0)
                Rows.ReplaceAll(Enumerable.Empty<QuerySearchRow>());
        }

        /// <summary>Starts a new search, forgetting which rows the previous one had collapsed.</summary>
        public void Begin()
        {
            // The remembered collapse state is dropped before Clear, so every row of the new
            // search starts expanded.
            collapsed.Clear();
            Clear();
        }

        public void Add(IReadOnlyList<QuerySearchResult> results)
        {
            // An empty batch changes nothing and raises no notification.
            if (results.Count == 0)
                return;
            var added = new List<QuerySearchRow>();
            foreach (var result in results)
                Append(result, added);
            // New rows always belong at the end of the visible list, because Append only extends
            // the last group, so adding them one by one keeps the order; above 200 rows, or when
            // the list is empty, one reset is used instead of many add notifications.
            if (added.Count > 200 || Rows.Count == 0)
                Rows.ReplaceAll(Visible());
            else
                foreach (var row in added)
                    Rows.Add(row);
        }

        /// <summary>Rebuilds the rows from the results, keeping which groups and files were collapsed.</summary>
        public void Replace(IReadOnlyList<QuerySearchResult> results)
        {
            // The set is built from the current tree before it is cleared; Append then reads it,
            // so a group or file whose key comes back, such as the same file path, keeps its
            // collapsed state.
            collapsed = new HashSet<string>(groups.Where(group => !group.IsExpanded).Select(group => group.Key).Concat(groups.SelectMany(group => group.Files).Where(file => !file.IsExpanded).Select(file => file.Key)), StringComparer.Ordinal);
            groups.Clear();
            ResultCount = MatchCount = 0;
            foreach (var result in results)
                Append(result, null);
            Rows.ReplaceAll(Visible());
        }

        public void Toggle(QuerySearchRow row)
        {
            switch (row)
            {
                case QuerySearchGroupRow group: group.IsExpanded = !group.IsExpanded; break;
                // A file without matches has no child rows, so toggling it does nothing and no
                // reset is raised.
                case QuerySearchFileRow file when file.HasMatches: file.IsExpanded = !file.IsExpanded; break;
                default: return;
            }
            Rows.ReplaceAll(Visible());
        }

        public void SetFilesExpanded(bool expanded)
        {
            foreach (var group in groups)
            {
                // Every group is expanded as well, so the change to its files can be seen.
                group.IsExpanded = true;
                foreach (var file in group.Files)
                    file.IsExpanded = expanded;
            }
            Rows.ReplaceAll(Visible());
        }

        public QuerySearchRow Next(QuerySearchRow current, int direction)
        {
            // A null current row, or one no longer in Rows after a rebuild, leads to the first or
            // last selectable row, depending on the sign of direction.
            var index = current == null ? -1 : Rows.IndexOf(current);
            if (index < 0)
                return direction > 0 ? First : Last;
            // Steps by direction and skips group rows; from index 3 with direction 1 it checks 4,
            // 5 and on, and it returns null at either end with no wrap-around.
            for (var i = index + direction; i >= 0 && i < Rows.Count; i += direction)
                if (Rows[i].IsSelectable)
                    return Rows[i];
            return null;
        }

        /// <summary>
        /// Only visible rows are searched, so a row hidden by a collapsed parent is not found.
        /// </summary>
        public QuerySearchRow Find(string key) => Rows.FirstOrDefault(row => row.Key == key);

        /// <summary>Adds a result under its group; when added is given, collects the newly visible rows in display order.</summary>
        private void Append(QuerySearchResult result, List<QuerySearchRow> added)
        {
            var item = result.Item;
            // A result joins a group only if that group is the most recent one; a GroupKey that
            // matches an earlier group starts a new group row.
            var group = groups.Count > 0 && groups[groups.Count - 1].GroupKey == item.GroupKey ? groups[groups.Count - 1] : null;
            if (group == null)
            {
                group = new QuerySearchGroupRow(item.GroupKey, item.GroupName, item.IsUserGroup, item.IsHistory);
                group.IsExpanded = !collapsed.Contains(group.Key);
                groups.Add(group);
                // The group row is collected even if it is collapsed, because its header is always
                // visible.
                added?.Add(group);
            }
            var file = new QuerySearchFileRow(result);
            foreach (var match in result.Matches)
                file.Matches.Add(new QuerySearchMatchRow(file, match));
            file.IsExpanded = !collapsed.Contains(file.Key);
            group.Files.Add(file);
            ResultCount++;
            // MatchCount comes from QuerySearchService.Count, not from the number of match rows
            // built here.
            MatchCount += QuerySearchService.Count(result);
            // Rows under a collapsed group are not visible, so they are not collected; they still
            // go into the tree.
            if (added == null || !group.IsExpanded)
                return;
            added.Add(file);
            if (file.IsExpanded)
                added.AddRange(file.Matches);
        }

        /// <summary>
        /// Yields lazily, in the same group, file, match order that Append collects, which Add
        /// relies on when it appends rows one by one.
        /// </summary>
        private IEnumerable<QuerySearchRow> Visible()
        {
            foreach (var group in groups)
            {
                yield return group;
                if (!group.IsExpanded)
                    continue;
                foreach (var file in group.Files)
                {
                    yield return file;
                    if (!file.IsExpanded)
                        continue;
                    foreach (var match in file.Matches)
                        yield return match;
                }
            }
        }
    }
}
