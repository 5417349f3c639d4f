/*
 * Two static classes keep the match-case, whole-word and regex flags of two searches in the
 * application settings. Each toggle flips one flag, saves the settings and then raises that
 * class's Changed event, so listeners that read Options again see the new value. QuerySearchView
 * subscribes its Refresh to QuerySearchSettings.Changed while it is loaded, so a toggle reruns the
 * query search.
 */
using System;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Match options of the favourite and history query search, kept in the settings.
    /// </summary>
    public static class QuerySearchSettings
    {
        public static event Action Changed;

        /// <summary>
        /// Built anew on every read from the three flags' current values, so a caller holds the
        /// values as they were when it read them.
        /// </summary>
        public static QuerySearchOptions Options => new QuerySearchOptions(
            AppDelegate.AppSetting.QuerySearchMatchCase,
            AppDelegate.AppSetting.QuerySearchWholeWord,
            AppDelegate.AppSetting.QuerySearchRegex);

        public static void ToggleMatchCase()
        {
            AppDelegate.AppSetting.QuerySearchMatchCase = !AppDelegate.AppSetting.QuerySearchMatchCase;
            Save();
        }

        public static void ToggleWholeWord()
        {
            AppDelegate.AppSetting.QuerySearchWholeWord = !AppDelegate.AppSetting.QuerySearchWholeWord;
            Save();
        }

        public static void ToggleRegex()
        {
            AppDelegate.AppSetting.QuerySearchRegex = !AppDelegate.AppSetting.QuerySearchRegex;
            Save();
        }

        /// <summary>
        /// Saves before notifying, so handlers run after the settings are persisted; with no
        /// subscriber nothing is raised.
        /// </summary>
        private static void Save()
        {
            AppDelegate.AppSetting.Save();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Match options of the row search (grid and row detail), kept in the settings.
    /// </summary>
    public static class RowSearchSettings
    {
        public static event Action Changed;

        /// <summary>
        /// Read the same way as the query search options but from separate settings, so toggling
        /// one search leaves the other unchanged.
        /// </summary>
        public static QuerySearchOptions Options => new QuerySearchOptions(
            AppDelegate.AppSetting.RowSearchMatchCase,
            AppDelegate.AppSetting.RowSearchWholeWord,
            AppDelegate.AppSetting.RowSearchRegex);

        public static void ToggleMatchCase()
        {
            AppDelegate.AppSetting.RowSearchMatchCase = !AppDelegate.AppSetting.RowSearchMatchCase;
            Save();
        }

        public static void ToggleWholeWord()
        {
            AppDelegate.AppSetting.RowSearchWholeWord = !AppDelegate.AppSetting.RowSearchWholeWord;
            Save();
        }

        public static void ToggleRegex()
        {
            AppDelegate.AppSetting.RowSearchRegex = !AppDelegate.AppSetting.RowSearchRegex;
            Save();
        }

        private static void Save()
        {
            AppDelegate.AppSetting.Save();
            Changed?.Invoke();
        }
    }
}
