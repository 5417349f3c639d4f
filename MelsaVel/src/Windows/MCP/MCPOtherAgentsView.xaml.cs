/*
 * Builds one fixed grid row per agent in CodingAgents.Others at construction and keeps each row's
 * symbol, spinner and button in a dictionary keyed by agent. Reload then repaints every row from
 * the Setup's state: the agent's entry kind, the pending change, and whether adding is allowed. A
 * click reads the agent from the button's Tag and asks the setup to remove or add it; the view
 * changes no state itself. The constructor's Reload runs while setup is still null and returns at
 * once, so rows show no state until Reload is called after Setup is assigned.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.MCP;

namespace MelsaVel.Source.Windows.MCP
{
    /// <summary>
    /// The supplementary-agents list: one row per agent.
    /// Display-only -- the buttons defer to <see cref="MCPAgentSetup"/>.
    /// </summary>
    public partial class MCPOtherAgentsView : UserControl
    {
        /// <summary>
        /// The three per-agent controls that Reload updates on each pass.
        /// </summary>
        private sealed class Row
        {
            public Row(MCPAgentsSymbol symbol, MCPAgentsSpinner spinner, Button button)
            {
                Symbol = symbol;
                Spinner = spinner;
                Button = button;
            }
            public MCPAgentsSymbol Symbol { get; }
            public MCPAgentsSpinner Spinner { get; }
            public Button Button { get; }
        }

        private const double RowHeight = 32;
        private const double ItemSpacing = 8;
        /// <summary>
        /// Column 0 is SymbolWidth + ItemSpacing = 24 wide while the symbol shows, and 0 once
        /// SetSymbolShown hides it.
        /// </summary>
        private const double SymbolWidth = 16;

        private readonly Dictionary<CodingAgent, Row> rows = new Dictionary<CodingAgent, Row>();
        private MCPAgentSetup setup;
        /// <summary>
        /// The setter turns null back into this allow-all default, so Reload can call canAdd()
        /// without a null check.
        /// </summary>
        private Func<bool> canAdd = () => true;

        public MCPOtherAgentsView()
        {
            InitializeComponent();
            Build();
        }

        /// <summary>The setup that owns the state and performs the changes.</summary>
        public MCPAgentSetup Setup { get => setup; set => setup = value; }

        /// <summary>Whether Add is permitted; only asked while Add is on offer.</summary>
        public Func<bool> CanAdd { get => canAdd; set => canAdd = value ?? (() => true); }

        /// <summary>
        /// Every title the button can carry, passed alongside the current title on each
        /// MCPAgentsColumnTitle.Apply call.
        /// </summary>
        private static List<string> ButtonTitles() => new List<string>
        {
            Localizer.Localized("Add"),
            Localizer.Localized("MCP_Update"),
            Localizer.Localized("Remove")
        };

        private void Build()
        {
            var titles = ButtonTitles();
            var agents = CodingAgents.Others;

            for (var i = 0; i < agents.Count; i++)
            {
                var agent = agents[i];
                var grid = new Grid { Height = RowHeight };
                // Columns: symbol plus gap, title, an empty star spacer, spinner, button; the
                // spacer pushes the spinner and button to the right edge.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SymbolWidth + ItemSpacing) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var symbol = new MCPAgentsSymbol { HorizontalAlignment = HorizontalAlignment.Left };
                Grid.SetColumn(symbol, 0);
                grid.Children.Add(symbol);

                var text = new TextBlock { Text = CodingAgents.Title(agent), VerticalAlignment = VerticalAlignment.Center };
                text.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);

                var spinner = new MCPAgentsSpinner { Margin = new Thickness(ItemSpacing, 0, 0, 0) };
                Grid.SetColumn(spinner, 3);
                grid.Children.Add(spinner);

                // Tag holds the agent so ButtonClick can recover it without searching the rows
                // dictionary.
                var button = new Button
                {
                    Tag = agent,
                    Height = 24,
                    Padding = new Thickness(12, 0, 12, 0),
                    Margin = new Thickness(ItemSpacing, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                button.Click += ButtonClick;
                MCPAgentsColumnTitle.Apply(button, Localizer.Localized("Add"), titles);
                Grid.SetColumn(button, 4);
                grid.Children.Add(button);

                RowsPanel.Children.Add(grid);
                rows[agent] = new Row(symbol, spinner, button);

                // Hairlines between adjacent rows.
                if (i < agents.Count - 1)
                {
                    var separator = new Border { Height = 1, SnapsToDevicePixels = true };
                    separator.SetResourceReference(Border.BackgroundProperty, "AppSeparatorBrush");
                    RowsPanel.Children.Add(separator);
                }
            }

            Reload();
        }

        /// <summary>
        /// Zeroing column 0 as well as collapsing the symbol lets the title slide to the left edge;
        /// the width change only applies when the parent is the row grid Build created.
        /// </summary>
        private static void SetSymbolShown(MCPAgentsSymbol symbol, bool shown)
        {
            symbol.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            if (symbol.Parent is Grid grid && grid.ColumnDefinitions.Count > 0)
            {
                grid.ColumnDefinitions[0].Width = new GridLength(shown ? SymbolWidth + ItemSpacing : 0);
            }
        }

        public void Reload()
        {
            var state = setup;
            if (state == null) return;

            // While a change is pending, every button is disabled and only the pending agent's
            // spinner runs.
            var pending = state.CurrentChange;
            // Asked once per Reload, so all rows and the message below use the same answer.
            var addAllowed = canAdd();
            var titles = ButtonTitles();
            var outdatedTip = Localizer.Localized("MCP_Agent_outdated_tooltip");

            foreach (var pair in rows)
            {
                var agent = pair.Key;
                var row = pair.Value;
                var entry = state.Entry(agent);
                var isBusy = pending != null && pending.Agent == agent;

                // A Missing entry hides the symbol; Outdated shows it flagged, with the outdated
                // tooltip instead of the added one.
                SetSymbolShown(row.Symbol, entry != CodingAgentEntry.Missing);
                row.Symbol.Outdated = entry == CodingAgentEntry.Outdated;
                row.Symbol.ToolTip = entry == CodingAgentEntry.Outdated ? outdatedTip : Localizer.Localized("MCP_Added");

                if (isBusy) row.Spinner.Start(); else row.Spinner.Stop();

                // Remove is gated only by a pending change, while Update and Add also need
                // addAllowed; an Outdated entry with no pending change and canAdd false shows a
                // disabled Update button.
                if (entry == CodingAgentEntry.Current)
                {
                    row.Button.IsEnabled = pending == null;
                    MCPAgentsColumnTitle.Apply(row.Button, Localizer.Localized("Remove"), titles);
                }
                else if (entry == CodingAgentEntry.Outdated)
                {
                    row.Button.IsEnabled = pending == null && addAllowed;
                    MCPAgentsColumnTitle.Apply(row.Button, Localizer.Localized("MCP_Update"), titles);
                }
                else
                {
                    row.Button.IsEnabled = pending == null && addAllowed;
                    MCPAgentsColumnTitle.Apply(row.Button, Localizer.Localized("Add"), titles);
                }
            }

            // Message priority: the last outcome, in the warning brush when it failed; otherwise
            // the need-token notice when adding is blocked; otherwise hidden.
            var outcome = state.LastOutcome;
            if (outcome != null)
            {
                MessageText.Text = outcome.Message;
                MessageText.SetResourceReference(Control.ForegroundProperty,
                    outcome.Failed ? "LegacyWarningAccentBrush" : "SecondaryTextBrush");
                MessageText.Visibility = Visibility.Visible;
            }
            else if (!addAllowed)
            {
                MessageText.Text = Localizer.Localized("MCP_Agents_need_auto_token");
                MessageText.SetResourceReference(Control.ForegroundProperty, "LegacyWarningAccentBrush");
                MessageText.Visibility = Visibility.Visible;
            }
            else MessageText.Visibility = Visibility.Collapsed;

            // The footer sits 8 below a visible message and 10 below the collapsed one.
            FooterText.Margin = new Thickness(0, MessageText.Visibility == Visibility.Visible ? 8 : 10, 0, 0);
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            if (setup == null) return;
            // Ignores clicks from anything but a button tagged with an agent.
            if (!(sender is Button button) || !(button.Tag is CodingAgent agent)) return;

            // Only a Current entry is removed; Outdated and Missing both go to Add, which is how
            // Update is carried out.
            if (setup.Entry(agent) == CodingAgentEntry.Current) setup.Remove(agent);
            else setup.Add(agent);
        }
    }
}
