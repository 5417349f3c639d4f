using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows.Components;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// Connection sources: added folders (a synced or shared folder) that hold their own
    /// connection lists beside the local list, through ConnectionService as the source pane, the
    /// move flow and the save guard call it.
    /// </summary>
    [Collection("Saved connections")]
    public class ConnectionSourceTests
    {
        private static string NewFolder()
        {
            var folder = Path.Combine(ConnectionStoreTestsHome.DataHome, "source-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string ListFile(string folder) => Path.Combine(folder, "Connections.plist");

        private static List<string> FileIDs(string path) => SourceFolder.ReadRecords(path).Select(ConnectionRecords.Id).ToList();

        private static List<string> LocalFileIDs() => FileIDs(ConnectionService.LocalFolder() + "\\Connections.plist");

        /// <summary>Another device's copy of the folder's list, written as a plist of records.</summary>
        private static void WriteList(string folder, params Dictionary<string, object>[] records)
            => File.WriteAllText(ListFile(folder), PlistCS.Plist.writeXml(records.Cast<object>().ToList()));

        /// <summary>A connection saved into the local list as its form saves it.</summary>
        private static async Task<Connection> SavedLocalConnection()
        {
            var connection = ConnectionStoreTests.FormConnection();
            ConnectionService.CreateConnection(connection);
            connection.Save();
            await ConnectionService.FlushConnectionCredentialAsync(connection);
            return connection;
        }

        private static List<object> Section(ConnectionListSnapshot snapshot, string sourceID)
            => snapshot.Roots.OfType<ConnectionSourceSection>().Single(section => section.SourceID == sourceID).Members.ToList();

        private static Connection Listed(IEnumerable<object> members, string id)
            => members.OfType<Connection>().SingleOrDefault(connection => connection.ID == id);

        /// <summary>
        /// The move as the move flow makes it: into the source's top level, no group to expand. The
        /// flow runs it inside MCPConnectionResolver.KeepingTokenAccess, which looks at WPF's
        /// Application and can't run here; the move itself is called as that wrapper calls it.
        /// </summary>
        private static ConnectionListMoveResult MoveInto(object item, string sourceID, long revision,
            out IReadOnlyDictionary<ConnectionItemKey, ConnectionItemKey> renames)
            => ConnectionService.MoveConnectionListItems(new List<object> { item }, sourceID, "", 0, 0, false, revision, out renames);

        /// <summary>
        /// The pane adds a folder as a source; the move flow takes a saved local connection into
        /// it. The start window then lists it under that source's section, the folder's list file
        /// holds it (without its passwords), the local list file no longer does, and its secrets
        /// still come from this PC's credential file.
        /// </summary>
        [Fact]
        public async Task ConnectionMovedIntoAnAddedSourceIsListedAndWrittenThere()
        {
            var folder = NewFolder();
            var source = ConnectionService.AddSource(folder, "Team share");
            try
            {
                var saved = await SavedLocalConnection();
                var before = ConnectionService.LoadConnectionListSnapshot();
                Assert.True(before.ShowsSections);
                var item = Listed(Section(before, "local"), saved.ID);

                var clashes = ConnectionService.MoveClashes(new[] { saved.ID }, new string[0], "local", source.Id);
                Assert.Empty(clashes.ConnectionIDs);
                Assert.Equal(ConnectionListMoveResult.Moved, MoveInto(item, source.Id, before.Revision, out var renames));
                Assert.Empty(renames);

                var after = ConnectionService.LoadConnectionListSnapshot();
                var moved = Listed(Section(after, source.Id), saved.ID);
                Assert.NotNull(moved);
                Assert.Equal(saved.Name, moved.Name);
                Assert.Null(Listed(Section(after, "local"), saved.ID));
                Assert.Contains(saved.ID, FileIDs(ListFile(folder)));
                Assert.DoesNotContain(saved.DatabasePassword, File.ReadAllText(ListFile(folder)));
                Assert.DoesNotContain(saved.ID, LocalFileIDs());

                await ConnectionService.PopulateConnectionCredentialsAsync(new List<Connection> { moved });
                Assert.Equal(saved.DatabasePassword, moved.DatabasePassword);
                Assert.Equal(saved.ServerPassword, moved.ServerPassword);
            }
            finally { ConnectionService.RemoveSource(source.Id); }
        }

        /// <summary>
        /// Another device rewrites the folder's list: a look at the sources whose files' stamps
        /// are unchanged reads nothing, and once the file changed the next look reads it again.
        /// </summary>
        [Fact]
        public void ListFileChangedByAnotherDeviceIsReadAgain()
        {
            var folder = NewFolder();
            var record = ConnectionStoreTests.FormConnection().BuildRaw();
            var id = (string)record["ID"];
            WriteList(folder, record);
            var source = ConnectionService.AddSource(folder, "Synced");
            try
            {
                Assert.Equal(record["ConnectionName"], Listed(Section(ConnectionService.LoadConnectionListSnapshot(), source.Id), id).Name);
                Assert.False(ConnectionService.ReloadModifiedSources());

                record["ConnectionName"] = "renamed on the other PC";
                WriteList(folder, record);
                Assert.True(ConnectionService.ReloadModifiedSources());
                Assert.Equal("renamed on the other PC", Listed(Section(ConnectionService.LoadConnectionListSnapshot(), source.Id), id).Name);
            }
            finally { ConnectionService.RemoveSource(source.Id); }
        }

        /// <summary>
        /// The folder already holds a connection with the moved one's ID (the same connection put
        /// there by another device): the move flow is told of the clash, and the move lands the
        /// moved one under a fresh ID, reported as a rename, beside the one already there, with
        /// its secrets copied to the new ID.
        /// </summary>
        [Fact]
        public async Task MoveOntoAnIDTheSourceHasIsReportedAndGetsAFreshID()
        {
            var saved = await SavedLocalConnection();
            var folder = NewFolder();
            var theirs = saved.BuildRaw();
            theirs["ConnectionName"] = "their copy";
            WriteList(folder, theirs);
            var source = ConnectionService.AddSource(folder, "Shared");
            try
            {
                var snapshot = ConnectionService.LoadConnectionListSnapshot();
                var clashes = ConnectionService.MoveClashes(new[] { saved.ID }, new string[0], "local", source.Id);
                Assert.Equal(new[] { saved.ID }, clashes.ConnectionIDs);

                Assert.Equal(ConnectionListMoveResult.Moved, MoveInto(Listed(Section(snapshot, "local"), saved.ID), source.Id, snapshot.Revision, out var renames));
                var renamed = renames[new ConnectionItemKey("local", saved.ID)];
                Assert.Equal(source.Id, renamed.SourceID);
                Assert.NotEqual(saved.ID, renamed.ID);

                var members = Section(ConnectionService.LoadConnectionListSnapshot(), source.Id);
                Assert.Equal("their copy", Listed(members, saved.ID).Name);
                var moved = Listed(members, renamed.ID);
                Assert.Equal(saved.Name, moved.Name);
                Assert.Equal(new[] { saved.ID, renamed.ID }.OrderBy(x => x), FileIDs(ListFile(folder)).OrderBy(x => x));
                Assert.DoesNotContain(saved.ID, LocalFileIDs());
                await ConnectionService.PopulateConnectionCredentialsAsync(new List<Connection> { moved });
                Assert.Equal(saved.DatabasePassword, moved.DatabasePassword);
            }
            finally { ConnectionService.RemoveSource(source.Id); }
        }

        /// <summary>
        /// A source whose folder is gone reads as unavailable, and one whose list file is no plist
        /// as unreadable; either way the save guard refuses a save into it and a new connection
        /// meant for it lands in the local list.
        /// </summary>
        [Fact]
        public async Task MissingOrUnreadableFolderIsReportedAndRefusesSaves()
        {
            var folder = NewFolder();
            var source = ConnectionService.AddSource(folder, "Gone");
            var landed = new List<object>();
            try
            {
                ConnectionService.LoadConnectionListSnapshot();
                Assert.Equal(ConnectionSourceStatus.Available, ConnectionService.Status(source.Id));
                var allowed = ConnectionStoreTests.FormConnection();
                allowed.SourceID = source.Id;
                Assert.True(await ConnectionSourceGuard.AllowsSavingAsync(allowed));

                async Task RefusesSaves(ConnectionSourceStatus status)
                {
                    ConnectionService.ReloadModifiedSources();
                    Assert.Equal(status, ConnectionService.Status(source.Id));
                    Assert.True(ConnectionService.IsReadOnly(source.Id));
                    var connection = ConnectionStoreTests.FormConnection();
                    connection.SourceID = source.Id;
                    Assert.False(await ConnectionSourceGuard.AllowsSavingAsync(connection));
                    ConnectionService.CreateConnection(connection);
                    Assert.Equal("local", connection.SourceID);
                    Assert.Contains(connection.ID, LocalFileIDs());
                    Assert.False(File.Exists(ListFile(folder)));
                    landed.Add(connection);
                }

                Directory.Delete(folder, true);
                await RefusesSaves(ConnectionSourceStatus.Unavailable);
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "ConnectionGroups.plist"), "<plist><array><dict><key>ID");
                await RefusesSaves(ConnectionSourceStatus.Unreadable);
            }
            finally
            {
                ConnectionService.RemoveSource(source.Id);
                ConnectionService.DeleteConnectionListItems(landed, ConnectionService.LoadConnectionListSnapshot().Revision);
            }
        }

        /// <summary>
        /// Removing a source takes its connections out of the list the app shows, and leaves the
        /// folder's files as they were.
        /// </summary>
        [Fact]
        public void RemovedSourceLeavesItsFolderAlone()
        {
            var folder = NewFolder();
            var record = ConnectionStoreTests.FormConnection().BuildRaw();
            WriteList(folder, record);
            var source = ConnectionService.AddSource(folder, "Old share");
            var files = Directory.GetFiles(folder).OrderBy(path => path).ToDictionary(path => path, File.ReadAllBytes);
            Assert.NotNull(Listed(Section(ConnectionService.LoadConnectionListSnapshot(), source.Id), (string)record["ID"]));

            ConnectionService.RemoveSource(source.Id);

            Assert.Null(ConnectionService.Source(source.Id));
            var snapshot = ConnectionService.LoadConnectionListSnapshot();
            Assert.False(snapshot.ShowsSections);
            Assert.Null(Listed(snapshot.Roots, (string)record["ID"]));
            Assert.Null(ConnectionService.FindConnection(new ConnectionItemKey(source.Id, (string)record["ID"])));
            Assert.Equal(files.Keys, Directory.GetFiles(folder).OrderBy(path => path));
            foreach (var file in files) Assert.Equal(file.Value, File.ReadAllBytes(file.Key));
        }
    }
}
