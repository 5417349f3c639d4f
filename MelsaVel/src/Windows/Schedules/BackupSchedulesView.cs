/*
 * Shows the backup schedules from BackupScheduleStore.Shared as a list of BackupScheduleCellView
 * rows, filtered by a keyword, with a centred empty-state message and a new-schedule button on top
 * of the list when the store has no schedules. Reload filters the store into a cached list,
 * rebuilds the rows only when the sequence of ids changes, and then has RefreshRows set up each
 * cell from the cached list. Selection goes both ways: a user selection is sent on to
 * Controller.Select, while selection set from code (Reload, Select) raises the isReloading flag so
 * it is not sent back. A right-click or a keyboard request records a row, builds a fresh context
 * menu of controller actions for it, and outlines that row until the menu closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.Service.Schedules;

namespace MelsaVel.Source.Windows.Schedules
{
    internal sealed class BackupSchedulesView : Grid
    {
        private readonly ListBox list = new ListBox();
        private readonly TextBlock emptyLabel = new TextBlock();
        private readonly Button emptyButton = new Button();
        private readonly ContextMenu menu = new ContextMenu();
        /// <summary>
        /// Set while selection is changed from code, so ListSelectionChanged ignores those changes
        /// and does not call the controller.
        /// </summary>
        private bool isReloading;
        /// <summary>
        /// Filtered schedules in the same order as list.Items; RefreshRows and MenuOpening match
        /// rows to schedules by that order and by the id kept in each row's Tag.
        /// </summary>
        private List<BackupSchedule> schedules = new List<BackupSchedule>();
        /// <summary>
        /// The row the context menu acts on: set by a right-click, or set to the selected row when
        /// the menu opens from the keyboard; its outline is cleared when the menu closes.
        /// </summary>
        private ListBoxItem clickedItem;
        private string filter = "";
        /// <summary>
        /// One parsed style shared by every instance of this view.
        /// </summary>
        private static Style itemStyle;

        public WelcomeBackupsController Controller { get; set; }
        /// <summary>
        /// Kept even when the filter hides that schedule, so a later Reload can select it again
        /// once it shows up.
        /// </summary>
        public Guid? SelectedID { get; private set; }

        public string Filter
        {
            get { return filter; }
            // Null is stored as an empty string, which matches every schedule, and each assignment
            // reloads even when the value is unchanged.
            set { filter = value ?? ""; Reload(); }
        }

        public BackupSchedulesView()
        {
            list.Margin = new Thickness(10, 8, 10, 12);
            list.Padding = new Thickness(0);
            list.Background = Brushes.Transparent;
            list.BorderThickness = new Thickness(0);
            list.FocusVisualStyle = null;
            list.SelectionMode = SelectionMode.Single;
            list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
            AutomationProperties.SetName(list, Localizer.Localized("Schedule_backup_schedules"));

            list.SelectionChanged += ListSelectionChanged;
            list.ContextMenu = menu;
            // Records the row under the pointer; marking the press handled keeps the ListBox from
            // acting on it, so a right-click does not move the selection.
            list.PreviewMouseRightButtonDown += (sender, args) =>
            {
                clickedItem = ItemAt(args.OriginalSource as DependencyObject);

                if (clickedItem != null)
                {
                    args.Handled = true;
                }
            };
            list.ContextMenuOpening += MenuOpening;
            // Removes the outline that MenuOpening put on the clicked row.
            menu.Closed += (sender, args) =>
            {
                if (clickedItem != null)
                {
                    clickedItem.BorderBrush = Brushes.Transparent;
                }
            };

            Children.Add(list);

            // Two equal rows put the label at the bottom of the top half and the button at the top
            // of the bottom half, so the pair sits centred; this grid shares the cell with the
            // list and lies on top of it.
            Grid empty = new Grid();
            empty.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            empty.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            emptyLabel.Text = Localizer.Localized("Schedule_no_backup_schedules");
            emptyLabel.FontSize = 13;
            emptyLabel.TextAlignment = TextAlignment.Center;
            emptyLabel.TextWrapping = TextWrapping.Wrap;
            emptyLabel.HorizontalAlignment = HorizontalAlignment.Center;
            emptyLabel.VerticalAlignment = VerticalAlignment.Bottom;
            emptyLabel.Margin = new Thickness(12, 0, 12, 4);
            emptyLabel.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            empty.Children.Add(emptyLabel);

            emptyButton.Content = Localizer.Localized("Schedule_new_schedule");
            emptyButton.MinWidth = 90;
            emptyButton.Padding = new Thickness(10, 2, 10, 2);
            emptyButton.HorizontalAlignment = HorizontalAlignment.Center;
            emptyButton.VerticalAlignment = VerticalAlignment.Top;
            emptyButton.Margin = new Thickness(0, 4, 0, 0);
            emptyButton.Click += (sender, args) => { Controller?.NewSchedule(); };
            Grid.SetRow(emptyButton, 1);
            empty.Children.Add(emptyButton);

            Children.Add(empty);
            // Hidden until Reload decides whether the store is empty.
            emptyLabel.Visibility = Visibility.Collapsed;
            emptyButton.Visibility = Visibility.Collapsed;
        }

        public void Reload()
        {
            // Clearing and rebuilding the rows can take keyboard focus away, so the earlier state
            // is noted and restored at the end.
            bool hadFocus = list.IsKeyboardFocusWithin;
            isReloading = true;
            try
            {
                BackupScheduleStore store = BackupScheduleStore.Shared;
                // Case-insensitive substring match against the schedule name, its connection name
                // or its target's connection name; an empty keyword keeps every schedule.
                string keyword = filter.ToLowerInvariant();
                schedules = store.Schedules.Where(schedule =>
                    keyword.Length == 0 ||
                    schedule.Name.ToLowerInvariant().Contains(keyword) ||
                    (schedule.Connection?.NameSnapshot.ToLowerInvariant().Contains(keyword) ?? false) ||
                    (schedule.Target?.Connection.NameSnapshot.ToLowerInvariant().Contains(keyword) ?? false))
                        .ToList();

                // Rows are rebuilt only when their Tag ids differ from the filtered ids in count
                // or order; for example, the same three ids in the same order keep the existing
                // rows, and RefreshRows only reconfigures them.
                List<ListBoxItem> current = list.Items.OfType<ListBoxItem>().ToList();
                if (current.Count != schedules.Count || !current.Select(item => item.Tag).SequenceEqual(schedules.Select(schedule => (object)schedule.Id)))
                {
                    list.Items.Clear();
                    foreach (BackupSchedule schedule in schedules)
                    {
                        list.Items.Add(new ListBoxItem
                            {
                                Content = new BackupScheduleCellView(),
                                Tag = schedule.Id,
                                Style = ItemStyle
                            });
                    }
                }

                RefreshRows();
                // Selects SelectedID again; if the filter hides it, the index is -1 and the list
                // shows no selection, but SelectedID stays because isReloading blocks
                // ListSelectionChanged.
                int index = SelectedID.HasValue ? schedules.FindIndex(schedule => schedule.Id == SelectedID.Value) : -1;
                list.SelectedIndex = index;

                // Uses the unfiltered store count, so a filter with no matches shows an empty list
                // without the message; the button is also hidden when the store is read-only.
                bool empty = store.Schedules.Count == 0;
                emptyLabel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
                emptyButton.Visibility = empty && !store.IsReadOnly ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                isReloading = false;
            }

            if (hadFocus && !list.IsKeyboardFocusWithin)
            {
                Focus();
            }
        }

        public void RefreshRows()
        {
            // Works from the cached schedules, not the store, so it updates state such as running
            // or enabled, but a change in which schedules exist needs Reload; both bounds keep it
            // from indexing past either list.
            for (int index = 0; index < list.Items.Count && index < schedules.Count; index++)
            {
                if (list.Items[index] is ListBoxItem item && item.Content is BackupScheduleCellView cell)
                {
                    Configure(item, cell, schedules[index]);
                }
            }
        }

        public void Select(Guid? id)
        {
            // Stores the id even when no row matches; then the index is -1 and the selection is
            // cleared, and isReloading keeps this from being sent back to the controller.
            SelectedID = id;
            isReloading = true;
            try
            {
                int index = id.HasValue ? schedules.FindIndex(schedule => schedule.Id == id.Value) : -1;
                list.SelectedIndex = index;
                if (index >= 0)
                {
                    list.ScrollIntoView(list.Items[index]);
                }
            }
            finally
            {
                isReloading = false;
            }
        }

        /// <summary>
        /// Hides UIElement.Focus, so only calls made through this type get it; it focuses the
        /// selected row when it is visible, so keyboard navigation starts there, or else the list
        /// itself.
        /// </summary>
        public new void Focus()
        {
            if (list.SelectedItem is ListBoxItem item && item.IsVisible)
            {
                item.Focus();
            }
            else
            {
                list.Focus();
            }
        }

        /// <summary>
        /// Sends only selections made by the user, and only when the id actually changed.
        /// </summary>
        private void ListSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (isReloading)
            {
                return;
            }

            // A row whose Tag is not a Guid, or no selection at all, gives null.
            Guid? id = (list.SelectedItem as ListBoxItem)?.Tag is Guid tagged ? tagged : (Guid?)null;
            if (id != SelectedID)
            {
                SelectedID = id;
                Controller?.Select(id, true);
            }
        }

        private ListBoxItem ItemAt(DependencyObject element)
        {
            // Climbs from the element that was hit to its row container; a click on empty list
            // space gives null.
            return element == null ? null : ItemsControl.ContainerFromElement(list, element) as ListBoxItem;
        }

        private void Configure(ListBoxItem item, BackupScheduleCellView cell, BackupSchedule schedule)
        {
            WelcomeBackupsController controller = Controller;
            BackupScheduleStore store = BackupScheduleStore.Shared;
            BackupRunQueue queue = BackupRunQueue.Shared;
            // Without a controller every row shows the Normal state.
            BackupScheduleRowState state = controller?.RowState(schedule) ?? BackupScheduleRowState.Normal;
            string title = schedule.Name.Length == 0 ? Localizer.Localized("Schedule_untitled_schedule") : schedule.Name;
            string summary = BackupScheduleText.Summary(schedule.Recurrence);
            cell.Show(title, summary);
            // Manual schedules never run by themselves, so they get no on/off toggle, are not
            // dimmed when off and get no "off" text.
            bool neverRuns = schedule.Recurrence.Frequency == BackupFrequency.Manual;
            cell.IsDimmed = !schedule.IsEnabled && !neverRuns;
            cell.State = state;
            cell.IsOn = schedule.IsEnabled;
            cell.ShowsToggle = !neverRuns;
            // Toggling is blocked when the whole store is read-only, or when this is a sync
            // schedule while syncs are read-only.
            cell.CanToggle = !store.IsReadOnly && (!schedule.IsSync || !store.SyncsAreReadOnly);
            Guid id = schedule.Id;
            cell.OnToggle = isOn => { controller?.SetEnabled(id, isOn); };
            bool isRunning = queue.IsRunning(id) || queue.IsQueued(id);
            cell.IsRunning = isRunning;
            // While the schedule is running or queued the button stops it and stays usable;
            // otherwise the controller's CanRun decides.
            cell.CanRun = isRunning || controller?.CanRun == true;
            cell.OnRun = () => { controller?.RunOrStop(id); };

            List<string> tooltip = new List<string>();
            // Sync schedules show their route and others their connection name; empty lines are
            // dropped at the join below, and an all-empty tooltip becomes null.
            tooltip.Add(schedule.IsSync ? schedule.RouteText : (schedule.Connection?.NameSnapshot ?? ""));
            if (schedule.IsEnabled)
            {
                tooltip.Add(BackupScheduleText.NextRun(schedule.NextRun(DateTime.Now, null)));
            }
            else if (!neverRuns)
            {
                tooltip.Add(Localizer.Localized("Schedule_off"));
            }

            BackupRun latest = store.LatestRun(schedule.Id);
            if (latest != null)
            {
                tooltip.Add(string.Format(Localizer.Localized("Schedule_last_run"), BackupScheduleText.Run(latest)));
            }

            (string Title, string Message, Guid? RunID)? issue = state.Issue;
            if (issue != null)
            {
                tooltip.Add(issue.Value.Message);
            }

            string tooltipText = string.Join("\n", tooltip.Where(line => line.Length > 0));
            item.ToolTip = tooltipText.Length > 0 ? tooltipText : null;

            // The screen-reader name joins title, summary and any state words with commas,
            // skipping empty parts.
            List<string> accessibility = new List<string>{ title, summary };
            if (!schedule.IsEnabled && !neverRuns)
            {
                accessibility.Add(Localizer.Localized("Schedule_off"));
            }

            // Adds a spoken word for the running and queued states; failed and attention states
            // read the issue text, if there is one, instead.
            switch (BackupScheduleCellView.KindOf(state))
            {
                case BackupScheduleCellView.StateKind.Running:
                    accessibility.Add(Localizer.Localized("Schedule_running"));
                    break;
                case BackupScheduleCellView.StateKind.Queued:
                    accessibility.Add(Localizer.Localized("Schedule_waiting_to_run"));
                    break;
                case BackupScheduleCellView.StateKind.Failed:
                    accessibility.Add(issue?.Title ?? "");
                    accessibility.Add(issue?.Message ?? "");
                    break;
                case BackupScheduleCellView.StateKind.Attention:
                    accessibility.Add(issue?.Message ?? "");
                    break;
            }

            AutomationProperties.SetName(item, string.Join(", ", accessibility.Where(part => part.Length > 0)));
            cell.OnShowLog = runID => { controller?.Show(id, runID); };
        }

        private void MenuOpening(object sender, ContextMenuEventArgs args)
        {
            // The menu is rebuilt each time it opens, so items and their enabled state match the
            // schedule at that moment.
            menu.Items.Clear();

            // A negative CursorLeft means the menu opened without a mouse position, as from the
            // keyboard, so it acts on the selected row.
            if (args.CursorLeft < 0)
            {
                clickedItem = list.SelectedItem as ListBoxItem;
            }

            WelcomeBackupsController controller = Controller;
            Guid id;
            BackupSchedule schedule;
            // Opening is cancelled when there is no controller, no recorded row, or the row's
            // schedule is no longer in the cached list.
            if (controller == null || !(clickedItem?.Tag is Guid tagged) || (schedule = schedules.FirstOrDefault(item => item.Id == tagged)) == null)
            {
                args.Handled = true;
                return;
            }

            id = tagged;
            BackupScheduleStore store = BackupScheduleStore.Shared;
            bool readOnly = store.IsReadOnly || (schedule.IsSync && store.SyncsAreReadOnly);
            bool isRunning = BackupRunQueue.Shared.IsRunning(id) || BackupRunQueue.Shared.IsQueued(id);
            // The reveal item is enabled only when the source folder path or FolderPath gives a
            // non-empty path.
            string folder = schedule.SourceFolder?.Path ?? schedule.FolderPath;

            // One item runs or stops, with its label chosen by whether the schedule is running or
            // queued.
            Item(
                isRunning ? Localizer.Localized("Schedule_stop") : Localizer.Localized("Schedule_run_now"),
                controller.CanRun,
                () => { controller.RunOrStop(id); });
            // Manual schedules have no on/off state, so they get no toggle item.
            if (schedule.Recurrence.Frequency != BackupFrequency.Manual)
            {
                Item(
                    schedule.IsEnabled ? Localizer.Localized("Schedule_turn_off") : Localizer.Localized("Schedule_turn_on"),
                    !readOnly,
                    () => { controller.Toggle(id); });
            }

            Item(Localizer.Localized("Duplicate"), !readOnly, () => { controller.Duplicate(id); });
            Item(Localizer.Localized("Sources_show_in_explorer"), folder.Length > 0, () => { controller.Reveal(id); });
            menu.Items.Add(new Separator());
            Item(Localizer.Localized("Schedule_delete_dots"), !readOnly, () => { controller.Delete(id); });

            // Outlines the row the menu acts on; the ring comes from the style's top border, and
            // the Closed handler makes it transparent again.
            clickedItem.SetResourceReference(Control.BorderBrushProperty, "ConnectionTreeDropIndicatorBrush");

            // Adds one menu item that runs its action on click.
            void Item(string title, bool isEnabled, Action action)
            {
                MenuItem menuItem = new MenuItem { Header = title, IsEnabled = isEnabled };
                menuItem.Click += (s, e) => { action(); };
                menu.Items.Add(menuItem);
            }
        }

        private static Style ItemStyle
        {
            get
            {
                // Parsed on first use. The second border draws the item's BorderBrush as a ring
                // above the content and ignores hits. The selected trigger comes after the hover
                // trigger, so it wins when both apply.
                return itemStyle ?? (itemStyle = ScheduleXaml.Parse<Style>(@"
<Style TargetType='ListBoxItem'>
  <Setter Property='FocusVisualStyle' Value='{x:Null}' />
  <Setter Property='Foreground' Value='{DynamicResource CommonTextBrush}' />
  <Setter Property='HorizontalContentAlignment' Value='Stretch' />
  <Setter Property='BorderBrush' Value='Transparent' />
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='ListBoxItem'>
        <Grid Height='{DynamicResource TitleBarCapsuleHeight}' Background='Transparent'>
          <Border x:Name='Bd' Padding='10.5,0,8,0' Background='Transparent' CornerRadius='19' SnapsToDevicePixels='True'>
            <ContentPresenter VerticalAlignment='Center' HorizontalAlignment='Stretch' />
          </Border>
          <Border BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1.5' CornerRadius='19' IsHitTestVisible='False' SnapsToDevicePixels='True' />
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'>
            <Setter TargetName='Bd' Property='Background' Value='{DynamicResource AppWelcomeLocationHoverBackgroundBrush}' />
          </Trigger>
          <Trigger Property='IsSelected' Value='True'>
            <Setter TargetName='Bd' Property='Background' Value='{DynamicResource AppWelcomeActionButtonBackgroundBrush}' />
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>"));
            }
        }
    }
}
