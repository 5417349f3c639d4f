/*
 * Builds the window, wires its pickers, connection lists and trees, and handles closing, stopping
 * and the layout of the two sides. The constructor connects each side's picker, list and tree
 * once, and later changes travel through callbacks such as Listed, Chose and ChosenAgain.
 * OpenWindows keeps every open sync window, which lets Open reuse one and lets the static quit
 * helpers ask about and stop every running sync. Closing while a sync runs asks first and can
 * defer the close to RunDidEnd through closesWhenStopped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Windows.Sync
{
    // A modeless window that syncs databases or dump files from a source side into a target side.
    public partial class SyncWindow : Window
    {
        internal static readonly List<SyncWindow> OpenWindows = new List<SyncWindow>();

        public SyncWindow()
        {
            InitializeComponent();
            // Registered here and removed again in OnClosed.
            OpenWindows.Add(this);
            sourceConnections = new SyncConnectionList(SourceConnectionTree, SourceConnectionSearchField);
            targetConnections = new SyncConnectionList(TargetConnectionTree, TargetConnectionSearchField);
            SourceTreeView.ItemsSource = sourceTree.Rows;
            TargetTreeView.ItemsSource = targetTree.Rows;
            // Both sides share one wiring; the Listed callback compares tree with targetTree to
            // know which side listed.
            foreach (var (picker, connections, tree) in new (SyncConnectionPicker, SyncConnectionList, SyncDatabaseTree)[]
            {
                (sourcePicker, sourceConnections, sourceTree),
                (targetPicker, targetConnections, targetTree)
            })
            {
                connections.Selected = connection => picker.DidSelect(connection);
                picker.Deselect = connections.DeselectAll;
                picker.Failed = (title, text) => ShowMessage(title, text);
                tree.Log = AppendLog;
                picker.Sized = sizes => tree.ShowSizes(sizes);
                picker.Listed = names =>
                {
                    tree.ShowDatabases(names);
                    ReloadPreview();
                    // A sync asked for while the target was still listing starts now.
                    if (ReferenceEquals(tree, targetTree) && startsWhenTargetListed)
                    {
                        // Cleared before StartSync so the deferred start fires only once.
                        startsWhenTargetListed = false;
                        StartSync(this, new RoutedEventArgs());
                    }
                };
                picker.Changed = UpdateControls;
            }
            sourcePicker.Chose = (model, engine) =>
            {
                // A new source connection closes the dump options popup and clears the renames,
                // since both belong to the old source's databases.
                CloseUnusedHostSessions();
                CloseDumpOptions();
                dumpFileRenames.Clear();
                sourceTree.Reset(model, engine);
            };
            targetPicker.Chose = (model, engine) =>
            {
                // A new target cancels a deferred start and closes the runner's connections to the
                // old target.
                startsWhenTargetListed = false;
                runner.CloseTargetConnections();
                CloseUnusedHostSessions();
                targetTree.Reset(model, engine);
            };
            // Picking the same connection again checks for lost connections, then reconnects that
            // side without locking the window.
            sourcePicker.ChosenAgain = () => DropLostConnections(new[] { SyncSide.Source },
                () => ReconnectDroppedConnections(new[] { SyncSide.Source }, false, false));
            targetPicker.ChosenAgain = () => DropLostConnections(new[] { SyncSide.Target },
                () => ReconnectDroppedConnections(new[] { SyncSide.Target }, false, false));
            SetUpRunner();
            sourceTree.Changed = SourceDidChange;
            sourceTree.ShowOptions = ShowDumpOptions;
            sourceTree.OptionsColor = database =>
            {
                if (sourcePicker.Model is not { } model || sourcePicker.Engine is not { } engine)
                {
                    return null;
                }
                // A database whose dump options block writes on this engine is shown in orange.
                return SyncDumpOptionsStore.OptionsFor(model, database.Name).Item1.BlocksWrites(engine) ? SyncColors.Orange : null;
            };
            sourceTree.Loaded = ReloadPreview;
            targetTree.Failed = (title, text) => ShowMessage(title, text);
            targetTree.Changed = TargetDidChange;
            targetTree.Loaded = ReloadPreview;
            targetTree.Rename = RenameDumpFile;
            TargetTreeView.PreviewMouseLeftButtonDown += TargetTreeMouseDown;
            SourceConnectionRow.Pressed = () => TogglePopup(SourceConnectionsPopup, sourceConnections);
            TargetConnectionRow.Pressed = () => TogglePopup(TargetConnectionsPopup, targetConnections);
            sourcePicker.Picked = () => ClosePopupAfterPick(SourceConnectionsPopup, sourceConnections);
            targetPicker.Picked = () => ClosePopupAfterPick(TargetConnectionsPopup, targetConnections);
            foreach (var popup in new[] { SourceConnectionsPopup, TargetConnectionsPopup })
            {
                popup.PreviewKeyDown += (sender, args) =>
                {
                    // Return in a search field or on the folder row is left to that field or row.
                    if (args.Key == Key.Escape || args.Key == Key.Return && args.OriginalSource is not (TextBox or SyncFolderChoiceRow))
                    {
                        popup.IsOpen = false;
                        args.Handled = true;
                    }
                };
            }
            SourceFolderChoiceRow.Pressed = () =>
            {
                SourceConnectionsPopup.IsOpen = false;
                // The folder dialog opens through SyncMain.Async after the popup is closed.
                SyncMain.Async(() => ChooseFolder(SyncSide.Source));
            };
            TargetFolderChoiceRow.Pressed = () =>
            {
                TargetConnectionsPopup.IsOpen = false;
                SyncMain.Async(() => ChooseFolder(SyncSide.Target));
            };
            Activated += WindowDidBecomeActiveAgain;
            // The static events are unsubscribed on Closed, so they stop calling into a closed
            // window.
            ConnectionService.ConnectionsChanged += ConnectionsDidChange;
            Closed += (_, _) => ConnectionService.ConnectionsChanged -= ConnectionsDidChange;
            TPTheme.ThemeChanged += ThemeDidChange;
            Closed += (_, _) => TPTheme.ThemeChanged -= ThemeDidChange;
            // Runs without awaiting; the lists fill when the snapshot arrives.
            LoadConnectionLists();
            BackUpTargetCheckBox.IsChecked = true;
            UpdateControls();
            Loaded += (_, _) => RestoreDividers();
            SidesGrid.SizeChanged += (_, _) => LayOutSides();
        }

        async void LoadConnectionLists()
        {
            // The snapshot is loaded off the UI thread and applied after the await; a null
            // snapshot leaves the lists as they are.
            var snapshot = await Task.Run(() => ConnectionService.LoadConnectionListSnapshot());
            if (snapshot != null)
            {
                sourceConnections.Apply(snapshot);
                targetConnections.Apply(snapshot);
            }
        }

        void SourceConnectionSearchChanged(object sender, TextChangedEventArgs e)
        {
            sourceConnections.Reload();
        }

        void TargetConnectionSearchChanged(object sender, TextChangedEventArgs e)
        {
            targetConnections.Reload();
        }

        void SourceDatabaseSearchChanged(object sender, TextChangedEventArgs e)
        {
            sourceTree.Filter(SourceDatabaseSearchField.Text ?? "");
        }

        void TargetDatabaseSearchChanged(object sender, TextChangedEventArgs e)
        {
            targetTree.Filter(TargetDatabaseSearchField.Text ?? "");
        }

        // A click on empty space clears the chosen target database; Ctrl+click on it does too.
        void TargetTreeMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Acts only in Idle and only when a target database is chosen.
            if (state != SyncWindowState.Idle || targetTree.ChosenDatabase == null)
            {
                return;
            }
            // Walks up from the clicked element, following the visual tree for visuals and the
            // logical tree for other elements.
            for (var element = e.OriginalSource as DependencyObject;
                 element != null;
                 element = element is Visual || element is Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
            {
                // A click on a scrollbar keeps the choice.
                if (element is ScrollBar)
                {
                    return;
                }
                // A click on a row keeps the choice, unless it is a Ctrl+click on the chosen row,
                // which is marked handled and clears it.
                if (element is TreeViewItem item)
                {
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
                        && item.DataContext is SyncTreeRow row
                        && ReferenceEquals(row.Item, targetTree.ChosenDatabase))
                    {
                        e.Handled = true;
                        targetTree.ClearChoice();
                    }
                    return;
                }
                if (element == TargetTreeView)
                {
                    break;
                }
            }
            // Reaching the tree view itself, or running out of parents, clears the choice.
            targetTree.ClearChoice();
        }

        void TreeCheckBoxClicked(object sender, RoutedEventArgs e)
        {
            // Only rows of the source tree are toggled.
            if ((sender as FrameworkElement)?.DataContext is SyncTreeRow row && ReferenceEquals(row.Tree, sourceTree))
            {
                sourceTree.Toggle(row);
            }
        }

        void TreeActionClicked(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is SyncTreeRow row)
            {
                row.Action?.Invoke(element);
            }
        }

        void CancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void ScheduleSync(object sender, RoutedEventArgs e)
        {
            if (state != SyncWindowState.Idle)
            {
                return;
            }
            ScheduleFromChoices();
        }

        void CancelSync()
        {
            // Planning is cancelled and undone at once. A running job is only asked to cancel. In
            // any other state the sheet is resumed.
            switch (state)
            {
                case SyncWindowState.Planning:
                    runner.CancelPlan();
                    CloseLogSheet();
                    SetState(SyncWindowState.Idle);
                    DropLostConnections(new[] { SyncSide.Source, SyncSide.Target });
                    return;
                case SyncWindowState.Running:
                    runner.Cancel();
                    return;
                default:
                    if (logSheet != null)
                    {
                        logger.ResumeSheet(logSheet);
                    }
                    return;
            }
        }

        internal bool IsSyncRunning => runner.IsActive;

        internal string StopConsequence => runner.StopConsequence;

        internal void StopSync(Action completion)
        {
            // Set first so that notifications, the closing prompt and RunDidEnd's follow-up work
            // are skipped.
            stopsForQuit = true;
            // Without a running job, completion runs at once.
            if (!runner.IsJobRunning)
            {
                completion();
                return;
            }
            if (logSheet != null)
            {
                logger.CancelSheet(logSheet);
            }
            runner.Stop(completion);
        }

        // Closing during a sync asks first; a stopped sync closes the window when it ends.
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // closesNow and stopsForQuit skip the prompt, and a close that is already cancelled is
            // left alone.
            if (e.Cancel || closesNow || stopsForQuit)
            {
                return;
            }
            if (!runner.IsActive)
            {
                return;
            }
            // The close is held back while the user decides.
            e.Cancel = true;
            var text = string.Join(" ", new[] { Localizer.Localized("Sync_closing_stops_sync"), StopConsequence }.Where(line => line.Length > 0));
            if (new SyncAlertWindow(logSheet ?? this, Localizer.Localized("Sync_stop_the_sync"), text,
                    new[] { Localizer.Localized("Sync_stop_sync"), Localizer.Localized("Sync_continue") }).Ask() != 0)
            {
                return;
            }
            // The sync may have ended while the alert was open; in that case the window closes at
            // once.
            if (!runner.IsActive)
            {
                CloseLogSheet();
                SetState(SyncWindowState.Idle);
                CloseWindow();
                return;
            }
            // Otherwise RunDidEnd closes the window once the run ends. The sheet and runner are
            // cancelled only while the runner is working and a sheet is open.
            closesWhenStopped = true;
            if (runner.IsWorking && logSheet != null)
            {
                logger.CancelSheet(logSheet);
                runner.Cancel();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Removes the window from OpenWindows and closes its popups, pickers, trees and
            // runner.
            OpenWindows.Remove(this);
            CloseLogSheet();
            SourceConnectionsPopup.IsOpen = false;
            TargetConnectionsPopup.IsOpen = false;
            CloseDumpOptions();
            sourcePicker.Close();
            targetPicker.Close();
            sourceTree.Close();
            targetTree.Close();
            runner.Close();
        }

        void CloseWindow()
        {
            // closesNow lets OnClosing pass without asking.
            closesNow = true;
            Close();
        }

        // Files may have changed while another application was in front.
        void WindowDidBecomeActiveAgain(object sender, EventArgs e)
        {
            // Only in Idle; the preview is reloaded when the target's files changed.
            if (state != SyncWindowState.Idle)
            {
                return;
            }
            sourceTree.ReloadFiles();
            if (targetTree.ReloadFiles())
            {
                ReloadPreview();
            }
        }

        void SidesSplitterDragCompleted(object sender, DragCompletedEventArgs e)
        {
            var from = FromColumn.ActualWidth;
            var to = ToColumn.ActualWidth;
            if (from + to <= 0)
            {
                return;
            }
            // Example: columns of 600 and 400 save a share of 0.6.
            fromWidthShare = from / (from + to);
            AppDelegate.AppSetting.SyncWindowFromWidthShare = fromWidthShare;
            AppDelegate.AppSetting.Save();
            LayOutSides();
        }

        // Splits the width between the sides by the saved share, each side at least MinimumSideWidth.
        void LayOutSides()
        {
            // Example: a grid 836 wide leaves 800. A share of 0.6 gives 480 and 320, while 0.9
            // would want 720 and is cut to 500, leaving the target 300. Below 600 the source side
            // keeps 300 and the target gets the rest.
            var available = Math.Max(0, SidesGrid.ActualWidth - 36);
            if (available <= 0)
            {
                return;
            }
            var wanted = Math.Round(available * Math.Min(1, Math.Max(0, fromWidthShare)));
            var from = Math.Min(available, Math.Max(0, Math.Max(MinimumSideWidth, Math.Min(wanted, available - MinimumSideWidth))));
            // Both widths are star values, so on a resize they scale in proportion until the next
            // layout.
            FromColumn.Width = new GridLength(from, GridUnitType.Star);
            ToColumn.Width = new GridLength(Math.Max(0, available - from), GridUnitType.Star);
        }

        void RestoreDividers()
        {
            var saved = AppDelegate.AppSetting.SyncWindowFromWidthShare;
            // A negative saved share is ignored and the current share stays.
            if (saved >= 0)
            {
                fromWidthShare = Math.Min(1, Math.Max(0, saved));
            }
            LayOutSides();
        }

        internal static bool IsAnySyncRunning => OpenWindows.Any(window => window.IsSyncRunning);

        internal static bool ConfirmQuit(Window owner)
        {
            var running = OpenWindows.Where(window => window.IsSyncRunning).ToList();
            if (running.Count == 0)
            {
                return true;
            }
            // Each distinct stop consequence is added once, after the quit text.
            var lines = new List<string> { Localizer.Localized("Sync_quitting_stops_it") };
            foreach (var consequence in running.Select(window => window.StopConsequence))
            {
                if (consequence.Length > 0 && !lines.Contains(consequence))
                {
                    lines.Add(consequence);
                }
            }
            // Button 1 is Quit; Cancel or any other result keeps the app running.
            return new SyncAlertWindow(owner, Localizer.Localized("Sync_quit_sync_running"), string.Join(" ", lines),
                new[] { Localizer.Localized("Cancel"), Localizer.Localized("Sync_quit") }, null, null, false).Ask() == 1;
        }

        // Stops every running sync; completion runs once all stopped or after 30 seconds.
        internal static void StopAllForQuit(Action completion)
        {
            var running = OpenWindows.Where(window => window.IsSyncRunning).ToList();
            var pending = running.Count;
            var replied = false;
            // Reply runs completion at most once, whether the last stop or the timer reaches it
            // first.
            void Reply()
            {
                if (replied)
                {
                    return;
                }
                replied = true;
                completion();
            }
            if (pending == 0)
            {
                Reply();
                return;
            }
            void Stopped()
            {
                pending--;
                if (pending == 0)
                {
                    Reply();
                }
            }
            foreach (var window in running)
            {
                window.StopSync(Stopped);
            }
            SyncMain.After(30, Reply);
        }

        internal static void Open()
        {
            // Only one sync window is shown; a second Open restores and activates the first.
            var open = OpenWindows.FirstOrDefault();
            if (open != null)
            {
                if (open.WindowState == WindowState.Minimized)
                {
                    open.WindowState = WindowState.Normal;
                }
                open.Activate();
                return;
            }
            new SyncWindow().Show();
        }
    }
}
