/*
 * Shows a modal allow-or-deny prompt over the app's current owner window. Prompt returns true for
 * allow, false for deny, for closing without a choice or for an ended request, and null on
 * timeout. It can add a one-shot timeout timer, a 250 ms poll of shouldClose and a handler on the
 * owner's Closing event, and it removes them after ShowDialog returns. Every close path checks
 * decided and isClosed first, so only the first result counts.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.MCP;

public partial class MCPApprovalWindow : Window
{
	/// <summary>
	/// When true, results are set through DialogResult, which ends ShowDialog, instead of a plain
	/// Close.
	/// </summary>
	private bool isModal;
	private bool isClosed;
	private bool decided;
	private bool approved;
	private bool timedOut;

	public MCPApprovalWindow()
	{
		InitializeComponent();
	}

	private MCPApprovalWindow(string title, string message, string detail, MCPApprovalStyle style) : this()
	{
		Title = title;
		MessageText.Text = message;
		if (!string.IsNullOrEmpty(detail))
		{
			// The detail block and its alternate button margin appear only when detail is
			// non-empty.
			DetailText.Text = detail;
			DetailContainer.Visibility = Visibility.Visible;
			ButtonsPanel.SetResourceReference(MarginProperty, "AlertButtonsMargin");
		}
	}

	public static bool? Prompt(string title, string message, string detail, MCPApprovalStyle style, TimeSpan? timeout = null, Func<bool> shouldClose = null)
	{
		Window owner = ResolveOwner();
		if (owner != null)
		{
			SystemService.ActivateWindow(owner);
		}
		MCPApprovalWindow window = new MCPApprovalWindow(title ?? string.Empty, message ?? string.Empty, detail, style);
		System.ComponentModel.CancelEventHandler ownerClosing = null;
		if (owner != null)
		{
			window.Owner = owner;
			ownerClosing = (sender, e) =>
			{
				// If another handler has already cancelled the close, the owner stays open and so
				// does the prompt.
				if (!e.Cancel)
				{
					window.CloseForEndedRequest();
				}
			};
			owner.Closing += ownerClosing;
		}
		else
		{
			window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		}
		DispatcherTimer elapsedTimer = null;
		if (timeout.HasValue)
		{
			// The interval is clamped to the range DispatcherTimer accepts. For example, −5 s
			// becomes 0 ms and fires on the first tick.
			double milliseconds = Math.Min(Math.Max(0, timeout.Value.TotalMilliseconds), Int32.MaxValue);
			elapsedTimer = new DispatcherTimer(DispatcherPriority.Normal, window.Dispatcher)
			{
				Interval = TimeSpan.FromMilliseconds(milliseconds)
			};
			elapsedTimer.Tick += (sender, e) =>
			{
				// The timer stops here, so the timeout fires only once.
				elapsedTimer.Stop();
				window.CloseForTimeout();
			};
		}
		DispatcherTimer liveTimer = null;
		if (shouldClose != null)
		{
			DispatcherTimer check = new DispatcherTimer(DispatcherPriority.Normal, window.Dispatcher)
			{
				Interval = TimeSpan.FromMilliseconds(250)
			};
			check.Tick += (sender, e) =>
			{
				if (shouldClose())
				{
					check.Stop();
					window.CloseForEndedRequest();
				}
			};
			liveTimer = check;
		}
		// This is set before any timer starts, so the closes it triggers go through DialogResult.
		window.isModal = true;
		elapsedTimer?.Start();
		liveTimer?.Start();
		try
		{
			window.ShowDialog();
		}
		finally
		{
			// The finally block removes the timers and the owner handler even if ShowDialog
			// throws.
			elapsedTimer?.Stop();
			liveTimer?.Stop();
			if (owner != null && ownerClosing != null)
			{
				owner.Closing -= ownerClosing;
			}
		}
		// The timeout is checked first because approved is still false at that point.
		if (window.timedOut)
		{
			return null;
		}
		return window.approved;
	}

	private static Window ResolveOwner()
	{
		Window window = AppDelegate.GetOwnerWindow();
		// This walks past stacked prompt windows so a nested prompt attaches to the real window. A
		// missing or unloaded owner falls back to centre-screen placement.
		while ((window is MCPApprovalWindow) || (window is SafeModeConfirmWindow))
		{
			window = window.Owner;
		}
		if ((window == null) || !window.IsLoaded)
		{
			return null;
		}
		return window;
	}

	protected override void OnClosed(EventArgs e)
	{
		// Later timer ticks or owner closing then leave the closed window alone.
		isClosed = true;
		base.OnClosed(e);
	}

	private void CloseForEndedRequest()
	{
		if (decided || isClosed)
		{
			return;
		}
		decided = true;
		approved = false;
		if (isModal)
		{
			DialogResult = false;
		}
		else
		{
			Close();
		}
	}

	private void CloseForTimeout()
	{
		if (decided || isClosed)
		{
			return;
		}
		decided = true;
		timedOut = true;
		// Close leaves DialogResult unset, and Prompt reads the outcome from timedOut instead.
		Close();
	}

	private void Finish(bool allow)
	{
		if (decided || isClosed)
		{
			return;
		}
		decided = true;
		approved = allow;
		if (isModal)
		{
			DialogResult = allow;
		}
		else
		{
			Close();
		}
	}

	private void AllowClick(object sender, RoutedEventArgs e)
	{
		Finish(true);
	}

	private void DenyClick(object sender, RoutedEventArgs e)
	{
		Finish(false);
	}

	private void WindowContentRendered(object sender, EventArgs e)
	{
		Activate();
		// Toggling Topmost brings the window to the front without leaving it always on top.
		Topmost = true;
		Topmost = false;
		AllowButton.Focus();
	}

	private void WindowMouseDown(object sender, MouseButtonEventArgs e)
	{
		if ((e.ChangedButton == MouseButton.Left) && (e.LeftButton == MouseButtonState.Pressed))
		{
			DragMove();
		}
	}
}
