using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace MelsaVel.Source.Windows.Sync;

/// <summary>
/// Where a line starts, how long its timestamp is and how the line reads — the shape
/// of one log line once it is settled.
/// </summary>
internal readonly record struct LogLineSpan( int Offset, int TimeLength, LogLineKind Kind );

/// <summary>
/// Every committed log line in order of its start offset. Lines are only added at the
/// end and removed from an offset onwards, so the list stays sorted the same way the
/// document is.
/// </summary>
internal sealed class LogLineSpans {
	private readonly List<LogLineSpan> spans = new();

	public void Add( int offset, LogStyledLine line ) {
		spans.Add( new LogLineSpan( offset, line.TimeLength, line.Kind ) );
	}

	public void RemoveFrom( int offset ) {
		// Walks back from the end: removals usually cut only the last few lines.
		int index = spans.Count;
		// Every span at or after the offset is dropped, including one that starts exactly there.
		while ( index > 0 && spans[index - 1].Offset >= offset ) {
			index--;
		}
		spans.RemoveRange( index, spans.Count - index );
	}

	public void Clear() {
		spans.Clear();
	}

	public LogLineSpan? Find( int offset ) {
		// Binary search for the last span starting at or before the offset; null when every span
		// starts after it. With spans at 0, 40 and 95, offset 60 finds the one at 40.
		int lo = 0;
		int hi = spans.Count - 1;
		LogLineSpan? match = null;
		while ( lo <= hi ) {
			int mid = lo + ( hi - lo ) / 2;
			if ( spans[mid].Offset <= offset ) {
				match = spans[mid];
				lo = mid + 1;
			} else {
				hi = mid - 1;
			}
		}
		return match;
	}
}

/// <summary>
/// Draws log lines from the recorded <see cref="LogLineSpans"/> instead of classifying
/// text after it arrives.
/// </summary>
internal sealed class LogLineColorizer : DocumentColorizingTransformer {
	private readonly LogLineSpans spans;
	private readonly System.Windows.FrameworkElement resources;
	private readonly Dictionary<LogLineKind, System.Windows.Media.Brush?> brushes = new();

	// Looked up once and kept until the theme changes.
	private System.Windows.Media.Brush? timeBrush;
	private bool hasTimeBrush;

	public LogLineColorizer( LogLineSpans spans, System.Windows.FrameworkElement resources ) {
		this.spans = spans;
		this.resources = resources;
	}

	public void ResetBrushes() {
		brushes.Clear();
		timeBrush = null;
		hasTimeBrush = false;
	}

	protected override void ColorizeLine( DocumentLine line ) {
		// Blank lines and lines before the first recorded span get no colour at all.
		if ( line.Length == 0 || spans.Find( line.Offset ) is not { } span ) {
			return;
		}

		int lineEnd = line.EndOffset;
		int start = line.Offset;

		// Recorded rather than reparsed: the timestamp width comes from the builder
		// that wrote the line, so it can never drift away from the real format.
		if ( span.Offset == line.Offset && span.TimeLength > 0 ) {
			// Clamped so a recorded length longer than the line cannot reach into the next line.
			int timeEnd = System.Math.Min( lineEnd, start + span.TimeLength );
			var time = TimeBrush();
			if ( time != null ) {
				ChangeLinePart( start, timeEnd, element => element.TextRunProperties.SetForegroundBrush( time ) );
			}
			start = timeEnd;
		}

		if ( start >= lineEnd ) {
			return; // A timestamp by itself: nothing of its own to colour.
		}

		var brush = BrushFor( span.Kind );
		bool isBold = span.Kind is LogLineKind.Success or LogLineKind.Error;

		ChangeLinePart( start, lineEnd, element => {
			if ( brush != null ) {
				element.TextRunProperties.SetForegroundBrush( brush );
			}
			if ( isBold ) {
				// Only the weight changes; family, style and stretch stay the line's own.
				var typeface = element.TextRunProperties.Typeface;
				element.TextRunProperties.SetTypeface( new System.Windows.Media.Typeface(
					typeface.FontFamily,
					typeface.Style,
					System.Windows.FontWeights.SemiBold,
					typeface.Stretch
				) );
			}
		} );
	}

	private System.Windows.Media.Brush? BrushFor( LogLineKind kind ) {
		if ( !brushes.TryGetValue( kind, out var brush ) ) {
			// A missing resource is also cached, as null, so the lookup is not repeated until
			// ResetBrushes.
			brush = resources.TryFindResource( LogLineStyle.BrushKey( kind ) ) as System.Windows.Media.Brush;
			brushes[kind] = brush;
		}
		return brush;
	}

	// The theme's grey, muted on a frozen copy so the theme's own brush is left alone.
	private System.Windows.Media.Brush? TimeBrush() {
		if ( !hasTimeBrush ) {
			// Set even when the lookup fails, so a missing brush is not looked up again on every
			// line.
			hasTimeBrush = true;
			if ( resources.TryFindResource( LogLineStyle.TimeBrushKey ) is System.Windows.Media.Brush brush ) {
				var muted = brush.CloneCurrentValue();
				muted.Opacity = LogLineStyle.TimeOpacity;
				muted.Freeze();
				timeBrush = muted;
			}
		}
		return timeBrush;
	}
}
