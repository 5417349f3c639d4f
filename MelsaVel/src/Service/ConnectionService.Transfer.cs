using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RNCryptor;
using MelsaVel.Source.Drivers.MicrosoftSQLServer;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Connections leaving and entering the lists: the export file (a JSON tree of groups and
    /// connections, encrypted with the password the user gives), its import, and a connection as
    /// a URL.
    /// </summary>
    internal partial class ConnectionService
    {
        #region Microsoft SQL Server with Microsoft Entra ID

        // DatabaseUserRole values of SQL Server connections (SSDatabase reads the same words).
        private const string MicrosoftSqlServerEntraMode = "Microsoft Entra ID";
        private const string MicrosoftSqlServerEntraTokenOnlyMode = "Microsoft Entra ID (Token Only)";
        // The same modes as the export file and URLs name them (Authenticator).
        private const string MicrosoftSqlServerEntraAuthenticator = "MicrosoftEntraID";
        private const string MicrosoftSqlServerEntraTokenOnlyAuthenticator = "MicrosoftEntraIDTokenOnly";
        /// <summary>The option that has the token-only mode run the password as a command giving the token.</summary>
        private const string MicrosoftSqlServerEntraTokenCommandOption = SSDatabase.EntraTokenCommandOption;

        private static void AddMicrosoftSqlServerEntraTokenCommandOption(Connection connection)
        {
            if (connection.OtherOptions == null) connection.OtherOptions = new List<object>();
            if (!connection.OtherOptions.Any(option => string.Equals(option?.ToString(), MicrosoftSqlServerEntraTokenCommandOption, StringComparison.OrdinalIgnoreCase)))
                connection.OtherOptions.Add(MicrosoftSqlServerEntraTokenCommandOption);
        }

        private static void RemoveMicrosoftSqlServerEntraTokenCommandOption(Connection connection)
        {
            connection.OtherOptions?.RemoveAll(option => string.Equals(option?.ToString(), MicrosoftSqlServerEntraTokenCommandOption, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Export

        /// <summary>
        /// Writes the items (connections, and groups with everything in them) to an export file.
        /// The passwords go along only when asked; a non-empty password encrypts the file.
        /// </summary>
        public static async Task ExportItemsAsync(List<object> items, bool includeServersPassword, bool includeDatabasesPassword, string password, string fileName)
        {
            var all = new List<Connection>();
            void Collect(IEnumerable<object> members)
            {
                foreach (var member in members)
                {
                    if (member is Connection connection) all.Add(connection);
                    else if (member is ConnectionGroup group) Collect(group.Members);
                }
            }
            Collect(items);
            await PopulateConnectionCredentialsAsync(all).ConfigureAwait(false);

            var root = ExportTree(items, includeServersPassword, includeDatabasesPassword);
            NormalizeMicrosoftSqlServerEntraExportTree(root);
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(root, Formatting.Indented));
            if (!string.IsNullOrEmpty(password)) bytes = new Encryptor().Encrypt(bytes, password);
            await Task.Run(() => File.WriteAllBytes(fileName, bytes)).ConfigureAwait(false);
        }

        private static Dictionary<string, object> ExportTree(IEnumerable<object> members, bool includeServersPassword, bool includeDatabasesPassword)
        {
            var connectionList = new List<Dictionary<string, object>>();
            var groupList = new List<Dictionary<string, object>>();
            foreach (var member in members)
            {
                if (member is Connection connection)
                {
                    var record = connection.BuildRaw();
                    if (includeDatabasesPassword)
                    {
                        record["DatabasePassword"] = connection.DatabasePassword ?? "";
                        record["TlsKeyPassword"] = connection.TlsKeyPassword ?? "";
                    }
                    if (includeServersPassword)
                    {
                        record["ServerPassword"] = connection.ServerPassword ?? "";
                        record["PrivateKeyData"] = connection.PrivateKeyData ?? "";
                        record["PrivateKeyPass"] = connection.PrivateKeyPass ?? "";
                    }
                    connectionList.Add(record);
                }
                else if (member is ConnectionGroup group)
                {
                    var record = group.BuildRaw();
                    var inner = ExportTree(group.Members, includeServersPassword, includeDatabasesPassword);
                    record["connections"] = inner["connections"];
                    record["groups"] = inner["groups"];
                    var icon = GroupIcon(group.Key);
                    if (icon != null) record["Icon"] = Convert.ToBase64String(icon);
                    groupList.Add(record);
                }
            }
            return new Dictionary<string, object>
            {
                ["connections"] = connectionList,
                ["groups"] = groupList,
            };
        }

        #endregion

        #region Import

        /// <summary>
        /// Adds the connections and groups of an export file to the source (the local list when
        /// the source refuses them). An encrypted file asks for its password first.
        /// </summary>
        private static async void ImportConnectionsInto(string fileName, string sourceID)
        {
            try
            {
                var bytes = await Task.Run(() => File.ReadAllBytes(fileName));
                var text = JsonText(bytes);
                if (text == null)
                {
                    var password = await Alert.RequestInput(
                        Localizer.Localized("Please enter the password of the file"),
                        Localizer.Localized("Import"),
                        new AlertOption { ButtonType = System.Windows.MessageBoxButton.OKCancel, IsSecure = true });
                    if (password == null) return;
                    byte[] plain = null;
                    try { plain = new Decryptor().Decrypt(bytes, password); } catch (Exception ex) { AppDelegate.LogFile("Could not decrypt " + fileName + ": " + ex.Message); }
                    text = plain == null ? null : JsonText(plain);
                    if (text == null)
                    {
                        Alert.ShowInMain(Localizer.Localized("The password is wrong or the file is damaged"), Localizer.Localized("Error"));
                        return;
                    }
                }
                var imported = ImportedItemsOf(text, SourceIdOf(sourceID));
                await Task.Run(() => AddImported(imported, SourceIdOf(sourceID)));
            }
            catch (Exception ex)
            {
                AppDelegate.Logger("Import connections failed: " + ex.Message);
                Alert.ShowInMain(ex.Message, Localizer.Localized("Error"));
            }
        }

        /// <summary>The bytes as the text of a JSON object, or null when they are something else (an encrypted file).</summary>
        private static string JsonText(byte[] bytes)
        {
            try
            {
                var text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
                return text.TrimStart().StartsWith("{", StringComparison.Ordinal) ? text : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The records of the file under new IDs (an import never replaces a listed item), each
        /// group's members pointing at their group's new ID.
        /// </summary>
        private static ImportedItems ImportedItemsOf(string text, string sourceID)
        {
            var imported = new ImportedItems();
            var root = JObject.Parse(text);
            void Walk(JObject parent, string groupID)
            {
                foreach (var item in (parent["groups"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var record = PlainRecord(item);
                    var id = Guid.NewGuid().ToString().ToUpperInvariant();
                    record["ID"] = id;
                    record["GroupID"] = groupID;
                    if (record.TryGetValue("Icon", out var icon) && icon is string iconText)
                    {
                        try { imported.Icons.Add((id, Convert.FromBase64String(iconText))); }
                        catch (FormatException) { }
                    }
                    record.Remove("Icon");
                    var group = new ConnectionGroup();
                    group.InitData(record, sourceID);
                    imported.GroupRecords.Add(record);
                    imported.Groups.Add(group);
                    Walk(item, id);
                }
                foreach (var item in (parent["connections"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var record = PlainRecord(item);
                    record["ID"] = Guid.NewGuid().ToString().ToUpperInvariant();
                    record["GroupID"] = groupID;
                    var connection = new Connection();
                    connection.InitData(record, sourceID);
                    connection.DatabasePassword = Text(record, "DatabasePassword");
                    connection.ServerPassword = Text(record, "ServerPassword");
                    connection.PrivateKeyData = Text(record, "PrivateKeyData");
                    connection.PrivateKeyPass = Text(record, "PrivateKeyPass");
                    connection.TlsKeyPassword = Text(record, "TlsKeyPassword");
                    ApplyMicrosoftSqlServerEntraImport(connection, SystemService.ParseJson(item.ToString(Formatting.None)));
                    // The secrets go to the credential file, not to the list.
                    var raw = connection.BuildRaw();
                    foreach (var key in new[] { "DatabasePassword", "ServerPassword", "PrivateKeyData", "PrivateKeyPass", "TlsKeyPassword",
                                 "MicrosoftEntraIDTenantID", "MicrosoftEntraIDApplicationID" })
                        raw.Remove(key);
                    connection.InitData(raw, sourceID);
                    imported.ConnectionRaws.Add(raw);
                    imported.Connections.Add(connection);
                }
            }
            Walk(root, "");
            return imported;
        }

        private static string Text(Dictionary<string, object> record, string key)
            => record.TryGetValue(key, out var value) && value != null ? value.ToString() : "";

        /// <summary>A JSON object as a record: nested objects as dictionaries, arrays as lists, numbers as int (or double), without the group's members.</summary>
        private static Dictionary<string, object> PlainRecord(JObject item)
        {
            var record = new Dictionary<string, object>();
            foreach (var property in item.Properties())
            {
                if (property.Name == "connections" || property.Name == "groups") continue;
                record[property.Name] = PlainValue(property.Value);
            }
            return record;
        }

        private static object PlainValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return ((JObject)token).Properties().ToDictionary(property => property.Name, property => PlainValue(property.Value));
                case JTokenType.Array:
                    return token.Children().Select(PlainValue).ToList();
                case JTokenType.Integer:
                    var number = token.Value<long>();
                    return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return "";
                default:
                    return token.ToString();
            }
        }

        private static void AddImported(ImportedItems imported, string sourceID)
        {
            if (imported.ConnectionRaws.Count == 0 && imported.GroupRecords.Count == 0) return;
            var added = false;
            lock (ConnectionListLoadLock)
            {
                if (sourceID != "local")
                    added = ConnectionSourceStore.AddRecordsLocked(sourceID, imported.ConnectionRaws, imported.GroupRecords, null);
                if (!added)
                {
                    sourceID = "local";
                    AddToLocalLocked(imported.ConnectionRaws, imported.GroupRecords);
                }
            }
            foreach (var (iconName, bytes) in imported.Icons)
            {
                if (sourceID == "local") WriteLocalGroupIcon(iconName, bytes);
                else ConnectionSourceStore.SaveGroupIcon(sourceID, iconName, bytes);
            }
            foreach (var connection in imported.Connections)
            {
                connection.SourceID = sourceID;
                NoteCreatedOnThisPC(connection);
                FlushConnectionCredentialAsync(connection);
            }
            if (sourceID != "local") PublishSourceChanges();
        }

        #endregion

        #region URL

        /// <summary>
        /// The connection as a URL: driver://user:password@host:port/database?name=...; the
        /// passwords only when asked.
        /// </summary>
        public static string ExportConnectionURL(Connection connection, bool includeServerPassword, bool includeDatabasePassword)
        {
            var driver = connection.Driver();
            var url = new StringBuilder(driver.ToString().ToLowerInvariant()).Append("://");
            if (!string.IsNullOrEmpty(connection.DatabaseUser))
            {
                url.Append(Uri.EscapeDataString(connection.DatabaseUser));
                if (includeDatabasePassword && !string.IsNullOrEmpty(connection.DatabasePassword))
                    url.Append(':').Append(Uri.EscapeDataString(connection.DatabasePassword));
                url.Append('@');
            }
            var fileDatabase = driver == SQLDriver.SQLite || driver == SQLDriver.DuckDB;
            if (!fileDatabase)
            {
                url.Append(Uri.EscapeDataString(connection.GetTrimmedDatabaseHost()));
                if (!string.IsNullOrWhiteSpace(connection.DatabasePort)) url.Append(':').Append(connection.DatabasePort.Trim());
            }
            url.Append('/').Append(Uri.EscapeDataString(fileDatabase ? connection.DatabasePath ?? "" : connection.Database ?? ""));
            var queries = new List<(string Key, string Value)>
            {
                ("name", connection.Name),
                ("tag", connection.Tag),
                ("id", connection.ID),
                ("statusColor", connection.StatusColor),
                ("tLSMode", connection.tLSMode.ToString()),
            };
            if (connection.IsOverSSH == 1)
            {
                queries.Add(("usessh", "1"));
                queries.Add(("sshHost", connection.GetTrimmedServerHost()));
                queries.Add(("sshPort", connection.GetTrimmedServerPort()));
                queries.Add(("sshUser", connection.GetTrimmedServerUser()));
                if (includeServerPassword && connection.IsUserPrivateKey == 0) queries.Add(("sshPassword", connection.ServerPassword));
            }
            if (driver == SQLDriver.MicrosoftSQLServer && SSDatabase.IsEntraAuthenticationMode(connection.DatabaseUserRole))
            {
                var interactive = IsMicrosoftSqlServerEntraMode(connection.DatabaseUserRole);
                queries.Add(("authenticator", interactive ? MicrosoftSqlServerEntraAuthenticator : MicrosoftSqlServerEntraTokenOnlyAuthenticator));
                queries.Add(("microsoftEntraIDTenantID", connection.Authenticator));
                queries.Add(("microsoftEntraIDApplicationID", connection.DatabaseWarehouse));
            }
            var query = string.Join("&", queries.Where(pair => !string.IsNullOrEmpty(pair.Value))
                .Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)));
            if (query.Length > 0) url.Append('?').Append(query);
            return url.ToString();
        }

        /// <summary>A connection read from a URL (as ExportConnectionURL writes it); null when it is no URL.</summary>
        public static Connection BuildConnectionModel(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
            var connection = new Connection();
            connection.InitData(new Dictionary<string, object>(), "local");
            connection.DriverName = DriverNameOf(uri.Scheme);
            var driver = connection.Driver();
            var userInfo = uri.UserInfo;
            if (userInfo.Length > 0)
            {
                var colon = userInfo.IndexOf(':');
                connection.DatabaseUser = Uri.UnescapeDataString(colon < 0 ? userInfo : userInfo.Substring(0, colon));
                if (colon >= 0) connection.DatabasePassword = Uri.UnescapeDataString(userInfo.Substring(colon + 1));
            }
            var path = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            if (driver == SQLDriver.SQLite || driver == SQLDriver.DuckDB)
            {
                connection.DatabasePath = path;
            }
            else
            {
                connection.DatabaseHost = uri.Host;
                if (!uri.IsDefaultPort && uri.Port > 0) connection.DatabasePort = uri.Port.ToString();
                connection.Database = path;
            }
            NameValueCollection queries = HttpUtility.ParseQueryString(uri.Query);
            connection.Name = queries.Get("name") ?? "";
            connection.Tag = queries.Get("tag") ?? queries.Get("env") ?? "";
            connection.ID = queries.Get("id") ?? "";
            connection.StatusColor = queries.Get("statusColor") ?? "";
            if (int.TryParse(queries.Get("tLSMode"), out var tlsMode)) connection.tLSMode = tlsMode;
            connection.Schema = queries.Get("schema");
            connection.Table = queries.Get("table");
            connection.View = queries.Get("view");
            connection.Column = queries.Get("column");
            connection.Operation = queries.Get("operation");
            connection.Value = queries.Get("value");
            if (queries.Get("usessh") == "1")
            {
                connection.IsOverSSH = 1;
                connection.ServerHost = queries.Get("sshHost") ?? "";
                connection.ServerPort = queries.Get("sshPort") ?? "";
                connection.ServerUser = queries.Get("sshUser") ?? "";
                connection.ServerPassword = queries.Get("sshPassword") ?? "";
            }
            // A URL that names a known connection keeps that connection's source.
            if (connection.ID.Length > 0)
            {
                Connection known;
                lock (ConnectionListLoadLock) known = connections.FirstOrDefault(other => other != null && other.ID == connection.ID);
                if (known != null) connection.SourceID = known.SourceID;
            }
            ApplyMicrosoftSqlServerEntraUrl(connection, queries);
            return connection;
        }

        /// <summary>The driver a URL scheme names: the driver's own name or a usual scheme of it.</summary>
        private static string DriverNameOf(string scheme)
        {
            switch ((scheme ?? "").ToLowerInvariant())
            {
                case "postgres":
                case "postgresql":
                    return SQLDriver.PostgreSQL.ToString();
                case "mssql":
                case "sqlserver":
                    return SQLDriver.MicrosoftSQLServer.ToString();
                case "mongodb":
                case "mongodb+srv":
                    return SQLDriver.MongoDB.ToString();
                case "rediss":
                    return SQLDriver.Redis.ToString();
                case "cockroachdb":
                    return SQLDriver.Cockroach.ToString();
                default:
                    // The schemes registered for links over SSH (postgres+ssh, ...) name the driver before "+ssh".
                    if (scheme?.EndsWith("+ssh", StringComparison.OrdinalIgnoreCase) == true) return DriverNameOf(scheme.Substring(0, scheme.Length - 4));
                    var known = Enum.GetNames(typeof(SQLDriver)).FirstOrDefault(name => string.Equals(name, scheme, StringComparison.OrdinalIgnoreCase));
                    return known ?? scheme ?? "";
            }
        }

        #endregion
    }
}
