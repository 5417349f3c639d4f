/*
 * Shows a floating form on the diagram for defining a single-column foreign key between two
 * tables. The controller raises a request, Open fills the schema, table and column pickers from
 * it, and OK hands the chosen column pair and referential actions back to the controller to
 * validate and commit. Each scope combo drives its table combo through ScopeSelectionChanged and
 * ReloadTableCombo, and the _isLoadingTables flag mutes that link while Open preloads both sides.
 * Every edit reruns UpdateValidationState, which toggles the OK button and the status line. The
 * same instance is reused: Open and Close only swap its state and visibility.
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
using System.Windows.Media.Effects;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Diagram
{
    /// <summary>
    /// Derives from Border so the frame, rounded corners and drop shadow set in the constructor
    /// wrap the form grid directly.
    /// </summary>
    public sealed class DiagramForeignKeyCreatePopover : Border
    {
        private readonly DiagramController _controller;
        private readonly TextBlock _statusText = new TextBlock();
        private readonly ComboBox _childScopeComboBox = new ComboBox();
        private readonly ComboBox _itemComboBox = new ComboBox();
        private readonly TokenField _sourceColumnField = new TokenField();
        private readonly TextBlock _sourceColumnPlaceholder = new TextBlock();
        private readonly ComboBox _refScopeComboBox = new ComboBox();
        private readonly ComboBox _refItemComboBox = new ComboBox();
        private readonly TokenField _targetColumnField = new TokenField();
        private readonly TextBlock _targetColumnPlaceholder = new TextBlock();
        private readonly ComboBox _onUpdateComboBox = new ComboBox();
        private readonly ComboBox _onDeleteComboBox = new ComboBox();
        private readonly Button _deleteButton = new Button();
        private readonly Button _okButton = new Button();
        /// <summary>
        /// The request being edited. It is null while closed, and UpdateValidationState and
        /// OkButtonClick stop early on null.
        /// </summary>
        private DiagramForeignKeyCreateRequestEventArgs _request;
        /// <summary>
        /// True only inside LoadTables, so selection changes raised while both combos are being
        /// filled do not trigger ScopeSelectionChanged reloads.
        /// </summary>
        private bool _isLoadingTables;

        public DiagramForeignKeyCreatePopover(DiagramController controller)
        {
            _controller = controller;
            Width = 520.0;
            Height = 324.0;
            Padding = new Thickness(0);
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(10);
            // Starts hidden; IsOpen reads this visibility, and only Open makes it visible.
            Visibility = Visibility.Collapsed;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            // Lets Open give keyboard focus to the popover itself before moving it to the target
            // column field.
            Focusable = true;
            Effect = new DropShadowEffect
            {
                BlurRadius = 22,
                ShadowDepth = 5,
                Opacity = 0.28,
                Color = Colors.Black
            };
            this.SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
            this.SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");

            Child = BuildLayout();
            KeyDown += PopoverKeyDown;
            // Marks every mouse press inside the popover as handled so it does not bubble on to
            // the elements that contain it.
            MouseDown += (sender, args) => args.Handled = true;
        }

        public bool IsOpen => Visibility == Visibility.Visible;
        /// <summary>
        /// AnchorItem and AnchorSide expose where the popover is attached; both become null once
        /// Close clears the request.
        /// </summary>
        public DiagramCanvasItem AnchorItem => _request?.TargetItem;
        public DiagramConnectionSide? AnchorSide => _request?.TargetSide;

        public void Open(DiagramForeignKeyCreateRequestEventArgs request)
        {
            _request = request;
            Visibility = Visibility.Visible;
            // Both ends are mapped through ResolveCanonicalItem before loading, so the pickers
            // preselect the items the controller resolves for the clicked canvas items.
            var sourceItem = _controller.ResolveCanonicalItem(request.SourceItem.Model.Item);
            var targetItem = _controller.ResolveCanonicalItem(request.TargetItem.Model.Item);
            LoadTables(sourceItem, targetItem);

            _sourceColumnField.ClearTokens();
            _targetColumnField.ClearTokens();
            // Only the source column is prefilled. OriginalName wins when it has non-blank text,
            // otherwise Name is used, and the result is trimmed; a blank result adds no token.
            if (request.SourceColumn != null)
            {
                var sourceColumn = FirstNotEmpty(request.SourceColumn.OriginalName, request.SourceColumn.Name).Trim();
                if (!string.IsNullOrWhiteSpace(sourceColumn))
                {
                    _sourceColumnField.AddToken(sourceColumn);
                }
            }
            UpdateColumnPlaceholders();

            // Both action combos share the controller's list and reset to its first entry on every
            // open.
            _onUpdateComboBox.ItemsSource = DiagramController.ForeignKeyReferentialActions;
            _onDeleteComboBox.ItemsSource = DiagramController.ForeignKeyReferentialActions;
            _onUpdateComboBox.SelectedIndex = 0;
            _onDeleteComboBox.SelectedIndex = 0;

            UpdateValidationState();
            // Focus is deferred through the dispatcher because the popover was collapsed a moment
            // ago and cannot take focus until it is visible. The target field gets focus because
            // the source field may already hold a token from the request.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Focus();
                _targetColumnField.Focus();
            }));
        }

        /// <summary>
        /// Clears all per-request state and detaches the combo item lists so nothing carries into
        /// the next Open; it does not notify the controller.
        /// </summary>
        public void Close()
        {
            _request = null;
            _childScopeComboBox.ItemsSource = null;
            _itemComboBox.ItemsSource = null;
            _refScopeComboBox.ItemsSource = null;
            _refItemComboBox.ItemsSource = null;
            _sourceColumnField.ClearTokens();
            _targetColumnField.ClearTokens();
            _statusText.Text = "";
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Re-applies the resource keys used at construction to the frame, status text, combos,
        /// token fields and placeholders.
        /// </summary>
        public void ReloadTheme()
        {
            this.SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
            this.SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
            _statusText.SetResourceReference(TextBlock.ForegroundProperty, "GridDeletedColorBrush");
            SetComboResources(_childScopeComboBox);
            SetComboResources(_itemComboBox);
            SetTokenFieldResources(_sourceColumnField);
            _sourceColumnPlaceholder.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            SetComboResources(_refScopeComboBox);
            SetComboResources(_refItemComboBox);
            SetTokenFieldResources(_targetColumnField);
            _targetColumnPlaceholder.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            SetComboResources(_onUpdateComboBox);
            SetComboResources(_onDeleteComboBox);
        }

        private Grid BuildLayout()
        {
            var layout = new Grid
            {
                Margin = new Thickness(15)
            };
            // Three columns: 145 wide for right-aligned labels, a 10-wide gap, and the remaining
            // width for the fields.
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labels = BuildLabelColumn();
            Grid.SetColumn(labels, 0);
            layout.Children.Add(labels);

            var fields = BuildFieldColumn();
            Grid.SetColumn(fields, 2);
            layout.Children.Add(fields);

            ConfigureScopeCombo(_childScopeComboBox);
            ConfigureTableCombo(_itemComboBox);
            ConfigureTokenField(_sourceColumnField);
            ConfigureScopeCombo(_refScopeComboBox);
            ConfigureTableCombo(_refItemComboBox);
            ConfigureTokenField(_targetColumnField);
            ConfigureActionCombo(_onUpdateComboBox);
            ConfigureActionCombo(_onDeleteComboBox);

            // Token changes rerun validation, while raw text changes only toggle the placeholders.
            _sourceColumnField.TokenFieldChanged += (sender, args) => UpdateValidationState();
            _sourceColumnField.TextChanged += (sender, args) => UpdateColumnPlaceholders();
            _targetColumnField.TokenFieldChanged += (sender, args) => UpdateValidationState();
            _targetColumnField.TextChanged += (sender, args) => UpdateColumnPlaceholders();
            _onUpdateComboBox.SelectionChanged += (sender, args) => UpdateValidationState();
            _onDeleteComboBox.SelectionChanged += (sender, args) => UpdateValidationState();
            // Each scope combo reloads only the table combo on its own side.
            _childScopeComboBox.SelectionChanged += (sender, args) => ScopeSelectionChanged(_childScopeComboBox, _itemComboBox);
            _refScopeComboBox.SelectionChanged += (sender, args) => ScopeSelectionChanged(_refScopeComboBox, _refItemComboBox);
            _itemComboBox.SelectionChanged += (sender, args) => UpdateValidationState();
            _refItemComboBox.SelectionChanged += (sender, args) => UpdateValidationState();
            return layout;
        }

        private Grid BuildLabelColumn()
        {
            var labels = new Grid();
            // Label tops match the field top margins in BuildFieldColumn (2 against 0, 36 against
            // 36, 94 against 92, and so on), which keeps each label level with its field. Changing
            // one offset means changing its partner as well.
            AddLabel(labels, Localizer.Localized("Table"), 2);
            AddLabel(labels, Localizer.Localized("Columns"), 36);
            AddLabel(labels, Localizer.Localized("Referenced_table"), 94);
            AddLabel(labels, Localizer.Localized("Referenced_columns"), 128);
            AddLabel(labels, Localizer.Localized("On_update"), 188);
            AddLabel(labels, Localizer.Localized("On_delete"), 220);
            return labels;
        }

        /// <summary>
        /// Labels are stacked in one grid cell and positioned only by their top margin, not by
        /// rows.
        /// </summary>
        private void AddLabel(Grid parent, string text, double top)
        {
            var label = new TextBlock
            {
                Text = text,
                Height = 22,
                Margin = new Thickness(0, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                TextAlignment = TextAlignment.Right
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            parent.Children.Add(label);
        }

        /// <summary>
        /// Scope combos take the 130-wide column, then an 8-wide gap, then the table combos fill
        /// the rest. No rows are used; every control is placed by its top margin.
        /// </summary>
        private Grid BuildFieldColumn()
        {
            var fields = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(130) },
                    new ColumnDefinition { Width = new GridLength(8) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            AddField(fields, _childScopeComboBox, 0, 0, 22, 0);
            AddField(fields, _itemComboBox, 2, 0, 22, 0);
            // Token fields are 44 tall and span all three columns. Each placeholder sits 2 below
            // its field's top so it overlays the empty field.
            AddField(fields, _sourceColumnField, 0, 36, 44, 3);
            AddPlaceholder(fields, _sourceColumnPlaceholder, 38);
            AddField(fields, _refScopeComboBox, 0, 92, 22, 0);
            AddField(fields, _refItemComboBox, 2, 92, 22, 0);
            AddField(fields, _targetColumnField, 0, 126, 44, 3);
            AddPlaceholder(fields, _targetColumnPlaceholder, 128);
            AddField(fields, _onUpdateComboBox, 0, 186, 22, 3);
            AddField(fields, _onDeleteComboBox, 0, 218, 22, 3);

            _statusText.FontSize = 12;
            // The right margin of 214 keeps the status line clear of the two 100-wide footer
            // buttons at the right edge.
            _statusText.Margin = new Thickness(0, 244, 214, 0);
            _statusText.TextTrimming = TextTrimming.CharacterEllipsis;
            _statusText.VerticalAlignment = VerticalAlignment.Top;
            _statusText.Visibility = Visibility.Collapsed;
            _statusText.SetResourceReference(TextBlock.ForegroundProperty, "GridDeletedColorBrush");
            Grid.SetColumnSpan(_statusText, 3);
            fields.Children.Add(_statusText);

            ConfigureFooterButton(_okButton, Localizer.Localized("Ok"));
            _okButton.Margin = new Thickness(0, 268, 0, 0);
            _okButton.HorizontalAlignment = HorizontalAlignment.Right;
            _okButton.Click += OkButtonClick;
            AddButton(fields, _okButton);

            ConfigureFooterButton(_deleteButton, Localizer.Localized("Delete"));
            // A right margin of 114 is the OK button's width of 100 plus a 14 gap.
            _deleteButton.Margin = new Thickness(0, 268, 114, 0);
            _deleteButton.HorizontalAlignment = HorizontalAlignment.Right;
            // Delete cancels the pending creation through the controller rather than closing the
            // popover itself.
            _deleteButton.Click += (sender, args) => _controller.CancelDiagramForeignKeyCreate();
            AddButton(fields, _deleteButton);

            return fields;
        }

        /// <summary>
        /// A columnSpan of 0 leaves the default span of one column.
        /// </summary>
        private static void AddField(Panel parent, FrameworkElement field, int column, double top, double height, int columnSpan)
        {
            field.Height = height;
            field.Margin = new Thickness(0, top, 0, 0);
            field.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(field, column);
            if (columnSpan > 0)
            {
                Grid.SetColumnSpan(field, columnSpan);
            }
            parent.Children.Add(field);
        }

        /// <summary>
        /// IsHitTestVisible is false so clicks on the hint pass through to the token field beneath.
        /// UpdateColumnPlaceholders shows the hint only while that field's text is empty.
        /// </summary>
        private static void AddPlaceholder(Panel parent, TextBlock placeholder, double top)
        {
            placeholder.Margin = new Thickness(5, top, 0, 0);
            placeholder.FontSize = 12;
            placeholder.IsHitTestVisible = false;
            placeholder.Text = Localizer.Localized("Column_name_dots");
            placeholder.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            Grid.SetColumnSpan(placeholder, 3);
            parent.Children.Add(placeholder);
        }

        private static void AddButton(Panel parent, Button button)
        {
            button.Width = 100;
            button.Height = 24;
            button.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumnSpan(button, 3);
            parent.Children.Add(button);
        }

        private static void ConfigureScopeCombo(ComboBox comboBox)
        {
            // DisplayMemberPath points at Name, so the combo shows the display text while Value
            // keeps the raw schema.
            comboBox.DisplayMemberPath = nameof(ScopeOption.Name);
            comboBox.HorizontalContentAlignment = HorizontalAlignment.Left;
            SetComboResources(comboBox);
        }

        private static void ConfigureTableCombo(ComboBox comboBox)
        {
            comboBox.DisplayMemberPath = nameof(TableOption.Name);
            comboBox.HorizontalContentAlignment = HorizontalAlignment.Left;
            SetComboResources(comboBox);
        }

        private static void ConfigureTokenField(TokenField tokenField)
        {
            tokenField.FontSize = 12;
            tokenField.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            tokenField.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Each token field starts with a document holding one empty run, which gives the caret
            // a place before any token exists.
            tokenField.Document = new FlowDocument(new Paragraph(new Run()));
            tokenField.SetResourceReference(TokenField.TokenTemplateProperty, "TokenTemplate");
            SetTokenFieldResources(tokenField);
        }

        /// <summary>
        /// Action combos hold plain strings from the controller, so no display path is set.
        /// </summary>
        private static void ConfigureActionCombo(ComboBox comboBox)
        {
            SetComboResources(comboBox);
        }

        private static void SetComboResources(ComboBox comboBox)
        {
            comboBox.SetResourceReference(Control.ForegroundProperty, "CommonTextBrush");
            comboBox.SetResourceReference(Control.BackgroundProperty, "WindowBackgroundSecondaryBrush");
            comboBox.SetResourceReference(Control.BorderBrushProperty, "ControlBorderColorBrush");
        }

        private static void SetTokenFieldResources(TokenField tokenField)
        {
            tokenField.SetResourceReference(Control.BorderBrushProperty, "ControlBorderColorBrush");
            tokenField.SetResourceReference(TextBoxBase.CaretBrushProperty, "ControlForegroundColorBrush");
            tokenField.SetResourceReference(Control.ForegroundProperty, "ControlForegroundColorBrush");
        }

        private static void ConfigureFooterButton(Button button, string text)
        {
            button.Content = text;
        }

        /// <summary>
        /// Decides whether OK is enabled. Incomplete input (no request, a placeholder table, or
        /// zero or several columns on either side) only disables OK and hides the status line, so
        /// no error shows while the form is being filled in. Once both tables and one column per
        /// side are set, the controller decides. Its message is shown only when it is non-blank.
        /// </summary>
        private void UpdateValidationState()
        {
            if (_request == null)
            {
                _okButton.IsEnabled = false;
                return;
            }

            var childItem = SelectedTable(_itemComboBox);
            var referencedItem = SelectedTable(_refItemComboBox);
            if (childItem == null || referencedItem == null)
            {
                _okButton.IsEnabled = false;
                _statusText.Visibility = Visibility.Collapsed;
                return;
            }

            UpdateColumnPlaceholders();
            // Column error strings are discarded here; OkButtonClick is where they are shown.
            if (!TryGetSingleColumn(_sourceColumnField, out var childColumn, out var _) ||
                !TryGetSingleColumn(_targetColumnField, out var referencedColumn, out var _))
            {
                _okButton.IsEnabled = false;
                _statusText.Visibility = Visibility.Collapsed;
                return;
            }

            var updateAction = SelectedAction(_onUpdateComboBox);
            var deleteAction = SelectedAction(_onDeleteComboBox);
            _okButton.IsEnabled = _controller.ValidateDiagramForeignKeyCreate(
                childItem,
                referencedItem,
                childColumn,
                referencedColumn,
                updateAction,
                deleteAction,
                out var message);
            // Example: a false result with a non-blank message disables OK and shows that message.
            // A true result clears and hides the status line.
            _statusText.Text = _okButton.IsEnabled ? "" : message;
            _statusText.Visibility = _okButton.IsEnabled || string.IsNullOrWhiteSpace(message)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Runs the same checks as UpdateValidationState but reports each failure in the status
        /// line, then commits through the controller. It closes only on success; a failure leaves
        /// the popover open with OK disabled until the next edit revalidates.
        /// </summary>
        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            if (_request == null)
            {
                return;
            }

            // Turns any text still being typed into tokens first, so a column name entered without
            // confirming it still counts.
            _sourceColumnField.CommitInProgressToken();
            _targetColumnField.CommitInProgressToken();
            UpdateColumnPlaceholders();

            bool childColumnValid = TryGetSingleColumn(_sourceColumnField, out var sourceColumn, out var sourceError);
            bool referencedColumnValid = TryGetSingleColumn(_targetColumnField, out var targetColumn, out var targetError);
            if (!childColumnValid || !referencedColumnValid)
            {
                // When both sides fail, the source error is the one shown.
                _statusText.Text = string.IsNullOrWhiteSpace(sourceError) ? targetError : sourceError;
                _statusText.Visibility = Visibility.Visible;
                _okButton.IsEnabled = false;
                return;
            }

            var childItem = SelectedTable(_itemComboBox);
            var referencedItem = SelectedTable(_refItemComboBox);
            if (childItem == null || referencedItem == null)
            {
                _statusText.Text = "Invalid foreign key table.";
                _statusText.Visibility = Visibility.Visible;
                _okButton.IsEnabled = false;
                return;
            }

            var updateAction = SelectedAction(_onUpdateComboBox);
            var deleteAction = SelectedAction(_onDeleteComboBox);
            // The controller's own message is shown unchanged when the commit is refused.
            if (!_controller.TryCommitDiagramForeignKeyCreate(
                    childItem,
                    referencedItem,
                    sourceColumn,
                    targetColumn,
                    updateAction,
                    deleteAction,
                    out var errorMessage))
            {
                _statusText.Text = errorMessage;
                _statusText.Visibility = Visibility.Visible;
                _okButton.IsEnabled = false;
                return;
            }

            Close();
        }

        /// <summary>
        /// Escape always cancels through the controller. Return acts only while OK is enabled and
        /// reuses the click handler, so both paths share one commit route.
        /// </summary>
        private void PopoverKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                _controller.CancelDiagramForeignKeyCreate();
                e.Handled = true;
            }
            else if (e.Key == Key.Return && _okButton.IsEnabled)
            {
                OkButtonClick(_okButton, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// Falls back to NO ACTION when nothing is selected or the selection is not a string.
        /// </summary>
        private static string SelectedAction(ComboBox comboBox)
        {
            return comboBox.SelectedItem as string ?? "NO ACTION";
        }

        /// <summary>
        /// Scopes are selected first so ReloadTableCombo can filter each table list by its side's
        /// schema and preselect the requested item. The flag stops the SelectionChanged events
        /// raised along the way from reloading the table combos without that preferred item. Both
        /// scope combos share one list instance.
        /// </summary>
        private void LoadTables(SQLItem sourceItem, SQLItem targetItem)
        {
            _isLoadingTables = true;
            var scopes = BuildScopeOptions(sourceItem, targetItem);
            _childScopeComboBox.ItemsSource = scopes;
            _refScopeComboBox.ItemsSource = scopes;
            SelectScope(_childScopeComboBox, sourceItem.Schema);
            SelectScope(_refScopeComboBox, targetItem.Schema);
            ReloadTableCombo(_itemComboBox, SelectedScope(_childScopeComboBox), sourceItem);
            ReloadTableCombo(_refItemComboBox, SelectedScope(_refScopeComboBox), targetItem);
            _isLoadingTables = false;
        }

        /// <summary>
        /// With schema support, the choices are every known schema plus every table's schema;
        /// otherwise they are only the two items' schemas. The two items' schemas are always added.
        /// Duplicates are dropped ignoring case, and an empty result becomes a single blank scope.
        /// Example: schemas sales and dbo with items in DBO yield dbo and sales, sorted by display
        /// name.
        /// </summary>
        private List<ScopeOption> BuildScopeOptions(SQLItem sourceItem, SQLItem targetItem)
        {
            var values = new List<string>();
            if (_controller.DatabaseSv.database?.HasSchema == true)
            {
                foreach (var schema in _controller.DatabaseSv.Schemas)
                {
                    AddScope(values, schema);
                }

                foreach (var table in _controller.DatabaseSv.Tables)
                {
                    AddScope(values, table.Schema);
                }
            }
            else
            {
                AddScope(values, sourceItem.Schema);
                AddScope(values, targetItem.Schema);
            }

            AddScope(values, sourceItem.Schema);
            AddScope(values, targetItem.Schema);
            // Guarantees at least one option so SelectScope always has one to fall back to.
            if (values.Count == 0)
            {
                values.Add("");
            }

            return values.OrderBy(ScopeDisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(value => new ScopeOption(ScopeDisplayName(value), value))
                .ToList();
        }

        /// <summary>
        /// Treats null as blank and trims; the first casing seen for a name is the one kept.
        /// </summary>
        private static void AddScope(List<string> values, string value)
        {
            var scope = (value ?? "").Trim();
            if (values.Any(existing => string.Equals(existing, scope, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            values.Add(scope);
        }

        /// <summary>
        /// Picks the option whose Value matches the trimmed value ignoring case, or the first
        /// option if none matches.
        /// </summary>
        private void SelectScope(ComboBox comboBox, string value)
        {
            var cleanValue = (value ?? "").Trim();
            comboBox.SelectedItem = (comboBox.ItemsSource as IEnumerable<ScopeOption>)?.FirstOrDefault(option =>
                       string.Equals(option.Value, cleanValue, StringComparison.OrdinalIgnoreCase)) ??
                   comboBox.Items.OfType<ScopeOption>().FirstOrDefault();
        }

        private static ScopeOption SelectedScope(ComboBox comboBox)
        {
            return comboBox.SelectedItem as ScopeOption;
        }

        /// <summary>
        /// A user-driven scope change reloads the table list with no preferred item. The table then
        /// resets to the placeholder, and OK stays disabled until a table is picked.
        /// </summary>
        private void ScopeSelectionChanged(ComboBox scopeComboBox, ComboBox tableComboBox)
        {
            if (_isLoadingTables)
            {
                return;
            }

            ReloadTableCombo(tableComboBox, SelectedScope(scopeComboBox), null);
            UpdateValidationState();
        }

        /// <summary>
        /// The first option is always a placeholder with a null item, which SelectedTable reports
        /// as null. Tables are filtered by scope and sorted by Name but shown by LastName. The
        /// preferred item is matched by schema and name, ignoring case and treating null as blank;
        /// without a match the placeholder is selected. Example: preferred sales.Orders in scope
        /// sales selects the Orders entry.
        /// </summary>
        private void ReloadTableCombo(ComboBox comboBox, ScopeOption scope, SQLItem preferredItem)
        {
            var options = new List<TableOption>
            {
                new TableOption(Localizer.Localized("Select_a_table_dots"), null)
            };

            if (scope != null)
            {
                options.AddRange(_controller.DatabaseSv.Tables
                    .Where(table => IsTableInScope(table, scope.Value))
                    .OrderBy(table => table.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(table => new TableOption(table.LastName, table)));
            }

            comboBox.ItemsSource = options;
            comboBox.SelectedItem = options.FirstOrDefault(option =>
                                option.Item != null &&
                                preferredItem != null &&
                                string.Equals(option.Item.Schema ?? "", preferredItem.Schema ?? "", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(option.Item.Name ?? "", preferredItem.Name ?? "", StringComparison.OrdinalIgnoreCase)) ??
                            options.FirstOrDefault();
        }

        /// <summary>
        /// Without schema support every table counts as in scope, so the single scope lists all
        /// tables.
        /// </summary>
        private bool IsTableInScope(SQLItem table, string scope)
        {
            if (_controller.DatabaseSv.database?.HasSchema != true)
            {
                return true;
            }

            return string.Equals((table.Schema ?? "").Trim(), scope.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static SQLItem SelectedTable(ComboBox comboBox)
        {
            return (comboBox.SelectedItem as TableOption)?.Item;
        }

        /// <summary>
        /// A blank scope value is shown as the localized Default.
        /// </summary>
        private static string ScopeDisplayName(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? Localizer.Localized("Default") : value;
        }

        /// <summary>
        /// Tokens are trimmed, blanks are dropped and duplicates differing only in case are merged
        /// before counting, so exactly one distinct name is required. Example: tokens " Id", "ID"
        /// and " " reduce to "Id" and succeed; "Id" and "Code" fail with the one-pair message. On
        /// failure column stays empty.
        /// </summary>
        private static bool TryGetSingleColumn(TokenField tokenField, out string column, out string error)
        {
            column = "";
            error = "";
            var columns = tokenField.GetTokens()
                .Select(token => token.Trim())
                .Where(token => !string.IsNullOrWhiteSpace(token))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (columns.Count == 0)
            {
                error = "Select both foreign key columns.";
                return false;
            }
            if (columns.Count > 1)
            {
                error = "Diagram foreign key creation supports one column pair at a time.";
                return false;
            }

            column = columns[0];
            return true;
        }

        /// <summary>
        /// Each placeholder shows only while its field's Text is null or empty.
        /// </summary>
        private void UpdateColumnPlaceholders()
        {
            _sourceColumnPlaceholder.Visibility = string.IsNullOrEmpty(_sourceColumnField.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            _targetColumnPlaceholder.Visibility = string.IsNullOrEmpty(_targetColumnField.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns lhs unless it is null or whitespace; otherwise returns rhs, with null mapped to
        /// an empty string.
        /// </summary>
        private static string FirstNotEmpty(string lhs, string rhs)
        {
            return string.IsNullOrWhiteSpace(lhs) ? rhs ?? "" : lhs;
        }

        /// <summary>
        /// Table combo entry: the shown Name and the table it stands for, with a null Item for the
        /// placeholder.
        /// </summary>
        private sealed class TableOption
        {
            public TableOption(string name, SQLItem item)
            {
                Name = name;
                Item = item;
            }

            public string Name { get; }
            public SQLItem Item { get; }
        }

        /// <summary>
        /// Scope combo entry: the display Name, where blank shows as Default, and the trimmed
        /// schema Value that the tables are filtered by.
        /// </summary>
        private sealed class ScopeOption
        {
            public ScopeOption(string name, string value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; }
            public string Value { get; }
        }
    }
}
