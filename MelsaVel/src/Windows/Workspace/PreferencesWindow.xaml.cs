/*
 * Runs the preferences window's About links, tab navigation and title, the keyboard-shortcut
 * editor, and the static broadcasts that push changed settings to every open window. The shortcut
 * editor rebuilds its rows from KeymapService.VisibleActions into KeymapContainer. It records each
 * row's buttons in KeymapShortcutButtons and KeymapResetButtons, keyed by action id. While a
 * shortcut is being captured, the action id and button are held in CapturingKeymapActionId and
 * CapturingKeymapButton, and a window-level PreviewKeyDown handler reads the typed gesture. A
 * typed gesture that collides with another action is held as a pending duplicate so both rows can
 * be highlighted before the user confirms.
 */
using ICSharpCode.AvalonEdit;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.AIChat;
using MelsaVel.Source.Service.AIChat.Model;
using MelsaVel.Source.Service.AIChat.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Register;
using MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Windows.Workspace.Control;
using Mouse = System.Windows.Input.Mouse;

namespace MelsaVel.Source.Windows.Workspace;

public partial class PreferencesWindow : Window, INotifyPropertyChanged
{
    #region About

    /// <summary>
    /// A negative day count means the licence has expired. The expired-licence window is then shown
    /// instead of the update check. Zero still counts as valid and goes on to the update check.
    /// </summary>
    void AboutCheckForUpdates(object sender, RoutedEventArgs e)
    {
        if (AppDelegate.License.DayBeforeExpiration < 0)
        {
            // Shown modeless and owned by this window, so it stays above preferences without
            // blocking them.
            new LicenseExpiredWarningWindow(AppDelegate.License.LicenseKey, AppDelegate.License.DayBeforeExpiration)
            {
                Owner = this
            }.Show();
        }
        else
        {
            AppDelegate.CheckForUpdate();
        }
    }

    /// <summary>
    /// Builds a three-line text for the clipboard: the fixed version line, the OS description, and
    /// the machine model plus process architecture.
    /// </summary>
    void AboutCopyVersionInfo(object sender, RoutedEventArgs e)
    {
        var version = "MelsaVel Version 27.4.1 (418)";
        var os = SystemService.GetOS();
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
        {
            // Any missing key or value gives an empty model. The trimmed product name is used when
            // present.
            var model = key?.GetValue("SystemProductName")?.ToString()?.Trim() ?? "";
            var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLower();
            // Empty parts are dropped so no stray space is left. For example, model "" and
            // architecture "x64" give just "x64".
            var productInfo = string.Join(" ", new[] { model, architecture }.Where(part => part.Length > 0));
            SystemService.TrySaveToClipboard(string.Join(Environment.NewLine, new[] { version, os, productInfo }));
        }
    }

    void AboutOpenChangelog(object sender, RoutedEventArgs e)
    {
        AppDelegate.OpenURL("https://app-vendor.example/win/changelog");
    }

    void OpenAboutWebPage(object sender, RoutedEventArgs e)
    {
        AppDelegate.OpenURL("https://app-vendor.example/about-us");
    }

    void OpenGithubWebPage(object sender, RoutedEventArgs e)
    {
        AppDelegate.OpenURL("https://github.com/app-vendor/app-windows/issues");
    }

    void OpenXWebPage(object sender, RoutedEventArgs e)
    {
        AppDelegate.OpenURL("https://x.com/app-vendor");
    }

    void OpenFacebookWebPage(object sender, RoutedEventArgs e)
    {
        AppDelegate.OpenURL("https://facebook.com/app-vendor");
    }

    void OpenMelsaVelWebPage(object sender, RoutedEventArgs e)
    {
        AppDelegate.OpenURL("https://app-vendor.example");
    }
    #endregion

    /// <summary>
    /// The enum value is used directly as the tab index, so PreferencesTab must list its members in
    /// the same order as the tabs in SettingTabView.
    /// </summary>
    public void SelectTab(PreferencesTab tab)
    {
        SettingTabView.SelectedIndex = (int)tab;
        UpdateTitle();
    }

    /// <summary>
    /// SelectionChanged bubbles up from nested selectors such as combo boxes inside a tab. Only
    /// changes raised by SettingTabView itself are handled here.
    /// </summary>
    void SettingTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!object.ReferenceEquals(e.Source, SettingTabView))
        {
            return;
        }
        // Leaving a tab closes any open theme hex editor, passing false.
        CloseThemeHexEditor(false);
        UpdateTitle();
    }

    void CategoryMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The tab is selected only when the clicked element lies inside this TabItem's visual
        // tree. Marking the event handled keeps other handlers from acting on the same press.
        if (sender is TabItem item && e.OriginalSource is Visual vis && item.IsAncestorOf(vis))
        {
            item.IsSelected = true;
            item.Focus();
            e.Handled = true;
        }
    }

    void CategoryKeyDown(object sender, KeyEventArgs e)
    {
        // The keys are acted on only when the TabItem itself has focus and no modifier is held.
        // Keys meant for a child control, or modified shortcuts, pass through.
        if (!object.ReferenceEquals(e.OriginalSource, sender) || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        int count = SettingTabView.Items.Count;
        int current = SettingTabView.SelectedIndex;
        // Up and Down move one tab and clamp at the ends. With 5 tabs and index 4, Down gives
        // Math.Min(5, 4) = 4, so the selection stays put. Any other key maps to -1 and is ignored.
        int target = e.Key switch
        {
            Key.Down => Math.Min(current + 1, count - 1),
            Key.Up => Math.Max(current - 1, 0),
            Key.Home => 0,
            Key.End => count - 1,
            _ => -1
        };
        if (target < 0)
        {
            return;
        }
        // After the index changes, focus moves to the new TabItem container so further arrow
        // presses keep reaching this handler.
        SettingTabView.SelectedIndex = target;
        (SettingTabView.ItemContainerGenerator.ContainerFromIndex(target) as TabItem)?.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Re-creates the runtime text that is built in code rather than bound, so it picks up a new
    /// language.
    /// </summary>
    private void RefreshLocalizedRuntimeText()
    {
        LoadAboutTab();
        LoadLicenseTab();
        if (ExpiredLicensePanel.Visibility == Visibility.Visible)
        {
            SetExpiredLicenseDescription();
        }
        // Any capture is stopped first, because LoadKeymapTab throws away the button being
        // captured.
        StopKeymapCapture(false);
        LoadKeymapTab();
        // The last Codex and Claude statuses are reformatted only if one was received. The Claude
        // status is reapplied only while a Claude vendor is selected, with its host or an empty
        // string.
        var codexStatus = LastCodexStatus;
        if (codexStatus != null)
        {
            CodexStatusTb.Text = FormatCodexStatus(codexStatus);
        }
        var claudeStatus = LastClaudeStatus;
        if (claudeStatus != null && IsClaudeVendorSelected() is AIVendorModel claudeVendor)
        {
            ApplyClaudeStatus(claudeStatus, claudeVendor.Host ?? "");
        }
        RefreshMCPLocalizedRuntimeText();
    }

    private void UpdateTitle()
    {
        if (SettingTabView.SelectedItem is TabItem item)
        {
            // A binding is used instead of copying the text, so the window title follows later
            // changes to the tab's Header.
            SetBinding(Window.TitleProperty, new Binding("Header")
            {
                Source = item
            });
        }
    }

    private void HideTitleBarText()
    {
        // Searches the visual tree below this window for a TitleBar. Nothing happens when none is
        // found.
        var titleBar = ViewUtils.VisualDownwardSearch<TitleBar>(this);
        if (titleBar != null)
        {
            titleBar.Title = string.Empty;
        }
    }

    private void KeymapChanged(object? sender, EventArgs e)
    {
        LoadKeymapTab();
    }

    /// <summary>
    /// Rebuilds the shortcut list from scratch. There is one section title and one bordered group
    /// per action Section, in the order GroupBy first meets each section.
    /// </summary>
    private void LoadKeymapTab()
    {
        KeymapContainer.Children.Clear();
        // The lookup dictionaries are cleared along with the visuals so they only ever refer to
        // buttons currently on screen.
        KeymapShortcutButtons.Clear();
        KeymapResetButtons.Clear();

        var grouped = KeymapService.VisibleActions.GroupBy(action => action.Section);
        foreach (var group in grouped)
        {
            var sectionTitle = new TextBlock
            {
                Text = group.Key,
                Style = (Style)FindResource("PreferencesSectionTitleStyle")
            };
            KeymapContainer.Children.Add(sectionTitle);
            var rows = new StackPanel();
            // The group's last action gets the last-row style, so it is compared by reference
            // against each action in turn.
            var last = group.Last();
            foreach (var action in group)
            {
                rows.Children.Add(CreateKeymapRow(action, action == last));
            }
            KeymapContainer.Children.Add(new Border
            {
                Style = (Style)FindResource("PreferencesGroupStyle"),
                Child = rows
            });
        }

        // The status footnote is re-created on every rebuild and starts collapsed. SetKeymapStatus
        // writes to whichever instance is current.
        KeymapStatusText = new TextBlock
        {
            Style = (Style)FindResource("PreferencesFootnoteStyle"),
            Visibility = Visibility.Collapsed
        };
        KeymapContainer.Children.Add(KeymapStatusText);
        RefreshKeymapShortcutVisuals();
    }

    /// <summary>
    /// Builds one row. The DockPanel docks right-side children in the order added, so the shortcut
    /// button sits at the far right and the reset button to its left. The label, added last, fills
    /// the rest.
    /// </summary>
    private Border CreateKeymapRow(KeymapActionDefinition action, bool isLast)
    {
        var grid = new DockPanel();

        var shortcutButton = new Button
        {
            Content = KeymapService.GestureText(action.Id),
            Tag = action.Id,
            Width = KeymapShortcutWidth,
            Height = KeymapControlHeight,
            Padding = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        shortcutButton.Click += StartKeymapCapture;
        AutomationProperties.SetName(shortcutButton, string.Format(Localizer.Localized("Keymap_shortcut_for_format"), action.Title));
        AutomationProperties.SetHelpText(shortcutButton, Localizer.Localized("Pref_Keymap_hint"));
        shortcutButton.ToolTip = Localizer.Localized("Pref_Keymap_hint");
        KeymapShortcutButtons[action.Id] = shortcutButton;
        DockPanel.SetDock(shortcutButton, Dock.Right);
        grid.Children.Add(shortcutButton);

        var resetButton = new Button
        {
            Content = Localizer.Localized("Reset"),
            Tag = action.Id,
            MinWidth = KeymapResetWidth,
            Height = KeymapControlHeight,
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        resetButton.Click += ResetKeymapShortcut;
        AutomationProperties.SetName(resetButton, string.Format(Localizer.Localized("Keymap_reset_shortcut_for_format"), action.Title));
        KeymapResetButtons[action.Id] = resetButton;
        DockPanel.SetDock(resetButton, Dock.Right);
        grid.Children.Add(resetButton);

        grid.Children.Add(new TextBlock
        {
            Text = action.Title,
            Style = (Style)FindResource("PreferencesRowLabelStyle")
        });

        return new Border
        {
            Style = (Style)FindResource(isLast ? "PreferencesLastRowStyle" : "PreferencesRowStyle"),
            Child = grid
        };
    }

    /// <summary>
    /// Pending state and any capture are cleared before every visible action is reset to its
    /// default shortcut.
    /// </summary>
    private void RestoreDefaultKeymap(object sender, RoutedEventArgs e)
    {
        ClearPendingKeymapDuplicate();
        StopKeymapCapture(false);
        KeymapService.ResetShortcuts(KeymapService.VisibleActions.Select(action => action.Id));
    }

    /// <summary>
    /// Only one capture runs at a time. A capture already in progress is stopped and any pending
    /// duplicate cleared before this button takes over.
    /// </summary>
    private void StartKeymapCapture(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string actionId)
        {
            return;
        }
        StopKeymapCapture(false);
        ClearPendingKeymapDuplicate();
        CapturingKeymapActionId = actionId;
        CapturingKeymapButton = button;
        CapturingKeymapButton.Content = Localizer.Localized("Keymap_type_shortcut");
        SetKeymapStatus("");
        // The handler is attached at window level with PreviewKeyDown, so keys are seen before the
        // focused button can act on them. StopKeymapCapture detaches it again.
        PreviewKeyDown += KeymapCapturePreviewKeyDown;
        RefreshKeymapShortcutVisuals();
        button.Focus();
    }

    /// <summary>
    /// Reads keys while a capture is active. Escape cancels and restores the button text. Delete or
    /// Backspace with no modifiers clears the shortcut. Any other key is turned into a gesture and
    /// saved, after a conflict check.
    /// </summary>
    private void KeymapCapturePreviewKeyDown(object sender, KeyEventArgs e)
    {
        var actionId = CapturingKeymapActionId;
        if (actionId == null)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            ClearPendingKeymapDuplicate();
            StopKeymapCapture();
            return;
        }

        if ((e.Key == Key.Delete || e.Key == Key.Back) && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            ClearPendingKeymapDuplicate();
            StopKeymapCapture(false);
            KeymapService.ClearShortcut(actionId);
            return;
        }

        var gesture = KeymapService.FromEvent(e);
        // Keys that do not form a gesture (FromEvent returns null) are swallowed, and capture
        // continues.
        if (gesture == null)
        {
            e.Handled = true;
            return;
        }

        // The duplicate is marked before asking, so both rows show the error visual while the
        // conflict prompt is open.
        SetPendingKeymapDuplicate(actionId, gesture);
        var conflict = KeymapService.FindConflict(actionId, gesture);
        // Declining the prompt leaves capture active and the pending duplicate marked. It also
        // shows the conflict in the status footnote.
        if (conflict != null && Alert.Show($"Shortcut {KeymapService.GestureText(gesture)} is already used by {conflict.Title}. Replace it?", "Shortcut Conflict", new AlertOption(null, null, MessageBoxButton.YesNo)) != MessageBoxResult.Yes)
        {
            SetKeymapStatus($"Conflict: {KeymapService.GestureText(gesture)} is used by {conflict.Title}.");
            e.Handled = true;
            return;
        }

        ClearPendingKeymapDuplicate();
        // When the user accepted a conflict, replaceConflicting is set so the service can take the
        // gesture from the other action.
        KeymapService.SetShortcut(actionId, gesture, replaceConflicting: conflict != null);
        e.Handled = true;
        StopKeymapCapture(false);
    }

    private void ResetKeymapShortcut(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string actionId)
        {
            return;
        }
        ClearPendingKeymapDuplicate();
        StopKeymapCapture(false);
        KeymapService.ResetShortcut(actionId);
    }

    /// <summary>
    /// Always detaches the key handler and clears the capture state. The button's text goes back to
    /// its saved gesture only when restoreButton is true.
    /// </summary>
    private void StopKeymapCapture(bool restoreButton = true)
    {
        PreviewKeyDown -= KeymapCapturePreviewKeyDown;
        if (restoreButton && CapturingKeymapButton != null && CapturingKeymapActionId != null)
        {
            CapturingKeymapButton.Content = KeymapService.GestureText(CapturingKeymapActionId);
        }
        CapturingKeymapActionId = null;
        CapturingKeymapButton = null;
        RefreshKeymapShortcutVisuals();
    }

    /// <summary>
    /// Marks the typed gesture as pending only if another visible action already holds the same
    /// gesture. Otherwise any earlier pending mark is cleared.
    /// </summary>
    private void SetPendingKeymapDuplicate(string actionId, KeymapGesture gesture)
    {
        var hasDuplicate = KeymapService.VisibleActions.Any(action =>
            action.Id != actionId
            && KeymapService.GetGesture(action.Id) is KeymapGesture existing
            && existing.Equals(gesture));
        PendingDuplicateKeymapActionId = hasDuplicate ? actionId : null;
        PendingDuplicateKeymapGesture = hasDuplicate ? gesture : null;
        RefreshKeymapShortcutVisuals();
    }

    private void ClearPendingKeymapDuplicate()
    {
        PendingDuplicateKeymapActionId = null;
        PendingDuplicateKeymapGesture = null;
        RefreshKeymapShortcutVisuals();
    }

    /// <summary>
    /// Nothing is done before the tab has been built. Reset buttons are enabled only for overridden
    /// actions, and restore-defaults only if any visible action is overridden.
    /// </summary>
    private void RefreshKeymapShortcutVisuals()
    {
        if (KeymapShortcutButtons.Count == 0)
        {
            return;
        }
        foreach (var entry in KeymapResetButtons)
        {
            entry.Value.IsEnabled = KeymapService.HasOverride(entry.Key);
        }
        RestoreKeymapDefaultsButton.IsEnabled = KeymapService.VisibleActions.Any(action => KeymapService.HasOverride(action.Id));
        var duplicateActionIds = VisibleDuplicateKeymapActionIds();
        // Visual precedence is duplicate, then capturing, then normal, so a captured row that
        // collides still shows the error look.
        foreach (var entry in KeymapShortcutButtons)
        {
            if (duplicateActionIds.Contains(entry.Key))
            {
                ApplyKeymapErrorVisual(entry.Value);
            }
            else if (entry.Key == CapturingKeymapActionId)
            {
                ApplyKeymapCaptureVisual(entry.Value);
            }
            else
            {
                ClearKeymapShortcutVisual(entry.Value);
            }
        }
    }

    /// <summary>
    /// Compares every pair of visible actions' saved gestures once each (index, then later indexes)
    /// and adds both ids of any matching pair. For example, if A and C both hold the same gesture,
    /// A and C are added and B is not.
    /// </summary>
    private HashSet<string> VisibleDuplicateKeymapActionIds()
    {
        var duplicateIds = new HashSet<string>();
        var actions = KeymapService.VisibleActions.ToList();
        for (var index = 0; index < actions.Count; index++)
        {
            var action = actions[index];
            if (KeymapService.GetGesture(action.Id) is not KeymapGesture gesture)
            {
                continue;
            }
            for (var otherIndex = index + 1; otherIndex < actions.Count; otherIndex++)
            {
                var otherAction = actions[otherIndex];
                if (KeymapService.GetGesture(otherAction.Id) is KeymapGesture otherGesture && gesture.Equals(otherGesture))
                {
                    duplicateIds.Add(action.Id);
                    duplicateIds.Add(otherAction.Id);
                }
            }
        }
        // The pending typed gesture is not saved yet, so it is checked on its own. The capturing
        // action is flagged together with every other action that already holds that gesture.
        if (PendingDuplicateKeymapActionId != null && PendingDuplicateKeymapGesture != null)
        {
            var duplicateSourceIds = actions
                .Where(action => action.Id != PendingDuplicateKeymapActionId)
                .Where(action => KeymapService.GetGesture(action.Id) is KeymapGesture existing && existing.Equals(PendingDuplicateKeymapGesture))
                .Select(action => action.Id)
                .ToList();
            if (duplicateSourceIds.Count > 0)
            {
                duplicateIds.Add(PendingDuplicateKeymapActionId);
                foreach (var actionId in duplicateSourceIds)
                {
                    duplicateIds.Add(actionId);
                }
            }
        }
        return duplicateIds;
    }

    private static void ApplyKeymapErrorVisual(Button button)
    {
        button.Background = new SolidColorBrush(Color.FromRgb(214, 67, 67));
        button.BorderBrush = new SolidColorBrush(Color.FromRgb(180, 45, 45));
        button.Foreground = Brushes.White;
    }

    private static void ApplyKeymapCaptureVisual(Button button)
    {
        button.Background = new SolidColorBrush(Color.FromRgb(0, 122, 255));
        button.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 102, 215));
        button.Foreground = Brushes.White;
    }

    /// <summary>
    /// Clears the local brushes so the style's colours apply again. An action with no gesture gets
    /// the theme's secondary text brush through a resource reference, so it follows theme switches.
    /// </summary>
    private static void ClearKeymapShortcutVisual(Button button)
    {
        button.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        button.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
        if (button.Tag is string actionId && KeymapService.GetGesture(actionId) == null)
        {
            button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "SecondaryTextBrush");
            return;
        }
        button.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
    }

    /// <summary>
    /// Does nothing before the tab has been built. Blank or whitespace text hides the footnote, and
    /// any other text shows it in the error colour.
    /// </summary>
    private void SetKeymapStatus(string text)
    {
        if (KeymapStatusText == null)
        {
            return;
        }
        KeymapStatusText.Text = text;
        if (string.IsNullOrWhiteSpace(text))
        {
            KeymapStatusText.Visibility = Visibility.Collapsed;
        }
        else
        {
            KeymapStatusText.Foreground = Brushes.IndianRed;
            KeymapStatusText.Visibility = Visibility.Visible;
        }
    }
    #region Notify

    /// <summary>
    /// Theme resources are applied first, so each window reloads against the new brushes. The
    /// theme-change event is raised last, after every open window has refreshed.
    /// </summary>
    public static void NofifyThemeChanged()
    {
        TPApplicationTheme.ApplyResources();
        // Iterates over a snapshot of the open windows, so a window opening or closing during a
        // refresh does not change the collection being walked.
        foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
        {
            if (window is WorkspaceWindow mainWindow)
            {
                mainWindow.ReloadTheme();
                mainWindow.OnPropertyChanged("RowNumbersColor");
            }

            if (window is DatabaseBackup.DatabaseBackupWindow dbBackupWindow)
            {
                dbBackupWindow.UpdateTagColors();
            }

            if (window is DatabaseRestore.DatabaseRestoreWindow dbRestoreWindow)
            {
                dbRestoreWindow.UpdateTagColors();
            }

            if (window is OpenWorkspaceWindow openWorkspaceWindow)
            {
                openWorkspaceWindow.UpdateTagColors();
            }

            if (window is PreferencesWindow preferenceWindow)
            {
                // In the preferences window the sample editor, theme selection and theme tab are
                // reloaded. Each colour row is also asked to re-read its colour.
                preferenceWindow.SampleEditor.LoadSQLTheme();
                preferenceWindow.ThemeSelectionChanged();
                preferenceWindow.LoadApplicationThemeTab();

                foreach (var color in preferenceWindow.EditorColorTreeView.Items.OfType<ColorRow>())
                {
                    color.ColorChanged();
                }

                foreach (var color in preferenceWindow.DataColorTreeView.Items.OfType<ColorRow>())
                {
                    color.ColorChanged();
                }

                foreach (var color in preferenceWindow.TableData.Items.OfType<ColorRow>())
                {
                    color.ColorChanged();
                }

                // Raising these property names makes the bindings that show grid colours and the
                // light-theme flag re-read their values.
                preferenceWindow.OnPropertyChanged("GridRowBool");
                preferenceWindow.OnPropertyChanged("GridRowDateTime");
                preferenceWindow.OnPropertyChanged("GridRowNumber");
                preferenceWindow.OnPropertyChanged("GridRowString");
                preferenceWindow.OnPropertyChanged("RowNumbersColor");
                preferenceWindow.OnPropertyChanged("IsLightTheme");
            }

            if (window is FavoriteEditorWindow editorWindow)
            {
                editorWindow.EditorController.ReloadTheme();
            }

            if (window is SSHDebugLogWindow sshDebugLogWindow)
            {
                sshDebugLogWindow.EditorController.ReloadTheme();
            }

            if (window is DatabaseBackup.ProcessLogWindow processLogWindow)
            {
                processLogWindow.EditorController.ReloadTheme();
            }

            if (window is QuickLookWindow quickLookWindow)
            {
                quickLookWindow.ReloadTheme();
            }

            if (window is StickyQuicklookWindow stickyQuicklookWindow)
            {
                stickyQuicklookWindow.ReloadTheme();
            }
        }
        TPTheme.NotifyThemeChanged();
    }

    /// <summary>
    /// Pushes font and row-number layout changes to the workspace and preferences windows.
    /// </summary>
    public static void NotifySettingChanged()
    {
        foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
        {
            if (window is WorkspaceWindow mainWindow)
            {
                mainWindow.ReloadFonts();
                mainWindow.OnPropertyChanged("RowNumbersMinWidth");
                // The width is set to 1 and then back to NaN (auto), with a notification after
                // each. This forces the bound width to be recomputed for the new font, since
                // notifying with an unchanged NaN alone would leave it as it was.
                mainWindow.RowNumbersWidth = 1;
                mainWindow.OnPropertyChanged("RowNumbersWidth");
                mainWindow.RowNumbersWidth = double.NaN;
                mainWindow.OnPropertyChanged("RowNumbersWidth");
            }

            if (window is PreferencesWindow preferenceWindow)
            {
                preferenceWindow.RowNumbersWidth = 1;
                preferenceWindow.OnPropertyChanged("RowNumbersWidth");
                preferenceWindow.RowNumbersWidth = double.NaN;
                preferenceWindow.OnPropertyChanged("RowNumbersWidth");
            }
        }
    }

    public static void NotifyQueryPathChanged()
    {
        foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
        {
            if (window is WorkspaceWindow mainWindow)
            {
                mainWindow.ReloadFonts();
            }
        }
    }

    public static void NotifyEditConfigsChanged()
    {
        foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
        {
            if (window is WorkspaceWindow mainWindow)
            {
                mainWindow.UpdateConfigs();
            }

            if (window is FavoriteEditorWindow editorWindow)
            {
                editorWindow.EditorController.UpdateConfigs();
            }

            if (window is PreferencesWindow prefWindow)
            {
                prefWindow.SetupEditorIndent();
            }
        }
    }

    /// <summary>
    /// Walks every workspace tab of every workspace window and tells its split view to re-read the
    /// row-limit setting.
    /// </summary>
    public static void NotifyEditorChangeLimitRowsReturn()
    {
        foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
        {
            if (window is WorkspaceWindow mainWindow)
            {
                foreach (var tabItem in mainWindow.WorkspaceTab.Items)
                {
                    if (tabItem is WorkspaceTabItem item)
                    {
                        item.Workspace.WPSplitView.UpdateLimitQueryReturn();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same walk as above, applying the execute-button mode to each workspace tab's split view.
    /// </summary>
    public static void NotifyEditorExecuteButton()
    {
        foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
        {
            if (window is WorkspaceWindow mainWindow)
            {
                foreach (var tabItem in mainWindow.WorkspaceTab.Items)
                {
                    if (tabItem is WorkspaceTabItem item)
                    {
                        item.Workspace.WPSplitView.ApplyExecuteButtonMode();
                    }
                }
            }
        }
    }

    /// <summary>
    /// The connection service records the colour change first, with the same arguments, and then
    /// each workspace window refreshes the database icon for that connection. No tab is excluded
    /// from the refresh.
    /// </summary>
    public static void NotifyStatusColorChanged(string? connectionID, string statusColor, int colorIndex,
                                                string? sourceID = null, bool fromOtherProcess = false)
    {
        MelsaVel.Source.Service.ConnectionService.ApplyStatusColorNotification(connectionID, statusColor, colorIndex, sourceID, fromOtherProcess);
        foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
        {
            if (window is WorkspaceWindow mainWindow)
            {
                mainWindow.RefreshDatabaseIconForConnection(connectionID, statusColor, colorIndex, excludedTab: null, sourceID: sourceID);
            }
        }
    }

    /// <summary>
    /// Each open workspace window restyles its progress bars.
    /// </summary>
    public static void NotifyProgressBarStyleChanged()
    {
        foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
        {
            if (window is WorkspaceWindow mainWindow)
            {
                mainWindow.RefreshProgressBarStyle();
            }
        }
    }

    #endregion
}
