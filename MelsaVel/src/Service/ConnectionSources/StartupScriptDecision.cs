namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>Whether a connection's startup scripts may run, for the scripts as they were when it was decided.</summary>
    internal sealed class StartupScriptDecision
    {
        public StartupScriptDecision(bool runs, string fingerprint)
        {
            Runs = runs;
            Fingerprint = fingerprint;
        }

        public bool Runs { get; }

        /// <summary>The scripts the decision is about (StartupScriptGate.Fingerprint); a changed script needs a new decision.</summary>
        public string Fingerprint { get; }
    }
}
