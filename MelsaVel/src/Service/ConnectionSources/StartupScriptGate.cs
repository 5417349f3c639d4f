using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using MelsaVel.Libraries;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Layout;

namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>
    /// A connection's startup scripts (SQL commands and a bash script) run on connect. A
    /// connection can come from a shared folder or an import, written by someone else, so its
    /// scripts run only once approved on this PC: the scripts of a connection made here are
    /// approved as it is saved, any other scripts (or changed ones) are asked about before they
    /// first run, and an unattended run, which can't ask, doesn't run them.
    /// </summary>
    internal static class StartupScriptGate
    {
        private static readonly object Gate = new object();
        private static Dictionary<string, string> approvals;

        private static string FilePath => Constants.HomePath + "\\Data\\StartupScriptApprovals.json";

        /// <summary>
        /// The decision for the connection's scripts: null when it has none; the previous
        /// decision when it is about the same scripts; else approved scripts run, and unapproved
        /// ones run only when startup allows asking and the user says yes.
        /// </summary>
        public static Task<StartupScriptDecision> DecideAsync(Connection connection, StartupScriptDecision previous = null, bool startup = false)
        {
            var fingerprint = Fingerprint(connection);
            if (fingerprint == null) return Task.FromResult<StartupScriptDecision>(null);
            if (previous != null && previous.Fingerprint == fingerprint) return Task.FromResult(previous);
            if (IsApproved(connection, fingerprint)) return Task.FromResult(new StartupScriptDecision(true, fingerprint));
            if (!startup) return Task.FromResult(new StartupScriptDecision(false, fingerprint));
            return AskAsync(connection, fingerprint);
        }

        /// <summary>Whether the scripts the connection has now may run under the decision.</summary>
        public static bool Runs(Connection connection, StartupScriptDecision decision)
        {
            return decision != null && decision.Runs && decision.Fingerprint == Fingerprint(connection);
        }

        /// <summary>The scripts of a connection made on this PC are its maker's: they are approved as it is saved.</summary>
        public static void RememberApprovalOf(Connection connection)
        {
            var fingerprint = Fingerprint(connection);
            if (fingerprint == null || string.IsNullOrWhiteSpace(connection.ID)) return;
            lock (Gate)
            {
                var stored = Approvals();
                stored[ApprovalKey(connection)] = fingerprint;
                Save(stored);
            }
        }

        private static async Task<StartupScriptDecision> AskAsync(Connection connection, string fingerprint)
        {
            var script = string.Join("\n", new[] { connection.StartupCommands, connection.StartupBashScript }).Trim();
            // The startup-script prompt shows the script apart from the question; Escape or
            // "Don't run" answers no.
            var runs = await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var prompt = new StartupScriptPromptWindow(
                    Localizer.Localized("Startup script"),
                    string.Format(Localizer.Localized("The connection {0} runs this startup script when it connects. Run it?"), connection.Name),
                    script);
                if (AppDelegate.GetOwnerWindow() is { IsLoaded: true } owner) prompt.Owner = owner;
                prompt.ShowDialog();
                return prompt.Runs;
            });
            if (runs)
            {
                lock (Gate)
                {
                    var stored = Approvals();
                    stored[ApprovalKey(connection)] = fingerprint;
                    Save(stored);
                }
            }
            return new StartupScriptDecision(runs, fingerprint);
        }

        private static bool IsApproved(Connection connection, string fingerprint)
        {
            lock (Gate)
            {
                return Approvals().TryGetValue(ApprovalKey(connection), out var approved) && approved == fingerprint;
            }
        }

        /// <summary>A hash of the scripts; null when the connection has none.</summary>
        private static string Fingerprint(Connection connection)
        {
            var commands = connection?.StartupCommands ?? "";
            var bash = connection?.StartupBashScript ?? "";
            if (string.IsNullOrWhiteSpace(commands) && string.IsNullOrWhiteSpace(bash)) return null;
            using (var sha = SHA256.Create())
            {
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(commands + "\0" + bash)));
            }
        }

        private static string ApprovalKey(Connection connection) => connection.Key.ToString();

        private static Dictionary<string, string> Approvals()
        {
            if (approvals != null) return approvals;
            try
            {
                approvals = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                // An unreadable list approves nothing; the scripts are asked about again.
                AppDelegate.LogFile("Failed to read " + FilePath + ": " + ex.Message);
                approvals = new Dictionary<string, string>();
            }
            return approvals;
        }

        private static void Save(Dictionary<string, string> stored)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(stored));
                File.Move(temp, FilePath, true);
            }
            catch (Exception ex)
            {
                AppDelegate.LogFile("Failed to write " + FilePath + ": " + ex.Message);
            }
        }
    }
}
