using System.Windows.Media;

namespace MelsaVel.Source.Windows.Sync;

/// <summary>
/// One rule for how log output is drawn — every view of it goes through here, so the
/// command window and anywhere else that shows the same output agree automatically.
/// </summary>
internal static class LogLineStyle {
	public const double FontSize = 11;

	// Resolved from the merged app theme, so it follows dark and light mode on its own.
	public static string BrushKey( LogLineKind kind ) {
		switch ( kind ) {
			case LogLineKind.Plain:
				// Every key is a resource looked up at draw time, so a key missing from the theme
				// leaves text in the editor's own foreground.
				return "AppLogTextBrush";

			// Headers and tool output are grey, so the coloured lines beside them
			// carry the eye.
			case LogLineKind.Header:
			case LogLineKind.Tool:
				return TimeBrushKey;

			case LogLineKind.Progress:
			case LogLineKind.Success:
				return "LegacySuccessAccentBrush";

			case LogLineKind.Warning:
			case LogLineKind.ToolWarning:
				return "LegacyWarningAccentBrush";

			default:
				// Error and any kind not listed above end up in the error colour.
				return "LegacyErrorAccentBrush";
		}
	}

	// Monospaced, so lines aligned into columns and paths stay aligned.
	public static readonly FontFamily FontFamily = new( "Consolas" );

	// What the timestamps are drawn with, in dark and light mode alike.
	public const string TimeBrushKey = "SecondaryTextBrush";

	// Applied on top of the grey brush itself for timestamps, not instead of it.
	public const double TimeOpacity = 0.6;
}
