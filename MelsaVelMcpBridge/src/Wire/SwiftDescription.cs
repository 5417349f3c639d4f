/*
 * Renders a string the way Swift prints a String in its debug form: wrapped in double quotes, with
 * special characters escaped. The result is used inside error descriptions.
 */
using System;
using System.Text;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// Swift String Debug (escaped) rendering, used when reproducing the Swift framework's error descriptions.
    /// </summary>
    internal static class SwiftDescription
    {
        internal static string Quote(string value)
        {
            var result = new StringBuilder("\"");
            // A null input renders as the empty quoted string "".
            string source = value ?? string.Empty;
            // For example, a"b followed by a tab and c becomes "a\"b\tc".
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                switch (c)
                {
                    case '\\': result.Append("\\\\"); break;
                    case '"': result.Append("\\\""); break;
                    case '\'': result.Append("\\'"); break;
                    case '\t': result.Append("\\t"); break;
                    case '\n': result.Append("\\n"); break;
                    case '\r': result.Append("\\r"); break;
                    case '\0': result.Append("\\0"); break;
                    default:
                        if (c < 0x20 || c == 0x7F)
                        {
                            result.Append("\\u{").Append(((int)c).ToString("X2", System.Globalization.CultureInfo.InvariantCulture)).Append('}');
                        }
                        else { result.Append(c); }
                        break;
                }
            }
            return result.Append('"').ToString();
        }
    }
}
