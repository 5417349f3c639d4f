/*
 * Colors a workspace tab from its connection's status color, producing both the text foreground
 * and a separate icon brush from the same Connection. UpdateConnectionForeground picks the text
 * brush and then calls UpdateIconForeground, so one call refreshes both. Subclasses raise
 * PropertyChanged through OnPropertyChanged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.Drivers.LibSQL;
using MelsaVel.Source.Drivers.PostgreSQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Drivers.CloudflareD1;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;
using System.Collections.Concurrent;


namespace MelsaVel.Source.Windows.Workspace.Control
{
    public class TabItemBase : TabItem, INotifyPropertyChanged
    {
        protected void UpdateConnectionForeground(Connection connection)
        {
            // Index 0 means the default theme text brush. SetResourceReference binds to the
            // resource by key, so the tab follows a theme switch.
            switch (connection.StatusColorDisplayIndex)
            {
                case 0:
                    SetResourceReference(ForegroundProperty, "CommonTextBrush");
                    break;
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                    // Indexes 1 to 5 map to keyed brushes; for example, index 3 gives
                    // "SidebarColor3Brush".
                    SetResourceReference(ForegroundProperty, $"SidebarColor{connection.StatusColorDisplayIndex}Brush");
                    break;
                default:
                    {
                        // Any other index is treated as a custom color and set as a fixed brush,
                        // which replaces any earlier resource reference.
                        Foreground = ColorUtils.GetColor(connection.StatusColor);
                        break;
                    }
            }

            UpdateIconForeground(connection);
        }
        
        /// <summary>
        /// Stays transparent until UpdateIconForeground runs.
        /// </summary>
        public static readonly DependencyProperty IconForegroundProperty = DependencyProperty.Register(
            nameof(IconForeground), typeof(Brush), typeof(TabItemBase), new PropertyMetadata(Brushes.Transparent)
        );

        public Brush IconForeground
        {
            get => (Brush)GetValue(IconForegroundProperty);
            set => SetValue(IconForegroundProperty, value);
        }

        public void UpdateIconForeground(Connection connection)
        {
            if (connection.StatusColorDisplayIndex == 0)
            {
                SetResourceReference(IconForegroundProperty, @"CommonTextBrush");
                return;
            }
            
            // Custom icon colors come from the status background, not the text color: lightened by
            // 0.25 on a dark theme and darkened by 0.15 on a light one.
            var baseColor = ColorUtils.GetColor(connection.StatusBackground).Color;
            var frozenColor = new SolidColorBrush(TPTheme.IsDarkTheme() ? ColorUtils.Lighter(baseColor, 0.25) : ColorUtils.Darker(baseColor, 0.15));
            // Freezing makes the brush read-only, so WPF can share it without tracking changes.
            frozenColor.Freeze();

            IconForeground = frozenColor;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
