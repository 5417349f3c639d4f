using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Models.WorkspaceCache;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// The open workspaces kept for the next start: saved as a workspace window's Closed handler
    /// saves them, read back as the start (App.RestoreWorkspaces) reads them. Opening the restored
    /// window needs WPF; the test stops at the cache it would open.
    /// </summary>
    [Collection("Saved connections")]
    public class WorkspaceCacheTests
    {
        [Fact]
        public void SavedWorkspacesComeBackWhileTheirConnectionIsSaved()
        {
            var connection = ConnectionStoreTests.FormConnection();
            ConnectionService.CreateConnection(connection);
            connection.Save();
            var pane = new SplitPaneCache { Items = { new ItemTabCache { ItemType = "table", Schema = "public", Name = "orders" }, new EditorTabCache { Data = "select 1" } } };
            WorkspaceCacheService.Save(new WorkspaceCache
            {
                CreatedAt = DateTime.Now,
                Workspaces = { new WorkspaceCache.WorkspaceItemCache { WorkspaceId = connection.ID, SourceId = connection.SourceID, Database = "shop", Panes = { pane } } }
            });

            Assert.True(WorkspaceCacheService.IsCacheAvailable());
            var cache = WorkspaceCacheService.Load();
            ConnectionService.LoadConnectionListSnapshot();
            Assert.True(cache.IsValid(ConnectionService.connections));
            var workspace = Assert.Single(cache.Workspaces);
            Assert.Equal(connection.ID, workspace.FindConnection(ConnectionService.connections).ID);
            Assert.Equal("shop", workspace.Database);
            var tabs = Assert.Single(workspace.Panes).Items;
            Assert.Equal("orders", Assert.IsType<ItemTabCache>(tabs[0]).Name);
            Assert.Equal("select 1", Assert.IsType<EditorTabCache>(tabs[1]).Data);

            // The connection deleted from the list as its menu deletes it: the cache no longer
            // points at a saved connection, and the start clears it.
            var revision = ConnectionService.LoadConnectionListSnapshot().Revision;
            ConnectionService.DeleteConnectionListItems(new List<object> { ConnectionService.connections.Single(c => c.ID == connection.ID) }, revision);
            ConnectionService.LoadConnectionListSnapshot();
            Assert.False(WorkspaceCacheService.Load().IsValid(ConnectionService.connections));
            WorkspaceCacheService.ClearCache();
            Assert.False(WorkspaceCacheService.IsCacheAvailable());
        }
    }
}
