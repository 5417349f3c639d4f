/*
 * Holds one saved connection's record dictionary and keeps typed properties in step with it.
 * InitData reads each key leniently: a missing key gives "" or 0, a boolean gives 1 or 0, and a
 * value of the wrong shape gives an empty list. BuildRaw lays the properties over a copy of Raw,
 * so keys that no property maps survive a save. Save builds that copy and compares it with the
 * listed instance's record under ConnectionService.ConnectionListLoadLock, committing only the
 * keys that differ. The rest derives hosts, ports and display values from the settings, and tracks
 * whether this window changed the status colour.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using MelsaVel.Source.Drivers.ElasticSearch;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Form;

namespace MelsaVel.Source.Models
{
    /// <summary>
    /// One saved connection. Its settings live in Raw, the record of the connection list file
    /// (Connections.plist of its source); InitData reads them into the properties and BuildRaw /
    /// Save write them back. The passwords and keys are no part of Raw: they come from the
    /// credential file (ConnectionService.PopulateConnectionCredentialsAsync) and go back to it
    /// (ConnectionService.FlushConnectionCredentialAsync).
    /// </summary>
    public class Connection : INotifyPropertyChanged
    {
        /// <summary>
        /// The record's password-mode keys hold these numbers, but the properties keep a plain int,
        /// so a value that names no member still reads and writes back unchanged.
        /// </summary>
        public enum PasswordMode
        {
            Plain = 0,
            CommandLine = 3
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public so that code outside the class can make bound views re-read a property it
        /// changed.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Only InitData replaces this. BuildRaw starts from a copy of it, and Save compares the
        /// listed instance's Raw with that copy, so Raw keeps the last values read or committed
        /// rather than any later property edits.
        /// </summary>
        public Dictionary<string, object> Raw { get; private set; } = new Dictionary<string, object>();

        /// <summary>The source the connection is listed in; "local" for the app's own list.</summary>
        public string SourceID { get; set; } = "local";

        /// <summary>
        /// Built anew on each read, so a changed SourceID or ID changes which listed connection
        /// Save looks up.
        /// </summary>
        public ConnectionItemKey Key => new ConnectionItemKey(SourceID, ID);

        #region Stored settings
        public string ID { get; set; } = "";
        public string GroupID { get; set; } = "";
        public string Name { get; set; } = "";
        public string Tag { get; set; } = "";
        public string DriverName { get; set; } = "";
        /// <summary>
        /// Also picks the default ClickHouse port in GetDatabasePort.
        /// </summary>
        public int DriverVersion { get; set; }
        public string DatabaseType { get; set; } = "";
        public string DatabasePath { get; set; } = "";
        public string Database { get; set; } = "";
        public string DatabaseHost { get; set; } = "";
        public string DatabasePort { get; set; } = "";
        public string DatabaseUser { get; set; } = "";
        public int DatabasePasswordMode { get; set; }
        public string DatabaseUserRole { get; set; } = "";
        public string DatabaseWarehouse { get; set; } = "";
        public string DatabaseEncoding { get; set; } = "";
        public string Authenticator { get; set; } = "";
        public int UseSock { get; set; }
        public List<object> OtherOptions { get; set; } = new List<object>();
        /// <summary>
        /// Any value above zero makes the Elasticsearch and InfluxDB endpoints use https.
        /// </summary>
        public int tLSMode { get; set; }
        public int tLSNegotiation { get; set; }
        public List<object> TlsKeyPaths { get; set; } = new List<object>();
        public string ServerNameIndication { get; set; } = "";
        /// <summary>
        /// Only the value 1 counts as SSH in GetTunnelConnectionHost and Detail; any other number
        /// is treated as a direct connection.
        /// </summary>
        public int IsOverSSH { get; set; }
        public int IsUserPrivateKey { get; set; }
        public string ServerHost { get; set; } = "";
        public string ServerPort { get; set; } = "";
        public string ServerUser { get; set; } = "";
        public int ServerPasswordMode { get; set; }
        public string PrivateKeyName { get; set; } = "";
        public string StartupCommands { get; set; } = "";
        public string StartupBashScript { get; set; } = "";
        public int HideFunctionSection { get; set; }
        public int ShowSequenceSection { get; set; }
        public int ShowSystemSchemas { get; set; }
        /// <summary>
        /// IsLazyLoadData is true only for the value 1.
        /// </summary>
        public int LazyLoadSchemaItems { get; set; }
        public int LimitRowsReturned { get; set; }
        public int LimitQueryRowsReturned { get; set; }
        public int QuerySyntax { get; set; }
        /// <summary>
        /// StatusBackground adds a faint alpha only when this holds six hex digits.
        /// </summary>
        public string StatusColor { get; set; } = "";
        public int StatusColorDisplayIndex { get; set; }
        /// <summary>
        /// Values are turned into strings on read and written back as strings.
        /// </summary>
        public Dictionary<string, string> SectionStates { get; set; } = new Dictionary<string, string>();
        public List<object> RecentlySchema { get; set; } = new List<object>();
        /// <summary>
        /// A shallow copy of the record's dictionary, so nested values are still shared with Raw.
        /// </summary>
        public Dictionary<string, object> Favorites { get; set; } = new Dictionary<string, object>();
        public List<object> ItemGroups { get; set; } = new List<object>();
        public string RecentUsedBackupDriverName { get; set; } = "";
        public List<object> RecentUsedBackupOptions { get; set; } = new List<object>();
        public List<object> RecentUsedRestoreOptions { get; set; } = new List<object>();
        public string RecentAIChatHistory { get; set; } = "";
        /// <summary>What the connection opens on (a schema, a table or view, a filter), as an imported connection URL gives it.</summary>
        public string Schema { get; set; }
        /// <summary>
        /// Like Schema, these stay null when the record lacks the key. BuildRaw then removes the
        /// key instead of writing an empty string, so an empty string and absence stay distinct.
        /// </summary>
        public string Table { get; set; }
        public string View { get; set; }
        public string Column { get; set; }
        public string Operation { get; set; }
        public string Value { get; set; }
        #endregion

        #region Secrets (the credential file)
        public string DatabasePassword { get; set; } = "";
        public string ServerPassword { get; set; } = "";
        public string PrivateKeyData { get; set; } = "";
        public string PrivateKeyPass { get; set; } = "";
        public string TlsKeyPassword { get; set; } = "";
        public int SafeMode { get; set; }
        public int AdvancedSafeMode { get; set; }
        #endregion

        #region This run only
        /// <summary>False for a copy made for one window (such as a metrics session), which is never written back.</summary>
        public bool ShouldSave { get; set; } = true;
        public string WindowMode { get; set; } = "";

        /// <summary>
        /// Raises PropertyChanged only when the value really changes.
        /// </summary>
        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected == value) return;
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        // The colour the workspace was opened with, to tell a change made in this window apart.
        private string acceptedStatusColor = "";
        /// <summary>
        /// Together with acceptedStatusColor, set by InitData and AcceptStatusColorChanges and
        /// compared in HasStatusColorChanges.
        /// </summary>
        private int acceptedStatusColorDisplayIndex;
        #endregion

        // Raw keys that differ from the property names
        private const string NameKey = "ConnectionName";
        /// <summary>
        /// The record key is spelled this way. Reading and writing both use this constant, so the
        /// tag round-trips under it.
        /// </summary>
        private const string TagKey = "Enviroment";
        private const string DriverKey = "Driver";
        private const string DatabaseKey = "DatabaseName";

        /// <summary>
        /// Until InitData runs, Raw is an empty dictionary and every property keeps its default.
        /// </summary>
        public Connection()
        {
        }

        /// <summary>
        /// Reads the record. The dictionary itself is kept, not a copy: the list file holds this
        /// same instance, so a change saved here is what the file writes.
        /// </summary>
        public void InitData(Dictionary<string, object> raw, string sourceID)
        {
            // A null record gets a fresh dictionary that no list holds, so nothing done here
            // reaches a list file until Save finds a listed instance.
            Raw = raw ?? new Dictionary<string, object>();
            // An empty source ID means the app's own list.
            SourceID = string.IsNullOrEmpty(sourceID) ? "local" : sourceID;
            ID = String("ID");
            GroupID = String("GroupID");
            Name = String(NameKey);
            Tag = String(TagKey);
            DriverName = String(DriverKey);
            DriverVersion = Int("DriverVersion");
            DatabaseType = String("DatabaseType");
            DatabasePath = String("DatabasePath");
            Database = String(DatabaseKey);
            DatabaseHost = String("DatabaseHost");
            DatabasePort = String("DatabasePort");
            DatabaseUser = String("DatabaseUser");
            DatabasePasswordMode = Int("DatabasePasswordMode");
            DatabaseUserRole = String("DatabaseUserRole");
            DatabaseWarehouse = String("DatabaseWarehouse");
            DatabaseEncoding = String("DatabaseEncoding");
            Authenticator = String("Authenticator");
            UseSock = Int("UseSock");
            OtherOptions = List("OtherOptions");
            tLSMode = Int("tLSMode");
            tLSNegotiation = Int("tLSNegotiation");
            TlsKeyPaths = List("TlsKeyPaths");
            ServerNameIndication = String("ServerNameIndication");
            IsOverSSH = Int("IsOverSSH");
            IsUserPrivateKey = Int("IsUserPrivateKey");
            ServerHost = String("ServerHost");
            ServerPort = String("ServerPort");
            ServerUser = String("ServerUser");
            ServerPasswordMode = Int("ServerPasswordMode");
            PrivateKeyName = String("PrivateKeyName");
            StartupCommands = String("StartupCommands");
            StartupBashScript = String("StartupBashScript");
            HideFunctionSection = Int("HideFunctionSection");
            ShowSequenceSection = Int("ShowSequenceSection");
            ShowSystemSchemas = Int("ShowSystemSchemas");
            LazyLoadSchemaItems = Int("LazyLoadSchemaItems");
            LimitRowsReturned = Int("LimitRowsReturned");
            LimitQueryRowsReturned = Int("LimitQueryRowsReturned");
            QuerySyntax = Int("QuerySyntax");
            StatusColor = String("StatusColor");
            StatusColorDisplayIndex = Int("StatusColorDisplayIndex");
            // Used only when the record holds a string-keyed dictionary. Null values are dropped
            // and the rest become strings, so {"Tables": true} reads as "True".
            SectionStates = Raw.TryGetValue("SectionStates", out var states) && states is IDictionary<string, object> stateValues
                ? stateValues.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value.ToString())
                : new Dictionary<string, string>();
            RecentlySchema = List("RecentlySchema");
            // Copied so that adding or removing favourites here leaves Raw unchanged until a save.
            Favorites = Raw.TryGetValue("Favorites", out var favorites) && favorites is IDictionary<string, object> favoriteValues
                ? new Dictionary<string, object>(favoriteValues)
                : new Dictionary<string, object>();
            ItemGroups = List("ItemGroups");
            RecentUsedBackupDriverName = String("RecentUsedBackupDriverName");
            RecentUsedBackupOptions = List("RecentUsedBackupOptions");
            RecentUsedRestoreOptions = List("RecentUsedRestoreOptions");
            RecentAIChatHistory = String("RecentAIChatHistory");
            Schema = NullableString("Schema");
            Table = NullableString("Table");
            View = NullableString("View");
            Column = NullableString("Column");
            Operation = NullableString("Operation");
            Value = NullableString("Value");
            // The accepted colour is reset on every read, so a reload (as Save does to the listed
            // instance) clears HasStatusColorChanges for that object.
            acceptedStatusColor = StatusColor;
            acceptedStatusColorDisplayIndex = StatusColorDisplayIndex;
        }

        /// <summary>The record as the properties have it now: Raw's keys, the properties laid over them.</summary>
        public Dictionary<string, object> BuildRaw()
        {
            // A copy, so building never changes the record itself. Keys of Raw that are not set
            // below keep their stored values.
            var raw = new Dictionary<string, object>(Raw);
            raw["ID"] = ID ?? "";
            raw["GroupID"] = GroupID ?? "";
            raw[NameKey] = Name ?? "";
            raw[TagKey] = Tag ?? "";
            raw[DriverKey] = DriverName ?? "";
            // An int read from a boolean (true gives 1) is written back as that int.
            raw["DriverVersion"] = DriverVersion;
            raw["DatabaseType"] = DatabaseType ?? "";
            raw["DatabasePath"] = DatabasePath ?? "";
            raw[DatabaseKey] = Database ?? "";
            raw["DatabaseHost"] = DatabaseHost ?? "";
            raw["DatabasePort"] = DatabasePort ?? "";
            raw["DatabaseUser"] = DatabaseUser ?? "";
            raw["DatabasePasswordMode"] = DatabasePasswordMode;
            raw["DatabaseUserRole"] = DatabaseUserRole ?? "";
            raw["DatabaseWarehouse"] = DatabaseWarehouse ?? "";
            raw["DatabaseEncoding"] = DatabaseEncoding ?? "";
            raw["Authenticator"] = Authenticator ?? "";
            raw["UseSock"] = UseSock;
            // Each list is copied, so later edits to the property's list do not alter the record
            // built here.
            raw["OtherOptions"] = new List<object>(OtherOptions ?? new List<object>());
            raw["tLSMode"] = tLSMode;
            raw["tLSNegotiation"] = tLSNegotiation;
            raw["TlsKeyPaths"] = new List<object>(TlsKeyPaths ?? new List<object>());
            raw["ServerNameIndication"] = ServerNameIndication ?? "";
            raw["IsOverSSH"] = IsOverSSH;
            raw["IsUserPrivateKey"] = IsUserPrivateKey;
            raw["ServerHost"] = ServerHost ?? "";
            raw["ServerPort"] = ServerPort ?? "";
            raw["ServerUser"] = ServerUser ?? "";
            raw["ServerPasswordMode"] = ServerPasswordMode;
            raw["PrivateKeyName"] = PrivateKeyName ?? "";
            raw["StartupCommands"] = StartupCommands ?? "";
            raw["StartupBashScript"] = StartupBashScript ?? "";
            raw["HideFunctionSection"] = HideFunctionSection;
            raw["ShowSequenceSection"] = ShowSequenceSection;
            raw["ShowSystemSchemas"] = ShowSystemSchemas;
            raw["LazyLoadSchemaItems"] = LazyLoadSchemaItems;
            raw["LimitRowsReturned"] = LimitRowsReturned;
            raw["LimitQueryRowsReturned"] = LimitQueryRowsReturned;
            raw["QuerySyntax"] = QuerySyntax;
            raw["StatusColor"] = StatusColor ?? "";
            raw["StatusColorDisplayIndex"] = StatusColorDisplayIndex;
            // Values are boxed as objects, so a value that was not a string in the record goes
            // back as its string form.
            raw["SectionStates"] = (SectionStates ?? new Dictionary<string, string>()).ToDictionary(pair => pair.Key, pair => (object)pair.Value);
            raw["RecentlySchema"] = new List<object>(RecentlySchema ?? new List<object>());
            raw["Favorites"] = new Dictionary<string, object>(Favorites ?? new Dictionary<string, object>());
            raw["ItemGroups"] = new List<object>(ItemGroups ?? new List<object>());
            raw["RecentUsedBackupDriverName"] = RecentUsedBackupDriverName ?? "";
            raw["RecentUsedBackupOptions"] = new List<object>(RecentUsedBackupOptions ?? new List<object>());
            raw["RecentUsedRestoreOptions"] = new List<object>(RecentUsedRestoreOptions ?? new List<object>());
            raw["RecentAIChatHistory"] = RecentAIChatHistory ?? "";
            // A null property removes the key, and any other value, "" included, is written.
            SetOptional(raw, "Schema", Schema);
            SetOptional(raw, "Table", Table);
            SetOptional(raw, "View", View);
            SetOptional(raw, "Column", Column);
            SetOptional(raw, "Operation", Operation);
            SetOptional(raw, "Value", Value);
            return raw;
        }

        /// <summary>
        /// Writes the changed settings to the connection's list: the listed (canonical) connection
        /// takes them, and its source writes its file. A copy that is not to be saved writes
        /// nothing.
        /// </summary>
        public void Save()
        {
            // A window copy or a connection without an ID is never written.
            if (!ShouldSave || string.IsNullOrWhiteSpace(ID)) return;
            // Built before taking the lock, from this object's properties, which may differ from
            // the listed instance's.
            var values = BuildRaw();
            lock (ConnectionService.ConnectionListLoadLock)
            {
                // The instance the service lists under this key. Falls back to this object when
                // none is listed, so a connection missing from the list compares against its own
                // Raw.
                var canonical = ConnectionService.FindConnection(Key) ?? this;
                // Only keys whose values differ are committed. When none differ, nothing is
                // written.
                var changed = ConnectionRecords.Changes(canonical.Raw, values);
                if (changed.Count == 0) return;
                // Both the listed instance and this object are handed to the service.
                ConnectionService.CommitConnectionChangesLocked(canonical, changed, this);
                // The listed instance reads its record again so its properties match what was
                // committed. It also resets its accepted status colour.
                if (!ReferenceEquals(canonical, this)) canonical.InitData(canonical.Raw, canonical.SourceID);
            }
        }

        /// <summary>The values of the given keys as the properties have them now, for the keys the record holds.</summary>
        public Dictionary<string, object> SavedValues(IEnumerable<string> keys) => ConnectionRecords.Pick(BuildRaw(), keys);

        /// <summary>A new connection with the same settings and secrets under a new ID, not yet in any list.</summary>
        public Connection Clone()
        {
            // BuildRaw carries this object's current property values, unsaved edits included.
            var raw = BuildRaw();
            // A fresh upper-case GUID, so the clone never shares a key with the original.
            raw["ID"] = Guid.NewGuid().ToString().ToUpperInvariant();
            var clone = new Connection();
            // Copied through ConnectionSourceStore.CopyValue before reading. The clone always
            // belongs to the app's own list, whatever the original's source.
            clone.InitData((Dictionary<string, object>)ConnectionSourceStore.CopyValue(raw), "local");
            // The secrets are copied one by one because the record does not carry them.
            clone.DatabasePassword = DatabasePassword;
            clone.ServerPassword = ServerPassword;
            clone.PrivateKeyData = PrivateKeyData;
            clone.PrivateKeyPass = PrivateKeyPass;
            clone.TlsKeyPassword = TlsKeyPassword;
            clone.SafeMode = SafeMode;
            clone.AdvancedSafeMode = AdvancedSafeMode;
            return clone;
        }

        /// <summary>The record's string value of the key, or the fallback when it has none.</summary>
        public static string StringOr(Dictionary<string, object> raw, string key, string fallback)
        {
            // A missing key, a null value and an empty string all give the fallback. For example,
            // {"Driver": ""} with fallback "x" gives "x".
            if (raw != null && raw.TryGetValue(key, out var value) && value != null)
            {
                var text = value.ToString();
                if (!string.IsNullOrEmpty(text)) return text;
            }
            return fallback;
        }

        public SQLDriver Driver()
        {
            // "sqlserver" and "mongo" are matched first, then any enum name in any case. IsDefined
            // rejects a number such as "42" that parses to no member, so it gives Unknown.
            var name = (DriverName ?? "").Trim();
            if (string.Equals(name, "sqlserver", StringComparison.OrdinalIgnoreCase)) return SQLDriver.MicrosoftSQLServer;
            if (string.Equals(name, "mongo", StringComparison.OrdinalIgnoreCase)) return SQLDriver.MongoDB;
            return Enum.TryParse(name, true, out SQLDriver driver) && Enum.IsDefined(typeof(SQLDriver), driver)
                ? driver
                : SQLDriver.Unknown;
        }

        #region Getters
        public string GetTrimmedDatabaseHost() => (DatabaseHost ?? "").Trim();

        public string GetTrimmedDatabaseUser() => (DatabaseUser ?? "").Trim();

        public string GetTrimmedServerHost() => (ServerHost ?? "").Trim();

        public string GetTrimmedServerUser() => (ServerUser ?? "").Trim();

        /// <summary>The SSH port; 22 when none is set.</summary>
        public string GetTrimmedServerPort()
        {
            // For example, a blank or whitespace port gives "22".
            var port = (ServerPort ?? "").Trim();
            return port.Length == 0 ? "22" : port;
        }

        /// <summary>The database port, or the driver's usual one when none (or no number) is set.</summary>
        public int GetDatabasePort()
        {
            // Drivers whose host field holds a URL take the port from the parsed endpoint. For
            // InfluxDB with a blank host, that is the 8181 of the default URL.
            var endpoint = GetUrlEndpoint();
            if (endpoint != null) return endpoint.Port;
            // The setting must be a positive whole number. "abc" or "0" falls through to the
            // driver's default.
            if (int.TryParse((DatabasePort ?? "").Trim(), out var port) && port > 0) return port;
            switch (Driver())
            {
                case SQLDriver.MySQL:
                case SQLDriver.MariaDB:
                    return 3306;
                case SQLDriver.PostgreSQL:
                case SQLDriver.Greenplum:
                    return 5432;
                case SQLDriver.Redshift:
                    return 5439;
                case SQLDriver.Vertica:
                    return 5433;
                case SQLDriver.Oracle:
                    return 1521;
                case SQLDriver.Cockroach:
                    return 26257;
                case SQLDriver.MicrosoftSQLServer:
                    return 1433;
                case SQLDriver.Redis:
                    return 6379;
                case SQLDriver.Cassandra:
                    return 9042;
                case SQLDriver.MongoDB:
                    return 27017;
                case SQLDriver.ElasticSearch:
                    return 9200;
                case SQLDriver.InfluxDB:
                    return 8181;
                case SQLDriver.ClickHouse:
                    // The HTTP interface with the newer driver, the native protocol with the older.
                    return DriverVersion != 0 ? 8123 : 9000;
                case SQLDriver.Snowflake:
                    return 443;
                default:
                    // Unknown drivers, and drivers with no case here, get 0.
                    return 0;
            }
        }

        /// <summary>The database host as the SSH server reaches it; a blank host is the server itself.</summary>
        public string GetDatabaseTunnelHost()
        {
            var host = GetUrlEndpoint()?.Host ?? GetTrimmedDatabaseHost();
            return host.Length == 0 ? "127.0.0.1" : host;
        }

        /// <summary>The host a driver connects to: the tunnel's local end when the connection goes over SSH.</summary>
        public string GetTunnelConnectionHost(int port)
        {
            // Over SSH the driver connects to loopback. Otherwise it uses the trimmed host, which
            // may be blank.
            return IsOverSSH == 1 ? "127.0.0.1" : GetTrimmedDatabaseHost();
        }

        public List<string> GetOtherOptions()
        {
            // Null options are dropped and the rest are turned into strings.
            return (OtherOptions ?? new List<object>()).Where(option => option != null).Select(option => option.ToString()).ToList();
        }

        public bool IsLazyLoadData() => LazyLoadSchemaItems == 1;

        /// <summary>The server of the drivers whose form keeps a URL in the host field (Elasticsearch, InfluxDB), else null.</summary>
        private Uri GetUrlEndpoint()
        {
            var driver = Driver();
            // Null for every other driver, so GetDatabasePort and GetDatabaseTunnelHost fall back
            // to the host and port fields.
            return driver == SQLDriver.ElasticSearch ? GetElasticSearchEndpoint() : driver == SQLDriver.InfluxDB ? GetInfluxDBEndpoint() : null;
        }

        public Uri GetElasticSearchEndpoint()
        {
            try
            {
                // Any exception from normalising gives null, which callers treat as no endpoint.
                return ESHttpTransport.NormalizeEndpoint(DatabaseHost, DatabasePort, tLSMode > 0);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Uri GetInfluxDBEndpoint()
        {
            var endpoint = (DatabaseHost ?? "").Trim();
            // A blank host gives this default URL.
            if (endpoint.Length == 0) endpoint = "http://localhost:8181";
            if (endpoint.IndexOf("://", StringComparison.Ordinal) < 0) endpoint = (tLSMode > 0 ? "https://" : "http://") + endpoint;
            // Null when the text does not parse as an absolute URI or has no host.
            return Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host) ? uri : null;
        }
        #endregion

        #region Display
        /// <summary>The line shown under the name: the file of a file database, else where the server is.</summary>
        public string Detail
        {
            get
            {
                var driver = Driver();
                // For file databases the host field holds the file path, shown as it is.
                if (driver == SQLDriver.SQLite || driver == SQLDriver.DuckDB) return GetTrimmedDatabaseHost();
                var host = GetTrimmedDatabaseHost();
                // The port is added only to a host without "://". For example, host "db", port
                // "5432", Database "app" and SSH over "jump" give "SSH jump → db:5432 : app".
                var detail = host.Length > 0 && !string.IsNullOrWhiteSpace(DatabasePort) && host.IndexOf("://", StringComparison.Ordinal) < 0
                    ? host + ":" + DatabasePort.Trim()
                    : host;
                if (!string.IsNullOrWhiteSpace(Database)) detail += (detail.Length > 0 ? " : " : "") + Database;
                if (IsOverSSH == 1) detail = "SSH " + GetTrimmedServerHost() + " → " + detail;
                return detail;
            }
        }

        public string LogoPath
        {
            get
            {
                var driver = Driver();
                // The enum member name is the image file name.
                return driver == SQLDriver.Unknown ? "" : "/Resources/Images/Drivers/" + driver + ".png";
            }
        }

        /// <summary>
        /// Read from the app settings on each get, so after a theme change only ReloadTheme's
        /// notification is needed.
        /// </summary>
        public SolidColorBrush TagColor => AppDelegate.AppSetting.GetTagColorFor(Tag ?? "");

        public Brush ConnectionTagBackground
        {
            get
            {
                // A blank tag gets no background. Otherwise it is a new brush of the tag colour at
                // alpha 0x26.
                if (string.IsNullOrWhiteSpace(Tag)) return Brushes.Transparent;
                var color = TagColor.Color;
                return new SolidColorBrush(Color.FromArgb(0x26, color.R, color.G, color.B));
            }
        }

        /// <summary>The theme changed: the colours drawn from it are read again by the bound screens.</summary>
        public void ReloadTheme()
        {
            // Raises only these three; bound views re-read them and the values are recomputed.
            OnPropertyChanged(nameof(TagColor));
            OnPropertyChanged(nameof(ConnectionTagBackground));
            OnPropertyChanged(nameof(StatusBackground));
        }

        /// <summary>The title bar colour: the status colour drawn faintly.</summary>
        public string StatusBackground
        {
            get
            {
                // For example, "FF0000" or "#FF0000" gives "#33FF0000". Any other length is
                // returned as stored.
                var color = (StatusColor ?? "").Trim().TrimStart('#');
                return color.Length == 6 ? "#33" + color : StatusColor;
            }
        }
        #endregion

        #region Status colour
        /// <summary>Sets the colour on this object; notify tells the bound screens. Saving it is ConnectionService.UpdateConnectionStatusColor.</summary>
        public void UpdateStatusColor(string statusColor, int displayIndex, bool notify = true)
        {
            // Null becomes "", so StatusBackground never sees null.
            StatusColor = statusColor ?? "";
            StatusColorDisplayIndex = displayIndex;
            // Without notify the values change silently, and bound screens keep the old colour
            // until something else notifies.
            if (!notify) return;
            OnPropertyChanged(nameof(StatusColor));
            OnPropertyChanged(nameof(StatusColorDisplayIndex));
            OnPropertyChanged(nameof(StatusBackground));
        }

        /// <summary>Takes the current colour as the one the workspace shows, so it no longer counts as this window's change.</summary>
        public void AcceptStatusColorChanges()
        {
            acceptedStatusColor = StatusColor;
            acceptedStatusColorDisplayIndex = StatusColorDisplayIndex;
        }

        /// <summary>
        /// True while the colour differs from the one accepted at the last InitData or
        /// AcceptStatusColorChanges.
        /// </summary>
        internal bool HasStatusColorChanges
            => acceptedStatusColor != StatusColor || acceptedStatusColorDisplayIndex != StatusColorDisplayIndex;
        #endregion

        public void DeleteItemGroupByID(string id)
        {
            // Removes every group stored as a string-keyed dictionary whose "id" matches. Items of
            // any other shape stay. Save writes only if that changed the record.
            ItemGroups.RemoveAll(item => item is Dictionary<string, object> group && group.TryGetValue("id", out var groupID) && groupID?.ToString() == id);
            Save();
        }

        /// <summary>The form that edits this connection, by its driver; null for a driver without one.</summary>
        public FormConnection Form() => SQLDriverUtils.Form(this);

        #region Raw reading
        /// <summary>
        /// A missing key or a null value gives "".
        /// </summary>
        private string String(string key) => Raw.TryGetValue(key, out var value) && value != null ? value.ToString() : "";

        /// <summary>
        /// Null when the key is absent, so BuildRaw can remove it again.
        /// </summary>
        private string NullableString(string key) => Raw.TryGetValue(key, out var value) ? value?.ToString() : null;

        private int Int(string key)
        {
            // A boolean gives 1 or 0. A value Convert cannot turn into an int, such as "abc" or a
            // number too large, gives 0.
            if (!Raw.TryGetValue(key, out var value) || value == null) return 0;
            if (value is bool flag) return flag ? 1 : 0;
            try { return Convert.ToInt32(value); } catch (Exception) { return 0; }
        }

        /// <summary>
        /// Only a list value is copied. A missing key, or any other value, gives an empty list.
        /// </summary>
        private List<object> List(string key)
            => Raw.TryGetValue(key, out var value) && value is IEnumerable<object> items && !(value is string) && !(value is IDictionary<string, object>)
                ? new List<object>(items)
                : new List<object>();

        private static void SetOptional(Dictionary<string, object> raw, string key, string value)
        {
            // Null removes the key, and any other value overwrites it.
            if (value == null) raw.Remove(key); else raw[key] = value;
        }
        #endregion
    }
}
