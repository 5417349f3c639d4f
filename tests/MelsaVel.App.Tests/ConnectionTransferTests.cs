using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// Connections leaving and entering the list: the export file (with and without a file
    /// password and the passwords), its import, and a connection as a URL.
    /// </summary>
    [Collection("Saved connections")]
    public class ConnectionTransferTests
    {
        private static object Call(string name, params object[] args)
            => typeof(ConnectionService).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);

        private static string TempFile() => Path.Combine(ConnectionStoreTestsHome.DataHome, "transfer-" + Guid.NewGuid().ToString("N") + ".melsavelconnection");

        private static string Flat(object value) => value is IEnumerable list && !(value is string)
            ? "[" + string.Join(",", list.Cast<object>().Select(Flat)) + "]"
            : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The connection's fields but its place (ID, group).</summary>
        private static IEnumerable<string> Fields(Connection connection)
            => connection.BuildRaw().Where(pair => pair.Key != "ID" && pair.Key != "GroupID")
                .OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + Flat(pair.Value));

        private static List<Connection> Listed() => ConnectionService.LoadConnectionListSnapshot().Roots
            .SelectMany(item => item is ConnectionGroup group ? group.Members.Cast<object>() : new[] { item })
            .OfType<Connection>().ToList();

        /// <summary>A saved group holding a connection made as the forms make them (as ConnectionStoreTests saves them).</summary>
        private static async Task<(ConnectionGroup Group, Connection Connection)> SaveGroupWithConnection()
        {
            var group = new ConnectionGroup { Name = "Transfer " + Guid.NewGuid().ToString("N") };
            var groupRecord = group.BuildRaw();
            groupRecord["ID"] = Guid.NewGuid().ToString().ToUpperInvariant();
            group.InitData(groupRecord, group.SourceID);
            ConnectionService.CreateGroup(group);
            group.Save();

            var saved = ConnectionStoreTests.FormConnection();
            saved.Name = group.Name + " pg";
            saved.GroupID = group.ID;
            ConnectionService.CreateConnection(saved);
            saved.Save();
            await ConnectionService.FlushConnectionCredentialAsync(saved);
            return (group, saved);
        }

        /// <summary>Polls for the imported connection's passwords: AddImported writes them to the credential file without waiting.</summary>
        private static async Task<Connection> WithSecrets(Connection listed, string databasePassword)
        {
            for (var tries = 0; tries < 100; tries++)
            {
                await ConnectionService.PopulateConnectionCredentialsAsync(new List<Connection> { listed });
                if (listed.DatabasePassword == databasePassword) break;
                await Task.Delay(50);
            }
            return listed;
        }

        /// <summary>
        /// The group as the list shows it exported as "Export group" exports it (passwords of both
        /// kinds, a file password), then imported as ImportConnectionsInto imports a file after its
        /// password prompt (the prompt itself is WPF UI, so the test starts right after it: the
        /// file is no JSON, so the app asks; Decrypt with the password; ImportedItemsOf; AddImported
        /// into the local list). The group and its connection come back as new items under new
        /// IDs beside the originals, with the same fields and passwords.
        /// </summary>
        [Fact]
        public async Task GroupExportedWithPasswordImportsAsNewItemsWithTheSameConnection()
        {
            var (group, saved) = await SaveGroupWithConnection();
            var listedGroup = ConnectionService.LoadConnectionListSnapshot().Roots.OfType<ConnectionGroup>().Single(g => g.ID == group.ID);
            var file = TempFile();
            try
            {
                await ConnectionService.ExportItemsAsync(new List<object> { listedGroup }, true, true, "file pass ü", file);

                var bytes = File.ReadAllBytes(file);
                Assert.Null(Call("JsonText", bytes));
                var text = (string)Call("JsonText", new RNCryptor.Decryptor().Decrypt(bytes, "file pass ü"));
                var sourceID = ConnectionService.SourceIdOf("local");
                Call("AddImported", Call("ImportedItemsOf", text, sourceID), sourceID);
            }
            finally { File.Delete(file); }

            var roots = ConnectionService.LoadConnectionListSnapshot().Roots;
            var groups = roots.OfType<ConnectionGroup>().Where(g => g.Name == group.Name).ToList();
            Assert.Equal(2, groups.Count);
            var importedGroup = groups.Single(g => g.ID != group.ID);
            var imported = Assert.Single(importedGroup.Members.OfType<Connection>());
            Assert.NotEqual(saved.ID, imported.ID);
            Assert.Equal(importedGroup.ID, imported.GroupID);
            Assert.Equal(Fields(saved), Fields(imported));
            Assert.Contains(Listed(), c => c.ID == saved.ID);

            await WithSecrets(imported, saved.DatabasePassword);
            Assert.Equal(saved.DatabasePassword, imported.DatabasePassword);
            Assert.Equal(saved.ServerPassword, imported.ServerPassword);
        }

        /// <summary>
        /// A file exported with a password and read with another, through ImportConnectionsInto's
        /// steps after the prompt (decrypt, a failure caught; JsonText): no text comes out, so it
        /// stops before ImportedItemsOf and nothing of the file is imported.
        /// </summary>
        [Fact]
        public async Task WrongFilePasswordGivesNothingToImport()
        {
            var saved = ConnectionStoreTests.FormConnection();
            var file = TempFile();
            try
            {
                await ConnectionService.ExportItemsAsync(new List<object> { saved }, true, true, "right", file);
                var bytes = File.ReadAllBytes(file);
                Assert.Null(Call("JsonText", bytes));
                byte[] plain = null;
                try { plain = new RNCryptor.Decryptor().Decrypt(bytes, "wrong"); } catch (Exception) { }
                Assert.Null(plain == null ? null : Call("JsonText", plain));
            }
            finally { File.Delete(file); }
        }

        /// <summary>
        /// A plain export with only the databases' passwords (as the export window hands its two
        /// check boxes to ExportItemsAsync), imported through ImportConnections as the menu's
        /// "Import from file" does: the file holds the database password but no SSH password, and
        /// the imported connection has only the database password.
        /// </summary>
        [Fact]
        public async Task ExportWithoutServerPasswordsLeavesThemOut()
        {
            var (_, saved) = await SaveGroupWithConnection();
            var listed = Listed().Single(c => c.ID == saved.ID);
            var file = TempFile();
            Connection imported = null;
            try
            {
                await ConnectionService.ExportItemsAsync(new List<object> { listed }, false, true, "", file);
                var text = File.ReadAllText(file);
                Assert.Contains(saved.DatabasePassword, text);
                Assert.DoesNotContain(saved.ServerPassword, text);

                ConnectionService.ImportConnections(file, "local");
                for (var tries = 0; tries < 100 && imported == null; tries++)
                {
                    await Task.Delay(50);
                    imported = Listed().FirstOrDefault(c => c.Name == saved.Name && c.ID != saved.ID);
                }
            }
            finally { File.Delete(file); }

            Assert.NotNull(imported);
            Assert.Equal("", imported.GroupID);
            await WithSecrets(imported, saved.DatabasePassword);
            Assert.Equal(saved.DatabasePassword, imported.DatabasePassword);
            Assert.True(string.IsNullOrEmpty(imported.ServerPassword));
        }

        /// <summary>
        /// "Copy as URL" then "Import from URL": driver, host, port, user, database, the SSH
        /// settings and passwords with URL-special characters come back; without the flags the
        /// URL carries no password; a file database keeps its path instead of a host.
        /// </summary>
        [Fact]
        public void ConnectionUrlRoundTrips()
        {
            var connection = ConnectionStoreTests.FormConnection();
            connection.DatabasePassword = "p@ss:w/rd?#&%+ ü";
            connection.ServerPassword = "ssh:@/?&=+ pass";
            connection.ServerUser = "tunnel";

            var url = ConnectionService.ExportConnectionURL(connection, true, true);
            var back = ConnectionService.BuildConnectionModel(url);
            Assert.Equal(SQLDriver.PostgreSQL, back.Driver());
            Assert.Equal(("127.0.0.1", "5432", "melsa", "shop"), (back.DatabaseHost, back.DatabasePort, back.DatabaseUser, back.Database));
            Assert.Equal(connection.DatabasePassword, back.DatabasePassword);
            Assert.Equal((connection.Name, connection.ID), (back.Name, back.ID));
            Assert.Equal((1, "127.0.0.1", "22", "tunnel", connection.ServerPassword),
                (back.IsOverSSH, back.ServerHost, back.ServerPort, back.ServerUser, back.ServerPassword));

            var withoutPasswords = ConnectionService.ExportConnectionURL(connection, false, false);
            Assert.DoesNotContain("sshPassword", withoutPasswords);
            var bare = ConnectionService.BuildConnectionModel(withoutPasswords);
            Assert.True(string.IsNullOrEmpty(bare.DatabasePassword));
            Assert.Equal("melsa", bare.DatabaseUser);

            var file = new Connection { DriverName = "SQLite", DatabasePath = "/data/shop db#1.sqlite" };
            var fileBack = ConnectionService.BuildConnectionModel(ConnectionService.ExportConnectionURL(file, true, true));
            Assert.Equal(SQLDriver.SQLite, fileBack.Driver());
            Assert.Equal(file.DatabasePath, fileBack.DatabasePath);
        }

        /// <summary>
        /// A database link given at start or handed over by another copy of the app
        /// (SystemService.HandleOpenPath): a postgres:// link is the connection the form is shown
        /// with, a new one (no ID, local) that the form's save lists; a link over SSH
        /// (mysql+ssh://, as RegisterUriScheme registers it) names its driver; a file path is no
        /// link, and goes on to the file handling.
        /// </summary>
        [Fact]
        public void DatabaseLinkIsTheConnectionItsFormShows()
        {
            var link = ConnectionService.BuildConnectionModel("postgres://melsa:p%40ss%2Fw@db.example:54321/shop?name=Shop%20db");
            Assert.Equal(SQLDriver.PostgreSQL, link.Driver());
            Assert.Equal(("db.example", "54321", "melsa", "p@ss/w", "shop", "Shop db"),
                (link.DatabaseHost, link.DatabasePort, link.DatabaseUser, link.DatabasePassword, link.Database, link.Name));
            Assert.Equal(("", "local", ""), (link.ID, link.SourceID, link.GroupID ?? ""));

            var overSsh = ConnectionService.BuildConnectionModel("mysql+ssh://root@127.0.0.1:3306/shop?usessh=1&sshHost=bastion&sshUser=tunnel");
            Assert.Equal(SQLDriver.MySQL, overSsh.Driver());
            Assert.Equal((1, "bastion", "tunnel"), (overSsh.IsOverSSH, overSsh.ServerHost, overSsh.ServerUser));

            foreach (var path in new[] { "/data/shop.sqlite", @"C:\data\shop.sqlite" })
            {
                Assert.Equal(SQLDriver.Unknown, ConnectionService.BuildConnectionModel(path)?.Driver() ?? SQLDriver.Unknown);
            }
        }
    }
}
