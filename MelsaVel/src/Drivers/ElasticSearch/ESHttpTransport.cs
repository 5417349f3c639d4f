/*
 * Sends JSON requests to one Elasticsearch endpoint over a single HttpClient and returns each
 * response body as a parsed node. The constructor resolves the TLS mode first, because that mode
 * decides both the URL scheme and the certificate check. CA certificates loaded there are read by
 * that check and released by Dispose. Request builds each URL from the normalized endpoint, adds
 * Basic credentials when any are set, and wraps failures in an ESHttpException whose kind
 * separates HTTP status, invalid JSON, TLS and network errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace MelsaVel.Source.Drivers.ElasticSearch
{
    internal sealed class ESHttpTransport : IDisposable
    {
        /// <summary>
        /// Two limits apply. 30 seconds covers sending a request until its headers arrive, through
        /// a per-request token. 60 seconds is both the client-wide timeout and the separate wait
        /// for the response body.
        /// </summary>
        private const int RequestTimeoutSeconds = 30;
        private const int ResourceTimeoutSeconds = 60;

        private readonly Uri _endpoint;
        private readonly string _user;
        private readonly string _password;
        private readonly HttpClient _client;
        private readonly List<X509Certificate2> _customAuthorities;
        private bool _disposed;

        internal Uri Endpoint => _endpoint;

        internal ESHttpTransport(
            string endpoint,
            string port,
            string user,
            string password,
            int rawTlsMode,
            string caCertificatePath)
        {
            // Resolved before the endpoint is normalized, because every mode except Disabled
            // forces the https scheme there.
            var tlsMode = ResolveTlsMode(rawTlsMode, caCertificatePath);
            _endpoint = NormalizeEndpoint(endpoint, port, tlsMode != ESTlsMode.Disabled);
            _user = user ?? "";
            _password = password ?? "";
            // Only CustomCA mode reads the certificate file, so a missing path or an unreadable
            // file makes the constructor itself throw InvalidCACertificate.
            _customAuthorities = tlsMode == ESTlsMode.CustomCA
                ? LoadCertificates(caCertificatePath)
                : new List<X509Certificate2>();

            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            };

            if (tlsMode == ESTlsMode.AllowInvalidCertificates)
            {
                handler.ServerCertificateCustomValidationCallback =
                    (_, _, _, _) => true;
            }
            else if (tlsMode == ESTlsMode.CustomCA)
            {
                // This callback reads _customAuthorities, which is already loaded above. Modes
                // that install no callback keep the handler's default certificate validation.
                handler.ServerCertificateCustomValidationCallback =
                    ValidateCustomCertificate;
            }

            _client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(ResourceTimeoutSeconds),
            };

            _client.DefaultRequestHeaders.TryAddWithoutValidation(
                "Accept",
                "application/json");
            _client.DefaultRequestHeaders.TryAddWithoutValidation(
                "User-Agent",
                "MelsaVel-Elasticsearch");
        }

        /// <summary>
        /// Returns the parsed node, or an empty JsonObject for an empty body or a literal null. The
        /// disposed check, URL building and method parsing run outside the try block, so their
        /// exceptions pass through unwrapped.
        /// </summary>
        internal JsonNode Request(
            string method,
            IReadOnlyList<string> path = null,
            IReadOnlyList<KeyValuePair<string, string>> queryItems = null,
            JsonNode body = null)
        {
            ThrowIfDisposed();

            var uri = BuildUri(
                path ?? Array.Empty<string>(),
                queryItems ?? Array.Empty<KeyValuePair<string, string>>());

            using var request = new HttpRequestMessage(new HttpMethod(method), uri);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");

            // Credentials are sent when either the user or the password is non-empty, as Base64 of
            // user:password. For example, user "u" and password "p" give "Basic dTpw".
            if (!string.IsNullOrEmpty(_user) || !string.IsNullOrEmpty(_password))
            {
                var credentials = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(_user + ":" + _password));
                request.Headers.TryAddWithoutValidation(
                    "Authorization",
                    "Basic " + credentials);
            }

            if (body != null)
            {
                request.Content = new StringContent(
                    body.ToJsonString(),
                    Encoding.UTF8,
                    "application/json");
            }

            try
            {
                using var timeout = new CancellationTokenSource(
                    TimeSpan.FromSeconds(RequestTimeoutSeconds));
                // ResponseHeadersRead returns as soon as the headers arrive, so the 30-second
                // token bounds only connecting and headers. The body read below has its own wait.
                using var response = _client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token)
                    .GetAwaiter()
                    .GetResult();

                var readTask = response.Content.ReadAsStringAsync();
                if (!readTask.Wait(TimeSpan.FromSeconds(ResourceTimeoutSeconds)))
                {
                    // A TimeoutException is not an OperationCanceledException, so the final catch
                    // reports it as a Network error carrying this message.
                    throw new TimeoutException(
                        "The Elasticsearch response timed out");
                }

                var content = readTask.GetAwaiter().GetResult();
                // The body is read before the status check so that ErrorMessage can take the
                // server's reason from it. The exception also keeps the numeric status, such as
                // 404.
                if (!response.IsSuccessStatusCode)
                {
                    var statusCode = (int)response.StatusCode;
                    throw new ESHttpException(
                        ESHttpErrorKind.HttpStatus,
                        $"Elasticsearch HTTP {statusCode}: {ErrorMessage(content)}",
                        statusCode);
                }

                if (string.IsNullOrEmpty(content))
                {
                    return new JsonObject();
                }

                try
                {
                    // A body of null parses to a null node, which becomes an empty object.
                    return JsonNode.Parse(content) ?? new JsonObject();
                }
                catch (Exception error)
                {
                    throw new ESHttpException(
                        ESHttpErrorKind.InvalidJson,
                        "Elasticsearch returned invalid JSON",
                        inner: error);
                }
            }
            catch (ESHttpException)
            {
                // Rethrown as is, so the general catch below does not rewrap HTTP status and
                // invalid JSON errors as Network errors.
                throw;
            }
            catch (OperationCanceledException error)
            {
                // Raised either by the 30-second token or by the client-wide timeout; both are
                // reported as Network errors.
                throw new ESHttpException(
                    ESHttpErrorKind.Network,
                    "The Elasticsearch request timed out",
                    inner: error);
            }
            catch (AuthenticationException error)
            {
                throw new ESHttpException(
                    ESHttpErrorKind.TLSValidationFailed,
                    "Unable to verify the TLS certificate for " + _endpoint.Host,
                    inner: error);
            }
            catch (HttpRequestException error) when (LooksLikeTlsError(error))
            {
                // An HttpRequestException counts as a TLS failure when its exception chain holds
                // an AuthenticationException or a message mentioning ssl, tls or certificate.
                throw new ESHttpException(
                    ESHttpErrorKind.TLSValidationFailed,
                    "Unable to verify the TLS certificate for " + _endpoint.Host,
                    inner: error);
            }
            catch (Exception error)
            {
                throw new ESHttpException(
                    ESHttpErrorKind.Network,
                    error.Message,
                    inner: error);
            }
        }

        /// <summary>
        /// The check for 1 runs before the enum lookup, so a raw 1 together with a CA path always
        /// means CustomCA. Any other defined value is used as is. Undefined values become SystemCA
        /// when positive and Disabled otherwise; for example, -3 gives Disabled.
        /// </summary>
        internal static ESTlsMode ResolveTlsMode(
            int rawValue,
            string caCertificatePath)
        {
            const int legacyEndpointBoolean = 1;
            if (rawValue == legacyEndpointBoolean
                && !string.IsNullOrEmpty(caCertificatePath))
            {
                return ESTlsMode.CustomCA;
            }

            if (Enum.IsDefined(typeof(ESTlsMode), rawValue))
            {
                return (ESTlsMode)rawValue;
            }

            return rawValue > 0 ? ESTlsMode.SystemCA : ESTlsMode.Disabled;
        }

        internal static Uri NormalizeEndpoint(string endpoint, string port, bool useTls)
        {
            var original = endpoint ?? "";
            var normalized = original.Trim();
            if (normalized.Length == 0)
            {
                normalized = "127.0.0.1";
            }

            var hasExplicitScheme = normalized.IndexOf(
                "://",
                StringComparison.Ordinal) >= 0;
            if (!hasExplicitScheme)
            {
                normalized = (useTls ? "https://" : "http://") + normalized;
            }

            // Fails for text that is not an absolute http or https URI with a host, and the
            // message shows the untrimmed input.
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out var parsed)
                || (parsed.Scheme != Uri.UriSchemeHttp
                    && parsed.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrEmpty(parsed.Host))
            {
                throw ESHttpException.InvalidEndpoint(original);
            }

            // The port is read from the text because parsed.Port reports the scheme's default when
            // none is written, so it cannot tell a written port from a missing one.
            var explicitPort = ExplicitPort(normalized);
            var builder = new UriBuilder(parsed)
            {
                Scheme = useTls ? Uri.UriSchemeHttps : Uri.UriSchemeHttp,
                Path = parsed.AbsolutePath.Trim('/'),
            };

            if (explicitPort.HasValue)
            {
                builder.Port = explicitPort.Value;
            }
            else if (!hasExplicitScheme
                && int.TryParse(port, out var supplementalPort)
                && supplementalPort > 0)
            {
                builder.Port = supplementalPort;
            }
            else
            {
                builder.Port = -1;
            }

            return builder.Uri;
        }

        /// <summary>
        /// Joins the endpoint's base path and the escaped segments with single slashes, skipping
        /// empty parts, then appends the request query after any query already on the endpoint. For
        /// example, base path "es", segments "logs" and "_search", and the items size=0 and pretty
        /// (with a null value) give /es/logs/_search?size=0&amp;pretty.
        /// </summary>
        private Uri BuildUri(
            IReadOnlyList<string> path,
            IReadOnlyList<KeyValuePair<string, string>> queryItems)
        {
            var builder = new UriBuilder(_endpoint);
            var basePath = builder.Path.Trim('/');
            var requestPath = string.Join(
                "/",
                path.Select(EncodePathSegment));
            builder.Path = string.Join(
                "/",
                new[] { basePath, requestPath }.Where(value => value.Length > 0));

            var existingQuery = builder.Query.TrimStart('?');
            var requestQuery = string.Join(
                "&",
                queryItems.Select(pair =>
                    pair.Value == null
                        ? Uri.EscapeDataString(pair.Key)
                        : $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));
            builder.Query = string.Join(
                "&",
                new[] { existingQuery, requestQuery }
                    .Where(value => value.Length > 0));

            return builder.Uri;
        }

        private bool ValidateCustomCertificate(
            HttpRequestMessage request,
            X509Certificate2 certificate,
            X509Chain suppliedChain,
            SslPolicyErrors policyErrors)
        {
            // A missing certificate or a host name mismatch fails at once. Other policy errors,
            // such as an unknown root, are left to the chain built below.
            if (certificate == null
                || (policyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0
                || (policyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                return false;
            }

            using var chain = new X509Chain();
            // Revocation is not checked and unknown authorities are allowed, so acceptance rests
            // on the status filter and the thumbprint match that follow.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags =
                X509VerificationFlags.AllowUnknownCertificateAuthority;
            foreach (var authority in _customAuthorities)
            {
                chain.ChainPolicy.ExtraStore.Add(authority);
            }

            chain.Build(certificate);
            // Any status other than NoError, UntrustedRoot or PartialChain rejects the
            // certificate; for example, an expired certificate reports NotTimeValid.
            if (chain.ChainElements.Count == 0
                || chain.ChainStatus.Any(status =>
                    status.Status != X509ChainStatusFlags.NoError
                    && status.Status != X509ChainStatusFlags.UntrustedRoot
                    && status.Status != X509ChainStatusFlags.PartialChain))
            {
                return false;
            }

            // The last element of the built chain must have the same thumbprint, compared ignoring
            // case, as one of the loaded authorities.
            var root = chain.ChainElements[chain.ChainElements.Count - 1]
                .Certificate;
            return _customAuthorities.Any(authority =>
                string.Equals(
                    authority.Thumbprint,
                    root.Thumbprint,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each PEM certificate block in the file has its whitespace removed and is Base64-decoded
        /// into its own certificate. A file with no such block is passed whole to X509Certificate2.
        /// Any other failure, including bad Base64, becomes InvalidCACertificate naming the path.
        /// </summary>
        private static List<X509Certificate2> LoadCertificates(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new ESHttpException(
                    ESHttpErrorKind.InvalidCACertificate,
                    string.IsNullOrEmpty(path)
                        ? "A CA certificate is required for Custom CA mode"
                        : "Unable to read a CA certificate from " + path);
            }

            try
            {
                var data = File.ReadAllBytes(path);
                var text = Encoding.UTF8.GetString(data);
                var matches = Regex.Matches(
                    text,
                    "-----BEGIN CERTIFICATE-----(?<body>.*?)-----END CERTIFICATE-----",
                    RegexOptions.Singleline);

                if (matches.Count == 0)
                {
                    return new List<X509Certificate2>
                    {
                        new X509Certificate2(data),
                    };
                }

                var certificates = new List<X509Certificate2>();
                foreach (Match match in matches)
                {
                    var body = Regex.Replace(
                        match.Groups["body"].Value,
                        "\\s",
                        "");
                    certificates.Add(new X509Certificate2(Convert.FromBase64String(body)));
                }

                if (certificates.Count == 0)
                {
                    throw new CryptographicException();
                }

                return certificates;
            }
            catch (Exception error) when (error is not ESHttpException)
            {
                throw new ESHttpException(
                    ESHttpErrorKind.InvalidCACertificate,
                    "Unable to read a CA certificate from " + path,
                    inner: error);
            }
        }

        private static string EncodePathSegment(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        private static int? ExplicitPort(string endpoint)
        {
            var schemeEnd = endpoint.IndexOf(
                "://",
                StringComparison.Ordinal);
            if (schemeEnd < 0)
            {
                return null;
            }

            var authorityStart = schemeEnd + 3;
            var delimiterIndex = endpoint.IndexOfAny(
                new[] { '/', '?', '#' },
                authorityStart);
            var authority = delimiterIndex < 0
                ? endpoint.Substring(authorityStart)
                : endpoint.Substring(
                    authorityStart,
                    delimiterIndex - authorityStart);

            var userInfoEnd = authority.LastIndexOf('@');
            if (userInfoEnd >= 0)
            {
                authority = authority.Substring(userInfoEnd + 1);
            }

            string portText = null;
            if (authority.StartsWith("[", StringComparison.Ordinal))
            {
                var closeBracket = authority.IndexOf(']');
                if (closeBracket >= 0
                    && closeBracket + 1 < authority.Length
                    && authority[closeBracket + 1] == ':')
                {
                    portText = authority.Substring(closeBracket + 2);
                }
            }
            else
            {
                var colon = authority.LastIndexOf(':');
                if (colon > 0 && authority.IndexOf(':') == colon)
                {
                    portText = authority.Substring(colon + 1);
                }
            }

            // Missing, non-numeric or out-of-range text gives null, which the caller treats as no
            // written port.
            return int.TryParse(portText, out var port)
                && port >= 0
                && port <= 65535
                    ? port
                    : null;
        }

        /// <summary>
        /// Picks the most specific text from an error body, in this order: a string error field,
        /// the first root_cause reason, error.reason, error.type, then a top-level message. An
        /// empty body gives "No response body". A body that does not parse, is not an object or
        /// matches none of these is returned whole.
        /// </summary>
        private static string ErrorMessage(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return "No response body";
            }

            try
            {
                if (JsonNode.Parse(content) is JsonObject document)
                {
                    if (document["error"] is JsonValue errorValue
                        && errorValue.TryGetValue(out string message))
                    {
                        return message;
                    }

                    if (document["error"] is JsonObject error)
                    {
                        if (error["root_cause"] is JsonArray causes
                            && causes.FirstOrDefault() is JsonObject cause
                            && cause["reason"] is JsonValue causeValue
                            && causeValue.TryGetValue(out string causeMessage))
                        {
                            return causeMessage;
                        }

                        if (error["reason"] is JsonValue reasonValue
                            && reasonValue.TryGetValue(out string reason))
                        {
                            return reason;
                        }

                        if (error["type"] is JsonValue typeValue
                            && typeValue.TryGetValue(out string type))
                        {
                            return type;
                        }
                    }

                    if (document["message"] is JsonValue messageValue
                        && messageValue.TryGetValue(out string fallback))
                    {
                        return fallback;
                    }
                }
            }
            catch
            {
                // Preserve the raw body below.
            }

            return content;
        }

        private static bool LooksLikeTlsError(Exception error)
        {
            // Walks the exception and each inner exception. Messages are lowered first, so text
            // such as "The SSL connection could not be established" matches.
            for (var current = error; current != null; current = current.InnerException)
            {
                if (current is AuthenticationException)
                {
                    return true;
                }

                var message = current.Message.ToLowerInvariant();
                if (message.Contains("ssl")
                    || message.Contains("tls")
                    || message.Contains("certificate"))
                {
                    return true;
                }
            }

            return false;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(ESHttpTransport));
            }
        }

        internal void Invalidate()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Repeated calls return at once. The first call disposes the client and every loaded
            // CA certificate, after which Request throws ObjectDisposedException.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _client.Dispose();
            foreach (var authority in _customAuthorities)
            {
                authority.Dispose();
            }
        }
    }
}
