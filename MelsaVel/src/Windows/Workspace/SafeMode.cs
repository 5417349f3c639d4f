/*
 * Gates actions on a connection by its SafeMode level. Level 0 lets the action through, though the
 * query overload still asks through NoWhereWarning when statements were flagged. Levels 1 and 2
 * show a modal SafeModeConfirmWindow and return true only on confirm; at level 2 the typed
 * password must also equal connection.DatabasePassword. Any other level shows an invalid-safe-mode
 * alert and returns false. Change is different: it prompts only while the current level is 2, and
 * callers go ahead only on a true result.
 */
using System.Collections.Generic;
using System.Windows;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace {
    public static class SafeMode {
        /// The levels of a connection's SafeMode value above off (0): Warning asks to confirm a
        /// query, High also asks for the database password.
        public const int Warning = 1;
        public const int High = 2;

        /// <summary>
        /// isQuery false switches the preview to plain text. noWhereActionKey reaches
        /// NoWhereWarning only at level 0.
        /// </summary>
        public static bool Validate(string query, DatabaseService databaseSv, Window owner,
            bool isQuery = true, IReadOnlyList<NoWhereWarning.Flagged> flagged = null,
            string noWhereActionKey = "Run") {
            Connection connection = databaseSv.connection;
            switch (connection.SafeMode) {
                case 0:
                    if (flagged != null && flagged.Count > 0) {
                        return NoWhereWarning.Ask(flagged, query, noWhereActionKey, connection, owner);
                    }
                    // Level 0 with nothing flagged returns true without any dialog.
                    return true;
                case 1:
                case 2:
                    // Only the second item of the split result is used here: whether every
                    // statement of the text only reads.
                    bool onlyReads = DatabaseHelper.SplitQueries(databaseSv, query).Item2;
                    // With AdvancedSafeMode 1, text whose statements only read skips the
                    // dialog, but only when nothing was flagged; flagged statements always reach
                    // the dialog.
                    if (connection.AdvancedSafeMode == 1 && onlyReads &&
                        (flagged == null || flagged.Count == 0)) {
                        return true;
                    }

                    // The window lays itself out from connection.SafeMode, so the same dialog
                    // shows a password box only at level 2.
                    SafeModeConfirmWindow w = new SafeModeConfirmWindow(connection, query) {
                        Owner = owner
                    };
                    if (!isQuery) {
                        w.EditorController.QueryEditor.SyntaxHighlighting =
                            ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance
                                .GetDefinition("PlainText");
                    }

                    // In this branch flagged statements are marked on this same confirm window;
                    // Ask is not called as it is at level 0.
                    NoWhereWarning.PointOut(flagged, w);

                    if (w.ShowValidation()) {
                        // Level 1 passes on any confirm. Level 2 needs an exact string match, so a
                        // password differing only in case fails.
                        if (connection.SafeMode != 2 || connection.DatabasePassword == w.DatabasePasswordBox.Password)
                            return true;

                        if (connection.SafeMode == 2) {
                            Alert.ShowInMain(Localizer.Localized("Incorrect_password"), Localizer.Localized("Error"),
                                new AlertOption(owner));
                        }
                    }

                    // Cancel, Escape or closing the window also ends here, with no alert.
                    return false;
                default:
                    Alert.ShowInMain(Localizer.Localized("Invalid_safe_mode"), Localizer.Localized("Error"),
                        new AlertOption(owner));

                    return false;
            }
        }

        /// <summary>
        /// Same level rules as the query overload, but nothing is previewed. The empty query gives
        /// the compact layout, with message in the note label and okAction as the button text.
        /// </summary>
        public static bool Validate(string message, string okAction, Connection connection, Window owner) {
            switch (connection.SafeMode) {
                case 0:
                    return true;
                case 1:
                case 2:
                    SafeModeConfirmWindow w = new SafeModeConfirmWindow(connection, "") {
                        Owner = owner
                    };
                    Localizer.SetLocalizedText(w.CaptionLabel, "Are_you_sure_you_want_to_send_queries_to_server");
                    w.PasswordRequiredLabel.Text = message;
                    w.ConfirmButton.Content = okAction;

                    if (w.ShowValidation()) {
                        if (connection.SafeMode != 2 || connection.DatabasePassword == w.DatabasePasswordBox.Password)
                            return true;

                        if (connection.SafeMode == 2) {
                            Alert.ShowInMain(Localizer.Localized("Incorrect_password"), Localizer.Localized("Error"),
                                new AlertOption(owner));
                        }
                    }

                    return false;
                default:
                    Alert.ShowInMain(Localizer.Localized("Invalid_safe_mode"), Localizer.Localized("Error"),
                        new AlertOption(owner));

                    return false;
            }
        }

        /// <summary>
        /// Shows the dialog at every level, including 0, where it is titled as a preview. A confirm
        /// returns true unless the level is 2 and the password does not match.
        /// </summary>
        public static bool PreviewSQL(string query, Connection connection, Window owner) {
            SafeModeConfirmWindow w = new SafeModeConfirmWindow(connection, query) {
                Owner = owner
            };

            if (w.ShowValidation()) {
                if (connection.SafeMode != 2 || connection.DatabasePassword == w.DatabasePasswordBox.Password)
                    return true;

                if (connection.SafeMode == 2) {
                    Alert.ShowInMain(Localizer.Localized("Incorrect_password"), Localizer.Localized("Error"),
                        new AlertOption(owner));
                }
            }

            return false;
        }

        public static bool Change(int newSafeMode, int newAdvancedSafeMode,
            Connection connection, Window owner) {
            // Returns false when neither value changes, so no dialog appears for a no-op.
            if (newSafeMode == connection.SafeMode && newAdvancedSafeMode == connection.AdvancedSafeMode) return false;

            switch (connection.SafeMode) {
                // Any change away from level 2 prompts, including one that only alters
                // AdvancedSafeMode. For example, going from (2, 0) to (2, 1) still needs the
                // password.
                case 2:
                    // leaving safe mode requires the database password
                    SafeModeConfirmWindow w = new SafeModeConfirmWindow(connection, "") {
                        Owner = owner
                    };
                    w.PasswordRequiredLabel.Text =
                        string.Format(Localizer.Localized("Please_enter_database_password_to_unlock_name"),
                            connection.Name.DoubleQuote());
                    // A resource reference, so the button text follows the "Unlock" resource
                    // rather than being fixed at this point.
                    w.ConfirmButton.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty, "Unlock");

                    if (w.ShowValidation()) {
                        if (connection.DatabasePassword == w.DatabasePasswordBox.Password) return true;
                        Alert.ShowInMain(Localizer.Localized("Incorrect_password"), Localizer.Localized("Error"),
                            new AlertOption(owner));
                        return false;
                    }

                    return false;
                // Starting from 0 or 1, any new level is accepted without a prompt, including a
                // move up to 2.
                case 0:
                case 1:
                    return true;
                default:
                    Alert.ShowInMain(Localizer.Localized("Invalid_safe_mode"), Localizer.Localized("Error"),
                        new AlertOption(owner));

                    return false;
            }
        }
    }
}
