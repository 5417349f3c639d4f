/*
 * Runs a keyword search across every table of the connected database and shows, for each table,
 * how many rows match. Starting a search resets the counters and puts one background job on the
 * database service's queue. That job calls SearchNext repeatedly: each call either loads a
 * schema's items or counts the matches in one table, until the schemas run out. SchemaIndex,
 * ItemIndex and Items keep the position between calls. Matches are handed to the UI thread, where
 * AddItemToSection builds either a flat list or per-schema groups in Sections, and the same button
 * then pauses and resumes the running job.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control;

/// <summary>
/// One matched table in the result list; Count is the number of matching rows and Detail is the
/// text shown for it.
/// </summary>
public class SearchResult : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public SQLItem Item { get; set; }
    public int Count { get; set; }
    public string Detail => $"{Count} founds";

    public SearchResult(SQLItem item, int count)
    {
        Item = item;
        Count = count;
    }
}

/// <summary>
/// A group of SearchResult rows that share one schema name; SearchCount is the total of matching
/// rows for that schema.
/// </summary>
public class SearchSectionResult : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string Name { get; set; }
    public int SearchCount { get; set; }
    public string Detail => $"{SearchCount} founds";
    public ObservableCollection<object> Items { get; set; }

    public SearchSectionResult(string name, int searchCount)
    {
        Name = name;
        SearchCount = searchCount;
        Items = new ObservableCollection<object>();
    }

    /// <summary>
    /// Raises the change for Detail rather than SearchCount, because Detail is the displayed text
    /// derived from it.
    /// </summary>
    public void UpdateSearchCount(int searchCount)
    {
        SearchCount = searchCount;
        OnPropertyChanged("Detail");
    }
}

public partial class DatabaseSearchController : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// All scans every table, while None limits the scan to the names typed into the items token
    /// field. The default value is All, which matches the initial SearchTypeTitle.
    /// </summary>
    private enum ItemsSearchType
    {
        All,
        None
    }

    private ItemsSearchType SearchType;

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public DatabaseService DatabaseSv { get; set; }
    public string Formula { get; set; } = "";
    public ObservableCollection<object> Formulas { get; set; } = new ObservableCollection<object>();
    public string SearchTypeTitle { get; set; } = "Search all items";
    private string Keyword = "";
    /// <summary>
    /// The UI thread writes this on button clicks and the queue's worker loop reads it, so it is
    /// volatile to make each change visible to that loop.
    /// </summary>
    private volatile bool Paused = false;
    private int TotalResult = 0;
    /// <summary>
    /// Running match count for the schema being scanned; SearchNext resets it to zero whenever it
    /// moves to the next schema.
    /// </summary>
    private int TotalResultInSection = 0;
    /// <summary>
    /// Counts tables with at least one match, not all tables scanned.
    /// </summary>
    private int TotalItems = 0;
    private List<string> SearchScopes = new List<string>();
    private readonly List<string> SearchErrors = new List<string>();
    /// <summary>
    /// Items of the current schema; null means they are not loaded yet, which tells SearchNext to
    /// load them.
    /// </summary>
    private List<SQLItem> Items;
    private int SchemaIndex = 0;
    private int ItemIndex = 0;
    private bool IsSearching = false;
    public ObservableCollection<object> Sections { get; set; } = new ObservableCollection<object>();

    public event EventHandler SearchInDatabaseClosed;

    public delegate void OpenSearchInDatabaseResultHandler(SQLItem item, AdvancedFilter filter);

    public event OpenSearchInDatabaseResultHandler OpenSearchInDatabaseResult;

    public DatabaseSearchController()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Pluralises both parts, e.g. TotalResult 5 and TotalItems 1 give "5 results in 1 item".
    /// </summary>
    private string GetResultCount()
    {
        var resultText = TotalResult == 1 ? "1 result" : $"{TotalResult} results";
        var itemText = TotalItems == 1 ? "1 item" : $"{TotalItems} items";
        return $"{resultText} in {itemText}";
    }

    private void ResetSearchButton()
    {
        // Dispatched because the queue's worker also calls this, and that thread cannot touch the
        // button directly.
        this.Dispatcher.Invoke(() =>
        {
            SearchBtn.Content = "Start Search";
            SearchBtn.IsEnabled = true;
            IsSearching = false;
        });
    }

    /// <summary>
    /// Fills the operator list from the database driver and keeps Formula pointing at an entry that
    /// is offered.
    /// </summary>
    public void ReloadData()
    {
        if (DatabaseSv == null || DatabaseSv.database == null)
        {
            return;
        }

        var data = DatabaseSv.database.Operators()
            .Select<object, object>(e =>
            {
                if (e == null)
                {
                    // Null entries from Operators() become Separator objects, so the list shows a
                    // divider at that point.
                    return new Separator();
                }
                return e;
            }).ToList();

        Formulas.Clear();
        foreach (var o in data)
        {
            Formulas.Add(o);
        }
        // A current Formula that is still offered is kept. Otherwise "Contains" is preferred, then
        // the first entry, and with an empty list Formula stays unchanged.
        if (string.IsNullOrEmpty(Formula) || Formulas.Contains(Formula) == false)
        {
            var containsIdx = Formulas.IndexOf("Contains");
            if (containsIdx >= 0 && containsIdx < Formulas.Count)
            {
                Formula = "Contains";
                OnPropertyChanged("Formula");
            }
            else if (Formulas.Count > 0)
            {
                Formula = Formulas[0].ToString();
                OnPropertyChanged("Formula");
            }
        }
        else
        {
            if (Formulas.Count > 0)
            {
                Formula = Formulas[Formulas.IndexOf(Formula)].ToString();
                OnPropertyChanged("Formula");
            }
            else
            {
                Formula = "";
                OnPropertyChanged("Formula");
            }
        }
    }

    private void CloseSearch(object sender, RoutedEventArgs e)
    {
        SearchInDatabaseClosed?.Invoke(sender, e);
    }

    private void ItemsSearchTypeChanged(object sender, RoutedEventArgs e)
    {
        // A new menu is built on each click, so its check marks always match the current
        // SearchType.
        var menu = new ContextMenu();
        var allMenu = new MenuItem { Header = "Search all items", IsChecked = this.SearchType == ItemsSearchType.All };
        var noneMenu = new MenuItem { Header = "Select items", IsChecked = this.SearchType == ItemsSearchType.None };
        menu.Items.Add(allMenu);
        menu.Items.Add(noneMenu);
        allMenu.Click += (o, d) =>
        {
            SearchType = ItemsSearchType.All;
            SearchTypeTitle = "Search all items";
            ItemsField.Visibility = Visibility.Collapsed;
            OnPropertyChanged("SearchTypeTitle");
        };
        noneMenu.Click += (o, f) =>
        {
            SearchType = ItemsSearchType.None;
            SearchTypeTitle = "Select items";
            // The items field is visible only in "Select items" mode, where its tokens limit the
            // scan.
            ItemsField.Visibility = Visibility.Visible;
            OnPropertyChanged("SearchTypeTitle");
        };
        menu.IsOpen = true;
    }

    private void StartSearching(object sender, RoutedEventArgs e)
    {
        // While a search runs, the button only toggles pause and resume; no new search starts.
        if (IsSearching)
        {
            if (Paused)
            {
                Paused = false;
                SearchBtn.Content = "Pause";
            }
            else
            {
                Paused = true;
                SearchBtn.Content = "Resume";
            }
            return;
        }
        IsSearching = true;
        Paused = false;
        SearchBtn.Content = "Pause";

        // Keyword is captured once here, so edits to the text box during the search do not change
        // it.
        Keyword = SearchTb.Text;
        TotalResult = 0;
        SearchErrors.Clear();
        TotalResultInSection = 0;
        TotalItems = 0;
        Items = null;
        SchemaIndex = 0;
        ItemIndex = 0;
        // Tokens are read even in All mode; SearchNext consults them only in None mode.
        SearchScopes = this.ItemsTokenField.GetTokens();
        Sections.Clear();
        if (DatabaseSv == null)
        {
            ResetSearchButton();
            return;
        }
        // The work runs on the service's queue, which keeps the queries off the UI thread.
        DatabaseSv?.Queue.Enqueue(() =>
        {
            var adapter = DatabaseSv;
            if (adapter == null)
            {
                ResetSearchButton();
                return;
            }
            var database = adapter.database;
            if (database == null)
            {
                ResetSearchButton();
                return;
            }
            var conn = database.AvailableConnection();
            if (conn == null)
            {
                ResetSearchButton();
                return;
            }
            // The connection is marked busy while queries may run and released while paused.
            conn.IsBusy = true;
            // Each SearchNext call does one step; a false return means every schema has been
            // visited.
            while (SearchNext(Keyword, conn, adapter, database))
            {
                while (Paused)
                {
                    conn.IsBusy = false;
                }
                conn.IsBusy = true;
            }
            conn.IsBusy = false;
            while (Paused) { }
            if (!Paused)
            {
                this.Dispatcher.Invoke(() =>
                {
                    // When errors occurred, the status keeps the totals and adds the failure count
                    // and the first message, while the tooltip lists every message.
                    SearchStatus.Text = SearchErrors.Count == 0 ? GetResultCount() : $"{GetResultCount()} - {SearchErrors.Count} failed: {SearchErrors[0]}";
                    SearchStatus.ToolTip = SearchErrors.Count == 0 ? null : string.Join("\n", SearchErrors);
                    if (SearchErrors.Count > 0)
                    {
                        Alert.ShowInMain(string.Join("\n", SearchErrors), Localizer.Localized("Error"));
                    }
                    SearchBtn.Content = "Start Search";
                    SearchBtn.IsEnabled = true;
                    IsSearching = false;
                });
            }
        });
    }

    /// <summary>
    /// Moves the search cursor forward by one step and returns whether more steps remain. A step
    /// does one of four things: loads the current schema's items, moves to the next schema once
    /// those items are used up, skips a table outside the chosen scope, or counts the matching rows
    /// in one table. A failed query is recorded in SearchErrors and the walk continues.
    /// </summary>
    private bool SearchNext(string keyword, ConnectionInterface conn, DatabaseService adapter, DatabaseInterface database)
    {
        if (SchemaIndex < 0 || SchemaIndex >= adapter.Schemas.Count)
        {
            return false;
        }

        var schema = adapter.Schemas[SchemaIndex];
        if (Items == null)
        {
            Items = new List<SQLItem>();
            // Loaded once per schema; the members of every returned section are merged into one
            // list.
            var tableSections = database.LoadItems(conn, adapter.DatabaseName, schema, true);
            foreach (var section in tableSections)
            {
                // Keeps items of this schema, items with no schema, and items whose schema is not
                // among the service's schemas.
                Items.AddRange(section.Members.Where(o => string.IsNullOrEmpty(o.Schema) || o.Schema == schema || !adapter.Schemas.Contains(o.Schema)));
            }
        }
        // A schema with no items also lands here and simply moves on to the next schema.
        if (Items == null || ItemIndex < 0 || ItemIndex >= Items.Count)
        {
            SchemaIndex++;
            ItemIndex = 0;
            Items = null;
            TotalResultInSection = 0;
            return true;
        }
        var table = Items[ItemIndex];
        // Incremented before the scope check and the queries, so a skipped or failed table is
        // never retried.
        ItemIndex++;
        if (SearchType == ItemsSearchType.None && SearchScopes.Contains(table.Name) == false)
        {
            return true;
        }

        this.Dispatcher.Invoke(() =>
        {
            SearchStatus.Text = "scanning " + table.Name;
        });

        // The columns from this select are cached on the table and used to build the filter
        // condition.
        var query = database.SelectQuery(table, new List<string>(), 0, 1, "", "", false, AppDelegate.AppSetting.DefaultTableOrderBy);
        var result = conn.Execute(query);
        if (result.Status != QueryStatus.Success)
        {
            SearchErrors.Add(table.Schema + "." + table.Name + ": " + result.Message);
            return true;
        }
        table.CachedField = result.Columns;
        // Builds a condition that tests the keyword against any column with the chosen Formula,
        // the same pair of values SearchResultMouseDown uses when it reopens the table.
        var filterCondition = DatabaseHelper.GetFilterCondition(database, keyword, "Any column", Formula, result.Columns);
        var countSql = database.CountRowsQuery(table, false, filterCondition, false);
        var countResult = conn.Execute(new QueryParams(countSql, QueryType.Data, "", null, QuerySyntax.Command));
        if (countResult.Status != QueryStatus.Success)
        {
            SearchErrors.Add(table.Schema + "." + table.Name + ": " + countResult.Message);
            return true;
        }
        // The count comes from the first cell of the first row; a missing row or a non-numeric
        // value yields 0, so the table counts as having no matches.
        var entryValue = countResult.Rows?.FirstOrDefault()?.Raw(0) ?? "0";
        var rowCount = 0;
        if (int.TryParse(entryValue, out var count))
        {
            rowCount = count;
        }
        // Only tables with matches are counted and shown; e.g. counts of 4 and then 0 leave
        // TotalItems at 1 and TotalResult at 4.
        if (rowCount > 0)
        {
            TotalItems++;
            TotalResult += rowCount;
            TotalResultInSection += rowCount;
            table.EstimatedRowsCount = rowCount;
            // Captures the schema's total at this moment for the UI call.
            var sectionCount = TotalResultInSection;
            this.Dispatcher.Invoke(() =>
            {
                AddItemToSection(schema, table, sectionCount);
            });
        }
        return true;
    }

    /// <summary>
    /// Adds a matched table to Sections on the UI thread. Results stay a flat list while they all
    /// share one schema. The first time another schema appears, the flat list is folded into a
    /// section named after the first result's schema, and later results go into per-schema
    /// sections. Example: a.t1 with 5 rows and a.t2 with 3 give [t1, t2]; then b.t3 with 2 gives
    /// [section a (8), section b (2)].
    /// </summary>
    private void AddItemToSection(string schema, SQLItem table, int sectionCount)
    {
        if (Sections.Count == 0)
        {
            Sections.Add(new SearchResult(table, table.EstimatedRowsCount));
            return;
        }
        var first = Sections[0];
        if (first is SearchSectionResult firstSection && firstSection.Name == schema)
        {
            firstSection.UpdateSearchCount(sectionCount);
            firstSection.Items.Add(new SearchResult(table, table.EstimatedRowsCount));
            return;
        }
        if (first is SearchResult r)
        {
            if (r.Item.Schema == schema)
            {
                Sections.Add(new SearchResult(table, table.EstimatedRowsCount));
                return;
            }
            // The folded section's total is rebuilt by adding up the counts of the flat results.
            var section = new SearchSectionResult(r.Item.Schema, 0);
            foreach (var o in Sections)
            {
                if (o is SearchResult s)
                {
                    section.UpdateSearchCount(section.SearchCount + s.Count);
                    section.Items.Add(s);
                }
            }
            Sections.Clear();
            Sections.Add(section);
        }
        // After folding, or when sections already exist, the match goes into its schema's section,
        // or into a new section if none matches.
        foreach (var o in Sections)
        {
            if (o is SearchSectionResult s && s.Name == schema)
            {
                s.UpdateSearchCount(sectionCount);
                s.Items.Add(new SearchResult(table, table.EstimatedRowsCount));
                return;
            }
        }
        var newSection = new SearchSectionResult(schema, sectionCount);
        newSection.Items.Add(new SearchResult(table, table.EstimatedRowsCount));
        Sections.Add(newSection);
    }

    /// <summary>
    /// Opens the clicked result with a filter that uses the chosen formula and the text box's
    /// current text across any column.
    /// </summary>
    private void SearchResultMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is SearchResult searchResult)
        {
            var item = FindExisitngItem(searchResult.Item);
            if (item != null)
            {
                var filter = new AdvancedFilter
                {
                    IsEnabled = true,
                    Formula = this.Formula,
                    Column = "Any column",
                    Value = this.SearchTb.Text,
                    IsFilterApplied = false,
                    AppliedStatus = ""
                };
                OpenSearchInDatabaseResult?.Invoke(item, filter);
            }
        }
    }

    /// <summary>
    /// Returns the service's own Tables or Functions entry equal to the given item, or the given
    /// item itself when neither list has one.
    /// </summary>
    private SQLItem FindExisitngItem(SQLItem item)
    {
        var first = DatabaseSv?.Tables.Find(o => o.Equals(item));
        if (first != null)
        {
            return first;
        }
        var first2 = DatabaseSv?.Functions.Find(o => o.Equals(item));
        if (first2 != null)
        {
            return first2;
        }
        return item;
    }

    /// <summary>
    /// Enter acts like the button, so on a running search it pauses or resumes instead of starting
    /// a new one.
    /// </summary>
    private void SearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            StartSearching(sender, e);
        }
    }
}
