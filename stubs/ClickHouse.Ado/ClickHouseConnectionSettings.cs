// Stands in for ClickHouse.Ado's ClickHouseConnectionSettings, which no registry here serves: the
// settings the ClickHouse driver sets.
namespace ClickHouse.Ado
{
    public class ClickHouseConnectionSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }
        /// <summary>0 for a plain connection; any other value connects over TLS.</summary>
        public int TlsMode { get; set; }
        /// <summary>Path of a CA certificate (PEM or DER) that the server certificate must chain to; null for the system's trust.</summary>
        public string RootCertificate { get; set; }
    }
}
