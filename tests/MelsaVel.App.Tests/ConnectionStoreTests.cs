using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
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
    /// Saving connections and loading them back. ConnectionService's own entry points can't run
    /// here: its static lists hold ConnectionGroup, whose WPF Visibility field needs PresentationCore
    /// (Windows only), and its list write renames with kernel32's MoveFileEx. So the two halves
    /// of a save are taken through the steps those entry points call: the record through the list
    /// file's writer and reader (WriteLocalPlist / ReadLocalRecords), the secrets through the
    /// credential file's writer and reader (WriteCredentialsLocked / ReadCredentialsLocked).
    /// </summary>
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
        private static Connection FormConnection()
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

        [Fact]
        public void ConnectionRecordComesBackFromTheListFileWithoutItsPasswords()
        {
            var saved = FormConnection();

            // WriteLocalPlist's text of the list, then ReadLocalRecords' parse of the file's bytes.
            var text = PlistCS.Plist.writeXml(new List<object> { saved.BuildRaw() });
            var sourceFolder = App.GetType("MelsaVel.Source.Service.ConnectionSources.SourceFolder", true);
            var root = Invoke(sourceFolder, "ParsePlist", null, Encoding.UTF8.GetBytes(text), "Connections.plist");
            var loaded = new Connection();
            loaded.InitData(((IEnumerable<object>)root).OfType<Dictionary<string, object>>().Single(), "local");

            Assert.Equal(Fields(saved), Fields(loaded));
            Assert.DoesNotContain(saved.DatabasePassword, text);
            Assert.DoesNotContain(saved.ServerPassword, text);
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

        /// <summary>WriteCredentialsLocked: the credentials as one text, encrypted with the master pass.</summary>
        private static bool WriteCredentialFile(params object[] credentials)
        {
            var fileType = App.GetType("MelsaVel.Source.Service.ConnectionService+ApplicationCredential", true);
            var file = Activator.CreateInstance(fileType, true);
            var list = (IList)fileType.GetField("ConnectionCredentials").GetValue(file);
            foreach (var credential in credentials) list.Add(credential);
            var text = (string)fileType.GetProperty("Text").GetValue(file);
            var pass = (string)Invoke(App.GetType("MelsaVel.Source.Service.SystemService", true), "GetMasterCredentialPass", null);
            return (bool)Invoke(Service, "WriteCredential", null, text, CredentialPath, pass);
        }

        /// <summary>ReadCredentialsLocked on a readable file: decrypt, parse; answers the read (its Credential, ElementErrors).</summary>
        private static object ReadCredentialFile(out string text)
        {
            var args = new object[] { CredentialPath, false };
            text = (string)Invoke(Service, "DecryptCredentialFile", null, args);
            var read = Activator.CreateInstance(App.GetType("MelsaVel.Source.Service.ConnectionService+CredentialRead", true), true);
            if (text != null) Invoke(Service, "ParseCredentials", null, text, read);
            return read;
        }

        private static object Stored(object read, string id)
        {
            var file = read.GetType().GetField("Credential").GetValue(read);
            var list = (IEnumerable)file.GetType().GetField("ConnectionCredentials").GetValue(file);
            return list.Cast<object>().LastOrDefault(item => (string)item.GetType().GetProperty("ID").GetValue(item) == id);
        }

        private static object Value(object item, string name) => item.GetType().GetProperty(name).GetValue(item);

        [Fact]
        public void PasswordsComeBackFromTheEncryptedCredentialFile()
        {
            var saved = FormConnection();
            Assert.True(WriteCredentialFile(NewCredential(saved)));

            Assert.DoesNotContain(saved.DatabasePassword, Encoding.UTF8.GetString(File.ReadAllBytes(CredentialPath)));
            var stored = Stored(ReadCredentialFile(out _), saved.ID);
            Assert.Equal(saved.DatabasePassword, Value(stored, "DatabasePassword"));
            Assert.Equal(saved.ServerPassword, Value(stored, "ServerPassword"));
            Assert.Equal(true, Value(stored, "DatabasePasswordSaved"));
            Assert.Equal(2, Value(stored, "SafeMode"));
        }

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
