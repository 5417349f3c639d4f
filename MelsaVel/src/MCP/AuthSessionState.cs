/*
 * Names coding agents by enum and rates an agent's entry as Missing, Current or Outdated.
 */
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public enum CodingAgent
    {
        Claude, Codex, Grok, Antigravity, Cursor, Vscode, Cline,
        Kilo, Opencode, Devin, Kiro, Copilot, Droid, Augment
    }

    public enum CodingAgentEntry { Missing, Current, Outdated }
}
