using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Form
{
    /// <summary>
    /// Interaction logic for StartupCommandsWindow.xaml
    /// </summary>
    public partial class StartupCommandsWindow : Window
    {
        private Window? _ParentWindow;
        public Window? ParentWindow
        {
            get { return _ParentWindow; }
            // Setting a parent unlinks this window from the old parent's Children first. Assigning
            // null only unlinks it.
            set
            {
                if (_ParentWindow is StartupCommandsWindow win && win.Children.Contains(this))
                {
                    win.Children.Remove(this);
                }
                if (value is StartupCommandsWindow w && !w.Children.Contains(this))
                {
                    w.Children.Add(this);
                }
                _ParentWindow = value;
            }
        }

        public readonly List<Window> Children = new();

        public StartupCommandsWindow()
        {
            InitializeComponent();
            EditorController.QueryEditor.Focus();
            Keyboard.Focus(EditorController.QueryEditor);
        }

        /// <summary>
        /// Shows the popup beside a screen point: its left edge offset to the right of the point
        /// and its middle level with it, or mirrored to the left when the right side has no room,
        /// kept inside the work area.
        /// </summary>
        public void ShowHorAlignAt(Point point, double offset)
        {
            var area = SystemParameters.WorkArea;
            double left = point.X + offset;
            if (left + Width > area.Right)
            {
                left = point.X - offset - Width;
            }

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = Math.Max(area.Left, left);
            Top = Math.Max(area.Top, Math.Min(point.Y - Height / 2, area.Bottom - Height));
            Show();
            Activate();
        }

        public void CloseIfNeeded()
        {
            // Stays open while any owned window is shown, so opening a child does not dismiss this
            // popup.
            if (OwnedWindows.Count > 0)
            {
                //Hold while one of child is show up
                return;
            }

            // A popup with open children stays; closing the last leaf walks up and lets an active
            // parent close itself too.
            if (Children.Count == 0)
            {
                // Keep the parent before unlinking, since the setter drops this window from the
                // parent's Children, which lets the parent's own check pass.
                var parentWindow = ParentWindow;
                ParentWindow = null;
                if (IsVisible)
                {
                    Close();
                }
                if (parentWindow is StartupCommandsWindow pw && pw.IsActive)
                {
                    pw.CloseIfNeeded();
                }
            }
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // The popup closes itself as soon as it loses focus, unless held open by the checks
            // above.
            CloseIfNeeded();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        private void TabButtonClicked(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            if (button.Tag is string tag && int.TryParse(tag, out var index))
            {
                TabView.SelectedIndex = index;
            }
        }
    }
}
