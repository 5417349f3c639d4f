/*
 * Shows one chat reply in a read-only AvalonEdit editor hosted in a Grid: plain text while the
 * reply streams or when it is an error, and rendered Markdown once it is finished. Setting Text,
 * IsFinished or IsError calls Update, which picks the foreground brush and font, puts the text
 * into the document through SetText, and builds the render model that the element generator,
 * colorizer, background renderer and tables read back through the internal members. Two private
 * probe properties catch theme and font-size changes, which empty the brush cache and rebuild the
 * tables. Inside a ScrollViewer, the view follows the list's layout passes to lay out only a
 * window around the viewport and estimates the height of every other line. Mouse and command
 * handlers open http, https and mailto links on a plain click, send wheel input to the list, and
 * let Copy take table rows first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.MarkdownEditor;
using MelsaVel.Source.MarkdownEditor.Editing;
using MelsaVel.Source.MarkdownEditor.Document;
using MelsaVel.Source.MarkdownEditor.Rendering;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using ISegment = ICSharpCode.AvalonEdit.Document.ISegment;

namespace MelsaVel.Source.Service.AIChat.Markdown {
    public sealed class MarkdownChatView: Grid {
        /// <summary>
        /// Each of the three properties calls Update on change; Update then returns early when
        /// neither the text nor the wanted Markdown mode differs from what is shown.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(MarkdownChatView), new PropertyMetadata("", (d, _) => ((MarkdownChatView)d).Update()));
        /// <summary>
        /// Defaults to true, so a view whose Text is set without touching the flags renders
        /// Markdown at once.
        /// </summary>
        public static readonly DependencyProperty IsFinishedProperty = DependencyProperty.Register(nameof(IsFinished), typeof(bool), typeof(MarkdownChatView), new PropertyMetadata(true, (d, _) => ((MarkdownChatView)d).Update()));
        public static readonly DependencyProperty IsErrorProperty = DependencyProperty.Register(nameof(IsError), typeof(bool), typeof(MarkdownChatView), new PropertyMetadata(false, (d, _) => ((MarkdownChatView)d).Update()));

        private const double TextInset = 12;
        /// <summary>
        /// Slack in device-independent pixels: MeasureOverride ignores growth of the available
        /// width up to this amount, and AvailableTextWidth subtracts it.
        /// </summary>
        private const double WidthTolerance = 2;
        private const double ErrorFontSize = 12;
        private const string SelectionBrushKey = "SQLSelectedTextBackgroundColorBrush";

        private readonly TextEditor editor = new TextEditor();
        private readonly TextView textView;
        /// <summary>
        /// Frozen brushes by resource key, filled lazily by Brush and emptied by
        /// RefreshThemeBrushes; a missing resource is cached as null until that refresh.
        /// </summary>
        private readonly Dictionary<string, Brush> brushes = new Dictionary<string, Brush>();
        private readonly MarkdownTables tables;

        private MarkdownRenderModel model = MarkdownRenderModel.Empty;
        /// <summary>
        /// True only while model was built from the shown text; Update compares it with the wanted
        /// mode to decide whether to rebuild.
        /// </summary>
        private bool rendersMarkdown;
        /// <summary>
        /// The text last put into the document; SetText compares against it so a growing reply only
        /// appends its new tail.
        /// </summary>
        private string shownText = "";

        /// <summary>
        /// Follows the CommonTextBrush resource by reference, so a new value means the theme
        /// changed; drawnTheme holds the value the brushes were last built for.
        /// </summary>
        private static readonly DependencyProperty ThemeProbeProperty = DependencyProperty.Register("ThemeProbe", typeof(Brush), typeof(MarkdownChatView), new PropertyMetadata(null, (d, e) => ((MarkdownChatView)d).ThemeChanged(e)));
        private string foregroundKey;
        private object drawnTheme;

        /// <summary>
        /// Bound to the editor's FontSize so size changes reach FontSizeChanged; tablesFontSize is
        /// the size the tables were last built with, NaN before the first build.
        /// </summary>
        private static readonly DependencyProperty FontSizeProbeProperty = DependencyProperty.Register("FontSizeProbe", typeof(double), typeof(MarkdownChatView), new PropertyMetadata(double.NaN, (d, e) => ((MarkdownChatView)d).FontSizeChanged(e)));
        private double tablesFontSize = double.NaN;

        internal FontFamily MonoFontFamily { get; } = FontUtils.GetSafeFontFamily("Consolas");

        /// <summary>
        /// Set when a plain click lands on a link and cleared on button up or lost capture;
        /// mouseDownPoint lets button up tell a click from a drag.
        /// </summary>
        private string pressedLink;
        Point mouseDownPoint;
        /// <summary>
        /// Extra viewport heights laid out above and below the visible part of the list.
        /// </summary>
        private const double WindowMarginScreens = 1.0;

        /// <summary>
        /// Counts Hangul Jamo, CJK and nearby blocks, Hangul syllables, compatibility ideographs,
        /// full-width forms and high surrogates as one em wide for height estimates; everything
        /// below U+1100 fails the first test. Low surrogates fall outside every range, so a
        /// surrogate pair counts once.
        /// </summary>
        internal static bool IsWideCharacter(char c) => c >= '\u1100' && (c <= '\u115F' || (c >= '\u2E80' && c <= '\uA4CF') || (c >= '\uAC00' && c <= '\uD7A3') || (c >= '\uF900' && c <= '\uFAFF') || (c >= '\uFF00' && c <= '\uFF60') || char.IsHighSurrogate(c));

        private ScrollViewer listScroll;
        /// <summary>
        /// A reply no taller than this many viewport heights is laid out whole.
        /// </summary>
        private const double WholeReplyScreens = 5.0;

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public bool IsFinished { get => (bool)GetValue(IsFinishedProperty); set => SetValue(IsFinishedProperty, value); }
        public bool IsError { get => (bool)GetValue(IsErrorProperty); set => SetValue(IsErrorProperty, value); }

        internal TextEditor Editor => editor;
        internal TextView TextView => textView;
        internal MarkdownRenderModel Model => model;
        internal bool UsesPostgreSqlRules { get; set; }
        internal MarkdownTables Tables => tables;
        internal double BaseFontSize => editor.FontSize;
        internal FontFamily BaseFontFamily => editor.FontFamily;
        /// <summary>
        /// Example: a text view 500 wide gives 500 − 24 − 2 = 474; the result never goes below
        /// zero.
        /// </summary>
        internal double AvailableTextWidth => Math.Max(0, textView.ActualWidth - 2 * TextInset - WidthTolerance);
        /// <summary>
        /// Looks each key up once; an unfrozen brush is cloned at its current value and frozen so
        /// the renderers can share it.
        /// </summary>
        internal Brush Brush(string key) {
            if (brushes.TryGetValue(key, out Brush created)) {
                return created;
            }
            var brush = editor.TryFindResource(key) as Brush;
            if (brush != null && !brush.IsFrozen) {
                brush = brush.CloneCurrentValue();
                brush.Freeze();
            }
            return brushes[key] = brush;
        }
        /// <summary>
        /// The element generator, colorizer and background renderer are added before the tables are
        /// created. The closing Update call runs with the defaults, empty text and IsFinished true,
        /// so the view enters Markdown mode over an empty document.
        /// </summary>
        public MarkdownChatView() {
            editor.IsReadOnly = true;
            editor.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            // The editor grows to its full height; scrolling is left to the enclosing list.
            editor.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            editor.BorderThickness = new Thickness(0);
            editor.Padding = new Thickness(0);
            editor.IsTabStop = false;
            editor.FocusVisualStyle = null;
            textView = editor.TextArea.TextView;
            textView.TextHorizontalInset = TextInset;
            // The view is read-only, so the caret is hidden while selection still works.
            editor.TextArea.DefaultCaret().CaretBrush = Brushes.Transparent;
            editor.TextArea.RequestBringIntoView += (_, e) => {
                if (ReferenceEquals(e.TargetObject, editor.TextArea) && e.TargetRect.IsEmpty) {
                    // A zero-size rectangle means there is nothing to bring into view.
                    e.Handled = true;
                }
            };
            textView.ElementGenerators.Add(new MarkdownElementGenerator(this));
            textView.LineTransformers.Add(new MarkdownColorizer(this));
            textView.BackgroundRenderers.Add(new CodeBlockBackgroundRenderer(this));
            tables = new MarkdownTables(this);
            new MarkdownCodeBlockActions(this);
            // Copy is caught in the preview phase so table rows and the Markdown model can supply
            // the copied text instead of the editor's own handler.
            CommandManager.AddPreviewCanExecuteHandler(editor.TextArea, PreviewCanExecute);
            CommandManager.AddPreviewExecutedHandler(editor.TextArea, PreviewExecuted);
            editor.TextArea.ContextMenu = CreateContextMenu();
            // The table menu under the pointer takes precedence; otherwise a fresh Copy and Select
            // All menu is built.
            editor.TextArea.ContextMenuGenerator += ContextMenuAtPointer;
            textView.PreviewMouseLeftButtonDown += PreviewMouseLeftButtonDownOnText;
            textView.PreviewMouseLeftButtonUp += PreviewMouseLeftButtonUpOnText;
            // Losing capture drops a pending link, so a later button up opens nothing.
            textView.LostMouseCapture += (_, _) => pressedLink = null;
            textView.MouseMove += MouseMoveOnText;
            // A width change rewraps lines, so the view is drawn again.
            textView.SizeChanged += (_, e) => { if (e.WidthChanged) textView.Redraw(); };
            PreviewMouseWheel += ForwardMouseWheel;
            SetResourceReference(ThemeProbeProperty, "CommonTextBrush");
            Loaded += OnLoaded;
            Unloaded += (_, _) => StopFollowingList();
            SetBinding(FontSizeProbeProperty, new Binding { Path = new PropertyPath(Control.FontSizeProperty), Source = editor });
            Children.Add(editor);
            Update();
        }

        /// <summary>
        /// Gives the editor the available width so text wraps; under infinite width the editor
        /// sizes itself. The width shrinks at once but grows only when the gain exceeds
        /// WidthTolerance. Example: editor at 400, constraint 401.5 keeps 400, 403 sets 403, 399
        /// sets 399.
        /// </summary>
        protected override Size MeasureOverride(Size constraint) {
            var width = constraint.Width;
            if (double.IsInfinity(width)) {
                editor.ClearValue(WidthProperty);
            } else if (double.IsNaN(editor.Width) || width < editor.Width || width - editor.Width > WidthTolerance) {
                editor.Width = width;
            }
            // Estimates depend on width; text, font and mode changes reset estimatedWidth to NaN,
            // which never equals a number, so this runs again.
            if (!double.IsNaN(editor.Width) && !editor.Width.Equals(estimatedWidth)) {
                EstimateHeights(editor.Width);
            }
            // Until a list layout pass sets a window, the first two viewport heights from the top
            // are laid out.
            if (!textView.LayoutWindow.HasValue) {
                if (ListScrollViewer() is ScrollViewer scroll) {
                    var viewport = ViewportHeight(scroll);
                    SetLayoutWindow(0, viewport * 2, viewport);
                }
            }
            var size = base.MeasureOverride(constraint);
            return new Size(Math.Min(size.Width, width), size.Height);
        }

        #region Lazy Layout
        internal event EventHandler ContentChanged;

        /// <summary>
        /// Attaches to the nearest ScrollViewer ancestor; the same ancestor again does nothing, and
        /// a different one replaces the old subscription. LayoutUpdated fires on layout passes,
        /// which keeps the window in step with scrolling.
        /// </summary>
        private void FollowList() {
            var scroll = ListScrollViewer();
            if (ReferenceEquals(scroll, listScroll)) {
                return;
            }
            StopFollowingList();
            if (scroll == null) {
                return;
            }
            listScroll = scroll;
            LayoutUpdated += ListLayoutUpdated;
            UpdateLayoutWindow();
        }

        private void StopFollowingList() {
            if (listScroll == null) {
                return;
            }
            LayoutUpdated -= ListLayoutUpdated;
            listScroll = null;
        }

        private ScrollViewer ListScrollViewer() {
            for (var parent = VisualTreeHelper.GetParent(this); parent != null; parent = VisualTreeHelper.GetParent(parent)) {
                if (parent is ScrollViewer scroll) {
                    return scroll;
                }
            }
            return null;
        }

        private static double ViewportHeight(ScrollViewer scroll) {
            // Falls back to 1000 when the viewport is zero or infinite, as before the list is
            // measured.
            return scroll.ViewportHeight > 0 && !double.IsInfinity(scroll.ViewportHeight) ? scroll.ViewportHeight : 1000;
        }

        private void ListLayoutUpdated(object sender, EventArgs e) => UpdateLayoutWindow();

        /// <summary>
        /// Returns the document line under the top edge of the viewport, or null with no document,
        /// when TranslatePoint finds no common visual ancestor and throws, or when the viewport top
        /// lies outside this reply.
        /// </summary>
        internal int? LineAtTopOf(ScrollViewer scroll) {
            if (editor.Document == null) return null;
            double top;
            try {
                top = scroll.TranslatePoint(new Point(), textView).Y;
            }
            catch (InvalidOperationException) { return null; }
            if (top < 0 || top >= textView.ActualHeight)   // the viewport top is not over this reply
                return null;
            return textView.GetDocumentLineByVisualTop(top).LineNumber;
        }

        /// <summary>
        /// Null past the last line or while the view is not shown in a presentation source.
        /// </summary>
        internal double? LineTop(int line) {
            var document = editor.Document;
            if (document == null || line > document.LineCount || PresentationSource.FromVisual(this) == null) return null;
            return textView.GetVisualTopByDocumentLine(line);
        }

        /// <summary>
        /// top is the viewport's top edge in text view coordinates, negative while the reply starts
        /// below it. Example: viewport 600 and top 1500 give a window of 900 to 2700.
        /// </summary>
        private void UpdateLayoutWindow() {
            var scroll = listScroll;
            if (scroll == null || PresentationSource.FromVisual(this) == null) return;
            double top;
            try {
                top = scroll.TranslatePoint(new Point(), textView).Y;
            }
            catch (InvalidOperationException) { return; }
            var viewport = ViewportHeight(scroll);
            var margin = viewport * WindowMarginScreens;
            SetLayoutWindow(top - margin, top + viewport + margin, viewport);
        }

        // The reply whole, so a short one is never measured by estimate.
        private void SetLayoutWindow(double top, double bottom, double viewport) {
            // Example: with a viewport of 600, a reply up to 3000 high gets an unbounded window.
            // The tables get the same window.
            if (textView.DocumentHeight <= viewport * WholeReplyScreens) {
                top = double.NegativeInfinity;
                bottom = double.PositiveInfinity;
            }
            textView.SetLayoutWindow((top, bottom));
            tables.SetWindow(top, bottom);
        }

        /// <summary>
        /// Width the current estimates were made for; NaN forces MeasureOverride to estimate again.
        /// </summary>
        private double estimatedWidth = double.NaN;

        // The lines outside the window are kept at this estimate, which keeps the scrollbar
        // the size of the full reply.
        private void EstimateHeights(double width) {
            // Recorded before the null check, so a missing document still counts as estimated for
            // this width.
            estimatedWidth = width;
            var document = editor.Document;
            if (document == null) {
                return;
            }
            int LineNumberAt(int offset) => document.GetLineByOffset(Math.Max(0, Math.Min(offset, document.TextLength))).LineNumber;
            var text = shownText;
            var textWidth = Math.Max(1, width - 2 * TextInset);
            var size = BaseFontSize;
            var lineHeight = textView.DefaultLineHeight;
            // Indexed by 1-based line number; LineNumberAt clamps offsets into the document, so
            // indexes stay in range.
            var code = new bool[document.LineCount + 2];
            var tableHeights = new Dictionary<int, double>();
            if (rendersMarkdown) {
                foreach (var (tableStart, _, tableEnd) in model.Tables) {
                    // A table's estimated height is tied to the line holding its first character.
                    tableHeights[LineNumberAt(tableStart)] = tables.EstimateHeight(tableEnd);
                }
                foreach (var token in model.Tokens) {
                    if (token.Kind == MDTokenKind.CodeBlock) {
                        // Range.Max − 1 is the block's last character, so the line holding it is
                        // included.
                        for (var line = LineNumberAt(token.Range.Location); line <= LineNumberAt(token.Range.Max - 1); line++) {
                            code[line] = true;
                        }
                    }
                }
            }
            var spans = new List<MarkdownStyleSpan>();
            // Width per character is 0.52 em for prose, 0.6 em in code and 1 em for wide
            // characters, scaled by the largest span size ratio. Example at size 14: 100 Latin
            // characters make 728, over a text width of 476 that is ceil(1.53) = 2 rows; a heading
            // with SizeDelta 6 has scale 20/14.
            textView.EstimateLineHeights(line => {
                if (tableHeights.TryGetValue(line.LineNumber, out var height)) return height;
                var scale = 1.0;
                if (rendersMarkdown) {
                    spans.Clear();
                    model.SpansIn(line.Offset, line.EndOffset, spans);
                    foreach (var span in spans) {
                        if (!double.IsNaN(span.SizeDelta)) {
                            scale = Math.Max(scale, (size + span.SizeDelta) / size);
                        }
                    }
                }
                var cellWidth = code[line.LineNumber] ? 0.6 : 0.52;   // monospace runs wider
                var width = 0.0;
                // Characters are read from shownText; the Min keeps the index inside it.
                for (var i = line.Offset; i < Math.Min(line.EndOffset, text.Length); i++) {
                    width += IsWideCharacter(text[i]) ? 1.0 : cellWidth;
                }
                // At least one row per line, so empty lines still take a line height.
                return Math.Max(1, Math.Ceiling(width * size * scale / textWidth)) * lineHeight * scale;
            });
        }
        #endregion

        /// <summary>
        /// Empty when nothing is selected; in Markdown mode the model turns the selected offsets
        /// into copy text, otherwise the document text of the selection is used.
        /// </summary>
        internal string SelectedMarkdown() {
            var selection = editor.TextArea.Selection;
            if (selection.IsEmpty || selection.SurroundingSegment is not ISegment segment) {
                return "";
            }
            return rendersMarkdown ? model.CopyText(segment.Offset, segment.EndOffset) : editor.Document?.GetText(segment) ?? "";
        }

        /// <summary>
        /// ThemeChanged and FontSizeChanged ignore changes while the view is not shown, so loading
        /// compares the current theme and font with those last drawn. A theme refresh already
        /// rebuilds the tables; a font change alone rebuilds them here. Then the view attaches to
        /// the list.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) {
            var fontChanged = !BaseFontSize.Equals(tablesFontSize);
            var theme = GetValue(ThemeProbeProperty);
            if (!ReferenceEquals(theme, drawnTheme)) {
                drawnTheme = theme;
                RefreshThemeBrushes();
            } else if (fontChanged) {
                RebuildTables();
                textView.Redraw();
            }
            if (fontChanged) estimatedWidth = double.NaN;   // new metrics; measured once again
            FollowList();
        }

        /// <summary>
        /// The first theme is applied once; a later change is applied now and again at Background
        /// priority, after higher-priority dispatcher work has run.
        /// </summary>
        private void ThemeChanged(DependencyPropertyChangedEventArgs e) {
            if (PresentationSource.FromVisual(this) is null || ReferenceEquals(e.NewValue, drawnTheme)) {
                return;
            }
            var initial = drawnTheme is null;
            drawnTheme = e.NewValue;
            RefreshThemeBrushes();
            if (!initial) {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)RefreshThemeBrushes);
            }
        }

        /// <summary>
        /// Emptying the cache first makes Brush read every resource again for the editor and the
        /// tables.
        /// </summary>
        private void RefreshThemeBrushes() {
            brushes.Clear();
            ApplyEditorBrushes();
            RebuildTables();
            textView.Redraw();
        }

        private void RebuildTables() {
            tables.Rebuild(model);
            tablesFontSize = BaseFontSize;
        }

        /// <summary>
        /// Does nothing until Update picks a key; a missing resource falls back to black, set on
        /// both the editor and the text view.
        /// </summary>
        private void ApplyEditorBrushes() {
            if (foregroundKey == null) {
                return;
            }
            var brush = Brush(foregroundKey) ?? Brushes.Black;
            editor.Foreground = brush;
            textView.SetValue(Control.ForegroundProperty, brush);
            editor.TextArea.SelectionBrush = Brush(SelectionBrushKey);
        }

        /// <summary>
        /// Skips while not shown or when the tables were already built at this size.
        /// </summary>
        private void FontSizeChanged(DependencyPropertyChangedEventArgs e) {
            if (PresentationSource.FromVisual(this) is null || BaseFontSize.Equals(tablesFontSize)) {
                return;
            }
            RebuildTables();
            textView.Redraw();
            estimatedWidth = double.NaN;   // a cached height may now be too big or too small
        }

        /// <summary>
        /// Errors use the error accent and a 12-point monospace font; Markdown renders only when
        /// finished and not an error. While a reply streams, plain text goes straight to SetText.
        /// Once the mode or text changes in Markdown, the tables are cleared and the model is
        /// rebuilt from the full text. Example: IsFinished turning true with unchanged text keeps
        /// the document and builds the model once. ContentChanged fires before any document change.
        /// </summary>
        private void Update() {
            var text = Text ?? "";
            var error = IsError;
            var markdown = IsFinished && !error;
            var key = error ? "LegacyErrorAccentBrush" : "CommonTextBrush";
            if (key != foregroundKey) {
                foregroundKey = key;
                ApplyEditorBrushes();
                if (error) {
                    editor.FontFamily = MonoFontFamily;
                    editor.FontSize = ErrorFontSize;
                } else {
                    editor.ClearValue(Control.FontFamilyProperty);
                    editor.ClearValue(Control.FontSizeProperty);
                }
            }
            var textChanged = !string.Equals(text, shownText, StringComparison.Ordinal);
            if (!textChanged && markdown == rendersMarkdown) {
                return;
            }
            ContentChanged?.Invoke(this, EventArgs.Empty);
            if (!markdown && !rendersMarkdown) {
                SetText(text);
                return;
            }
            tables.Clear();
            if (textChanged) {
                SetText(text);
            }
            rendersMarkdown = markdown;
            // Leaving Markdown, as when a reply turns into an error, falls back to the empty
            // model.
            model = markdown ? new MarkdownRenderModel(text, UsesPostgreSqlRules) : MarkdownRenderModel.Empty;
            RebuildTables();
            textView.Redraw();
            estimatedWidth = double.NaN;
        }

        /// <summary>
        /// Appends when the new text extends the shown one, else replaces it; an empty shown text
        /// always replaces. Example: "Hel" then "Hello" inserts "lo". The undo stack is cleared so
        /// it does not keep every chunk.
        /// </summary>
        private void SetText(string text) {
            var document = editor.Document;
            if (document == null) {
                return;
            }
            if (shownText.Length > 0 && text.Length > shownText.Length && text.StartsWith(shownText, StringComparison.Ordinal)) {
                document.Insert(document.TextLength, text.Substring(shownText.Length));
            } else {
                document.Text = text;
            }
            document.UndoStack.ClearAll();
            shownText = text;
            estimatedWidth = double.NaN;
        }

        private ContextMenu ContextMenuAtPointer() {
            return tables.MenuAt(Mouse.DirectlyOver as DependencyObject) ?? CreateContextMenu();
        }

        private ContextMenu CreateContextMenu() {
            return new ContextMenu {
                Items = {
                    new MenuItem { Header = Localizer.Localized("Copy"), Command = ApplicationCommands.Copy, CommandTarget = editor.TextArea, InputGestureText = "Ctrl+C" },
                    new MenuItem { Header = ApplicationCommands.SelectAll.Text, Command = ApplicationCommands.SelectAll, CommandTarget = editor.TextArea, InputGestureText = "Ctrl+A" }
                }
            };
        }

        /// <summary>
        /// Copy is enabled by selected table rows or a text selection; Handled keeps the editor
        /// from deciding. Other commands pass through.
        /// </summary>
        void PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e) {
            if (!ReferenceEquals(e.Command, ApplicationCommands.Copy)) return;
            e.CanExecute = tables.SelectedRowsMarkdown(e.OriginalSource as DependencyObject) != null || !editor.TextArea.Selection.IsEmpty;
            e.Handled = true;
        }

        /// <summary>
        /// Table rows win over the text selection; an empty result leaves the clipboard alone.
        /// </summary>
        void PreviewExecuted(object sender, ExecutedRoutedEventArgs e) {
            if (!ReferenceEquals(e.Command, ApplicationCommands.Copy)) return;
            e.Handled = true;
            var text = tables.SelectedRowsMarkdown(e.OriginalSource as DependencyObject) ?? SelectedMarkdown();
            if (text.Length > 0) SystemService.TrySaveToClipboard(text);
        }

        /// <summary>
        /// Only http, https and mailto are opened; any other scheme is ignored.
        /// </summary>
        internal static bool CanOpenLink(Uri uri) => uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto;

        /// <summary>
        /// Maps a point to a document offset. On a line that fits on one row, a point right of its
        /// text returns null, so clicking blank space after a line ending in a link opens nothing.
        /// Checking offset − 1 too lets the position just after a link's last character count.
        /// </summary>
        string LinkAt(Point point) {
            if (!rendersMarkdown || editor.Document is not TextDocument document) return null;
            var position = textView.GetPosition(point + textView.ScrollOffset);
            if (!position.HasValue) return null;
            var offset = document.GetOffset(position.Value.Location);
            var line = textView.GetVisualLine(position.Value.Line);
            if (line == null) return null;
            var end = line.GetVisualPosition(line.VisualLength, VisualYPosition.LineTop).X - textView.ScrollOffset.X;
            if (line.TextLines.Count == 1 && point.X > end) return null;
            return model.LinkAt(offset) ?? (offset > 0 ? model.LinkAt(offset - 1) : null);
        }

        void MouseMoveOnText(object sender, MouseEventArgs e) {
            // The hand shows only with the button up, so a drag keeps the normal cursor.
            if (e.LeftButton == MouseButtonState.Released && LinkAt(e.GetPosition(textView)) != null)
                textView.Cursor = Cursors.Hand;
            else textView.ClearValue(FrameworkElement.CursorProperty);
        }

        /// <summary>
        /// Capturing sends the button up here even off the text; Handled stops the press from
        /// starting a selection.
        /// </summary>
        void PreviewMouseLeftButtonDownOnText(object sender, MouseButtonEventArgs e) {
            mouseDownPoint = e.GetPosition(textView);
            pressedLink = null;
            // Only a plain click opens the link.
            if (Keyboard.Modifiers != ModifierKeys.None || e.ClickCount != 1) return;
            if (LinkAt(mouseDownPoint) is not string url) return;
            pressedLink = url;
            textView.CaptureMouse();
            e.Handled = true;
        }

        void PreviewMouseLeftButtonUpOnText(object sender, MouseButtonEventArgs e) {
            if (pressedLink is not string url) return;
            pressedLink = null;
            var point = e.GetPosition(textView);
            // The capture is released before activation: the target window may open a modal dialog.
            if (textView.IsMouseCaptured) textView.ReleaseMouseCapture();
            e.Handled = true;

            // A click that moved is a selection drag, not a click on the link.
            if ((point - mouseDownPoint).Length > 3 ||
                LinkAt(point) != url) return;
            // The URL must parse as an absolute URI with an allowed scheme after trimming.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || !CanOpenLink(uri)) return;
            try {
                // The shell opens the URI with its default handler; listed failures are logged.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            } catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is IOException) {
                AppDelegate.Logger("Open link error: " + ex.Message);
            }
        }

        // Wheel input goes to the chat list; Shift+wheel over a table stays with the table.
        private void ForwardMouseWheel(object sender, MouseWheelEventArgs e) {
            // Already handled or zero-delta events are left alone.
            if (e.Handled || e.Delta == 0) return;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && tables.Contains(e.OriginalSource as DependencyObject)) return;
            var scroll = ListScrollViewer();
            if (scroll == null) return;
            e.Handled = true;
            // A new event with the same delta is raised on the ScrollViewer itself, with this view
            // as its source.
            scroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {
                RoutedEvent = MouseWheelEvent,
                Source = this
            });
        }

        /// <summary>
        /// Blank code is ignored; the WorkspaceWindow holding this view is preferred, else the
        /// active one, and with neither nothing runs.
        /// </summary>
        internal void RunCode(string code) {
            if (string.IsNullOrWhiteSpace(code)) {
                return;
            }
            var window = Window.GetWindow(this) as WorkspaceWindow ?? Application.Current.Windows.OfType<WorkspaceWindow>().FirstOrDefault(window => window.IsActive);
            window?.InsertAndRunQuery(code);
        }
    }
}
