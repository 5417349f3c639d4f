/*
 * Asks whether to skip the foreign-key check and whether to cascade a delete, with each option
 * enabled by the caller's flags. Cascade stays enabled only while cascading is allowed and the
 * ignore box is unchecked. Confirm passes both choices to the stored callback, while Cancel closes
 * without calling it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// DeleteItemValidationWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DeleteItemValidationWindow : Window
    {
        public delegate void CompletedEventHandler(bool isIgnoreForeignKeyCheck, bool isCascade);
        event CompletedEventHandler Completed;

        public DeleteItemValidationWindow(bool allowIgnoreForeignKeyCheck, bool allowCascade, CompletedEventHandler handler)
        {
            InitializeComponent();

            Completed = handler;
            AllowCascade = allowCascade;

            IgnoreForeignKeyCheck.IsEnabled = allowIgnoreForeignKeyCheck;
            // A null IsChecked counts as unchecked here and in the handlers below.
            Cascade.IsEnabled = AllowCascade && !IgnoreForeignKeyCheck.IsChecked.GetValueOrDefault();
        }

        bool AllowCascade { get;set; }

        void Cancel(Object sender, RoutedEventArgs e)
        {
            Close();
        }

        void Confirm(Object sender, RoutedEventArgs e)
        {
            Close();
            // Close runs first, so the callback runs with the window already closed, and an unset
            // checkbox is reported as false.
            Completed?.Invoke(IgnoreForeignKeyCheck.IsChecked.GetValueOrDefault(), Cascade.IsChecked.GetValueOrDefault());
        }

        private void IgnoreForeignKeyCheckChecked(object sender, RoutedEventArgs e)
        {
            Cascade.IsEnabled = AllowCascade && !IgnoreForeignKeyCheck.IsChecked.GetValueOrDefault();
        }

        private void IgnoreForeignKeyCheckUnchecked(object sender, RoutedEventArgs e)
        {
            Cascade.IsEnabled = AllowCascade && !IgnoreForeignKeyCheck.IsChecked.GetValueOrDefault();
        }
    }
}
