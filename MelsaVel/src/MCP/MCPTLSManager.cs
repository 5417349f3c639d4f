using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MelsaVel.Libraries;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// The MCP server's TLS identity for remote access: a self-signed certificate kept in the
    /// app's data folder (MCP\mcp-tls.pfx, encrypted for the current user), made on first use and
    /// again when it nears its end. Bridges pin it by <see cref="Fingerprint"/>; other clients
    /// trust the PEM the settings export.
    /// </summary>
    public sealed class MCPTLSManager
    {
        private const string SupportDirectoryName = "MCP";
        private const string IdentityFileName = "mcp-tls.pfx";
        private const string SubjectName = "CN=MelsaVel MCP Server";
        private static readonly TimeSpan Lifetime = TimeSpan.FromDays(825);
        private static readonly TimeSpan RenewBefore = TimeSpan.FromDays(30);
        private static readonly byte[] Entropy = new UTF8Encoding(false).GetBytes("com.melsavel.mcp.tls");

        private readonly object gate = new object();
        private X509Certificate2 certificate;

        public static string IdentityFilePath => Path.Combine(Constants.HomePath, SupportDirectoryName, IdentityFileName);

        /// <summary>
        /// SHA-256 of the loaded certificate, as upper-case hex bytes joined by colons (the form
        /// the bridge compares); null before the identity is loaded.
        /// </summary>
        public string Fingerprint
        {
            get
            {
                X509Certificate2 current;
                lock (gate)
                {
                    current = certificate;
                }
                return current == null ? null : FingerprintOf(current);
            }
        }

        /// <summary>
        /// The stored identity, or a new one when none is stored, it cannot be read, or it expires
        /// within 30 days. The caller owns the returned certificate with its private key.
        /// </summary>
        public X509Certificate2 LoadOrGenerate()
        {
            X509Certificate2 identity = Load();
            if (identity == null || identity.NotAfter.ToUniversalTime() - DateTime.UtcNow < RenewBefore || !identity.HasPrivateKey)
            {
                identity?.Dispose();
                byte[] pkcs12 = Generate();
                Save(pkcs12);
                identity = Import(pkcs12);
                MelsaVel.Info("Generated a new MCP TLS certificate");
            }
            lock (gate)
            {
                certificate = X509CertificateLoader.LoadCertificate(identity.RawData);
            }
            return identity;
        }

        /// <summary>The certificate, without its key, as PEM text.</summary>
        public string CertificatePEM()
        {
            X509Certificate2 current;
            lock (gate)
            {
                current = certificate;
            }
            if (current == null)
            {
                using (X509Certificate2 identity = LoadOrGenerate())
                {
                    return identity.ExportCertificatePem() + "\n";
                }
            }
            return current.ExportCertificatePem() + "\n";
        }

        private static string FingerprintOf(X509Certificate2 value)
        {
            byte[] digest = SHA256.HashData(value.RawData);
            var builder = new StringBuilder(digest.Length * 3);
            for (int i = 0; i < digest.Length; i++)
            {
                if (i > 0) builder.Append(':');
                builder.Append(digest[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        private static X509Certificate2 Load()
        {
            try
            {
                string path = IdentityFilePath;
                if (!File.Exists(path)) return null;
                byte[] pkcs12 = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                return Import(pkcs12);
            }
            catch (Exception error)
            {
                MelsaVel.Notice("Could not read the MCP TLS certificate: " + error.Message);
                return null;
            }
        }

        private static X509Certificate2 Import(byte[] pkcs12)
        {
            // The key is kept in the user's key store rather than in memory only, which Windows'
            // TLS stack needs to use it.
            return X509CertificateLoader.LoadPkcs12(pkcs12, null, X509KeyStorageFlags.UserKeySet);
        }

        private static void Save(byte[] pkcs12)
        {
            string path = IdentityFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] protectedValue = ProtectedData.Protect(pkcs12, Entropy, DataProtectionScope.CurrentUser);
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, protectedValue);
            File.Move(temporary, path, true);
        }

        /// <summary>
        /// A P-256 certificate for server authentication, named for localhost, this machine and
        /// its addresses, so a client that checks names can reach it by any of them.
        /// </summary>
        private static byte[] Generate()
        {
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest(SubjectName, key, HashAlgorithmName.SHA256);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                names.AddIpAddress(IPAddress.IPv6Loopback);
                try
                {
                    string host = Dns.GetHostName();
                    if (!string.IsNullOrWhiteSpace(host)) names.AddDnsName(host);
                    MCPHostInventory inventory = MCPHostInventory.Current();
                    foreach (byte[] address in inventory.IPv4) names.AddIpAddress(new IPAddress(address));
                    foreach (byte[] address in inventory.IPv6) names.AddIpAddress(new IPAddress(address));
                }
                catch (Exception error)
                {
                    MelsaVel.Notice("Could not list this machine's names for the MCP certificate: " + error.Message);
                }
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                DateTimeOffset now = DateTimeOffset.UtcNow;
                using (X509Certificate2 created = request.CreateSelfSigned(now.AddMinutes(-5), now + Lifetime))
                {
                    return created.Export(X509ContentType.Pkcs12);
                }
            }
        }
    }
}
