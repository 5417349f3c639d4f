using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.Athena
{
    /// One HTTPS call and the headers it goes out with, in that order. Every call to Athena,
    /// STS and SSO is one of these.
    internal sealed class AwsRequest
    {
        public AwsRequest(string method, Uri uri)
        {
            Method = method;
            Uri = uri;
        }

        public string Method { get; }
        public Uri Uri { get; }
        /// <summary>
        /// A list rather than a dictionary keeps headers in the order they were added, which is the
        /// order they go out.
        /// </summary>
        public List<KeyValuePair<string, string>> Headers { get; } = new List<KeyValuePair<string, string>>();
        public byte[] Body { get; set; } = Array.Empty<byte>();
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);

        /// Adds or replaces a header.
        public void SetHeader(string name, string value)
        {
            // Header names match without regard to case, so setting "content-type" replaces
            // "Content-Type".
            Headers.RemoveAll(header => string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase));
            Headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public string Header(string name)
        {
            foreach (var header in Headers)
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase)) return header.Value;
            return null;
        }
    }
}
