/*
 * Holds the settings for one database connection, and the constructor copies each argument into a
 * property of the same meaning. Host, port, TLS, SSH, database and credential values have no
 * setter, so they are fixed at construction. Role, authenticator, warehouse, encoding, type,
 * driver version, path, options, server name indication and UseSock can be reassigned later. The
 * two lists are stored as the references passed in, so the caller and this object share them.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.SQL.Core
{
    public class ConnectionParams
    {
        public string Host { get; }
        public string Port { get; }
        public int TLSMode { get; }
        public int TLSNegotiation { get; }
        public string TLSKeyPass { get; }
        /// <summary>
        /// The element type is object, so nothing here limits what a TLS path entry may be.
        /// </summary>
        public List<object> TLSPaths { get; }
        public bool IsOverSSH { get; }
        public string Db { get; } 
        public string User { get; }
        public string Pass { get; }
        public string DbUserRole { get; set; }
        public string Authenticator { get; set; }
        public string Warehouse { get; set; }
        public string DatabaseEncoding { get; set; }
        public string DatabaseType { get; set; }
        public int DriverVersion { get; set; }
        /// <summary>
        /// This is the only property that the constructor does not set; it keeps its initializer's
        /// value until a caller assigns it.
        /// </summary>
        public string DatabasePath { get; set; } = "";
        public List<string> OtherOptions { get; set; }
        public string ServerNameIndication { get; set; }
        public int UseSock { get; set; }

        /// <summary>
        /// Many parameters are adjacent strings in an order that differs from the property order
        /// (user, pass, db; role feeds DbUserRole), so a swapped argument compiles silently.
        /// </summary>
        public ConnectionParams(string host, string port, int tlsMode, int tlsNegotiation,
            List<object> tlsPaths, string tlsKeyPass, bool isOverSSH, string user, string pass,
            string db, string role, string authenticator, string warehouse,
            string databaseEncoding, int driverVersion, List<string> otherOptions,
            string databaseType, string serverNameIndication, int useSock)
        {
            this.Host = host;
            this.Port = port;
            this.TLSMode = tlsMode;
            this.TLSNegotiation = tlsNegotiation;
            this.TLSPaths = tlsPaths;
            this.TLSKeyPass = tlsKeyPass;
            this.IsOverSSH = isOverSSH;
            this.User = user;
            this.Pass = pass;
            this.Db = db;
            this.DbUserRole = role;
            this.Authenticator = authenticator;
            this.Warehouse = warehouse;
            this.DatabaseEncoding = databaseEncoding;
            this.DriverVersion = driverVersion;
            this.OtherOptions = otherOptions;
            this.DatabaseType = databaseType;
            this.ServerNameIndication = serverNameIndication;
            this.UseSock = useSock;
        }
    }
}
