// Stands in for ClickHouse.Ado's ProtocolFormatter, which no registry here serves: only
// UnescapeStringValue, which turns the text of a quoted ClickHouse string literal (backslash escapes)
// into its value.
using System.Globalization;
using System.Text;

namespace ClickHouse.Ado.Impl
{
    public static class ProtocolFormatter
    {
        public static string UnescapeStringValue(string value)
        {
            if (value == null || value.IndexOf('\\') < 0) return value;
            var text = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c != '\\' || i + 1 == value.Length)
                {
                    text.Append(c);
                    continue;
                }
                char next = value[++i];
                switch (next)
                {
                    case 'n': text.Append('\n'); break;
                    case 't': text.Append('\t'); break;
                    case 'r': text.Append('\r'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'a': text.Append('\a'); break;
                    case 'v': text.Append('\v'); break;
                    case '0': text.Append('\0'); break;
                    case 'x':
                        if (i + 2 < value.Length && int.TryParse(value.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                        {
                            text.Append((char)code);
                            i += 2;
                        }
                        else
                        {
                            text.Append(next);
                        }
                        break;
                    default: text.Append(next); break;
                }
            }
            return text.ToString();
        }
    }
}
