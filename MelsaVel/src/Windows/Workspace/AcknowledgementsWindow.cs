/*
 * Loads the acknowledgement list from a JSON resource embedded in the assembly and turns each
 * entry into display rows for the window's list. Each component yields one heading row followed by
 * one or more body rows that together form a rounded card. The body is split into paragraphs and
 * chunks by SplitNotice, and BuildRows sets each row's corners, padding and margins. The rows are
 * then bound as the list's items source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class AcknowledgementsWindow
    {
        private const string ResourceName = "MelsaVel.Acknowledgements.json";
        /// <summary>
        /// Upper bound on stored lines in one body row, counted after hard-wrapped lines have been
        /// rejoined.
        /// </summary>
        private const int MaxLinesPerRow = 40;
        private const double ParagraphSpacing = 12;
        private const double CardInset = 28;
        private const double CardPadding = 12;
        private const double CardRadius = 10;

        public sealed class Component
        {
            [JsonProperty("name")]
            public string Name { get; set; } = "";

            [JsonProperty("notice")]
            public string Notice { get; set; } = "";
        }

        public sealed class Row
        {
            public bool IsName { get; set; }
            public string Text { get; set; } = "";
            public string Owner { get; set; } = "";
            public Thickness Margin { get; set; }
            public CornerRadius Corners { get; set; }
            public Thickness Padding { get; set; }
        }

        public AcknowledgementsWindow()
        {
            InitializeComponent();
            // Rows are built once, at construction, and are not rebuilt afterwards.
            ComponentList.ItemsSource = BuildRows(LoadComponents());
        }

        private void ListPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Skips events another handler already took, so one wheel turn is handled at most once
            // here.
            if (!(sender is ScrollViewer scrollViewer) || e.Handled)
            {
                return;
            }
            // Marks the preview as handled so elements inside the scroll viewer don't act on this
            // wheel turn. A fresh MouseWheel event is then raised from the scroll viewer itself,
            // carrying the same delta.
            e.Handled = true;
            scrollViewer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = scrollViewer,
            });
        }

        private static List<Component> LoadComponents()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    // A missing resource gives an empty list and an empty window instead of an
                    // exception.
                    return new List<Component>();
                }
                using (var reader = new StreamReader(stream))
                {
                    // A JSON body of "null" deserializes to null, so it also falls back to an
                    // empty list.
                    return JsonConvert.DeserializeObject<List<Component>>(reader.ReadToEnd()) ?? new List<Component>();
                }
            }
        }

        internal static List<Row> BuildRows(IEnumerable<Component> components)
        {
            var rows = new List<Row>();
            foreach (var component in components)
            {
                rows.Add(new Row
                {
                    Text = component.Name,
                    Owner = component.Name,
                    IsName = true,
                    Margin = new Thickness(CardInset, rows.Count == 0 ? 20.0 : 18.0, CardInset, 6),
                });
                var parts = SplitNotice(component.Notice);
                for (var index = 0; index < parts.Count; index++)
                {
                    var first = index == 0;
                    var last = index == parts.Count - 1;
                    rows.Add(new Row
                    {
                        Text = parts[index].text,
                        Owner = component.Name,
                        Margin = new Thickness(CardInset, 0, CardInset, 0),
                        Corners = new CornerRadius(
                            first ? CardRadius : 0,
                            first ? CardRadius : 0,
                            last ? CardRadius : 0,
                            last ? CardRadius : 0),
                        Padding = new Thickness(
                            CardPadding,
                            first ? CardPadding : 0,
                            CardPadding,
                            last ? CardPadding : parts[index].paragraphEnd ? CardPadding : 0),
                    });
                }
            }
            if (rows.Count > 0)
            {
                var last = rows[rows.Count - 1];
                // Only the very last row gets a 20-unit bottom margin, leaving space after the
                // final card.
                last.Margin = new Thickness(last.Margin.Left, last.Margin.Top, last.Margin.Right, 20);
            }
            return rows;
        }

        // Splits a license notice into rows at blank lines and after every MaxLinesPerRow lines;
        // each tuple is (text, endsParagraph).
        private static List<(string text, bool paragraphEnd)> SplitNotice(string notice)
        {
            var parts = new List<(string, bool)>();
            var current = new List<string>();
            void Flush(bool endsParagraph)
            {
                // Consecutive blank lines, or a blank line at the start, add nothing because an
                // empty buffer is not flushed.
                if (current.Count == 0) return;
                parts.Add((string.Join("\n", current), endsParagraph));
                current.Clear();
            }
            foreach (var rawLine in notice.Replace("\r\n", "\n").Split('\n'))
            {
                // Only trailing whitespace is removed, so leading indentation survives for the
                // OwnLine check.
                var line = rawLine.TrimEnd();
                if (line.Trim().Length == 0)
                {
                    Flush(endsParagraph: true);
                    continue;
                }
                // Hard-wrapped lines are rejoined with the previous line. Lines with their own indentation,
                // list markers, enumerations and horizontal rules stay their own line.
                var previous = current.Count > 0 ? current[current.Count - 1] : null;
                // A line is joined onto the previous one unless it is an own line, or either line
                // is a rule line. Rules therefore always stay separate, and so does the line after
                // one.
                if (previous != null && !OwnLine.IsMatch(line) && !RuleLine.IsMatch(line) && !RuleLine.IsMatch(previous))
                {
                    // Because rejoined lines don't add entries, MaxLinesPerRow counts only lines
                    // that stayed separate.
                    current[current.Count - 1] = previous + " " + line.Trim();
                    continue;
                }
                current.Add(line);
                if (current.Count >= MaxLinesPerRow)
                {
                    // Cuts the chunk without a paragraph end when it reaches 40 stored lines.
                    Flush(endsParagraph: false);
                }
            }
            Flush(endsParagraph: true);
            // An empty or all-blank notice still yields one empty chunk, so every component gets
            // at least one card row.
            if (parts.Count == 0) parts.Add(("", true));
            return parts;
        }

        /// <summary>
        /// Matches lines that start with whitespace, a bullet and a space, or a marker of one to
        /// three letters or digits followed by "." or ")" and a space, such as "1. ", "(a) " or
        /// "iv) ".
        /// </summary>
        private static readonly Regex OwnLine = new Regex(@"^(\s|[-*+•]\s|\(?[0-9A-Za-z]{1,3}[.)]\s)", RegexOptions.Compiled);
        /// <summary>
        /// Matches lines made only of three or more of the characters - = _ * ~, with optional
        /// surrounding whitespace.
        /// </summary>
        private static readonly Regex RuleLine = new Regex(@"^\s*[-=_*~]{3,}\s*$", RegexOptions.Compiled);
    }
}
