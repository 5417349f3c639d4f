/*
 * Shows an alert window built from a message, a title and optional AlertOption settings, and
 * reports through Result which button closed it. The constructor chooses which of the Cancel, No
 * and Ok buttons are visible, relabels and resizes them, and places the first focus. From then on
 * the window's own TabIndex acts as a cursor into TabElements, so HandleTab and MoveTabIndex can
 * cycle focus over the visible buttons only. The click handlers set Result and close, Escape may
 * close without setting it, and ToggleDetail shows or hides the optional detail text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Layout;

/// <summary>
/// Interaction logic for AlertWindow.xaml
/// </summary>
public partial class AlertWindow : Window
{
    /// <summary>
    /// AlertKeydown reads this flag; when it is false, Escape leaves the window open.
    /// </summary>
    private bool AllowEscapeToDismiss = true;

    /// <summary>
    /// Keeps its default, MessageBoxResult.None, when the window closes by Escape or any route
    /// other than the three button handlers.
    /// </summary>
    public MessageBoxResult Result { get; set; }

    /// <summary>
    /// The value the Ok button reports. The constructor switches it to Yes for the Yes/No layouts,
    /// so one button serves both roles.
    /// </summary>
    private MessageBoxResult OkButtonResult = MessageBoxResult.OK;

    /// <summary>
    /// Order matters: index 0 is Cancel, 1 is No, 2 is Ok and 3 is More. These match the TabIndex
    /// values the constructor assigns when it picks the first focused button.
    /// </summary>
    private readonly List<Button> TabElements = [];

    private string _MoreDetailMessage;

    public string MoreDetailMessage
    {
        get => _MoreDetailMessage;
        // The setter touches MoreButton, so it can only run after InitializeComponent has created
        // the named controls. A null or empty value hides the button.
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                MoreButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                MoreButton.Visibility = Visibility.Visible;
            }

            _MoreDetailMessage = value;
        }
    }

    /// <summary>
    /// With null options you get an OK-only alert: the switch takes its default branch, every title
    /// and width check fails, focus goes to Ok and the width is 500.
    /// </summary>
    public AlertWindow(string message, string title, AlertOption? options)
    {
        this.InitializeComponent();

        AttachTabElements();

        TitleTb.Text = title;
        DescriptionTb.Text = message;
        MoreDetailMessage = options?.MoreDetail;
        AllowEscapeToDismiss = options?.AllowEscapeToDismiss ?? true;

        // A null ButtonType, from missing options or an unset field, takes the default branch just
        // like MessageBoxButton.OK.
        switch (options?.ButtonType)
        {
            case MessageBoxButton.YesNoCancel:
                Localizer.SetLocalizedContent(this.OkButton, "Yes");
                OkButtonResult = MessageBoxResult.Yes;
                break;
            case MessageBoxButton.YesNo:
                CancelButton.Visibility = Visibility.Collapsed;
                Localizer.SetLocalizedContent(this.OkButton, "Yes");
                OkButtonResult = MessageBoxResult.Yes;
                break;
            case MessageBoxButton.OKCancel:
                NoButton.Visibility = Visibility.Collapsed;
                break;
            default:
                CancelButton.Visibility = Visibility.Collapsed;
                NoButton.Visibility = Visibility.Collapsed;
                break;
        }

        if (!string.IsNullOrEmpty(options?.OkTitle))
        {
            OkButton.Content = options?.OkTitle;
        }

        if (!string.IsNullOrEmpty(options?.CancelTitle))
        {
            CancelButton.Content = options?.CancelTitle;
        }

        if (!string.IsNullOrEmpty(options?.NoTitle))
        {
            NoButton.Content = options?.NoTitle;
        }

        // A zero or negative width is ignored, so the width from the XAML stays in force.
        if (options?.OkWidth is { } okWidth && okWidth > 0)
        {
            OkButton.Width = okWidth;
        }

        if (options?.NoWidth is { } noWidth && noWidth > 0)
        {
            NoButton.Width = noWidth;
        }

        if (options?.NoButtonMargin is { } noButtonMargin)
        {
            NoButton.Margin = noButtonMargin;
        }

        if (options?.CancelWidth is { } cancelWidth && cancelWidth > 0)
        {
            CancelButton.Width = cancelWidth;
        }

        // TabIndex is set to the focused button's index in TabElements, so HandleTab starts
        // cycling from the right place.
        if (options?.FocusOkButton == true)
        {
            this.OkButton.Focus();
            this.TabIndex = 2;
        }
        else if (this.CancelButton.Visibility == Visibility.Visible)
        {
            CancelButton.Focus();
            this.TabIndex = 0;
        }
        else if (this.NoButton.Visibility == Visibility.Visible)
        {
            this.NoButton.Focus();
            this.TabIndex = 1;
        }
        else
        {
            this.OkButton.Focus();
            this.TabIndex = 2;
        }

        // The width never drops below 500: an AlertWidth of 400 gives 500, and 650 gives 650.
        this.Width = Math.Max(options?.AlertWidth ?? 500, 500);
    }

    private void OkClicked(object sender, RoutedEventArgs e)
    {
        this.Result = OkButtonResult;
        this.Close();
    }

    private void NoClicked(object sender, RoutedEventArgs e)
    {
        this.Result = MessageBoxResult.No;
        this.Close();
    }

    private void CancelClicked(object sender, RoutedEventArgs e)
    {
        this.Result = MessageBoxResult.Cancel;
        this.Close();
    }

    private void WindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so this check keeps other buttons from
        // starting a drag.
        if (e.ChangedButton == MouseButton.Left
            && e.LeftButton == MouseButtonState.Pressed
           )
        {
            this.DragMove();
        }
    }

    private void ToggleDetail(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(this._MoreDetailMessage))
        {
            return;
        }

        MoreDetailTb.Text = this._MoreDetailMessage;

        if (this.MoreDetailContainer.Visibility != Visibility.Visible)
        {
            this.MoreDetailContainer.Visibility = Visibility.Visible;
            // A resource reference is used instead of a fixed string, so the label follows the
            // resource dictionary if it changes later.
            this.MoreButton.SetResourceReference(ContentControl.ContentProperty, "Hide_details");
        }
        else
        {
            this.MoreDetailContainer.Visibility = Visibility.Collapsed;
            this.MoreButton.SetResourceReference(ContentControl.ContentProperty, "Show_more_details");
        }
        // The margin resource for ButtonsGrid depends on whether the detail block is showing.
        ButtonsGrid.SetResourceReference(MarginProperty, this.MoreDetailContainer.Visibility == Visibility.Visible ? "AlertButtonsMargin" : "AlertButtonsAfterTextMargin");
    }

    private void AlertKeydown(object sender, KeyEventArgs e)
    {
        //if window receives keydown from other event sources, don't handle it
        if (sender != this)
        {
            return;
        }

        if (e.Key == Key.Escape && this.AllowEscapeToDismiss)
        {
            Close();
            e.Handled = true;
        }

        // Tab is always consumed here. This replaces WPF's default focus traversal with the
        // visible-button cycle in HandleTab.
        if (e.Key == Key.Tab)
        {
            HandleTab();
            e.Handled = true;
        }
    }

    private void AttachTabElements()
    {
        this.TabElements.Add(CancelButton);
        this.TabElements.Add(NoButton);
        this.TabElements.Add(OkButton);
        this.TabElements.Add(MoreButton);
    }

    /// <summary>
    /// Example: with TabIndex at 2 (Ok) and both No and More collapsed, the index moves to 3, skips
    /// the hidden More, wraps to 0 and focuses Cancel. If no other button is visible, the loop
    /// comes back to the start index and stops, leaving focus where it was.
    /// </summary>
    private void HandleTab()
    {
        var startTabIndex = this.TabIndex;

        MoveTabIndex();

        while (this.TabIndex >= 0 && this.TabIndex < this.TabElements.Count)
        {
            //if all buttons have been checked, stop searching
            if (this.TabIndex == startTabIndex)
            {
                break;
            }

            if (this.TabElements[this.TabIndex].Visibility is Visibility.Visible)
            {
                this.TabElements[this.TabIndex].Focus();
                return;
            }

            MoveTabIndex();
        }
    }

    /// <summary>
    /// Wraps from the last index, 3, back to 0.
    /// </summary>
    private void MoveTabIndex()
    {
        if (this.TabIndex == this.TabElements.Count - 1)
        {
            this.TabIndex = 0;
        }
        else
        {
            this.TabIndex++;
        }
    }
}
