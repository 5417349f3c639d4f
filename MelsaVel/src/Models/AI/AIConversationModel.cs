using System.Collections.Generic;

namespace MelsaVel.Source.Models.AI
{
    /// <summary>
    /// One saved chat, stored as {Id}.json in its Folder (a "dd MMM yyyy" day) under the
    /// connection's AI chat folder.
    /// </summary>
    public class AIConversationModel
    {
        public string Id { get; set; } = "";

        /// <summary>
        /// Round-trip ("o") time text of the first save.
        /// </summary>
        public string CreatedAt { get; set; } = "";

        public string Folder { get; set; } = "";

        /// <summary>
        /// The vendor and model the last question went to.
        /// </summary>
        public string Vendor { get; set; } = "";

        public string Model { get; set; } = "";

        public List<AIMessageModel> Messages { get; set; } = new List<AIMessageModel>();

        /// <summary>
        /// The database objects whose definitions go with each question.
        /// </summary>
        public List<AIContextItemModel> ContextItems { get; set; } = new List<AIContextItemModel>();

        /// <summary>
        /// The Codex CLI thread this chat continues, once the CLI has named one.
        /// </summary>
        public string ConversationId { get; set; } = "";

        public string CodexReasoningEffort { get; set; } = "";

        public string CodexServiceTier { get; set; } = "";
    }
}
