namespace MelsaVel.Source.SqlFormatting;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// One piece of formatted output: a text, or a whitespace instruction that the layout resolves
/// as it is added (see SQLFormatterLayout.Add).
/// </summary>
internal sealed class SQLFormatterLayoutItem
{
    private enum ItemKind
    {
        Text,
        Space,
        NoSpace,
        NoNewline,
        Newline,
        MandatoryNewline,
        Indent,
        SingleIndent
    }

    private SQLFormatterLayoutItem(ItemKind kind, string? text = null)
    {
        Kind = kind;
        Text = text;
    }

    private ItemKind Kind { get; }

    internal string? Text { get; }

    /// <summary>One space.</summary>
    internal static readonly SQLFormatterLayoutItem Space = new(ItemKind.Space);

    /// <summary>Removes the spaces and indentation at the end of the current line.</summary>
    internal static readonly SQLFormatterLayoutItem NoSpace = new(ItemKind.NoSpace);

    /// <summary>Removes the trailing spaces, indentation and ordinary line breaks.</summary>
    internal static readonly SQLFormatterLayoutItem NoNewline = new(ItemKind.NoNewline);

    /// <summary>A line break; repeated ones collapse into one.</summary>
    internal static readonly SQLFormatterLayoutItem Newline = new(ItemKind.Newline);

    /// <summary>A line break that NoNewline cannot remove (after a line comment).</summary>
    internal static readonly SQLFormatterLayoutItem MandatoryNewline = new(ItemKind.MandatoryNewline);

    /// <summary>The current indentation: one SingleIndent per indentation level.</summary>
    internal static readonly SQLFormatterLayoutItem Indent = new(ItemKind.Indent);

    private static readonly SQLFormatterLayoutItem SingleIndent = new(ItemKind.SingleIndent);

    /// <summary>A text item.</summary>
    internal static SQLFormatterLayoutItem T(string text) => new(ItemKind.Text, text ?? "");

    internal bool IsText => Kind == ItemKind.Text;

    internal bool IsNewline => Kind is ItemKind.Newline or ItemKind.MandatoryNewline;

    private bool IsHorizontalWhitespace => Kind is ItemKind.Space or ItemKind.SingleIndent;

    private bool IsRemovableWhitespace => IsHorizontalWhitespace || Kind == ItemKind.Newline;

    internal sealed class Resolver
    {
        private readonly SQLFormatterLayout layout;

        internal Resolver(SQLFormatterLayout layout)
        {
            this.layout = layout;
        }

        internal void Apply(List<SQLFormatterLayoutItem> items, SQLFormatterLayoutItem item)
        {
            switch (item.Kind)
            {
                case ItemKind.NoSpace:
                    TrimWhile(items, last => last.IsHorizontalWhitespace);
                    break;
                case ItemKind.NoNewline:
                    TrimWhile(items, last => last.IsRemovableWhitespace);
                    break;
                case ItemKind.Newline:
                case ItemKind.MandatoryNewline:
                    TrimWhile(items, last => last.IsHorizontalWhitespace);
                    AddNewline(items, item);
                    break;
                case ItemKind.Indent:
                    for (int i = 0; i < layout.Indentation.Level; i++)
                    {
                        items.Add(SingleIndent);
                    }
                    break;
                default:
                    items.Add(item);
                    break;
            }
        }

        internal string Render(SQLFormatterLayoutItem item)
        {
            return item.Kind switch
            {
                ItemKind.Text => item.Text!,
                ItemKind.Space => " ",
                ItemKind.Newline or ItemKind.MandatoryNewline => "\n",
                ItemKind.SingleIndent => layout.Indentation.SingleIndent,
                _ => ""
            };
        }

        private static void TrimWhile(List<SQLFormatterLayoutItem> items, Func<SQLFormatterLayoutItem, bool> removable)
        {
            while (items.Count > 0 && removable(items[items.Count - 1]))
            {
                items.RemoveAt(items.Count - 1);
            }
        }

        /// <summary>
        /// No line break at the very start of the output; a line break after a line break is
        /// one line break, and a mandatory one wins over an ordinary one.
        /// </summary>
        private static void AddNewline(List<SQLFormatterLayoutItem> items, SQLFormatterLayoutItem newline)
        {
            if (items.Count == 0)
            {
                return;
            }

            SQLFormatterLayoutItem last = items[items.Count - 1];
            if (last.Kind == ItemKind.MandatoryNewline)
            {
                return;
            }

            if (last.Kind == ItemKind.Newline)
            {
                items.RemoveAt(items.Count - 1);
            }

            items.Add(newline);
        }
    }

    /// <summary>
    /// The width an item adds to a one-line layout, given whether the line ends in whitespace:
    /// runs of spaces and indents count as one column, NoSpace/NoNewline take that column back.
    /// A line break cannot stand in a one-line layout.
    /// </summary>
    internal int InlineWidth(ref bool trailingSpace)
    {
        switch (Kind)
        {
            case ItemKind.Text:
                trailingSpace = false;
                return Text!.Length;
            case ItemKind.Newline:
            case ItemKind.MandatoryNewline:
                throw new SQLFormatterInlineLayoutException();
            case ItemKind.Space:
            case ItemKind.Indent:
            case ItemKind.SingleIndent:
                if (trailingSpace)
                {
                    return 0;
                }

                trailingSpace = true;
                return 1;
            default:
                if (!trailingSpace)
                {
                    return 0;
                }

                trailingSpace = false;
                return -1;
        }
    }
}

/// <summary>
/// The indentation of a layout: a stack of top-level steps (clause bodies) and block-level
/// steps (brackets, CASE). The level is the number of steps; each step is one SingleIndent.
/// </summary>
internal sealed class SQLFormatterIndentation
{
    private enum Step
    {
        TopLevel,
        BlockLevel
    }

    private readonly List<Step> steps = new();

    internal SQLFormatterIndentation(string singleIndent)
    {
        SingleIndent = singleIndent;
    }

    internal string SingleIndent { get; }

    internal int Level => steps.Count;

    internal void IncreaseTopLevel()
    {
        steps.Add(Step.TopLevel);
    }

    internal void IncreaseBlockLevel()
    {
        steps.Add(Step.BlockLevel);
    }

    /// <summary>Removes the last step if it is a top-level one.</summary>
    internal void DecreaseTopLevel()
    {
        if (steps.Count > 0 && steps[steps.Count - 1] == Step.TopLevel)
        {
            steps.RemoveAt(steps.Count - 1);
        }
    }

    /// <summary>
    /// Leaves the innermost block: the top-level steps opened inside it go with it.
    /// </summary>
    internal void DecreaseBlockLevel()
    {
        while (steps.Count > 0)
        {
            Step step = steps[steps.Count - 1];
            steps.RemoveAt(steps.Count - 1);
            if (step == Step.BlockLevel)
            {
                break;
            }
        }
    }
}

/// <summary>
/// Thrown by a one-line layout when what is added to it breaks the line or passes its width.
/// </summary>
internal sealed class SQLFormatterInlineLayoutException : Exception
{
    internal SQLFormatterInlineLayoutException() : base("The expression does not fit on one line.")
    {
    }
}

/// <summary>
/// The formatted output as a list of items. A layout made with a width is a one-line layout: it
/// takes no line breaks and throws SQLFormatterInlineLayoutException once it is wider than that.
/// </summary>
internal sealed class SQLFormatterLayout
{
    private readonly SQLFormatterLayoutItem.Resolver resolver;
    private readonly int? inlineWidth;
    private int width;
    private bool trailingSpace;

    internal SQLFormatterLayout(SQLFormatterIndentation indentation, int? inlineWidth = null)
    {
        Indentation = indentation;
        this.inlineWidth = inlineWidth;
        resolver = new SQLFormatterLayoutItem.Resolver(this);
    }

    internal SQLFormatterIndentation Indentation { get; }

    internal List<SQLFormatterLayoutItem> LayoutItems { get; } = new();

    /// <summary>
    /// True when the output so far ends with a line break, indentation aside.
    /// </summary>
    internal bool IsAtStartOfLine
    {
        get
        {
            SQLFormatterLayoutItem? last = LayoutItems.LastOrDefault(item => item.IsText || item.IsNewline);
            return last != null && last.IsNewline;
        }
    }

    internal void Add(params SQLFormatterLayoutItem[] items)
    {
        Add((IEnumerable<SQLFormatterLayoutItem>)items);
    }

    internal void Add(IEnumerable<SQLFormatterLayoutItem> items)
    {
        List<SQLFormatterLayoutItem> list = items.ToList();
        if (inlineWidth != null)
        {
            foreach (SQLFormatterLayoutItem item in list)
            {
                width += item.InlineWidth(ref trailingSpace);
            }

            if (width > inlineWidth.Value)
            {
                throw new SQLFormatterInlineLayoutException();
            }
        }

        foreach (SQLFormatterLayoutItem item in list)
        {
            resolver.Apply(LayoutItems, item);
        }
    }

    public override string ToString()
    {
        StringBuilder builder = new();
        foreach (SQLFormatterLayoutItem item in LayoutItems)
        {
            builder.Append(resolver.Render(item));
        }

        return builder.ToString();
    }
}
