/*
 * A lock overlay that hides the host window's content while it asks for a passcode, then hands the
 * entered value to App.LocalPasscode to validate and unlock. ShowPasscode and HidePasscode switch
 * the overlay and the window's templated Container in opposite directions, and each clears the
 * entry. Because the content is hidden, the overlay carries its own minimize, maximize, restore
 * and close buttons. Their handlers are wired when the control's Loaded event fires, and a
 * StateChanged subscription keeps the maximize and restore buttons in step with the window state.
 */
using System;
using MelsaVel.Source.Service;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Layout;

public partial class LocalPasscodeController : UserControl
{
    public LocalPasscodeController()
    {
        InitializeComponent();
        SetupWindowEvents();
    }
    
    /// <summary>
    /// Focus moves into the passcode box only when the host window is active.
    /// </summary>
    public void ShowPasscode()
    {
        this.Visibility = Visibility.Visible;
        SetWindowContentVisible(false);
        
        PasscodeTb.Password = null;
        
        var window = Window.GetWindow(this);
        if (window != null && window.IsActive)
        {
            PasscodeTb.Focus();
            Keyboard.Focus(PasscodeTb);
        }
    }
    
    public void HidePasscode()
    {
        // Hidden rather than Collapsed, so the overlay keeps its layout space.
        this.Visibility = Visibility.Hidden;
        SetWindowContentVisible(true);
        PasscodeTb.Password = null;
    }
    
    /// <summary>
    /// Looks up the element named Container in the window's control template. Nothing happens if
    /// the control is not in a window or the template has no such element.
    /// </summary>
    private void SetWindowContentVisible(bool visible)
    {
        var window = Window.GetWindow(this);
        if (window != null)
        {
            var container = window.Template?.FindName("Container", window) as UIElement;
            if (container != null)
            {
                container.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            }
        }
    }
    
    private void VerifyAndUnlockApplication()
    {
        var inputPasscode = PasscodeTb.Password;
        
        // On success, unlocking goes through App.LocalPasscode instead of HidePasscode on this
        // control.
        if (App.LocalPasscode.Validate(inputPasscode))
        {
            App.LocalPasscode.UnlockAllWindows();
        }
        else
        {
            // On failure the entry is kept, the error text is shown and focus returns so the user
            // can retry. PasscodeChanged hides the error again on the next edit.
            PasscodeError.Text = "Wrong Passcode";
            PasscodeError.Visibility = Visibility.Visible;
            SystemService.PlayErrorSound();
            PasscodeTb.Focus();
            Keyboard.Focus(PasscodeTb);
        }
    }
    
    private void UnlockApplication(object sender, RoutedEventArgs e) => VerifyAndUnlockApplication();
    
    private void PasscodeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return || e.Key == Key.Return)
        {
            VerifyAndUnlockApplication();
        }
        
        // While the overlay is visible, any key pressed with Ctrl is marked handled, so later
        // handlers on the event route do not act on it.
        var ctl = (ModifierKeys.Control & Keyboard.Modifiers) == ModifierKeys.Control;
        if (this.Visibility == Visibility.Visible && ctl)
        {
            e.Handled = true;
        }
    }
    
    private void PasscodeChanged(object sender, RoutedEventArgs e)
    {
        // A null password counts as empty, which shows the placeholder.
        var passcode = PasscodeTb.Password ?? "";
        PasscodePlaceholder.Visibility = string.IsNullOrEmpty(passcode) ? Visibility.Visible : Visibility.Collapsed;
        PasscodeError.Visibility = Visibility.Hidden;
    }
    
    private void ResetPasscode(object sender, RoutedEventArgs e) => App.LocalPasscode.ResetPasscode(Window.GetWindow(this));
    
    private Window CurrentWindow 
    {
        get
        {
            var window = Window.GetWindow(this);
            return window ?? null;
        }
    }
    
    private void SetupWindowEvents()
    {
        // Wiring waits for Loaded because Window.GetWindow returns null until the control sits in
        // a window's tree.
        this.Loaded += (o, e) =>
        {
            MinButton.Click += MinimzeWindow;
            MaxButton.Click += MaximizeWindow;
            RestoreButton.Click += RestoreWindow;
            CloseButton.Click += CloseWindow;
            
            var window = CurrentWindow;
            if (window != null)
            {
                window.StateChanged += OnWindowStateChanged;
            }
        };
    }
    
    private void CloseWindow(object sender, RoutedEventArgs e) => CurrentWindow?.Close();
    
    /// <summary>
    /// A toggle: Maximized goes to Normal, and any other state, Minimized included, goes to
    /// Maximized.
    /// </summary>
    private void RestoreWindow(object sender, RoutedEventArgs e)
    {
        var window = CurrentWindow;
        if (window != null)
        {
            if (window.WindowState == WindowState.Maximized)
            {
                window.WindowState = WindowState.Normal;
            }
            else
            {
                window.WindowState = WindowState.Maximized;
            }
        }
    }
    
    private void MaximizeWindow(object sender, RoutedEventArgs e) => 
        CurrentWindow?.SetValue(Window.WindowStateProperty, WindowState.Maximized);
    
    private void MinimzeWindow(object sender, RoutedEventArgs e) => 
        CurrentWindow?.SetValue(Window.WindowStateProperty, WindowState.Minimized);
    
    /// <summary>
    /// Only one of MaxButton and RestoreButton is visible at a time, chosen from the new window
    /// state.
    /// </summary>
    private void OnWindowStateChanged(object sender, EventArgs e)
    {
        var window = CurrentWindow;
        if (window != null)
        {
            if (window.WindowState == WindowState.Maximized)
            {
                MaxButton.Visibility = Visibility.Collapsed;
                RestoreButton.Visibility = Visibility.Visible;
            }
            else
            {
                MaxButton.Visibility = Visibility.Visible;
                RestoreButton.Visibility = Visibility.Collapsed;
            }
        }
    }
}
