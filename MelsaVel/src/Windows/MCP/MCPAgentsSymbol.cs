/*
 * Two small WPF visuals for the coding agents tab. MCPAgentsSymbol stacks a check disc and a
 * warning triangle in one 16-unit grid and shows only one of them, chosen by Outdated.
 * MCPAgentsSpinner is a ring of eight fading dots whose shared rotation jumps from dot to dot.
 * Both draw with theme brush resources, so they follow theme changes.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MelsaVel.Source.Windows.MCP;

// The coding agents tab's two-state symbol. Green for a clean row, yellow for a drifted config.
// Drawn from vector paths rather than a glyph.
internal sealed class MCPAgentsSymbol : Viewbox
{
	/// <summary>
	/// Both canvases stay in the grid for the control's lifetime, and Apply only swaps which one is
	/// visible.
	/// </summary>
	private readonly Canvas check;
	private readonly Canvas triangle;
	private bool outdated;

	public MCPAgentsSymbol()
	{
		// The drawing uses 16 units, and the Viewbox scales it uniformly down to 14 pixels.
		Width = 14;
		Height = 14;
		Stretch = Stretch.Uniform;
		VerticalAlignment = VerticalAlignment.Center;
		SnapsToDevicePixels = true;

		check = new Canvas { Width = 16, Height = 16 };
		Ellipse disc = new Ellipse { Width = 16, Height = 16 };
		disc.SetResourceReference(Shape.FillProperty, "LegacySuccessAccentBrush");
		check.Children.Add(disc);
		check.Children.Add(new Path
		{
			Data = Geometry.Parse("M4.4,8.3 L6.9,10.8 L11.7,5.6"),
			Stroke = Brushes.White,
			StrokeThickness = 1.8,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round,
			StrokeLineJoin = PenLineJoin.Round
		});

		triangle = new Canvas { Width = 16, Height = 16 };
		Path bang = new Path
		{
			Data = Geometry.Parse("M8,1.6 L15,14.2 L1,14.2 Z"),
			StrokeThickness = 1.4,
			StrokeLineJoin = PenLineJoin.Round
		};
		bang.SetResourceReference(Shape.FillProperty, "LegacyWarningAccentBrush");
		bang.SetResourceReference(Shape.StrokeProperty, "LegacyWarningAccentBrush");
		triangle.Children.Add(bang);
		triangle.Children.Add(new Path
		{
			Data = Geometry.Parse("M8,6 L8,9.4"),
			Stroke = Brushes.White,
			StrokeThickness = 1.8,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round
		});
		// A 2-unit dot at left 7 is centred on x = 8, under the bar, which ends at y = 9.4.
		Ellipse dot = new Ellipse { Width = 2, Height = 2, Fill = Brushes.White };
		Canvas.SetLeft(dot, 7);
		Canvas.SetTop(dot, 11);
		triangle.Children.Add(dot);

		Grid stack = new Grid { Width = 16, Height = 16 };
		stack.Children.Add(check);
		stack.Children.Add(triangle);
		Child = stack;
		// Without this call both canvases would show overlapped, because outdated starts false and
		// no setter has run, and the control would have no automation name.
		Apply();
	}

	public bool Outdated
	{
		get => outdated;
		set
		{
			outdated = value;
			// Apply runs on every set, even when the value is unchanged.
			Apply();
		}
	}

	private void Apply()
	{
		check.Visibility = outdated ? Visibility.Collapsed : Visibility.Visible;
		triangle.Visibility = outdated ? Visibility.Visible : Visibility.Collapsed;
		AutomationProperties.SetName(this, outdated ? Localizer.Localized("MCP_Outdated") : Localizer.Localized("MCP_Added"));
	}
}

// Busy indicator: eight dots, stepping once around every 800 ms.
internal sealed class MCPAgentsSpinner : Grid
{
	private const int DotCount = 8;
	private readonly RotateTransform rotation = new RotateTransform();
	private bool running;

	public MCPAgentsSpinner()
	{
		Width = 16;
		Height = 16;
		VerticalAlignment = VerticalAlignment.Center;
		Visibility = Visibility.Collapsed;
		IsHitTestVisible = false;

		Canvas ring = new Canvas
		{
			Width = 16,
			Height = 16,
			RenderTransformOrigin = new Point(0.5, 0.5),
			RenderTransform = rotation
		};
		for (int i = 0; i < DotCount; i++)
		{
			// With left = 8 + 6·sin and top = 8 − 6·cos, dot 0 sits at the top and dot 2 at the
			// right, so the index runs clockwise.
			double angle = 2 * Math.PI * i / DotCount;
			// This gives dot 0 a trail of 0 and opacity 1.0, dot 7 a trail of 1 and opacity 0.89,
			// and dot 1 a trail of 7 and opacity 0.23, so brightness fades counter-clockwise
			// behind the head.
			int trail = (DotCount - i) % DotCount;
			Ellipse dot = new Ellipse
			{
				Width = 3,
				Height = 3,
				Opacity = 1.0 - trail * 0.11
			};
			dot.SetResourceReference(Shape.FillProperty, "SecondaryTextBrush");
			// Ellipse has no radius properties, so each dot carries its own offset around the center.
			Canvas.SetLeft(dot, 8 + 6 * Math.Sin(angle) - 1.5);
			Canvas.SetTop(dot, 8 - 6 * Math.Cos(angle) - 1.5);
			ring.Children.Add(dot);
		}
		Children.Add(ring);
	}

	public void Start()
	{
		// Visibility is set before the running check, so a repeated Start still shows the spinner.
		Visibility = Visibility.Visible;
		if (running)
		{
			return;
		}
		running = true;
		DoubleAnimationUsingKeyFrames turn = new DoubleAnimationUsingKeyFrames
		{
			Duration = TimeSpan.FromMilliseconds(800),
			RepeatBehavior = RepeatBehavior.Forever
		};
		for (int i = 0; i < DotCount; i++)
		{
			// Keyframes fall at 0, 100, …, 700 ms with angles 0, 45, …, 315, so the ring jumps one
			// dot spacing every 100 ms over the 800 ms cycle.
			turn.KeyFrames.Add(new DiscreteDoubleKeyFrame(i * 360.0 / DotCount, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 100))));
		}
		rotation.BeginAnimation(RotateTransform.AngleProperty, turn);
	}

	public void Stop()
	{
		Visibility = Visibility.Collapsed;
		if (!running)
		{
			return;
		}
		running = false;
		// Null removes the animation and restores the stored angle.
		rotation.BeginAnimation(RotateTransform.AngleProperty, null);
	}
}
