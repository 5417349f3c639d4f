/*
 * Defines the fixed list of quick actions offered for a database. Each
 * DatabaseQuickActionDefinition holds an id, resource keys for its title and left icon, a shortcut
 * label and a sort position. DatabaseQuickActionCatalog.All exposes the eleven entries as one
 * read-only list, built once when the static field is initialized.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Models
{
    /// <summary>
    /// A plain mutable record; every property has a public setter and no value is checked.
    /// </summary>
    public class DatabaseQuickActionDefinition
    {
        /// <summary>
        /// The catalog's ids are distinct lowercase, hyphenated strings such as open-connection.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Holds a resource key, not the title text itself; most entries follow
        /// QuickAction_&lt;Name&gt;_Title, while diagram uses Diagram.
        /// </summary>
        public string TitleResourceKey { get; set; }
        /// <summary>
        /// Also a resource key; two entries, mcp-server and mcp-activity, point at the same
        /// ServerRackIcon.
        /// </summary>
        public string LeftIconResourceKey { get; set; }
        /// <summary>
        /// Key names separated by spaces, as in Ctrl Shift K; an empty string marks an action with
        /// no shortcut.
        /// </summary>
        public string Shortcut { get; set; }
        /// <summary>
        /// Matches each entry's index in All, running from 0 through 10 in list order.
        /// </summary>
        public int CatalogOrder { get; set; }
    }

    public static class DatabaseQuickActionCatalog
    {
        /// <summary>
        /// Typed as IReadOnlyList, so entries cannot be added or removed through this interface,
        /// though each definition's properties stay settable.
        /// </summary>
        public static readonly IReadOnlyList<DatabaseQuickActionDefinition> All = new[]
        {
            new DatabaseQuickActionDefinition
            {
                // When adding an entry, keep its Id distinct from these and give it the next
                // CatalogOrder, 11, so order and index stay in step.
                Id = "sync",
                TitleResourceKey = "QuickAction_SyncDatabase_Title",
                LeftIconResourceKey = "MainWindowSyncDatabaseIcon",
                Shortcut = "",
                CatalogOrder = 0,
            },
            new DatabaseQuickActionDefinition
            {
                Id = "diagram",
                TitleResourceKey = "Diagram",
                LeftIconResourceKey = "pencilTemplateDrawingImage",
                Shortcut = "",
                CatalogOrder = 1,
            },
            new DatabaseQuickActionDefinition
            {
                Id = "backup",
                TitleResourceKey = "QuickAction_BackupDatabase_Title",
                LeftIconResourceKey = "MainWindowBackupDatabaseIcon",
                Shortcut = "",
                CatalogOrder = 2,
            },
            new DatabaseQuickActionDefinition
            {
                Id = "restore",
                TitleResourceKey = "QuickAction_RestoreDatabase_Title",
                LeftIconResourceKey = "MainWindowRestoreDatabaseIcon",
                Shortcut = "",
                CatalogOrder = 3,
            },
            new DatabaseQuickActionDefinition
            {
                Id = "open-connection",
                TitleResourceKey = "QuickAction_OpenConnection_Title",
                LeftIconResourceKey = "MainWindowOpenConnectionIcon",
                Shortcut = "Ctrl Shift K",
                CatalogOrder = 4,
            },
            new DatabaseQuickActionDefinition
            {
                Id = "open-database",
                TitleResourceKey = "QuickAction_OpenDatabase_Title",
                LeftIconResourceKey = "MainWindowOpenDatabaseIcon",
                Shortcut = "Ctrl K",
                CatalogOrder = 5,
            },
            new DatabaseQuickActionDefinition
            {
                Id = "cancel-queries",
                TitleResourceKey = "QuickAction_CancelRunningQueries_Title",
                LeftIconResourceKey = "MainWindowCancelQueriesIcon",
                Shortcut = "Ctrl .",
                CatalogOrder = 6,
            },
            new DatabaseQuickActionDefinition
            {
                Id = "user-management",
                TitleResourceKey = "QuickAction_DatabaseUserManagement_Title",
                LeftIconResourceKey = "MainWindowUserManagementIcon",
                Shortcut = "",
                CatalogOrder = 7,
            },
            new DatabaseQuickActionDefinition
            {
                Id = "mcp-server",
                TitleResourceKey = "QuickAction_MCPServer_Title",
                LeftIconResourceKey = "ServerRackIcon",
                Shortcut = "",
                CatalogOrder = 8,
            },
            new DatabaseQuickActionDefinition
            {
                Id = "mcp-activity",
                TitleResourceKey = "QuickAction_MCPActivity_Title",
                LeftIconResourceKey = "ServerRackIcon",
                Shortcut = "",
                CatalogOrder = 9,
            },
            new DatabaseQuickActionDefinition
            {
                Id = "settings",
                TitleResourceKey = "QuickAction_Settings_Title",
                LeftIconResourceKey = "PreferencesIcon",
                Shortcut = "Ctrl ,",
                CatalogOrder = 10,
            },
        };
    }
}
