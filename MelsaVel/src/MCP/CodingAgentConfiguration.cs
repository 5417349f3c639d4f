using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// How a coding agent starts MelsaVel's MCP server: the program and its arguments.
    /// </summary>
    public sealed class CodingAgentConfiguration
    {
        public CodingAgentConfiguration(string command, string[] args)
        {
            Command = command ?? throw new ArgumentNullException(nameof(command));
            Args = args ?? Array.Empty<string>();
        }

        public string Command { get; }

        public IReadOnlyList<string> Args { get; }
    }
}
