using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
#nullable enable

namespace MelsaVel.Source.Windows.Workspace {
    /// <summary>
    /// Unconditional-write check for the "Warn on writes with no WHERE clause" setting. It applies only to drivers that
    /// UnconditionalWriteDetector has a dialect for, and to connections in safe mode 1 or 2, or with safe mode off and the setting on.
    /// </summary>
    public static class NoWhereWarning {
        public sealed class Flagged(string statement, IReadOnlyList<UnconditionalWriteDetector.Finding> findings) {
            public string Statement { get; } = statement;
            public IReadOnlyList<UnconditionalWriteDetector.Finding> Findings { get; } = findings;
        }

        /// <summary>True when this connection should be warned about unconditional writes.</summary>
        public static bool Applies(DatabaseService databaseSv) {
            int safeMode = databaseSv.connection.SafeMode;
            // Safe modes 1 and 2 always warn; mode 0 warns only when the setting is on; any other
            // mode never does.
            if (safeMode != 1 && safeMode != 2 && !(safeMode == 0 && AppDelegate.AppSetting.WarnWritesWithoutWhere)) return false;
            return UnconditionalWriteDetector.Dialect(databaseSv.database?.Driver()) != null;
        }

        /// <summary>Check a batch of already-split statements: one flagged entry, in order, for each statement
        /// that holds writes with no WHERE clause.</summary>
        public static List<Flagged> Check(IReadOnlyList<string> statements, SQLDriver? driver) {
            List<List<UnconditionalWriteDetector.Finding>> found = UnconditionalWriteDetector.Check(statements, driver);
            var flagged = new List<Flagged>();
            // Relies on the detector returning one finding list per statement, in the same order,
            // so index i pairs them.
            for (int i = 0; i < statements.Count; i++) if (found[i].Count > 0) flagged.Add(new Flagged(statements[i], found[i]));
            return flagged;
        }

        /// <summary>Gated "find what needs a warning" for the common path: callers hand in the statement text as a thunk so the
        /// script, which can be large, only gets materialized when the warning applies to the connection.</summary>
        public static List<Flagged> Check(DatabaseService databaseSv, Func<IReadOnlyList<string>> statements) {
            // Returning before the thunk is called keeps a large script from being built when no
            // warning applies.
            if (!Applies(databaseSv)) return [];
            return Check(statements(), databaseSv.database?.Driver());
        }

        /// <summary>Asks the question in SafeModeConfirmWindow's own chrome. Returns true when the write should run as written.</summary>
        public static bool Ask(IReadOnlyList<Flagged> flagged, string text, string actionKey, Connection connection, Window owner) {
            var window = new SafeModeConfirmWindow(connection, text) { Owner = owner };
            window.ShowAsNoWhereWarning(Message(flagged), actionKey);
            Highlight(flagged, window);
            return window.ShowValidation();
        }

        /// <summary>Shows the warning as a note in an existing confirm window and highlights the flagged writes.</summary>
        public static void PointOut(IReadOnlyList<Flagged> flagged, SafeModeConfirmWindow window) {
            if (flagged == null || flagged.Count == 0) return;
            window.ShowWarningNote(Message(flagged));
            Highlight(flagged, window);
        }

        /// <summary>Wording for the confirm note. A single write gets a message for its kind; several are counted.</summary>
        public static string Message(IReadOnlyList<Flagged> flagged) {
            // Counts findings rather than statements, so one statement with two writes gets the
            // counted message.
            List<UnconditionalWriteDetector.Finding> all = flagged.SelectMany(item => item.Findings).ToList();
            if (all.Count == 1) {
                UnconditionalWriteDetector.Finding finding = all[0];
                if (finding.Verb == UnconditionalWriteDetector.Verb.Update) {
                    return Localizer.Localized(finding.IsLimited ? "NoWhere_update_limited" : "NoWhere_update_every_row");
                }
                return Localizer.Localized(finding.IsLimited ? "NoWhere_delete_limited" : "NoWhere_delete_every_row");
            }
            return string.Format(Localizer.Localized("NoWhere_statements_count"), all.Count);
        }

        /// <summary>The document ranges of the flagged writes, each write's own span. Duplicate text advances a cursor so
        /// each statement is matched to the next occurrence of it.</summary>
        public static List<(int Offset, int Length)> Ranges(IReadOnlyList<Flagged> flagged, string text) {
            var ranges = new List<(int, int)>();
            int cursor = 0;
            foreach (Flagged item in flagged) {
                // An empty statement would match at the cursor every time, so it is skipped rather
                // than matched.
                int offset = item.Statement.Length == 0 ? -1 : text.IndexOf(item.Statement, cursor, StringComparison.Ordinal);
                if (offset < 0) continue;
                // Moving the cursor past this match makes a later identical statement match its
                // own next occurrence instead of this one.
                cursor = offset + item.Statement.Length;
                foreach (UnconditionalWriteDetector.Finding finding in item.Findings) {
                    // Findings that reach past the statement's end are dropped so no range runs
                    // into the following text.
                    if (finding.Start + finding.Length <= item.Statement.Length) ranges.Add((offset + finding.Start, finding.Length));
                }
            }
            return ranges;
        }

        /// <summary>Shades each flagged write in the confirm window's editor and scrolls to the first once the window has loaded.</summary>
        private static void Highlight(IReadOnlyList<Flagged> flagged, SafeModeConfirmWindow window) {
            TextEditor editor = window.EditorController.QueryEditor;
            List<(int, int)> ranges = Ranges(flagged, editor.Document.Text);
            if (ranges.Count == 0) return;
            // Falls back to a fixed orange when the theme has no such color resource.
            Color color = window.TryFindResource("SQLFoldQueryColor") is Color found ? found : Color.FromRgb(255, 149, 0);
            // Alpha 64 of 255 keeps the shade at about a quarter strength so the text stays
            // readable.
            SolidColorBrush brush = new(Color.FromArgb(64, color.R, color.G, color.B));
            // A frozen brush can't change, so the renderer can reuse it on every draw.
            brush.Freeze();
            editor.TextArea.TextView.BackgroundRenderers.Add(new FlaggedStatementsRenderer(ranges, brush));
            (int offset, int length) first = ranges[0];
            // Scrolling waits until after Loaded, at Loaded priority, because the editor has no
            // layout to scroll before that.
            window.Loaded += (_, _) => window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => {
                // The text may have changed before the window loaded, so an offset past the end is
                // skipped instead of passed to GetLocation.
                if (first.offset > editor.Document.TextLength) return;
                TextLocation location = editor.Document.GetLocation(first.offset);
                editor.ScrollTo(location.Line, location.Column);
            }));
        }

        /// <summary>Shades document ranges with a brush on the selection layer.</summary>
        private sealed class FlaggedStatementsRenderer(List<(int Offset, int Length)> ranges, Brush brush) : IBackgroundRenderer {
            /// <summary>
            /// Drawing on the selection layer puts the shade behind the text.
            /// </summary>
            public KnownLayer Layer => KnownLayer.Selection;

            public void Draw(TextView textView, DrawingContext drawingContext) {
                // Without valid visual lines there is no screen position to draw at; the renderer
                // runs again on the next redraw.
                if (textView.Document == null || !textView.VisualLinesValid || textView.VisualLines.Count == 0) return;
                // Shade only the part that is on screen. BackgroundGeometryBuilder builds the geometry for any character range it is
                // handed, so a span out past either end of the visible lines is a geometry built for text nobody is looking at.
                int first = textView.VisualLines.First().FirstDocumentLine.Offset;
                int last = textView.VisualLines.Last().LastDocumentLine.EndOffset;
                int documentLength = textView.Document.TextLength;
                foreach ((int offset, int length) in ranges) {
                    int end = offset + length;
                    // Skips ranges that go past the current document, as after an edit, and ranges
                    // that lie wholly outside the visible lines.
                    if (end > documentLength || end < first || offset > last) continue;
                    BackgroundGeometryBuilder builder = new() { AlignToWholePixels = true };
                    builder.AddSegment(textView, new TextSegment { StartOffset = offset, Length = length });
                    Geometry geometry = builder.CreateGeometry();
                    if (geometry != null) drawingContext.DrawGeometry(brush, null, geometry);
                }
            }
        }
    }
}
