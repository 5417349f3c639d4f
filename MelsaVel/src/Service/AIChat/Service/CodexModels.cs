using System.Collections.Generic;

namespace MelsaVel.Source.Service.AIChat.Service
{
    /// <summary>
    /// One reasoning effort a Codex model offers: Value is what the CLI takes, Label what is shown
    /// when the effort has no localized name.
    /// </summary>
    public class CodexReasoningOption
    {
        public string Value { get; set; } = "";
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// One service tier a Codex model offers: Id is the tier ("default", "priority"), Name its
    /// plain name ("Normal", "Fast").
    /// </summary>
    public class CodexSpeedOption
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// What the chat bar offers for one Codex model.
    /// </summary>
    public class CodexModelConfig
    {
        public List<CodexReasoningOption> Options { get; set; } = new List<CodexReasoningOption>();
        public string DefaultEffort { get; set; } = "medium";
        public List<CodexSpeedOption> SpeedOptions { get; set; } = new List<CodexSpeedOption>();
        public string DefaultServiceTier { get; set; } = "default";
    }

    /// <summary>
    /// The models Codex offers. UsesFallback marks the built-in list, used while the CLI has not
    /// named its own.
    /// </summary>
    public class CodexModelCatalog
    {
        public List<string> Models { get; set; } = new List<string>();
        public bool UsesFallback { get; set; }
    }

    /// <summary>
    /// The CLI's state: where it is, its version, and its sign-in. StatusCode is one of
    /// not_found, not_executable, installed, not_logged_in, logged_in; StatusText is the CLI's own
    /// words.
    /// </summary>
    public class CodexCliStatus
    {
        public string Path { get; set; } = "";
        public string Version { get; set; } = "";
        public bool IsUsable { get; set; }
        public bool IsLoggedIn { get; set; }
        public string StatusCode { get; set; } = "not_found";
        public string StatusText { get; set; } = "";
        /// <summary>
        /// "chatgpt" or "apikey" once signed in.
        /// </summary>
        public string AuthMode { get; set; } = "";
        public string PlanType { get; set; } = "";
        public bool IsInstalled => !string.IsNullOrEmpty(Path);
    }

    /// <summary>
    /// The address the ChatGPT sign-in waits on, to be opened in the browser.
    /// </summary>
    public class CodexCliLoginResult
    {
        public string AuthUrl { get; set; } = "";
    }
}
