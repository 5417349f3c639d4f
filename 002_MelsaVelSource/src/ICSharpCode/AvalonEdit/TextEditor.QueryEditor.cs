using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using FendaTor;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using ICSharpCode.AvalonEdit.Rendering;
using MelsaVel;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.SqlFormatting;
using MelsaVel.Source.Windows;

namespace ICSharpCode.AvalonEdit
{
    /// <summary>
    /// The app's own members of the query editor (the TextEditor that EditorController.QueryEditor
    /// names).
    /// </summary>
    public partial class TextEditor
    {
        /// <summary>The database service of the tab the editor works for.</summary>
        public DatabaseService DatabaseSv { get; set; }

        /// <summary>Whether the statement under the caret gets the current-query background.</summary>
        public bool EnableHighlightCurrentQuery { get; set; } = true;

        /// <summary>Whether the editor holds MongoDB shell script instead of SQL.</summary>
        public bool IsMongoShellMode { get; private set; }

        /// <summary>
        /// The resource key of the text brush ApplyEditorChromeTheme binds; null keeps the editor's
        /// own text colour.
        /// </summary>
        public string ThemeForegroundResourceKey { get; set; }

        private QueryHighlightRenderer queryHighlighter;

        private QueryHighlightRenderer QueryHighlighter
        {
            get
            {
                if (queryHighlighter == null)
                {
                    queryHighlighter = new QueryHighlightRenderer(this);
                    TextArea.TextView.BackgroundRenderers.Add(queryHighlighter);
                }
                return queryHighlighter;
            }
        }

        private SQLDriver? Driver()
        {
            return DatabaseSv?.database?.Driver() ?? DatabaseSv?.connection?.Driver();
        }

        /// <summary>The selection when there is one, otherwise the statement around the caret.</summary>
        public TPEditorRange GetCurrentQueryRange()
        {
            if (Document == null) return null;
            if (SelectionLength > 0) return new TPEditorRange(SelectionStart, SelectionLength);
            return GetCurrentQueryRange(Document, CaretOffset, Driver(), CancellationToken.None, null);
        }

        /// <summary>
        /// The statement of <paramref name="source"/> that holds <paramref name="offset"/>: from
        /// the character after the previous statement end up to (not including) its own end. A
        /// caret after a statement's end with only blanks before the next end belongs to that
        /// statement. Progress is reported in percent of the text read.
        /// </summary>
        public static TPEditorRange GetCurrentQueryRange(ITextSource source, int offset, SQLDriver? driver, CancellationToken cancellationToken, Action<int> progress)
        {
            int textLength = source.TextLength;
            Action<int> processed = progress == null ? null : position => progress(textLength == 0 ? 100 : (int)Math.Min(100, Math.Max(0, position) * 100L / textLength));
            var tokenizer = new QueryTokenizer(source.CreateReader(), driver, cancellationToken, processed);
            Queue<Token> ends = tokenizer.GetTokens().Item1;

            var starts = new List<int>();
            var stops = new List<int>();
            int start = 0;
            foreach (Token token in ends)
            {
                if (token.Type != TokenType.Symbol) continue;
                starts.Add(start);
                stops.Add(token.Position);
                start = token.Position + 1;
            }
            starts.Add(start);
            stops.Add(textLength);

            for (int i = 0; i < starts.Count; i++)
            {
                if (offset > stops[i]) continue;
                // After a statement end, blanks up to the next end mean the caret still belongs to
                // the statement just ended.
                if (i > 0 && offset >= starts[i] && IsBlank(source, starts[i], stops[i]))
                    i--;
                return new TPEditorRange(starts[i], stops[i] - starts[i]);
            }
            return null;
        }

        private static bool IsBlank(ITextSource source, int start, int end)
        {
            for (int i = start; i < end; i++)
            {
                if (!char.IsWhiteSpace(source.GetCharAt(i))) return false;
            }
            return true;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$';
        }

        /// <summary>The identifier that ends at <paramref name="offset"/>, or null when none does.</summary>
        public TPEditorRange GetWordRange(int offset)
        {
            if (Document == null || offset <= 0 || offset > Document.TextLength) return null;
            int start = offset;
            while (start > 0 && IsWordChar(Document.GetCharAt(start - 1)))
                start--;
            return start == offset ? null : new TPEditorRange(start, offset - start);
        }

        /// <summary>
        /// The identifier before the dot that stands just before <paramref name="offset"/>, or null
        /// when no dot stands there.
        /// </summary>
        public TPEditorRange GetWordBeforeDotRange(int offset)
        {
            if (Document == null || offset <= 0 || offset > Document.TextLength) return null;
            if (Document.GetCharAt(offset - 1) != '.') return null;
            return GetWordRange(offset - 1);
        }

        /// <summary>Gives the range the current-query background; null clears it.</summary>
        public void HighlightRange(TPEditorRange range)
        {
            QueryHighlighter.CurrentQuery = EnableHighlightCurrentQuery ? range : null;
            TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        }

        /// <summary>Marks the matching brackets; null or an empty list clears them.</summary>
        public void HighlightBracket(List<TPEditorRange> ranges)
        {
            QueryHighlighter.Brackets = ranges;
            TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        }

        /// <summary>Makes the editor a viewer: read-only, no caret.</summary>
        public void DisableEditor()
        {
            IsReadOnly = true;
            TextArea.HideCursor();
        }

        public void SetMongoShellMode(bool enabled)
        {
            if (IsMongoShellMode == enabled) return;
            IsMongoShellMode = enabled;
            LoadSQLTheme();
        }

        /// <summary>
        /// Loads the highlighting rules of the tab's language (the shell's JavaScript, PostgreSQL's
        /// or the common SQL rules) with the current theme's colours, and the editor chrome.
        /// </summary>
        public void LoadSQLTheme()
        {
            string name;
            if (IsMongoShellMode)
            {
                name = "JavaScript";
            }
            else
            {
                name = Driver() is SQLDriver.PostgreSQL or SQLDriver.Greenplum or SQLDriver.Cockroach or SQLDriver.Redshift or SQLDriver.Vertica
                    ? "TP-PGSQL" : "TP-TSQL";
            }
            SyntaxHighlighting = LoadDefinition(name) ?? HighlightingManager.Instance.GetDefinition(name);
            ApplyEditorChromeTheme();
            TextArea.TextView.Redraw();
        }

        private static IHighlightingDefinition LoadDefinition(string name)
        {
            try
            {
                using (var stream = typeof(TextEditor).Assembly.GetManifestResourceStream("MelsaVel.Theme.TPEditor." + name + ".xshd"))
                {
                    if (stream == null) return null;
                    using (var reader = new XmlTextReader(stream))
                        return HighlightingLoader.Load(reader, HighlightingManager.Instance);
                }
            }
            catch (Exception exception)
            {
                AppDelegate.Logger("Failed to load the editor rules " + name + ": " + exception.Message);
                return null;
            }
        }

        /// <summary>Background, text and selection colours follow the theme's resources.</summary>
        public void ApplyEditorChromeTheme()
        {
            SetResourceReference(BackgroundProperty, ColorKeys.AppContentBackground + "Brush");
            SetResourceReference(ForegroundProperty, ThemeForegroundResourceKey ?? ColorKeys.EditorText + "Brush");
            TextArea.SelectionBrush = AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.EditorSelectionBackground);
            TextArea.SelectionBorder = null;
            TextArea.SelectionForeground = null;
        }

        /// <summary>Applies the editor settings: indentation and the line numbers.</summary>
        public void UpdateConfigs()
        {
            Options.IndentationSize = AppDelegate.AppSetting.GetEditorIndentSize();
            Options.ConvertTabsToSpaces = AppDelegate.AppSetting.IndentType == 1;
            UpdateFont();
        }

        /// <summary>Applies the editor font of the settings.</summary>
        public void UpdateFont()
        {
            var setting = AppDelegate.AppSetting;
            FontFamily = new FontFamily(setting.GetEditorFontFamily());
            FontSize = setting.GetEditorFontSize();
            FontStyle = SystemService.GetFontStyle(setting.GetEditorFontStyle());
            FontWeight = SystemService.GetFontWeight(setting.GetEditorFontWeight());
            FontStretch = SystemService.GetFontStretch(setting.GetEditorFontWeight());
        }

        /// <summary>
        /// Formats the current statement (or the selection) with the SQL formatter of the driver's
        /// dialect and the indentation settings, keeping the blanks that lead it.
        /// </summary>
        public void BeautifySQL(SQLDriver driver)
        {
            TPEditorRange range = GetCurrentQueryRange();
            if (range == null || range.Length == 0) return;
            string text = Document.GetText(range.Start, range.Length);
            string query = text.TrimStart();
            if (query.Length == 0) return;
            string leading = text.Substring(0, text.Length - query.Length);
            string formatted = SQLFormatter.Format(query.TrimEnd(),
                SQLFormatterLanguages.FromMelsaVelDriverIdentifier(driver.ToString()),
                AppDelegate.AppSetting.GetSQLFormatterOptions());
            Document.Replace(range.Start, range.Length, leading + formatted);
        }

        /// <summary>Draws the current statement's background and the matching brackets' boxes.</summary>
        private sealed class QueryHighlightRenderer : IBackgroundRenderer
        {
            private readonly TextEditor editor;

            public TPEditorRange CurrentQuery;
            public List<TPEditorRange> Brackets;

            public QueryHighlightRenderer(TextEditor editor)
            {
                this.editor = editor;
            }

            public KnownLayer Layer => KnownLayer.Background;

            public void Draw(TextView textView, DrawingContext drawingContext)
            {
                TextDocument document = editor.Document;
                if (document == null) return;
                if (CurrentQuery != null)
                    DrawRange(textView, drawingContext, document, CurrentQuery, AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.EditorCurrentQueryBackground));
                if (Brackets != null)
                {
                    Brush brush = AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.EditorMatchingBracketBackground);
                    foreach (TPEditorRange bracket in Brackets)
                        DrawRange(textView, drawingContext, document, bracket, brush);
                }
            }

            private static void DrawRange(TextView textView, DrawingContext drawingContext, TextDocument document, TPEditorRange range, Brush brush)
            {
                if (range.Length <= 0 || range.Start + range.Length > document.TextLength) return;
                var builder = new BackgroundGeometryBuilder { AlignToWholePixels = true };
                builder.AddSegment(textView, new TextSegment { StartOffset = range.Start, Length = range.Length });
                Geometry geometry = builder.CreateGeometry();
                if (geometry != null)
                    drawingContext.DrawGeometry(brush, null, geometry);
            }
        }
    }
}
