/*
 * Turns either the Application Default Credentials file or a chosen key file into a scoped
 * GoogleCredential, optionally wrapped in service-account impersonation. Credential reads the
 * Json, checks its type against SupportedTypes and returns both the source credential and the one
 * to use. Callers then pass both, with the same impersonation string, to CheckToken, which forces
 * token requests so that sign-in problems appear as BQAuthException with readable text. Reason
 * pulls the most useful message out of nested or Json-bodied Google errors.
 */
using System;
using System.IO;
using System.Linq;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Bigquery.v2;
using Google.Cloud.BigQuery.V2;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.Drivers.BigQuery
{
    // Builds the Google credential and client behind a BigQuery connection.
    internal static class BQAuth
    {
        public const string ApplicationDefaultAuthenticator = "APPLICATION_DEFAULT_CREDENTIALS";
        private const string CloudPlatformScope = "https://www.googleapis.com/auth/cloud-platform";

        // The ADC path comes from GOOGLE_APPLICATION_CREDENTIALS when set, and
        // otherwise from CLOUDSDK_CONFIG or its default gcloud folder.
        public static string ApplicationDefaultCredentialsPath()
        {
            var explicitPath = Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS");
            // An explicit path is used only if the file exists; otherwise the search falls through
            // to the gcloud configuration folder.
            if (!string.IsNullOrEmpty(explicitPath) && File.Exists(explicitPath))
            {
                return explicitPath;
            }
            var configDir = Environment.GetEnvironmentVariable("CLOUDSDK_CONFIG");
            if (string.IsNullOrEmpty(configDir))
            {
                // On Windows, ApplicationData is the roaming AppData folder.
                configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                         "gcloud");
            }
            var path = Path.Combine(configDir, "application_default_credentials.json");
            // Null means no file was found; Credential turns this into a sign-in hint.
            return File.Exists(path) ? path : null;
        }

        public static (GoogleCredential source, GoogleCredential credential) Credential(
            string authenticator, string keyPath, string impersonate, string[] scopes)
        {
            string json;
            // The match is exact and case-sensitive, and any other authenticator value means a key
            // file at keyPath.
            if (authenticator == ApplicationDefaultAuthenticator)
            {
                var path = ApplicationDefaultCredentialsPath();
                if (path == null)
                {
                    throw new BQAuthException("Could not find Google Application Default " +
                                              "Credentials. Sign in with: gcloud auth " +
                                              "application-default login");
                }
                json = ReadFile(path);
            }
            else
            {
                if (string.IsNullOrEmpty(keyPath) || !File.Exists(keyPath))
                {
                    throw new BQAuthException("Could not find the Json file.");
                }
                json = ReadFile(keyPath);
            }

            // The type is checked before GoogleCredential.FromJson, so an unsupported file gets a
            // message naming its type, or "unknown" when the type is empty.
            var type = CredentialType(json);
            if (!SupportedTypes.Contains(type))
            {
                throw new BQAuthException("MelsaVel can't sign in with Google credentials of " +
                                          $"type {(type.Length == 0 ? "unknown" : type)}.");
            }
            var source = GoogleCredential.FromJson(json);

            // A blank or whitespace-only target means no impersonation, and both tuple members are
            // then the same scoped credential.
            var target = impersonate.Trim();
            if (target.Length == 0)
            {
                var scoped = source.CreateScoped(scopes);
                return (scoped, scoped);
            }

            // The source is scoped to cloud-platform; the impersonated credential
            // carries the requested scopes.
            var broadened = source.CreateScoped(new[] { CloudPlatformScope });
            // Tokens for the impersonated account are requested with a one-hour lifetime.
            var parameters = new ImpersonatedCredential.Initializer(target)
            {
                Scopes = scopes,
                Lifetime = TimeSpan.FromHours(1),
            };
            // The broadened source is returned as well so that CheckToken can test it on its own
            // before testing the impersonated credential.
            return (broadened, broadened.Impersonate(parameters));
        }

        // Forces a token exchange, first for the source credential and then for
        // the impersonated one.
        public static void CheckToken(GoogleCredential source, GoogleCredential credential, string impersonate)
        {
            // The source is checked first, so a failure to sign in as the user is not reported as
            // an impersonation failure.
            Token(source);
            var target = impersonate.Trim();
            if (target.Length == 0) return;
            // Any failure of the impersonated token is wrapped, with Reason extracting Google's
            // own explanation.
            try
            {
                ((ITokenAccess)credential).GetAccessTokenForRequestAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new BQAuthException($"Could not impersonate {target}: {Reason(ex)}. " +
                                          "Your account needs the Service Account Token " +
                                          "Creator role on it.");
            }
        }

        /// <summary>
        /// Errors other than TokenResponseException pass through unchanged.
        /// </summary>
        private static void Token(GoogleCredential credential)
        {
            try
            {
                ((ITokenAccess)credential).GetAccessTokenForRequestAsync().GetAwaiter().GetResult();
            }
            // A revoked or expired Application Default token carries 'invalid_grant'.
            catch (TokenResponseException ex) when (ex.Error?.Error == "invalid_grant")
            {
                // Falls back to the bare error code when Google sends no description.
                var detail = ex.Error.ErrorDescription ?? ex.Error.Error;
                throw new BQAuthException($"Google asks you to sign in again ({detail}). " +
                                          "Run: gcloud auth application-default login");
            }
            catch (TokenResponseException ex)
            {
                throw new BQAuthException("Could not get a Google access token: " +
                                          (ex.Error?.ErrorDescription ?? ex.Error?.Error ?? ex.Message));
            }
        }

        // The 'type' of a Google sign-in file. A file without one but with a
        // private key is taken as a service account key.
        public static string CredentialType(string json)
        {
            JObject document;
            try
            {
                // Any parse failure, including Json whose root is not an object, becomes a
                // BQAuthException.
                document = JObject.Parse(json);
            }
            catch (Exception)
            {
                throw new BQAuthException("Could not parse the Json file.");
            }
            // Only a string-valued type counts, so a missing, numeric or object type yields "".
            // For example, a file with a private_key but no type is reported as service_account.
            var type = document["type"]?.Type == JTokenType.String
                ? (string)document["type"] ?? ""
                : "";
            return type.Length == 0 && document["private_key"] != null
                ? "service_account"
                : type;
        }

        private static string ReadFile(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception)
            {
                // Any read failure, such as denied access, is reported with the same not-found
                // message.
                throw new BQAuthException("Could not find the Json file.");
            }
        }

        /// <summary>
        /// The type is matched exactly and case-sensitively against these three values.
        /// </summary>
        private static readonly string[] SupportedTypes =
        {
            "service_account",
            "authorized_user",
            "impersonated_service_account",
        };

        private static string Reason(Exception ex)
        {
            // Peels every AggregateException layer down to its first inner cause.
            while (ex is AggregateException agg && agg.InnerException != null)
            {
                ex = agg.InnerException;
            }
            var message = ex.Message;
            if (ex is TokenResponseException token)
            {
                message = token.Error?.ErrorDescription ?? token.Error?.Error ?? token.Message;
            }
            else if (ex is GoogleApiException api)
            {
                message = api.Error?.Message ?? api.Message;
            }
            // A Google error body reaches the message as raw Json.
            try
            {
                // When the message is a Google error body such as {"error":{"message":"Permission
                // denied"}}, only "Permission denied" is returned. A message that is not a Json
                // object makes JObject.Parse throw, which is ignored, and the text is kept as it
                // is.
                var inner = JObject.Parse(message)["error"]?["message"];
                if (inner != null && inner.Type == JTokenType.String)
                {
                    return (string)inner;
                }
            }
            catch (Exception)
            {
            }
            return message;
        }
    }

    internal sealed class BQAuthException : Exception
    {
        public BQAuthException(string message) : base(message)
        {
        }
    }
}
