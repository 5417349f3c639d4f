/*
 * Builds the header strip of a document tree view, a shared colour palette for the tree and
 * editors, and per-database policies that decide which fields are editable and how edits are
 * captured and saved. The header puts an icon toggle in an auto-width column and a search box in
 * the remaining column, debounces typing into SearchChanged, and repaints from
 * DocumentViewPalette.Current whenever ReloadTheme runs. The palette is rebuilt only when the
 * theme name, the dark flag or one of four settings colours changes. DocumentViewPolicy.For picks
 * a policy by the database object's runtime type. The Mongo policy merges per-row extra columns
 * into the grid, snapshots a row's values together with a shape revision, and later compares that
 * revision to tell whether the snapshot still matches the row.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument;

/// <summary>
/// The strip above a document view's tree: a toggle that asks to expand or
/// collapse every node, and a search box.
/// </summary>
internal sealed class DocumentViewHeader : Grid
{
    /// <summary>
    /// Fixed height of the strip; the constructor also assigns it to the grid's own Height.
    /// </summary>
    internal const double StripHeight = 40;

    /// <summary>
    /// Both icons are parsed once and shared by every header; SetExpanded swaps between them,
    /// showing CollapseIcon while expanded.
    /// </summary>
    private static readonly Geometry CollapseIcon = Geometry.Parse(
        "M7,0 V4.6 M4.6,2.4 L7,4.8 L9.4,2.4 " +
        "M1.6,6.6 H12.4 A1.4,1.4 0 0 1 12.4,9.4 H1.6 A1.4,1.4 0 0 1 1.6,6.6 Z " +
        "M7,16 V11.4 M4.6,13.6 L7,11.2 L9.4,13.6");
    private static readonly Geometry ExpandIcon = Geometry.Parse(
        "M5,4.4 H2.6 A1.2,1.2 0 0 0 1.4,5.6 V10.4 A1.2,1.2 0 0 0 2.6,11.6 H5 " +
        "M9,4.4 H11.4 A1.2,1.2 0 0 1 12.6,5.6 V10.4 A1.2,1.2 0 0 1 11.4,11.6 H9 " +
        "M7,7 V0.6 M4.6,3 L7,0.6 L9.4,3 M7,9 V15.4 M4.6,13 L7,15.4 L9.4,13");
    /// <summary>
    /// Not focusable, so clicking the toggle leaves keyboard focus where it was, for example in the
    /// search box.
    /// </summary>
    private readonly Button Toggle = new Button
    {
        Width = 24,
        Height = 24,
        Margin = new Thickness(8, 0, 0, 0),
        Focusable = false,
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Cursor = Cursors.Arrow,
    };
    /// <summary>
    /// Stretch None draws the geometry at its own coordinates inside the 14 by 16 box instead of
    /// scaling it to fit.
    /// </summary>
    private readonly Path ToggleIcon = new Path
    {
        Width = 14,
        Height = 16,
        StrokeThickness = 1.3,
        Stretch = Stretch.None,
        StrokeLineJoin = PenLineJoin.Round,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
    };
    internal TextBox Search { get; } = new TextBox
    {
        Height = 26,
        Margin = new Thickness(4, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.NoWrap,
    };
    private readonly Border Separator = new Border
    {
        Height = 1,
        VerticalAlignment = VerticalAlignment.Bottom,
    };
    /// <summary>
    /// One timer per header; each keystroke restarts it, and it stops itself on its first tick.
    /// </summary>
    private readonly DispatcherTimer Delay;
    /// <summary>
    /// Last palette applied; SetExpanded reads stroke colours from it, so ReloadTheme refreshes it
    /// before calling SetExpanded.
    /// </summary>
    private DocumentViewPalette palette = DocumentViewPalette.Current;

    /// <summary>
    /// Changed only through SetExpanded; a click on the toggle raises ToggleClicked but leaves this
    /// value and the icon as they were.
    /// </summary>
    internal bool IsExpanded { get; private set; }
    /// <summary>Raised when the toggle button is clicked.</summary>
    internal event EventHandler ToggleClicked;
    /// <summary>Debounced, so subscribers rebuild once per pause.</summary>
    internal event EventHandler SearchChanged;
    internal string Query => Search.Text;

    /// <summary>
    /// The expanded flag is stored here, but the icon, stroke and tooltip are set only when
    /// ReloadTheme calls SetExpanded at the end.
    /// </summary>
    internal DocumentViewHeader(bool expanded)
    {
        Height = StripHeight;
        IsExpanded = expanded;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition());

        Toggle.Content = ToggleIcon;
        Toggle.Template = FlatTemplate();
        Toggle.Click += (_, _) => ToggleClicked?.Invoke(this, EventArgs.Empty);
        Children.Add(Toggle);

        Search.SetResourceReference(StyleProperty, "SearchTextBoxStyle");
        TextBoxHooks.SetIsClearButtonEnabled(Search, true);
        TextBoxHooks.SetIsMagnifyIconVisible(Search, true);
        Search.SetResourceReference(TextBoxHooks.PlaceholderProperty, "Mongo_tree_search_placeholder");
        SetColumn(Search, 1);
        Children.Add(Search);

        SetColumnSpan(Separator, 2);
        Children.Add(Separator);

        // Bound to this element's dispatcher at Background priority, so the tick runs on the UI
        // thread after pending higher-priority work.
        Delay = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        Delay.Tick += (_, _) =>
        {
            // Stopping here makes the timer one-shot: a pause in typing produces one
            // SearchChanged, not one every 250 ms.
            Delay.Stop();
            SearchChanged?.Invoke(this, EventArgs.Empty);
        };
        Search.TextChanged += (_, _) =>
        {
            // Stopping and then starting resets the 250 ms wait. Typing "a" and then "b" 100 ms
            // apart gives a single SearchChanged about 250 ms after "b".
            Delay.Stop();
            // Clearing the search takes effect at once.
            if (Search.Text.Length == 0)
            {
                SearchChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            Delay.Start();
        };
        // Applies the colours and, through SetExpanded, the initial icon; without this call the
        // toggle would have no geometry.
        ReloadTheme();
    }

    /// <summary>
    /// Sets the icon, stroke and localized tooltip together so they always match IsExpanded.
    /// Expanded shows the collapse icon in the accent colour; collapsed shows the expand icon in
    /// the ruler colour.
    /// </summary>
    internal void SetExpanded(bool expanded)
    {
        IsExpanded = expanded;
        ToggleIcon.Data = expanded ? CollapseIcon : ExpandIcon;
        ToggleIcon.Stroke = expanded ? palette.Accent : palette.Ruler;
        Toggle.ToolTip = Localizer.Localized(expanded ? "Collapse_all" : "Expand_all");
    }

    /// <summary>
    /// SelectAll after Focus lets the next keystroke replace the previous query instead of
    /// appending to it.
    /// </summary>
    internal void FocusSearch()
    {
        Search.Focus();
        Search.SelectAll();
    }

    internal void ReloadTheme()
    {
        // Read again so a theme switch since construction takes effect; Current returns the same
        // cached instance if nothing changed.
        palette = DocumentViewPalette.Current;
        Background = palette.Body;
        Separator.Background = palette.CardBorder;
        Search.Background = palette.Card;
        Search.BorderBrush = palette.CardBorder;
        // Stored in the search box's own resources, so lookups of this key from within the box
        // find this brush before one defined higher up.
        Search.Resources["SecondaryTextBrush"] = palette.Placeholder;
        // Re-applies the icon stroke from the new palette while keeping the current expanded
        // state.
        SetExpanded(IsExpanded);
    }

    /// <summary>
    /// Stops any pending debounce tick and drops all subscribers, so no SearchChanged or
    /// ToggleClicked is delivered after this call.
    /// </summary>
    internal void CleanUp()
    {
        Delay.Stop();
        ToggleClicked = null;
        SearchChanged = null;
    }

    /// <summary>
    /// The template is only a transparent Border around a centred ContentPresenter, so the button
    /// has no hover, pressed or focus visuals of its own.
    /// </summary>
    private static ControlTemplate FlatTemplate()
    {
        // An unthemed Button draws the system blue hover and pressed states.
        ControlTemplate template = new ControlTemplate(typeof(Button));
        FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        return template;
    }
}

/// <summary>The tree's and the editors' shared colours.</summary>
internal sealed class DocumentViewPalette
{
    /// <summary>
    /// Light when the theme is not dark, Slate for the one named dark theme, and Dark for any other
    /// dark theme.
    /// </summary>
    internal enum Appearance { Light, Dark, Slate }
    // The dark theme that gets the slate palette; every other dark theme is dark.
    private const string SlateTheme = "builtin:silver-dark";

    /// <summary>
    /// A single process-wide cache, keyed by the signature string held in cachedTheme.
    /// </summary>
    private static DocumentViewPalette cached;
    private static string cachedTheme;

    internal Brush Body { get; }
    internal Brush Card { get; }
    internal Brush CardBorder { get; }
    internal Brush Accent { get; }
    internal Brush Placeholder { get; }
    internal Brush Ruler { get; }
    internal Brush RootChevron { get; }
    internal Brush TreeChevron { get; }
    internal Brush Selection { get; }
    internal Brush InactiveSelection { get; }
    internal Brush InactiveSelectionText { get; }
    internal Brush ObjectGlyph { get; }
    internal Brush ArrayGlyph { get; }
    internal Brush Null { get; }
    internal Brush SegmentBackground { get; }
    internal Brush SegmentSelected { get; }
    internal Brush SegmentText { get; }
    internal Brush String { get; }
    internal Brush Number { get; }
    internal Brush Text { get; }
    internal Brush Key { get; }

    /// <summary>Cached until the theme or one of the four JSON colours
    /// changes, so a scrolling repaint makes no brush.</summary>
    internal static DocumentViewPalette Current
    {
        get
        {
            // The signature joins the theme name, the dark flag and the four settings colours, for
            // example the name, "|True|" and then four hex strings. A difference in any part
            // yields a new palette.
            string signature = TPTheme.GetThemeName(TPTheme.Current) + "|"
                + TPTheme.IsDarkTheme() + "|" + Signature();
            if (cached == null || cachedTheme != signature)
            {
                cached = new DocumentViewPalette(Resolve());
                cachedTheme = signature;
            }
            return cached;
        }
    }

    private DocumentViewPalette(Appearance appearance)
    {
        // Slate shares the dark value wherever a property has only two choices. Accent and the
        // glyph and Null brushes are the same in every appearance.
        bool light = appearance == Appearance.Light;
        bool slate = appearance == Appearance.Slate;
        Body = Brush(light ? "#FFFFFF" : slate ? "#282C34" : "#242424");
        Card = Brush(light ? "#FAFAFA" : slate ? "#2F343F" : "#2F2E2D");
        CardBorder = Brush(light ? "#DADADA" : slate ? "#343B44" : "#3E3E3E");
        Accent = Brush("#007AFF");
        Placeholder = Brush(light ? "#7E7E7E" : slate ? "#A2A4A9" : "#A1A1A1");
        Ruler = Brush(light ? "#9A9A9A" : "#7E7E7E");
        RootChevron = Brush(light ? "#FF8D29" : "#FF922F");
        TreeChevron = Brush(light ? "#7F7F7F" : slate ? "#9FA0A3" : "#9C9C9C");
        Selection = Brush(light ? "#1363E1" : "#1758D2");
        InactiveSelection = Brush(light ? "#DCDCDC" : "#454545");
        InactiveSelectionText = Brush(light ? "#242424" : "#FFFFFF");
        ObjectGlyph = Brush("#61A9EF");
        ArrayGlyph = Brush("#4DDB56");
        Null = Brush("#529BD8");
        SegmentBackground = Brush(light ? "#EDECEC" : slate ? "#373C43" : "#343434");
        SegmentSelected = Brush(light ? "#0677F9" : "#157DFF");
        SegmentText = Brush(light ? "#242424" : slate ? "#E1E1E3" : "#E0E0E0");
        // The last four brushes come from user settings rather than from the appearance, which is
        // why Signature includes those colours.
        var s = AppDelegate.AppSetting;
        String = Frozen(s.GetThemeColorFor(ColorKeys.EditorDoubleQuotedText));
        Number = Frozen(s.GetThemeColorFor(ColorKeys.EditorNumberText));
        Text = Frozen(s.GetThemeColorFor(ColorKeys.EditorText));
        Key = Frozen(s.GetThemeColorFor(ColorKeys.JSONKeyText));
    }

    private static Appearance Resolve()
    {
        // A non-dark theme is Light whatever its name. The name check is ordinal, so the case must
        // match exactly.
        if (!TPTheme.IsDarkTheme()) return Appearance.Light;
        return string.Equals(TPTheme.GetThemeName(TPTheme.Current), SlateTheme, StringComparison.Ordinal)
            ? Appearance.Slate : Appearance.Dark;
    }

    private static string Signature()
    {
        var s = AppDelegate.AppSetting;
        // Each colour becomes a hex string, and the four strings are concatenated with no
        // separator.
        string Argb(ColorKeys key) => ColorUtils.ToHexString(s.GetThemeColorFor(key), true);
        return Argb(ColorKeys.EditorDoubleQuotedText) + Argb(ColorKeys.EditorNumberText)
            + Argb(ColorKeys.EditorText) + Argb(ColorKeys.JSONKeyText);
    }

    /// <summary>
    /// Parses a "#RRGGBB" string and returns it frozen.
    /// </summary>
    private static Brush Brush(string hex)
        => Frozen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)));

    private static Brush Frozen(SolidColorBrush brush)
    {
        // A frozen brush is reused; otherwise a copy is frozen, so the brush handed in stays
        // unfrozen for its owner. Frozen brushes can be shared across threads and need no change
        // tracking.
        SolidColorBrush fresh = brush.IsFrozen ? brush : brush.CloneCurrentValue();
        if (!fresh.IsFrozen) fresh.Freeze();
        return fresh;
    }
}

/// <summary>
/// Keeps a document view's renderer and editing vocabulary common while its
/// save path follows the database model.
/// </summary>
internal abstract class DocumentViewPolicy
{
    internal static readonly DocumentViewPolicy Mongo = new MongoDocumentViewPolicy();
    internal static readonly DocumentViewPolicy ElasticSearch = new ElasticDocumentViewPolicy();

    /// <summary>
    /// Chosen by runtime type; any other database gives null, so callers must handle a missing
    /// policy.
    /// </summary>
    internal static DocumentViewPolicy For(MelsaVel.Source.Drivers.SQL.Protocols.DatabaseInterface database)
    {
        return database is MelsaVel.Source.Drivers.Mongo.MGDatabase ? Mongo
            : database is MelsaVel.Source.Drivers.ElasticSearch.ESDatabase ? ElasticSearch
            : null;
    }

    internal abstract bool IsReadOnly(string field);
    internal abstract bool SavesKeyChanges { get; }
    internal virtual MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface[] Columns(
        System.Collections.Generic.IReadOnlyList<MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface> grid,
        System.Collections.Generic.IReadOnlyList<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface> rows)
    {
        // By default the grid's columns are kept as they are, in a fresh array.
        return System.Linq.Enumerable.ToArray(grid);
    }
    internal abstract bool TryCapture(MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface row,
        MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface[] columns,
        MongoProjectedValue[] values, out long revision,
        out MelsaVel.Source.Drivers.Mongo.MongoCellState identity);
    internal abstract bool IsCurrent(MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface row, long revision);
    internal abstract bool CanApply(System.Collections.Generic.IReadOnlyList<MongoPreparedEdit> edits);
    internal abstract bool ApplyPreparedBatch(MelsaVel.Source.Service.DatabaseService database,
        System.Collections.Generic.IReadOnlyList<MongoPreparedEdit> edits);
}

internal sealed class MongoDocumentViewPolicy : DocumentViewPolicy
{
    /// <summary>
    /// Case-sensitive: only the exact field name "_id" is read-only.
    /// </summary>
    internal override bool IsReadOnly(string field) => field == "_id";
    internal override bool SavesKeyChanges => true;

    internal override MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface[] Columns(
        System.Collections.Generic.IReadOnlyList<MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface> grid,
        System.Collections.Generic.IReadOnlyList<MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface> rows)
    {
        // Names already in the grid, compared ordinally, so "Name" and "name" count as distinct.
        var names = new System.Collections.Generic.HashSet<string>(
            System.Linq.Enumerable.Select(grid, (MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface c) => c.Name),
            System.StringComparer.Ordinal);
        var extras = System.Linq.Enumerable.ToList(grid);
        // Each row's negative-index columns are added in descending index order, -1 before -2, and
        // the first column seen with a given name wins. Grid {_id, name}, row one {-1 age, -2
        // tags} and row two {-1 age, -2 city} give _id, name, age, tags, city.
        foreach (MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface row in rows)
            foreach (MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface column in System.Linq.Enumerable.OrderByDescending(
                System.Linq.Enumerable.Where(row.AllColumns, (MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface c)
                    => c.Index < 0), (MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface c) => c.Index))
                if (names.Add(column.Name)) extras.Add(column);
        return extras.ToArray();
    }

    internal override bool TryCapture(MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface row,
        MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface[] columns,
        MongoProjectedValue[] values, out long revision,
        out MelsaVel.Source.Drivers.Mongo.MongoCellState identity)
    {
        // The outputs are reset first, so a false return leaves revision 0 and no identity.
        revision = 0;
        identity = null;
        // A row still to be inserted may have no shape yet; an empty kind map is attached so it
        // can be captured like any other row.
        if (row.WillInsert && !MelsaVel.Source.Drivers.Mongo.MongoDocumentShape.TryGet(row, out _))
            MelsaVel.Source.Drivers.Mongo.MongoDocumentShape.Attach(row,
                new System.Collections.Generic.Dictionary<int, MelsaVel.Source.Drivers.Mongo.MongoValueKind>());
        // A row that is neither shaped nor new cannot be captured.
        if (!MelsaVel.Source.Drivers.Mongo.MongoDocumentShape.TryGet(row, out MelsaVel.Source.Drivers.Mongo.MongoDocumentShape shape)) return false;
        for (int i = 0; i < columns.Length; i++)
        {
            // A negative-index column is resolved through the shape. A grid column is swapped for
            // the row's own same-named field when one exists. values must be at least as long as
            // columns.
            MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface field = columns[i].Index < 0
                ? MelsaVel.Source.Drivers.Mongo.MongoDocumentShape.ResolveColumn(row, columns[i])
                : OwnField(row, columns[i]) ?? columns[i];
            // A column that resolves to nothing is captured as a Missing value rather than
            // skipped, which keeps values aligned index by index with columns.
            values[i] = new MongoProjectedValue(field == null
                ? new MelsaVel.Source.Drivers.Mongo.MongoCellState(MelsaVel.Source.Drivers.Mongo.MongoValueKind.Missing, null, null,
                    MelsaVel.Source.Drivers.Mongo.MongoEditSource.LegacyTextEdit, true, false, false)
                : shape.Effective(row, field));
        }
        MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface id = System.Linq.Enumerable.FirstOrDefault(
            row.AllColumns, (MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface c) => c.Name == "_id");
        // Identity is the _id baseline kind and raw value. It stays null when the row has no _id
        // column or its baseline is Missing, for example a new document without an id.
        identity = id == null || shape.BaselineKind(id.Index) == MelsaVel.Source.Drivers.Mongo.MongoValueKind.Missing
            ? null : new MelsaVel.Source.Drivers.Mongo.MongoCellState(shape.BaselineKind(id.Index), row.Raw(id.Index), null,
                MelsaVel.Source.Drivers.Mongo.MongoEditSource.LegacyTextEdit, true, false, false);
        // Recorded so IsCurrent can later report whether the shape changed since this capture.
        revision = shape.Revision;
        return true;
    }

    /// <summary>The row's column with a negative index and the same name.</summary>
    internal static MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface OwnField(
        MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface row, MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface column)
    {
        return System.Linq.Enumerable.FirstOrDefault(row.AllColumns, (MelsaVel.Source.Drivers.SQL.Interfaces.ColumnInterface c)
            => c.Index < 0 && c.Name == column.Name);
    }

    /// <summary>
    /// False when the row has lost its shape or its revision has moved on, meaning values captured
    /// earlier no longer match the row.
    /// </summary>
    internal override bool IsCurrent(MelsaVel.Source.Drivers.SQL.Interfaces.RowInterface row, long revision)
    {
        return MelsaVel.Source.Drivers.Mongo.MongoDocumentShape.TryGet(row, out MelsaVel.Source.Drivers.Mongo.MongoDocumentShape shape)
            && shape.Revision == revision;
    }

    internal override bool CanApply(System.Collections.Generic.IReadOnlyList<MongoPreparedEdit> edits)
    {
        return MongoEditCoordinator.CanApplyMongo(edits);
    }

    internal override bool ApplyPreparedBatch(MelsaVel.Source.Service.DatabaseService database,
        System.Collections.Generic.IReadOnlyList<MongoPreparedEdit> edits)
    {
        return MongoEditCoordinator.ApplyMongoBatch(database, edits);
    }
}
