/*
 * Pairs a title string with a value string, both writable after construction.
 */
namespace MelsaVel.Source.Windows.Metrics.Dropdown;

public class MetricsDropdownItem {
    public string Title { get; set; }
    public string Value { get; set; }

    /// <summary>
    /// Stores both arguments as given, with no null or empty checks.
    /// </summary>
    public MetricsDropdownItem(string title, string value) {
        this.Title = title;
        this.Value = value;
    }
}
