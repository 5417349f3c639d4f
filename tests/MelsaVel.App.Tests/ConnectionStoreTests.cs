using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using MelsaVel.Source.Models;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// Points the app's data folder (Constants.HomePath, under LocalApplicationData, which on
    /// Linux is $XDG_DATA_HOME) at a fresh temp folder before any test touches the app.
    /// </summary>
    internal static class ConnectionStoreTestsHome
    {
        public static string DataHome;

        [ModuleInitializer]
        internal static void PointHomeAtTemp()
        {
            DataHome = Path.Combine(Path.GetTempPath(), "melsavel-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }
    }

    /// <summary>
    /// Saving connections and loading them back through ConnectionService, and the list and
    /// credential files' error paths.
    /// </summary>
    [Collection("Saved connections")]
    public class ConnectionStoreTests
    {
        private static readonly Assembly App = typeof(Connection).Assembly;
        private static readonly Type Service = App.GetType("MelsaVel.Source.Service.ConnectionService", true);
        private const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static ConnectionStoreTests()
        {
            // The credential file's key lives in the Credential Manager (its stand-in here); the
            // app makes one on first use with a helper that needs ConnectionService's statics.
            new CredentialManagement.Credential { Target = "com.evradex.MelsaVel", Username = "MelsaVel", Password = "test-master-pass" }.Save();
        }

        private static object Invoke(Type type, string name, object target, params object[] args)
            => type.GetMethod(name, Any).Invoke(target, args);

        private static string CredentialPath => Path.Combine(ConnectionStoreTestsHome.DataHome, "com.evradex.MelsaVel") + "\\.tpcredentials";

        /// <summary>A connection as a new connection's form fills it, with the ID JoinListIfNew gives it.</summary>
        internal static Connection FormConnection()
        {
            var connection = new Connection
            {
                Name = "pg <local> & ü",
                DriverName = "PostgreSQL",
                DatabaseHost = "127.0.0.1",
                DatabasePort = "5432",
                DatabaseUser = "melsa",
                Database = "shop",
                IsOverSSH = 1,
                ServerHost = "127.0.0.1",
                ServerPort = "22",
                TlsKeyPaths = new List<object> { "/keys/ca.pem", "/keys/client.pem" },
                DatabasePassword = "db-secret-4711",
                ServerPassword = "ssh-secret-0815",
            };
            var record = connection.BuildRaw();
            record["ID"] = Guid.NewGuid().ToString().ToUpperInvariant();
            var password = connection.DatabasePassword;
            var serverPassword = connection.ServerPassword;
            connection.InitData(record, connection.SourceID);
            connection.DatabasePassword = password;
            connection.ServerPassword = serverPassword;
            return connection;
        }

        private static string Flat(object value) => value is IEnumerable list && !(value is string)
            ? "[" + string.Join(",", list.Cast<object>().Select(Flat)) + "]"
            : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        private static IEnumerable<string> Fields(Connection connection)
            => connection.BuildRaw().OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + Flat(pair.Value));

        /// <summary>
        /// A group and a connection in it saved as their forms save them (FormGroup: CreateGroup;
        /// the connection form: JoinListIfNew's CreateConnection, Save, FlushConnectionCredentialAsync),
        /// then the list as the start window loads it (LoadConnectionListSnapshot), and the list
        /// file's record read as the next start reads it, its secrets filled as opening a connection
        /// fills them (PopulateConnectionCredentialsAsync): the same connection comes back, the
        /// passwords only from the encrypted credential file.
        /// </summary>
        [Fact]
        public async Task SavedConnectionComesBackThroughConnectionService()
        {
            var group = new ConnectionGroup { Name = "Shop servers" };
            var groupRecord = group.BuildRaw();
            groupRecord["ID"] = Guid.NewGuid().ToString().ToUpperInvariant();
            group.InitData(groupRecord, group.SourceID);
            MelsaVel.Source.Service.ConnectionService.CreateGroup(group);
            group.Save();

            var saved = FormConnection();
            saved.GroupID = group.ID;
            MelsaVel.Source.Service.ConnectionService.CreateConnection(saved);
            saved.Save();
            await MelsaVel.Source.Service.ConnectionService.FlushConnectionCredentialAsync(saved);

            var roots = MelsaVel.Source.Service.ConnectionService.LoadConnectionListSnapshot().Roots;
            var listedGroup = roots.OfType<ConnectionGroup>().Single(g => g.ID == group.ID);
            Assert.Equal("Shop servers", listedGroup.Name);
            Assert.Contains(listedGroup.Members.OfType<Connection>(), c => c.ID == saved.ID);

            // What the next start reads: the list file's record as a new model, without passwords,
            // then its secrets from the credential file.
            var listFile = Path.Combine(ConnectionStoreTestsHome.DataHome, "com.evradex.MelsaVel") + "\\Connections.plist";
            var args = new object[] { listFile, false };
            var records = (List<Dictionary<string, object>>)Invoke(Service, "ReadLocalRecords", null, args);
            var loaded = new Connection();
            loaded.InitData(records.Single(record => (string)record["ID"] == saved.ID), "local");
            Assert.Equal(Fields(saved), Fields(loaded));
            Assert.True(string.IsNullOrEmpty(loaded.DatabasePassword));
            Assert.DoesNotContain(saved.ServerPassword, File.ReadAllText(listFile));

            await MelsaVel.Source.Service.ConnectionService.PopulateConnectionCredentialsAsync(new List<Connection> { loaded });
            Assert.Equal(saved.DatabasePassword, loaded.DatabasePassword);
            Assert.Equal(saved.ServerPassword, loaded.ServerPassword);
        }

        /// <summary>
        /// The start window's list after a local create and a sort, without a reload: it reads
        /// GetConnectionListSnapshotForUi when ConnectionsChanged tells it. A connection created as
        /// the form creates it (JoinListIfNew's CreateConnection) is in it at once, the notice
        /// follows, and a sort by name (the menu's SortConnections) orders the listed connections.
        /// </summary>
        [Fact]
        public async Task CreatedConnectionIsInTheStartWindowsListWithoutAReload()
        {
            MelsaVel.Source.Service.ConnectionService.LoadConnectionListSnapshot();
            var told = new TaskCompletionSource();
            EventHandler reload = (sender, e) => told.TrySetResult();
            MelsaVel.Source.Service.ConnectionService.ConnectionsChanged += reload;
            try
            {
                var second = FormConnection();
                MelsaVel.Source.Service.ConnectionService.CreateConnection(second);
                Assert.Contains(Shown(), listed => ReferenceEquals(listed, second));
                Assert.Same(told.Task, await Task.WhenAny(told.Task, Task.Delay(5000)));

                // Named on the form after it joined the list, then saved (the form's Save).
                second.Name = "zz-sorted second";
                second.Save();
                var first = FormConnection();
                MelsaVel.Source.Service.ConnectionService.CreateConnection(first);
                first.Name = "zz-sorted first";
                first.Save();
                MelsaVel.Source.Service.ConnectionService.SortConnections("name");
                var names = Shown().Select(listed => listed.Name).ToList();
                Assert.True(names.IndexOf("zz-sorted first") < names.IndexOf("zz-sorted second"));
            }
            finally
            {
                MelsaVel.Source.Service.ConnectionService.ConnectionsChanged -= reload;
            }
        }

        /// <summary>The connections of the start window's list as last built, in its order.</summary>
        private static List<Connection> Shown()
        {
            IEnumerable<object> Flatten(IEnumerable<object> items) => items.SelectMany(item => item switch
            {
                ConnectionSourceSection section => Flatten(section.Members),
                ConnectionGroup group => Flatten(group.Members),
                _ => new[] { item },
            });
            return Flatten(MelsaVel.Source.Service.ConnectionService.GetConnectionListSnapshotForUi().Roots).OfType<Connection>().ToList();
        }

        // --- The credential file ---

        private static object NewCredential(Connection connection)
        {
            var type = App.GetType("MelsaVel.Source.Service.ConnectionCredential", true);
            var credential = Activator.CreateInstance(type, connection.ID);
            type.GetProperty("DatabasePassword").SetValue(credential, connection.DatabasePassword);
            type.GetProperty("ServerPassword").SetValue(credential, connection.ServerPassword);
            type.GetProperty("DatabasePasswordSaved").SetValue(credential, true);
            type.GetProperty("SafeMode").SetValue(credential, 2);
            return credential;
        }

        private static object Stored(object read, string id)
        {
            var file = read.GetType().GetField("Credential").GetValue(read);
            var list = (IEnumerable)file.GetType().GetField("ConnectionCredentials").GetValue(file);
            return list.Cast<object>().LastOrDefault(item => (string)item.GetType().GetProperty("ID").GetValue(item) == id);
        }

        private static object Value(object item, string name) => item.GetType().GetProperty(name).GetValue(item);

        [Fact]
        public void CredentialFileOfAnotherKeyReadsAsUndecryptableNotEmpty()
        {
            var saved = FormConnection();
            var fileType = App.GetType("MelsaVel.Source.Service.ConnectionService+ApplicationCredential", true);
            var file = Activator.CreateInstance(fileType, true);
            ((IList)fileType.GetField("ConnectionCredentials").GetValue(file)).Add(NewCredential(saved));
            var path = CredentialPath + "-other";
            Assert.True((bool)Invoke(Service, "WriteCredential", null, (string)fileType.GetProperty("Text").GetValue(file), path, "another-pcs-key"));

            // Not decrypted, and not reported as a failed read: the caller keeps it aside and asks.
            var args = new object[] { path, null };
            Assert.Null(Invoke(Service, "DecryptCredentialFile", null, args));
            Assert.Equal(false, args[1]);
        }

        [Fact]
        public void BadCredentialElementIsReportedAndTheOthersStillRead()
        {
            var good = NewCredential(FormConnection());
            var text = "<connections><connection><ID>BROKEN</ID><EncodedDatabasePassword>@@not base64@@</EncodedDatabasePassword></connection>"
                + (string)Value(good, "Credential") + "</connections>";
            var read = Activator.CreateInstance(App.GetType("MelsaVel.Source.Service.ConnectionService+CredentialRead", true), true);

            Invoke(Service, "ParseCredentials", null, text, read);

            Assert.Equal(new[] { "BROKEN" }, (List<string>)read.GetType().GetField("ElementErrors").GetValue(read));
            Assert.Equal(Value(good, "DatabasePassword"), Value(Stored(read, (string)Value(good, "ID")), "DatabasePassword"));
        }

        [Fact]
        public void ListFileThatCantBeReadIsAFailureNotAnEmptyList()
        {
            var folder = Path.Combine(ConnectionStoreTestsHome.DataHome, "lists-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            object Read(string name, string content, out bool known)
            {
                var path = Path.Combine(folder, name);
                if (content != null) File.WriteAllText(path, content);
                var args = new object[] { path, false };
                var records = Invoke(Service, "ReadLocalRecords", null, args);
                known = (bool)args[1];
                return records;
            }

            // A missing or empty file is an empty list; garbage or a plist that is no list is a
            // failed read, which WriteLocalPlist then refuses to overwrite.
            Assert.Empty((IEnumerable)Read("missing.plist", null, out var missingKnown));
            Assert.False(missingKnown);
            Assert.Empty((IEnumerable)Read("empty.plist", "", out _));
            Assert.Null(Read("garbage.plist", "<plist><array><dict><key>ID", out _));
            Assert.Null(Read("dict.plist", PlistCS.Plist.writeXml(new Dictionary<string, object> { ["ID"] = "X" }), out _));
            Assert.NotNull(Read("list.plist", PlistCS.Plist.writeXml(new List<object> { FormConnection().BuildRaw() }), out var listKnown));
            Assert.True(listKnown);
        }
    }
}
