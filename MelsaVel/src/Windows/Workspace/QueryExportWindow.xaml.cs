/*
 * Defines two small view models for list controls: an encoding with a display name and a
 * visibility derived from it, and a CSV import option that shows its display name while carrying a
 * separate value.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using ICSharpCode.AvalonEdit.Utils;
using Microsoft.Win32;
using MelsaVel.Source.Drivers.SQL.Base;
using GlobalHistoryService = MelsaVel.Source.Service.HistoryService;
using UIMessageBox = System.Windows.MessageBox;

namespace MelsaVel.Source.Windows.Workspace;

public class TextEncoding
{
    public TextEncoding(string displayName, System.Text.Encoding encoding)
    {
        DisplayName = displayName;
        Encoding = encoding;
    }

    public string DisplayName { get; set; }
    public System.Text.Encoding Encoding { get; set; }
    public Visibility EncodingVisibility
    {
        get
        {
            // When the encoding is null the entry is collapsed and takes no space in the layout.
            if (Encoding == null || Encoding.Equals(""))
            {
                return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }
    }
}


/// <summary>
/// Pairs the text shown to the user with the value the option stands for.
/// </summary>
class CsvImportOption
{
    #region Init
    public CsvImportOption(string displayName, string value)
    {
        DisplayName = displayName;
        Value = value;
    }
    #endregion

    #region Properties
    public string DisplayName { get; set; } = "";
    public string Value { get; set; } = "";
    #endregion

    #region Methods
    /// <summary>
    /// Returning DisplayName makes a control that renders items through ToString, such as a combo
    /// box without a template, show the label instead of the type name.
    /// </summary>
    public override string ToString()
    {
        return DisplayName;
    }
    #endregion
}
