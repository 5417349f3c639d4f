using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The content of a query tab: one or more query panes (CustomQuery) stacked in SplitView. A
    /// pane's "split down" adds a pane under it; the pane that had focus last is the current one.
    /// The tab's title, saved query and close checks are the first pane's.
    /// </summary>
    public class CustomQueryController : UserControl
    {
        public event EventHandler TitleUpdatedEvent;
        public event EventHandler OnOpenSplitRight;

        /// <summary>The panes, top to bottom, with a splitter between two panes.</summary>
        public Grid SplitView { get; } = new Grid();

        private readonly DatabaseService DatabaseSv;
        private readonly int Index;
        private CustomQuery? FocusedQuery;

        public CustomQueryController(DatabaseService database, int index)
        {
            DatabaseSv = database;
            Index = index;
            Content = SplitView;
            AddQuery();
        }

        private CustomQuery MainQuery => Queries().First();

        private System.Collections.Generic.IEnumerable<CustomQuery> Queries()
        {
            return SplitView.Children.OfType<CustomQuery>();
        }

        private CustomQuery AddQuery()
        {
            int paneIndex = Queries().Count();
            if (paneIndex > 0)
            {
                var splitter = new GridSplitter { Height = 4, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows };
                SplitView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(splitter, SplitView.RowDefinitions.Count - 1);
                SplitView.Children.Add(splitter);
            }

            var query = new CustomQuery(DatabaseSv, $"{Index}-{paneIndex}");
            SplitView.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(query, SplitView.RowDefinitions.Count - 1);
            SplitView.Children.Add(query);

            query.TitleUpdatedEvent += (o, e) => TitleUpdatedEvent?.Invoke(this, e);
            query.OnOpenSplitRight += (o, e) => OnOpenSplitRight?.Invoke(this, e);
            query.AddSplittedViewEvent += (o, e) => AddQuery();
            query.CustomQueryIsFocusedEvent += (o, e) => FocusedQuery = o as CustomQuery;
            return query;
        }

        private CustomQuery CurrentQuery()
        {
            return FocusedQuery != null && SplitView.Children.Contains(FocusedQuery) ? FocusedQuery : MainQuery;
        }

        /// <summary>
        /// The current pane: the query editor a plugin's script works on (its currentSelectedString,
        /// replaceStringInRange, ... are the pane's).
        /// </summary>
        public CustomQuery CurrentQueryEditor()
        {
            return CurrentQuery();
        }

        public Query EditedQuery()
        {
            return MainQuery.EditedQuery;
        }

        public string BuildSQLTabHeader()
        {
            return MainQuery.BuildSQLTabHeader();
        }

        public string BuildSQLTabTitle()
        {
            return MainQuery.BuildSQLTabTitle();
        }

        public bool IsQueryEdited()
        {
            return MainQuery.IsQueryEdited();
        }

        public bool IsExecuting()
        {
            return Queries().Any(query => query.IsExecuting);
        }


        /// <summary>The window title while the current pane runs its queries.</summary>
        public string BuildExecutingTitle()
        {
            var executing = Queries().FirstOrDefault(query => query.IsExecuting) ?? CurrentQuery();
            return executing.BuildExecutingTitle();
        }

        public void ReloadTheme()
        {
            foreach (var query in Queries())
                query.ReloadTheme();
        }

        public void DiscardQueryChangesForClose()
        {
            foreach (var query in Queries())
                query.DiscardQueryChangesForClose();
        }

        /// <summary>
        /// What the tab opens with: a saved query (Query), a restored editor tab (EditorTabCache:
        /// its file, else its text), or SQL text; null leaves the editor empty.
        /// </summary>
        public void LoadData(object data)
        {
            switch (data)
            {
                case Query query:
                    MainQuery.SetQuery(query);
                    break;
                case MelsaVel.Source.Models.WorkspaceCache.EditorTabCache cache:
                    var saved = cache.IsFilePath() ? Query.FromPath(cache.Data) : null;
                    if (saved != null)
                        MainQuery.SetQuery(saved);
                    else
                        MainQuery.SetText(cache.Data);
                    break;
                case string text:
                    MainQuery.SetText(text);
                    break;
            }
        }

        /// <summary>Appends the SQL to the current pane and runs what was added when asked.</summary>
        public void InsertQuery(string text, bool execute)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var query = CurrentQuery();
            query.AppendText(text);
            if (execute)
                query.ExecuteStatement(text);
        }

        /// <summary>Every pane saves its edits if needed (asking first); false when one is cancelled.</summary>
        public bool PrepareForClose()
        {
            bool ok = true;
            foreach (var query in Queries())
            {
                if (!query.SaveQueryIfNeeded())
                    ok = false;
            }
            return ok;
        }

        /// <summary>The tab as the workspace cache keeps it: the first pane's file or text.</summary>
        public MelsaVel.Source.Models.WorkspaceCache.EditorTabCache BuildCache()
        {
            return MainQuery.BuildWorkspaceEditorCache();
        }

        internal void CleanUpForRemoval()
        {
            foreach (var query in Queries().ToList())
                query.CleanUpForRemoval();
            FocusedQuery = null;
            TitleUpdatedEvent = null;
            OnOpenSplitRight = null;
        }
    }
}
