using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The results of the favourite or history query search, shown in place of the tree while the
    /// search field holds text: the files grouped by folder, each with its matching lines. Enter or
    /// a double click opens the file at the match, Ctrl+Enter runs the file.
    /// </summary>
    public partial class QuerySearchView : UserControl
    {
        /// <summary>The files searched, read again on every search.</summary>
        public Func<IEnumerable<QuerySearchItem>> ItemsProvider { get; set; }

        public event Action<QuerySearchItem, QuerySearchMatch> OpenRequested;
        public event Action<QuerySearchItem> RunRequested;
        /// <summary>Escape in the list: focus goes back to the search field.</summary>
        public event Action EscapeRequested;

        private readonly QuerySearchRows Rows = new QuerySearchRows();
        private string Text = "";
        private CancellationTokenSource SearchCancellation;

        /// <summary>True while there is text to search for; the tree is hidden meanwhile.</summary>
        public bool IsActive => Text.Length > 0;

        public QuerySearchView()
        {
            InitializeComponent();
            ResultList.ItemsSource = Rows.Rows;
            Loaded += (sender, e) => QuerySearchSettings.Changed += Refresh;
            Unloaded += (sender, e) => QuerySearchSettings.Changed -= Refresh;
        }

        public void SetText(string text)
        {
            text ??= "";
            if (text == Text)
                return;
            Text = text;
            Rows.Begin();
            Refresh();
        }

        /// <summary>
        /// Searches again with the current text, keeping which groups and files were collapsed.
        /// </summary>
        public async void Refresh()
        {
            SearchCancellation?.Cancel();
            if (!IsActive || ItemsProvider == null)
            {
                Rows.Clear();
                SummaryText.Text = "";
                return;
            }
            var pattern = QuerySearchPattern.Create(Text, QuerySearchSettings.Options, out var error);
            if (pattern == null)
            {
                Rows.Clear();
                SummaryText.Text = error ?? "";
                return;
            }
            var cancellation = new CancellationTokenSource();
            SearchCancellation = cancellation;
            var provider = ItemsProvider;
            try
            {
                var results = await Task.Run(() => QuerySearchService.Search(provider(), pattern, cancellation.Token), cancellation.Token);
                if (cancellation.IsCancellationRequested)
                    return;
                Rows.Replace(results);
                SummaryText.Text = $"{Rows.MatchCount:N0} / {Rows.ResultCount:N0}";
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Keys typed in the search field that act on the list: Up and Down move the selection,
        /// Enter opens (Ctrl+Enter runs) the selected row, Alt+C, Alt+W and Alt+R toggle the match
        /// options. Returns true when the key was used.
        /// </summary>
        public bool HandleSearchFieldKey(KeyEventArgs e)
        {
            if (!IsActive)
                return false;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (Keyboard.Modifiers == ModifierKeys.Alt)
            {
                switch (key)
                {
                    case Key.C: QuerySearchSettings.ToggleMatchCase(); return true;
                    case Key.W: QuerySearchSettings.ToggleWholeWord(); return true;
                    case Key.R: QuerySearchSettings.ToggleRegex(); return true;
                }
                return false;
            }
            switch (key)
            {
                case Key.Down:
                    Select(Rows.Next(ResultList.SelectedItem as QuerySearchRow, 1));
                    return true;
                case Key.Up:
                    Select(Rows.Next(ResultList.SelectedItem as QuerySearchRow, -1));
                    return true;
                case Key.Enter:
                    return Activate(ResultList.SelectedItem as QuerySearchRow ?? Rows.First, (Keyboard.Modifiers & ModifierKeys.Control) != 0);
            }
            return false;
        }

        private void Select(QuerySearchRow row)
        {
            if (row == null)
                return;
            ResultList.SelectedItem = row;
            ResultList.ScrollIntoView(row);
        }

        private bool Activate(QuerySearchRow row, bool run)
        {
            switch (row)
            {
                case QuerySearchFileRow file:
                    if (run) RunRequested?.Invoke(file.Item);
                    else OpenRequested?.Invoke(file.Item, file.Matches.FirstOrDefault()?.Match);
                    return true;
                case QuerySearchMatchRow match:
                    if (run) RunRequested?.Invoke(match.File.Item);
                    else OpenRequested?.Invoke(match.File.Item, match.Match);
                    return true;
            }
            return false;
        }

        private void ResultListMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Activate(ResultList.SelectedItem as QuerySearchRow, false))
                e.Handled = true;
        }

        private void ResultListMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click on a group folds or unfolds it.
            if (ResultList.SelectedItem is QuerySearchGroupRow group)
            {
                Rows.Toggle(group);
            }
        }

        private void ResultListKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    EscapeRequested?.Invoke();
                    e.Handled = true;
                    break;
                case Key.Enter:
                    e.Handled = Activate(ResultList.SelectedItem as QuerySearchRow, (Keyboard.Modifiers & ModifierKeys.Control) != 0);
                    break;
                case Key.Left:
                case Key.Right:
                    if (ResultList.SelectedItem is QuerySearchFileRow file && file.HasMatches && file.IsExpanded == (e.Key == Key.Left))
                    {
                        Rows.Toggle(file);
                        e.Handled = true;
                    }
                    break;
            }
        }
    }
}
