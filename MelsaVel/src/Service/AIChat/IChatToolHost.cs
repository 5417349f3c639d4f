using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelsaVel.Source.Service.AIChat;

// A board that offers its own tools to the assistant chat beside it (the
// diagram): the tools, the instructions that describe them, and running one.
// approved is true only for the second call ChatToolHostRunner makes after
// the user said yes to a query.
public interface IChatToolHost
{
    IReadOnlyList<ChatHostTool> ChatTools { get; }
    string ChatInstructions();
    Task<ChatToolOutcome> CallChatToolAsync(string name, string argumentsJson, bool approved);
}
