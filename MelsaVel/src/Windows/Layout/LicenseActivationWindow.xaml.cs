/*
 * Shows a dialog with a title, a message, an optional activity bar and a row of buttons built from
 * LicenseActivationButton descriptors. Choosing a button either runs its action while the window
 * stays open, or stores the action, closes the window and runs it from OnClosed. When CloseAction
 * is set, a close the code did not start is cancelled and CloseAction is queued on the dispatcher
 * instead. Escape picks one chosen button, and a left-button press drags the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Layout {

    public sealed class LicenseActivationButton {

        public string Title { get; }
        public Action Action { get; }
        public bool Closes { get; }

        public LicenseActivationButton(string title, Action action, bool closes = true) {
            Title = title;
            Action = action;
            Closes = closes;
        }

    }

    public partial class LicenseActivationWindow : Window {

        private bool isClosingFromCode;
        private Action pending;
        private LicenseActivationButton escapeButton;

        public Action CloseAction { get; set; }

        public LicenseActivationWindow() {
            InitializeComponent();
            PreviewKeyDown += WindowKeyDown;
        }

        public void SetContent(string title, string message, bool isActivating,
                IList<LicenseActivationButton> buttons, bool escapeChoosesLast = true) {
            // An empty list leaves this null, so Escape does nothing.
            escapeButton = escapeChoosesLast && buttons.Count > 0 ? buttons[buttons.Count - 1] : null;
            TitleTb.Text = title;
            MessageTb.Text = message;
            ActivityBar.Visibility = isActivating ? Visibility.Visible : Visibility.Collapsed;
            ButtonsPanel.Children.Clear();
            // Buttons are added in reverse, so buttons[0] ends up last in the panel and is the
            // Enter default; for [OK, Cancel] the panel shows Cancel, OK.
            for (int i = buttons.Count - 1; i >= 0; i--) {
                LicenseActivationButton item = buttons[i];
                var button = new Button {
                    Content = item.Title,
                    MinWidth = 100,
                    Height = 23,
                    Padding = new Thickness(10, 0, 10, 0),
                    Margin = new Thickness(10, 0, 0, 0),
                    IsDefault = (i == 0),
                };
                // item is declared inside the loop, so each handler captures its own descriptor.
                button.Click += (_, _) => Choose(item);
                ButtonsPanel.Children.Add(button);
            }
            // The last child is buttons[0], so focus lands on the default button.
            if (buttons.Count > 0) {
                (ButtonsPanel.Children[ButtonsPanel.Children.Count - 1] as Button)?.Focus();
            }
        }

        public void CloseFromCode() {
            isClosingFromCode = true;
            Close();
        }

        private void Choose(LicenseActivationButton item) {
            if (!item.Closes) {
                item.Action();
                return;
            }
            // Stored rather than run here so it runs only after the window has closed.
            pending = item.Action;
            CloseFromCode();
        }

        protected override void OnClosing(CancelEventArgs e) {
            base.OnClosing(e);
            // Code-started closes and closes already cancelled by another handler go through
            // untouched.
            if (isClosingFromCode || e.Cancel) {
                return;
            }
            Action pending = CloseAction;
            if (pending != null) {
                e.Cancel = true;
                // Deferred so CloseAction runs after this closing pass ends, with the window still
                // open.
                Dispatcher.BeginInvoke(pending);
            }
        }

        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            Action pending = this.pending;
            // Cleared before the call so the action runs at most once.
            this.pending = null;
            pending?.Invoke();
        }

        private void WindowKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) {
                LicenseActivationButton escape = escapeButton;
                if (escape != null) {
                    e.Handled = true;
                    Choose(escape);
                }
            }
        }

        private void WindowMouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed) {
                DragMove();
            }
        }

    }

}
