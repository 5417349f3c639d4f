/*
 * Collects a new database name and two driver-dependent options, then hands them to the callback
 * supplied by the caller. The constructor fills both combo boxes by driver. For MySQL it loads
 * character sets from information_schema, and collations reload each time the encoding changes.
 * For Cassandra the boxes hold a replication class and factor, and other drivers get disabled
 * "Default" entries. Query work is enqueued on the service's queue, and its results reach the
 * controls through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace {
    /// <summary>
    /// One row of information_schema.character_sets, as read by LoadMySqlEncodings.
    /// </summary>
    public class SQLEncoding(string charset, string defaultCollation, string detail) {
        public string Charset { get; set; } = charset;
        public string DefaultCollation { get; set; } = defaultCollation;
        public string Detail { get; set; } = detail;
    }

    /// <summary>
    /// One row of information_schema.collations, as read by LoadMySqlCollations.
    /// </summary>
    public class SQLCollation(string charset, string collation) {
        public string Charset { get; set; } = charset;
        public string Collation { get; set; } = collation;
    }

    public partial class CreateDatabaseWindow : Window {
        private readonly DatabaseService DatabaseSv;

        /// <summary>
        /// Filled by LoadMySqlEncodings in query row order, then searched by LoadMySqlCollations to
        /// match the chosen charset.
        /// </summary>
        private List<SQLEncoding> Encodings { get; set; } = [];
        private List<SQLCollation> Collations { get; set; } = [];

        public CreateDatabaseWindow(DatabaseService databaseSv, CompletedEventHandler handler) {
            InitializeComponent();
            DatabaseSv = databaseSv;
            Completed = handler;

            // The first switch sets labels and items, and the second decides which boxes are
            // enabled.
            switch (DatabaseSv.database?.Driver()) {
                case SQLDriver.MySQL: {
                    Localizer.SetLocalizedText(EncodingText, "Encoding");
                    Localizer.SetLocalizedText(CollationText, "Collation");
                    CollationComboBox.Items.Add("Default");
                    CollationComboBox.SelectedIndex = 0;
                    // The encoding list fills in later, once the queued query finishes.
                    LoadMySqlEncodings();
                    break;
                }
                case SQLDriver.Cassandra: {
                    Localizer.SetLocalizedText(EncodingText, "Class");
                    EncodingComboBox.Items.Add("SimpleStrategy");
                    EncodingComboBox.Items.Add("NetworkTopologyStrategy");
                    EncodingComboBox.SelectedIndex = 0;
                    Localizer.SetLocalizedText(CollationText, "Replication");
                    // Replication factor choices run from 1 to 10, with 1 selected.
                    new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }.ForEach(i => {
                        CollationComboBox.Items.Add(i.ToString());
                    });
                    CollationComboBox.SelectedIndex = 0;
                    break;
                }
                default: {
                    EncodingComboBox.Items.Add("Default");
                    EncodingComboBox.SelectedIndex = 0;
                    CollationComboBox.Items.Add("Default");
                    CollationComboBox.SelectedIndex = 0;
                    break;
                }
            }

            switch (DatabaseSv.database?.Driver()) {
                case SQLDriver.MySQL:
                case SQLDriver.Cassandra: {
                    EncodingComboBox.IsEnabled = true;
                    CollationComboBox.IsEnabled = true;
                    break;
                }
                default: {
                    EncodingComboBox.IsEnabled = false;
                    CollationComboBox.IsEnabled = false;
                    break;
                }
            }

            DatabaseName.Focus();
        }

        void LoadMySqlEncodings() {
            var query = """SELECT * FROM `information_schema`.`character_sets`;""";
            DatabaseSv.Queue.Enqueue(() => {
                var queryResult = DatabaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data));

                var rows = queryResult.Rows;
                var encodingTitles = new List<string>();

                // The rows are copied into controls on the dispatcher thread, because WPF controls
                // can only be touched there.
                Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => {
                    Encodings.Clear();
                    foreach (var row in rows) {
                        string charset = row.Raw("CHARACTER_SET_NAME") ?? "";
                        string collation = row.Raw("DEFAULT_COLLATE_NAME") ?? "";
                        string detail = row.Raw("DESCRIPTION") ?? "";
                        Encodings.Add(new SQLEncoding(charset, collation, detail));
                        encodingTitles.Add(charset);
                    }
                    // Only the displayed titles are sorted, and "Default" is re-added ahead of
                    // them so it stays at index 0.
                    encodingTitles.Sort();
                    EncodingComboBox.Items.Clear();
                    EncodingComboBox.Items.Add("Default");
                    foreach (var title in encodingTitles) {
                        EncodingComboBox.Items.Add(title);
                    }
                    // Selecting index 0 raises EncodingComboBoxSelectionChanged, which for MySQL
                    // resets the collation box to its single "Default" entry.
                    EncodingComboBox.SelectedIndex = 0;
                }));
            });
        }

        void LoadMySqlCollations() {
            var selectedEncoding = (string)EncodingComboBox.SelectedValue;
            CollationComboBox.Items.Clear();
            if (selectedEncoding == "Default") {
                CollationComboBox.Items.Add("Default");
                CollationComboBox.SelectedIndex = 0;
                return;
            }
            var charset = "";
            // The charset is taken from the loaded list. If the selection is null or unmatched,
            // charset stays empty.
            var detail = Encodings.FindLast(o => o.Charset == selectedEncoding);
            if (detail != null) {
                charset = detail.Charset;
            }
            // Backslashes are doubled first and quotes second. For example, a'b becomes a''b
            // before it is placed inside the quoted literal.
            var escapedCharset = charset.Replace("\\", "\\\\").Replace("'", "''");
            var query = $"""SELECT * FROM `information_schema`.`collations` WHERE character_set_name = '{escapedCharset}';""";
            DatabaseSv.Queue.Enqueue(() => {
                var queryResult = DatabaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data));

                var rows = queryResult.Rows;

                Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() => {
                    // The user may pick another encoding while this query waits in the queue.
                    // Results for an older choice are dropped so they cannot overwrite the current
                    // list.
                    if ((string)EncodingComboBox.SelectedValue != selectedEncoding) {
                        return;
                    }
                    CollationComboBox.Items.Clear();
                    Collations.Clear();
                    Collations.AddRange(rows.Select(row => {
                        var charset = row.Raw("CHARACTER_SET_NAME") ?? "";
                        var collation = row.Raw("COLLATION_NAME") ?? "";
                        return new SQLCollation(charset, collation);
                    }));
                    var collationTitles = Collations.Select(o => o.Collation).ToList();
                    // The titles are sorted alphabetically, so index 0 selects the first collation
                    // by name and not the server's default collation.
                    collationTitles.Sort();
                    foreach (var title in collationTitles) {
                        CollationComboBox.Items.Add(title);
                    }
                    CollationComboBox.SelectedIndex = 0;
                }));
            });
        }

        void Cancel(object sender, RoutedEventArgs e) {
            Close();
        }

        void Confirm(object sender, RoutedEventArgs e) {
            // A whitespace-only name is rejected. Any other name is passed exactly as typed,
            // without trimming.
            if (string.IsNullOrWhiteSpace(DatabaseName.Text)) {
                Alert.ShowInMain(Localizer.Localized("Please_enter_another_name"), Localizer.Localized("Invalid_name"));
                return;
            }
            // A box with nothing selected yields null, which is replaced by "Default".
            var selectedEncoding = (string)EncodingComboBox.SelectedValue ?? "Default";
            var selectedCollation = (string)CollationComboBox.SelectedValue ?? "Default";
            // The window closes before the callback runs, and the name is read from its text box
            // afterwards.
            Close();
            this.Completed?.Invoke(DatabaseName.Text, selectedEncoding, selectedCollation);
        }

        void WindowKeyDown(object sender, KeyEventArgs e) {
            // Escape acts like the Cancel button and Enter like the Confirm button.
            if ((sender == this) && (e.Key == Key.Escape)) {
                Cancel(sender, e);
            } else if ((sender == this) && (e.Key == Key.Enter)) {
                Confirm(sender, e);
            }
        }

        void EncodingComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e) {
            switch (DatabaseSv.database?.Driver()) {
                case SQLDriver.MySQL: {
                    LoadMySqlCollations();
                    break;
                }
                case SQLDriver.Cassandra: {
                    // Any class other than NetworkTopologyStrategy enables the factor box again
                    // and resets it to 1. NetworkTopologyStrategy disables the box and sets its
                    // value to an empty string, which matches none of the items.
                    if ((string)EncodingComboBox.SelectedValue != "NetworkTopologyStrategy") {
                        CollationComboBox.IsEnabled = true;
                        CollationComboBox.SelectedIndex = 0;
                    } else {
                        CollationComboBox.IsEnabled = false;
                        CollationComboBox.SelectedValue = "";
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// For Cassandra, "encoding" carries the strategy class and "collation" carries the
        /// replication factor. Either value may be "Default".
        /// </summary>
        public delegate void CompletedEventHandler(string databaseName, string encoding, string collation);
        /// <summary>
        /// Assigned only in the constructor and raised only by Confirm.
        /// </summary>
        private event CompletedEventHandler Completed;
    }
}
