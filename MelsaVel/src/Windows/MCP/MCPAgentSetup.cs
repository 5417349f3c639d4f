/*
 * Reads every coding agent's MCP settings on a background task and runs add or remove commands
 * through CodingAgentCLI, posting each result back through the dispatcher of the thread that
 * created the instance. Perform records the running Change, fires OnChange, runs the command
 * off-thread, stores an Outcome and then calls Refresh. The callback passed to Refresh clears the
 * Change only after the new entries are published, so listeners see progress until the fresh state
 * is in place. Only one Change runs at a time, and the entries dictionary is only replaced from
 * the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using MelsaVel.Source.MCP;

namespace MelsaVel.Source.Windows.MCP;
using MelsaVel = global::MelsaVel.Source.MCP.MelsaVel;

/// Logic used to add and remove MelsaVel from AI CLIs
public sealed class MCPAgentSetup
{
    public const string ServerName = "melsavel";

    /// <summary>
    /// Dispatcher of the constructing thread; PostToMain uses it for every write that follows
    /// background work.
    /// </summary>
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Non-null while an add or remove runs; Perform returns early while it is set, and it is
    /// cleared only after the refresh that follows the command.
    /// </summary>
    private Change change;
    private Outcome outcome;
    private CodingAgentConfiguration relay;
    /// <summary>
    /// Replaced as a whole by Refresh rather than changed in place, so readers see either the old
    /// or the new set.
    /// </summary>
    private Dictionary<CodingAgent, CodingAgentEntry> entries = new Dictionary<CodingAgent, CodingAgentEntry>();

    public sealed class Change
    {
        public CodingAgent Agent { get; }
        public bool Removing { get; }

        internal Change(CodingAgent agent, bool removing)
        {
            Agent = agent;
            Removing = removing;
        }
    }

    public sealed class Outcome
    {
        public string Message { get; }
        public bool Failed { get; }

        internal Outcome(string message, bool failed)
        {
            Message = message;
            Failed = failed;
        }
    }

    public MCPAgentSetup()
    {
        dispatcher = Dispatcher.CurrentDispatcher;
    }

    public IReadOnlyDictionary<CodingAgent, CodingAgentEntry> Entries => entries;
    public event Action OnChange;

    public Change CurrentChange => change;
    public Outcome LastOutcome => outcome;

    /// The settings that the agent should hold now.
    public CodingAgentConfiguration Relay
    {
        // Without an explicit value, each read builds a new configuration from the default bridge
        // path and an empty array.
        get => relay ?? new CodingAgentConfiguration(DefaultBridgePath(), Array.Empty<string>());
        set => relay = value;
    }

    /// <summary>
    /// Agents absent from the last refresh, or not yet read, report Missing.
    /// </summary>
    public CodingAgentEntry Entry(CodingAgent agent) =>
        entries.TryGetValue(agent, out var entry) ? entry : CodingAgentEntry.Missing;

    /// Reads the settings of all agents in a background task and publishes them on the UI thread.
    public void Refresh(Action then = null)
    {
        // Taken on the calling thread, so the background reads compare against the configuration
        // as it was at this moment.
        var expected = Relay;
        _ = Task.Run(() =>
        {
            var read = new Dictionary<CodingAgent, CodingAgentEntry>();
            try
            {
                var home = CodingAgents.HomeDirectory();
                var environment = CodingAgents.CurrentEnvironment();
                foreach (var agent in CodingAgents.AllCases)
                {
                    try
                    {
                        // The inner try means one failing agent is stored as Missing while the
                        // remaining agents are still read.
                        read[agent] = CodingAgents.Entry(agent, ServerName, expected, home, environment);
                    }
                    catch (Exception e)
                    {
                        MelsaVel.Notice(
                            $"Could not read the MCP settings of {CodingAgents.Title(agent)}: {e.Message}");
                        read[agent] = CodingAgentEntry.Missing;
                    }
                }
            }
            catch (Exception e)
            {
                // If the home directory or environment cannot be read, the partial or empty result
                // is still published below, and Entry then reports Missing for the absent agents.
                MelsaVel.Notice($"Could not read the coding agents' MCP settings: {e.Message}");
            }

            // Publishing happens after failures too, and then runs after OnChange.
            PostToMain(() =>
            {
                entries = read;
                OnChange?.Invoke();
                then?.Invoke();
            });
        });
    }

    public void Add(CodingAgent agent) => Perform(agent, removing: false);
    public void Remove(CodingAgent agent) => Perform(agent, removing: true);

    private void Perform(CodingAgent agent, bool removing)
    {
        // A second request while one is running is ignored.
        if (change != null) return;
        change = new Change(agent, removing);
        outcome = null;
        // Fired before the task starts, so listeners can show the running change at once.
        OnChange?.Invoke();

        var configuration = Relay;
        var title = CodingAgents.Title(agent);
        // Localized texts are read here on the calling thread before the task starts.
        var removed = string.Format(Localizer.Localized("MCP_Agent_removed"), title);
        var bridgeMissing = Localizer.Localized("MCP_Bridge_missing");
        var added = string.Format(Localizer.Localized("MCP_Agent_added"), title);
        _ = Task.Run(() =>
        {
            CodingAgentCLI.Result result;
            try
            {
                // Removing skips the bridge check; adding fails with the bridge-missing message
                // without calling the CLI when configuration.Command is not an existing file.
                if (removing)
                    result = CodingAgentCLI.Remove(agent, ServerName, removed);
                else if (!File.Exists(configuration.Command))
                    result = new CodingAgentCLI.Result(false, bridgeMissing);
                else
                    result = CodingAgentCLI.Add(agent, configuration, ServerName, added);
            }
            catch (Exception e)
            {
                MelsaVel.Notice($"Could not {(removing ? "remove MelsaVel from " : "add MelsaVel to ")}{title}: {e.Message}");
                // Exceptions become a failed result carrying the exception message, so an outcome
                // is always produced.
                result = new CodingAgentCLI.Result(false, e.Message);
            }

            PostToMain(() =>
            {
                outcome = new Outcome(result.Message, failed: !result.Succeeded);
                // The change stays set until this refresh publishes, which keeps it running for
                // listeners in the meantime.
                Refresh(then: () =>
                {
                    change = null;
                    OnChange?.Invoke();
                });
            });
        });
    }

    private void PostToMain(Action work)
    {
        try
        {
            // Once the dispatcher is shutting down, the work is dropped.
            if (dispatcher.HasShutdownStarted) return;
            _ = dispatcher.BeginInvoke((Action)(() =>
            {
                // Exceptions from the work are reported instead of being raised on the UI thread.
                try { work(); }
                catch (Exception e) { MelsaVel.Notice($"Coding agent setup update failed: {e.Message}"); }
            }));
        }
        catch (Exception e)
        {
            MelsaVel.Notice($"Coding agent setup could not reach the UI thread: {e.Message}");
        }
    }

    private static string DefaultBridgePath()
    {
        try
        {
            return MCPServerManager.BridgeExecutablePath;
        }
        catch (Exception)
        {
            // Used when the bridge path property throws: melsavel-mcp.exe in the application base
            // directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "melsavel-mcp.exe");
        }
    }
}
