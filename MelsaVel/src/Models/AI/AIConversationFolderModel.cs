using System.Collections.Generic;

namespace MelsaVel.Source.Models.AI
{
    /// <summary>
    /// A day folder of saved chats; FolderName is the folder's own name.
    /// </summary>
    public class AIConversationFolderModel
    {
        public string FolderName { get; set; } = "";

        public List<AIConversationModel> Conversations { get; set; } = new List<AIConversationModel>();
    }
}
