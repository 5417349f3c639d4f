/*
 * A small dialog that asks for a database name. Clicking create, or pressing Return in the name
 * box, checks the name and raises Created before closing. Escape or cancel closes it without
 * raising anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Form;

/// <summary>
/// Interaction logic for FormDatabase.xaml
/// </summary>
public partial class FormDatabase : Window
{
    /// <summary>
    /// Raised with the trimmed database name as the sender and null event args, so handlers must
    /// cast sender to string.
    /// </summary>
    public event EventHandler Created;

    private void CancelAndClose(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void CreateDAndClose(object sender, RoutedEventArgs e)
    {
        CheckAndCompletion();
    }

    private void TextboxKeyDown(object sender, KeyEventArgs e)
    {
        // Only Return in the name box submits; other keys and other boxes are ignored.
        if (sender == DatabaseName && e.Key == Key.Return)
        {
            CheckAndCompletion();
        }
    }

    private void CheckAndCompletion()
    {
        // Newlines are trimmed first, then spaces, so "  \n" and "" are both rejected and the
        // dialog stays open after the warning.
        if (DatabaseName.Text == null || DatabaseName.Text.Trim('\n').Trim(' ') == "")
        {
            Alert.ShowInMain(Localizer.Localized("Please_enter_a_valid_database_name"), Localizer.Localized("Warning"));
            return;
        }

        string database = DatabaseName.Text.Trim('\n').Trim(' ');
        if (this.Created != null)
        {
            // The window closes whether or not anyone subscribed.
            this.Created(database, null);
        }

        Close();
    }

    private void WindowKeyDown(object sender, KeyEventArgs e)
    {
        if (sender == this && e.Key == Key.Escape)
        {
            Close();
        }
    }
}
