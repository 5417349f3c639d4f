/*
 * Builds a panel with one row per main coding agent, an Others row that opens a popup holding
 * OthersView, and a manual setup button. Build creates all controls once; Reload then rewrites
 * their texts, symbols, spinners and enabled states from MCPAgentSetup, and runs on every OnChange
 * and whenever ServerEnabled or CanAdd is set. Agent buttons call Setup.Add or Setup.Remove,
 * depending on whether the agent's settings are current. MCPAgentsColumnTitle keeps the buttons in
 * the right column equally wide by stacking hidden copies of every title they may show. The Others
 * button records its press before Click, so a press that closes the popup does not reopen it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.MCP;
using TextBlock = System.Windows.Controls.TextBlock;

namespace MelsaVel.Source.Windows.MCP;

/// A self bounded MCP setup panel for agents that are installed and can be configured directly
public partial class MCPAgentsView : UserControl
{
    private const double RowHeight = 28;
    // Gap between two rows.
    private const double RowSpacing = 2;
    // Gap between the label, the result and the button of a row.
    private const double ItemSpacing = 8;
    // Gap after a symbol or spinner in a mark.
    private const double MarkSpacing = 4;
    private const double SmallFontSize = 11;
    /// <summary>
    /// Popup width used with the margin to place the popup's right side against the Others button;
    /// see ShowOthers.
    /// </summary>
    private const double OthersPopupWidth = 382;
    private const double OthersPopupMargin = 8;
    /// <summary>
    /// A click within this many milliseconds of the popup closing only closes and does not reopen.
    /// </summary>
    private const int OthersPopupReopenGuardMilliseconds = 300;

    /// <summary>
    /// False until the first close, so the default closing time of zero is never compared.
    /// </summary>
    private bool othersPopupClosedOnce;
    /// <summary>
    /// Environment.TickCount at the last close; the subtraction is unchecked so a tick counter
    /// wraparound still yields the elapsed time.
    /// </summary>
    private int othersPopupClosedAt;
    /// <summary>
    /// Captured on mouse down, before Click, because by Click the popup may already be closed.
    /// </summary>
    private bool othersPressWhileOpen;

    public MCPAgentsView()
    {
        InitializeComponent();
        // Setup exists before Build, since the Reload at the end of Build reads it; Reload is
        // subscribed only afterwards.
        Setup = new MCPAgentSetup();
        Build();
        Setup.OnChange += Reload;
        OthersView.Setup = Setup;
        // A lambda, so OthersView reads the current CanAdd each time instead of its value at
        // construction.
        OthersView.CanAdd = () => CanAdd;
    }

    /// Shows MelsaVel as added to an agent
    private readonly Dictionary<CodingAgent, Row> rows = new Dictionary<CodingAgent, Row>();

    private readonly TextBlock othersMark = new TextBlock();
    private readonly Button othersButton = new Button();

    public MCPAgentSetup Setup { get; }

    public bool ServerEnabled
    {
        get => serverEnabled;
        // Each set redraws, even when the value did not change.
        set { serverEnabled = value; Reload(); }
    }
    private bool serverEnabled = true;

    /// Tells whether MelsaVel can get a token to send with the settings
    public bool CanAdd
    {
        get => canAdd;
        set { canAdd = value; Reload(); }
    }
    private bool canAdd = true;

    /// Fires when MCP Server / AI Tools / Setup should be shown
    public event RoutedEventHandler ManualSetupClick;

    /// Reads the current state of all agents
    public void Refresh()
    {
        // Results arrive later through OnChange, which calls Reload.
        Setup.Refresh();
    }

    private void Build()
    {
        var possibleTitles = ColumnTitles();
        foreach (var agent in CodingAgents.Main)
        {
            // The Tag carries the agent for AgentButtonClick.
            var button = new Button { Tag = agent };
            StyleColumnButton(button);
            button.Click += AgentButtonClick;
            // Starts with an empty title; the Reload at the end of Build sets the real one.
            MCPAgentsColumnTitle.Apply(button, "", possibleTitles);

            var symbol = new MCPAgentsSymbol();
            var label = SmallSecondaryText();
            var spinner = new MCPAgentsSpinner();
            // Symbol, spinner and label in this order; Reload shows either the symbol or the
            // spinner.
            var mark = new StackPanel { Orientation = Orientation.Horizontal,
                                        VerticalAlignment = VerticalAlignment.Center };
            symbol.Margin = new Thickness(0, 0, MarkSpacing, 0);
            spinner.Margin = new Thickness(0, 0, MarkSpacing, 0);
            mark.Children.Add(symbol);
            mark.Children.Add(spinner);
            mark.Children.Add(label);
            rows[agent] = new Row(mark, symbol, label, spinner, button);
            AddRow(CreateRow(new TextBlock { Text = CodingAgents.Title(agent) }, mark, button));
        }

        othersMark.FontSize = SmallFontSize;
        othersMark.TextTrimming = TextTrimming.CharacterEllipsis;
        othersMark.TextWrapping = TextWrapping.NoWrap;
        othersMark.VerticalAlignment = VerticalAlignment.Center;
        othersMark.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        StyleColumnButton(othersButton);
        othersButton.Click += OthersButtonClick;
        othersButton.PreviewMouseLeftButtonDown += OthersButtonPreviewMouseLeftButtonDown;
        MCPAgentsColumnTitle.Apply(othersButton, Localizer.Localized("MCP_Others_dots"), possibleTitles);
        AddRow(CreateRow(Localizer.SetLocalizedText(new TextBlock(), "MCP_Others"), othersMark, othersButton));

        StyleColumnButton(ManualSetupButton);
        MCPAgentsColumnTitle.Apply(ManualSetupButton, Localizer.Localized("MCP_Manual_setup_dots"), possibleTitles);
        Reload();
    }

    /// All titles that may appear on the same button while its width stays the same.
    private static List<string> ColumnTitles()
    {
        // Lists every title a column button can show, always in the same order, because Apply
        // sizes buttons from this list and rebuilds content when its length changes. For example,
        // four main agents give 4 × 3 + 2 = 14 titles.
        var titles = new List<string>();
        foreach (var agent in CodingAgents.Main)
        {
            titles.Add(string.Format(Localizer.Localized("MCP_Add_to_agent"), CodingAgents.Title(agent)));
            titles.Add(string.Format(Localizer.Localized("MCP_Update_in_agent"), CodingAgents.Title(agent)));
            titles.Add(string.Format(Localizer.Localized("MCP_Remove_from_agent"), CodingAgents.Title(agent)));
        }
        titles.Add(Localizer.Localized("MCP_Others_dots"));
        titles.Add(Localizer.Localized("MCP_Manual_setup_dots"));
        return titles;
    }

    /// Gives the buttons of the button column the same height and padding.
    private static void StyleColumnButton(Button button)
    {
        button.Height = 24;
        button.Padding = new Thickness(12, 0, 12, 0);
        button.VerticalAlignment = VerticalAlignment.Center;
    }

    // Text after the symbols, in a smaller font than the rest of the panel.
    private static TextBlock SmallSecondaryText()
    {
        var text = new TextBlock {
            FontSize = SmallFontSize,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        return text;
    }

    private void AddRow(FrameworkElement row)
    {
        // Only rows after the first get the top gap.
        if (RowsPanel.Children.Count > 0)
        {
            row.Margin = new Thickness(0, RowSpacing, 0, 0);
        }

        RowsPanel.Children.Add(row);
    }

    /// 3 columns: `label` on the left, `mark` in the growing middle column and the button on the right.
    private static Grid CreateRow(TextBlock label, FrameworkElement mark, Button button)
    {
        var row = new Grid { Height = RowHeight };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column takes the remaining width, so the mark is trimmed with an ellipsis
        // rather than pushing the button out.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        label.VerticalAlignment = VerticalAlignment.Center;
        label.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
        Grid.SetColumn(label, 0);
        row.Children.Add(label);

        mark.Margin = new Thickness(ItemSpacing, 0, ItemSpacing, 0);
        mark.HorizontalAlignment = HorizontalAlignment.Left;
        mark.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(mark, 1);
        row.Children.Add(mark);

        Grid.SetColumn(button, 2);
        row.Children.Add(button);
        return row;
    }

    private void Reload()
    {
        var change = Setup.CurrentChange;
        var possibleTitles = ColumnTitles();
        var outdatedTooltip = Localizer.Localized("MCP_Agent_outdated_tooltip");

        foreach (var pair in rows)
        {
            var agent = pair.Key;
            var row = pair.Value;
            var entry = Setup.Entry(agent);
            // Only the agent being changed shows the spinner and Adding or Removing; the other
            // rows keep their state.
            var changing = change != null && change.Agent == agent;
            // The symbol is hidden while changing and when the settings are Missing.
            row.Symbol.Visibility = changing || entry == CodingAgentEntry.Missing ? Visibility.Collapsed : Visibility.Visible;
            row.Symbol.Outdated = entry == CodingAgentEntry.Outdated;
            if (changing)
            {
                row.Spinner.Start();
                row.MarkLabel.Text = change.Removing ? Localizer.Localized("MCP_Removing_dots") : Localizer.Localized("MCP_Adding_dots");
            }
            else
            {
                row.Spinner.Stop();
                row.MarkLabel.Text = entry switch {
                    CodingAgentEntry.Outdated => Localizer.Localized("MCP_Outdated"),
                    CodingAgentEntry.Current => Localizer.Localized("MCP_Added"),
                    _ => "",
                };
            }
            row.Mark.ToolTip = entry == CodingAgentEntry.Outdated ? outdatedTooltip : null;

            string title;
            // Current offers removal, which needs only that no change is running; Outdated and
            // Missing offer update or add, which also need canAdd. For example, with canAdd false,
            // a Current row stays enabled while a Missing row is disabled.
            switch (entry)
            {
            case CodingAgentEntry.Current:
                title = string.Format(Localizer.Localized("MCP_Remove_from_agent"), CodingAgents.Title(agent));
                row.Button.IsEnabled = change == null;
                break;
            case CodingAgentEntry.Outdated:
                title = string.Format(Localizer.Localized("MCP_Update_in_agent"), CodingAgents.Title(agent));
                row.Button.IsEnabled = change == null && canAdd;
                break;
            default:
                title = string.Format(Localizer.Localized("MCP_Add_to_agent"), CodingAgents.Title(agent));
                row.Button.IsEnabled = change == null && canAdd;
                break;
            }
            MCPAgentsColumnTitle.Apply(row.Button, title, possibleTitles);
        }

        MCPAgentsColumnTitle.Apply(othersButton, Localizer.Localized("MCP_Others_dots"), possibleTitles);
        MCPAgentsColumnTitle.Apply(ManualSetupButton, Localizer.Localized("MCP_Manual_setup_dots"), possibleTitles);
        // Other agents are grouped by state; Missing ones are not listed in the mark.
        var added = CodingAgents.Others.Where(agent => Setup.Entry(agent) == CodingAgentEntry.Current).Select(agent => CodingAgents.Title(agent)).ToList();
        var outdated = CodingAgents.Others.Where(agent => Setup.Entry(agent) == CodingAgentEntry.Outdated).Select(agent => CodingAgents.Title(agent)).ToList();
        ReloadOthersMark(added, outdated, outdatedTooltip);

        var outcome = Setup.LastOutcome;
        // An outcome replaces the notes until the next add or remove sets it back to null.
        if (outcome != null)
        {
            MessageText.Text = outcome.Message;
            MessageText.SetResourceReference(Control.ForegroundProperty,
                                             outcome.Failed ? "LegacyWarningAccentBrush" : "SecondaryTextBrush");
        }
        else
        {
            var notes = new List<string> { Localizer.Localized("MCP_Agents_note") };
            // At most one extra note is added, and the missing-token note wins over the server
            // note.
            if (!canAdd) notes.Add(Localizer.Localized("MCP_Agents_need_auto_token"));
            else if (!serverEnabled) notes.Add(Localizer.Localized("MCP_Agents_enable_server"));
            MessageText.Text = string.Join(" ", notes);
            // Warning colour only when canAdd is false; the server-disabled note keeps the
            // secondary colour.
            MessageText.SetResourceReference(Control.ForegroundProperty, canAdd ? "SecondaryTextBrush" : "LegacyWarningAccentBrush");
        }

        OthersView.Reload();
    }

    // Added and outdated agents each follow their own symbol; the outdated ones carry a tooltip.
    private void ReloadOthersMark(List<string> added, List<string> outdated, string outdatedTooltip)
    {
        // Rebuilt from scratch on every call.
        othersMark.Inlines.Clear();
        if (added.Count > 0)
        {
            othersMark.Inlines.Add(SymbolInline(outdated: false, new Thickness(0, 0, MarkSpacing, 0)));
            othersMark.Inlines.Add(new Run(JoinList(added)));
        }
        if (outdated.Count > 0)
        {
            // The outdated symbol gets a left gap only when the added list comes before it.
            othersMark.Inlines.Add(SymbolInline(outdated: true, new Thickness(added.Count > 0 ? MarkSpacing : 0, 0, MarkSpacing, 0)));
            othersMark.Inlines.Add(new Run(JoinList(outdated)) { ToolTip = outdatedTooltip });
        }
    }

    private static InlineUIContainer SymbolInline(bool outdated, Thickness margin) =>
        new InlineUIContainer(new MCPAgentsSymbol { Outdated = outdated, Margin = margin })
        {
            BaselineAlignment = BaselineAlignment.Center,
        };

    private static string JoinList(List<string> titles) =>
        string.Join(", ", titles);

    private void AgentButtonClick(object sender, RoutedEventArgs e)
    {
        // Senders that are not buttons tagged with an agent are ignored.
        if (!(sender is Button { Tag: CodingAgent agent })) return;
        // The button removes MelsaVel when its settings are current, and adds or updates them otherwise.
        if (Setup.Entry(agent) == CodingAgentEntry.Current) Setup.Remove(agent);
        else Setup.Add(agent);
    }

    private void ManualSetupButtonClick(object sender, RoutedEventArgs e) =>
        ManualSetupClick?.Invoke(this, e);

    private void MessageTextPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel event is marked handled and raised again on the visual parent, with the same
        // delta, so scrolling over the message moves the enclosing content.
        if (e.Handled || !(sender is DependencyObject messageText)) return;
        e.Handled = true;
        (VisualTreeHelper.GetParent(messageText) as UIElement)?.RaiseEvent(
            new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {
                RoutedEvent = MouseWheelEvent,
                Source = sender,
            });
    }

    // Pressing Others while its popup is open, or just after it closed, should not open it again.
    private void OthersButtonPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        othersPressWhileOpen = OthersPopup.IsOpen ||
            (othersPopupClosedOnce &&
             unchecked(Environment.TickCount - othersPopupClosedAt) < OthersPopupReopenGuardMilliseconds);

    private void OthersButtonClick(object sender, RoutedEventArgs e)
    {
        // The flag is consumed here, so only the click that follows a guarded press is swallowed.
        if (othersPressWhileOpen)
        {
            othersPressWhileOpen = false;
            OthersPopup.IsOpen = false;
            return;
        }

        ShowOthers();
    }

    private void ShowOthers()
    {
        OthersView.Reload();
        OthersPopup.PlacementTarget = othersButton;
        // Right-aligns the popup: with a 120-wide button, the offset is 120 − 382 − 8 = −270, so
        // the popup spans −270 to 112 and ends 8 before the button's right edge.
        OthersPopup.HorizontalOffset = othersButton.ActualWidth - OthersPopupWidth - OthersPopupMargin;
        OthersPopup.VerticalOffset = -OthersPopupMargin / 2;
        OthersPopup.IsOpen = true;
    }

    private void OthersPopupOpened(object sender, EventArgs e)
    {
        // Focus moves into the popup so OthersViewPreviewKeyDown receives Escape.
        OthersView.FocusVisualStyle = null;
        OthersView.Focusable = true;
        _ = OthersView.Focus();
    }

    private void OthersPopupClosed(object sender, EventArgs e)
    {
        // Read by the press handler to apply the reopen guard.
        othersPopupClosedOnce = true;
        othersPopupClosedAt = Environment.TickCount;
    }

    private void OthersViewPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape should close the popup, instead of closing Settings
        if (e.Key == Key.Escape && OthersPopup.IsOpen)
        {
            // Marked handled so the key does not travel on to the surrounding window.
            e.Handled = true;
            OthersPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// The controls Reload changes for one agent row.
    /// </summary>
    private sealed class Row
    {
        public Row(StackPanel mark, MCPAgentsSymbol symbol, TextBlock markLabel, MCPAgentsSpinner spinner, Button button)
        {
            Mark = mark;
            Symbol = symbol;
            MarkLabel = markLabel;
            Spinner = spinner;
            Button = button;
        }

        public StackPanel Mark { get; }
        public MCPAgentsSymbol Symbol { get; }
        public TextBlock MarkLabel { get; }
        public MCPAgentsSpinner Spinner { get; }
        public Button Button { get; }
    }
}

/// The texts shown in one column can be different, but the button width stays the same.
internal static class MCPAgentsColumnTitle
{
    public static void Apply(Button button, string title, IReadOnlyList<string> possibleTitles)
    {
        // The content is rebuilt when it is not a grid or when the number of titles changed. All
        // children share one cell, so the grid takes the width of the widest title, and Hidden
        // (not Collapsed) children keep that space while only the last text shows.
        if (!(button.Content is Grid grid) || grid.Children.Count != possibleTitles.Count + 1)
        {
            grid = new Grid();
            for (var i = 0; i < possibleTitles.Count; i++)
            {
                grid.Children.Add(new TextBlock { Visibility = Visibility.Hidden, HorizontalAlignment = HorizontalAlignment.Center });
            }
            grid.Children.Add(new TextBlock { HorizontalAlignment = HorizontalAlignment.Center });
            button.Content = grid;
        }

        for (var i = 0; i < possibleTitles.Count; i++)
        {
            ((TextBlock)grid.Children[i]).Text = possibleTitles[i];
        }
        ((TextBlock)grid.Children[possibleTitles.Count]).Text = title;
        // The button's content is several text blocks, so its automation name is set to the
        // visible title.
        System.Windows.Automation.AutomationProperties.SetName(button, title);
    }
}
