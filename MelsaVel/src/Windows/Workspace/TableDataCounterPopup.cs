/*
 * A small popup showing a row count. UpdatePopupState switches it between a 50-high compact form
 * and a 152-high form. When the count is estimated, the tall form adds a description, an
 * include-filter checkbox and a button for an exact count. That count runs DatabaseSv.CountRows on
 * DatabaseSv.Queue. Popups link through ParentWindow and Children. A popup closes when deactivated
 * or on Escape, unless it owns windows or still has child popups.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace {
    public partial class TableDataCounterPopup : Window {
        public readonly List<Window> Children = new List<Window>();
        private readonly DatabaseService DatabaseSv;
        private readonly SQLItem Item;
        private readonly string FilterCondition;
        private bool IsEstimated = false;
        private bool IsClosing = false;
        private Window _ParentWindow;

        public TableDataCounterPopup(DatabaseService databaseSv, SQLItem item, string filterCondition) {
            DatabaseSv = databaseSv;
            Item = item;
            FilterCondition = filterCondition;
            InitializeComponent();
        }

        public void UpdatePopupState(string countString, bool isEstimated) {
            QueryCount.Text = countString;

            // Acts only when the estimated flag changes. The Height checks also prevent a second
            // shift of Top.
            if (IsEstimated != isEstimated) {
                IsEstimated = isEstimated;
                if (isEstimated) {
                    if (Height != 152) {
                        DescriptionContainer.Visibility = Visibility.Visible;
                        IncludFilterContainer.Visibility = Visibility.Visible;
                        CountContainer.Visibility = Visibility.Visible;
                        Height = 152;
                        Top -= (102);
                    }
                }
                else {
                    if (Height != 50) {
                        DescriptionContainer.Visibility = Visibility.Collapsed;
                        IncludFilterContainer.Visibility = Visibility.Collapsed;
                        CountContainer.Visibility = Visibility.Collapsed;
                        Height = 50;
                        Top += (102);
                    }
                }
            }
        }

        #region Button Menu

        private async void CountExactlyClicked(object sender, RoutedEventArgs e) {
            if (sender is Button b) {
                QueryResultInterface res = null;
                // The filter condition is used only when the checkbox is checked; otherwise the
                // count covers every row.
                string condition = this.IncludeConditionCheckbox.IsChecked == true ? this.FilterCondition : "";
                string countStr = this.QueryCount.Text;
                this.QueryCount.Text = "Counting...";
                b.IsEnabled = false;
                // CountRows runs on the queue and sets res inside the closure, which is read once
                // the await resumes.
                await DatabaseSv.Queue.Enqueue(() => { res = DatabaseSv.CountRows(Item, false, condition); });
                // With no result or no rows, the previous count text comes back and the button is
                // re-enabled.
                if (res == null || res.Rows.Count == 0) {
                    this.QueryCount.Text = countStr;
                    b.IsEnabled = true;
                    return;
                }

                // Takes the first column of the first row. A null row becomes "", which fails to
                // parse.
                string data = res.Rows[0]?.Raw(0) ?? "";

                // A count that is not a number, or is above int.MaxValue, fails to parse and
                // restores the earlier text.
                if (int.TryParse(data, out var result)) {
                    if (result == 0) {
                        this.QueryCount.Text = $"0 rows";
                    }
                    else {
                        // N0 adds digit grouping in the current culture. For example, 12345 shows
                        // as "12,345 rows" in en-US, and 1 shows as "1 row".
                        this.QueryCount.Text = $"{result.ToString("N0")} {(result > 1 ? "rows" : "row")}";
                    }
                }
                else {
                    this.QueryCount.Text = countStr;
                }

                b.IsEnabled = true;
                b.Focus();
                Keyboard.Focus(b);
            }
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void WindowKeyDown(object sender, KeyEventArgs e) {
            if (sender != this) return;
            if (e.Key == Key.Escape) {
                CloseIfNeeded();
            }
        }

        #endregion

        #region Parent Window

        /// <summary>
        /// Keeps the parent popup's Children in step so the parent knows a child is open. Setting
        /// null only detaches it.
        /// </summary>
        public Window ParentWindow {
            get => _ParentWindow;
            set {
                // Leaves the old parent's Children before joining the new one. The Contains check
                // keeps this popup from being listed twice.
                if (_ParentWindow is TableDataCounterPopup t) {
                    if (t.Children.Contains(this))
                        t.Children.Remove(this);
                }

                if (value is TableDataCounterPopup t2) {
                    if (!t2.Children.Contains(this)) {
                        t2.Children.Add(this);
                    }
                }
                _ParentWindow = value;
            }
        }

        protected override void OnDeactivated(System.EventArgs e) {
            base.OnDeactivated(e);
            // Losing focus tries to close, subject to the checks in CloseIfNeeded.
            CloseIfNeeded();
        }

        public void CloseIfNeeded() {
            // keep it open while a window it owns is on top
            if (OwnedWindows.Count > 0) return;
            // A popup with child popups stays open. Each child clears itself from this list before
            // it closes.
            if (Children.Count == 0) {
                // Detaching first removes this popup from its parent's Children, so the parent can
                // close later.
                ParentWindow = null;
                if (IsVisible && !IsClosing) {
                    // IsClosing makes Close run only once, even when deactivation and Escape both
                    // reach this point.
                    IsClosing = true;
                    Close();
                }
            }
        }

        #endregion
    }
}
