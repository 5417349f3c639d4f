using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Layout;

namespace MelsaVel.Source.Windows.Workspace;

/// <summary>
/// The Security tab: the local passcode (App.LocalPasscode). Turning it on and changing it take a
/// new passcode from PasscodeSetupWindow, turning it off takes the current one in
/// PasscodeConfirmationWindow; the delay is how long the app may be away before it locks.
/// </summary>
public partial class PreferencesWindow
{
    private void SecurityTabLoaded(object sender, RoutedEventArgs e)
    {
        LoadSecurityTab();
    }

    private void LoadSecurityTab()
    {
        bool enabled = ConnectionService.IsPasscodeEnabled;
        LocalPasscodeChb.IsChecked = enabled;
        PasscodeDelayCbb.IsEnabled = enabled;
        ChangePasscodeBtn.IsEnabled = enabled;
        // The handler is detached so that showing the stored delay is not taken for a choice.
        PasscodeDelayCbb.SelectionChanged -= PasscodeDelayChanged;
        PasscodeDelayCbb.SelectedIndex = -1;
        foreach (ComboBoxItem item in PasscodeDelayCbb.Items)
        {
            if (item.DataContext as string == ConnectionService.PasscodeDelay.ToString())
            {
                PasscodeDelayCbb.SelectedItem = item;
            }
        }
        PasscodeDelayCbb.SelectionChanged += PasscodeDelayChanged;
    }

    private void LocalPasscodeClick(object sender, RoutedEventArgs e)
    {
        if (LocalPasscodeChb.IsChecked == true)
        {
            (bool cancelled, string passcode) = new PasscodeSetupWindow { Owner = this }.RequestPasscode();
            if (!cancelled)
            {
                App.LocalPasscode.TurnOnLocalPasscode(passcode);
            }
        }
        else
        {
            (bool cancelled, _) = new PasscodeConfirmationWindow { Owner = this }.RequestPasscode();
            if (!cancelled)
            {
                App.LocalPasscode.TurnOffLocalPasscode();
            }
        }
        LoadSecurityTab();
    }

    private void ChangePasscodeClick(object sender, RoutedEventArgs e)
    {
        (bool cancelled, string passcode) = new PasscodeSetupWindow { Owner = this }.RequestPasscode();
        if (!cancelled)
        {
            App.LocalPasscode.ChangeLocalPasscode(passcode);
        }
    }

    private void PasscodeDelayChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PasscodeDelayCbb.SelectedItem is ComboBoxItem item && int.TryParse(item.DataContext as string, out int delay))
        {
            App.LocalPasscode.ChangePasscodeDelay(delay);
        }
    }
}
