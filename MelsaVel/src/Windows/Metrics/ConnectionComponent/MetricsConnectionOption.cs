/*
 * Wraps an optional connection as a selectable option for display, so that with no connection set,
 * each shown property falls back to placeholder text, an empty string, a hidden logo or the
 * secondary text brush.
 */
using System.Windows;
using System.Windows.Media;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Metrics.ConnectionComponent;

public class MetricsConnectionOption
{
	public Connection? Connection { get; }

	public bool IsNone => Connection == null;

	public string ID => Connection?.ID ?? "";

	public string Name => Connection?.Name ?? "No connection selected";

	public string Detail => Connection?.Detail ?? "Click to select MelsaVel connection";

	public string LogoPath => Connection?.LogoPath ?? "";

	public Visibility LogoVisibility => Connection != null ? Visibility.Visible : Visibility.Collapsed;

	public Visibility NoneIconVisibility => Connection != null ? Visibility.Collapsed : Visibility.Visible;

	/// <summary>
	/// Yields " (tag)" with a leading space only when the tag has non-whitespace text, so it can
	/// follow the name directly.
	/// </summary>
	public string TagDisplay => !string.IsNullOrWhiteSpace(Connection?.Tag) ? " (" + Connection.Tag + ")" : "";

	public SolidColorBrush TagColor => Connection?.TagColor ?? ColorUtils.GetResource("SecondaryTextBrush");

	public static MetricsConnectionOption None { get; } = new(null);

	public MetricsConnectionOption(Connection? connection)
	{
		Connection = connection;
	}
}
