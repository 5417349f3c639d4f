/*
 * Keeps the app's keyboard shortcut table: a fixed list of action definitions with default
 * gestures, plus per-action overrides stored in AppDelegate.AppSetting.KeymapOverrides. GetGesture
 * resolves an action's effective gesture: a cleared override gives no shortcut, a readable
 * override wins, and anything else falls back to the default. Keys pressed by the user are turned
 * into gestures by FromEvent, and Matches compares them with the effective gesture, so overrides
 * apply at once without rebinding. SetShortcut, ClearShortcut, ResetShortcut and ResetShortcuts
 * change the override map, save the settings and raise KeymapChanged so listeners can refresh
 * menus and bindings. Gestures are limited to Ctrl, Alt and Shift combinations, or bare function
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using MelsaVel.Source.Models.Setting;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service
{
    public static class KeymapService
    {
        /// <summary>
        /// List order matters: FindAction returns the first entry with a given id, and FindConflict
        /// reports the first conflicting entry it reaches. Several entries share a display name but
        /// have distinct ids and default gestures (for example the two Open SQL Editor entries
        /// bound to Ctrl+T and Ctrl+E). Each id then keeps its own override.
        /// </summary>
        private static readonly List<KeymapActionDefinition> Actions = new List<KeymapActionDefinition>
        {
            new KeymapActionDefinition("navigate.selectNextPane", "Navigate", "Select Next Pane", KeymapScope.Navigate, new KeymapGesture(Key.Oem6, ModifierKeys.Control | ModifierKeys.Alt), true, true),
            new KeymapActionDefinition("navigate.selectPreviousPane", "Navigate", "Select Previous Pane", KeymapScope.Navigate, new KeymapGesture(Key.Oem4, ModifierKeys.Control | ModifierKeys.Alt), true, true),
            new KeymapActionDefinition("navigate.selectNextTab", "Navigate", "Select Next Tab", KeymapScope.Navigate, new KeymapGesture(Key.Oem6, ModifierKeys.Control), true, true),
            new KeymapActionDefinition("navigate.selectPreviousTab", "Navigate", "Select Previous Tab", KeymapScope.Navigate, new KeymapGesture(Key.Oem4, ModifierKeys.Control), true, true),
            new KeymapActionDefinition("navigate.selectNextWorkspace", "Navigate", "Select Next Workspace", KeymapScope.Navigate, new KeymapGesture(Key.Oem6, ModifierKeys.Control | ModifierKeys.Shift), true, true),
            new KeymapActionDefinition("navigate.selectPreviousWorkspace", "Navigate", "Select Previous Workspace", KeymapScope.Navigate, new KeymapGesture(Key.Oem4, ModifierKeys.Control | ModifierKeys.Shift), true, true),
            new KeymapActionDefinition("tableGrid.showTableData", "Table grid", "Show table data", KeymapScope.TableGrid, new KeymapGesture(Key.Oem4, ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt), true, true),
            new KeymapActionDefinition("tableGrid.showTableStructure", "Table grid", "Show table structure", KeymapScope.TableGrid, new KeymapGesture(Key.Oem6, ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt), true, true),
            new KeymapActionDefinition("tableGrid.jumpInGrid", "Table grid", "Jump to Column or Row", KeymapScope.TableGrid, new KeymapGesture(Key.L, ModifierKeys.Control), true, true),
            new KeymapActionDefinition("tableGrid.jumpInGridAlias", "Table grid", "Jump to Column or Row", KeymapScope.TableGrid, new KeymapGesture(Key.G, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("sqlEditor.toggleLineComment", "SQL Editor", "Toggle Line Comment", KeymapScope.SqlEditor, new KeymapGesture(Key.Oem2, ModifierKeys.Control), true, true),
            new KeymapActionDefinition("sqlEditor.toggleBlockComment", "SQL Editor", "Toggle Block Comment", KeymapScope.SqlEditor, new KeymapGesture(Key.Oem2, ModifierKeys.Control | ModifierKeys.Alt), true, true),
            new KeymapActionDefinition("sqlEditor.copyLineDown", "SQL Editor", "Copy Line Down", KeymapScope.SqlEditor, new KeymapGesture(Key.Down, ModifierKeys.Alt | ModifierKeys.Shift), true, true),
            new KeymapActionDefinition("sqlEditor.columnSelectDown", "SQL Editor", "Column Select Down", KeymapScope.SqlEditor, new KeymapGesture(Key.Down, ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift), true, true),
            new KeymapActionDefinition("sqlEditor.increaseFontSize", "SQL Editor", "Increase Font Size", KeymapScope.Workspace, new KeymapGesture(Key.OemPlus, ModifierKeys.Control), true, true),
            new KeymapActionDefinition("sqlEditor.decreaseFontSize", "SQL Editor", "Decrease Font Size", KeymapScope.Workspace, new KeymapGesture(Key.OemMinus, ModifierKeys.Control), true, true),
            new KeymapActionDefinition("sqlEditor.runCurrentQuery", "SQL Editor", "Run Current Query", KeymapScope.SqlEditor, new KeymapGesture(Key.Return, ModifierKeys.Control), true, true),
            new KeymapActionDefinition("sqlEditor.runAllQueries", "SQL Editor", "Run All Queries", KeymapScope.SqlEditor, new KeymapGesture(Key.Return, ModifierKeys.Control | ModifierKeys.Shift), true, true),
            new KeymapActionDefinition("workspace.openPreferences", "Workspace", "Preferences", KeymapScope.Global, new KeymapGesture(Key.OemComma, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.openAnything", "Workspace", "Open Anything", KeymapScope.Workspace, new KeymapGesture(Key.P, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.openSqlEditorT", "Workspace", "Open SQL Editor", KeymapScope.Workspace, new KeymapGesture(Key.T, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.openSqlEditorE", "Workspace", "Open SQL Editor", KeymapScope.Workspace, new KeymapGesture(Key.E, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.insert", "Workspace", "Insert", KeymapScope.Workspace, new KeymapGesture(Key.I, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.duplicate", "Workspace", "Duplicate", KeymapScope.Workspace, new KeymapGesture(Key.D, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.openFile", "Workspace", "Open File", KeymapScope.Workspace, new KeymapGesture(Key.O, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.newWorkspace", "Workspace", "New Workspace", KeymapScope.Workspace, new KeymapGesture(Key.N, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.commit", "Workspace", "Commit Changes", KeymapScope.Workspace, new KeymapGesture(Key.S, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.reload", "Workspace", "Reload", KeymapScope.Workspace, new KeymapGesture(Key.R, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.reconnect", "Workspace", "Reconnect", KeymapScope.Workspace, new KeymapGesture(Key.R, ModifierKeys.Control | ModifierKeys.Shift), false, false),
            new KeymapActionDefinition("workspace.openDatabase", "Workspace", "Open Database", KeymapScope.Workspace, new KeymapGesture(Key.K, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.openConnection", "Workspace", "Open Connection", KeymapScope.Workspace, new KeymapGesture(Key.K, ModifierKeys.Control | ModifierKeys.Shift), false, false),
            new KeymapActionDefinition("workspace.previewChanges", "Workspace", "Preview Changes", KeymapScope.Workspace, new KeymapGesture(Key.P, ModifierKeys.Control | ModifierKeys.Shift), false, false),
            new KeymapActionDefinition("workspace.toggleDetail", "Workspace", "Toggle Right Sidebar", KeymapScope.Workspace, new KeymapGesture(Key.Space, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.closeTab", "Workspace", "Close Current Tab", KeymapScope.Workspace, new KeymapGesture(Key.W, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.showTableFilter", "Workspace", "Show Table Filter", KeymapScope.Workspace, new KeymapGesture(Key.F, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.discardDelete", "Workspace", "Discard Changes", KeymapScope.Workspace, new KeymapGesture(Key.Delete, ModifierKeys.Control | ModifierKeys.Shift), false, false),
            new KeymapActionDefinition("workspace.discardBackspace", "Workspace", "Discard Changes", KeymapScope.Workspace, new KeymapGesture(Key.Back, ModifierKeys.Control | ModifierKeys.Shift), false, false),
            new KeymapActionDefinition("workspace.disconnect", "Workspace", "Disconnect", KeymapScope.Workspace, new KeymapGesture(Key.F5, ModifierKeys.Shift), false, false),
            new KeymapActionDefinition("workspace.processingList", "Workspace", "Process List", KeymapScope.Workspace, new KeymapGesture(Key.OemPeriod, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.toggleConsole", "Workspace", "Toggle Console", KeymapScope.Workspace, new KeymapGesture(Key.C, ModifierKeys.Control | ModifierKeys.Alt), false, false),
            new KeymapActionDefinition("workspace.openEditor", "Workspace", "Open Editor", KeymapScope.Workspace, new KeymapGesture(Key.O, ModifierKeys.Control | ModifierKeys.Shift), false, false),
            new KeymapActionDefinition("workspace.refreshItemTab", "Workspace", "Refresh Item Tab", KeymapScope.Workspace, new KeymapGesture(Key.R, ModifierKeys.Control | ModifierKeys.Alt), false, false),
            new KeymapActionDefinition("workspace.splitSqlEditor", "Workspace", "Split SQL Editor", KeymapScope.Workspace, new KeymapGesture(Key.D, ModifierKeys.Control | ModifierKeys.Shift), false, false),
            new KeymapActionDefinition("workspace.searchForItem", "Workspace", "Search For Item", KeymapScope.Workspace, new KeymapGesture(Key.F, ModifierKeys.Control | ModifierKeys.Shift), false, false),
            new KeymapActionDefinition("workspace.toggleResultsBacktick", "Workspace", "Toggle Query Results Pane", KeymapScope.Workspace, new KeymapGesture(Key.Oem3, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.toggleResultsBackslash", "Workspace", "Toggle Query Results Pane", KeymapScope.Workspace, new KeymapGesture(Key.Oem5, ModifierKeys.Control), false, false),
            new KeymapActionDefinition("workspace.toggleLeftSidebar", "Workspace", "Toggle Left Sidebar", KeymapScope.Workspace, new KeymapGesture(Key.D0, ModifierKeys.Control), false, false)
        };

        /// <summary>
        /// Exposes the static list itself through a read-only interface, so callers see the same
        /// entries in definition order.
        /// </summary>
        public static IReadOnlyList<KeymapActionDefinition> AllActions => Actions;

        /// <summary>
        /// Filters on IsVisible and builds a new list on every access, so each read gives a fresh
        /// snapshot.
        /// </summary>
        public static IReadOnlyList<KeymapActionDefinition> VisibleActions => Actions.Where(action => action.IsVisible).ToList();

        /// <summary>
        /// Raised with a null sender after a change has been saved. SetShortcut raises it once,
        /// even when it also clears a conflicting action.
        /// </summary>
        public static event EventHandler KeymapChanged;

        public static KeymapActionDefinition FindAction(string actionId)
        {
            // Uses ordinal string equality on the id and returns null for an unknown id.
            return Actions.FirstOrDefault(action => action.Id == actionId);
        }

        public static KeymapGesture GetGesture(string actionId)
        {
            var action = FindAction(actionId);
            if (action == null)
            {
                return null;
            }

            // An override entry exists both for a user-chosen gesture and for an explicitly
            // cleared shortcut, so IsCleared must be checked before the stored key is read.
            if (AppDelegate.AppSetting.KeymapOverrides.TryGetValue(actionId, out var setting))
            {
                if (setting.IsCleared)
                {
                    return null;
                }

                // An override whose key or modifiers cannot be parsed, or that fails IsValidKey,
                // is ignored rather than treated as cleared. For example, a stored key of "A" with
                // no modifiers falls through to the default gesture.
                if (TryReadGesture(setting, out var gesture))
                {
                    return gesture;
                }
            }

            return action.DefaultGesture;
        }

        public static string GestureText(string actionId)
        {
            var gesture = GetGesture(actionId);
            // Gives a readable placeholder for display in settings lists. InputGestureText gives
            // an empty string instead, for places where nothing should show when there is no
            // shortcut.
            return gesture == null ? "No Shortcut" : GestureText(gesture);
        }

        public static string InputGestureText(string actionId)
        {
            var gesture = GetGesture(actionId);
            return gesture == null ? string.Empty : GestureText(gesture);
        }

        public static bool HasOverride(string actionId)
        {
            // Returns true for cleared shortcuts too, because ClearShortcut stores an override
            // entry rather than removing one.
            return AppDelegate.AppSetting.KeymapOverrides.ContainsKey(actionId);
        }

        public static string GestureText(KeymapGesture gesture)
        {
            // Modifiers are written in a fixed Ctrl, Alt, Shift order whatever the flag order. For
            // example, Oem6 with Control|Alt gives "Ctrl+Alt+]". Windows is never written, since
            // IsValidKey rejects it.
            var parts = new List<string>();
            if ((gesture.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                parts.Add("Ctrl");
            }

            if ((gesture.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                parts.Add("Alt");
            }

            if ((gesture.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                parts.Add("Shift");
            }

            parts.Add(DisplayKey(gesture.Key));
            return string.Join("+", parts);
        }

        public static bool Matches(string actionId, KeyEventArgs e)
        {
            var gesture = GetGesture(actionId);
            if (gesture == null)
            {
                return false;
            }

            // allowNoModifier skips only the first modifier check in FromEvent. IsValidKey still
            // rejects a non-function key with no modifiers, so an unmodified letter never matches.
            var pressed = FromEvent(e, allowNoModifier: true);
            return pressed != null && gesture.Equals(pressed);
        }

        public static KeymapGesture FromEvent(KeyEventArgs e, bool allowNoModifier = false)
        {
            // The real key has to be taken from the event first, because Alt combinations, IME
            // input and dead keys report a placeholder in e.Key.
            var key = EventKey(e);
            if (IsModifierKey(key) || key == Key.None)
            {
                return null;
            }

            // Reads the live keyboard state rather than anything carried by the event, so the
            // modifiers are those held when the handler runs.
            var modifiers = Keyboard.Modifiers;
            if ((modifiers & ModifierKeys.Windows) == ModifierKeys.Windows)
            {
                return null;
            }

            // Only Ctrl, Alt and Shift are kept for comparison. For example, Shift+F5 gives (F5,
            // Shift), plain F5 gives (F5, None) because it is a function key, and plain A gives
            // null unless allowNoModifier is set.
            var comparableModifiers = modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);
            if (!allowNoModifier && comparableModifiers == ModifierKeys.None && !IsFunctionKey(key))
            {
                return null;
            }

            if (!IsValidKey(key, comparableModifiers))
            {
                return null;
            }

            return new KeymapGesture(key, comparableModifiers);
        }

        public static KeymapActionDefinition FindConflict(string actionId, KeymapGesture gesture)
        {
            // An unknown action id reports no conflict at all, because its scope cannot be looked
            // up.
            var action = FindAction(actionId);
            if (action == null)
            {
                return null;
            }

            foreach (var other in Actions)
            {
                // Actions whose scopes can never be active together are skipped. For example, a
                // Navigate action and an SqlEditor action may share a gesture, but a Workspace or
                // Global action conflicts with every scope.
                if (other.Id == actionId || !ScopesConflict(action.Scope, other.Scope))
                {
                    continue;
                }

                // Compares against the other action's effective gesture, so overrides are honoured
                // and cleared actions never conflict.
                var otherGesture = GetGesture(other.Id);
                if (otherGesture != null && otherGesture.Equals(gesture))
                {
                    return other;
                }
            }

            return null;
        }

        public static void SetShortcut(string actionId, KeymapGesture gesture, bool replaceConflicting)
        {
            var conflict = FindConflict(actionId, gesture);
            // The conflicting action is cleared without notifying, so only one KeymapChanged
            // fires, after the new override is written below. If replacement is not requested, or
            // the conflicting action is not editable, both actions keep the same gesture.
            if (replaceConflicting && conflict != null && conflict.IsEditable)
            {
                ClearShortcut(conflict.Id, notify: false);
            }

            AppDelegate.AppSetting.KeymapOverrides[actionId] = gesture.ToSetting();
            AppDelegate.AppSetting.Save();
            KeymapChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void ClearShortcut(string actionId, bool notify = true)
        {
            // Stores an explicit cleared entry instead of removing the override, so GetGesture
            // returns null instead of falling back to the default. The action id is not checked
            // against the definitions.
            AppDelegate.AppSetting.KeymapOverrides[actionId] = new KeymapShortcutSetting
            {
                IsCleared = true,
                Key = null,
                Modifiers = null
            };
            AppDelegate.AppSetting.Save();
            if (notify)
            {
                KeymapChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        public static void ResetShortcut(string actionId, bool notify = true)
        {
            // Removing the override restores the default gesture. If no override existed, nothing
            // is saved and no event is raised.
            if (!AppDelegate.AppSetting.KeymapOverrides.Remove(actionId))
            {
                return;
            }

            AppDelegate.AppSetting.Save();
            if (notify)
            {
                KeymapChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        public static void ResetShortcuts(IEnumerable<string> actionIds)
        {
            var changed = false;
            foreach (var actionId in actionIds)
            {
                // The non-short-circuit |= makes sure every id is removed even after one has
                // already succeeded. The settings are then saved and the event raised once for the
                // whole batch.
                changed |= AppDelegate.AppSetting.KeymapOverrides.Remove(actionId);
            }

            // An empty sequence, or ids with no overrides, leave the settings untouched.
            if (!changed)
            {
                return;
            }

            AppDelegate.AppSetting.Save();
            KeymapChanged?.Invoke(null, EventArgs.Empty);
        }

        private static bool TryReadGesture(KeymapShortcutSetting setting, out KeymapGesture gesture)
        {
            gesture = null;
            // The key is stored as a Key enum name. A blank or unparsable name makes the override
            // unreadable, and GetGesture then uses the default gesture.
            if (string.IsNullOrWhiteSpace(setting.Key) ||
                !Enum.TryParse(setting.Key, out Key key))
            {
                return false;
            }

            var modifiers = ModifierKeys.None;
            if (!string.IsNullOrWhiteSpace(setting.Modifiers))
            {
                // Modifiers are stored as a comma-separated list of ModifierKeys names. For
                // example, "Control, Shift" gives Control|Shift. Parts that fail to parse are
                // silently dropped rather than failing the whole override.
                foreach (var part in setting.Modifiers.Split(','))
                {
                    if (Enum.TryParse(part.Trim(), out ModifierKeys modifier))
                    {
                        modifiers |= modifier;
                    }
                }
            }

            // A stored override has to pass the same rules as a freshly captured key, so a parsed
            // Windows modifier or Escape makes the override unreadable.
            if (!IsValidKey(key, modifiers))
            {
                return false;
            }

            gesture = new KeymapGesture(key, modifiers);
            return true;
        }

        private static Key EventKey(KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so without
            // this Ctrl+Alt+] could never be captured.
            if (e.Key == Key.System)
            {
                return e.SystemKey;
            }

            if (e.Key == Key.ImeProcessed)
            {
                return e.ImeProcessedKey;
            }

            if (e.Key == Key.DeadCharProcessed)
            {
                return e.DeadCharProcessedKey;
            }

            return e.Key;
        }

        private static bool IsModifierKey(Key key)
        {
            // The Windows keys count as modifiers here, so pressing one alone never starts a
            // gesture.
            return key == Key.LeftCtrl || key == Key.RightCtrl ||
                key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LeftAlt || key == Key.RightAlt ||
                key == Key.LWin || key == Key.RWin;
        }

        private static bool IsFunctionKey(Key key)
        {
            // Relies on F1 through F24 forming one contiguous range in the Key enum.
            return key >= Key.F1 && key <= Key.F24;
        }

        private static bool IsValidKey(Key key, ModifierKeys modifiers)
        {
            // Escape is never allowed as a shortcut key, with or without modifiers.
            if (IsModifierKey(key) || key == Key.None || key == Key.Escape)
            {
                return false;
            }

            if ((modifiers & ModifierKeys.Windows) == ModifierKeys.Windows)
            {
                return false;
            }

            // For example, (F5, None) is valid, (A, None) is not, and (A, Control) is.
            return IsFunctionKey(key) || modifiers != ModifierKeys.None;
        }

        private static bool ScopesConflict(KeymapScope lhs, KeymapScope rhs)
        {
            // The check is symmetric: same scope, Global on either side, or Workspace on either
            // side means the two actions can collide.
            if (lhs == rhs || lhs == KeymapScope.Global || rhs == KeymapScope.Global)
            {
                return true;
            }

            return lhs == KeymapScope.Workspace || rhs == KeymapScope.Workspace;
        }

        private static string DisplayKey(Key key)
        {
            // OEM and top-row digit keys get short printable labels. Every other key uses its enum
            // name, so Key.F5 shows as "F5" and Key.Down as "Down".
            switch (key)
            {
                case Key.Oem4:
                    return "[";
                case Key.Oem6:
                    return "]";
                case Key.Oem2:
                    return "/";
                case Key.OemPlus:
                    return "=";
                case Key.OemMinus:
                    return "-";
                case Key.Oem3:
                    return "`";
                case Key.Oem5:
                    return "\\";
                case Key.OemComma:
                    return ",";
                case Key.OemPeriod:
                    return ".";
                case Key.Return:
                    return "Enter";
                case Key.Back:
                    return "Backspace";
                case Key.D0:
                    return "0";
                case Key.D1:
                    return "1";
                case Key.D2:
                    return "2";
                case Key.D3:
                    return "3";
                case Key.D4:
                    return "4";
                case Key.D5:
                    return "5";
                case Key.D6:
                    return "6";
                case Key.D7:
                    return "7";
                case Key.D8:
                    return "8";
                case Key.D9:
                    return "9";
                default:
                    return key.ToString();
            }
        }
    }
}
