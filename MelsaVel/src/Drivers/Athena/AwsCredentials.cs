using System;

namespace MelsaVel.Source.Drivers.Athena
{
    /// A set of AWS keys, with the session token and expiry that temporary keys carry.
    internal sealed class AwsCredentials
    {
        public AwsCredentials(string accessKeyId, string secretAccessKey,
                              string sessionToken = null, DateTime? expiration = null)
        {
            AccessKeyId = accessKeyId;
            SecretAccessKey = secretAccessKey;
            // An empty session token becomes null, so any later null check sees "no token" the
            // same way whatever the source.
            SessionToken = string.IsNullOrEmpty(sessionToken) ? null : sessionToken;
            Expiration = expiration;
        }

        public string AccessKeyId { get; }
        public string SecretAccessKey { get; }
        public string SessionToken { get; }
        public DateTime? Expiration { get; }
    }
}
