using System.ComponentModel;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// One row of a table's filter bar: a column ("Any column", "Raw SQL" or a column name), the
    /// operator (Formula, such as "=" or "Contains") and the value; whether the row takes part, and
    /// whether and how it was last applied.
    /// </summary>
    public class AdvancedFilter : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool isEnabled;
        public bool IsEnabled
        {
            get => isEnabled;
            set { isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
        }

        private string formula = "";
        public string Formula
        {
            get => formula;
            set { formula = value; OnPropertyChanged(nameof(Formula)); }
        }

        private string column = "";
        public string Column
        {
            get => column;
            set { column = value; OnPropertyChanged(nameof(Column)); }
        }

        private string value = "";
        public string Value
        {
            get => value;
            set { this.value = value; OnPropertyChanged(nameof(Value)); }
        }

        private bool isFilterApplied;
        public bool IsFilterApplied
        {
            get => isFilterApplied;
            set { isFilterApplied = value; OnPropertyChanged(nameof(IsFilterApplied)); }
        }

        private string appliedStatus = "";
        public string AppliedStatus
        {
            get => appliedStatus;
            set { appliedStatus = value; OnPropertyChanged(nameof(AppliedStatus)); }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
