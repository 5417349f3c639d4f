/*
 * User control that sets a status colour on its bound Connection. The colour comes either from a
 * preset button, whose brush and numeric tag are used, or from the system colour picker, with
 * index -1. Both paths end in ApplyStatusColor, which updates the connection and then raises
 * StatusColorPicked for the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Form
{
    public partial class StatusColorPicker : UserControl
    {
        /// <summary>
        /// Registered as a dependency property so XAML can bind the connection.
        /// </summary>
        public static readonly DependencyProperty ConnectionProperty =
            DependencyProperty.Register(nameof(Connection), typeof(Models.Connection), typeof(StatusColorPicker));

        public Models.Connection? Connection
        {
            get => (Models.Connection?)GetValue(ConnectionProperty);
            set => SetValue(ConnectionProperty, value);
        }

        public event EventHandler<(string hex, int colorIndex)>? StatusColorPicked;
        public event EventHandler? BeforeColorDialog;

        public StatusColorPicker()
        {
            InitializeComponent();
        }

        private void StatusColorChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            if (button.DataContext is not SolidColorBrush brush) return;
            // The tag must parse to 0–4; for example, a tag of "5" or a missing tag makes the
            // click do nothing.
            if (!int.TryParse(button.Tag?.ToString(), out var tagIndex) || tagIndex is < 0 or >= 5)
            {
                return;
            }

            ApplyStatusColor(ColorUtils.ToHexString(brush), tagIndex);
        }

        private void PickColor(object sender, RoutedEventArgs e)
        {
            // Raised before any checks, so listeners are told even when no dialog opens
            // afterwards.
            BeforeColorDialog?.Invoke(this, EventArgs.Empty);
            if (StatusColorGrid.Background is not SolidColorBrush currentBrush)
            {
                return;
            }

            var brush = SystemService.PickColor(currentBrush);
            // A null result from the picker leaves everything unchanged.
            if (brush == null) return;

            ApplyStatusColor(ColorUtils.ToHexString(brush), -1);
        }

        private void ApplyStatusColor(string hex, int colorIndex)
        {
            // With no connection bound, nothing is updated, but the event is still raised.
            Connection?.UpdateStatusColor(hex, colorIndex, true);
            StatusColorPicked?.Invoke(this, (hex, colorIndex));
        }
    }
}
