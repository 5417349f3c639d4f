using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Service.Schedules;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Windows.Schedules
{
  // The shared schedule-run history: every schedule's runs, newest first, with a choice to show
  // one schedule's history. One window, so re-showing focuses it and retargets it; its size and
  // position are remembered for the session. Double-clicking a row jumps to the welcome
  // screen's Backups tab for that run.
  internal sealed class BackupHistoryWindow : Window
  {
    static BackupHistoryWindow shared;

    // The size and position it was last closed at, for the session.
    static Rect? lastBounds;

    // The schedule picker's width range; the title past the cap is cut in the middle.
    const double PopupMinWidth = 160;
    const double PopupMaxWidth = 240;

    // The popup's fixed parts besides the title: its padding, borders, and dropdown arrow.
    const double PopupChrome = 34;

    // The history rows being shown.
    List<HistoryRow> rows = new List<HistoryRow>();

    // The rows, in a DataGrid.
    readonly DataGrid grid;

    // The schedule being shown; null shows them all.
    Guid? shownScheduleID;

    // Shown over the grid while there is nothing to list.
    readonly TextBlock emptyLabel = new TextBlock();

    // The schedule choice; every schedule, named, with how many runs each has.
    readonly ComboBox schedulePopup = new ComboBox();

    // Set while the choice is being filled, so its selection stays unhandled.
    bool isFilling;

    const string GridXaml = @"
<DataGrid AutoGenerateColumns='False' IsReadOnly='True' CanUserAddRows='False' CanUserDeleteRows='False' CanUserReorderColumns='False'
          CanUserResizeColumns='True' CanUserResizeRows='False' CanUserSortColumns='False' SelectionMode='Single' SelectionUnit='FullRow'
          HeadersVisibility='Column' GridLinesVisibility='None' RowHeight='24' AlternationCount='2' BorderThickness='0' Margin='0'
          EnableRowVirtualization='True' VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Auto' FocusVisualStyle='{x:Null}'
          Background='{DynamicResource AppWindowSurfaceBrush}' Foreground='{DynamicResource CommonTextBrush}'
          RowBackground='Transparent' AlternatingRowBackground='{DynamicResource HistoryAlternateRowBrush}'>
  <DataGrid.Resources>
    <SolidColorBrush x:Key='HistoryAlternateRowBrush' Color='{DynamicResource ControlForegroundColor}' Opacity='0.05' />
    <SolidColorBrush x:Key='{x:Static SystemColors.HighlightBrushKey}' Color='{DynamicResource DataGridRowSelectedColor}' />
    <SolidColorBrush x:Key='{x:Static SystemColors.InactiveSelectionHighlightBrushKey}' Color='{DynamicResource DataGridRowSelectedColor}' />
    <SolidColorBrush x:Key='{x:Static SystemColors.InactiveSelectionHighlightTextBrushKey}' Color='{DynamicResource ControlForegroundColor}' />
    <Style x:Key='HistoryCellText' TargetType='TextBlock'>
      <Setter Property='FontSize' Value='12' />
      <Setter Property='VerticalAlignment' Value='Center' />
      <Setter Property='TextTrimming' Value='CharacterEllipsis' />
      <Setter Property='Padding' Value='4,0' />
    </Style>
  </DataGrid.Resources>
  <DataGrid.ColumnHeaderStyle>
    <Style TargetType='DataGridColumnHeader' BasedOn='{StaticResource {x:Type DataGridColumnHeader}}'>
      <Setter Property='Background' Value='{DynamicResource AppWindowSurfaceBrush}' />
      <Style.Triggers>
        <Trigger Property='IsMouseOver' Value='True'>
          <Setter Property='Background' Value='{DynamicResource MouseOverColorBrush}' />
        </Trigger>
      </Style.Triggers>
    </Style>
  </DataGrid.ColumnHeaderStyle>
  <DataGrid.CellStyle>
    <Style TargetType='DataGridCell'>
      <Setter Property='Foreground' Value='{DynamicResource CommonTextBrush}' />
      <Setter Property='Background' Value='Transparent' />
      <Setter Property='BorderThickness' Value='0' />
      <Setter Property='FocusVisualStyle' Value='{x:Null}' />
      <Style.Triggers>
        <Trigger Property='IsSelected' Value='True'>
          <Setter Property='Foreground' Value='{DynamicResource DataGridRowSelectedForegroundBrush}' />
          <Setter Property='Background' Value='Transparent' />
          <Setter Property='BorderBrush' Value='Transparent' />
        </Trigger>
      </Style.Triggers>
    </Style>
  </DataGrid.CellStyle>
  <DataGrid.Columns>
    <DataGridTemplateColumn Width='22' MinWidth='22' MaxWidth='22' CanUserResize='False'>
      <DataGridTemplateColumn.CellTemplate>
        <DataTemplate>
          <Image Width='14' Height='14' Source='{Binding Mark}' AutomationProperties.Name='{Binding StatusTitle}' ToolTip='{Binding StatusTitle}'
                 HorizontalAlignment='Center' VerticalAlignment='Center' />
        </DataTemplate>
      </DataGridTemplateColumn.CellTemplate>
    </DataGridTemplateColumn>
    <DataGridTextColumn Width='160' MinWidth='50' Binding='{Binding Schedule}' ElementStyle='{StaticResource HistoryCellText}' />
    <DataGridTextColumn Width='150' MinWidth='50' Binding='{Binding Started}' ElementStyle='{StaticResource HistoryCellText}' />
    <DataGridTextColumn Width='70' MinWidth='50' Binding='{Binding Duration}' ElementStyle='{StaticResource HistoryCellText}' />
    <DataGridTextColumn Width='*' MinWidth='50' Binding='{Binding Result}'>
      <DataGridTextColumn.ElementStyle>
        <Style TargetType='TextBlock' BasedOn='{StaticResource HistoryCellText}'>
          <Setter Property='ToolTip' Value='{Binding Result}' />
        </Style>
      </DataGridTextColumn.ElementStyle>
    </DataGridTextColumn>
  </DataGrid.Columns>
</DataGrid>";

    // Shows the one history window, scoped to a schedule (null for all), bringing it forward
    // if it is already open.
    public static void Show(Guid? scheduleID)
    {
      // The window is created once and reused until it closes; Closed clears this field, so the
      // next Show builds a new one that starts from lastBounds.
      BackupHistoryWindow window = shared ?? new BackupHistoryWindow();
      shared = window;
      // The scope is set before Reload so the choice list and the rows agree. If the schedule is
      // gone, FillPopup sets this back to null.
      window.shownScheduleID = scheduleID;
      window.Reload();

      // Show runs only when the window is hidden, and a minimized window is restored first.
      // Activate then brings an open window forward instead of creating a second one.
      if (!window.IsVisible)
        window.Show();
      if (window.WindowState == WindowState.Minimized)
        window.WindowState = WindowState.Normal;
      window.Activate();
    }

    BackupHistoryWindow()
    {
      SetResourceReference(Window.StyleProperty, "DialogBorderlessResizableWindow");
      Title = Localizer.Localized("Schedule_task_history");
      Width = 680;
      Height = 420;
      MinWidth = 480;
      MinHeight = 240;
      ResizeMode = ResizeMode.CanResize;

      // Bounds from an earlier close in this session replace the defaults above, so the window
      // reopens where it was left.
      if (lastBounds is Rect bounds)
      {
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
      }
      else
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

      // A header with the schedule popup for the right edge, then the history. The popup's
      // width follows its widest title, between two limits; past the maximum the title is cut
      // in the middle, the run count on the right unchanged.
      Grid root = new Grid();
      root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // the popup's header
      root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) }); // the separator
      root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // the history

      Grid header = new Grid { Margin = new Thickness(12, 8, 12, 8) };
      schedulePopup.Height = 24;
      schedulePopup.FontSize = 12;
      schedulePopup.Width = PopupMinWidth;
      schedulePopup.HorizontalAlignment = HorizontalAlignment.Right;
      schedulePopup.VerticalAlignment = VerticalAlignment.Center;
      schedulePopup.ItemTemplate = ChoiceTemplate; // the cut title, but whole in the dropdown
      AutomationProperties.SetName(schedulePopup, Localizer.Localized("Schedule_schedule"));
      // FillPopup changes Items and SelectedItem, which raises SelectionChanged. The isFilling
      // check keeps those changes from calling Reload again from inside Reload.
      schedulePopup.SelectionChanged += (sender, args) =>
      {
        // Only a choice the user made counts; the filling selects one, and selection handling
        // is set aside for it.
        if (isFilling || schedulePopup.SelectedItem is not ScheduleChoice choice)
          return;

        // The All choice carries a null Id, so choosing it clears the scope.
        shownScheduleID = choice.Id; // null is all
        Reload();
      };
      header.Children.Add(schedulePopup);
      root.Children.Add(header);

      Border divider = new Border { IsHitTestVisible = false };
      divider.SetResourceReference(Border.BackgroundProperty, "AppSeparatorBrush");
      Grid.SetRow(divider, 1);
      root.Children.Add(divider);

      // The column order in GridXaml matters here. Column 0 is the status icon and has no header,
      // so the headers are indexed from 1 to 4.
      grid = ScheduleXaml.Parse<DataGrid>(GridXaml);
      grid.Columns[1].Header = Localizer.Localized("Schedule_schedule");
      grid.Columns[2].Header = Localizer.Localized("Schedule_started");
      grid.Columns[3].Header = Localizer.Localized("Schedule_duration");
      grid.Columns[4].Header = Localizer.Localized("Schedule_result");
      AutomationProperties.SetName(grid, Localizer.Localized("Schedule_task_history"));

      // A row opens on the Backups tab, at that run, by double-click or Enter.
      grid.MouseDoubleClick += (sender, args) => OpenRun(args);
      // PreviewKeyDown is used because the DataGrid handles Return itself and moves the selection
      // down. Handled stops that, so Enter opens the run instead.
      grid.PreviewKeyDown += (sender, args) =>
      {
        if (args.Key == Key.Return && grid.SelectedItem is HistoryRow row)
        {
          args.Handled = true;
          MainWindow.ShowWelcomeBackups(row.Run.ScheduleID, row.Run.Id);
        }
      };

      Grid.SetRow(grid, 2);
      root.Children.Add(grid);

      emptyLabel.Text = Localizer.Localized("Schedule_no_backups_ran_yet");
      emptyLabel.FontSize = 13;
      emptyLabel.HorizontalAlignment = HorizontalAlignment.Center;
      emptyLabel.VerticalAlignment = VerticalAlignment.Center;
      emptyLabel.IsHitTestVisible = false;
      emptyLabel.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
      Grid.SetRow(emptyLabel, 2);
      root.Children.Add(emptyLabel);

      Content = root;

      BackupScheduleStore.RunsChanged += RunsChanged;
      BackupScheduleStore.SchedulesChanged += SchedulesChanged;

      Closing += (sender, args) =>
      {
        // While the window is minimized or maximized, Left, Top, Width and Height describe that
        // state. RestoreBounds holds the normal-size rectangle, so that is what gets saved.
        lastBounds = WindowState == WindowState.Normal
          ? new Rect(Left, Top, Width, Height)
          : RestoreBounds; // restored minimized or maximized
      };
      Closed += (sender, args) =>
      {
        // The store's events are static and would keep this window alive, so they are unsubscribed
        // on close. The shared field is cleared only if it still points to this window.
        BackupScheduleStore.RunsChanged -= RunsChanged;
        BackupScheduleStore.SchedulesChanged -= SchedulesChanged;
        if (ReferenceEquals(shared, this))
          shared = null;
      };
    }

    // A schedule's run finished; new rows, if this window is open.
    void RunsChanged(Guid scheduleID)
    {
      // A hidden window skips the reload; Show reloads it anyway before it appears again.
      if (IsVisible)
        Reload(); // the finished run joins the others, newest first
    }

    // The schedules changed; the schedule picker's titles, maybe.
    void SchedulesChanged()
    {
      if (IsVisible)
        Reload();
    }

    // The history of the schedules the header picks, newest first. A shown schedule that no
    // longer exists falls back to all.
    void Reload()
    {
      BackupScheduleStore store = BackupScheduleStore.Shared;
      store.ReloadIfChanged();

      List<(BackupRun run, string name)> entries = new List<(BackupRun run, string name)>();
      List<(Guid id, string name, int runs)> schedules =
        new List<(Guid id, string name, int runs)>();

      foreach (BackupSchedule schedule in store.Schedules)
      {
        // An empty name gets the localized placeholder, so neither the picker nor the Schedule
        // column shows a blank.
        string name = schedule.Name.Length == 0
          ? Localizer.Localized("Schedule_untitled_schedule") : schedule.Name;

        List<BackupRun> runs = store.Runs(schedule.Id);
        schedules.Add((schedule.Id, name, runs.Count));
        // Every run is paired with its schedule's display name here, because a BackupRun is not
        // given a name of its own.
        entries.AddRange(runs.Select(run => (run, name)));
      }

      // The picker's choices: one for all, then every known schedule, each in its widest form
      // (name and run count). Its width follows the longest title, between the two limits.
      FillPopup(schedules, entries.Count);

      if (shownScheduleID is Guid id)
        entries = entries.Where(entry => entry.run.ScheduleID == id).ToList();

      // Runs are sorted by StartedAt across all schedules, not grouped by schedule. A new list is
      // assigned as ItemsSource, so the grid rebinds on every reload.
      rows = entries
        .OrderByDescending(entry => entry.run.StartedAt)
        .Select(entry => new HistoryRow(entry.run, entry.name))
        .ToList();
      grid.ItemsSource = rows;
      // When no runs exist at all, the label says no backups have run. When only the chosen
      // schedule has none, it says that schedule hasn't run yet.
      emptyLabel.Text = shownScheduleID is null
        ? Localizer.Localized("Schedule_no_backups_ran_yet")
        : Localizer.Localized("Schedule_hasnt_run_yet");
      emptyLabel.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // The picker's choices: one for all schedules, then each schedule; the kept one follows
    // its scope (or falls back to all), and the width suits the longest title, between the
    // limits.
    void FillPopup(List<(Guid id, string name, int runs)> schedules, int total)
    {
      isFilling = true;

      try
      {
        List<ScheduleChoice> choices = new List<ScheduleChoice>
        {
          new ScheduleChoice(null, string.Format(Localizer.Localized("Schedule_all_schedules_count"), total))
        };
        choices.AddRange(schedules.Select(schedule => new ScheduleChoice(schedule.id,
          string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} ({1})", schedule.name, schedule.runs))));

        schedulePopup.Items.Clear();
        schedulePopup.Items.Add(choices[0]);

        // A faint line between "All" and the schedules, not selectable.
        if (schedules.Count > 0)
        {
          // The separator is a disabled, non-focusable ComboBoxItem, so it can't be selected. The
          // selection handler also ignores it because it is not a ScheduleChoice.
          schedulePopup.Items.Add(new ComboBoxItem
          {
            Content = new Separator { Margin = new Thickness(0, 2, 0, 2) },
            IsEnabled = false,
            Focusable = false
          });
        }

        foreach (ScheduleChoice choice in choices.Skip(1))
          schedulePopup.Items.Add(choice);

        // A scope whose schedule no longer appears falls back to All, and shownScheduleID is reset
        // so the row filter in Reload matches.
        ScheduleChoice chosen = choices.FirstOrDefault(
          choice => choice.Id == shownScheduleID) ?? choices[0];
        if (chosen == choices[0]) shownScheduleID = null;

        // FitPopup runs before SelectedItem is set, so the chosen item's Short is already cut when
        // the closed popup first shows it.
        FitPopup(choices, chosen);
        schedulePopup.SelectedItem = chosen;
      }
      finally
      {
        isFilling = false;
      }
    }

    // The popup's width follows its widest title, between the two limits; a title past the
    // maximum cuts in the middle, the run count kept. The longest name part that fits is
    // found by search; the full title is the ToolTip when it is cut.
    void FitPopup(List<ScheduleChoice> choices, ScheduleChoice chosen)
    {
      // The popup's text, as on screen; its width is what text past the maximum is cut to.
      var typeface = new Typeface(schedulePopup.FontFamily, schedulePopup.FontStyle,
        schedulePopup.FontWeight, schedulePopup.FontStretch);
      // PixelsPerDip makes FormattedText measure the same widths the screen draws at the current
      // DPI.
      double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
      double Width(string title)
      {
        FormattedText text = new FormattedText(title,
          System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
          typeface, schedulePopup.FontSize, Brushes.Black, dpi);
        // Each measurement is rounded up and has the chrome added. For example, a title 143.2 wide
        // measures 144 + 34 = 178, which falls inside the 160–240 limits.
        return Math.Ceiling(text.WidthIncludingTrailingWhitespace) + PopupChrome;
      }

      // The width comes from the widest whole title, not from the chosen one, so the popup keeps
      // one width whichever choice is selected.
      double natural = choices.Count == 0 ? 0 : choices.Max(choice => Width(choice.Title));
      double width = Math.Min(PopupMaxWidth, Math.Max(PopupMinWidth, natural));
      schedulePopup.Width = width;

      // Every title back to its whole form, so leftovers of a wider spot don't linger.
      foreach (ScheduleChoice choice in choices)
        choice.Short = choice.Title;

      string full = chosen.Title;
      if (Width(full) > width)
      {
        // Cut in the middle, the count on the right kept; the longest fit found by search.
        int count = full.LastIndexOf(" (", StringComparison.Ordinal);
        // Without " (", the whole title counts as the name and the kept tail is empty.
        if (count < 0) count = full.Length;

        string name = full.Substring(0, count);
        string runs = full.Substring(count);
        string Shortened(int length) =>
          name.Substring(0, length).Trim() + "\u2026" + runs;

        int lo = 0;
        int hi = name.Length;
        // Binary search for the longest name prefix that fits. mid rounds up, so lo = mid always
        // moves forward; if even the zero-length prefix doesn't fit, lo stays 0 and only "…" plus
        // the count remains.
        while (lo < hi)
        {
          int mid = (lo + hi + 1) / 2;
          if (Width(Shortened(mid)) <= width) lo = mid;
          else hi = mid - 1;
        }

        chosen.Short = Shortened(lo);
      }

      // The tooltip shows the whole title only when it has been cut.
      schedulePopup.ToolTip = chosen.Short == chosen.Title ? null : chosen.Title;
    }

    // A row opens on the Backups tab, at that run.
    void OpenRun(MouseButtonEventArgs args)
    {
      DependencyObject element = args.OriginalSource as DependencyObject;
      // OriginalSource can be a content element, such as a Run, which has no visual parent. Those
      // elements are climbed through the logical tree instead, until a DataGridRow is reached. A
      // double-click on a header or on empty space finds no row and does nothing.
      while (element != null && element is not DataGridRow)
        element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
          ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
      if (element is DataGridRow { Item: HistoryRow row })
        MainWindow.ShowWelcomeBackups(row.Run.ScheduleID, row.Run.Id);
    }

    // A run's result, as the grid shows it.
    public static string Summary(BackupRun run) => run.Summary;

    // One finished run, in the grid's columns.
    sealed class HistoryRow
    {
      public BackupRun Run { get; }
      public string Schedule { get; }
      public ImageSource Mark { get; }
      public string StatusTitle { get; }
      public string Started { get; }
      public string Duration { get; }
      public string Result { get; }

      public HistoryRow(BackupRun run, string schedule)
      {
        Run = run;
        Schedule = schedule;

        (string mark, string color) = BackupScheduleMarks.Mark(run.Status);
        Mark = BackupScheduleMarks.Image(mark, color);
        StatusTitle = BackupRun.StatusTitle(run.Status);
        Started = BackupScheduleText.Relative(run.StartedAt);
        // A run still going has no EndedAt and shows an ellipsis. Durations are clamped to at
        // least one second, so a run that ended instantly shows 1 second, not 0.
        Duration = run.EndedAt is DateTime ended
          ? ScriptHookRunner.Duration(Math.Max(1, (ended - run.StartedAt).TotalSeconds)) : "…";
        Result = Summary(run);
      }
    }

    // A schedule-picker choice; Short starts as the whole title, and FitPopup cuts it in the
    // middle when the title is past the maximum width.
    sealed class ScheduleChoice
    {
      public Guid? Id { get; }
      public string Title { get; }
      public string Short { get; set; }

      public ScheduleChoice(Guid? id, string title)
      {
        Id = id;
        Title = title;
        Short = title;
      }
    }

    // The picker's rows: the cut title in the closed popup, the whole one in the dropdown's
    // own rows.
    static DataTemplate choiceTemplate;
    /// <summary>
    /// The DataTemplate is parsed once and shared by every window. The trigger matches when there
    /// is no ComboBoxItem ancestor, which is the closed popup's selection box, so only that box
    /// shows Short; the dropdown rows keep the whole Title.
    /// </summary>
    static DataTemplate ChoiceTemplate => choiceTemplate ??= ScheduleXaml.Parse<DataTemplate>(@"
<DataTemplate>
  <TextBlock x:Name='Text' Text='{Binding Title}' TextTrimming='CharacterEllipsis' />
  <DataTemplate.Triggers>
    <DataTrigger Binding='{Binding RelativeSource={RelativeSource AncestorType=ComboBoxItem}}' Value='{x:Null}'>
      <Setter TargetName='Text' Property='Text' Value='{Binding Short}' />
    </DataTrigger>
  </DataTemplate.Triggers>
</DataTemplate>");
  }
}
