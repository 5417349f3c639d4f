/*
 * Edits one SQLItemGroup in a WPF window. SetData stores the group, and LoadData copies its name,
 * mode, name tokens and rules into the controls. SaveClicked writes those values back, marks the
 * group's section as expanded on its connection, and saves. The two checkboxes act as a pair of
 * mutually exclusive mode choices. The rules are shown as SQLItemGroupRule wrappers in an
 * observable collection, and each wrapper converts between the stored dictionary form and a
 * display label taken from its operator list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Windows.Workspace {
    /// <summary>
    /// Interaction logic for ItemGroupWindow.xaml
    /// </summary>
    public partial class ItemGroupWindow: Window, INotifyPropertyChanged {
        /// <summary>
        /// Raised for "Rules" whenever the collection is replaced or edited, so that bindings pick
        /// up the new instance.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Stays null until SetData is called; SaveClicked and LoadData return early while it is
        /// null.
        /// </summary>
        private SQLItemGroup Group;

        public ObservableCollection<SQLItemGroupRule> Rules { get; set; } = new ObservableCollection<SQLItemGroupRule>();

        public ItemGroupWindow() {
            InitializeComponent();
            this.UpdateLayout();
        }

        public void SetData(SQLItemGroup group) {
            this.Group = group;
            this.LoadData();
        }

        /// <summary>
        /// Whichever box fires this ends up checked and the other unchecked, so unchecking the
        /// checked box immediately re-checks it. Handlers are detached first so that the IsChecked
        /// changes made here do not re-enter this method.
        /// </summary>
        private void FilterChanged(object sender, RoutedEventArgs e) {
            RemoveEvents();
            this.ManualCheckbox.IsChecked = false;
            this.RulesCheckbox.IsChecked = false;
            if (sender is CheckBox checkbox) {
                checkbox.IsChecked = true;
            }
            AddEvents();
        }

        private void SaveClicked(object sender, RoutedEventArgs e) {
            if (Group == null || Group.Conn == null) return;
            // A focused rule query box has its text copied into its rule before saving, so the
            // edit still being typed is kept.
            if (Keyboard.FocusedElement is TextBox tb)
                if (tb.Name == "QueryTb")
                    if (tb.DataContext is SQLItemGroupRule rule)
                        rule.Query = tb.Text;

            Group.Name = NameTb.Text;
            // Option 0 means rules mode and 1 means manual mode, matching how LoadData reads it.
            Group.Option = RulesCheckbox.IsChecked == true ? 0 : 1;
            Group.Names = NameFields.GetTokens();
            Group.Rules = Rules.Select(o => o.Raw).ToList();
            Group.IsExpanded = true;
            // For example, database "db" and group "Sales" give the key "db.Sales".
            var key = Group.Database + "." + Group.Name;
            // Overwrites an existing entry rather than calling Add, which would throw on a
            // duplicate key.
            if (Group.Conn.SectionStates.ContainsKey(key)) {
                Group.Conn.SectionStates[key] = "expanded";
            } else {
                Group.Conn.SectionStates.Add(key, "expanded");
            }
            Group.Save();
            this.Close();
        }

        private void CancelClicked(object sender, RoutedEventArgs e) {
            this.Close();
        }

        #region metadata
        private void RemoveEvents() {
            this.RulesCheckbox.Checked -= FilterChanged;
            this.RulesCheckbox.Unchecked -= FilterChanged;
            this.ManualCheckbox.Checked -= FilterChanged;
            this.ManualCheckbox.Unchecked -= FilterChanged;
        }

        private void AddEvents() {
            this.RulesCheckbox.Checked += FilterChanged;
            this.RulesCheckbox.Unchecked += FilterChanged;
            this.ManualCheckbox.Checked += FilterChanged;
            this.ManualCheckbox.Unchecked += FilterChanged;
        }

        private void LoadData() { 
            if (Group == null) return;
            this.NameTb.Text = Group.Name;
            // Handlers are removed so that setting IsChecked here does not run FilterChanged.
            this.RemoveEvents();
            if (Group.Option == 0) {
                this.RulesCheckbox.IsChecked = true;
                this.ManualCheckbox.IsChecked = false;
            } else {
                this.RulesCheckbox.IsChecked = false;
                this.ManualCheckbox.IsChecked = true;
            }
            this.AddEvents();
            // Tokens are cleared first so that reloading the same group does not duplicate them.
            this.NameFields.ClearTokens();
            this.NameFields.AddTokens(Group.Names);
            this.BuildRulesSource();
        }
        #endregion

        #region rules
        private void BuildRulesSource() {
            // The whole collection is replaced, which is why PropertyChanged is raised for Rules
            // below.
            this.Rules = new ObservableCollection<SQLItemGroupRule>();
            if (Group == null) return;
            foreach (var r in Group.Rules) {
                var rule = new SQLItemGroupRule(r);
                this.Rules.Add(rule);
            }
            OnPropertyChanged("Rules");
        }

        /// <summary>
        /// Scans each generated item container for the Remove or Clone button that was clicked and
        /// returns that item's QueryTb. It returns null if no container matches.
        /// </summary>
        private TextBox FindTextBoxFromButton(Button button) {
            for (int i = 0; i < RulesListControl.Items.Count; i++) {
                var container = GetContentPresenterAt(i);
                if (container == null) continue;
                var removeBtn = container.ContentTemplate.FindName("RemoveButton", container);
                var cloneBtn = container.ContentTemplate.FindName("CloneButton", container);
                if (button == removeBtn || button == cloneBtn) {
                    if (container.ContentTemplate.FindName("QueryTb", container) is TextBox tb)
                        return tb;
                }
            }
            return null;
        }

        private ContentPresenter GetContentPresenterAt(int index) {
            if (index < 0 || index >= RulesListControl.Items.Count)
                return null;
            if (RulesListControl.ItemContainerGenerator.ContainerFromItem(RulesListControl.Items[index]) is ContentPresenter presenter) {
                // The template is applied so that FindName can resolve the named parts inside it.
                presenter.ApplyTemplate();
                return presenter;
            }

            return null;
        }

        private void RemoveFilter(object sender, RoutedEventArgs e) {
            if (sender is Button button)
                if (button.DataContext is SQLItemGroupRule rule) {
                    // At least one rule is always kept, so with a single rule Remove does nothing.
                    if (Rules.Count <= 1) return;
                    Rules.Remove(rule);
                    OnPropertyChanged("Rules");
                }
        }

        private void CloneFilter(object sender, RoutedEventArgs e) {
            if (sender is Button button)
                if (button.DataContext is SQLItemGroupRule rule) {
                    var tb = this.FindTextBoxFromButton(button);
                    if (tb != null) {
                        // The query box text is copied into the rule first so that the clone
                        // carries the current text.
                        rule.Query = tb.Text;
                    }
                    Rules.Add(rule.Clone());
                    OnPropertyChanged("Rules");
                }
        }
        #endregion
    }

    /// <summary>
    /// Wraps one raw rule dictionary for binding, holding the operator as its display label and the
    /// query text.
    /// </summary>
    public class SQLItemGroupRule: INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void BuildMetadata() {
            this.OnPropertyChanged("Operators");
        }

        public String Operator { get; set; } = "";
        public String Query { get; set; } = "";
        /// <summary>
        /// Built fresh on each read, with the operator lowercased; for example, "Name has prefix"
        /// becomes "name has prefix".
        /// </summary>
        public Dictionary<String, Object> Raw {
            get {
                var raw = new Dictionary<String, Object>() {
                    { "operator", this.Operator.ToLower() },
                    { "query", this.Query }
                };
                return raw;
            }
        }

        /// <summary>
        /// The Separator entries are not strings, so DisplayOperator never matches them and they
        /// serve only as visual dividers in the list.
        /// </summary>
        public ObservableCollection<Object> Operators { get; set; } = new ObservableCollection<Object>() {
            "Name contains",
            "Name not contains",
            new Separator(),
            "Name contains - case insensitive",
            "Name not contains - case insensitive",
            new Separator(),
            "Name has prefix",
            "Name has suffix",
            new Separator(),
            "Name has prefix - case insensitive",
            "Name has suffix - case insensitive",
            new Separator(),
            "is table",
            "is view",
        };

        public SQLItemGroupRule(Dictionary<String, Object> raw) {
            this.BuildMetadata();
            if (raw.ContainsKey("operator")) {
                // The stored operator is passed through SQLItemGroup.GetOp and then mapped back to
                // a label from Operators.
                string op = SQLItemGroup.GetOp(raw["operator"].ToString());
                this.Operator = this.DisplayOperator(op);
            } else {
                // With no "operator" key the rule defaults to the first label, "Name contains".
                this.Operator = this.Operators[0].ToString();
            }

            this.Query = raw.ContainsKey("query") ? raw["query"].ToString() : "";
        }

        public SQLItemGroupRule Clone() {
            // Copies the rule by round-tripping through Raw, so the clone gets the lowercased
            // operator, which the constructor maps back to its label.
            return new SQLItemGroupRule(this.Raw);
        }

        /// <summary>
        /// Matches labels without regard to case. For example, "name has suffix" lowercases and
        /// matches index 7, which returns "Name has suffix".
        /// </summary>
        private string DisplayOperator(string op) {
            op = op.ToLower();
            var index = this.Operators.ToList().Select(o => {
                if (o is String str) {
                    return (Object)str.ToLower();
                } else {
                    return o;
                }
            }).ToList().IndexOf(op);
            if (index >= 0 && index < Operators.Count) {
                if (Operators[index] is String s) {
                    return s;
                }
            }

            // Without a match, the lowercased input is returned unchanged as the label.
            return op;
        }
    }
}
