using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using MelsaVel.Source.Tokenizers;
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
        private DatabaseService databaseSv;

        /// <summary>The SQL rules LoadSQLTheme last put on the editor.</summary>
        private IHighlightingDefinition loadedSqlDefinition;

        /// <summary>
        /// The database service of the tab the editor works for. While the editor shows the SQL
        /// rules, a new service brings the rules of its dialect.
        /// </summary>
        public DatabaseService DatabaseSv
        {
            get { return databaseSv; }
            set
            {
                databaseSv = value;
                if (value != null && loadedSqlDefinition != null && ReferenceEquals(SyntaxHighlighting, loadedSqlDefinition))
                    LoadSQLTheme();
            }
        }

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
            IHighlightingDefinition definition = LoadDefinition(name);
            if (definition != null)
            {
                // The rules' named colours take the theme's editor colours.
                foreach (var role in ThemeColorRoles)
                {
                    HighlightingColor color = definition.GetNamedColor(role.Key);
                    if (color != null)
                        color.Foreground = AppDelegate.AppSetting.GetThemeColorFor(role.Value);
                }
            }
            SyntaxHighlighting = definition ?? HighlightingManager.Instance.GetDefinition(name);
            loadedSqlDefinition = SyntaxHighlighting;
            ApplyEditorChromeTheme();
            TextArea.TextView.Redraw();
        }

        /// <summary>The named colours of the editor's highlighting rules and the theme colours they take.</summary>
        private static readonly Dictionary<string, ColorKeys> ThemeColorRoles = new Dictionary<string, ColorKeys>
        {
            ["Comment"] = ColorKeys.EditorCommentText,
            ["Digits"] = ColorKeys.EditorNumberText,
            ["SingleQuote"] = ColorKeys.EditorSingleQuotedText,
            ["DoubleQuote"] = ColorKeys.EditorDoubleQuotedText,
            ["BacktickQuote"] = ColorKeys.EditorBacktickQuotedText,
            ["BracketQuote"] = ColorKeys.EditorBracketQuotedText,
            ["Keywords"] = ColorKeys.EditorKeywordText
        };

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

        /// <summary>Applies the editor settings: indentation, invisible characters and the font.</summary>
        public void UpdateConfigs()
        {
            var setting = AppDelegate.AppSetting;
            Options.IndentationSize = setting.GetEditorIndentSize();
            Options.ConvertTabsToSpaces = setting.IndentType == 1;
            Options.ShowSpaces = setting.ShowInvisibleCharacters;
            Options.ShowTabs = setting.ShowInvisibleCharacters;
            Options.ShowEndOfLine = setting.ShowInvisibleCharacters;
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
        public void BeautifySQL(string driver)
        {
            TPEditorRange range = GetCurrentQueryRange();
            if (range == null || range.Length == 0) return;
            string text = Document.GetText(range.Start, range.Length);
            string query = text.TrimStart();
            if (query.Length == 0) return;
            string leading = text.Substring(0, text.Length - query.Length);
            string formatted = SQLFormatter.Format(query.TrimEnd(),
                SQLFormatterLanguages.FromMelsaVelDriverIdentifier(driver),
                AppDelegate.AppSetting.GetSQLFormatterOptions());
            Document.Replace(range.Start, range.Length, leading + formatted);
        }

        /// <summary>
        /// The current statement without the blanks around it, or null when the caret stands in
        /// nothing but blanks.
        /// </summary>
        public TPEditorRange GetCurrentQueryContentRange()
        {
            TPEditorRange range = GetCurrentQueryRange();
            if (range == null) return null;
            int start = range.Start;
            int end = range.Start + range.Length;
            while (start < end && char.IsWhiteSpace(Document.GetCharAt(start))) start++;
            while (end > start && char.IsWhiteSpace(Document.GetCharAt(end - 1))) end--;
            return start == end ? null : new TPEditorRange(start, end - start);
        }

        /// <summary>The editor settings a plugin reads (font and indentation).</summary>
        public Dictionary<string, object> BuildConfigs()
        {
            return new Dictionary<string, object>
            {
                { "fontFamily", FontFamily?.Source ?? "" },
                { "fontSize", FontSize },
                { "tabSize", Options.IndentationSize },
                { "insertSpaces", Options.ConvertTabsToSpaces },
                { "wordWrap", WordWrap },
                { "showLineNumbers", ShowLineNumbers },
                { "readOnly", IsReadOnly }
            };
        }

        public void MoveCursorToEndOfDocument()
        {
            if (Document == null) return;
            CaretOffset = Document.TextLength;
            TextArea.DefaultCaret().BringCaretToView();
        }

        private string IndentationText()
        {
            return Options.ConvertTabsToSpaces ? new string(' ', Options.IndentationSize) : "\t";
        }

        /// <summary>The lines the selection touches, or the caret line without a selection.</summary>
        private (int First, int Last) SelectedLineNumbers()
        {
            int start = SelectionStart;
            int end = SelectionStart + SelectionLength;
            int first = Document.GetLineByOffset(start).LineNumber;
            DocumentLine lastLine = Document.GetLineByOffset(end);
            // A selection that ends at the start of a line does not take that line.
            int last = SelectionLength > 0 && end == lastLine.Offset && lastLine.LineNumber > first ? lastLine.LineNumber - 1 : lastLine.LineNumber;
            return (first, last);
        }

        private void ShiftLines(int first, int last, bool right)
        {
            string indentation = IndentationText();
            BeginChange();
            try
            {
                for (int number = first; number <= last; number++)
                {
                    DocumentLine line = Document.GetLineByNumber(number);
                    if (right)
                    {
                        Document.Insert(line.Offset, indentation);
                        continue;
                    }
                    // Outdent takes one tab, or up to one indentation's worth of spaces.
                    int remove = 0;
                    if (line.Length > 0 && Document.GetCharAt(line.Offset) == '\t')
                        remove = 1;
                    else
                        while (remove < Options.IndentationSize && remove < line.Length && Document.GetCharAt(line.Offset + remove) == ' ')
                            remove++;
                    if (remove > 0)
                        Document.Remove(line.Offset, remove);
                }
            }
            finally
            {
                EndChange();
            }
        }

        private void SelectLines(int first, int last)
        {
            DocumentLine firstLine = Document.GetLineByNumber(first);
            DocumentLine lastLine = Document.GetLineByNumber(last);
            Select(firstLine.Offset, lastLine.EndOffset - firstLine.Offset);
        }

        /// <summary>Indents every selected line by one indentation and keeps them selected.</summary>
        public void ShiftRightSelected()
        {
            var (first, last) = SelectedLineNumbers();
            ShiftLines(first, last, true);
            SelectLines(first, last);
        }

        /// <summary>Outdents every selected line by one indentation and keeps them selected.</summary>
        public void ShiftLeftSelected()
        {
            var (first, last) = SelectedLineNumbers();
            ShiftLines(first, last, false);
            SelectLines(first, last);
        }

        /// <summary>Indents the caret line; the caret keeps its place in the text.</summary>
        public void ShiftRightLineAtCaretPosition()
        {
            int number = Document.GetLineByOffset(CaretOffset).LineNumber;
            ShiftLines(number, number, true);
        }

        /// <summary>Outdents the caret line; the caret keeps its place in the text.</summary>
        public void ShiftLeftLineAtCaretPosition()
        {
            int number = Document.GetLineByOffset(CaretOffset).LineNumber;
            ShiftLines(number, number, false);
        }

        /// <summary>
        /// Comments the selected lines (or the caret line) out with the line comment marker, or, when
        /// every non-blank one already starts with it, takes the marker away.
        /// </summary>
        public void CommentSelected(string marker)
        {
            if (IsReadOnly || Document == null) return;
            var (first, last) = SelectedLineNumbers();
            bool allCommented = true;
            bool anyText = false;
            for (int number = first; number <= last; number++)
            {
                string text = Document.GetText(Document.GetLineByNumber(number)).TrimStart();
                if (text.Length == 0) continue;
                anyText = true;
                if (!text.StartsWith(marker, StringComparison.Ordinal)) allCommented = false;
            }
            if (!anyText) return;

            BeginChange();
            try
            {
                for (int number = first; number <= last; number++)
                {
                    DocumentLine line = Document.GetLineByNumber(number);
                    string text = Document.GetText(line);
                    int indent = text.Length - text.TrimStart().Length;
                    if (indent == text.Length) continue;
                    if (allCommented)
                    {
                        int length = marker.Length;
                        if (indent + length < text.Length && text[indent + length] == ' ') length++;
                        Document.Remove(line.Offset + indent, length);
                    }
                    else
                    {
                        Document.Insert(line.Offset + indent, marker + " ");
                    }
                }
            }
            finally
            {
                EndChange();
            }
        }

        /// <summary>
        /// Puts a copy of the selected lines (or the caret line) under them and moves the selection
        /// onto the copy. False when the editor cannot be changed.
        /// </summary>
        public bool CopyLinesDown()
        {
            if (IsReadOnly || Document == null) return false;
            var (first, last) = SelectedLineNumbers();
            DocumentLine firstLine = Document.GetLineByNumber(first);
            DocumentLine lastLine = Document.GetLineByNumber(last);
            string block = Document.GetText(firstLine.Offset, lastLine.EndOffset - firstLine.Offset);
            int caretColumn = CaretOffset - Document.GetLineByOffset(CaretOffset).Offset;
            bool hadSelection = SelectionLength > 0;
            Document.Insert(lastLine.EndOffset, "\n" + block);
            int copyStart = lastLine.EndOffset + 1;
            if (hadSelection)
                Select(copyStart, block.Length);
            else
                CaretOffset = Math.Min(copyStart + caretColumn, Document.GetLineByOffset(copyStart).EndOffset);
            return true;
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
