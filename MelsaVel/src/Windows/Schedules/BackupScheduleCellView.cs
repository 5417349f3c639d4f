/*
 * Builds one WPF list cell for a backup schedule as a four-column grid: a trimmed name-and-detail
 * line, a 14-pixel state mark with a spinner drawn over it, an on/off switch, and a run/stop
 * button. The owning row pushes values in through properties and Show, and each setter redraws
 * only its own part through ShowState or ShowRunButton. User actions go back out through the
 * OnToggle, OnRun and OnShowLog callbacks. Clicking the mark opens a BackupIssueView popup built
 * from the state's Issue, with a log button when the issue carries a run ID. The switch is a
 * ToggleButton whose template is parsed once and shared by every switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using MelsaVel.Source.Service.Schedules;

namespace MelsaVel.Source.Windows.Schedules
{
    /// <summary>
    /// A schedule cell for the backup list: the name and detail line, a state mark (spinning while it
    /// runs, a clock while it waits, red when it last failed), the on/off switch and the run button.
    /// </summary>
    internal sealed class BackupScheduleCellView : Grid
    {
        /// <summary>
        /// The kind of mark the state cell draws.
        /// </summary>
        internal enum StateKind
        {
            Normal,
            Running,
            Queued,
            Failed,
            Attention,
        }

        /// <summary>
        /// One TextBlock holds the name run, a separator run and the detail run, so
        /// character-ellipsis trimming cuts the detail before the name.
        /// </summary>
        private readonly TextBlock text = new TextBlock();
        private readonly Run nameRun = new Run();
        private readonly Run detailRun = new Run();
        private readonly Button stateButton = new Button();
        /// <summary>
        /// The spinner shares column 1 with stateButton and is added after it, so it draws on top;
        /// StartSpinner animates its rotation.
        /// </summary>
        private readonly Canvas spinner = new Canvas();
        private readonly RotateTransform spinnerRotation = new RotateTransform();
        private readonly BackupScheduleSwitch toggle = new BackupScheduleSwitch();
        private readonly Button runButton = new Button();
        /// <summary>
        /// The popup currently shown for the mark, or null; its Closed handler clears this only
        /// while it still points to that same popup.
        /// </summary>
        private Popup issuePopup;
        /// <summary>
        /// Environment.TickCount when an issue popup last closed, or null until one has closed;
        /// ShowIssue uses it for its 300 ms guard.
        /// </summary>
        private int? issueClosedAt;
        /// <summary>
        /// Starting at Normal makes the constructor's ShowState call draw no mark and disable the
        /// mark button.
        /// </summary>
        private BackupScheduleRowState state = BackupScheduleRowState.Normal;
        /// <summary>
        /// Kept so ShowRunButton can rebuild the run button's accessible name whenever the command
        /// changes; it stays empty until Show is called.
        /// </summary>
        private string name = "";
        private bool isRunning;

        /// <summary>
        /// Every callback is optional and invoked with ?. so a null one ignores the action;
        /// OnShowLog is read when a popup opens, so replacing it later does not affect an open
        /// popup.
        /// </summary>
        public Action<Guid> OnShowLog { get; set; }
        public Action<bool> OnToggle { get; set; }
        public Action OnRun { get; set; }

        public BackupScheduleCellView()
        {
            // The star column takes the remaining width so the text trims, and the three auto
            // columns size to the mark, the switch and the run button.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            nameRun.FontSize = 13;
            detailRun.FontSize = 11;
            // A resource reference rather than a fixed brush, so the detail colour follows theme
            // resource changes.
            detailRun.SetResourceReference(TextElement.ForegroundProperty, "SecondaryTextBrush");
            text.Inlines.Add(nameRun);
            // An en space at the name's size separates name and detail, so the gap does not shrink
            // with the smaller detail font.
            text.Inlines.Add(new Run("\u2002") { FontSize = 13 });
            text.Inlines.Add(detailRun);
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.TextWrapping = TextWrapping.NoWrap;
            text.VerticalAlignment = VerticalAlignment.Center;
            text.Margin = new Thickness(0, 0, 6, 0);
            Children.Add(text);

            stateButton.Template = ScheduleXaml.PlainButtonTemplate;
            stateButton.Width = 14;
            stateButton.Height = 14;
            stateButton.VerticalAlignment = VerticalAlignment.Center;
            // The mark starts with an arrow cursor; ShowState switches it to a hand only while
            // there is an issue to open.
            stateButton.Focusable = false;
            stateButton.Cursor = Cursors.Arrow;
            stateButton.Click += (_, _) => ShowIssue();
            // A disabled mark has no issue, and ShowState sets its tooltip to null in that case
            // anyway.
            ToolTipService.SetShowOnDisabled(stateButton, false);
            SetColumn(stateButton, 1);
            Children.Add(stateButton);

            spinner.Width = 14;
            spinner.Height = 14;
            spinner.VerticalAlignment = VerticalAlignment.Center;
            // Clicks pass through the spinner to stateButton underneath, which keeps its own
            // enabled state while the spinner shows.
            spinner.IsHitTestVisible = false;
            // A 270° clockwise arc of radius 5.5 around the canvas centre (7,7), running from the
            // top point to the left point.
            var arc = new Path
            {
                Data = Geometry.Parse("M 7,1.5 A 5.5,5.5 0 1 1 1.5,7"),
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            arc.SetResourceReference(Shape.StrokeProperty, "SecondaryTextBrush");
            spinner.Children.Add(arc);
            // Rotating about (0.5, 0.5) turns the canvas about (7,7), the centre of the arc, so it
            // spins in place.
            spinner.RenderTransformOrigin = new Point(0.5, 0.5);
            spinner.RenderTransform = spinnerRotation;
            // StartSpinner compares against this visibility, so the first StartSpinner(false)
            // finds nothing to change.
            spinner.Visibility = Visibility.Collapsed;
            SetColumn(spinner, 1);
            Children.Add(spinner);

            toggle.Margin = new Thickness(6, 0, 0, 0);
            toggle.VerticalAlignment = VerticalAlignment.Center;
            // Click is raised only by user interaction and after the toggle has flipped, so
            // OnToggle receives the new value and setting IsOn from code never calls it.
            toggle.Click += (_, _) => OnToggle?.Invoke(toggle.IsChecked == true);
            SetColumn(toggle, 2);
            Children.Add(toggle);

            runButton.Template = ScheduleXaml.PlainButtonTemplate;
            runButton.Width = 22;
            runButton.Height = 22;
            runButton.Margin = new Thickness(4, 0, 0, 0);
            runButton.VerticalAlignment = VerticalAlignment.Center;
            runButton.Focusable = false;
            runButton.Click += (_, _) => OnRun?.Invoke();
            // IsEnabled also changes when an ancestor is disabled, so the icon and opacity stay in
            // step even without CanRun being set.
            runButton.IsEnabledChanged += (_, _) => ShowRunButton();
            // Unlike the mark, a dimmed run button still shows its command as a tooltip.
            ToolTipService.SetShowOnDisabled(runButton, true);
            SetColumn(runButton, 3);
            Children.Add(runButton);
            // Draws the play icon and an empty mark before any property is set.
            ShowRunButton();
            ShowState();
        }

        /// <summary>
        /// The run button becomes stop while a run is going.
        /// </summary>
        public bool IsRunning
        {
            get => isRunning;
            set
            {
                // There is no equality check, so each set rebuilds the icon and the accessible
                // name.
                isRunning = value;
                ShowRunButton();
            }
        }

        public bool CanRun
        {
            // Reads the button's effective IsEnabled, which can be false because of a disabled
            // ancestor even after CanRun was set to true.
            get => runButton.IsEnabled;
            set
            {
                runButton.IsEnabled = value;
                ShowRunButton();
            }
        }

        public bool IsOn
        {
            // An indeterminate (null) IsChecked reads as off.
            get => toggle.IsChecked == true;
            set => toggle.IsChecked = value;
        }

        public bool CanToggle
        {
            get => toggle.IsEnabled;
            set => toggle.IsEnabled = value;
        }

        public bool ShowsToggle
        {
            get => toggle.Visibility == Visibility.Visible;
            // Hidden rather than Collapsed keeps the switch's space, so the run button stays in
            // the same place whether or not the switch shows.
            set => toggle.Visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public bool IsDimmed
        {
            // Only the text fades; the mark, switch and run button keep their own opacity.
            set => text.Opacity = value ? 0.5 : 1;
        }

        /// <summary>
        /// The cell only draws what the row hands it - a spinner, or a mark with its explanation.
        /// </summary>
        public BackupScheduleRowState State
        {
            get => state;
            set
            {
                // ShowState runs on every set, so a new state without an issue also closes any
                // open popup.
                state = value;
                ShowState();
            }
        }

        /// <summary>
        /// Shows the name and the detail after it. The name is also part of the accessible name of
        /// the switch and the run button.
        /// </summary>
        public void Show(string name, string detail)
        {
            this.name = name;
            nameRun.Text = name;
            detailRun.Text = detail;
            // The switch's accessible name is the localized label format filled with the localized
            // word for enabled and the schedule name.
            AutomationProperties.SetName(toggle, string.Format(Localizer.Localized("Schedule_label_colon"),
                Localizer.Localized("Schedule_enabled"), name));
            // The run button's accessible name also contains the name, so it is rebuilt here.
            ShowRunButton();
        }

        /// <summary>
        /// Which mark a row's state draws.
        /// </summary>
        internal static StateKind KindOf(BackupScheduleRowState state) => state switch
        {
            BackupScheduleRowState.RunningState _ => StateKind.Running,
            BackupScheduleRowState.QueuedState _ => StateKind.Queued,
            BackupScheduleRowState.FailedState _ => StateKind.Failed,
            BackupScheduleRowState.AttentionState _ => StateKind.Attention,
            _ => StateKind.Normal,
        };

        /// <summary>
        /// The explanation behind the mark as a popup. The time guard keeps the click that closed the
        /// popup from opening it again.
        /// </summary>
        private void ShowIssue()
        {
            // Only states with an Issue open anything; the issue deconstructs into the popup's
            // title, its message and an optional run ID.
            if (state.Issue is not { } current) return;
            var (title, message, runID) = current;
            // A click on the mark while its popup is open closes the popup instead of opening a
            // second one.
            if (issuePopup?.IsOpen == true)
            {
                issuePopup.IsOpen = false;
                return;
            }
            // A StaysOpen=false popup closes on the mouse-down of a click outside it, and the
            // Click that follows would reopen it; clicks within 300 ms of a close are dropped. The
            // unchecked subtraction survives TickCount wrapping: closed = int.MaxValue - 100 and
            // now = int.MinValue + 99 give 200.
            if (issueClosedAt is int closed && unchecked(Environment.TickCount - closed) < 300) return;

            // The action captures the popup late, so it exists by the time anyone can invoke it.
            var onShowLog = OnShowLog;
            // Declared before the lambda so the lambda captures the variable, which is assigned
            // once the popup is built below.
            Popup popup = null;
            Action showLog = null;
            // Only an issue with a run ID gets a log action, and BackupIssueView adds its log
            // button only when that action is not null.
            if (runID is Guid id)
            {
                showLog = () =>
                {
                    if (popup != null) popup.IsOpen = false;
                    onShowLog?.Invoke(id);
                };
            }
            var content = new BackupIssueView(title, message, showLog);
            popup = new Popup
            {
                Child = content,
                PlacementTarget = stateButton,
                Placement = PlacementMode.Right,
                StaysOpen = false,
                AllowsTransparency = true,
            };
            // The handlers compare against this popup, because issuePopup may point to a newer
            // popup by the time they run.
            var source = popup;

            // Escape is caught in the preview phase on the focused content and marked handled, so
            // it closes this popup and goes no further.
            content.PreviewKeyDown += (_, args) =>
            {
                if (args.Key != Key.Escape) return;
                args.Handled = true;
                source.IsOpen = false;
            };
            popup.Closed += (_, _) =>
            {
                // Records the close time for the reopen guard, and forgets the popup only if no
                // newer one has replaced it.
                issueClosedAt = Environment.TickCount;
                if (issuePopup == source) issuePopup = null;
            };
            issuePopup = popup;
            popup.IsOpen = true;
            // Focus is moved after opening, once the content sits in the popup's tree, so the
            // Escape handler receives keys.
            content.Focus();
        }

        private void ShowRunButton()
        {
            // Idle and enabled gives a green play icon; running gives a stop icon; idle and
            // disabled gives a plain play icon at 0.4 opacity.
            var runs = !isRunning && runButton.IsEnabled;
            runButton.Content = BackupScheduleMarks.Icon(isRunning ? "stop.fill" : "play.fill",
                15, runs ? "NoticeSuccessColorBrush" : "CommonTextBrush");
            // Opacity follows only IsEnabled, so an enabled button keeps full opacity while it
            // shows stop.
            runButton.Opacity = runButton.IsEnabled ? 1 : 0.4;
            var command = isRunning ? Localizer.Localized("Schedule_stop") : Localizer.Localized("Schedule_run_now");
            runButton.ToolTip = command;
            // The accessible name joins the current command and the schedule name, for example the
            // stop command plus the name while a run is going.
            AutomationProperties.SetName(runButton, string.Format(Localizer.Localized("Schedule_label_colon"),
                command, name));
        }

        /// <summary>
        /// The mark a row's state gets: spinning while it runs, the clock while it waits, red when it
        /// last failed, a warning when it needs attention. The mark is clickable only when the state
        /// has an issue to explain.
        /// </summary>
        private void ShowState()
        {
            switch (KindOf(state))
            {
                case StateKind.Running:
                    // While running, the spinner replaces the icon; every other kind stops the
                    // spinner before setting its own icon.
                    stateButton.Content = null;
                    StartSpinner(true);
                    break;
                case StateKind.Queued:
                    StartSpinner(false);
                    stateButton.Content = BackupScheduleMarks.Icon("clock", 12, "SecondaryTextBrush");
                    break;
                case StateKind.Failed:
                    StartSpinner(false);
                    stateButton.Content = BackupScheduleMarks.Icon("xmark.circle.fill", 12, "LegacyErrorAccentBrush");
                    break;
                case StateKind.Attention:
                    StartSpinner(false);
                    stateButton.Content = BackupScheduleMarks.Icon(
                        "exclamationmark.triangle.fill", 12, "NoticeWarningColorBrush");
                    break;
                default:
                    StartSpinner(false);
                    stateButton.Content = null;
                    break;
            }
            // The mark is enabled only while there is an issue, so ShowIssue can only be reached
            // by a click when an issue exists.
            var has = state.Issue != null;
            stateButton.IsEnabled = has;
            stateButton.Cursor = has ? Cursors.Hand : Cursors.Arrow;
            stateButton.ToolTip = state.Issue is { } issue ? issue.Body : null;
            // The accessible name is the issue heading, or an empty string rather than null when
            // there is none.
            stateButton.SetValue(AutomationProperties.NameProperty, (state.Issue is { } mark ? mark.Heading : null) ?? "");

            // No issue, no open popup.
            if (state.Issue == null && issuePopup != null) issuePopup.IsOpen = false;
        }

        /// <summary>
        /// Spins while shown, and is collapsed and stopped while not, so an idle row pays nothing.
        /// </summary>
        private void StartSpinner(bool shows)
        {
            // Returns when the spinner already has the requested visibility, so repeated ShowState
            // calls in the running state do not restart the rotation from 0°.
            if (shows == (spinner.Visibility == Visibility.Visible)) return;
            spinner.Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
            // One full turn (0° to 360°) every 0.9 s, repeated forever; null removes the
            // animation, and the angle falls back to its base value of 0.
            var spin = shows
                ? new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(0.9)))
                    { RepeatBehavior = RepeatBehavior.Forever }
                : null;
            spinnerRotation.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
    }

    /// <summary>
    /// The popup body that explains an issue: a heading over either the message text or a
    /// formatted document.
    /// </summary>
    internal sealed class BackupIssueView : Border
    {
        /// <summary>
        /// Horizontal inset taken back from the document on both sides through a negative margin of
        /// 5.
        /// </summary>
        private const double DocumentInset = 5;

        /// <summary>
        /// The message under the title, with a button to the run's log when there is one.
        /// </summary>
        public BackupIssueView(string title, string message, Action showLog)
        {
            // Chrome styles this border and returns the heading stack; the message variant caps
            // its width at 280.
            var stack = Chrome(title, 280);
            // A read-only TextBox rather than a TextBlock, so the message can be selected and
            // copied.
            var text = new TextBox
            {
                Text = message,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                Margin = new Thickness(-2, 6, 0, 0),
            };
            text.SetResourceReference(Control.ForegroundProperty, "SecondaryTextBrush");
            stack.Children.Add(text);
            if (showLog != null)
            {
                var button = new Button
                {
                    Content = Localizer.Localized("Schedule_show_log"),
                    FontSize = 11,
                    Padding = new Thickness(8, 1, 8, 1),
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                // The action from ShowIssue closes the popup first and then calls OnShowLog with
                // the run ID.
                button.Click += (_, _) => showLog();
                stack.Children.Add(button);
            }
        }

        public BackupIssueView(string title, FlowDocument text)
        {
            // Here 340 is both the stack's maximum width and the cap passed to FittedWidth.
            var stack = Chrome(title, 340);

            // The document's width is fitted to its widest line, at most 340.
            var body = new RichTextBox
            {
                Document = text,
                IsReadOnly = true,
                Width = FittedWidth(text, 340),
                MaxHeight = 360,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                Margin = new Thickness(-DocumentInset, 6, -DocumentInset, 0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            body.SetResourceReference(Control.ForegroundProperty, "CommonTextBrush");
            stack.Children.Add(body);
        }

        /// <summary>
        /// The width of the widest paragraph, measured in the typeface of its first run, plus 11 and
        /// at most <paramref name="maxWidth"/>; <paramref name="maxWidth"/> when nothing was measured.
        /// A leading bullet on a hanging paragraph is left out of the measure.
        /// </summary>
        private static double FittedWidth(FlowDocument text, double maxWidth)
        {
            // Stays 0 when no paragraph holds a Run, and the return below then falls back to
            // maxWidth.
            var widest = 0.0;
            foreach (var paragraph in text.Blocks.OfType<Paragraph>())
            {
                // Spans are flattened, and LineBreaks become "\n" below, so FormattedText measures
                // each line on its own and Width is that of the widest line.
                var line = Runs(paragraph.Inlines).ToList();
                var first = line.OfType<Run>().FirstOrDefault();
                if (first == null) continue;
                var characters = string.Concat(line.Select(inline => inline is Run run ? run.Text : "\n"));
                // The paragraph's left padding plus margin is added to its measured width and
                // taken off its wrap limit.
                var inset = paragraph.Padding.Left + paragraph.Margin.Left;
                // A hanging paragraph that starts with a bullet and two spaces is measured without
                // those three characters, so "•  Disk full" measures as "Disk full".
                if (paragraph.TextIndent < 0 && characters.StartsWith("•  ", StringComparison.Ordinal))
                    characters = characters.Substring(3);
                var typeface = new Typeface(first.FontFamily, first.FontStyle, first.FontWeight, first.FontStretch);
                var formatted = new FormattedText(characters, System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, typeface, first.FontSize, Brushes.Black, 1.0);
                // Long text wraps at the space left, so no paragraph measures wider than that:
                // maxWidth 340 and inset 20 wrap at 309. Math.Max keeps the limit positive when
                // the inset is larger than the space.
                formatted.MaxTextWidth = Math.Max(1, maxWidth - 11 - inset);
                widest = Math.Max(widest, formatted.Width + inset);
            }
            // A widest line of 201.3 gives Ceiling 202 + 11 = 213; a widest line of 335 gives 346,
            // which is capped to 340.
            return widest <= 0 ? maxWidth : Math.Min(maxWidth, Math.Ceiling(widest) + 11);
        }

        private StackPanel Chrome(string title, double width)
        {
            // Chrome styles the border itself, then replaces its Child with the new stack.
            CornerRadius = new CornerRadius(8);
            BorderThickness = new Thickness(1);
            Padding = new Thickness(18, 16, 18, 16);

            // The larger right and bottom margins leave room for the drop shadow, which falls down
            // and to the right, inside the popup's transparent area.
            Margin = new Thickness(4, 0, 8, 8);

            // Takes focus while it is open, for the Escape key.
            Focusable = true;
            // No dashed focus rectangle appears when the view takes focus for Escape.
            FocusVisualStyle = null;
            SetResourceReference(BackgroundProperty, "ControlBackgroundColorBrush");
            SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
            Effect = new DropShadowEffect { BlurRadius = 10, Opacity = 0.25, ShadowDepth = 2 };

            // MaxWidth bounds both the heading and the body added below it.
            var stack = new StackPanel { MaxWidth = width };
            var heading = new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "CommonTextBrush");
            stack.Children.Add(heading);
            Child = stack;
            return stack;
        }

        /// <summary>
        /// The runs and line breaks of the inlines in document order, with spans flattened.
        /// </summary>
        internal static IEnumerable<Inline> Runs(InlineCollection inlines)
        {
            // Recursion follows the nesting of spans, and inline kinds other than Run, LineBreak
            // and Span are skipped.
            foreach (var inline in inlines)
            {
                if (inline is Span span)
                {
                    foreach (var nested in Runs(span.Inlines)) yield return nested;
                    continue;
                }
                if (inline is Run or LineBreak) yield return inline;
            }
        }
    }

    /// <summary>
    /// The on/off switch of a backup schedule: a pill with a circle at whichever end the state points
    /// to, and a focus ring for the keyboard.
    /// </summary>
    internal sealed class BackupScheduleSwitch : ToggleButton
    {
        /// <summary>
        /// The template is built on first use. The thumb sits at the left until IsChecked is true,
        /// which moves it right and recolours the track. The ring extends 2 units beyond the track
        /// and is coloured only under keyboard focus, and a disabled switch drops to half opacity.
        /// </summary>
        private static ControlTemplate switchTemplate;

        public BackupScheduleSwitch()
        {
            Template = SwitchTemplate;
            Width = 26;
            Height = 15;
            // The template's ring marks keyboard focus, so the default focus rectangle is turned
            // off.
            FocusVisualStyle = null;
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// The template, parsed once and shared by every switch.
        /// </summary>
        private static ControlTemplate SwitchTemplate => switchTemplate ??= ScheduleXaml.Parse<ControlTemplate>(@"
<ControlTemplate TargetType='ToggleButton'>
  <Grid x:Name='Root' Background='Transparent'>
    <Border x:Name='Track' CornerRadius='7.5' Background='{DynamicResource ControlBorderColorBrush}' />
    <Border x:Name='Ring' CornerRadius='9.5' Margin='-2' BorderThickness='1.5' BorderBrush='Transparent' IsHitTestVisible='False' />
    <Ellipse x:Name='Thumb' Width='13' Height='13' Margin='1,0' HorizontalAlignment='Left' VerticalAlignment='Center' Fill='White'>
      <Ellipse.Effect>
        <DropShadowEffect BlurRadius='2' ShadowDepth='0.5' Opacity='0.3' />
      </Ellipse.Effect>
    </Ellipse>
  </Grid>
  <ControlTemplate.Triggers>
    <Trigger Property='IsChecked' Value='True'>
      <Setter TargetName='Track' Property='Background' Value='{DynamicResource ConnectionTreeDropIndicatorBrush}' />
      <Setter TargetName='Thumb' Property='HorizontalAlignment' Value='Right' />
    </Trigger>
    <Trigger Property='IsKeyboardFocused' Value='True'>
      <Setter TargetName='Ring' Property='BorderBrush' Value='{DynamicResource ConnectionTreeDropIndicatorBrush}' />
    </Trigger>
    <Trigger Property='IsEnabled' Value='False'>
      <Setter TargetName='Root' Property='Opacity' Value='0.5' />
    </Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>");
    }
}
