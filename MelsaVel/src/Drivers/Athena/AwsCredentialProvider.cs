/*
 * Turns an AwsCredentialSource into AwsCredentials, either from keys typed in or by resolving a
 * named profile read through AwsProfiles. Credentials() is the entry point: under a lock it hands
 * back the cached result until that is within five minutes of expiring, and then resolves again.
 * Resolving a profile follows source_profile links recursively, with a visited set carrying the
 * chain so that a loop ends in an error. Each link may be a role assumed through a signed STS
 * call, an SSO role fetched with a cached sign-in token, static keys, or the JSON printed by an
 * external command. Failures this code detects are raised as AwsException of kind Credentials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.Drivers.Athena
{
    /// The AWS credential chain as far as we can take it: the access keys you typed, a
    /// profile in ~/.aws/config and ~/.aws/credentials, a role that profile assumes, AWS
    /// SSO and a credential_process.
    internal sealed class AwsCredentialProvider
    {
        /// <summary>
        /// The user's choice: typed keys, or a profile name, where an empty name means default.
        /// </summary>
        private AwsCredentialSource source;
        private string region;
        /// <summary>
        /// Passed to AwsHttp.Send for every STS and SSO call; this class never disposes it.
        /// </summary>
        private HttpClient client;
        /// <summary>
        /// Serializes Credentials(), so concurrent callers resolve a profile only once and all see
        /// the same cached object.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// The last resolved credentials; replaced only when Credentials() resolves again.
        /// </summary>
        private AwsCredentials cached;

        public AwsCredentialProvider(AwsCredentialSource source, string region, HttpClient client)
        {
            this.source = source;
            this.region = region;
            this.client = client;
        }

        public AwsCredentials Credentials()
        {
            lock (gate)
            {
                // Reuse the cache when the keys carry no expiry or more than 300 seconds remain;
                // keys expiring in 4 minutes (240 s) are resolved afresh now.
                if (cached != null && (!(cached.Expiration is DateTime expiration)
                    || (expiration - DateTime.UtcNow).TotalSeconds > 300)) return cached;

                AwsCredentials credentials;
                // A non-null profile, even an empty one, takes precedence over the typed keys.
                string profile = source.Profile;
                if (profile != null)
                {
                    // The files are reread on each refresh, so edits take effect once the cached
                    // keys expire.
                    AwsProfiles profiles = AwsProfiles.Load();
                    credentials = Resolve(profile.Length == 0 ? "default" : profile, profiles,
                        new HashSet<string>());
                }
                else
                {
                    // Typed keys carry no expiry, so once built they stay cached for the
                    // provider's lifetime.
                    if (source.AccessKeyId.Length == 0 || source.SecretAccessKey.Length == 0)
                        throw new AwsException(AwsErrorKind.Credentials,
                            "Enter the access key and the secret key.");
                    credentials = new AwsCredentials(source.AccessKeyId, source.SecretAccessKey);
                }
                cached = credentials;
                return credentials;
            }
        }

        // ---- Profiles ----

        private AwsCredentials Resolve(string name, AwsProfiles profiles, HashSet<string> visited)
        {
            // visited holds the profiles already on the current role chain; meeting one again
            // means the source_profile links loop, e.g. A to B to A.
            if (visited.Contains(name))
                throw new AwsException(AwsErrorKind.Credentials,
                    $"The AWS profile {name} refers to itself through source_profile.");
            Dictionary<string, string> settings = profiles.Settings(name);
            if (settings == null)
                throw new AwsException(AwsErrorKind.Credentials,
                    $"Could not find the AWS profile {name} in ~/.aws/config or ~/.aws/credentials.");

            // Checked in this order: role_arn beats SSO settings, which beat keys, which beat
            // credential_process, so a profile with both keys and role_arn assumes the role.
            if (settings.TryGetValue("role_arn", out string roleArn))
            {
                // A copy rather than the caller's set, with the name added only here, because only
                // role profiles recurse.
                var chain = new HashSet<string>(visited) { name };
                return AssumeRole(roleArn, name, settings, profiles, chain);
            }
            if (settings.ContainsKey("sso_session") || settings.ContainsKey("sso_start_url"))
                return SsoCredentials(name, settings, profiles);
            if (settings.TryGetValue("aws_access_key_id", out string keyId)
                && settings.TryGetValue("aws_secret_access_key", out string secret))
            {
                // A missing token stays null; AwsCredentials also turns an empty token into null.
                settings.TryGetValue("aws_session_token", out string token);
                return new AwsCredentials(keyId, secret, token);
            }
            if (settings.TryGetValue("credential_process", out string process))
                return RunCredentialProcess(process, name);
            throw new AwsException(AwsErrorKind.Credentials,
                $"The AWS profile {name} has no keys, SSO sign-in, role or credential_process.");
        }

        private AwsCredentials AssumeRole(string roleArn, string name,
                                          Dictionary<string, string> settings,
                                          AwsProfiles profiles, HashSet<string> visited)
        {
            // Refused up front, because no code path here can supply a token code.
            if (settings.ContainsKey("mfa_serial"))
                throw new AwsException(AwsErrorKind.Credentials,
                    $"The AWS profile {name} needs an MFA code, which MelsaVel can't ask for. " +
                    "Use a profile without mfa_serial, or AWS SSO.");
            // Only source_profile is followed; a credential_source, or neither setting, ends in an
            // error that names it.
            if (!settings.TryGetValue("source_profile", out string sourceProfile))
            {
                string source = settings.TryGetValue("credential_source", out string credentialSource)
                    ? credentialSource : "nothing";
                throw new AwsException(AwsErrorKind.Credentials,
                    $"The AWS profile {name} takes its keys from {source}, which MelsaVel can't use. " +
                    "Set source_profile instead.");
            }

            // The source profile's keys sign the STS call; that profile may itself assume a role,
            // so chains resolve depth first.
            AwsCredentials sourceCredentials = Resolve(sourceProfile, profiles, visited);
            // The profile's own region picks the STS endpoint, and the provider's region is the
            // fallback.
            string region = settings.TryGetValue("region", out string r) ? r : this.region;
            // Defaults are a session name built from the current Unix time in seconds and a
            // duration of 3600 seconds, one hour; values from the profile are sent as written.
            var parameters = new List<(string, string)>
            {
                ("Action", "AssumeRole"), ("Version", "2011-06-15"), ("RoleArn", roleArn),
                ("RoleSessionName", settings.TryGetValue("role_session_name", out string sessionName)
                    ? sessionName : "MelsaVel-" + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)),
                ("DurationSeconds", settings.TryGetValue("duration_seconds", out string duration) ? duration : "3600")
            };
            if (settings.TryGetValue("external_id", out string externalId))
                parameters.Add(("ExternalId", externalId));

            // A region that doesn't form a valid absolute URI is reported here, before anything is
            // sent.
            if (!Uri.TryCreate($"https://sts.{region}.amazonaws.com/", UriKind.Absolute, out Uri endpoint))
                throw new AwsException(AwsErrorKind.Credentials, $"The AWS region {region} isn't valid.");
            var request = new AwsRequest("POST", endpoint) { Timeout = TimeSpan.FromSeconds(30) };
            request.SetHeader("Content-Type", "application/x-www-form-urlencoded; charset=utf-8");
            // FormEncoded escapes each value; the parameter names are fixed text.
            request.Body = Encoding.UTF8.GetBytes(FormEncoded(parameters));
            new AwsSigner(sourceCredentials, "sts", region).Sign(request);

            (byte[] data, int status) = AwsHttp.Send(request, client);
            // STS answers in XML, and the values are picked out by tag with XmlValue instead of
            // being parsed as a document.
            string body = Encoding.UTF8.GetString(data);
            if (status >= 400)
            {
                // When the error XML has no Code this falls back to the status, e.g. "HTTP 403"
                // with an empty message.
                string code = XmlValue("Code", body) ?? $"HTTP {status}";
                string message = XmlValue("Message", body) ?? "";
                throw new AwsException(AwsErrorKind.Credentials,
                    $"Could not switch to the role {roleArn}: {code} {message}");
            }
            string keyId = XmlValue("AccessKeyId", body), secret = XmlValue("SecretAccessKey", body);
            if (keyId == null || secret == null)
                throw new AwsException(AwsErrorKind.Credentials,
                    $"Could not switch to the role {roleArn}: STS returned no keys.");
            // SessionToken and Expiration may be absent; an Expiration that is missing or
            // unreadable becomes null, which the cache in Credentials() treats as never expiring.
            return new AwsCredentials(keyId, secret, XmlValue("SessionToken", body),
                AwsDate.Parse(XmlValue("Expiration", body)));
        }

        // ---- IAM Identity Center (AWS SSO) ----

        private AwsCredentials SsoCredentials(string name, Dictionary<string, string> settings,
                                              AwsProfiles profiles)
        {
            // The profile's own sso_start_url and sso_region apply unless an sso-session block
            // overrides them.
            settings.TryGetValue("sso_start_url", out string startUrl);
            settings.TryGetValue("sso_region", out string ssoRegion);
            // The cache key is the start URL for a profile without sso_session, and the session
            // name for one with it.
            string sessionKey = startUrl;
            if (settings.TryGetValue("sso_session", out string session))
            {
                Dictionary<string, string> block = profiles.SsoSession(session)
                    ?? throw new AwsException(AwsErrorKind.Credentials,
                        $"Could not find [sso-session {session}] for the AWS profile {name}.");
                if (block.TryGetValue("sso_start_url", out string blockUrl)) startUrl = blockUrl;
                if (block.TryGetValue("sso_region", out string blockRegion)) ssoRegion = blockRegion;
                sessionKey = session;
            }
            var need = new AwsException(AwsErrorKind.Credentials,
                $"The AWS profile {name} needs sso_start_url, sso_region, sso_account_id and sso_role_name.");
            if (startUrl == null || ssoRegion == null || sessionKey == null
                || !settings.TryGetValue("sso_account_id", out string accountId)
                || !settings.TryGetValue("sso_role_name", out string roleName))
                throw need;

            // The sign-in token comes from a file named after the SHA-1 hex of that key, under
            // sso/cache in the .aws folder of the home directory.
            string cachePath = Path.Combine(AwsProfiles.Directory, "sso", "cache", Sha1Hex(sessionKey) + ".json");
            string signIn = $"Sign in with: aws sso login --profile {name}";
            string accessToken = null;
            DateTime? expiry = null;
            // Any failure to read or parse the file, or a token that isn't a string, counts as not
            // signed in.
            try
            {
                JObject cached = AwsJson.Parse(File.ReadAllText(cachePath));
                accessToken = cached["accessToken"]?.Type == JTokenType.String
                    ? (string)cached["accessToken"] : null;
                expiry = cached["expiresAt"]?.Type == JTokenType.String
                    ? AwsDate.Parse((string)cached["expiresAt"]) : null;
            }
            catch (Exception) { /* not signed in */ }
            if (accessToken == null)
                throw new AwsException(AwsErrorKind.Credentials,
                    "You aren't signed in to AWS SSO. " + signIn);
            // A token within 60 seconds of expiry is refused; a token with no readable expiry is
            // tried as it is.
            if (expiry is DateTime e && (e - DateTime.UtcNow).TotalSeconds < 60)
                throw new AwsException(AwsErrorKind.Credentials,
                    "Your AWS SSO sign-in has expired. " + signIn);

            // The role name and the account id are escaped with AwsSigner.Encode before going into
            // the query.
            string url = $"https://portal.sso.{ssoRegion}.amazonaws.com/federation/credentials?" +
                         $"role_name={AwsSigner.Encode(roleName)}&account_id={AwsSigner.Encode(accountId)}";
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri portal))
                throw new AwsException(AwsErrorKind.Credentials,
                    $"The AWS SSO region {ssoRegion} isn't valid.");
            var request = new AwsRequest("GET", portal) { Timeout = TimeSpan.FromSeconds(30) };
            // This request goes out without AwsSigner; the bearer token header is what authorizes
            // it.
            request.SetHeader("x-amz-sso_bearer_token", accessToken);
            (byte[] data, int status) = AwsHttp.Send(request, client);
            JObject response = null;
            // A body that isn't JSON leaves response null, so the error message falls back to the
            // HTTP status.
            try { response = AwsJson.Parse(Encoding.UTF8.GetString(data)); } catch (Exception) { }
            // 401 and 403 are checked before the general error so that they point the user back to
            // signing in.
            if (status == 401 || status == 403)
                throw new AwsException(AwsErrorKind.Credentials,
                    $"AWS SSO refused the sign-in for {roleName} in account {accountId}. " + signIn);
            var error = new AwsException(AwsErrorKind.Credentials,
                "Could not get AWS SSO keys: " + (response?["message"]?.Type == JTokenType.String
                    ? (string)response["message"] : $"HTTP {status}"));
            if (status >= 400) throw error;
            // Missing or non-string keys count as an error even when the status is below 400.
            var keys = response?["roleCredentials"] as JObject;
            if (keys?["accessKeyId"]?.Type != JTokenType.String
                || keys["secretAccessKey"]?.Type != JTokenType.String)
                throw error;
            DateTime? expiration = null;
            // The portal gives expiration in epoch milliseconds, e.g. 1500 becomes 1.5 seconds
            // after the epoch; a float is rounded to a whole number first.
            if (keys["expiration"] is JValue expires
                && (expires.Type == JTokenType.Integer || expires.Type == JTokenType.Float))
                expiration = DateTimeOffset
                    .FromUnixTimeMilliseconds(Convert.ToInt64(expires.Value, CultureInfo.InvariantCulture))
                    .UtcDateTime;
            return new AwsCredentials((string)keys["accessKeyId"], (string)keys["secretAccessKey"],
                keys["sessionToken"]?.Type == JTokenType.String ? (string)keys["sessionToken"] : null,
                expiration);
        }

        // ---- credential_process ----

        private static AwsCredentials RunCredentialProcess(string command, string name)
        {
            // /d skips cmd's AutoRun commands, and /s with the outer quotes passes the command
            // line through as written, so the quotes inside it survive.
            var start = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/d /s /c \"" + command + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true,
                RedirectStandardError = true, RedirectStandardInput = true, CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            string output, error;
            int exitCode;
            try
            {
                using (var process = System.Diagnostics.Process.Start(start)
                    ?? throw new InvalidOperationException("The process didn't start."))
                {
                    // With stdin closed, a command that reads input sees end of input instead of
                    // waiting for it.
                    process.StandardInput.Close();
                    // Stderr drains on another task while stdout is read here, so neither pipe can
                    // fill up and stall the child process.
                    Task<string> errorRead = Task.Run(() => process.StandardError.ReadToEnd());
                    output = process.StandardOutput.ReadToEnd();
                    error = errorRead.GetAwaiter().GetResult();
                    // Reached only after both streams have ended, and ExitCode is read only after
                    // this wait.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception e)
            {
                // Start failures, such as cmd.exe not being found, become a Credentials error
                // carrying the system message.
                throw new AwsException(AwsErrorKind.Credentials,
                    $"Could not run the credential_process of the AWS profile {name}: {e.Message}");
            }
            // A nonzero exit reports the trimmed stderr, and stdout is ignored.
            if (exitCode != 0)
                throw new AwsException(AwsErrorKind.Credentials,
                    $"The credential_process of the AWS profile {name} failed: {error.Trim()}");
            JObject printed = null;
            // Output that doesn't parse leaves printed null and falls through to the "printed no
            // keys" error.
            try { printed = AwsJson.Parse(output); } catch (Exception) { }
            if (printed?["AccessKeyId"]?.Type != JTokenType.String
                || printed["SecretAccessKey"]?.Type != JTokenType.String)
                throw new AwsException(AwsErrorKind.Credentials,
                    $"The credential_process of the AWS profile {name} printed no keys.");
            // SessionToken and Expiration are optional, and an Expiration that can't be read
            // becomes null.
            return new AwsCredentials((string)printed["AccessKeyId"], (string)printed["SecretAccessKey"],
                printed["SessionToken"]?.Type == JTokenType.String ? (string)printed["SessionToken"] : null,
                printed["Expiration"]?.Type == JTokenType.String
                    ? AwsDate.Parse((string)printed["Expiration"]) : null);
        }

        // ---- Small helpers ----

        public static string FormEncoded(IEnumerable<(string, string)> parameters) =>
            string.Join("&", parameters.Select(parameter => parameter.Item1 + "=" + AwsSigner.Encode(parameter.Item2)));

        /// The text between <name> and </name>, with the five XML entities decoded.
        public static string XmlValue(string name, string xml)
        {
            // Only an opening tag without attributes matches, and the first one wins, e.g.
            // "<Code>X</Code>" gives X and an empty element gives "".
            string opening = "<" + name + ">";
            int start = xml.IndexOf(opening, StringComparison.Ordinal);
            if (start < 0) return null;
            start += opening.Length;
            // The closing tag is looked for after the opening one; without it the value counts as
            // absent.
            int end = xml.IndexOf("</" + name + ">", start, StringComparison.Ordinal);
            if (end < 0) return null;
            // &amp; is decoded last, so "&amp;lt;" becomes "&lt;" and not "<".
            return xml.Substring(start, end - start)
                .Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"")
                .Replace("&apos;", "'").Replace("&amp;", "&");
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the value and hex-encodes the digest with AwsSigner.Hex.
        /// </summary>
        private static string Sha1Hex(string value)
        {
            using (SHA1 sha1 = SHA1.Create())
                return AwsSigner.Hex(sha1.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
    }
}
