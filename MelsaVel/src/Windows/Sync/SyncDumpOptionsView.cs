/*
 * Builds a card that edits one database's dump options for the given engine: engine-specific
 * switches and combos, a flag menu, a list of chosen named flags, and an optional token field for
 * flags typed by hand. Each edit changes the held options in place and calls Save, which passes a
 * clone and the current scope to the changed callback. Fill rebuilds the whole card and resets the
 * field's state, while ShowFlags and ShowTypedFlags refresh only the flag list and the field's
 * tokens. The stored flags are shown in two places: flags that SyncDumpFlag.Named recognizes go to
 * the list, the others go to the field, and SaveTypedFlags joins the two back together. Several
 * rebuilds are deferred through SyncMain.Async so that they never run inside a handler of a
 * control they would replace.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows.Schedules;
using MelsaVel.Source.Windows.Workspace.Control;

using Grid = System.Windows.Controls.Grid;

namespace MelsaVel.Source.Windows.Sync;

// Dump options popup: the engine options, the chosen flags, and a field for typing flags manually.
// Apply to applies the options to this database only or to all databases.
internal sealed class SyncDumpOptionsView : Border
{
    /// <summary>
    /// Chooses which controls Fill shows, and is passed to every SyncDumpFlag and options.Flags
    /// call; database is used only in the title.
    /// </summary>
    private readonly SyncEngine engine;
    private readonly string database;
    private readonly StackPanel stack = new StackPanel { Width = 380 };
    /// <summary>
    /// Changed in place by every handler, and replaced as a whole when the scope switches to all
    /// databases.
    /// </summary>
    private SyncDumpOptions options;
    /// <summary>
    /// True when the options apply to this database only, which is index 1 of the Apply to combo.
    /// </summary>
    private bool isOwn;
    private readonly Func<SyncDumpOptions> everyDatabase;   // Called when switching to all databases
    private readonly Action<SyncDumpOptions, bool> changed; // Callback: changed(options, isOwn)

    /// <summary>
    /// Null until Fill has run, and ShowFlags does nothing while it is null.
    /// </summary>
    private StackPanel flagsList;
    /// <summary>
    /// Keeps the field in place across Fill even when there are no typed flags yet; switching scope
    /// clears it.
    /// </summary>
    private bool showsManualEntry;
    private TokenField manualField;
    private TextBlock manualPlaceholder;
    /// <summary>
    /// Tells tokens already accepted apart from newly typed text in ManualFieldChanged, and lets
    /// ShowTypedFlags skip rewriting an unchanged field.
    /// </summary>
    private List<string> fieldFlags = new List<string>();   // The flag tokens currently shown in the field
    /// <summary>
    /// Set while SetFieldTokens rewrites the tokens, so ManualFieldChanged and CommitManualText
    /// ignore the events that rewrite raises.
    /// </summary>
    private bool isFillingField;
    /// <summary>
    /// Kept across Fill so a rebuilt field shows the same hint; an empty text collapses the label.
    /// </summary>
    private string manualMessage = "";
    private TextBlock manualMessageLabel;
    // The field grows with its content up to 160, then scrolls inside
    private const double FieldMinHeight = 80;
    private const double FieldMaxHeight = 160;
    // Combos and the flags button share this width
    private const double ControlWidth = 200;

    public SyncDumpOptionsView(SyncEngine engine, string database, SyncDumpOptions options, bool isOwn,
        Func<SyncDumpOptions> everyDatabase, Action<SyncDumpOptions, bool> changed)
    {
        this.engine = engine;
        this.database = database;
        this.options = options;
        this.isOwn = isOwn;
        this.everyDatabase = everyDatabase;
        this.changed = changed;

        // A card resting on the window background: only the border and shadow tell it apart from it
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(16, 14, 16, 14);
        Margin = new Thickness(4, 0, 8, 8);
        SetResourceReference(BackgroundProperty, "ControlBackgroundColorBrush");
        SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
        Effect = new DropShadowEffect { BlurRadius = 10, Opacity = 0.25, ShadowDepth = 2 };
        Child = stack;
        // Runs after every field is set, because Fill reads the engine, options and isOwn.
        Fill();

        // The field is gone by the time this popup closes, so the popup commits its pending text on close
        Unloaded += (_, _) => CommitManualText();
    }

    /// <summary>
    /// Clears and recreates every child from the current state. It runs once from the constructor,
    /// after a scope change and when the manual field is first asked for.
    /// </summary>
    private void Fill()
    {
        stack.Children.Clear();
        var title = Label(string.Format(Localizer.Localized("Sync_dump_options_for"), database));
        title.FontWeight = FontWeights.SemiBold;
        title.FontSize = 13;
        title.TextTrimming = TextTrimming.CharacterEllipsis;  // A long database name must not widen the popup
        title.Margin = new Thickness(0, 0, 0, 10);
        stack.Children.Add(title);

        if (engine == SyncEngine.PostgreSQL)
        {
            // pg_dump gets only the compression option
            var compressToggle = Switch(options.Compresses, value => { options.Compresses = value; Save(); });
            stack.Children.Add(Row(Localizer.Localized("Sync_compression"), Localizer.Localized("Sync_compression_detail"), compressToggle));
        }
        else
        {
            var locking = Popup(new [] { Localizer.Localized("Sync_locking_snapshot"), Localizer.Localized("Sync_locking_tables"), Localizer.Localized("Sync_locking_all_tables") }, (int)options.Locking, index => {
                // Clamps the combo index to the three modes, so a cleared selection (-1) becomes
                // 0, the first mode.
                options.Locking = (SyncDumpOptions.LockingMode)Math.Max(0, Math.Min(2, index));
                Save();
            });
            stack.Children.Add(Row(Localizer.Localized("Sync_locking"), Localizer.Localized("Sync_locking_detail"), locking));
            stack.Children.Add(Row(Localizer.Localized("Sync_routines_and_triggers"), null,
                Switch(options.IncludesRoutinesAndTriggers, value => { options.IncludesRoutinesAndTriggers = value; Save(); })));
            stack.Children.Add(Row(Localizer.Localized("Sync_events"), null,
                Switch(options.IncludesEvents, value => { options.IncludesEvents = value; Save(); })));
            stack.Children.Add(Row(Localizer.Localized("Sync_binary_as_hex"), null,
                Switch(options.HexBlob, value => { options.HexBlob = value; Save(); })));
            stack.Children.Add(Row(Localizer.Localized("Sync_compression"), Localizer.Localized("Sync_compress_transfers_detail"),
                Switch(options.CompressesTransfers, value => { options.CompressesTransfers = value; Save(); })));
        }

        var flagsButton = new Button { Content = Localizer.Localized("Sync_choose_dots"), Width = ControlWidth, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 2, 8, 2) };
        flagsButton.Click += (_, _) => { ShowFlagsMenu(flagsButton); };
        stack.Children.Add(Row(Localizer.Localized("Sync_flags"), null, flagsButton));

        // The typed flags are read before the field references are dropped. A discarded field then
        // sees field != manualField in its handlers and does nothing.
        var typed = TypedFlags();
        manualField = null;
        manualPlaceholder = null;
        manualMessageLabel = null;
        fieldFlags = new List<string>();
        // The field appears only when the user asked for it or when unnamed flags are already
        // stored.
        if (showsManualEntry || typed.Count > 0) AddManualEntry(typed);
        // Added after the field, so the named flags are listed below it.
        flagsList = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        stack.Children.Add(flagsList);

        var apply = Popup(new [] { Localizer.Localized("Sync_all_databases"), Localizer.Localized("Sync_this_database") }, isOwn ? 1 : 0, index => {
            var own = index == 1;
            // Picking the scope that is already chosen saves nothing.
            if (own == isOwn) return;
            isOwn = own;
            showsManualEntry = false;
            manualMessage = "";
            // Switching to this database keeps the current values as its own copy. Switching to
            // all databases replaces them with the global options.
            if (!own) options = everyDatabase();   // This database now follows the global options too
            Save();
            SyncMain.Async(Fill);   // Rebuild outside the combo's own SelectionChanged
        });
        stack.Children.Add(Row(Localizer.Localized("Sync_apply_to"), null, apply));

        ShowFlags();
    }

    // The engine's flags: the common ones first, the others in a submenu, then Add flag manually and See all flags
    private void ShowFlagsMenu(FrameworkElement button)
    {
        var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
        // A snapshot taken when the menu opens. Each item's checkmark and toggle direction come
        // from it, and the menu closes on click.
        var chosen = options.Flags(engine);
        var flags = SyncDumpFlag.List(engine);
        foreach (var flag in flags.Where(flag => flag.IsCommon))
            menu.Items.Add(Item(flag, chosen));
        menu.Items.Add(new Separator());
        var other = new MenuItem { Header = Localizer.Localized("Sync_other_flags") };
        foreach (var flag in flags.Where(flag => !flag.IsCommon))
            other.Items.Add(Item(flag, chosen));
        menu.Items.Add(other);
        menu.Items.Add(new Separator());
        var manual = new MenuItem { Header = Localizer.Localized("Sync_add_flag_manually") };
        manual.Click += (_, _) => { ShowManualEntry(); };
        menu.Items.Add(manual);
        var documentation = new MenuItem { Header = Localizer.Localized("Sync_see_all_flags") };
        documentation.Click += (_, _) => { OpenFlagsDocumentation(); };
        menu.Items.Add(documentation);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds a checkable item with the flag in a monospace font over its summary. Height NaN lets
    /// the two-line header set its own height.
    /// </summary>
    private MenuItem Item(SyncDumpFlag flag, List<string> chosen)
    {
        // A flag that doesn't restore is marked as files only
        string summary = flag.Restores ? flag.Summary : flag.Summary + " - " + Localizer.Localized("Sync_files_only");
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = flag.Flag, FontFamily = new FontFamily("Consolas") });
        var summaryText = new TextBlock { Text = summary, FontSize = 11 };
        summaryText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        header.Children.Add(summaryText);
        var item = new MenuItem {
            Header = header,
            IsCheckable = true,
            IsChecked = chosen.Contains(flag.Flag),
            StaysOpenOnClick = false,
            Height = double.NaN
        };
        item.Click += (_, _) => {
            // Toggles against the snapshot but applies the change to the current flag list. The
            // field is refreshed too, and ShowTypedFlags returns early when its tokens are
            // unchanged.
            var flags = SyncDumpFlag.Choose(flag.Flag, !chosen.Contains(flag.Flag), options.Flags(engine), engine);
            options.SetFlags(flags, engine);
            Save();
            ShowFlags();
            ShowTypedFlags();
        };
        return item;
    }

    /// <summary>
    /// Each line break ends a token, so every line becomes one flag. fieldFlags takes the same list
    /// instance that was passed in.
    /// </summary>
    private void AddManualEntry(List<string> flags)
    {
        var field = new TokenField
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            MinHeight = FieldMinHeight,
            MaxHeight = FieldMaxHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            TokenSeparators = new List<string> { "\n", "\r", "\r\n" },
            Document = new FlowDocument(new Paragraph(new Run()))
        };
        field.SetResourceReference(TokenField.TokenTemplateProperty, "TokenTemplate");
        field.SetResourceReference(Control.BorderBrushProperty, "ControlBorderColorBrush");
        field.SetResourceReference(Control.ForegroundProperty, "ControlForegroundColorBrush");
        field.SetResourceReference(TextBoxBase.CaretBrushProperty, "ControlForegroundColorBrush");
        AutomationProperties.SetName(field, Localizer.Localized("Sync_add_flag_manually"));
        field.AddTokens(flags);
        fieldFlags = flags;
        field.TokenFieldChanged += ManualFieldChanged;
        field.TextChanged += (_, _) => { ShowManualPlaceholder(); };
        // Pending text is committed when focus leaves the field
        field.LostKeyboardFocus += (_, _) => {
            // Only the current field commits, because a field that Fill discarded may still lose
            // focus afterwards.
            if (field == manualField) CommitManualText();
        };
        manualField = field;
        // The placeholder sits over the field in the same Grid cell. IsHitTestVisible false lets
        // clicks pass through to the field.
        var placeholder = new TextBlock {
            Text = engine.IsMySQLFamily() ? "--ignore-table=db.logs" : "--exclude-table=logs",
            FontFamily = field.FontFamily,
            FontSize = field.FontSize,
            Margin = new Thickness(7, 5, 7, 0),
            IsHitTestVisible = false
        };
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        manualPlaceholder = placeholder;
        // This local named stack shadows the field, which is why the card's panel is reached
        // through this.stack.
        var stack = new Grid();
        stack.Children.Add(field);
        stack.Children.Add(placeholder);
        this.stack.Children.Add(stack);
        var message = new TextBlock {
            Text = manualMessage,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 6)
        };
        message.SetResourceReference(TextBlock.ForegroundProperty, "NoticeErrorColorBrush");
        manualMessageLabel = message;
        this.stack.Children.Add(message);
        ShowManualMessage();
        ShowManualPlaceholder();
    }

    /// <summary>
    /// Deferred so that it runs after the menu item's click has finished. Fill runs only when no
    /// field exists yet, and then focus and the caret go to the end of the field.
    /// </summary>
    private void ShowManualEntry()
    {
        showsManualEntry = true;
        SyncMain.Async(() =>
        {
            if (manualField == null)
            {
                manualMessage = "";
                Fill();   // Shows the field
            }

            if (manualField != null)
            {
                manualField.Focus();
                Keyboard.Focus(manualField);
                manualField.CaretPosition = manualField.Document.ContentEnd;
            }
        });
    }

    /// <summary>
    /// The stored flags that SyncDumpFlag.Named does not know, in stored order. For example, if a
    /// list holds one named flag and "--ignore-table=db.logs" and only the first is named, the
    /// result is just the second.
    /// </summary>
    private List<string> TypedFlags() => options.Flags(engine).Where(flag => SyncDumpFlag.Named(flag, engine) == null).ToList();

    private void SaveTypedFlags()
    {
        // Writes the named flags first and the field's tokens after them, so unnamed flags always
        // follow the named ones in the stored list.
        options.SetFlags(options.Flags(engine).Where(flag => SyncDumpFlag.Named(flag, engine) != null).Concat(fieldFlags).ToList(), engine);
        Save();
    }

    private void ShowTypedFlags()
    {
        if (manualField == null) return;
        var typed = TypedFlags();
        // Skipping equal lists avoids clearing tokens the user sees.
        if (typed.SequenceEqual(fieldFlags)) return;
        SetFieldTokens(manualField, typed);
        fieldFlags = typed;
    }

    private void SetFieldTokens(TokenField field, List<string> flags)
    {
        isFillingField = true;
        try
        {
            // Runs inside try/finally so isFillingField is reset even if the token calls throw.
            field.ClearTokens();
            field.AddTokens(flags);
        }
        finally
        {
            isFillingField = false;
        }
        ShowManualPlaceholder();
    }

    // Commits a text the user typed and left uncommitted
    private void CommitManualText()
    {
        // Skipped during SetFieldTokens, when the text in the field is being rewritten and nothing
        // is pending.
        if (manualField != null && !isFillingField) manualField.CommitInProgressToken();
    }

    private void ShowManualMessage()
    {
        if (manualMessageLabel == null) return;
        manualMessageLabel.Text = manualMessage;
        manualMessageLabel.Visibility = manualMessage.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowManualPlaceholder()
    {
        if (manualField == null || manualPlaceholder == null) return;
        // The placeholder shows only when there are no tokens and the text is empty or whitespace.
        bool empty = manualField.GetTokens().Count == 0 && string.IsNullOrWhiteSpace(manualField.Text);
        manualPlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ManualFieldChanged(object sender, EventArgs args)
    {
        // Ignores events raised by SetFieldTokens and by fields that Fill has replaced.
        if (isFillingField || sender is not TokenField field || field != manualField) return;
        var flags = new List<string>();
        var on = new List<string>();
        var paths = new List<string>();
        bool flagged = false, hinted = false;
        // Tokens already in fieldFlags are kept once, and a repeat sets flagged so the field gets
        // rewritten. Any other token is new typed text. For example, with fieldFlags ["--a"] and
        // tokens ["--a", "--a", "x"], flags becomes ["--a"] and "x" is parsed.
        foreach (string token in field.GetTokens())
        {
            if (fieldFlags.Contains(token))   // A token already in the field
            {
                if (flags.Contains(token)) flagged = true;
                else flags.Add(token);
                continue;
            }
            flagged = true;
            // Parse splits a token into flag names plus two lists that are only reported back in
            // the message; neither list is stored.
            var (flag, ignored, filesOnly) = SyncDumpFlag.Parse(token, engine);
            on.AddRange(ignored);
            paths.AddRange(filesOnly);
            foreach (var name in flag)
            {
                // Named flags found in typed text are switched on in the options list rather than
                // kept in the field. hinted records this so the list is redrawn and saved.
                if (SyncDumpFlag.Named(name, engine) != null)
                {
                    options.SetFlags(SyncDumpFlag.Choose(name, true, options.Flags(engine), engine), engine);
                    hinted = true;
                }
                else if (!fieldFlags.Contains(name) && !flags.Contains(name)) flags.Add(name);
            }
        }
        if (flagged)
        {
            var hints = new List<string>();
            if (on.Count > 0) hints.Add(string.Format(Localizer.Localized("Sync_flags_set_by_sync"), string.Join(" ", on)));
            if (paths.Count > 0) hints.Add(string.Format(Localizer.Localized("Sync_flags_start_with_dash"), string.Join(" ", paths)));
            manualMessage = string.Join("\n", hints);
            SyncMain.Async(() =>
            {
                // Runs later, so fieldFlags by then holds the new flags list assigned below, and
                // the typed text is replaced by its parsed tokens.
                if (field == manualField) SetFieldTokens(field, fieldFlags);   // Show the parsed flags in place of the typed text
            });
        }
        // Also catches a token deleted by the user: flags becomes shorter than fieldFlags, and the
        // result is saved even though nothing was parsed.
        bool changedFlags = !flags.SequenceEqual(fieldFlags);
        fieldFlags = flags;
        if (changedFlags || hinted) SaveTypedFlags();
        if (hinted) ShowFlags();
        // The message changes only when text was parsed, so deleting a token keeps the current
        // hint.
        if (flagged) ShowManualMessage();
        ShowManualPlaceholder();
    }

    // Rebuilt on every change of the chosen flags
    private void ShowFlags()
    {
        // Shows only named flags; the typed ones live in the field.
        if (flagsList == null) return;
        flagsList.Children.Clear();
        foreach (var flag in options.Flags(engine).Where(flag => SyncDumpFlag.Named(flag, engine) != null))
            flagsList.Children.Add(FlagRow(flag));
        // Collapsed when empty, so its bottom margin leaves no gap.
        flagsList.Visibility = flagsList.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private FrameworkElement FlagRow(string flag)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var remove = new Button { Content = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Padding = new Thickness(4, 2, 4, 2), MinWidth = 0, ToolTip = Localizer.Localized("Sync_remove") };
        AutomationProperties.SetName(remove, Localizer.Localized("Sync_remove") + " " + flag);   // The X alone says nothing to a screen reader
        remove.Click += (_, _) =>
        {
            // Choose with false removes this flag from the current list.
            var flags = SyncDumpFlag.Choose(flag, false, options.Flags(engine), engine);
            options.SetFlags(flags, engine);
            Save();
            SyncMain.Async(ShowFlags); // Not now, since this button's Click came from it
        };
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        var text = new TextBlock { Text = flag, FontFamily = new FontFamily("Consolas"), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        row.Children.Add(text);
        return row;
    }

    private void OpenFlagsDocumentation()
    {
        switch (engine)   // Each engine's own flag documentation
        {
            case SyncEngine.PostgreSQL: AppDelegate.OpenURL("https://www.postgresql.org/docs/current/app-pgdump.html"); break;
            case SyncEngine.MySQL: AppDelegate.OpenURL("https://dev.mysql.com/doc/refman/8.0/en/mysqldump.html"); break;
            default: AppDelegate.OpenURL("https://mariadb.com/kb/en/mariadb-dump/"); break;
        }
    }

    /// <summary>
    /// Passes options.Clone() rather than the held instance, together with the current scope.
    /// </summary>
    private void Save() => changed(options.Clone(), isOwn);

    private static TextBlock Label(string text)
    {
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        label.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
        return label;
    }

    // A caption with its control, and below it an optional description of the option
    private static FrameworkElement Row(string title, string detail, FrameworkElement control)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var label = Label(title);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(0, 0, 12, 0);
        grid.Children.Add(label);
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        if (detail != null)
        {
            var caption = Label(detail);
            caption.FontSize = 11;
            caption.Margin = new Thickness(0, 2, 0, 0);
            caption.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            Grid.SetRow(caption, 1);
            Grid.SetColumnSpan(caption, 2);
            grid.Children.Add(caption);
        }
        return grid;
    }

    private static ToggleButton Switch(bool isOn, Action<bool> changed)
    {
        // The backup schedule's switch, scaled up
        var toggle = new BackupScheduleSwitch { IsChecked = isOn, LayoutTransform = new ScaleTransform(1.2, 1.2) };
        // A null IsChecked counts as off.
        toggle.Click += (_, _) => { changed(toggle.IsChecked.GetValueOrDefault()); };
        return toggle;
    }

    private static ComboBox Popup(IEnumerable<string> titles, int selected, Action<int> changed)
    {
        var combo = new ComboBox { Width = ControlWidth };
        foreach (string title in titles) combo.Items.Add(title);
        // A negative index becomes 0, and larger values are not clamped here. The selection is set
        // before the handler is attached, so the initial value never calls changed.
        combo.SelectedIndex = Math.Max(0, selected);
        combo.SelectionChanged += (_, _) => { changed(combo.SelectedIndex); };
        return combo;
    }
}
