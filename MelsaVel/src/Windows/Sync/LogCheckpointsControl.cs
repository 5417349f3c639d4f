/*
 * Draws a row of numbered checkpoints for one command and keeps the state of each. Show rebuilds
 * the grid from a list of titles, Reach moves the active step forward and End marks how the
 * command finished. Each of these, unless it returns early, rewrites the shared states list and
 * then calls Refresh, which pushes every state into the matching dot, title and connecting line.
 * Dots and lines redraw only when their own state actually changes, and their colours are resource
 * references, so they follow theme switches. MinimumWidth reports the narrowest width the row can
 * take, for the window that hosts it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelsaVel.Source.Windows.Sync;

/// <summary>
/// How many checkpoints of one command have been reached: one dot and one title each,
/// with a thin rule between neighbours. It knows nothing about the work behind them
/// — <see cref="CommandLogController"/> orders every state.
/// </summary>
internal sealed class LogCheckpointsControl : UserControl {
	internal const double TitleFontSize = 11;

	/// <summary>
	/// Gap on both sides of each connecting line; DotSpacing is the gap between a dot and its own
	/// title.
	/// </summary>
	private const double Spacing = 6;
	private const double DotSpacing = 5;
	private const double LineMinimumWidth = 8;

	/// <summary>
	/// Index of the step being worked on; after a successful End it points at the last step.
	/// </summary>
	public int Current { get; private set; }

	/// <summary>
	/// A single grid row in which every dot, title and connecting line gets a column of its own.
	/// </summary>
	private readonly Grid row = new();
	private readonly List<LogCheckpointDot> dots = new();
	private readonly List<TextBlock> labels = new();
	private readonly List<LogCheckpointLine> lines = new();
	/// <summary>
	/// One state per title, in the same order as dots and labels; a successful End replaces the
	/// whole list, so it cannot be readonly.
	/// </summary>
	private List<LogCheckpointState> states = new();

	public LogCheckpointsControl() {
		Focusable = false;
		IsTabStop = false;
		Content = row;
	}

	/// <summary>
	/// Throws away the previous row and builds it anew. For three titles the columns run dot,
	/// title, line, dot, title, line, dot, title: eight in all, with the star-sized lines sharing
	/// the spare width but never going under 20.
	/// </summary>
	public void Show( IList<string> titles, int current ) {
		row.Children.Clear();
		row.ColumnDefinitions.Clear();
		dots.Clear();
		labels.Clear();
		lines.Clear();

		for ( int index = 0; index < titles.Count; index++ ) {
			if ( index > 0 ) {
				var line = new LogCheckpointLine {
					Margin = new Thickness( Spacing, 0, Spacing, 0 )
				};
				AddColumn( line, new GridLength( 1, GridUnitType.Star ), minimumWidth: 20 );
				lines.Add( line );
			}

			var dot = new LogCheckpointDot( index + 1 );
			AddColumn( dot, GridLength.Auto );
			dots.Add( dot );

			var label = new TextBlock {
				Text = titles[index],
				FontSize = TitleFontSize,
				Margin = new Thickness( DotSpacing, 0, 0, 0 ),
				VerticalAlignment = VerticalAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			AddColumn( label, GridLength.Auto );
			labels.Add( label );
		}

		// Steps before current are done, current is active and the rest are pending; a current
		// past the last title leaves no step active.
		states = Enumerable.Range( 0, titles.Count )
			.Select( index => index < current
				? LogCheckpointState.Done
				: index == current ? LogCheckpointState.Active : LogCheckpointState.Pending )
			.ToList();
		Current = current;
		Refresh();
	}

	public void Reach( int index ) {
		// Only moves forward, unless the current step has not started yet; every
		// step before the reached one counts as done.
		if ( index <= Current && StateAt( Current ) != LogCheckpointState.Pending ) {
			return;
		}
		// An index past the last step is ignored, so a stray report cannot grow the list.
		if ( index >= states.Count ) {
			return;
		}
		// For example, with Done, Active, Pending and Current 1, Reach(2) gives Done, Done, Active
		// and Current 2, while a later Reach(1) changes nothing.
		for ( int i = 0; i < states.Count; i++ ) {
			states[i] = i < index
				? LogCheckpointState.Done
				: i == index ? LogCheckpointState.Active : LogCheckpointState.Pending;
		}
		Current = index;
		Refresh();
	}

	public void End( LogCheckpointOutcome outcome ) {
		switch ( outcome ) {
			case LogCheckpointOutcome.Succeeded:
				// A command that succeeded has done every step.
				states = states.Select( _ => LogCheckpointState.Done ).ToList();
				// Points at the last step, or 0 when there are no steps, so the automation status
				// names the last title.
				Current = Math.Max( 0, states.Count - 1 );
				break;

			case LogCheckpointOutcome.Failed:
			case LogCheckpointOutcome.Cancelled:
				// A failure or cancel marks only the step in progress; earlier steps stay done and
				// later ones stay pending.
				if ( Current >= 0 && Current < states.Count ) {
					states[Current] = outcome == LogCheckpointOutcome.Failed
						? LogCheckpointState.Failed
						: LogCheckpointState.Cancelled;
				}
				break;
		}
		Refresh();
	}

	public double MinimumWidth {
		get {
			// Each connecting line counts at its column minimum of 20 pixels, and each dot at its
			// fixed size.
			double width = dots.Count * LogCheckpointDot.Size
				+ lines.Count * 20;
			foreach ( var label in labels ) {
				// Measuring with unbounded room gives each title's full width before any ellipsis
				// trimming.
				label.Measure( new Size( double.PositiveInfinity, double.PositiveInfinity ) );
				width += label.DesiredSize.Width;
			}
			return width;
		}
	}

	private void AddColumn( UIElement element, GridLength width, double minimumWidth = 0 ) {
		row.ColumnDefinitions.Add( new ColumnDefinition { Width = width, MinWidth = minimumWidth } );
		// The element goes into the column just appended, so calls must come in left-to-right
		// order.
		Grid.SetColumn( element, row.ColumnDefinitions.Count - 1 );
		row.Children.Add( element );
	}

	private LogCheckpointState? StateAt( int index ) {
		return index >= 0 && index < states.Count ? states[index] : null;
	}

	private void Refresh() {
		for ( int index = 0; index < states.Count; index++ ) {
			var state = states[index];

			if ( index < dots.Count ) {
				dots[index].State = state;
			}
			if ( index < labels.Count ) {
				var label = labels[index];
				label.SetResourceReference( TextBlock.ForegroundProperty,
					state == LogCheckpointState.Pending ? "SecondaryTextBrush" : "CommonTextBrush" );
				label.FontWeight = state == LogCheckpointState.Active
					? FontWeights.Bold
					: FontWeights.Normal;
			}
			// lines[i] sits after dot i, so it shows as done exactly when step i is done.
			if ( index < lines.Count ) {
				lines[index].IsDone = state == LogCheckpointState.Done;
			}
		}

		// The dots have nothing readable on them, so the row is what a screen reader
		// gets: every title, and the one being worked on now.
		AutomationProperties.SetName( this, string.Join(
			", ",
			labels.Select( label => label.Text )
		) );
		// With no valid current step the status is empty rather than a title.
		AutomationProperties.SetItemStatus( this,
			Current >= 0 && Current < labels.Count ? labels[Current].Text : "" );
	}
}

/// <summary>
/// An 18-pixel disc for one step. The circle, the mark and the number all share the grid's single
/// cell and stack in the order they are added, so the mark or the number draws over the circle.
/// Setting State redraws only when the value differs from the one already held.
/// </summary>
internal sealed class LogCheckpointDot : Grid {
	public const double Size = 18;
	private LogCheckpointState state;

	private readonly Ellipse circle = new();
	private readonly Path symbol = new() {
		Width = LogCheckpointDot.Size,
		Height = LogCheckpointDot.Size,
		Stretch = Stretch.None,
		Stroke = Brushes.White,
		StrokeThickness = 1.8,
		StrokeStartLineCap = PenLineCap.Round,
		StrokeEndLineCap = PenLineCap.Round,
		StrokeLineJoin = PenLineJoin.Round
	};
	private readonly TextBlock numberText = new() {
		FontSize = 10,
		HorizontalAlignment = HorizontalAlignment.Center,
		VerticalAlignment = VerticalAlignment.Center,
		TextAlignment = TextAlignment.Center
	};

	/// <summary>
	/// Refresh is called directly because the State setter skips a value equal to the held one, so
	/// the starting state would otherwise never be drawn.
	/// </summary>
	public LogCheckpointDot( int number ) {
		Width = Size;
		Height = Size;
		VerticalAlignment = VerticalAlignment.Center;

		numberText.Text = number.ToString( CultureInfo.InvariantCulture );
		// Tabular figures give every number the same width.
		Typography.SetNumeralAlignment( numberText, FontNumeralAlignment.Tabular );

		Children.Add( circle );
		Children.Add( symbol );
		Children.Add( numberText );
		Refresh();
	}

	public LogCheckpointState State {
		get => state;
		set {
			if ( state == value ) {
				return;
			}
			state = value;
			Refresh();
		}
	}

	private void Refresh() {
		// The reached states fill the disc with their colour; the finished ones also
		// show a mark in place of the number.
		string? fillKey = null;
		Geometry? glyph = null;

		// Pending, and any state not listed here, leaves both the fill and the mark null.
		switch ( state ) {
			case LogCheckpointState.Active:
				fillKey = LogLineStyle.BrushKey( LogLineKind.Success );
				break;
			case LogCheckpointState.Done:
				fillKey = LogLineStyle.BrushKey( LogLineKind.Success );
				glyph = Checkmark;
				break;
			case LogCheckpointState.Failed:
				fillKey = LogLineStyle.BrushKey( LogLineKind.Error );
				glyph = Cross;
				break;
			case LogCheckpointState.Cancelled:
				fillKey = LogLineStyle.BrushKey( LogLineKind.Warning );
				glyph = Minus;
				break;
		}

		if ( fillKey != null ) {
			circle.Margin = new Thickness( 1 );
			circle.SetResourceReference( Shape.FillProperty, fillKey );
			circle.Stroke = null;
			circle.StrokeThickness = 0;
			circle.Opacity = 1;
		} else {
			// A pending step is only an outline.
			circle.Margin = new Thickness( 0.25 );
			circle.Fill = null;
			circle.SetResourceReference( Shape.StrokeProperty, "SecondaryTextBrush" );
			circle.StrokeThickness = 1.5;
			circle.Opacity = 0.6;
		}

		symbol.Data = glyph;
		symbol.Visibility = glyph != null ? Visibility.Visible : Visibility.Collapsed;
		numberText.Visibility = glyph == null ? Visibility.Visible : Visibility.Collapsed;
		// A number on a filled disc is white for the same reason the mark is.
		numberText.FontWeight = fillKey != null ? FontWeights.Bold : FontWeights.Medium;
		if ( fillKey == null ) {
			numberText.SetResourceReference( TextBlock.ForegroundProperty, "SecondaryTextBrush" );
		} else {
			numberText.Foreground = Brushes.White;
		}
	}

	/// <summary>
	/// Parsed once per shape and frozen, so a single instance can be shared by every dot.
	/// </summary>
	private static Geometry Frozen( string data ) {
		var geometry = Geometry.Parse( data );
		geometry.Freeze();
		return geometry;
	}

	// Drawn as geometry sized for the 18-pixel disc.
	private static readonly Geometry Checkmark =
		Frozen( "M 5.6,9.3 L 7.9,11.6 L 12.4,6.6" );
	private static readonly Geometry Cross =
		Frozen( "M 6.4,6.4 L 11.6,11.6 M 11.6,6.4 L 6.4,11.6" );
	private static readonly Geometry Minus =
		Frozen( "M 5.8,9 L 12.2,9" );
}

// Between two dots it says whether the first of them is behind us.
internal sealed class LogCheckpointLine : Border {
	private bool isDone;

	/// <summary>
	/// Refresh runs here for the same reason as in the dot: the setter ignores the unchanged false.
	/// </summary>
	public LogCheckpointLine() {
		Height = 2;
		CornerRadius = new CornerRadius( 1 );
		VerticalAlignment = VerticalAlignment.Center;
		Refresh();
	}

	public bool IsDone {
		get => isDone;
		set {
			if ( isDone == value ) {
				return;
			}
			isDone = value;
			Refresh();
		}
	}

	/// <summary>
	/// A resource reference rather than a looked-up brush, so the line recolours by itself when the
	/// theme switches.
	/// </summary>
	private void Refresh() {
		SetResourceReference( BackgroundProperty,
			isDone ? LogLineStyle.BrushKey( LogLineKind.Success ) : "AppSeparatorBrush" );
	}
}
