/*
 * Holds the reasoning choices for a chat service: a list of options, a default effort of "medium"
 * and a speed label of "Normal".
 */
namespace MelsaVel.Source.Service.AIChat.Service
{
    public class CodexReasoningConfig
    {
        public System.Collections.Generic.List<CodexReasoningOption> Options { get; set; }
            = new System.Collections.Generic.List<CodexReasoningOption>();

        public string DefaultEffort { get; set; } = "medium";

        public string SpeedLabel { get; set; } = "Normal";
    }
}
