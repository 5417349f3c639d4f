// Stands in for ClickHouse.Ado's ClickHouseConnection, which no registry here serves. The queries
// are handed on to the served ClickHouse.Client over ClickHouse's HTTP interface: the native ports
// 9000 and 9440 (TLS) are taken as their HTTP counterparts 8123 and 8443, any other port as an HTTP
// port. DialogueLock allows one query at a time on a connection, as on a native link: a command
// takes it, and its reader's Close gives it back.
using System;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ClickHouse.Client.ADO;

namespace ClickHouse.Ado
{
    public class ClickHouseConnection
    {
        private readonly ClickHouseConnectionSettings settings;
        private ClickHouse.Client.ADO.ClickHouseConnection inner;
        private HttpClient httpClient;

        public ClickHouseConnection(ClickHouseConnectionSettings settings)
        {
            this.settings = settings;
        }

        public SemaphoreSlim DialogueLock { get; } = new SemaphoreSlim(1, 1);

        public ConnectionState State => inner?.State ?? ConnectionState.Closed;

        internal ClickHouse.Client.ADO.ClickHouseConnection Inner => inner;

        public void Open()
        {
            bool tls = settings.TlsMode != 0;
            int port = settings.Port == 9000 ? 8123 : settings.Port == 9440 ? 8443 : settings.Port;
            var builder = new ClickHouseConnectionStringBuilder
            {
                Host = settings.Host,
                Port = (ushort)port,
                Protocol = tls ? "https" : "http",
                Username = settings.User ?? "default",
                Password = settings.Password ?? "",
            };
            if (!string.IsNullOrEmpty(settings.Database)) builder.Database = settings.Database;

            // ClickHouse.Client asks for compressed answers; its own client would inflate them.
            var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            if (tls && !string.IsNullOrEmpty(settings.RootCertificate))
            {
                var root = X509CertificateLoader.LoadCertificateFromFile(settings.RootCertificate);
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                {
                    if (certificate == null) return false;
                    if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;
                    using (var custom = new X509Chain())
                    {
                        custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                        custom.ChainPolicy.CustomTrustStore.Add(root);
                        custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        return custom.Build(certificate);
                    }
                };
            }
            // Long queries are bounded by each command's timeout, not by the HTTP client's.
            httpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            inner = new ClickHouse.Client.ADO.ClickHouseConnection(builder.ConnectionString, httpClient);
            inner.Open();
        }

        public ClickHouseCommand CreateCommand()
        {
            return new ClickHouseCommand(this);
        }
    }
}
