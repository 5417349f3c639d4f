using System;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// UUID text as the MCP server writes and reads it: the 36-character hyphenated form,
    /// upper-case on output, any case on input.
    /// </summary>
    public static class MCPUuid
    {
        public static string Format(Guid id)
        {
            return id.ToString("D").ToUpperInvariant();
        }

        /// <summary>
        /// Only the hyphenated 8-4-4-4-12 form counts as a UUID; braces, parentheses or the bare
        /// 32-digit form do not.
        /// </summary>
        public static bool TryParse(string text, out Guid id)
        {
            if (text == null || text.Length != 36)
            {
                id = Guid.Empty;
                return false;
            }
            return Guid.TryParseExact(text, "D", out id);
        }

        /// <summary>
        /// Null for null or text that is no UUID.
        /// </summary>
        public static Guid? Parse(string text)
        {
            return TryParse(text, out Guid id) ? id : (Guid?)null;
        }

        public static string NewString()
        {
            return Format(Guid.NewGuid());
        }
    }
}
