/*
 * Models entries in the left sidebar tree for a SQL connection. SQLItemGroup wraps one stored
 * group dictionary from the connection's ItemGroups. SQLItemColumn wraps one structure row that
 * describes a table column. SQLItemColumnShowAll is a placeholder entry whose text offers to show
 * all TotalCount columns. A group is read from a stored dictionary or created empty. FilterItems
 * splits a list of items into the group's Items and a returned list of rejects. Save copies the
 * edited fields back into the shared dictionary and persists the connection. All three types
 * expose IsGroup, IsSelected, IsColumnExpanded, GroupVisibility, FontFamily and FontSize, so one
 * tree template can bind to any of them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;
using static MelsaVel.Source.Windows.AppDelegate;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// Tree entry for one column of a table's structure. Every value is read from Row on each get,
    /// so after Row changes or is edited, NotifyChanged must be called for bindings to refresh.
    /// </summary>
    public class SQLItemColumn : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public SQLItem ParentItem { get; set; }
        public RowInterface Row { get; set; }
        public List<string> PrimaryKeys { get; set; }

        public SQLItemColumn(SQLItem parent, RowInterface row, List<string> primaryKeys)
        {
            ParentItem = parent;
            Row = row;
            // A null key list becomes an empty list, so IsPrimaryKey can call Contains without a
            // null check.
            PrimaryKeys = primaryKeys ?? new List<string>();
        }

        /// <summary>
        /// Tries the column_name field first, then name, and returns an empty string when Row is
        /// null or both lookups return null.
        /// </summary>
        public string Name => Row?.LastRaw("column_name") ?? Row?.LastRaw("name") ?? "";
        public string ColumnType => Row?.LastRaw("data_type") ?? Row?.LastRaw("column_type") ?? Row?.LastRaw("type") ?? "";

        /// <summary>
        /// Finds the position of the column holding the column name, preferring column_name over
        /// name, and returns null when Row is null or neither column exists. The display properties
        /// use this index so that constants and NULL or EMPTY markers are shown in place of raw
        /// values.
        /// </summary>
        private static int? StructureNameColumnIndex(RowInterface row)
        {
            if (row == null)
            {
                return default;
            }

            ColumnInterface col = row.AllColumns.FirstOrDefault(x => x.Name == "column_name")
                                  ?? row.AllColumns.FirstOrDefault(x => x.Name == "name");
            return col?.Index;
        }

        /// <summary>
        /// Runs the same kind of search for the type column, trying data_type, then column_type,
        /// then type, and returns the first one present.
        /// </summary>
        private static int? StructureTypeColumnIndex(RowInterface row)
        {
            if (row == null)
            {
                return default;
            }

            foreach (string colType in new[] { "data_type", "column_type", "type" })
            {
                ColumnInterface col = row.AllColumns.FirstOrDefault(x => x.Name == colType);
                if (col != null)
                {
                    return col.Index;
                }
            }

            return default;
        }

        public string ColumnNameDisplay
        {
            get
            {
                int? idx = StructureNameColumnIndex(Row);
                if (!idx.HasValue)
                {
                    return "";
                }

                return StructureTreeCellDisplay.GetDisplay(Row, idx.Value).Display;
            }
        }

        /// <summary>
        /// True when the name cell shows a constant or a NULL or EMPTY marker instead of real text.
        /// False when there is no name column at all.
        /// </summary>
        public bool ColumnNameIsPlaceholder
        {
            get
            {
                int? idx = StructureNameColumnIndex(Row);
                return idx.HasValue && StructureTreeCellDisplay.GetDisplay(Row, idx.Value).IsPlaceholder;
            }
        }

        public string ColumnTypeDisplay
        {
            get
            {
                int? idx = StructureTypeColumnIndex(Row);
                if (!idx.HasValue)
                {
                    return "";
                }

                return StructureTreeCellDisplay.GetDisplay(Row, idx.Value).Display;
            }
        }

        public bool ColumnTypeIsPlaceholder
        {
            get
            {
                int? idx = StructureTypeColumnIndex(Row);
                return idx.HasValue && StructureTreeCellDisplay.GetDisplay(Row, idx.Value).IsPlaceholder;
            }
        }

        /// <summary>
        /// Looks the name up through Raw, with the same column_name-then-name fallback. An empty
        /// name matches only if PrimaryKeys contains an empty string.
        /// </summary>
        public bool IsPrimaryKey => PrimaryKeys.Contains(Row?.Raw("column_name") ?? Row?.Raw("name") ?? "");

        public Visibility PrimaryKeyVisibility => IsPrimaryKey ? Visibility.Visible : Visibility.Collapsed;

        public bool WillDelete => Row?.WillDelete ?? false;
        public bool WillInsert => Row?.WillInsert ?? false;
        public bool IsRowModified => Row?.IsModified() ?? false;

        /// <summary>
        /// Checks delete, then insert, then modified, so a row flagged for both deletion and
        /// insertion reports WillDelete. An empty string means no row or no pending change.
        /// </summary>
        public string ColumnState
        {
            get
            {
                if (Row == null) return "";
                if (Row.WillDelete) return "WillDelete";
                if (Row.WillInsert) return "WillInsert";
                if (Row.IsModified()) return "Modified";
                return "";
            }
        }

        /// <summary>
        /// These fixed properties have setters that discard their input, so two-way tree bindings
        /// shared with groups can write to them without effect. A column entry is never expanded
        /// and never a group.
        /// </summary>
        public bool IsColumnExpanded
        {
            get => false;
            set { }
        }
        public bool IsSelected { get; set; }
        public bool IsGroup
        {
            get => false;
            set { }
        }
        public Visibility GroupVisibility
        {
            get => Visibility.Visible;
            set { }
        }

        /// <summary>
        /// Font values are read from the settings on every get and are not raised by NotifyChanged.
        /// </summary>
        public string FontFamily => AppSetting.GetLeftSideBarFontFamily();
        public double FontSize => AppSetting.GetLeftSideBarFontSize();
        public string FontWeight => AppSetting.GetLeftSideBarFontWeight();
        public string FontStyle => AppSetting.GetLeftSideBarFontStyle();

        // Call this when Row changes or properties need refresh
        public void NotifyChanged()
        {
            // Raises a change for every property derived from Row, but not for the font or fixed
            // tree properties.
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(ColumnType));
            OnPropertyChanged(nameof(ColumnNameDisplay));
            OnPropertyChanged(nameof(ColumnNameIsPlaceholder));
            OnPropertyChanged(nameof(ColumnTypeDisplay));
            OnPropertyChanged(nameof(ColumnTypeIsPlaceholder));
            OnPropertyChanged(nameof(IsPrimaryKey));
            OnPropertyChanged(nameof(PrimaryKeyVisibility));
            OnPropertyChanged(nameof(WillDelete));
            OnPropertyChanged(nameof(WillInsert));
            OnPropertyChanged(nameof(IsRowModified));
            OnPropertyChanged(nameof(ColumnState));
        }
    }

    // Show All columns placeholder item
    public class SQLItemColumnShowAll : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public SQLItem ParentItem { get; set; }
        public int TotalCount { get; set; }
        /// <summary>
        /// Formats the localized Show_all_N_columns template with TotalCount. Setting TotalCount
        /// raises no PropertyChanged for DisplayText.
        /// </summary>
        public string DisplayText => string.Format(Localizer.Localized("Show_all_N_columns"), TotalCount);

        public bool IsColumnExpanded
        {
            get => false;
            set { }
        }
        public bool IsSelected { get; set; }
        public bool IsGroup
        {
            get => false;
            set { }
        }
        public Visibility GroupVisibility
        {
            get => Visibility.Visible;
            set { }
        }

        public string FontFamily => AppSetting.GetLeftSideBarFontFamily();
        public double FontSize => AppSetting.GetLeftSideBarFontSize();

        public SQLItemColumnShowAll(SQLItem parent, int totalCount)
        {
            ParentItem = parent;
            TotalCount = totalCount;
        }
    }

    /// <summary>
    /// A named group of sidebar items. When Option is 1, items are chosen by an exact name list;
    /// any other value matches items against Rules.
    /// </summary>
    public class SQLItemGroup
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public List<Dictionary<string, object>> Rules { get; set; }
        public int Option { get; set; }
        public List<string> Names { get; set; }
        public string Section { get; set; }

        /// <summary>
        /// IsColumnExpanded is an alias of IsExpanded, so the expansion binding shared with column
        /// entries drives the group's own expansion state.
        /// </summary>
        public bool IsColumnExpanded
        {
            get => IsExpanded;
            set => IsExpanded = value;
        }
        public bool IsExpanded { get; set; }
        public bool IsSelected
        {
            get => false;
            set { }
        }
        public bool IsGroup
        {
            get => true;
            set { }
        }
        public Visibility GroupVisibility
        {
            get => Visibility.Visible;
            set { }
        }

        public string FontFamily => AppSetting.GetLeftSideBarFontFamily();
        public double FontSize => AppSetting.GetLeftSideBarFontSize();
        public string FontWeight => AppSetting.GetLeftSideBarFontWeight();
        public string FontStyle => AppSetting.GetLeftSideBarFontStyle();

        /// <summary>
        /// A group built by the first constructor has a null Raw until Save runs. After that, and
        /// for groups read from storage, Raw is the same dictionary object held in Conn.ItemGroups,
        /// so writing to it changes the stored group.
        /// </summary>
        public Dictionary<string, object> Raw { get; private set; }
        public Connection Conn { get; private set; }
        public string Database { get; private set; }
        public ObservableCollection<SQLItem> Items { get; } = new ObservableCollection<SQLItem>();

        /// <summary>
        /// Creates an unsaved group with an empty name and ID and a single default rule, and
        /// Section defaults to Tables.
        /// </summary>
        public SQLItemGroup(Connection connection, string database, string section)
        {
            Conn = connection;
            Database = database;
            ID = "";
            Name = "";
            // The default Name contains rule has an empty query, and such a rule never matches. A
            // new group therefore holds no items until a query is entered or Option is set to 1.
            Rules = new List<Dictionary<string, object>> {
                new Dictionary<string, object> { ["operator"] = "Name contains", ["query"] = "" }
            };
            Option = 0;
            Names = new List<string>();
            Section = section ?? "Tables";
            var key = database + "." + Name;
            // The group starts expanded only when SectionStates maps the key database.Name to
            // exactly expanded. Because Name is still empty here, the key is the database name
            // followed by a dot.
            IsExpanded = connection.SectionStates.ContainsKey(key) && connection.SectionStates[key] == "expanded";
        }

        public SQLItemGroup(Dictionary<string, object> obj, Connection connection, string database)
        {
            // Keeps a reference to the stored dictionary in Raw. Rules and names are accepted only
            // as a List<object>, and entries that are not dictionaries or strings are dropped.
            Raw = obj;
            Conn = connection;
            Database = database;
            ID = obj.ContainsKey("id") ? obj["id"].ToString() : "";
            Name = obj.ContainsKey("name") ? obj["name"].ToString() : "";

            // Parse rules from [Dictionary<string, object>] structure
            Rules = new List<Dictionary<string, object>>();
            if (obj.ContainsKey("rules") && obj["rules"] is List<object> rulesList)
            {
                foreach (var ruleObj in rulesList)
                {
                    if (ruleObj is Dictionary<string, object> ruleDict)
                    {
                        Rules.Add(ruleDict);
                    }
                }
            }

            // If no rules were parsed, create a default rule
            if (Rules.Count == 0)
            {
                Rules = new List<Dictionary<string, object>> {
                    new Dictionary<string, object> { ["operator"] = "Name contains", ["query"] = "" }
                };
            }

            // Only a boxed int is accepted. Any other stored type, such as a long, gives 0 and so
            // falls back to rule-based matching.
            Option = obj.ContainsKey("option") && obj["option"] is int optionInt ? optionInt : 0;

            // Parse names collection
            if (obj.ContainsKey("names") && obj["names"] is List<object> namesList)
            {
                Names = new List<string>();
                foreach (object nameObj in namesList)
                {
                    if (nameObj is string str)
                    {
                        Names.Add(str);
                    }
                }
            }
            else
            {
                Names = new List<string>();
            }

            Section = obj.ContainsKey("section") ? obj["section"].ToString() : "Tables";

            var key = database + "." + Name;
            IsExpanded = connection.SectionStates.ContainsKey(key) && connection.SectionStates[key] == "expanded";
        }

        /// <summary>
        /// Clears Items first, so each call replaces the previous contents. Matching items are
        /// added in input order, matched favorites are then moved to the top, and the non-matching
        /// items are returned.
        /// </summary>
        public List<SQLItem> FilterItems(List<SQLItem> items)
        {
            Items.Clear();
            var unused = new List<SQLItem>();
            var favorites = new List<SQLItem>();

            foreach (var item in items)
            {
                if (MatchRules(item))
                {
                    if (item.IsFavorite)
                    {
                        // Inserting at the front here and again below reverses the order twice, so
                        // favorites keep their input order. For example, favorites A then B become
                        // the list [B, A]; inserting B and then A at index 0 puts A first, then B,
                        // above the other matches.
                        favorites.Insert(0, item);
                        continue;
                    }
                    Items.Add(item);
                }
                else
                {
                    unused.Add(item);
                }
            }

            foreach (var favorite in favorites)
            {
                Items.Insert(0, favorite);
            }

            return unused;
        }

        /// <summary>
        /// With Option 1, an item matches when its name is in Names exactly. Otherwise every rule
        /// must match; a name rule with an empty query fails the item, and so does an operator that
        /// fits none of the cases below. An empty Rules list matches everything.
        /// </summary>
        private bool MatchRules(SQLItem item)
        {
            if (Option == 1)
            {
                return Names.Contains(item.Name);
            }

            foreach (var rule in Rules)
            {
                if (rule == null) continue;

                // GetOp turns shorthand such as contains into name contains. A non-string operator
                // becomes an empty string, which fits no case and so fails the item.
                string op = rule.ContainsKey("operator") && rule["operator"] is string opStr ? GetOp(opStr) : "";
                string query = rule.ContainsKey("query") && rule["query"] is string qStr ? qStr : "";

                bool match = false;
                switch (op.ToLower())
                {
                    case "name contains":
                        match = !string.IsNullOrEmpty(query) && item.Name.Contains(query);
                        break;
                    case "name not contains":
                        match = !string.IsNullOrEmpty(query) && !item.Name.Contains(query);
                        break;
                    case "name contains - case insensitive":
                        match = !string.IsNullOrEmpty(query) && item.Name.ToLower().Contains(query.ToLower());
                        break;
                    case "name not contains - case insensitive":
                        match = !string.IsNullOrEmpty(query) && !item.Name.ToLower().Contains(query.ToLower());
                        break;
                    case "name has prefix":
                        match = !string.IsNullOrEmpty(query) && item.Name.StartsWith(query);
                        break;
                    case "name has suffix":
                        match = !string.IsNullOrEmpty(query) && item.Name.EndsWith(query);
                        break;
                    case "name has prefix - case insensitive":
                        match = !string.IsNullOrEmpty(query) && item.Name.ToLower().StartsWith(query.ToLower());
                        break;
                    case "name has suffix - case insensitive":
                        match = !string.IsNullOrEmpty(query) && item.Name.ToLower().EndsWith(query.ToLower());
                        break;
                    // The type tests ignore the query, and is view also accepts materializedview.
                    case "is table":
                        match = item.Type == "table";
                        break;
                    case "is view":
                        match = item.Type == "view" || item.Type == "materializedview";
                        break;
                }

                if (!match) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns without doing anything when there is no connection. Rules and Names are stored
        /// as List&lt;object&gt; because the reading constructor accepts only that type, so a saved
        /// group loads back unchanged.
        /// </summary>
        public void Save()
        {
            if (Conn == null) return;

            if (Raw == null)
            {
                // New group
                ID = Guid.NewGuid().ToString().ToUpper();
                Raw = new Dictionary<string, object> {
                    ["id"] = ID,
                    ["name"] = Name,
                    ["rules"] = Rules.OfType<object>().ToList(),
                    ["option"] = Option,
                    ["names"] = Names.OfType<object>().ToList(),
                    ["section"] = Section
                };
                Conn.ItemGroups.Add(Raw);
            }
            else
            {
                // Update existing
                var itemGroup = FindItemGroupByID(ID, Conn, Database);
                if (itemGroup != null && itemGroup.Raw != Raw)
                {
                    Raw = itemGroup.Raw;
                }

                if (Raw != null)
                {
                    Raw["id"] = ID;
                    Raw["name"] = Name;
                    Raw["rules"] = Rules.OfType<object>().ToList();
                    Raw["option"] = Option;
                    Raw["names"] = Names.OfType<object>().ToList();
                    Raw["section"] = Section;
                }
            }

            Conn.Save();
        }

        /// <summary>
        /// Wraps each dictionary in connection.ItemGroups in a new group object and skips entries
        /// that are not dictionaries. Every call creates fresh instances, but they share the stored
        /// dictionaries.
        /// </summary>
        public static List<SQLItemGroup> BuildGroups(Connection connection, string database)
        {
            var groups = new List<SQLItemGroup>();
            foreach (object obj in connection.ItemGroups)
            {
                if (obj is Dictionary<string, object> dict)
                {
                    var group = new SQLItemGroup(dict, connection, database);
                    groups.Add(group);
                }
            }
            return groups;
        }

        /// <summary>
        /// Searches freshly built groups in order and returns the first whose ID equals id exactly,
        /// with case counting, or null if none does.
        /// </summary>
        public static SQLItemGroup FindItemGroupByID(string id, Connection connection, string database)
        {
            var groups = BuildGroups(connection, database);
            foreach (var group in groups)
            {
                if (group != null && group.ID == id)
                    return group;
            }
            return null;
        }

        /// <summary>
        /// Converts an operator to the lowercase form that MatchRules switches on. is table, is
        /// view and blank values pass through unchanged, operators starting with name in any case
        /// are lowercased, and anything else gets a name prefix; for example, Has Suffix becomes
        /// name has suffix.
        /// </summary>
        public static string GetOp(string op)
        {
            if (op == "is table" || op == "is view" || string.IsNullOrWhiteSpace(op))
            {
                return op;
            }
            if (op.ToLower().StartsWith("name"))
            {
                return op.ToLower();
            }
            return "name " + op.ToLower();
        }
    }
}
