using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Windows.Schedules
{
  // A finished run's whole log, opened from a welcome-screen Run's icon: a window of its own,
  // disabling the welcome screen rather than becoming its child, so it'll outlive it (a closing
  // window detaches its child); closed, the welcome screen is enabled again. The log's line
  // colors, scrolling, and selection come with the text editor.
  internal sealed class BackupRunLogSheet : Window
  {
    readonly BackupRunLogView logView = new BackupRunLogView();

    [DllImport("user32.dll")]
    static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

    [DllImport("user32.dll")]
    static extern bool IsWindowEnabled(IntPtr hWnd);

    // The schedule and run whose log it is.
    public BackupRunLogSheet(Guid scheduleID, Guid runID)
    {
      SetResourceReference(StyleProperty, "FlatWindowStyle");
      Width = 620;
      Height = 420;
      MinWidth = 460;
      MinHeight = 280;
      ResizeMode = ResizeMode.CanResize;
      ShowInTaskbar = false;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Title = Localizer.Localized("Schedule_form_run_log");

      // Done closes the window.
      Button done = new Button
      {
        Content = Localizer.Localized("Done"),
        Height = 24,
        MinWidth = 80,
        Padding = new Thickness(12, 0, 12, 0),
        Margin = new Thickness(0, 12, 16, 12),
        HorizontalAlignment = HorizontalAlignment.Right,
        IsDefault = true
      };
      done.Click += (sender, args) => Close();

      Border rule = new Border { Height = 1 };
      rule.SetResourceReference(Border.BackgroundProperty, "AppSeparatorBrush");

      // The log, shared with the schedule form's tab.
      logView.AllowsRunning = false;

      Grid grid = new Grid();
      grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      grid.Children.Add(logView);

      Grid.SetRow(rule, 1);
      grid.Children.Add(rule);

      Grid.SetRow(done, 2);
      grid.Children.Add(done);

      Content = grid;

      logView.Show(scheduleID, runID);

      // Escape and Enter close it, except in a combo box, which handles them itself.
      PreviewKeyDown += (sender, args) =>
      {
        // A ComboBox uses Escape and Enter to close its dropdown or commit a choice, so those keys
        // are passed through instead of closing the window.
        if (args.OriginalSource is DependencyObject source
          && (source is ComboBox || source is ComboBoxItem
            || ItemsControl.ItemsControlFromItemContainer(source) is ComboBox))
          return;

        if (args.Key == Key.Escape || args.Key == Key.Return) { args.Handled = true; Close(); }
      };

      // Only empty space drags the window; a press on the editor is left to its own selection.
      MouseLeftButtonDown += (sender, args) =>
      {
        if (args.ButtonState == MouseButtonState.Pressed && args.OriginalSource is not TextEditor)
        {
          // DragMove throws InvalidOperationException when the left button is no longer down by
          // the time it runs, and that case is ignored.
          try { DragMove(); }
          catch (InvalidOperationException) { }
        }
      };
    }

    // Called once the window has closed.
    Action completion;

    // The owner's handle, while the welcome screen is disabled, and whether that had been
    // enabled before (restored as it was).
    IntPtr ownerHandle;
    bool ownerWasEnabled = true;

    // Opens the window over an owner, refusing further clicks on it.
    public void Begin(System.Windows.Window owner, Action completion)
    {
      this.completion = completion;
      Owner = owner;

      // The owner is disabled without the window having it in hand; closing restores it.
      ownerHandle = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
      // The owner's previous enabled state is saved, so closing restores it as it was instead of
      // always enabling it.
      ownerWasEnabled = IsWindowEnabled(ownerHandle);
      // The owner is disabled through Win32 before Show, so it never accepts input while the log
      // is open. The window stays modeless, which ShowDialog would not.
      EnableWindow(ownerHandle, false);
      Show();

      // Focused once shown and layout has settled, so pressing Enter or Escape, or scrolling
      // with the keyboard, works right off.
      Dispatcher.BeginInvoke(new Action(() => { if (IsVisible) Activate(); }),
        System.Windows.Threading.DispatcherPriority.Background);
    }

    bool wasActive;

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      // IsActive is recorded here because by the time OnClosed runs the window has already lost
      // activation.
      wasActive = IsActive;
      base.OnClosing(e);

      // Only once the close isn't cancelled.
      if (!e.Cancel)
        RestoreOwner();
    }

    protected override void OnClosed(EventArgs e)
    {
      base.OnClosed(e);

      // Once more, in case the close didn't come through OnClosing (a forced close).
      RestoreOwner();

      // Back to the owner when closed while it was focused, not left to the next window of
      // the app.
      if (wasActive && (Owner?.IsVisible ?? false))
        Owner.Activate();

      // The completion is cleared after it runs so it is invoked at most once.
      completion?.Invoke();
      completion = null;
    }

    void RestoreOwner()
    {
      if (ownerHandle == IntPtr.Zero)
        return; // already restored

      EnableWindow(ownerHandle, ownerWasEnabled);
      ownerHandle = IntPtr.Zero;
    }
  }
}
