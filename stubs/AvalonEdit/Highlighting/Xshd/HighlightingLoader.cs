// Stands in for AvalonEdit's XSHD loader (ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader): reads
// a SyntaxDefinition (Color, RuleSet, Span with Begin/End, Keywords, Rule, Import) into a definition.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver resolver)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            XElement root = XElement.Load(reader);
            // Elements are matched by local name only, with no check of the XSHD namespace and no
            // schema validation, both of which the library's loader performs.
            if (root.Name.LocalName != "SyntaxDefinition") throw new XmlException("Expected a SyntaxDefinition element.");
            var definition = new HighlightingDefinition { Name = (string)root.Attribute("name") };
            foreach (XElement color in root.Elements().Where(e => e.Name.LocalName == "Color"))
                definition.Colors[(string)color.Attribute("name") ?? string.Empty] = ReadColor(color);
            Dictionary<string, HighlightingRuleSet> namedRuleSets = definition.RuleSets;
            var pending = new List<(XElement Element, HighlightingRuleSet RuleSet)>();
            foreach (XElement element in root.Elements().Where(e => e.Name.LocalName == "RuleSet")) {
                var ruleSet = new HighlightingRuleSet { Name = (string)element.Attribute("name") };
                if (ruleSet.Name == null) definition.MainRuleSet = ruleSet;
                else namedRuleSets[ruleSet.Name] = ruleSet;
                pending.Add((element, ruleSet));
            }
            var context = new LoadContext(definition, namedRuleSets, resolver);
            foreach (var (element, ruleSet) in pending)
                context.FillRuleSet(element, ruleSet);
            if (definition.MainRuleSet == null) throw new XmlException("The SyntaxDefinition has no main RuleSet.");
            return definition;
        }

        private static HighlightingColor ReadColor(XElement element)
        {
            var color = new HighlightingColor { Name = (string)element.Attribute("name") };
            if ((string)element.Attribute("foreground") is string foreground) color.Foreground = ParseBrush(foreground);
            if ((string)element.Attribute("background") is string background) color.Background = ParseBrush(background);
            if ((string)element.Attribute("fontWeight") is string weight) color.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromInvariantString(weight);
            if ((string)element.Attribute("fontStyle") is string style) color.FontStyle = (FontStyle)new FontStyleConverter().ConvertFromInvariantString(style);
            return color;
        }

        private static Brush ParseBrush(string text)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(text));
            brush.Freeze();
            return brush;
        }

        private sealed class LoadContext
        {
            private readonly HighlightingDefinition definition;
            private readonly Dictionary<string, HighlightingRuleSet> namedRuleSets;
            private readonly IHighlightingDefinitionReferenceResolver resolver;

            internal LoadContext(HighlightingDefinition definition, Dictionary<string, HighlightingRuleSet> namedRuleSets, IHighlightingDefinitionReferenceResolver resolver)
            {
                this.definition = definition;
                this.namedRuleSets = namedRuleSets;
                this.resolver = resolver;
            }

            internal void FillRuleSet(XElement element, HighlightingRuleSet ruleSet)
            {
                RegexOptions options = (string)element.Attribute("ignoreCase") == "true" ? RegexOptions.IgnoreCase : RegexOptions.None;
                foreach (XElement child in element.Elements()) {
                    switch (child.Name.LocalName) {
                        case "Span":
                            ruleSet.Spans.Add(ReadSpan(child, options));
                            break;
                        case "Keywords":
                            string[] words = child.Elements().Where(e => e.Name.LocalName == "Word").Select(e => Regex.Escape(e.Value)).ToArray();
                            if (words.Length > 0)
                                ruleSet.Rules.Add(new HighlightingRule {
                                    Regex = new Regex(@"\b(?>" + string.Join("|", words.OrderByDescending(w => w.Length)) + @")\b", options | RegexOptions.CultureInvariant),
                                    Color = ColorOf(child)
                                });
                            break;
                        case "Rule":
                            ruleSet.Rules.Add(new HighlightingRule { Regex = new Regex(child.Value.Trim(), options | RegexOptions.CultureInvariant), Color = ColorOf(child) });
                            break;
                        case "Import":
                            HighlightingRuleSet imported = ResolveRuleSet((string)child.Attribute("ruleSet"));
                            if (imported != null) {
                                foreach (HighlightingSpan span in imported.Spans) ruleSet.Spans.Add(span);
                                foreach (HighlightingRule rule in imported.Rules) ruleSet.Rules.Add(rule);
                            }
                            break;
                    }
                }
            }

            private HighlightingSpan ReadSpan(XElement element, RegexOptions options)
            {
                // Only the text of the Begin and End elements is read: a color given on them is
                // ignored, whereas the library gives the span separate start and end colours from
                // it.
                string begin = (string)element.Attribute("begin") ?? element.Elements().FirstOrDefault(e => e.Name.LocalName == "Begin")?.Value;
                string end = (string)element.Attribute("end") ?? element.Elements().FirstOrDefault(e => e.Name.LocalName == "End")?.Value;
                var span = new HighlightingSpan {
                    StartExpression = new Regex(begin ?? "$^", options | RegexOptions.CultureInvariant),
                    EndExpression = end == null ? null : new Regex(end, options | RegexOptions.CultureInvariant),
                    SpanColor = ColorOf(element),
                    Multiline = (string)element.Attribute("multiline") != "false"
                };
                XElement nested = element.Elements().FirstOrDefault(e => e.Name.LocalName == "RuleSet");
                if (nested != null) {
                    span.RuleSet = new HighlightingRuleSet();
                    FillRuleSet(nested, span.RuleSet);
                } else if ((string)element.Attribute("ruleSet") is string ruleSetName) {
                    span.RuleSet = ResolveRuleSet(ruleSetName);
                }
                return span;
            }

            private HighlightingColor ColorOf(XElement element)
            {
                string name = (string)element.Attribute("color");
                if (name != null) {
                    int slash = name.LastIndexOf('/');
                    if (slash >= 0)
                        return resolver?.GetDefinition(name.Substring(0, slash))?.GetNamedColor(name.Substring(slash + 1));
                    return definition.GetNamedColor(name);
                }
                // An inline colour is read only when foreground or fontWeight is present, so an
                // element with just background or fontStyle gets no colour. The library reads any
                // of these attributes.
                if (element.Attribute("foreground") != null || element.Attribute("fontWeight") != null)
                    return ReadColor(element);
                return null;
            }

            // "name" is a rule set of this definition, "Other/name" one of another definition
            private HighlightingRuleSet ResolveRuleSet(string name)
            {
                if (string.IsNullOrEmpty(name)) return null;
                int slash = name.LastIndexOf('/');
                if (slash < 0)
                    return namedRuleSets.TryGetValue(name, out HighlightingRuleSet set) ? set : null;
                IHighlightingDefinition other = resolver?.GetDefinition(name.Substring(0, slash));
                if (other == null) return null;
                string setName = name.Substring(slash + 1);
                return setName.Length == 0 ? other.MainRuleSet : (other as HighlightingDefinition)?.NamedRuleSet(setName);
            }
        }
    }
}
