/*
 * Reads the two shared AWS INI files into section dictionaries and answers lookups for profiles
 * and for sso-session blocks. Load() takes the paths from AWS_CONFIG_FILE and
 * AWS_SHARED_CREDENTIALS_FILE, or else from the .aws folder in the home directory, and Parse()
 * turns each file's text into a map from section name to key/value pairs. Settings() then merges
 * one profile's sections from both files, while SsoSession() looks only in the config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.Drivers.Athena
{
    /// The profiles in ~/.aws/config and ~/.aws/credentials.
    internal sealed class AwsProfiles
    {
        /// <summary>
        /// Keyed by the whole section header, e.g. "profile dev" or "sso-session corp".
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> config;
        /// <summary>
        /// Keyed by the bare profile name, e.g. "dev".
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> credentials;

        public AwsProfiles(Dictionary<string, Dictionary<string, string>> config,
                           Dictionary<string, Dictionary<string, string>> credentials)
        {
            this.config = config;
            this.credentials = credentials;
        }

        public static string Directory => System.IO.Path.Combine(Home, ".aws");

        private static string Home
        {
            get
            {
                // USERPROFILE wins, and the special folder is the fallback when it is unset or
                // empty.
                string profile = Environment.GetEnvironmentVariable("USERPROFILE");
                return !string.IsNullOrEmpty(profile) ? profile : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
        }

        public static AwsProfiles Load()
        {
            // A variable that is set replaces the default path, with a leading ~ expanded.
            string config = Expand(Environment.GetEnvironmentVariable("AWS_CONFIG_FILE"))
                ?? System.IO.Path.Combine(Directory, "config");
            string credentials = Expand(Environment.GetEnvironmentVariable("AWS_SHARED_CREDENTIALS_FILE"))
                ?? System.IO.Path.Combine(Directory, "credentials");
            // A missing or unreadable file reads as empty text, which parses to no sections.
            return new AwsProfiles(Parse(Read(config)), Parse(Read(credentials)));
        }

        /// The keys of a profile of ~/.aws/config and ~/.aws/credentials put together.
        /// When a name is in both files the credentials file wins.
        public Dictionary<string, string> Settings(string name)
        {
            // In config a profile is "[profile name]", except default, which is "[default]" with
            // "[profile default]" as its fallback.
            config.TryGetValue(name == "default" ? "default" : "profile " + name, out var fromConfig);
            if (fromConfig == null && name == "default") config.TryGetValue("profile default", out fromConfig);
            credentials.TryGetValue(name, out var fromCredentials);
            if (fromConfig == null && fromCredentials == null) return null;
            // A new dictionary, so changes made by the caller don't reach the parsed data; keys
            // from the credentials file overwrite those from config.
            var merged = new Dictionary<string, string>(fromConfig ?? new Dictionary<string, string>());
            foreach (var pair in fromCredentials ?? new Dictionary<string, string>()) merged[pair.Key] = pair.Value;
            return merged;
        }

        public Dictionary<string, string> SsoSession(string name) =>
            config.TryGetValue("sso-session " + name, out var found) ? found : null;

        // ---- The INI format of the two files ----

        /// Section names to their `key = value` lines. Lines that begin with `;` or `#`
        /// are comments.
        public static Dictionary<string, Dictionary<string, string>> Parse(string text)
        {
            var parsed = new Dictionary<string, Dictionary<string, string>>();
            string current = null;
            foreach (string line in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                string trimmed = line.Trim(' ', '\t');
                if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)
                    || trimmed.StartsWith(";", StringComparison.Ordinal)) continue;
                if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    // Runs of spaces collapse, so "[profile   dev]" is stored as "profile dev"; a
                    // section that appears twice adds to the earlier one.
                    string section = Spaces.Replace(trimmed.Substring(1, trimmed.Length - 2).Trim(' ', '\t'), " ");
                    current = section;
                    if (!parsed.ContainsKey(section)) parsed[section] = new Dictionary<string, string>();
                    continue;
                }
                int equals = trimmed.IndexOf('=');
                // Lines before the first section, and lines without =, are skipped.
                if (current == null || equals < 0) continue;
                // Keys are lowercased and values kept as written; only the first = splits the
                // line, so a value may contain =, and a repeated key keeps its last value.
                string key = trimmed.Substring(0, equals).Trim(' ', '\t').ToLowerInvariant();
                string value = trimmed.Substring(equals + 1).Trim(' ', '\t');
                parsed[current][key] = value;
            }
            return parsed;
        }

        // ---- The files ----

        private static string Read(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
            catch (Exception) { return ""; }
        }

        private static string Expand(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Only a ~ standing alone or followed by a slash is expanded, e.g. "~/cfg" becomes the
            // home path plus "/cfg".
            if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal)
                || path.StartsWith("~\\", StringComparison.Ordinal)) return Home + path.Substring(1);
            return path;
        }

        private static readonly System.Text.RegularExpressions.Regex Spaces = new System.Text.RegularExpressions.Regex(" +");
    }
}
