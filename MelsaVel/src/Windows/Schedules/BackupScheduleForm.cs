/*
 * Edits one backup or sync schedule in a scrolling WPF form whose sections are built once in the
 * constructor and refilled each time Show is given a schedule. Show keeps a clone in Schedule and
 * fills every control with isFilling set, so change handlers firing meanwhile don't write back.
 * User edits go through Save, which changes a fresh clone, writes it into the shared
 * BackupScheduleStore while keeping run and approval fields already stored, and tells the host.
 * Database and target listings run asynchronously behind generation counters that drop stale
 * answers, and finished listings are cached per connection in static dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Sync;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Schedules;

/// <summary>
/// The recurring backup form.
/// </summary>
sealed class BackupScheduleForm : UserControl
{
    /// <summary>
    /// The host that answers approval questions, runs, stops and tests schedules and hears about
    /// saved changes; while it is null, RefreshStatus and ShowApprovalDetails return early and the
    /// run button stays disabled unless a run is already going.
    /// </summary>
    public IBackupScheduleHost? Backups { get; set; }
    /// <summary>
    /// A private clone of the shown schedule, replaced after each Save by the store's copy;
    /// handlers compare its Id with one captured earlier to drop work begun for another schedule.
    /// </summary>
    public BackupSchedule? Schedule { get; private set; }

    /// <summary>
    /// True while the form sets its own controls; Save and most change handlers return at once
    /// while it is set, so filling the form never writes back into the store.
    /// </summary>
    private bool isFilling;
    /// <summary>
    /// Debounces name and script typing: each keystroke restarts the half-second interval and the
    /// tick runs SaveText, so a pause, a lost focus or Return saves.
    /// </summary>
    private readonly DispatcherTimer pendingTextSave;

    /// <summary>
    /// How many of the latest runs ReloadHistory builds rows for; the task history button covers
    /// the rest.
    /// </summary>
    private const int ShownRuns = 20;
    private Popup? approvalPopup;
    /// <summary>
    /// Environment.TickCount when the approval popup last closed, so the click whose mouse-down
    /// closed it doesn't reopen it within 300 ms.
    /// </summary>
    private int approvalPopupClosedAt;
    /// <summary>
    /// The schedule whose approval row was last prepared; a different one hides the row until its
    /// own answer arrives.
    /// </summary>
    private Guid? statusScheduleID;
    /// <summary>
    /// Counts RefreshStatus calls; an approval answer is applied only if no newer request started
    /// after it.
    /// </summary>
    private int statusGeneration;
    private BackupConnectionPicker? sourcePicker;
    private BackupConnectionPicker? targetPicker;
    /// <summary>
    /// The source folder whose files were last listed, so FillFiles lists again only when the
    /// folder path differs.
    /// </summary>
    private string? listedFolder;
    private BackupRunLogSheet? logSheet;
    private BackupAdvancedPopup? advancedPopup;
    /// <summary>
    /// The target connection whose databases are being listed; while set, the target popup shows a
    /// disabled listing item and no second listing starts for it.
    /// </summary>
    private ConnectionItemKey? listingTargetKey;
    /// <summary>
    /// Bumped whenever a target listing starts or is abandoned; a callback holding an older value
    /// shuts its session and drops its answer.
    /// </summary>
    private int targetListingGeneration;
    /// <summary>
    /// The last target listing failure, shown as a disabled popup item; while set,
    /// ListTargetDatabasesIfNeeded starts no listing until another schedule or another target
    /// clears it.
    /// </summary>
    private string? targetListingError;
    /// <summary>
    /// The source connection's driver and the key it was loaded for; LoadDriver reuses it while the
    /// key matches, and it feeds the tool list, the option list, the gzip row and the flat-format
    /// check in PreviewName.
    /// </summary>
    private DatabaseInterface? driver;
    private ConnectionItemKey? driverKey;
    /// <summary>
    /// The open session of a source listing that is reading names, shut by StopListing when the
    /// listing is abandoned.
    /// </summary>
    private SyncDatabase? listingConnection;
    /// <summary>
    /// True from the start of a source listing until it succeeds, fails, times out or is stopped;
    /// ListingFailed and the callbacks act only while it is true.
    /// </summary>
    private bool isListing;
    /// <summary>
    /// Bumped when a source listing starts or is stopped while running; callbacks carrying an older
    /// value are ignored.
    /// </summary>
    private int listingGeneration;
    private DispatcherTimer? listingTimeout;
    /// <summary>
    /// The source connection whose databases are shown or being listed; ListDatabasesIfNeeded does
    /// nothing while it matches, so it is cleared wherever a fresh look-up is wanted.
    /// </summary>
    private ConnectionItemKey? listedKey;

    private readonly ScrollViewer scrollView = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false,
    };
    private readonly StackPanel page = new();
    private readonly TextBox nameField = new();
    private readonly TextBlock namePlaceholder = new();
    private Grid approveRow = new();
    private readonly TextBlock approveTitle = BackupFormLayout.Title(Localizer.Localized("Schedule_form_safe_mode"));
    private readonly Button approvalIcon = new()
    {
        Template = ScheduleXaml.PlainButtonTemplate,
        Cursor = Cursors.Hand,
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = Localizer.Localized("Schedule_approval_details"),
    };
    private readonly TextBlock approvalLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    private Button approveButton = new();
    private readonly TextBlock notifyTitle = BackupFormLayout.Title(Localizer.Localized("Schedule_form_notify_backup_works"));
    private readonly TextBlock headerFooter = BackupFormLayout.Footer(Localizer.Localized("Schedule_form_opens_in_background"));
    private CheckBox notifySwitch = new();
    private CheckBox loginSwitch = new();
    private readonly ComboBox repeatPopup = new()
    {
        Height = 26,
        MinWidth = 100,
        VerticalContentAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Parallel to repeatPopup's items by index, with null for the disabled separator: the five
    /// timed frequencies take indexes 0 to 4, the separator 5 and Manual 6.
    /// </summary>
    private readonly List<BackupFrequency?> repeatFrequencies = new();
    private readonly BackupTimeField timePicker = new();
    private readonly ComboBox minutePopup = new()
    {
        Height = 26,
        MinWidth = 64,
        VerticalContentAlignment = VerticalAlignment.Center,
    };
    private BackupSegmentedControl weekdaysControl = new([], false);
    /// <summary>
    /// Day numbers of the weekday segments in display order, 1 for Sunday through 7 for Saturday;
    /// they equal DayOfWeek plus one and, minus one, index the culture's day-name arrays.
    /// </summary>
    private readonly List<int> weekdayTags = new();
    private Grid weekdaysRow = new();
    private ComboBox dayPopup = new();
    private Grid dayRow = new();
    private readonly BackupDateField datePicker = new();
    private Grid dateRow = new();
    private readonly BackupSideField sourceField = new(Localizer.Localized("Schedule_form_from"));
    private readonly BackupSideField targetField = new(Localizer.Localized("Schedule_form_to"));
    /// <summary>
    /// The database checklist with its footer, and the file checklist with its footer; ShowKind
    /// shows one group and hides the other as a whole.
    /// </summary>
    private readonly List<FrameworkElement> databaseRows = new();
    private readonly List<FrameworkElement> fileRows = new();
    private readonly BackupDatabaseChecklist filesList = new();
    private Button advancedButton = new();
    private FrameworkElement databasesFooter = new DockPanel();
    private readonly TextBlock sourceFooter = BackupFormLayout.Footer("");
    private readonly StackPanel historyContainer = new();
    private readonly BackupDatabaseChecklist databasesList = new();
    private ComboBox toolPopup = new();
    /// <summary>
    /// Parallel to toolPopup's items: index 0 is null for the automatic choice, the rest are tool
    /// titles, including a saved title the driver no longer lists.
    /// </summary>
    private readonly List<string?> toolTitles = new();
    private readonly ComboBox optionsPopup = new()
    {
        Width = BackupFormLayout.ControlWidth,
        Height = 26,
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Right,
    };
    private readonly TokenField optionsField = new();
    private CheckBox gzipSwitch = new();
    private Grid gzipRow = new();
    private readonly TextBlock namePreview = new()
    {
        TextTrimming = TextTrimming.CharacterEllipsis,
        TextWrapping = TextWrapping.NoWrap,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private Grid nameRow = new();
    private readonly BackupKeepField keepField = new(
        Localizer.Localized("Schedule_form_backups_unit"), Localizer.Localized("Schedule_form_keep_the_last"));
    private Grid keepRow = new();
    private ComboBox targetDatabasePopup = new();
    private Grid targetDatabaseRow = new();
    private CheckBox createsMissingSwitch = new();
    private Grid createsMissingRow = new();
    private CheckBox backsUpSwitch = new();
    private Grid backsUpRow = new();
    private readonly BackupKeepField keepBackupsField = new(
        Localizer.Localized("Schedule_form_backups_unit"), Localizer.Localized("Schedule_form_keep_the_last"));
    private Grid keepBackupsRow = new();
    private readonly TextBlock targetFooter = BackupFormLayout.Footer("");
    private StackPanel scriptsSection = new();
    private readonly BackupScriptEditor beforeEditor = new();
    private readonly BackupScriptEditor afterEditor = new();
    private readonly TextBox beforeTimeout = new()
    {
        Width = 60,
        Height = 24,
        TextAlignment = TextAlignment.Right,
        VerticalContentAlignment = VerticalAlignment.Center,
    };
    private readonly TextBox afterTimeout = new()
    {
        Width = 60,
        Height = 24,
        TextAlignment = TextAlignment.Right,
        VerticalContentAlignment = VerticalAlignment.Center,
    };
    private readonly ComboBox afterWhenPopup = new()
    {
        Height = 26,
        MinWidth = 160,
        VerticalContentAlignment = VerticalAlignment.Center,
    };
    private Grid afterWhenRow = new();
    private Grid editors = new();
    private BackupSegmentedControl scriptTabs = new([], true);

    public BackupScheduleForm()
    {
        // The sections are added to the page in build order, header, From, To and scripts,
        // followed by the history container that ReloadHistory refills.
        pendingTextSave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
        pendingTextSave.Tick += (_, _) => SaveText();

        page.Margin = new Thickness(20, 8, 20, 20);
        scrollView.Content = page;
        scrollView.SetResourceReference(StyleProperty, "SystemScrollViewerStyle");
        Content = scrollView;

        BuildHeader();
        BuildFrom();
        BuildTo();
        BuildScripts();
        page.Children.Add(historyContainer);
    }

    private Window? OwnerWindow => Window.GetWindow(this);

    /// <summary>
    /// A modal alert with a single OK button, owned by the window holding this form, or unowned
    /// when the form isn't in a window yet.
    /// </summary>
    private void ShowAlert(string title, string text) =>
        new SyncAlertWindow(OwnerWindow, title, text, [Localizer.Localized("Ok")]).Ask();

    // ===================================================================
    // The header
    // ===================================================================

    private void BuildHeader()
    {
        var nameRow = BuildNameRow();
        approveButton = BackupFormLayout.Button(Localizer.Localized("Schedule_form_approve_dots"), Approve);
        approvalLabel.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        AutomationProperties.SetName(approvalIcon, Localizer.Localized("Schedule_approval_details"));
        approvalIcon.Click += (_, _) => ShowApprovalDetails();
        var approvalStatus = BackupFormLayout.Horizontal([approvalIcon, approvalLabel, approveButton], 6);
        approveButton.Margin = new Thickness(10, 0, 0, 0);
        approveRow = BackupFormLayout.Row(approveTitle, null, approvalStatus);

        notifySwitch = BackupFormLayout.Switch(NotifyChanged);
        var notifyRow = BackupFormLayout.Row(notifyTitle, null, notifySwitch);
        loginSwitch = BackupFormLayout.Switch(LoginChanged);
        var loginRow = BackupFormLayout.Row(Localizer.Localized("Schedule_form_auto_start"), null, loginSwitch);

        var schedule = BuildScheduleRows();
        schedule.AddRange([approveRow, notifyRow, loginRow]);
        var rows = new List<FrameworkElement> { nameRow };
        rows.AddRange(schedule);
        // The name row leads the section; the last argument holds every schedule row after the
        // repeat row: date, weekdays, day, approval, notify and login.
        page.Children.Add(BackupFormLayout.Section(null, rows, headerFooter, schedule.Skip(1)));
    }

    private FrameworkElement BuildNameRow()
    {
        var title = BackupFormLayout.Title(Localizer.Localized("Name"));
        title.TextWrapping = TextWrapping.NoWrap;

        nameField.BorderThickness = new Thickness(0);
        nameField.Background = Brushes.Transparent;
        nameField.Padding = new Thickness(0);
        nameField.TextAlignment = TextAlignment.Right;
        nameField.VerticalContentAlignment = VerticalAlignment.Center;
        nameField.FocusVisualStyle = null;
        AutomationProperties.SetName(nameField, title.Text);
        nameField.TextChanged += (_, _) =>
        {
            // The placeholder shows only for an empty name, and typing schedules a debounced save
            // unless the form itself is setting the text.
            namePlaceholder.Visibility = nameField.Text.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
            if (!isFilling) SaveTextSoon();
        };
        // Leaving the field or pressing Return saves at once instead of waiting for the timer.
        nameField.LostKeyboardFocus += (_, _) => SaveText();
        nameField.KeyDown += (_, args) => { if (args.Key == Key.Return) SaveText(); };

        namePlaceholder.Text = Localizer.Localized("Schedule_form_untitled_schedule");
        namePlaceholder.HorizontalAlignment = HorizontalAlignment.Right;
        namePlaceholder.VerticalAlignment = VerticalAlignment.Center;
        namePlaceholder.IsHitTestVisible = false;
        namePlaceholder.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var row = new Grid { MinHeight = 22 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(title);

        // The text box and the placeholder share one grid cell, so the placeholder lies over the
        // box; it takes no hits, so clicks reach the box underneath.
        var right = new Grid { Margin = new Thickness(20, 0, 0, 0) };
        right.Children.Add(nameField);
        right.Children.Add(namePlaceholder);
        Grid.SetColumn(right, 1);
        row.Children.Add(right);
        return row;
    }

    private List<FrameworkElement> BuildScheduleRows()
    {
        // The frequencies, with `Manual` last under a separator.
        foreach (var entry in new[]
        {
            (BackupFrequency.Once, "Schedule_form_once"),
            (BackupFrequency.Hourly, "Schedule_form_hourly"),
            (BackupFrequency.Daily, "Schedule_form_daily"),
            (BackupFrequency.Weekly, "Schedule_form_weekly"),
            (BackupFrequency.Monthly, "Schedule_form_monthly"),
        })
        {
            // Each frequency is added to both lists at the same position, so the popup's
            // SelectedIndex maps straight to a frequency.
            repeatFrequencies.Add(entry.Item1);
            repeatPopup.Items.Add(Localizer.Localized(entry.Item2));
        }
        // The separator gets a null entry and a disabled, non-focusable item, so it can't be
        // chosen; RepeatChanged also ignores its null.
        repeatFrequencies.Add(null);
        repeatPopup.Items.Add(new ComboBoxItem
        {
            Content = new AlertSeparator { Margin = new Thickness(0, 4, 0, 4) },
            IsEnabled = false,
            Focusable = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        });
        repeatFrequencies.Add(BackupFrequency.Manual);
        repeatPopup.Items.Add(Localizer.Localized("Schedule_form_manually"));
        AutomationProperties.SetName(repeatPopup, Localizer.Localized("Schedule_form_repeat"));
        repeatPopup.SelectionChanged += (_, _) => RepeatChanged();

        timePicker.AccessibleName = Localizer.Localized("Schedule_form_time");
        timePicker.Changed = TimeChanged;

        // Items :00 to :59 put each minute at its own index, so SelectedIndex is the minute
        // itself.
        for (var minute = 0; minute < 60; minute++)
        {
            minutePopup.Items.Add(string.Format(
                System.Globalization.CultureInfo.InvariantCulture, ":{0:00}", minute));
        }
        AutomationProperties.SetName(minutePopup, Localizer.Localized("Schedule_form_minute_past_hour"));
        minutePopup.SelectionChanged += (_, _) => MinuteChanged();

        var stack = BackupFormLayout.Horizontal([repeatPopup, timePicker, minutePopup], 8);

        // The days, in display order.
        var format = CultureInfo.CurrentCulture.DateTimeFormat;
        var labels = new List<string>();
        foreach (var day in BackupScheduleText.WeekdayOrder())
        {
            weekdayTags.Add(day);
            // ShortestDayNames starts at Sunday, so tag minus one indexes it; only the first text
            // element is kept, so a character made of several code units stays whole, and an empty
            // name stays empty.
            var initial = format.ShortestDayNames[day - 1];
            labels.Add(initial.Length > 0 ? StringInfo.GetNextTextElement(initial, 0) : initial);
        }
        weekdaysControl = new BackupSegmentedControl(labels, false, 24)
        {
            Changed = WeekdaysChanged,
        };
        // Each segment's tooltip is the full day name for its tag, e.g. tag 4 reads DayNames[3],
        // Wednesday.
        for (var i = 0; i < weekdayTags.Count; i++)
            weekdaysControl.SetToolTip(i, format.DayNames[weekdayTags[i] - 1]);
        AutomationProperties.SetName(weekdaysControl, Localizer.Localized("Schedule_form_days"));
        weekdaysRow = BackupFormLayout.Row(Localizer.Localized("Schedule_form_days"), null, weekdaysControl);

        // Items 1 to 31 in order, so the selected index plus one is the day of the month.
        dayPopup = BackupFormLayout.Popup(Enumerable.Range(1, 31)
            .Select(day => day.ToString(CultureInfo.CurrentCulture)), index => DayChanged());
        dayRow = BackupFormLayout.Row(Localizer.Localized("Schedule_form_day_of_month"),
            Localizer.Localized("Schedule_form_day_of_month_detail"), dayPopup);

        datePicker.Changed = OnceDateChanged;
        datePicker.AccessibleName = Localizer.Localized("Schedule_form_date");
        dateRow = BackupFormLayout.Row(Localizer.Localized("Schedule_form_date"), null, datePicker);

        // The repeat row carries the frequency, time and minute controls; the date, weekdays and
        // day rows follow, and Fill shows only the ones the frequency needs.
        return [BackupFormLayout.Row(Localizer.Localized("Schedule_form_repeat"), null, stack),
            dateRow, weekdaysRow, dayRow];
    }

    // ===================================================================
    // The source side
    // ===================================================================

    private void BuildFrom()
    {
        sourceField.Pressed = ShowSourcePicker;
        // Checking databases saves their names directly; the retry action of each list starts a
        // fresh listing of its own kind.
        databasesList.OnChange = names => Save(s => s.Databases = names);
        databasesList.OnRetry = LoadDatabases;
        filesList.OnChange = SaveFiles;
        filesList.OnRetry = ListFiles;
        filesList.ListLabel = Localizer.Localized("Schedule_form_dump_files");

        var from = new StackPanel();
        from.Children.Add(sourceField);
        databasesList.Height = 96;
        databasesList.Margin = new Thickness(0, 12, 0, 0);
        from.Children.Add(databasesList);
        // The database footer has no reload button, only the Advanced button docked right; the
        // files footer gets a reload button and nothing trailing.
        advancedButton = BackupFormLayout.Button(Localizer.Localized("Schedule_form_advanced_dots"), ShowAdvanced);
        databasesFooter = ListFooter(null, advancedButton);
        from.Children.Add(databasesFooter);
        filesList.Height = 96;
        filesList.Margin = new Thickness(0, 12, 0, 0);
        from.Children.Add(filesList);
        var filesFooter = ListFooter(ListFiles, null);
        from.Children.Add(filesFooter);
        // Grouped so ShowKind can switch between the database pair and the file pair.
        databaseRows.AddRange([databasesList, databasesFooter]);
        fileRows.AddRange([filesList, filesFooter]);

        // The connection's version first, then its options.
        toolPopup = BackupFormLayout.Popup(new string[0], _ => ToolChanged());
        // The tool popup starts empty and FillTools fills it on each fill; choosing an option adds
        // it as a token, after which AddOption resets the popup to its prompt item.
        optionsPopup.SelectionChanged += (_, _) => AddOption();
        AutomationProperties.SetName(optionsPopup, Localizer.Localized("Schedule_form_options"));
        optionsField.SetResourceReference(TokenField.TokenTemplateProperty, "TokenTemplate");
        optionsField.SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
        optionsField.SetResourceReference(ForegroundProperty, "ControlForegroundColorBrush");
        optionsField.SetResourceReference(TextBoxBase.CaretBrushProperty, "ControlForegroundColorBrush");
        optionsField.FontSize = 12;
        optionsField.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        optionsField.Document = new FlowDocument(new Paragraph(new Run()));
        optionsField.Height = 80;
        AutomationProperties.SetName(optionsField, Localizer.Localized("Schedule_form_options"));
        // Token edits save only when the user makes them, not while Fill or AddOption rewrite the
        // tokens.
        optionsField.TokenFieldChanged += (_, _) => { if (!isFilling) OptionsChanged(); };
        optionsField.LostKeyboardFocus += (_, _) =>
        {
            // Leaving the field turns a partly typed token into a token, which then reaches
            // OptionsChanged and is saved.
            if (!isFilling && optionsField.IsEnabled) optionsField.CommitInProgressToken();
        };

        var popupContent = new StackPanel();
        var toolRow = BackupFormLayout.Row(Localizer.Localized("Version"), null, toolPopup);
        toolRow.Margin = new Thickness(0, 0, 0, 12);
        popupContent.Children.Add(toolRow);
        var optionsRow = BackupFormLayout.Row(Localizer.Localized("Schedule_form_options"), null, optionsPopup);
        optionsRow.Margin = new Thickness(0, 0, 0, 8);
        popupContent.Children.Add(optionsRow);
        popupContent.Children.Add(optionsField);
        // The tool row, the option picker and the token field live in a popup that the Advanced
        // button toggles rather than on the page.
        advancedPopup = new BackupAdvancedPopup(popupContent);

        gzipSwitch = BackupFormLayout.Switch(GzipChanged);
        gzipRow = BackupFormLayout.Row(Localizer.Localized("Schedule_form_compress_gzip"), null, gzipSwitch);

        page.Children.Add(BackupFormLayout.Section(
            Localizer.Localized("Schedule_form_from"), [from, gzipRow], sourceFooter));
    }

    private static FrameworkElement ListFooter(Action? reload, FrameworkElement? trailing)
    {
        // A footer row with an optional reload button docked left and an optional trailing element
        // docked right; LastChildFill is off, so the last child keeps its natural size instead of
        // stretching.
        var row = new DockPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            LastChildFill = false,
        };
        if (reload is not null) row.Children.Add(ReloadButton(reload));
        if (trailing is not null)
        {
            DockPanel.SetDock(trailing, Dock.Right);
            row.Children.Add(trailing);
        }
        return row;
    }

    private static Button ReloadButton(Action reload)
    {
        var glyph = new TextBlock
        {
            Text = "\uE72C",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 12,
        };
        glyph.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        var button = new Button
        {
            Content = glyph,
            Width = 24,
            Height = 24,
            ToolTip = Localizer.Localized("Reload"),
            Cursor = Cursors.Hand,
            Template = BackupFormLayout.PlainButtonTemplate(),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetName(button, Localizer.Localized("Reload"));
        button.Click += (_, _) => reload();
        // The button dims to 0.4 opacity while disabled and returns to full opacity when enabled
        // again.
        button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.4;
        return button;
    }

    private void ShowAdvanced() => advancedPopup?.Toggle(advancedButton);

    // ===================================================================
    // "To": a folder for backups, or a connection to sync into.
    // ===================================================================

    private void BuildTo()
    {
        targetField.Placeholder = Localizer.Localized("Schedule_form_choose_connection_or_folder");
        targetField.Pressed = ShowTargetPicker;

        var namePattern = BackupFormLayout.Button(Localizer.Localized("Schedule_form_edit_name_dots"), EditNamePattern);
        var reveal = BackupFormLayout.Button(Localizer.Localized("Schedule_form_reveal"), RevealFolder);
        // The file name preview sits in the title slot, with buttons to edit the name pattern and
        // to open the folder.
        nameRow = BackupFormLayout.Row(namePreview, null,
            BackupFormLayout.Horizontal([namePattern, reveal], 8));
        keepField.Changed = value => Save(s => s.KeepLast = value);
        keepRow = BackupFormLayout.Row(Localizer.Localized("Schedule_form_keep_the_last"), null, keepField);

        targetDatabasePopup = BackupFormLayout.Popup(new string[0], _ => TargetDatabaseChanged());
        targetDatabaseRow = BackupFormLayout.Row(Localizer.Localized("Database"), null,
            targetDatabasePopup);
        // Target settings save only while a target exists; ShowKind shows their rows only for a
        // sync.
        createsMissingSwitch = BackupFormLayout.Switch(on =>
            Save(s => { if (s.Target is not null) s.Target.CreatesMissing = on; }));
        createsMissingRow = BackupFormLayout.Row(Localizer.Localized("Schedule_form_create_missing_database"), null,
            createsMissingSwitch);
        backsUpSwitch = BackupFormLayout.Switch(BacksUpChanged);
        backsUpRow = BackupFormLayout.Row(Localizer.Localized("Schedule_form_back_up_target_first"),
            Localizer.Localized("Schedule_form_mysql_cant_undo"), backsUpSwitch);
        keepBackupsField.Changed = value =>
            Save(s => { if (s.Target is not null) s.Target.KeepBackups = value; });
        keepBackupsRow = BackupFormLayout.Row(Localizer.Localized("Schedule_form_keep_the_last"), null, keepBackupsField);

        // The last argument lists the name preview, target database and keep-backups rows.
        page.Children.Add(BackupFormLayout.Section(
            Localizer.Localized("Schedule_form_to"),
            [targetField, nameRow, keepRow, targetDatabaseRow, createsMissingRow,
                backsUpRow, keepBackupsRow], targetFooter,
            [nameRow, targetDatabaseRow, keepBackupsRow]));
    }

    // ===================================================================
    // Scripts: one shared surface, tabs pick which script is shown.
    // ===================================================================

    private void BuildScripts()
    {
        scriptTabs = new BackupSegmentedControl(
            [Localizer.Localized("Schedule_form_before_backup"),
             Localizer.Localized("Schedule_form_after_backup")], true)
        {
            Changed = ScriptTabChanged,
        };
        // The before tab is selected first, so ShowScriptTab at the end of this method shows the
        // before editor and timeout.
        scriptTabs.Select(0);
        AutomationProperties.SetName(scriptTabs, Localizer.Localized("Schedule_form_scripts"));

        foreach (var timeout in new[] { beforeTimeout, afterTimeout })
        {
            AutomationProperties.SetName(timeout, Localizer.Localized("Schedule_form_timeout"));
            // Each timeout commits on lost focus or Return rather than on each keystroke, so a
            // number is clamped only once it is finished.
            timeout.LostKeyboardFocus += (_, _) => TimeoutChanged(timeout);
            timeout.KeyDown += (_, args) => { if (args.Key == Key.Return) TimeoutChanged(timeout); };
        }
        var test = BackupFormLayout.Button(Localizer.Localized("Test"), TestScript);
        var timeoutRow = BackupFormLayout.Horizontal(
            [BackupFormLayout.Unit(Localizer.Localized("Schedule_form_timeout")), beforeTimeout, afterTimeout,
                BackupFormLayout.Unit(Localizer.Localized("Schedule_form_seconds_unit")), test], 8);
        // Both timeout fields sit in the same row and only one shows at a time, so the after field
        // takes the before field's margin.
        afterTimeout.Margin = beforeTimeout.Margin;

        var tabs = new DockPanel { LastChildFill = false };
        tabs.Children.Add(scriptTabs);
        DockPanel.SetDock(timeoutRow, Dock.Right);
        tabs.Children.Add(timeoutRow);

        afterWhenPopup.Items.Add(Localizer.Localized("Schedule_form_always"));
        afterWhenPopup.Items.Add(Localizer.Localized("Schedule_form_after_backup_works"));
        AutomationProperties.SetName(afterWhenPopup, Localizer.Localized("Schedule_form_when_after_script_runs"));
        afterWhenPopup.SelectionChanged += (_, _) => AfterWhenChanged();
        afterWhenRow = BackupFormLayout.Row(Localizer.Localized("Schedule_form_run_after_script"), null,
            afterWhenPopup);
        afterWhenRow.Margin = new Thickness(0, 10, 0, 0);

        // Both stay mounted, tabs only hide one: each keeps its own
        // undo stack; collapsed elements take no hit tests or keyboard.
        foreach (var (editor, tag) in new[]
        {
            (beforeEditor, "Schedule_form_before_backup"),
            (afterEditor, "Schedule_form_after_backup"),
        })
        {
            AutomationProperties.SetName(editor.Editor.QueryEditor, Localizer.Localized(tag));
            // Script typing is debounced like the name; leaving an editor's text area saves at
            // once.
            editor.Editor.QueryEditor.TextChanged += (_, _) =>
            {
                if (!isFilling) SaveTextSoon();
            };
            editor.Editor.QueryEditor.TextArea.LostKeyboardFocus += (_, _) => SaveText();
            editors.Children.Add(editor);
        }

        // The row is fixed so switching tabs doesn't move the editors.
        var content = new Grid { Height = 146 };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(tabs);
        Grid.SetRow(afterWhenRow, 1);
        content.Children.Add(afterWhenRow);
        Grid.SetRow(editors, 2);
        content.Children.Add(editors);

        scriptsSection = BackupFormLayout.Section(Localizer.Localized("Schedule_form_scripts"),
            [content], BackupFormLayout.Footer(Localizer.Localized("Schedule_form_scripts_footer")));
        page.Children.Add(scriptsSection);
        ShowScriptTab();
    }

    private void ScriptTabChanged()
    {
        // The shown script is saved before the other tab's editor appears.
        SaveText();
        ShowScriptTab();
    }

    private void ShowScriptTab()
    {
        // Index 1 is the after tab: it shows the after editor, its timeout and the When row, and
        // hides the before ones.
        var isAfter = scriptTabs.SelectedIndex == 1;
        BackupFormLayout.Show(beforeEditor, !isAfter);
        BackupFormLayout.Show(afterEditor, isAfter);
        BackupFormLayout.Show(beforeTimeout, !isAfter);
        BackupFormLayout.Show(afterTimeout, isAfter);
        BackupFormLayout.Show(afterWhenRow, isAfter);
        editors.Margin = new Thickness(0, isAfter ? 8 : 10, 0, 0);
    }

    // ===================================================================
    // Filling the form
    // ===================================================================

    public void Show(BackupSchedule schedule)
    {
        // On first use Schedule is null, so any schedule counts as another one.
        var isOther = Schedule?.Id != schedule.Id;
        // A different schedule drops the previous one's listings, listing errors and open popups;
        // bumping targetListingGeneration makes a target listing still in flight discard its
        // result.
        if (isOther)
        {
            StopListing();
            listedKey = null;
            databasesList.ServerNames = null;
            databasesList.State = BackupChecklistState.Idle;
            listedFolder = null;
            listingTargetKey = null;
            targetListingGeneration++;
            targetListingError = null;
            advancedPopup?.Close();
            sourcePicker?.Close();
            targetPicker?.Close();
        }
        // The form keeps its own clone; Fill reads the given schedule with isFilling set, and the
        // finally clears the flag even if filling throws.
        Schedule = schedule.Clone();
        isFilling = true;
        try { Fill(schedule, isOther); }
        finally { isFilling = false; }
        // Visibility, approval status and history are set after filling, outside the isFilling
        // guard.
        ShowKind(schedule);
        RefreshStatus();
        ReloadHistory();
        // Only a newly shown schedule scrolls to the top; refilling the same one keeps the place.
        if (isOther) scrollView.ScrollToTop();
    }

    private void Fill(BackupSchedule schedule, bool isOther)
    {
        // The header, kept while typing unless this is another
        // schedule.
        if (isOther || !nameField.IsKeyboardFocusWithin) nameField.Text = schedule.Name;
        notifySwitch.IsChecked = schedule.NotifyOnSuccess;
        // The login switch reflects the launcher's current state, not a field of the schedule.
        loginSwitch.IsChecked = ScheduledTaskLauncher.IsEnabled;

        // The schedule.
        var recurrence = schedule.Recurrence;
        // IndexOf maps the frequency to its popup index, e.g. Monthly to 4 and Manual to 6 past
        // the separator.
        repeatPopup.SelectedIndex = repeatFrequencies.IndexOf(recurrence.Frequency);
        timePicker.SetTime(recurrence.Hour, recurrence.Minute);
        // Clamped into 0 to 59, e.g. 75 shows :59 and -3 shows :00.
        minutePopup.SelectedIndex = Math.Max(0, Math.Min(59, recurrence.Minute));
        for (var i = 0; i < weekdaysControl.Count; i++)
            weekdaysControl.SetSelected(i, recurrence.Weekdays.Contains(weekdayTags[i]));
        // DayOfMonth 1 to 31 becomes index 0 to 30; 0 or less shows day 1, 32 or more shows day
        // 31.
        dayPopup.SelectedIndex = Math.Max(0, Math.Min(30, recurrence.DayOfMonth - 1));
        // An unset once date, or one the calendar lacks, shows today.
        datePicker.SetDate(OnceDate(recurrence) ?? DateTime.Today);
        // Only the current frequency's controls show: a date for Once, a minute for Hourly,
        // weekdays for Weekly, a day for Monthly, and the time for every frequency but Hourly and
        // Manual.
        BackupFormLayout.Show(dateRow, recurrence.Frequency == BackupFrequency.Once);
        BackupFormLayout.Show(timePicker,
            recurrence.Frequency is not BackupFrequency.Hourly and not BackupFrequency.Manual);
        BackupFormLayout.Show(minutePopup, recurrence.Frequency == BackupFrequency.Hourly);
        BackupFormLayout.Show(weekdaysRow, recurrence.Frequency == BackupFrequency.Weekly);
        BackupFormLayout.Show(dayRow, recurrence.Frequency == BackupFrequency.Monthly);

        FillSides(schedule);

        // A connection source looks up its databases, and cached names show at once when no
        // listing is running for the known key; a folder source stops any listing and forgets the
        // key.
        databasesList.Checked = schedule.Databases;
        if (schedule.SourceFolder is null)
        {
            ListDatabasesIfNeeded(schedule);
            if (!isListing && listedKey is { } key
                && ListedDatabases.TryGetValue(key, out var names))
                ShowListed(names);
        }
        else
        {
            StopListing();
            listedKey = null;
        }
        FillFiles(schedule);
        FillTools(schedule);
        FillTarget(schedule, isOther);

        // The options, kept while typing unless this is another
        // schedule.
        if (isOther || !optionsField.IsKeyboardFocusWithin)
        {
            optionsField.ClearTokens();
            optionsField.AddTokens(schedule.Options);
        }
        gzipSwitch.IsChecked = schedule.Gzip;
        ShowFileName(schedule);
        if (isOther || !keepField.IsEditing) keepField.Value = schedule.KeepLast;

        // The scripts, while kept as is so an ongoing edit isn't clobbered.
        if (isOther || !beforeEditor.IsEditing) beforeEditor.Text = schedule.Before.Script;
        if (isOther || !afterEditor.IsEditing) afterEditor.Text = schedule.After.Script;
        // Timeouts show as whole seconds in invariant digits.
        beforeTimeout.Text = ((long)schedule.Before.Timeout).ToString(CultureInfo.InvariantCulture);
        afterTimeout.Text = ((long)schedule.After.Timeout).ToString(CultureInfo.InvariantCulture);
        // Index 0 stands for Always and index 1 for any other When value.
        afterWhenPopup.SelectedIndex = schedule.After.When == BackupScriptWhen.Always ? 0 : 1;

        // A read-only schedule can be opened and read, not changed.
        var readOnly = IsReadOnly(schedule);
        foreach (UIElement control in new UIElement[]
        {
            nameField, repeatPopup, timePicker, minutePopup, weekdaysControl, dayPopup,
            datePicker, toolPopup, optionsPopup, optionsField, keepField, beforeTimeout,
            afterTimeout, afterWhenPopup, notifySwitch, gzipSwitch, targetDatabasePopup,
            createsMissingSwitch, backsUpSwitch, keepBackupsField,
        })
            control.IsEnabled = !readOnly;
        beforeEditor.IsEditable = !readOnly;
        afterEditor.IsEditable = !readOnly;
        sourceField.IsEnabled = !readOnly;
        targetField.IsEnabled = !readOnly;
        databasesList.IsEditable = !readOnly;
        filesList.IsEditable = !readOnly;
    }

    private static DateTime? OnceDate(BackupRecurrence recurrence)
    {
        var once = recurrence.OnceDay;
        if (once is null) return null;
        // A calendar day the DateTime constructor rejects, such as a thirtieth of February, throws
        // ArgumentOutOfRangeException and yields null.
        try { return new DateTime(once.Year, once.Month, once.Day); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    // ===================================================================
    // Schedule history
    // ===================================================================

    /// <summary>
    /// The latest runs, with the run and history actions below them.
    /// </summary>
    public void ReloadHistory()
    {
        var schedule = Schedule;
        if (schedule is null) return;
        // The whole section is rebuilt on each call from the store's runs.
        historyContainer.Children.Clear();
        // Take runs before Select, so rows are built only for the first 20 runs in the store's
        // order.
        var rows = BackupScheduleStore.Shared.Runs(schedule.Id)
            .Take(ShownRuns)
            .ToList()
            .Select(HistoryRow)
            .ToList<FrameworkElement>();
        // With no runs, a single placeholder row stands in.
        if (rows.Count == 0)
            rows.Add(BackupFormLayout.Row(Localizer.Localized("Schedule_form_no_runs_yet"), null, null));
        var history = BackupFormLayout.Section(Localizer.Localized("Schedule_form_history"), rows);
        history.Margin = new Thickness(0, 0, 0, 12);
        historyContainer.Children.Add(history);

        // A queued run counts as running, so the button offers Stop.
        var running = BackupRunQueue.Shared.IsRunning(schedule.Id)
            || BackupRunQueue.Shared.IsQueued(schedule.Id);
        var run = BackupFormLayout.Button(
            running ? Localizer.Localized("Stop") : Localizer.Localized("Schedule_form_run_now"),
            RunOrStop);
        // Stop stays available while running; starting needs the host to allow it, so without a
        // host the button is disabled.
        run.IsEnabled = running || Backups?.CanRun == true;
        var moreButton = BackupFormLayout.Button(Localizer.Localized("Schedule_form_task_history_dots"), ShowAllHistory);
        var actions = BackupFormLayout.Horizontal([moreButton, run], 8);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        historyContainer.Children.Add(actions);
    }

    private FrameworkElement HistoryRow(BackupRun run)
    {
        var title = BackupScheduleText.Run(run);
        var title1 = BackupFormLayout.Title(title);
        var detail1 = BackupFormLayout.Detail(BackupHistoryWindow.Summary(run));
        detail1.FontSize = 11;
        // The id is captured per row, so each Log button opens its own run.
        var runId = run.Id;
        var logButton = BackupFormLayout.Button(Localizer.Localized("Schedule_form_log"), () => ShowLog(runId));
        AutomationProperties.SetName(logButton, string.Format(Localizer.Localized("Schedule_form_log_of"), title));
        var row = BackupFormLayout.Row(title1, detail1, logButton);

        var mark = BackupScheduleMarks.Mark(run.Status);
        var icon = BackupScheduleMarks.Icon(mark.Item1, 16, mark.Item2);
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 8, 0);
        icon.ToolTip = BackupRun.StatusTitle(run.Status);
        AutomationProperties.SetName(icon, BackupRun.StatusTitle(run.Status));
        // A new first column is inserted and every existing child moves one column right, leaving
        // column 0, the default for the icon added last, free.
        row.ColumnDefinitions.Insert(0, new ColumnDefinition { Width = GridLength.Auto });
        foreach (UIElement child in row.Children)
            Grid.SetColumn(child, Grid.GetColumn(child) + 1);
        row.Children.Add(icon);
        return row;
    }

    private void RunOrStop() { if (Schedule is { } schedule) Backups?.RunOrStop(schedule.Id); }

    private void ShowAllHistory() => BackupHistoryWindow.Show(Schedule?.Id);

    public void ShowLog(Guid runID)
    {
        // Needs a schedule and a window, and opens only one log sheet at a time; the callback
        // passed to Begin clears logSheet when the sheet ends.
        if (Schedule is not { } schedule || OwnerWindow is not { } window || logSheet is not null) return;

        // The log comes from the store, so the selected schedule in
        // settings can change while this sheet is up; the sheet shows
        // this one, without switching settings to it.
        var sheet = new BackupRunLogSheet(schedule.Id, runID);
        logSheet = sheet;
        sheet.Begin(window, () => logSheet = null);
    }

    // ===================================================================
    // Approval
    // ===================================================================

    public void RefreshStatus()
    {
        if (Schedule is not { } schedule || Backups is not { } host) return;
        // A sync titles the row as approval, a backup as safe mode.
        approveTitle.Text = schedule.IsSync
            ? Localizer.Localized("Schedule_form_approval") : Localizer.Localized("Schedule_form_safe_mode");
        // Another schedule starts hidden, so the last one's answer
        // never shows on it while its own is read.
        if (statusScheduleID != schedule.Id)
        {
            statusScheduleID = schedule.Id;
            BackupFormLayout.Show(approveRow, false);
        }

        // The generation and the captured id drop an answer when a newer refresh started or
        // another schedule is shown.
        statusGeneration++;
        var generation = statusGeneration;
        var scheduleID = schedule.Id;
        SyncMain.Then(host.ApprovalAsync(schedule),
            (approval, error) =>
            {
                if (generation != statusGeneration || Schedule?.Id != scheduleID) return;
                // A failed request passes null, which hides the row.
                ShowApproval(error is null ? approval : null, Schedule);
            });
    }

    private void ShowApproval(bool? approval, BackupSchedule? schedule)
    {
        // Null hides the row; otherwise the icon and label show approved or not, and the Approve
        // button shows only when not approved and is enabled only for an editable schedule.
        if (approval is not { } approved) { BackupFormLayout.Show(approveRow, false); return; }
        BackupFormLayout.Show(approveRow, true);

        // A green check for approved, an orange circle for the action.
        approvalIcon.Content = approved ? BackupScheduleMarks.Icon("checkmark.circle.fill", 14, "LegacySuccessAccentBrush")
            : NeedsApprovalIcon();
        approvalLabel.Text = approved ? Localizer.Localized("Schedule_form_approved") : Localizer.Localized("Schedule_form_needs_approval");
        BackupFormLayout.Show(approveButton, !approved);
        approveButton.IsEnabled = schedule is not null && !IsReadOnly(schedule);
    }

    private static FrameworkElement NeedsApprovalIcon()
    {
        // A filled circle with an exclamation mark on a 16 unit canvas.
        var canvas = new Canvas { Width = 16, Height = 16 };
        var circle = new System.Windows.Shapes.Ellipse { Width = 14.8, Height = 14.8 };
        Canvas.SetLeft(circle, 0.6);
        Canvas.SetTop(circle, 0.6);
        circle.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "NoticeWarningColorBrush");
        canvas.Children.Add(circle);
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 8,4.2 L 8,9"),
            Stroke = Brushes.White,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        });
        var dot = new System.Windows.Shapes.Ellipse { Width = 1.8, Height = 1.8, Fill = Brushes.White };
        Canvas.SetLeft(dot, 7.1);
        Canvas.SetTop(dot, 10.9);
        canvas.Children.Add(dot);
        // The Viewbox scales the 16-unit canvas to 14 and takes no hits, so clicks reach the icon
        // button holding it.
        return new Viewbox
        {
            Width = 14,
            Height = 14,
            Child = canvas,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    private void ShowFileName(BackupSchedule schedule)
    {
        var name = PreviewName(schedule);
        // Text and tooltip carry the same name, so a trimmed preview can still be read in full.
        namePreview.Text = name;
        namePreview.ToolTip = name;
    }

    private string PreviewName(BackupSchedule schedule)
    {
        // With no driver and no connection, both comparisons against null are true, so the flat
        // kind is assumed; the name uses the first checked database, or "database" when none is
        // checked, and the current time.
        var connection = schedule.Connection is { } reference
            ? BackupScheduleStore.Shared.Connection(reference) : null;
        var output = BackupSchedule.OutputKind(
            // The flat format comes from pg_dump versions; from the
            // open driver when there is one, from the connection
            // otherwise.
            driver?.VersionsSupported().Values.Any(tool => tool.StartsWith("pg_", StringComparison.Ordinal))
                ?? (connection?.Driver() != SQLDriver.MySQL && connection?.Driver() != SQLDriver.MariaDB),
            schedule.Options,
            schedule.Gzip);
        // An empty pattern falls back to the default one; the sanitized name then gets the
        // extension of the output kind.
        var pattern = schedule.NamePattern.Count == 0
            ? BackupSchedule.DefaultNamePattern : schedule.NamePattern;
        return BackupSchedule.SanitizeFileName(BackupRunner.NameFromPattern(
            pattern, connection, schedule.Databases.FirstOrDefault() ?? "database", null, DateTime.Now))
            + BackupSchedule.FileExtension(output);
    }

    /// <summary>
    /// Context for the name pattern editor; a null, empty or blank database name makes "untitled"
    /// the default name.
    /// </summary>
    private static ExportFileNameContext NameContext(Connection? connection, string? database) => new()
    {
        Connection = connection,
        DatabaseName = database,
        TableNameFallback = "unknown_table",
        DefaultName = string.IsNullOrWhiteSpace(database) ? "untitled" : database,
    };

    // ===================================================================
    // Picking a database, a folder, or a file.
    // ===================================================================

    /// Shows what each side holds: a folder, a connection, or a missing one.
    private void FillSides(BackupSchedule schedule)
    {
        var store = BackupScheduleStore.Shared;
        // A folder source with a non-empty path shows the folder; otherwise a connection reference
        // shows the connection, or its saved name when the store lacks it. A folder source with an
        // empty path shows as empty.
        if (schedule.SourceFolder is { Path.Length: > 0 } folder) sourceField.ShowFolder(folder.Path);
        else if (schedule.Connection is { } reference && schedule.SourceFolder is null)
        {
            if (store.Connection(reference) is { } connection) sourceField.Show(connection);
            else sourceField.ShowMissing(reference.NameSnapshot);
        }
        else sourceField.Show(null);

        // A sync target's connection comes first; a backup with a folder path shows the folder;
        // anything else shows the empty placeholder.
        if (schedule.Target?.Connection is { } targetReference)
        {
            if (store.Connection(targetReference) is { } connection) targetField.Show(connection);
            else targetField.ShowMissing(targetReference.NameSnapshot);
        }
        else if (!schedule.IsSync && schedule.FolderPath.Length > 0) targetField.ShowFolder(schedule.FolderPath);
        else targetField.Show(null);
    }

    private void ShowKind(BackupSchedule schedule)
    {
        // A non-null SourceFolder, even with an empty path, makes this a dump-file source.
        var isFiles = schedule.SourceFolder is not null;
        foreach (var row in databaseRows) BackupFormLayout.Show(row, !isFiles);
        foreach (var row in fileRows) BackupFormLayout.Show(row, isFiles);
        // The Advanced button and the database footer belong to backups, so a sync hides them.
        BackupFormLayout.Show(advancedButton, !schedule.IsSync);
        BackupFormLayout.Show(databasesFooter, !isFiles && !schedule.IsSync);

        notifyTitle.Text = schedule.IsSync
            ? Localizer.Localized("Schedule_form_notify_sync_works") : Localizer.Localized("Schedule_form_notify_backup_works");
        // Only a sync hides the gzip row here; for a backup FillTools decides it.
        if (schedule.IsSync) BackupFormLayout.Show(gzipRow, false);

        // A sync schedule's side is always a connection; the file setup
        // applies only when the backup has a folder to write into.
        var writesAFile = !schedule.IsSync && schedule.FolderPath.Length > 0;
        BackupFormLayout.Show(nameRow, writesAFile);
        BackupFormLayout.Show(keepRow, writesAFile);

        var target = schedule.Target;
        // Target rows show for a sync; the back-up-first switch shows only for a target whose
        // engine is in the MySQL family, and the keep-backups field only when that switch is on
        // too.
        BackupFormLayout.Show(targetDatabaseRow, target is not null);
        BackupFormLayout.Show(createsMissingRow, target is not null);
        var targetConnection = target is null ? null
            : BackupScheduleStore.Shared.Connection(target.Connection);
        var mySqlTarget = targetConnection is not null
            && SyncConnector.Engine(targetConnection) is { } engine
            && engine.IsMySQLFamily();
        BackupFormLayout.Show(backsUpRow, mySqlTarget);
        BackupFormLayout.Show(keepBackupsRow, mySqlTarget && target?.BacksUpFirst == true);
        BackupFormLayout.Show(scriptsSection, !schedule.IsSync);

        sourceFooter.Text = isFiles
            ? Localizer.Localized("Schedule_form_restores_newest_file")
            : schedule.IsSync
            ? Localizer.Localized("Schedule_form_syncs_into_same_name")
            : Localizer.Localized("Schedule_form_each_database_own_file");

        // The target's footer shows only for a sync target.
        targetFooter.Text = Localizer.Localized("Schedule_form_sync_replaces_tables");
        BackupFormLayout.Show(targetFooter, target is not null);
    }

    private static bool IsReadOnly(BackupSchedule schedule)
    {
        var store = BackupScheduleStore.Shared;
        return store.IsReadOnly || (schedule.IsSync && store.SyncsAreReadOnly);
    }

    private void ShowSourcePicker()
    {
        if (Schedule is not { } schedule || IsReadOnly(schedule)) return;
        // The picker is built once and reused; Toggle opens or closes it at the field, marking the
        // connection held now.
        sourcePicker ??= new BackupConnectionPicker(Localizer.Localized("Sync_choose_folder_files"))
        {
            ChoseConnection = ChooseSource,
            ChoseFolder = ChooseSourceFolder,
        };
        // The connection held now; nothing is marked for a folder.
        Connection? chosen = schedule.SourceFolder is null
            && schedule.Connection is { } reference
                ? BackupScheduleStore.Shared.Connection(reference)
                : null;
        sourcePicker.Toggle(sourceField, chosen);
    }

    private void ShowTargetPicker()
    {
        if (Schedule is not { } schedule || IsReadOnly(schedule)) return;
        targetPicker ??= new BackupConnectionPicker(Localizer.Localized("Schedule_form_choose_folder_dots"))
        {
            ChoseConnection = ChooseTarget,
            ChoseFolder = ChooseTargetFolder,
        };
        var chosen = schedule.Target is null ? null
            : BackupScheduleStore.Shared.Connection(schedule.Target.Connection);
        targetPicker.Toggle(targetField, chosen);
    }

    private void ChooseSource(Connection connection)
    {
        // The checks follow the schedule's kind: with a target the connection must be syncable,
        // without one it must be backupable, and either way it must be able to run unattended;
        // otherwise an alert explains and nothing changes.
        if (Schedule is not { } schedule) return;
        // A sync source needs an engine to sync with.
        if (schedule.Target is not null
            && !SyncConnector.Engine(connection).HasValue)
        {
            ShowAlert(string.Format(Localizer.Localized("Schedule_form_cant_be_synced"), connection.Name),
                Localizer.Localized("Schedule_form_sync_works_with"));
            return;
        }
        if (schedule.Target is null
            && !BackupScheduleChecks.CanBackUp(connection))
        {
            ShowAlert(string.Format(Localizer.Localized("Schedule_form_cant_be_backed_up"), connection.Name),
                Localizer.Localized("Schedule_form_backups_work_with"));
            return;
        }
        var problem = schedule.Target is not null
            ? SyncUnattended.Problem(connection)
            : BackupRunner.UnattendedProblem(connection);
        if (problem is not null)
        {
            ShowAlert(string.Format(Localizer.Localized("Schedule_form_cant_run_on_schedule"), connection.Name), Localizer.Localized(problem));
            return;
        }
        Choose(connection);
    }

    private bool CanMakeSync()
    {
        // True unless the store holds syncs as read-only; then it alerts and refuses.
        if (!BackupScheduleStore.Shared.SyncsAreReadOnly) return true;
        ShowAlert(Localizer.Localized("Schedule_form_syncs_cant_be_changed"),
            Localizer.Localized("Schedule_form_newer_melsavel_saved"));
        return false;
    }

    /// <summary>
    /// Dump files in a folder become the source; the connection and
    /// its settings are cleared.
    /// </summary>
    private void ChooseSourceFolder()
    {
        // A folder source turns the schedule into a sync, so it goes through CanMakeSync; the id
        // is kept to check after the modal dialog.
        if (Schedule is not { } schedule || !CanMakeSync()) return;
        var scheduleID = schedule.Id;
        // File existence and name checks are off and a placeholder file name is preset, so the
        // dialog can be confirmed inside a folder without picking a real file.
        var dialog = new OpenFileDialog
        {
            Title = Localizer.Localized("Schedule_form_choose_dump_folder"),
            Multiselect = true,
            CheckFileExists = false,
            ValidateNames = false,
            FileName = Localizer.Localized("Sync_this_folder_file_name"),
        };
        if (schedule.SourceFolder?.Path is { Length: > 0 } path && Directory.Exists(path))
            dialog.InitialDirectory = path;
        var owner = OwnerWindow;
        // When the shown schedule changed during the modal dialog, the choice applies to nothing.
        if ((owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) != true
            || Schedule?.Id != scheduleID) return;
        // Only names that exist as files count; with none, the folder of the typed name is used if
        // it exists, otherwise nothing happens.
        var chosen = dialog.FileNames.Where(File.Exists).ToList();
        List<SyncScheduleDumpFile> files = [];
        string folder;
        if (chosen.Count > 0)
        {
            // The folder is that of the first chosen file; files from another folder are left out,
            // compared without case.
            folder = Path.GetDirectoryName(chosen[0]) ?? "";
            // The dump patterns within it; another folder's files
            // stay there.
            foreach (var file in chosen.Where(file =>
                string.Equals(Path.GetDirectoryName(file), folder, StringComparison.OrdinalIgnoreCase)))
            {
                // Files sharing a pattern add it only once.
                var dumpFile = new SyncScheduleDumpFile(Path.GetFileName(file));
                if (!files.Any(other => other.Pattern == dumpFile.Pattern)) files.Add(dumpFile);
            }
        }
        else if (Path.GetDirectoryName(dialog.FileName) is { } chosenFolder
            && Directory.Exists(chosenFolder)) folder = chosenFolder;
        else return;
        // The connection, its database choices, scopes and dump options are cleared; a schedule
        // without a target also loses its output folder, and an unnamed one takes the folder's
        // last segment.
        Save(s =>
        {
            s.SourceFolder = new SyncScheduleFolder(folder, files);
            s.Connection = null;
            s.Databases = [];
            s.Scopes = new Dictionary<string, SyncScheduleScope>();
            s.DumpOptions = new Dictionary<string, SyncDumpOptions>();
            if (s.Target is null) s.FolderPath = "";
            if (s.Name.Length == 0) s.Name = FolderName(folder);
        });
        // Show refills the form for the new source kind.
        if (Schedule is { } chosenSchedule) Show(chosenSchedule);
    }

    private static string FolderName(string folder)
    {
        // Trailing separators are trimmed first, so C:\Dumps\ gives Dumps; an empty result falls
        // back to the full path.
        var name = Path.GetFileName(folder.TrimEnd('\\', '/'));
        return name.Length > 0 ? name : folder;
    }

    // ===================================================================
    // Sync target
    // ===================================================================

    private void ChooseTarget(Connection connection)
    {
        if (Schedule is not { } schedule) return;
        // A target needs a sync engine and must pass the unattended check; a schedule that isn't
        // yet a sync also needs CanMakeSync.
        var engine = SyncConnector.Engine(connection);
        if (engine is null)
        {
            ShowAlert(string.Format(Localizer.Localized("Schedule_form_cant_be_synced"), connection.Name),
                Localizer.Localized("Schedule_form_sync_works_with"));
            return;
        }
        if (SyncUnattended.Problem(connection) is { } problem)
        {
            ShowAlert(string.Format(Localizer.Localized("Schedule_form_cant_run_on_schedule"), connection.Name), Localizer.Localized(problem));
            return;
        }
        if (schedule.Target is null && !CanMakeSync()) return;
        var reference = BackupScheduleStore.Reference(connection);
        // Only the same referenced database remembers its own list;
        // another database or connection starts unchecked instead of
        // inheriting another database's names.
        var isSame = schedule.Target?.Connection.ConnectionID == reference.ConnectionID
            && schedule.Target?.Connection.SourceID == reference.SourceID;
        Save(s =>
        {
            // The same connection only refreshes the reference, keeping the target's database and
            // settings.
            if (isSame && s.Target is not null) s.Target.Connection = reference;
            else
            {
                // A new target; creating, backing up first and keeping
                // carry over from the previous one.
                var target = new SyncScheduleTarget(reference);
                if (s.Target is { } previous)
                {
                    target.CreatesMissing = previous.CreatesMissing;
                    target.BacksUpFirst = previous.BacksUpFirst;
                    target.KeepBackups = previous.KeepBackups;
                }
                s.Target = target;
                // A new target replaces any backup folder.
                s.FolderPath = "";
            }
        });
        // Another target is listed afresh.
        if (!isSame)
        {
            // Clearing the listing state and bumping the generation lists the new target afresh
            // and makes a listing in flight discard its result.
            listingTargetKey = null;
            targetListingGeneration++;
            targetListingError = null;
        }
        if (Schedule is { } updated) Show(updated);
    }

    private void FillFiles(BackupSchedule schedule)
    {
        if (schedule.SourceFolder is not { } folder) return;
        // The checked entries are the kept patterns; the folder is listed only when its path
        // differs from the last one listed.
        filesList.Checked = folder.Files.Select(file => file.Pattern).ToList();
        if (listedFolder != folder.Path) ListFiles();
    }

    private void ListFiles()
    {
        if (Schedule?.SourceFolder is not { Path.Length: > 0 } folder) return;
        // Recorded before listing, so a refill doesn't list the same folder again; the reload
        // button calls this directly to list anyway.
        listedFolder = folder.Path;

        var entries = SyncDumpFile.Files(folder.Path);
        // Unreadable, told apart from an empty folder.
        if (entries is null)
        {
            filesList.ServerNames = [];
            filesList.State = BackupChecklistState.Message(Localizer.Localized("Schedule_form_cant_read_folder"), true);
            return;
        }
        List<string> patterns = [];
        // Names containing ".partial-" are skipped, and files that map to the same pattern add it
        // once.
        foreach (var entry in entries.Where(file => !file.Name.Contains(".partial-")))
        {
            var pattern = SyncScheduleDumpFile.PatternOf(entry.Name);
            if (!patterns.Contains(pattern)) patterns.Add(pattern);
        }
        filesList.ServerNames = patterns;
        filesList.State = patterns.Count == 0
            ? BackupChecklistState.Message(Localizer.Localized("Schedule_form_folder_no_files"), true) : BackupChecklistState.Idle;
    }

    private void SaveFiles(List<string> patterns) => Save(s =>
    {
        if (s.SourceFolder is not { } folder) return;
        // An entry already kept survives a re-check.
        var kept = folder.Files;
        // A checked pattern maps to its kept entry when there is one, or to a new entry; unchecked
        // patterns drop out.
        folder.Files = patterns.Select(pattern =>
            kept.FirstOrDefault(file => file.Pattern == pattern) ?? new SyncScheduleDumpFile(pattern)).ToList();
        s.SourceFolder = folder;
    });

    private void FillTarget(BackupSchedule schedule, bool isOther)
    {
        var target = schedule.Target;
        if (target is null) return;
        createsMissingSwitch.IsChecked = target.CreatesMissing;
        backsUpSwitch.IsChecked = target.BacksUpFirst;
        // The keep field is left alone while being edited, unless another schedule is shown.
        if (isOther || !keepBackupsField.IsEditing) keepBackupsField.Value = target.KeepBackups;
        FillTargetDatabases(schedule);
        ListTargetDatabasesIfNeeded(schedule);
    }

    private void FillTargetDatabases(BackupSchedule schedule)
    {
        var target = schedule.Target;
        if (target is null) return;
        // The flag is saved and restored rather than cleared, since this runs both inside Fill and
        // from listing callbacks; while set, rebuilding the items doesn't save a selection.
        var kept = isFilling;
        isFilling = true;
        try
        {
            targetDatabasePopup.Items.Clear();
            var choices = new List<string>();

            // The first choice keeps the source's name, or the file's
            // for a folder.
            var sameName = schedule.SourceFolder is null
                ? Localizer.Localized("Schedule_form_same_name_as_source") : Localizer.Localized("Schedule_form_same_name_as_file");
            // The first item has no Tag, so choosing it saves a null database.
            targetDatabasePopup.Items.Add(new ComboBoxItem { Content = sameName });
            // The referenced connection's list, and whatever the
            // referenced database was when nothing was listed since.
            if (BackupScheduleStore.Shared.Connection(target.Connection) is { } connection
                && ListedTargetDatabases.TryGetValue(connection.Key, out var listing))
                choices.AddRange(listing);
            // A referenced database missing from the listing is added, so the current choice stays
            // selectable.
            if (target.Database is { } referenced && !choices.Contains(referenced)) choices.Add(referenced);
            if (choices.Count > 0)
                targetDatabasePopup.Items.Add(new Separator());
            foreach (var name in choices)
                targetDatabasePopup.Items.Add(new ComboBoxItem { Content = name, Tag = name });
            // A listing in progress, or its failure, shows as a disabled item at the end.
            if (listingTargetKey is not null || targetListingError is not null)
                targetDatabasePopup.Items.Add(new ComboBoxItem
                {
                    Content = targetListingError ?? Localizer.Localized("Schedule_form_listing_databases"),
                    IsEnabled = false,
                });
            // The chosen database, or the first item.
            var item = target.Database is { } database
                ? targetDatabasePopup.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(choice => choice.Tag as string == database)
                : null;
            // A database matching no item selects the first, the same-name choice.
            targetDatabasePopup.SelectedItem = item ?? targetDatabasePopup.Items[0];
        }
        finally { isFilling = kept; }
    }

    /// <summary>
    /// A target's list still arriving when the form fills is filled
    /// again when it ends.
    /// </summary>
    private void ListTargetDatabasesIfNeeded(BackupSchedule schedule)
    {
        if (schedule.Target is not { } target
            || BackupScheduleStore.Shared.Connection(target.Connection) is not { } connection
            || SyncConnector.Engine(connection) is null)
            return;
        var key = connection.Key;
        // Nothing starts when the names are cached for the session, a listing for this key is
        // running, or an error is still shown.
        if (ListedTargetDatabases.ContainsKey(key) || Equals(listingTargetKey, key)
            || targetListingError is not null) return;
        listingTargetKey = key;
        targetListingGeneration++;
        var generation = targetListingGeneration;
        // Connects with a copy of the connection; the callback receives the session and failure
        // text along with any thrown error.
        SyncMain.Then(SyncConnector.ConnectAsync(Copy(connection), "", false, true, null),
            (result, error) =>
            {
                var (listing, failure) = result;
                // A listing another one replaced is dropped.
                if (generation != targetListingGeneration)
                {
                    listing?.ShutDown();
                    return;
                }
                if (listing is null)
                {
                    // The connection's own reason, or a general one.
                    listingTargetKey = null;
                    var reason = error?.Message ?? failure ?? "";
                    targetListingError = reason.Trim().Length == 0
                        ? Localizer.Localized("Schedule_form_databases_couldnt_be_listed")
                        : reason;
                    if (Schedule is { } current) FillTargetDatabases(current);
                    return;
                }
                // The session is shut once names are read, even when a newer listing made the
                // answer stale.
                SyncMain.Then(ListDatabases(listing), (listed, _) =>
                {
                    listing.ShutDown();
                    if (generation != targetListingGeneration) return;
                    // Hidden database names are removed, and a read that returned no names caches
                    // an empty list.
                    ListedTargetDatabases[key] = listed.Names?
                        .Where(name => !SyncHiddenDatabases.Names.Contains(name)).ToList() ?? [];
                    listingTargetKey = null;
                    if (Schedule is { } current) FillTargetDatabases(current);
                });
            });
        // Filled now so the popup shows the listing item until the answer arrives.
        FillTargetDatabases(schedule);
    }

    private void TargetDatabaseChanged()
    {
        if (isFilling) return;
        var database = (targetDatabasePopup.SelectedItem as ComboBoxItem)?.Tag as string;
        Save(s => { if (s.Target is not null) s.Target.Database = database; });
    }

    private void BacksUpChanged(bool on)
    {
        Save(s => { if (s.Target is not null) s.Target.BacksUpFirst = on; });
        // ShowKind runs again so the keep-backups row follows the switch.
        if (Schedule is { } schedule) ShowKind(schedule);
    }

    // ===================================================================
    // Tools and options
    //
    // The driver's dump tools by version, and the dump options it lists.
    // ===================================================================

    private void FillTools(BackupSchedule schedule)
    {
        // The driver comes first, since tool titles and dump options come from it; with no driver
        // both popups hold only their first item.
        LoadDriver(schedule);
        toolPopup.Items.Clear();
        toolTitles.Clear();
        toolPopup.Items.Add(new ComboBoxItem { Content = Localizer.Localized("Schedule_form_automatic") });
        toolTitles.Add(null);
        // Titles sort descending by ordinal comparison, so "16" precedes "15" and, across lengths,
        // "9" precedes "10".
        foreach (var tool in driver?.VersionsSupported().Keys.OrderByDescending(title => title, StringComparer.Ordinal).ToList() ?? [])
        {
            toolPopup.Items.Add(new ComboBoxItem { Content = tool });
            toolTitles.Add(tool);
        }
        // A title no longer listed is kept, disabled.
        if (schedule.ToolTitle is { } chosen)
        {
            if (!toolTitles.Contains(chosen))
            {
                toolPopup.Items.Add(new ComboBoxItem { Content = chosen, IsEnabled = false });
                toolTitles.Add(chosen);
            }
            toolPopup.SelectedIndex = toolTitles.IndexOf(chosen);
        }
        else toolPopup.SelectedIndex = 0;

        optionsPopup.Items.Clear();
        optionsPopup.Items.Add(new ComboBoxItem { Content = Localizer.Localized("Schedule_form_add_option_dots") });
        // Index 0 is the add-option prompt; each driver option carries itself in Tag for
        // AddOption.
        foreach (var option in driver?.DumpDatabaseOptions() ?? [])
            optionsPopup.Items.Add(new ComboBoxItem { Content = option, Tag = option });
        optionsPopup.SelectedIndex = 0;
        // The gzip row shows only for a driver none of whose tools start with "pg_".
        var flat = driver?.VersionsSupported().Values.Any(tool => tool.StartsWith("pg_", StringComparison.Ordinal)) == true;
        BackupFormLayout.Show(gzipRow, driver is not null && !flat);
    }

    /// <summary>
    /// The driver of the schedule's connection, kept while the
    /// connection stays the same.
    /// </summary>
    private void LoadDriver(BackupSchedule schedule)
    {
        if (schedule.Connection is not { } reference)
        {
            driver = null;
            driverKey = null;
            return;
        }
        if (BackupScheduleStore.Shared.Connection(reference) is not { } connection)
        {
            driver = null;
            driverKey = null;
            return;
        }
        var key = connection.Key;
        // The same key with a loaded driver keeps it; a missing reference or a connection the
        // store lacks clears both fields.
        if (Equals(key, driverKey) && driver is not null) return;
        driverKey = key;
        driver = BackupScheduleChecks.Driver(connection);
    }

    // ===================================================================
    // Saving
    // ===================================================================

    private void Save(Action<BackupSchedule> change)
    {
        // Ignored while the form fills or when nothing is shown.
        if (isFilling || Schedule is not { } schedule) return;
        // The change runs on a clone, and Schedule takes the changed copy only after change
        // returns.
        var updated = schedule.Clone();
        change(updated);
        Schedule = updated;

        var saved = updated.Clone();
        BackupScheduleStore.Shared.Update(saved.Id, stored =>
        {
            // What runs and approvals wrote during the edit isn't lost;
            // the later occurrence wins.
            var lastOccurrence = Later(stored.LastOccurrence, saved.LastOccurrence);
            var approvedFingerprint = stored.ApprovedFingerprint;
            var approvedPlan = stored.ApprovedPlan;
            var approvedAt = stored.ApprovedAt;
            var approvedParts = stored.ApprovedParts;
            var approvalWithdrawn = stored.ApprovalWithdrawn;
            var restoredFiles = stored.RestoredFiles;
            var madeDatabases = stored.MadeDatabases;
            // Every writable property is overwritten from the edit, then the run and approval
            // fields read before are put back, so an edit doesn't overwrite what runs and
            // approvals stored in the meantime.
            Assign(stored, saved.Clone());
            stored.LastOccurrence = lastOccurrence;
            stored.ApprovedFingerprint = approvedFingerprint;
            stored.ApprovedPlan = approvedPlan;
            stored.ApprovedAt = approvedAt;
            stored.ApprovedParts = approvedParts;
            stored.ApprovalWithdrawn = approvalWithdrawn;
            stored.RestoredFiles = restoredFiles;
            stored.MadeDatabases = madeDatabases;
        });
        // The store's copy, with those kept fields, becomes the form's schedule; approval is then
        // re-read and the host told.
        if (BackupScheduleStore.Shared.Schedule(saved.Id) is { } fresh) Schedule = fresh;
        RefreshStatus();
        Backups?.ScheduleDidChange(saved);
    }

    /// <summary>
    /// The later of two times, or whichever is non-null: a stored 10:05 against an edited 09:00
    /// keeps 10:05, and null against 09:00 keeps 09:00.
    /// </summary>
    private static DateTime? Later(DateTime? first, DateTime? second) =>
        first is { } a && second is { } b ? (a > b ? a : b) : first ?? second;

    private static void Assign(BackupSchedule target, BackupSchedule source)
    {
        // Copies each public instance property with both accessors and no index parameters,
        // assigning the value GetValue returns; properties lacking a setter keep the target's
        // values.
        foreach (var property in typeof(BackupSchedule).GetProperties(
            BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                property.SetValue(target, property.GetValue(source));
        }
    }

    /// <summary>
    /// The name and scripts, saved a little after typing pauses.
    /// </summary>
    private void SaveTextSoon()
    {
        // Stop then Start restarts the interval, so only the last keystroke's timer reaches its
        // tick.
        pendingTextSave.Stop();
        pendingTextSave.Start();
    }

    public void SaveText()
    {
        // The pending tick is stopped first, so a save made now isn't repeated by the timer.
        pendingTextSave.Stop();
        if (Schedule is not { } schedule) return;
        var name = nameField.Text;
        var before = beforeEditor.Text;
        var after = afterEditor.Text;
        // Nothing is saved when the name and both scripts already match the schedule.
        if (schedule.Name == name
            && schedule.Before.Script == before
            && schedule.After.Script == after) return;
        Save(s =>
        {
            s.Name = name;
            s.Before.Script = before;
            s.After.Script = after;
        });
    }

    private void Approve()
    {
        if (Schedule is not { } schedule) return;
        // Pending typing is saved before approving, so the approval covers the text as shown.
        SaveText();
        Backups?.Approve(schedule.Id);
    }

    /// <summary>
    /// The approval details in a popup under the icon.
    /// </summary>
    private async void ShowApprovalDetails()
    {
        // A click on the icon closes an open popup; one that just
        // closed on this click's mouse down isn't reopened by it.
        if (approvalPopup?.IsOpen == true)
        {
            approvalPopup.IsOpen = false;
            return;
        }
        // A click within 300 ms of a close counts as the click that closed the popup.
        if (Environment.TickCount - approvalPopupClosedAt < 300) return;
        if (Schedule is not { } schedule || Backups is not { } host) return;
        (string, FlowDocument)? details;
        try
        {
            // A failure to read the details is logged and shows nothing.
            details = await host.ApprovalDetailsAsync(schedule);
        }
        catch (Exception error)
        {
            // The failure goes to the log.
            AppDelegate.LogFile($"Schedules: couldn't read the approval of {schedule.Id}: {error.Message}");
            return;
        }
        // Empty details, or another schedule shown by the time they arrive, end here.
        if (details is not ({ } description, { } content) || Schedule?.Id != schedule.Id) return;

        var issue = new BackupIssueView(description, content);
        var popup = new Popup
        {
            Child = issue,
            PlacementTarget = approvalIcon,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
        };
        issue.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape) { args.Handled = true; popup.IsOpen = false; }
        };
        // StaysOpen is false, so a click outside closes the popup; on close the time is recorded,
        // and approvalPopup is cleared only if it still holds this popup.
        popup.Closed += (_, _) =>
        {
            approvalPopupClosedAt = Environment.TickCount;
            if (ReferenceEquals(approvalPopup, popup)) approvalPopup = null;
        };
        approvalPopup = popup;
        popup.IsOpen = true;
        // Focus moves into the popup so Escape reaches its key handler.
        issue.Focus();
    }

    // ===================================================================
    // Header options
    // ===================================================================

    private void LoginChanged(bool isOn)
    {
        // Turning off needs no confirmation.
        if (!isOn)
        {
            ScheduledTaskLauncher.Set(false);
            return;
        }
        var message = string.Format(Localizer.Localized("Schedule_form_auto_start_adds_task"), "MelsaVel Scheduled Tasks") + "\n\n"
            + Localizer.Localized("Schedule_form_auto_start_uninstall");
        // Only the first button turns it on; any other answer leaves it off.
        var alert = new SyncAlertWindow(OwnerWindow, Localizer.Localized("Schedule_form_auto_start_question"), message, [Localizer.Localized("Schedule_form_turn_on"), Localizer.Localized("Cancel")])
            .Ask() == 0;
        if (alert
            && ScheduledTaskLauncher.Set(true) is { } error)
        {
            // Back off what was just written, so the switch doesn't
            // claim login that isn't there.
            ScheduledTaskLauncher.Set(false);
            ShowAlert("MelsaVel", Localizer.Localized(error));
        }
        // The switch takes the launcher's actual state, which also unchecks it when the alert was
        // cancelled.
        loginSwitch.IsChecked = ScheduledTaskLauncher.IsEnabled;
    }

    private void NotifyChanged(bool isOn) => Save(s => s.NotifyOnSuccess = isOn);

    // ===================================================================
    // Schedule
    // ===================================================================

    private void RepeatChanged()
    {
        if (isFilling || repeatPopup.SelectedIndex < 0 || repeatPopup.SelectedIndex >= repeatFrequencies.Count) return;
        // The separator's null entry is ignored.
        if (repeatFrequencies[repeatPopup.SelectedIndex] is not { } frequency) return;
        ChangeRecurrence(recurrence =>
        {
            recurrence.Frequency = frequency;
            // Switching to Once with no date picks today; switching to Weekly with no days picks
            // today's tag, e.g. a Wednesday, DayOfWeek 3, gives tag 4.
            if (frequency == BackupFrequency.Once && recurrence.OnceDay is null)
            {
                var today = DateTime.Today;
                recurrence.OnceDay = new BackupRecurrence.CalendarDay(today.Year, today.Month, today.Day);
            }
            if (frequency == BackupFrequency.Weekly && recurrence.Weekdays.Count == 0)
                recurrence.Weekdays = [(int)DateTime.Today.DayOfWeek + 1];
        });
        // Show refills so the rows for the new frequency appear.
        if (Schedule is { } schedule) Show(schedule);
    }

    private void ChangeRecurrence(Action<BackupRecurrence> change) =>
        Save(s =>
        {
            change(s.Recurrence);
            // Every recurrence edit is followed, in the same save, by PassOverPastOccurrences with
            // the current time.
            s.PassOverPastOccurrences(DateTime.Now);
        });

    private void TimeChanged()
    {
        // No isFilling check here; Save ignores the change while the form fills.
        var hour = timePicker.Hour;
        var minute = timePicker.Minute;
        ChangeRecurrence(recurrence =>
        {
            recurrence.Hour = hour;
            recurrence.Minute = minute;
        });
    }

    private void MinuteChanged()
    {
        if (isFilling) return;
        // A cleared selection of -1 counts as minute 0.
        var minute = Math.Max(0, minutePopup.SelectedIndex);
        ChangeRecurrence(recurrence => recurrence.Minute = minute);
    }

    private void WeekdaysChanged()
    {
        // Collects the tags of the selected segments and saves them sorted, e.g. Friday and Monday
        // save as [2, 6].
        var days = new List<int>();
        for (var i = 0; i < weekdaysControl.Count; i++)
            if (weekdaysControl.IsSelected(i)) days.Add(weekdayTags[i]);
        days.Sort();
        ChangeRecurrence(recurrence => recurrence.Weekdays = days);
    }

    private void DayChanged()
    {
        if (isFilling) return;
        // Index plus one is the day; a cleared selection gives 0, raised to 1.
        var day = dayPopup.SelectedIndex + 1;
        ChangeRecurrence(recurrence => recurrence.DayOfMonth = Math.Max(1, day));
    }

    private void OnceDateChanged()
    {
        var date = datePicker.Date;
        ChangeRecurrence(recurrence =>
            recurrence.OnceDay = new BackupRecurrence.CalendarDay(date.Year, date.Month, date.Day));
    }

    // ===================================================================
    // From
    // ===================================================================

    private void Choose(Connection connection)
    {
        var connectionKey = connection.Key;
        // The chosen connection's driver is kept, so the tool and
        // option lists don't look it up again.
        var previous = Schedule?.Connection;
        var reference = BackupScheduleStore.Reference(connection);
        var chosenDriver = BackupScheduleChecks.Driver(connection);
        // The driver is set before Save, so the Show below finds the same key in LoadDriver and
        // keeps it.
        driver = chosenDriver;
        driverKey = connectionKey;
        Save(s =>
        {
            s.Connection = reference;
            s.SourceFolder = null;
            // Only the same connection remembers its own list.
            if (previous?.ConnectionID != reference.ConnectionID || previous?.SourceID != reference.SourceID)
            {
                s.Databases = connection.Database.Length == 0 ? [] : [connection.Database];
                s.Scopes = new Dictionary<string, SyncScheduleScope>();
                s.DumpOptions = new Dictionary<string, SyncDumpOptions>();
                s.ToolTitle = null;
                s.ServerVersion = null;
                s.Options = BackupScheduleChecks.DefaultOptions(chosenDriver);
                s.Gzip = false;
                // An unnamed schedule takes the connection's name.
                if (s.Name.Length == 0) s.Name = connection.Name;
            }
        });
        if (Schedule is { } schedule) Show(schedule);
    }

    /// <summary>
    /// Listings kept for the session, by connection.
    /// </summary>
    private static readonly Dictionary<ConnectionItemKey, List<string>> ListedTargetDatabases = new();
    /// <summary>
    /// Source database names by connection key, kept for the session and shared by every form.
    /// </summary>
    private static readonly Dictionary<ConnectionItemKey, List<string>> ListedDatabases = new();
    /// <summary>
    /// Server versions by connection key, stored only when a listing returned a non-empty one.
    /// </summary>
    private static readonly Dictionary<ConnectionItemKey, string> ListedVersions = new();

    private void ListDatabasesIfNeeded(BackupSchedule schedule)
    {
        // No connection, one the store lacks, or one that can't be backed up ends any listing;
        // only a missing connection asks the user to choose one.
        if (schedule.Connection is not { } reference
            || BackupScheduleStore.Shared.Connection(reference) is not { } connection
            || !BackupScheduleChecks.CanBackUp(connection))
        {
            StopListing();
            listedKey = null;
            databasesList.ServerNames = null;
            databasesList.State = schedule.Connection is null
                ? BackupChecklistState.Message(Localizer.Localized("Schedule_form_choose_connection_to_list"), false) : BackupChecklistState.Idle;
            return;
        }
        var key = connection.Key;
        // A key already listed or being listed needs nothing more.
        if (Equals(key, listedKey)) return;
        listedKey = key;
        if (ListedDatabases.TryGetValue(key, out var names))
        {
            StopListing();
            ShowListed(names);
            if (ListedVersions.TryGetValue(key, out var version)
                && schedule.ServerVersion != version)
            {
                // The version save is posted with SyncMain.Async because this runs inside Fill,
                // where Save is ignored while isFilling is set; the posted call checks that the
                // same schedule is still shown.
                SyncMain.Async(() =>
                {
                    if (Schedule is { } current && current.Id == schedule.Id)
                        Save(s => s.ServerVersion = version);
                });
            }
            return;
        }
        // Without cached names the list is cleared and a listing starts.
        databasesList.ServerNames = null;
        LoadDatabases();
    }

    /// <summary>
    /// Lists the source's databases, given up after 30 seconds; the
    /// server's version comes back with them.
    /// </summary>
    private void LoadDatabases()
    {
        if (Schedule?.Connection is not { } reference
            || BackupScheduleStore.Shared.Connection(reference) is not { } connection)
            return;
        // Any earlier listing stops first, so its callbacks see a newer generation.
        StopListing();
        var key = connection.Key;
        listedKey = key;
        listingGeneration++;
        var generation = listingGeneration;
        isListing = true;
        databasesList.State = BackupChecklistState.Loading;
        // After 30 seconds a listing that is still current fails with the general message.
        var timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timeout.Tick += (_, _) =>
        {
            timeout.Stop();
            if (generation == listingGeneration && isListing) ListingFailed(null);
        };
        listingTimeout = timeout;
        timeout.Start();
        SyncMain.Then(SyncConnector.ConnectAsync(Copy(connection), "", false, true, null),
            (result, error) =>
            {
                var (listing, failure) = result;
                // A stale or stopped listing shuts the session it just opened.
                if (generation != listingGeneration || !isListing)
                {
                    listing?.ShutDown();
                    return;
                }
                if (listing is null)
                {
                    ListingFailed(error?.Message ?? failure);
                    return;
                }
                // Held so StopListing can shut the session while names are read.
                listingConnection = listing;
                SyncMain.Then(ListDatabases(listing), (listed, listError) =>
                {
                    listing.ShutDown();
                    if (generation != listingGeneration || !isListing) return;
                    listingConnection = null;
                    // Null names mean the read threw, or the service was shut or had no
                    // connection.
                    if (listed.Names is null)
                    {
                        ListingFailed(listError?.Message ?? listed.error);
                        return;
                    }
                    // Stopping ends the timeout and marks the listing done before the names are
                    // cached and shown.
                    StopListing();
                    var version = listed.version ?? "";
                    ListedDatabases[key] = listed.Names;
                    if (version.Length > 0) ListedVersions[key] = version;
                    ShowListed(listed.Names);
                    // A non-empty version is saved; this callback runs outside Fill, so Save
                    // applies it.
                    if (version.Length > 0) Save(s => s.ServerVersion = version);
                });
            });
    }

    /// <summary>
    /// The server's database names and version, read on the
    /// listing's queue.
    /// </summary>
    private static async Task<(List<string>? Names, string? version, string? error)> ListDatabases(
        SyncDatabase listing)
    {
        var service = listing.Service;
        List<string>? names = null;
        string version = "";
        string? failure = null;
        // The work runs on the service's own queue; a shut or unconnected service returns null
        // names with no error, and an exception becomes the error text.
        await service.Queue.Enqueue(() =>
        {
            try
            {
                if (service.IsShutdown || service.database?.AvailableConnection() is null) return;
                service.LoadDatabases();
                names = service.Databases.Select(database => database.Name).ToList();
                version = service.database?.Version ?? "";
            }
            catch (Exception error) { failure = error.Message; }
        });
        return (names, version, failure);
    }

    private static Connection Copy(Connection connection)
    {
        // The listing connects with a new Connection initialised from CopyValue of the raw values
        // and source id, with the password, key, TLS and safe-mode fields set one by one.
        var copy = new Connection();
        copy.InitData((Dictionary<string, object>)ConnectionSourceStore.CopyValue(connection.Raw), connection.SourceID);
        copy.DatabasePassword = connection.DatabasePassword;
        copy.ServerPassword = connection.ServerPassword;
        copy.PrivateKeyPass = connection.PrivateKeyPass;
        copy.PrivateKeyData = connection.PrivateKeyData;
        copy.SafeMode = connection.SafeMode;
        copy.AdvancedSafeMode = connection.AdvancedSafeMode;
        copy.TlsKeyPassword = connection.TlsKeyPassword;
        return copy;
    }

    private void ShowListed(List<string> names)
    {
        // A sync schedule doesn't offer the hidden databases.
        var listed = Schedule?.IsSync == true
            ? names.Where(name => !SyncHiddenDatabases.Names.Contains(name)).ToList() : names;
        databasesList.ServerNames = listed;
        // An empty list shows a message, e.g. a sync whose server holds only hidden databases.
        databasesList.State = listed.Count == 0
            ? BackupChecklistState.Message(Localizer.Localized("Schedule_form_server_listed_none"), true) : BackupChecklistState.Idle;
    }

    /// <summary>
    /// The session's own wording when there is one, a general one
    /// otherwise.
    /// </summary>
    private void ListingFailed(string? message)
    {
        // Returns unless a listing is running, so a late timeout or error after success changes
        // nothing.
        if (!isListing) return;
        StopListing();
        // A null, empty or blank message falls back to the general wording.
        var text = string.IsNullOrWhiteSpace(message) ? null : message!.Trim();
        databasesList.State = BackupChecklistState.Message(
            text ?? Localizer.Localized("Schedule_form_server_didnt_list"), true);
    }

    private void StopListing()
    {
        listingTimeout?.Stop();
        listingTimeout = null;
        // The generation moves only when a listing was running, which is enough to mark its
        // callbacks stale.
        if (isListing)
        {
            isListing = false;
            listingGeneration++;
        }
        if (listingConnection is { } connection)
        {
            listingConnection = null;
            connection.ShutDown();
        }
    }

    private void ToolChanged()
    {
        // An index outside toolTitles is ignored; index 0 saves null for automatic.
        if (isFilling || toolPopup.SelectedIndex < 0 || toolPopup.SelectedIndex >= toolTitles.Count) return;
        var title = toolTitles[toolPopup.SelectedIndex];
        Save(s => s.ToolTitle = title);
    }

    private void AddOption()
    {
        // Index 0 is the prompt, so only a real option is added, and only once.
        if (isFilling || optionsPopup.SelectedIndex <= 0
            || (optionsPopup.SelectedItem as ComboBoxItem)?.Tag is not string option) return;
        var options = optionsField.GetTokens();
        if (!options.Contains(option)) options.Add(option);
        // Tokens are rewritten with isFilling set, so TokenFieldChanged doesn't run OptionsChanged
        // during the rewrite.
        isFilling = true;
        try
        {
            optionsField.ClearTokens();
            optionsField.AddTokens(options);
        }
        finally { isFilling = false; }
        Save(s => s.Options = options);
        if (Schedule is { } changed) ShowFileName(changed);
        // The reset to the prompt is posted to run after the current selection change, guarded so
        // it doesn't add an option again.
        SyncMain.Async(() =>
        {
            isFilling = true;
            try { optionsPopup.SelectedIndex = 0; }
            finally { isFilling = false; }
        });
    }

    /// <summary>
    /// The options as typed, trimmed, blanks dropped.
    /// </summary>
    private void OptionsChanged()
    {
        var options = optionsField.GetTokens()
            .Select(option => option.Trim())
            .Where(option => option.Length > 0)
            .ToList();
        // An unchanged trimmed list saves nothing.
        if (Schedule?.Options is { } current && current.SequenceEqual(options)) return;
        Save(s => s.Options = options);
        // The preview follows, since options feed the output kind and so the extension.
        if (Schedule is { } schedule) ShowFileName(schedule);
    }

    private void GzipChanged(bool isOn)
    {
        Save(s => s.Gzip = isOn);
        // Gzip feeds the output kind, so the preview is refreshed.
        if (Schedule is { } schedule) ShowFileName(schedule);
    }

    /// <summary>
    /// A folder makes this a backup: the sync target and its settings
    /// go.
    /// </summary>
    private void ChooseTargetFolder()
    {
        if (Schedule is not { } schedule) return;
        // Dump files restore into a database, so a file source can't take a folder target.
        if (schedule.SourceFolder is not null)
        {
            ShowAlert(Localizer.Localized("Schedule_form_dump_files_restore_into_database"),
                Localizer.Localized("Schedule_form_choose_connection_for_to"));
            return;
        }
        var scheduleID = schedule.Id;
        string? path;
        // The WinForms folder dialog is disposed after use; a blank selection counts as cancelled.
        using (var folderDialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            folderDialog.ShowNewFolderButton = true;
            if (schedule.FolderPath.Length > 0 && Directory.Exists(schedule.FolderPath))
                folderDialog.SelectedPath = schedule.FolderPath;
            var choice = folderDialog.ShowDialog();
            path = choice == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(folderDialog.SelectedPath)
                ? folderDialog.SelectedPath : null;
        }
        if (path is null || Schedule?.Id != scheduleID) return;
        // Options, tool and gzip reset only when leaving a sync; a backup changing folders keeps
        // its dump settings.
        var currentDriver = driver;
        Save(s =>
        {
            s.FolderPath = path;
            if (s.Target is not null)
            {
                // Leaving a sync, the dump settings start over.
                s.Options = BackupScheduleChecks.DefaultOptions(currentDriver);
                s.ToolTitle = null;
                s.Gzip = false;
            }
            s.Target = null;
            // A target's list doesn't apply any longer.
            s.Scopes = new Dictionary<string, SyncScheduleScope>();
            s.DumpOptions = new Dictionary<string, SyncDumpOptions>();
        });
        if (Schedule is { } chosen) Show(chosen);
    }

    private void RevealFolder()
    {
        if (Schedule?.FolderPath is { Length: > 0 } path) BackupScheduleChecks.Reveal(path);
    }

    private void EditNamePattern()
    {
        if (Schedule is not { } schedule) return;
        var connection = schedule.Connection is { } reference
            ? BackupScheduleStore.Shared.Connection(reference) : null;
        var sheet = new ExportFileNameCustomizeWindow(NameContext(connection,
            schedule.Databases.FirstOrDefault()), schedule.NamePattern);
        if (OwnerWindow is { } owner) sheet.Owner = owner;
        var scheduleID = schedule.Id;
        // Cancelling, or another schedule shown after the modal dialog, keeps the pattern.
        if (sheet.ShowDialog() != true || Schedule?.Id != scheduleID) return;
        var pattern = sheet.SelectedPatterns.ToList();
        // An empty selection saves the default pattern.
        Save(s => s.NamePattern = pattern.Count == 0 ? BackupSchedule.DefaultNamePattern : pattern);
        if (Schedule is { } current) ShowFileName(current);
    }

    // ===================================================================
    // Scripts
    // ===================================================================

    /// <summary>
    /// The seconds as typed, at least one; 600 when they don't parse.
    /// </summary>
    private void TimeoutChanged(TextBox field)
    {
        if (isFilling) return;
        // Parsed in the current culture: "45" saves 45, "0" or "-5" saves 1, "abc" saves 600, and
        // the field is rewritten with the result.
        var seconds = int.TryParse(field.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var value)
            ? Math.Max(1, value) : 600;
        field.Text = seconds.ToString(CultureInfo.InvariantCulture);
        var isBefore = ReferenceEquals(field, beforeTimeout);
        // Nothing is saved when the value equals the stored timeout of that script.
        if (Schedule is { } schedule
            && (isBefore ? schedule.Before.Timeout : schedule.After.Timeout) == seconds) return;
        Save(s =>
        {
            if (isBefore) s.Before.Timeout = seconds;
            else s.After.Timeout = seconds;
        });
    }

    private void AfterWhenChanged()
    {
        if (isFilling) return;
        // Index 0 saves Always; any other index saves BackupSucceeded.
        var when = afterWhenPopup.SelectedIndex == 0 ? BackupScriptWhen.Always : BackupScriptWhen.BackupSucceeded;
        Save(s => s.After.When = when);
    }

    /// <summary>
    /// Tests the shown script as typed.
    /// </summary>
    private void TestScript()
    {
        if (Schedule is null) return;
        // SaveText may replace Schedule, so it is read again afterwards and the test uses the
        // saved script of the shown tab.
        SaveText();
        if (Schedule is not { } schedule) return;
        var isAfter = scriptTabs.SelectedIndex == 1;
        Backups?.TestScript(isAfter ? schedule.After : schedule.Before, schedule, isAfter);
    }
}
