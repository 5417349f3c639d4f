using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelsaVel.Source.Service.AIChat.Markdown;

internal sealed partial class MarkdownTableView
{
    /// <summary>
    /// Splits a cell's markdown into runs of plain text with their styles. The markup characters
    /// of inline tokens (delimiters, brackets, the link address, an escape's backslash) are
    /// dropped; an entity becomes its decoded text. Neighbouring characters with the same style
    /// make one run. Example: "a **b** [c](u)" gives "a ", "b" (bold), " " and "c" (link u).
    /// </summary>
    private static List<InlinePart> InlineParts(string text)
    {
        var parts = new List<InlinePart>();
        text ??= "";
        var tokens = MDMarkdownParser.ParseAll(text).Where(IsInline).ToList();
        var run = new StringBuilder();
        InlinePart style = default;

        void Flush()
        {
            if (run.Length > 0)
                parts.Add(style with { Text = run.ToString() });
            run.Clear();
        }

        void Add(string value, InlinePart next)
        {
            if (run.Length > 0 && next != style)
                Flush();
            style = next;
            run.Append(value);
        }

        var index = 0;
        while (index < text.Length)
        {
            var entity = tokens.FirstOrDefault(t => t.Kind == MDTokenKind.Entity && t.Range.Location == index && t.Range.Length > 0);
            if (entity != null)
            {
                Add(entity.Params.Count > 0 ? entity.Params[0] : "", StyleAt(tokens, index));
                index = entity.Range.Max;
                continue;
            }
            // A character inside a token but outside its content is markup.
            if (tokens.Any(t => t.Kind != MDTokenKind.Entity && t.Range.Contains(index) && !t.ContentRange.Contains(index)))
            {
                index++;
                continue;
            }
            Add(text[index].ToString(), StyleAt(tokens, index));
            index++;
        }
        Flush();
        return parts;
    }

    private static InlinePart StyleAt(List<MDToken> tokens, int index)
    {
        bool bold = false, italic = false, mono = false, strike = false;
        string link = null;
        foreach (var token in tokens)
        {
            if (!token.ContentRange.Contains(index))
                continue;
            switch (token.Kind)
            {
                case MDTokenKind.Bold:
                    bold = true;
                    break;
                case MDTokenKind.Italic:
                    italic = true;
                    break;
                case MDTokenKind.BoldItalic:
                    bold = true;
                    italic = true;
                    break;
                case MDTokenKind.StrikeThrough:
                    strike = true;
                    break;
                case MDTokenKind.CodeInline:
                    mono = true;
                    break;
                case MDTokenKind.Link:
                    link = token.Params.Count > 1 ? token.Params[1] : null;
                    break;
            }
        }
        return new InlinePart("", bold, italic, mono, strike, link);
    }
}
