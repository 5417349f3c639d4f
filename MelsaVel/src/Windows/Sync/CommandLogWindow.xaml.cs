using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using Media = System.Windows.Media;

namespace MelsaVel.Source.Windows.Sync;

/// <summary>
/// A command log sheet. Everything it does is an order from its
/// <see cref="CommandLogController"/>; the only decisions it makes itself are about
/// what Esc and Enter do, and those require its own button to be enabled.
/// </summary>
internal partial class CommandLogWindow : Window {
	private readonly CommandLogController controller;
	private readonly LogLineColorizer colorizer;
	private readonly LogCheckpointsControl checkpoints = new();

	private Window? sheetOwner;
	private IntPtr ownerHandle;
	private bool ownerWasEnabled = true;
	private bool closesFromCode;
	private bool wasActive;
	// The window's own minimum, before the checkpoints' minimum width is folded in.
	private double baseMinWidth;

	internal CommandLogButtonKey ButtonKey { get; private set; }

	internal bool RunsButtonHandlerOnClose { get; set; }

	internal CommandLogWindow(
		CommandLogController controller,
		TextDocument document,
		LogLineSpans spans,
		Size size
	) {
		InitializeComponent();
		this.controller = controller;

		var defaultSize = CommandLogController.DefaultSheetSize;
		MinWidth = defaultSize.Width;
		MinHeight = defaultSize.Height;
		baseMinWidth = MinWidth;
		Width = Math.Max(defaultSize.Width, size.Width);
		Height = Math.Max(defaultSize.Height, size.Height);

		CheckpointsHost.Child = checkpoints;

		LogEditor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition( "PlainText" );
		LogEditor.ThemeForegroundResourceKey = LogLineStyle.BrushKey( LogLineKind.Plain );
		LogEditor.ApplyEditorChromeTheme();
		// Nothing here is a settings font: every line keeps one size and weight, so the
		// document can never disagree with itself about where a line runs.
		LogEditor.FontFamily = LogLineStyle.FontFamily;
		LogEditor.FontSize = LogLineStyle.FontSize;
		LogEditor.FontWeight = FontWeights.Normal;
		LogEditor.FontStyle = FontStyles.Normal;
		LogEditor.FontStretch = FontStretches.Normal;
		LogEditor.TextArea.TextView.LineHeight = 1;
		LogEditor.Options.ShowEndOfLine = false;
		LogEditor.Options.ShowSpaces = false;
		LogEditor.Options.ShowTabs = false;
		LogEditor.Options.ShowBoxForControlCharacters = false;
		LogEditor.TextArea.HideCursor();
		LogEditor.Document = document;

		colorizer = new LogLineColorizer( spans, LogEditor );
		LogEditor.TextArea.TextView.LineTransformers.Add( colorizer );

		Loaded += (_, _) => this.FitCheckpoints();
	}

	/// <param name="title">Always in the title bar — it is the sheet's accessible name.</param>
	/// <param name="titles">When given, the checkpoints are shown beneath it.</param>
	internal void ShowTitle( string title, IList<string> titles ) {
		Title = title;
		TitleText.Text = title;

		if ( titles.Count > 0 ) {
			// A heading in the task's own voice: regular secondary text, the same size
			// as the list beside it, with enough room between it and the list to read
			// as labelling it rather than as one of its rows.
			TitleText.FontSize = LogLineStyle.FontSize;
			TitleText.FontWeight = FontWeights.Normal;
			TitleText.SetResourceReference( System.Windows.Controls.TextBlock.ForegroundProperty, "SecondaryTextBrush" );
			TitleText.Margin = new Thickness( 9, 8, 12, 0 );

			// The checkpoints start at the first step.
			CheckpointsHost.Visibility = Visibility.Visible;
			checkpoints.Show( titles, 0 );
		} else {
			TitleText.FontSize = 12;
			TitleText.FontWeight = FontWeights.Bold;
			TitleText.SetResourceReference( System.Windows.Controls.TextBlock.ForegroundProperty, "CommonTextBrush" );
			TitleText.Margin = new Thickness( 9, 12, 12, 0 );
			CheckpointsHost.Visibility = Visibility.Collapsed;
		}
	}

	internal void Present( Window owner ) {
		sheetOwner = owner;
		Owner = owner;

		ownerHandle = new WindowInteropHelper( owner ).Handle;
		// Read before disabling, so closing puts the owner back as it was instead of always
		// enabling it.
		ownerWasEnabled = IsWindowEnabled( ownerHandle );
		// While the owner is disabled nothing reaches it; every closing path runs RestoreOwner so
		// it is never left this way.
		EnableWindow( ownerHandle, false );

		TPTheme.ThemeChanged += ThemeChanged;

		Show();

		// Disabling the owner can take focus away. Take it back once the window is
		// actually on the screen.
		Dispatcher.BeginInvoke(
			new Action( () => {
				if ( IsVisible ) {
					Activate();
				}
			} ),
			System.Windows.Threading.DispatcherPriority.Background
		);
	}

	internal void SetButton( string title, bool isEnabled, CommandLogButtonKey key ) {
		ActionButton.Content = title;
		ActionButton.IsEnabled = isEnabled;
		ButtonKey = key;
	}

	internal void ScrollToEnd() {
		LogEditor.ScrollToEnd();
	}

	internal void ShowCheckpoints( IList<string> titles, int current, string title ) {
		checkpoints.Show( titles, current );
		TitleText.Text = title;
		QueueFitCheckpoints();
	}

	internal void ReachCheckpoint( int index ) {
		checkpoints.Reach( index );
		QueueFitCheckpoints();
	}

	internal void EndCheckpoints( LogCheckpointOutcome outcome ) {
		checkpoints.End( outcome );
		QueueFitCheckpoints();
	}

	internal void CloseFromCode() {
		closesFromCode = true;
		Close();
	}

	protected override void OnClosing( CancelEventArgs e ) {
		// Taken before the base call and the controller see the close, so OnClosed knows whether
		// focus should go back to the owner.
		wasActive = IsActive;
		base.OnClosing( e );

		// Our own Close() must not be mistaken for the user asking to leave.
		if ( !e.Cancel && !closesFromCode ) {
			controller.SheetClosing( this, e );
		}

		// Once the close is going ahead, give the owner back right away.
		if ( !e.Cancel ) {
			// Re-enabling before the window goes away lets Windows hand activation to the owner
			// rather than some other application.
			RestoreOwner();
		}
	}

	// Re-enables the owner the way it was before the sheet disabled it; a second
	// call does nothing.
	private void RestoreOwner() {
		if ( ownerHandle == IntPtr.Zero ) {
			return;
		}

		EnableWindow( ownerHandle, ownerWasEnabled );
		ownerHandle = IntPtr.Zero;
	}

	protected override void OnClosed( EventArgs e ) {
		base.OnClosed( e );

		TPTheme.ThemeChanged -= ThemeChanged;
		LogEditor.TextArea.TextView.LineTransformers.Remove( colorizer );
		// Detaching the document and the colorizer lets both go once the sheet
		// reference drops: the colorizer holds the line spans.
		LogEditor.Document = null;

		// OnClosing already restored the owner when the close went ahead; this catches any close
		// that skipped that path, and a second call is a no-op.
		RestoreOwner();

		// Only a sheet that had focus hands it back, so closing a background sheet does not pull
		// the owner forward.
		if ( sheetOwner != null && wasActive && sheetOwner.IsVisible ) {
			sheetOwner.Activate();
		}

		controller.SheetClosed( this );
	}

	private void ActionButtonClick( object sender, RoutedEventArgs e ) {
		controller.ButtonAction( this );
	}

	private void WindowPreviewKeyDown( object sender, KeyEventArgs e ) {
		// A disabled button means Esc and Enter do nothing here either, and any modifier
		// (Alt+Enter, Shift+Esc) is left to others.
		if ( Keyboard.Modifiers != ModifierKeys.None || !ActionButton.IsEnabled ) {
			return;
		}
		// With Alt involved WPF reports Key.System and puts the real key in SystemKey.
		var key = e.Key == Key.System ? e.SystemKey : e.Key;
		if ( ( key == Key.Escape && ButtonKey == CommandLogButtonKey.Escape ) ||
			 ( key == Key.Return && ButtonKey == CommandLogButtonKey.Return ) ) {
			e.Handled = true;
			controller.ButtonAction( this );
		}
	}

	// The body is what moves the window.
	private void WindowMouseLeftButtonDown( object sender, MouseButtonEventArgs e ) {
		if ( e.ButtonState != MouseButtonState.Pressed ) {
			return;
		}
		try {
			DragMove();
		} catch ( InvalidOperationException ) {
			// DragMove refuses once the button is already up; nothing to do then.
		}
	}

	private void ThemeChanged( object? sender, EventArgs e ) {
		LogEditor.ApplyEditorChromeTheme();
		colorizer.ResetBrushes();
		LogEditor.TextArea.TextView.Redraw();
	}

	// Deferred rather than run at once, so the row has been laid out before it is
	// measured.
	private void QueueFitCheckpoints() {
		Dispatcher.BeginInvoke(
			new Action( FitCheckpoints ),
			System.Windows.Threading.DispatcherPriority.Loaded
		);
	}

	// Grows the sheet as far as the checkpoints need.
	// Growing only: a log that loses its checkpoints keeps its wider sheet.
	private void FitCheckpoints() {
		// Before Loaded the actual widths are zero and the measurement would mean nothing.
		if ( !IsLoaded || baseMinWidth <= 0 ) {
			return;
		}

		double checkpointsWidth = 0;
		if ( CheckpointsHost.Visibility == Visibility.Visible ) {
			// The window's width outside the root grid (borders, grip), added so the sheet's own
			// width is compared and not only the row's. For example 620 wide over a 604 root adds
			// 16.
			double nonCheckpoints = ActualWidth - Root.ActualWidth;
			checkpointsWidth = checkpoints.MinimumWidth
				+ CheckpointsHost.Margin.Left
				+ CheckpointsHost.Margin.Right
				+ nonCheckpoints;
		}

		MinWidth = Math.Max( baseMinWidth, checkpointsWidth );
		// Width is only raised, never lowered, so a user-widened sheet keeps its size.
		if ( ActualWidth < MinWidth ) {
			Width = MinWidth;
		}
	}

	[System.Runtime.InteropServices.DllImport( "user32.dll" )]
	private static extern bool EnableWindow( IntPtr hWnd, bool bEnable );

	[System.Runtime.InteropServices.DllImport( "user32.dll" )]
	private static extern bool IsWindowEnabled( IntPtr hWnd );
}
