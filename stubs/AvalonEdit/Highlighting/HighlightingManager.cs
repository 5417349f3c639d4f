// Stands in for AvalonEdit's highlighting registry and definitions (HighlightingManager,
// IHighlightingDefinition, IHighlightingDefinitionReferenceResolver, HighlightingColor, HighlightingRuleSet,
// HighlightingSpan, HighlightingRule). No definitions come built in (the library's .xshd resources are not
// here): a name that was not registered gives null, which the editor shows as plain text.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition GetDefinition(string name);
    }

    public interface IHighlightingDefinition
    {
        string Name { get; }
        HighlightingRuleSet MainRuleSet { get; }
        HighlightingColor GetNamedColor(string name);
    }

    public sealed class HighlightingColor
    {
        public string Name { get; set; }
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
        public System.Windows.FontWeight? FontWeight { get; set; }
        public System.Windows.FontStyle? FontStyle { get; set; }
    }

    public sealed class HighlightingRuleSet
    {
        public string Name { get; set; }
        public IList<HighlightingSpan> Spans { get; } = new List<HighlightingSpan>();
        public IList<HighlightingRule> Rules { get; } = new List<HighlightingRule>();
    }

    public sealed class HighlightingSpan
    {
        public Regex StartExpression { get; set; }
        public Regex EndExpression { get; set; }
        public HighlightingRuleSet RuleSet { get; set; }
        public HighlightingColor SpanColor { get; set; }
        /// <summary>
        /// The library's HighlightingSpan has no Multiline property. Here it tells
        /// DocumentHighlighter whether a span still open at a line's end is carried on to the next
        /// line.
        /// </summary>
        public bool Multiline { get; set; } = true;
    }

    public sealed class HighlightingRule
    {
        public Regex Regex { get; set; }
        public HighlightingColor Color { get; set; }
    }

    internal sealed class HighlightingDefinition : IHighlightingDefinition
    {
        internal readonly Dictionary<string, HighlightingColor> Colors = new Dictionary<string, HighlightingColor>(StringComparer.Ordinal);
        internal readonly Dictionary<string, HighlightingRuleSet> RuleSets = new Dictionary<string, HighlightingRuleSet>(StringComparer.Ordinal);

        internal HighlightingRuleSet NamedRuleSet(string name)
        {
            return RuleSets.TryGetValue(name, out HighlightingRuleSet set) ? set : null;
        }

        public string Name { get; internal set; }
        public HighlightingRuleSet MainRuleSet { get; internal set; }

        public HighlightingColor GetNamedColor(string name)
        {
            return name != null && Colors.TryGetValue(name, out HighlightingColor color) ? color : null;
        }

        public override string ToString() { return Name; }
    }

    public class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        private readonly object lockObj = new object();
        private readonly Dictionary<string, IHighlightingDefinition> byName = new Dictionary<string, IHighlightingDefinition>(StringComparer.Ordinal);

        public static HighlightingManager Instance { get; } = new HighlightingManager();

        /// <summary>The definition registered under <paramref name="name"/>, or null.</summary>
        public IHighlightingDefinition GetDefinition(string name)
        {
            // Nothing in this stub adds to byName, so every lookup gives null. The library's
            // manager, by contrast, starts filled with built-in definitions and has
            // RegisterHighlighting for more.
            lock (lockObj) {
                return name != null && byName.TryGetValue(name, out IHighlightingDefinition definition) ? definition : null;
            }
        }
    }
}
