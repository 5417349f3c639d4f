/*
 * Talks to one InfluxDB 3 server over HTTP. The constructor fixes the base URL from host, port and
 * TLS mode and sets how server certificates are checked; these, the bearer token and one
 * HttpClient stay fixed for the instance until Dispose. Ping, Databases and Query each build a
 * request and pass it to Send, which adds the headers, applies a timeout per request and turns
 * every failure into an InfluxDBException. Databases and Query hand the JSON body to Rows, which
 * turns it into InfluxDBRows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace MelsaVel.Source.Drivers.InfluxDB
{
    /// <summary>
    /// One InfluxDB 3 server over its HTTP API: /ping for the version, /api/v3/configure/database
    /// for the database list and /api/v3/query_sql for SQL, answered as a JSON array of objects.
    /// Every failure is raised as an InfluxDBException.
    /// </summary>
    internal sealed class InfluxDBClient : IDisposable
    {
        /// <summary>Limit for the probes that only check that a database answers.</summary>
        public static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Used when the host is blank; since it carries a scheme and port, 8181 is kept, but the
        /// TLS setting still swaps http for https.
        /// </summary>
        private const string DefaultEndpoint = "http://localhost:8181";

        private readonly Uri endpoint;
        private readonly string token;
        private readonly HttpClient client;
        /// <summary>
        /// Set only in CustomCA mode; ValidateCustomCertificate is installed only then, so it
        /// always finds this filled.
        /// </summary>
        private readonly X509Certificate2Collection authorities;

        public InfluxDBClient(string host, string port, string token, InfluxDBTLSMode tlsMode, string tlsPath)
        {
            // Every mode but Disabled counts as TLS, so SystemCA, CustomCA and
            // AllowInvalidCertificates all give an https URL.
            endpoint = NormalizeEndpoint(host, port, tlsMode != InfluxDBTLSMode.Disabled);
            // A null token becomes empty, so Send adds no Authorization header.
            this.token = token ?? "";
            var handler = new HttpClientHandler();
            if (tlsMode == InfluxDBTLSMode.AllowInvalidCertificates)
            {
                // Accepts any certificate, even one with a wrong name; SystemCA sets no callback
                // and keeps the handler's default checks.
                handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
            }
            else if (tlsMode == InfluxDBTLSMode.CustomCA)
            {
                // Read here so that a bad file fails the connect, not the first query.
                authorities = LoadCertificates(tlsPath);
                handler.ServerCertificateCustomValidationCallback = ValidateCustomCertificate;
            }
            // The limit is set per request.
            client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// True exactly when the TLS mode is not Disabled, since NormalizeEndpoint sets the scheme
        /// from that mode.
        /// </summary>
        public bool UsesHTTPS => endpoint.Scheme == Uri.UriSchemeHttps;

        /// <summary>
        /// The form's TLS choice (0 disabled, 1 system CAs, 2 custom CA, 3 any certificate); an
        /// unknown value counts as enabled with the system CAs.
        /// </summary>
        public static InfluxDBTLSMode ResolveTLSMode(int tlsMode, string tlsPath)
        {
            // Example: 2 stays CustomCA; 7 is undefined and becomes SystemCA; -1 becomes Disabled.
            if (Enum.IsDefined(typeof(InfluxDBTLSMode), tlsMode))
            {
                return (InfluxDBTLSMode)tlsMode;
            }
            return tlsMode > 0 ? InfluxDBTLSMode.SystemCA : InfluxDBTLSMode.Disabled;
        }

        /// <summary>
        /// The server's base URL. A blank host is the default local server; a host without a
        /// scheme gets the one the TLS setting asks for and, when it names no port, the given
        /// port. The scheme always follows the TLS setting.
        /// </summary>
        public static Uri NormalizeEndpoint(string host, string port, bool useTLS)
        {
            // The untrimmed text is kept for the error message.
            var original = host ?? "";
            var text = original.Trim();
            if (text.Length == 0)
            {
                text = DefaultEndpoint;
            }
            var hasScheme = text.IndexOf("://", StringComparison.Ordinal) >= 0;
            if (!hasScheme)
            {
                text = (useTLS ? "https://" : "http://") + text;
            }
            if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed)
                || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrEmpty(parsed.Host))
            {
                throw InfluxDBException.InvalidEndpoint(original);
            }
            var builder = new UriBuilder(parsed)
            {
                Scheme = useTLS ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                Path = parsed.AbsolutePath.TrimEnd('/'),
            };
            // A port in the host wins: "h:9000" keeps 9000 whatever the port field holds.
            if (HasExplicitPort(text))
            {
                builder.Port = parsed.Port;
            }
            else if (!hasScheme && int.TryParse(port, out var given) && given > 0)
            {
                builder.Port = given;
            }
            else
            {
                // -1 makes UriBuilder leave the port out, so the scheme's default port applies.
                builder.Port = -1;
            }
            return builder.Uri;
        }

        /// <summary>"InfluxDB" and the version the server reports, if any.</summary>
        public string Ping()
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Url("ping"));
            // Header and body are both returned so the version can be read from either.
            var (response, body) = Send(request, ShortTimeout);
            string version = null;
            if (response.Headers.TryGetValues("X-Influxdb-Version", out var values))
            {
                version = values.FirstOrDefault();
            }
            // The body is parsed only when the header gave no version.
            if (string.IsNullOrEmpty(version) && body.Length > 0)
            {
                try
                {
                    using var document = JsonDocument.Parse(body);
                    if (document.RootElement.ValueKind == JsonValueKind.Object
                        && document.RootElement.TryGetProperty("version", out var value)
                        && value.ValueKind == JsonValueKind.String)
                    {
                        version = value.GetString();
                    }
                }
                catch (JsonException)
                {
                    // A body that is not JSON fails the ping even though the HTTP status was a
                    // success.
                    throw InfluxDBException.InvalidJSON();
                }
            }
            // Example: header "3.0.1" gives "InfluxDB 3.0.1"; no version anywhere gives
            // "InfluxDB".
            return string.IsNullOrEmpty(version) ? "InfluxDB" : "InfluxDB " + version;
        }

        /// <summary>The names of the server's databases, in the server's order.</summary>
        public List<string> Databases()
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Url("api/v3/configure/database?format=json"));
            var (_, body) = Send(request, ShortTimeout);
            // Rows with no database field, or a null one that Rows left out, are skipped.
            return Rows(body).Rows
                .Select(row => row.TryGetValue("iox::database", out var name) ? name.Text : null)
                .Where(name => name != null)
                .ToList();
        }

        /// <summary>Runs one SQL statement on the database; with no timeout it waits for the server.</summary>
        public InfluxDBRows Query(string database, string sql, TimeSpan? timeout = null)
        {
            // The serializer escapes the SQL; a null database or statement is sent as an empty
            // string.
            var payload = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["db"] = database ?? "",
                ["q"] = sql ?? "",
                ["format"] = "json",
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, Url("api/v3/query_sql"))
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json"),
            };
            // With no timeout the cancellation never fires, so only the server or the connection
            // ends the wait.
            var (_, body) = Send(request, timeout ?? Timeout.InfiniteTimeSpan);
            return Rows(body);
        }

        public void Dispose()
        {
            client.Dispose();
        }

        private Uri Url(string relative)
        {
            var basePath = endpoint.AbsolutePath.TrimEnd('/');
            return new Uri(endpoint, basePath + "/" + relative);
        }

        /// <summary>
        /// The single timeout covers sending the request and reading the whole body.
        /// </summary>
        private (HttpResponseMessage response, string body) Send(HttpRequestMessage request, TimeSpan timeout)
        {
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            if (token.Length > 0)
            {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            }
            using var cancel = new CancellationTokenSource(timeout);
            try
            {
                var response = client.SendAsync(request, cancel.Token).GetAwaiter().GetResult();
                var body = response.Content.ReadAsStringAsync(cancel.Token).GetAwaiter().GetResult();
                // The body is read before the status check so an error reply can supply its
                // message.
                if (!response.IsSuccessStatusCode)
                {
                    throw InfluxDBException.Http((int)response.StatusCode, ErrorMessage(body));
                }
                return (response, body);
            }
            catch (InfluxDBException)
            {
                // Lets the HTTP error built above through unchanged rather than being wrapped
                // again.
                throw;
            }
            catch (OperationCanceledException error)
            {
                throw new InfluxDBException(InfluxDBErrorKind.Cancelled, "The InfluxDB request timed out", inner: error);
            }
            catch (HttpRequestException error) when (FindInner<AuthenticationException>(error) != null)
            {
                throw new InfluxDBException(InfluxDBErrorKind.TLSValidationFailed,
                    InfluxDBException.TLSValidationFailed(endpoint.Host).Message, inner: error);
            }
            catch (HttpRequestException error) when (error.HttpRequestError == HttpRequestError.SecureConnectionError)
            {
                throw new InfluxDBException(InfluxDBErrorKind.TLS, error.Message, inner: error);
            }
            catch (HttpRequestException error)
            {
                // Any other transport failure, such as a refused connection or an unknown host,
                // counts as Network.
                throw new InfluxDBException(InfluxDBErrorKind.Network, error.Message, inner: error);
            }
        }

        /// <summary>
        /// The rows of a JSON array of objects, each object's fields in the order the server wrote
        /// them. A null field is left out, so its column reads as null.
        /// </summary>
        private static InfluxDBRows Rows(string body)
        {
            // A successful reply with an empty body gives no rows instead of a JSON error.
            if (string.IsNullOrWhiteSpace(body))
            {
                return new InfluxDBRows();
            }
            try
            {
                using var document = JsonDocument.Parse(body);
                // A top-level object or scalar is not a result set.
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                {
                    throw new InfluxDBException(InfluxDBErrorKind.InvalidResponse, "InfluxDB returned an unexpected response");
                }
                var objects = new List<List<KeyValuePair<string, InfluxDBValue>>>();
                foreach (var element in document.RootElement.EnumerateArray())
                {
                    if (element.ValueKind != JsonValueKind.Object)
                    {
                        throw new InfluxDBException(InfluxDBErrorKind.InvalidResponse, "InfluxDB returned an unexpected response");
                    }
                    var fields = new List<KeyValuePair<string, InfluxDBValue>>();
                    foreach (var property in element.EnumerateObject())
                    {
                        var value = property.Value;
                        switch (value.ValueKind)
                        {
                            // Skipped fields are absent from the row, which is how a null reaches
                            // the caller.
                            case JsonValueKind.Null:
                            case JsonValueKind.Undefined:
                                continue;
                            case JsonValueKind.String:
                                fields.Add(new(property.Name, new InfluxDBValue(InfluxDBValueKind.String, value.GetString())));
                                break;
                            case JsonValueKind.Number:
                                // The raw text keeps the number as written, so "1.50" stays "1.50"
                                // and large integers lose no precision.
                                fields.Add(new(property.Name, new InfluxDBValue(InfluxDBValueKind.Number, value.GetRawText())));
                                break;
                            case JsonValueKind.True:
                            case JsonValueKind.False:
                                fields.Add(new(property.Name, new InfluxDBValue(InfluxDBValueKind.Bool, value.GetBoolean() ? "true" : "false")));
                                break;
                            default:
                                // Objects and arrays are kept as their raw JSON text.
                                fields.Add(new(property.Name, new InfluxDBValue(InfluxDBValueKind.Nested, value.GetRawText())));
                                break;
                        }
                    }
                    objects.Add(fields);
                }
                return new InfluxDBRows(objects);
            }
            catch (JsonException)
            {
                throw InfluxDBException.InvalidJSON();
            }
        }

        /// <summary>The "error" text of a JSON error body, else the body itself.</summary>
        private static string ErrorMessage(string body)
        {
            // Example: {"error":"db not found"} gives "db not found"; "Not Found" fails to parse
            // and is returned whole; an empty body gives "".
            var text = (body ?? "").Trim();
            try
            {
                using var document = JsonDocument.Parse(text);
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("error", out var error)
                    && error.ValueKind == JsonValueKind.String)
                {
                    return error.GetString() ?? "";
                }
            }
            catch (JsonException)
            {
            }
            return text;
        }

        /// <summary>
        /// Walks the InnerException chain, the outer exception first.
        /// </summary>
        private static T FindInner<T>(Exception error) where T : Exception
        {
            for (var current = error; current != null; current = current.InnerException)
            {
                if (current is T found) return found;
            }
            return null;
        }

        /// <summary>True when the text names a port after the host, as in "h:8181" or "[::1]:8181".</summary>
        private static bool HasExplicitPort(string text)
        {
            // Callers pass text that already has a scheme, so "://" is always found.
            var start = text.IndexOf("://", StringComparison.Ordinal) + 3;
            var end = text.IndexOfAny(new[] { '/', '?', '#' }, start);
            var authority = end < 0 ? text.Substring(start) : text.Substring(start, end - start);
            authority = authority.Substring(authority.LastIndexOf('@') + 1);
            var colon = authority.LastIndexOf(':');
            return colon > authority.LastIndexOf(']') && colon < authority.Length - 1
                && (authority.StartsWith("[", StringComparison.Ordinal) || authority.IndexOf(':') == colon);
        }

        /// <summary>The certificates of a PEM bundle or a single DER file.</summary>
        private static X509Certificate2Collection LoadCertificates(string path)
        {
            // A missing file fails at construction, before any request.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw InfluxDBException.InvalidCACertificate(path);
            }
            try
            {
                var certificates = new X509Certificate2Collection();
                var text = File.ReadAllText(path);
                // Text with a PEM marker is read as PEM; anything else is loaded as the raw bytes
                // of one DER certificate.
                if (text.Contains("-----BEGIN CERTIFICATE-----"))
                {
                    certificates.ImportFromPem(text);
                }
                else
                {
                    certificates.Add(X509CertificateLoader.LoadCertificate(File.ReadAllBytes(path)));
                }
                // A file that yields no certificate counts as invalid.
                if (certificates.Count == 0)
                {
                    throw InfluxDBException.InvalidCACertificate(path);
                }
                return certificates;
            }
            catch (Exception error) when (error is not InfluxDBException)
            {
                throw new InfluxDBException(InfluxDBErrorKind.InvalidCACertificate,
                    InfluxDBException.InvalidCACertificate(path).Message, inner: error);
            }
        }

        /// <summary>Trusts a server whose chain ends at one of the custom CAs; a wrong name still fails.</summary>
        private bool ValidateCustomCertificate(HttpRequestMessage request, X509Certificate2 certificate,
            X509Chain suppliedChain, SslPolicyErrors errors)
        {
            // Name and missing-certificate errors still reject; chain errors are ignored here
            // because the chain is rebuilt below against the custom roots.
            if (certificate == null
                || (errors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
            {
                return false;
            }
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // With custom root trust only the loaded CAs act as roots, and the system store is not
            // consulted.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(authorities);
            // True only when the certificate chains up to one of the loaded CAs.
            return chain.Build(certificate);
        }
    }
}
