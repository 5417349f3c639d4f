// SigV4 request signing. http://docs.aws.amazon.com/general/latest/gr/sigv4_signing.html

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MelsaVel.Source.Drivers.Athena
{
    /// <summary>
    /// Signs requests with SigV4 for one service and region. Sign changes the request in place and
    /// signs every header present at that moment, so a header added afterwards is not covered by
    /// the signature.
    /// </summary>
    sealed class AwsSigner
    {
        const string Algorithm = "AWS4-HMAC-SHA256";
        const string Unreserved = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_.~";
        /// <summary>
        /// Matches runs of spaces only, so tabs inside a header value are left as they are.
        /// </summary>
        static readonly Regex Spaces = new Regex(" +");

        readonly AwsCredentials creds;
        readonly string service;
        readonly string region;

        public AwsSigner(AwsCredentials credentials, string service, string region)
        {
            creds = credentials;
            this.service = service;
            this.region = region;
        }

        /// <summary>
        /// Adds host, X-Amz-Date, optional X-Amz-Security-Token and Authorization
        /// headers to the request. Sign the request just before sending.
        /// </summary>
        public void Sign(AwsRequest request, DateTime? date = null)
        {
            Uri uri = request.Uri;
            if (string.IsNullOrEmpty(uri.Host))
                throw new AwsException(AwsErrorKind.Signing, "The request has no host");

            // The optional date fixes the signing instant. ToUniversalTime treats a DateTime of
            // unspecified kind as local time.
            DateTime instant = (date ?? DateTime.UtcNow).ToUniversalTime();
            string amzDate = instant.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            // The yyyyMMdd prefix of the timestamp is used in both the credential scope and the
            // key derivation.
            string dateStamp = amzDate.Substring(0, 8);

            string hostValue = uri.Host;
            // A default port is left out of the Host value, so https on 443 gives "host" while
            // port 8443 gives "host:8443".
            if (!uri.IsDefaultPort)
                hostValue += ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
            request.SetHeader("Host", hostValue);
            request.SetHeader("X-Amz-Date", amzDate);

            string token = creds.SessionToken;
            // Only a null token is skipped, so an empty token still produces the header.
            if (token != null)
                request.SetHeader("X-Amz-Security-Token", token);

            // Sign every header that was set.
            var signed = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in request.Headers)
            {
                // Names are lowercased, so two headers that differ only in case collapse into one
                // entry and the later value wins. Values lose leading and trailing spaces and
                // tabs.
                signed[pair.Key.ToLowerInvariant()] = Spaces.Replace(pair.Value.Trim(' ', '\t'), " ");
            }

            // Each header line ends in "\n", and the Join below adds another, which leaves an
            // empty line between the header block and the signed-header list.
            string canonicalHeaders = string.Concat(signed.Select(pair => pair.Key + ":" + pair.Value + "\n"));
            string signedHeaders = string.Join(";", signed.Keys);
            // An empty body is hashed as an empty byte array rather than skipped.
            string payloadHash = Hex(Sha256(request.Body));

            string canonicalRequest = string.Join("\n",
                request.Method,
                CanonicalPath(uri),
                CanonicalQuery(uri),
                canonicalHeaders,
                signedHeaders,
                payloadHash);

            string scope = dateStamp + "/" + region + "/" + service + "/aws4_request";
            string stringToSign = string.Join("\n",
                Algorithm,
                amzDate,
                scope,
                Hex(Sha256(Encoding.UTF8.GetBytes(canonicalRequest))));

            // The key is built by chaining four HMACs, each one keyed by the previous result: date
            // stamp, then region, then service, then "aws4_request".
            byte[] key = Encoding.UTF8.GetBytes("AWS4" + creds.SecretAccessKey);
            foreach (string part in new[] { dateStamp, region, service, "aws4_request" })
                key = Hmac(key, part);
            string signature = Hex(Hmac(key, stringToSign));

            request.SetHeader(
                "Authorization",
                Algorithm + " Credential=" + creds.AccessKeyId + "/" + scope
                    + ", SignedHeaders=" + signedHeaders
                    + ", Signature=" + signature);
        }

        /// <summary>
        /// Percent-encodes a string for inclusion in a query or path.
        /// Only unreserved characters remain literal.
        /// </summary>
        public static string Encode(string value)
        {
            var result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                // The b < 128 test keeps bytes of multi-byte UTF-8 characters escaped, so "é"
                // becomes "%C3%A9" and "/" becomes "%2F".
                if (b < 128 && Unreserved.IndexOf(c) >= 0)
                    result.Append(c);
                else
                    result.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
            return result.ToString();
        }

        static string CanonicalPath(Uri uri)
        {
            string path = uri.AbsolutePath;
            // An empty path is signed as "/".
            return string.IsNullOrEmpty(path) ? "/" : path;
        }

        static string CanonicalQuery(Uri uri)
        {
            string query = uri.Query.TrimStart('?');
            if (query.Length == 0)
                return "";

            var pairs = new List<Tuple<string, string>>();
            foreach (string part in query.Split('&'))
            {
                if (part.Length == 0)
                    continue;
                // A parameter without '=' gets an empty value, so "a" is signed as "a=".
                int equals = part.IndexOf('=');
                string name = equals < 0 ? part : part.Substring(0, equals);
                string value = equals < 0 ? "" : part.Substring(equals + 1);

                // Decode first so a value that was already encoded is not double encoded.
                pairs.Add(Tuple.Create(Encode(Uri.UnescapeDataString(name)), Encode(Uri.UnescapeDataString(value))));
            }

            // Sorts ordinally by encoded name, then by value, so "b=2&a=1" is signed as "a=1&b=2".
            return string.Join("&", pairs
                .OrderBy(pair => pair.Item1, StringComparer.Ordinal)
                .ThenBy(pair => pair.Item2, StringComparer.Ordinal)
                .Select(pair => pair.Item1 + "=" + pair.Item2));
        }

        static byte[] Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(data);
        }

        static byte[] Hmac(byte[] key, string data)
        {
            using (var hmac = new HMACSHA256(key))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        }

        public static string Hex(byte[] data)
        {
            // Produces lowercase hex, two characters per byte.
            var sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
