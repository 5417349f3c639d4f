/*
 * Provides WPF input controls for editing backup schedules: time and date fields with a ▲▼
 * stepper, a row of toggle segments, and a keep-count field where empty means All. The abstract
 * stepper field owns the TextBox and stepper. Its subclasses supply formatting, parsing and
 * per-part stepping. Typed text is committed on Return or focus loss before any step, so an arrow
 * press acts on what the user just typed. Each control reports accepted edits through its Changed
 * callback, and its IsEnabled is mirrored onto its inner controls.
 */
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Schedules;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace MelsaVel.Source.Windows.Schedules;

// ===============================================================================================
// A text field with a ▲▼ stepper. The arrows (or the Up/Down keys) step the part under the
// caret; text that doesn't parse is reverted.
// ===============================================================================================
abstract class BackupStepperField : StackPanel
{
  protected readonly TextBox Field = new() { Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
  private readonly BackupStepper stepper = new();

  protected BackupStepperField(double width)
  {
    Orientation = Orientation.Horizontal;
    VerticalAlignment = VerticalAlignment.Center;
    Field.Width = width;
    Children.Add(Field);
    Children.Add(stepper);
    // Commit runs first so pending typed text is parsed before stepping. Without it, the step
    // would apply to the old value and overwrite the typed text.
    stepper.Stepped += step => { Commit(); Step(PartAt(Field.CaretIndex), step); };
    Field.PreviewKeyDown += (_, e) =>
    {
      if (e.Key == Key.Up || e.Key == Key.Down)
      {
        // Marking the key handled stops the TextBox from also moving the caret.
        e.Handled = true;
        Commit();
        var caret = Field.CaretIndex;
        Step(PartAt(caret), e.Key == Key.Up ? 1 : -1);
        // The caret is restored but clamped, because reformatting can shorten the text: stepping
        // 12:05 PM up gives 1:05 PM, one character shorter.
        Field.CaretIndex = Math.Min(caret, Field.Text.Length);
      }
      else if (e.Key == Key.Return) Commit();
    };
    Field.LostKeyboardFocus += (_, _) => Commit();
    // Enabling or disabling the panel is mirrored onto both child controls.
    IsEnabledChanged += (_, _) => Field.IsEnabled = stepper.IsEnabled = IsEnabled;
  }

  protected abstract string Text();
  protected abstract bool Parse(string text);
  protected abstract void StepPart(int part, int step);

  /// <summary>The accessible name of the field.</summary>
  public string AccessibleName { set => AutomationProperties.SetName(Field, value); }

  public Action Changed { get; set; }

  /// <summary>
  /// Counts runs of letters or digits and returns the index of the last run that starts at or
  /// before index. For "9:05 AM", runs start at 0, 2 and 5: caret 3 gives part 1 (minutes), caret 0
  /// gives 0, caret 7 gives 2. Empty text gives 0.
  /// </summary>
  protected int PartAt(int index)
  {
    string text = Field.Text;
    int part = 0, count = 0;
    for (int i = 0; i < text.Length; i++)
      if (char.IsLetterOrDigit(text[i]) && (i == 0 || !char.IsLetterOrDigit(text[i - 1])))
      {
        if (i <= index) part = count;
        count++;
      }
    return part;
  }

  private void Commit()
  {
    // Unedited text is a no-op, so moving focus away without typing raises no Changed.
    if (Field.Text == Text()) return;
    // A successful parse is rewritten in canonical form and reported. A failed parse is reverted
    // to the current value and not reported.
    if (Parse(Field.Text)) { Field.Text = Text(); Changed?.Invoke(); }
    else Field.Text = Text();
  }

  private void Step(int part, int step)
  {
    // Changed is raised after every step, even when StepPart left the value as it was.
    StepPart(part, step);
    Field.Text = Text();
    Changed?.Invoke();
  }

  protected void Refresh() => Field.Text = Text();
}

sealed class BackupTimeField : BackupStepperField
{
  private static System.Globalization.CultureInfo TimeCulture => BackupScheduleText.TimeLocale;

  // Accepted 12- and 24-hour spellings.
  private static readonly string[] Formats = ["h:mm tt", "h:mmtt", "h:mm t", "hh:mm tt",
                                              "H:mm", "HH:mm", "h tt", "htt", "%H"];

  public int Hour { get; private set; }
  public int Minute { get; private set; }

  public BackupTimeField() : base(84) => Refresh();

  public void SetTime(int hour, int minute)
  {
    // Out-of-range input is clamped rather than rejected: SetTime(25, -3) gives 23:00.
    Hour = Math.Max(0, Math.Min(23, hour));
    Minute = Math.Max(0, Math.Min(59, minute));
    Refresh();
  }

  /// <summary>
  /// The fixed date only carries the hour and minute into the formatter, and the same culture is
  /// used for parsing.
  /// </summary>
  protected override string Text() =>
    new DateTime(2001, 1, 1, Hour, Minute, 0).ToString("h:mm tt", TimeCulture);

  protected override bool Parse(string text)
  {
    // Input is trimmed and upper-cased before matching. The bare "%H" format lets "14" alone parse
    // as 14:00; the % is needed because "H" alone is not a valid custom format.
    if (DateTime.TryParseExact(text.Trim().ToUpperInvariant(), Formats, TimeCulture,
                               System.Globalization.DateTimeStyles.AllowWhiteSpaces, out DateTime value))
    { (Hour, Minute) = (value.Hour, value.Minute); return true; }
    return false;
  }

  protected override void StepPart(int part, int step)
  {
    switch (part)
    {
      // Adding 24 before the modulo keeps a backward step from going negative: hour 0 with step -1
      // gives (0 - 1 + 24) % 24 = 23.
      case 0: Hour = (Hour + step + 24) % 24; break;
      case 1: Minute = (Minute + step + 60) % 60; break;
      // Any part after the minutes flips 12 hours whatever the step's sign, so 9 becomes 21 and 21
      // becomes 9.
      default: Hour = (Hour + 12) % 24; break;  // the AM/PM part flips half a day
    }
  }
}

sealed class BackupDateField : BackupStepperField
{
  /// <summary>
  /// Starts at today's date with no time part.
  /// </summary>
  public DateTime Date { get; private set; } = DateTime.Today;

  public BackupDateField() : base(110) => Refresh();

  public void SetDate(DateTime date) { Date = date.Date; Refresh(); }

  /// <summary>
  /// Formatting and parsing both use the current culture's short date, so a value round-trips.
  /// </summary>
  protected override string Text() => Date.ToString("d", System.Globalization.CultureInfo.CurrentCulture);

  protected override bool Parse(string text)
  {
    if (DateTime.TryParse(text, System.Globalization.CultureInfo.CurrentCulture,
                          System.Globalization.DateTimeStyles.AllowWhiteSpaces, out DateTime value))
    { Date = value.Date; return true; }
    return false;
  }

  protected override void StepPart(int part, int step)
  {
    // Reduces the short date pattern to the order of its d, M and y runs, collapsing adjacent
    // repeats: "M/d/yyyy" gives "Mdy", "dd.MM.yyyy" gives "dMy". Index part then matches PartAt's
    // run count, because date separators are not letters or digits.
    string order = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern
      .Where(c => c is 'd' or 'M' or 'y').Aggregate("", (s, c) => s.Length > 0 && s[s.Length - 1] == c ? s : s + c);
    // A part beyond the pattern's components steps days.
    char component = part < order.Length ? order[part] : 'd';
    try
    {
      // AddMonths clamps to the month's last day, so January 31 plus one month lands on the last
      // day of February.
      Date = component switch
      {
        'M' => Date.AddMonths(step),
        'y' => Date.AddYears(step),
        _ => Date.AddDays(step),
      };
    }
    catch (ArgumentOutOfRangeException) { /* Out of range stays put. */ }
  }
}

// ===============================================================================================
// A connected segmented control. Single (selects one) keeps exactly the clicked segment
// selected; multi toggles independent segments.
// ===============================================================================================
sealed class BackupSegmentedControl : Border
{
  /// <summary>
  /// Shared by every instance and parsed from XAML once, on first use.
  /// </summary>
  private static Style segmentStyle;
  private readonly StackPanel stack = new() { Orientation = Orientation.Horizontal };
  private readonly System.Collections.Generic.List<System.Windows.Controls.Primitives.ToggleButton> segments = new();
  private readonly bool selectsOne;

  public BackupSegmentedControl(System.Collections.Generic.IEnumerable<string> labels, bool selectsOne,
                                double segmentWidth = double.NaN)
  {
    this.selectsOne = selectsOne;
    CornerRadius = new CornerRadius(6);
    BorderThickness = new Thickness(1);
    Padding = new Thickness(2);
    VerticalAlignment = VerticalAlignment.Center;
    SetResourceReference(BorderBrushProperty, "ControlBorderColorBrush");
    SetResourceReference(BackgroundProperty, "ControlBackgroundColorBrush");
    foreach (string label in labels)
    {
      var segment = new System.Windows.Controls.Primitives.ToggleButton
      {
        Content = label,
        Style = SegmentStyle(),
        Height = 20,
        Padding = new Thickness(8, 0, 8, 0),
        MinWidth = double.IsNaN(segmentWidth) ? 0 : segmentWidth,
      };
      // Each click handler captures its own copy of the segment's index.
      int index = segments.Count;
      // The ToggleButton has already toggled itself by the time Click fires. In single mode Select
      // then re-checks only the clicked segment, so clicking the selected one leaves it selected.
      // Changed is raised in both modes.
      segment.Click += (_, _) => { if (this.selectsOne) Select(index); Changed?.Invoke(); };
      segments.Add(segment);
      stack.Children.Add(segment);
    }
    Child = stack;
    // Disabled controls are dimmed as a whole.
    IsEnabledChanged += (_, _) => Opacity = IsEnabled ? 1 : 0.6;
  }

  public int Count => segments.Count;

  /// <summary>
  /// Out-of-range indexes and a null IsChecked both count as unselected.
  /// </summary>
  public bool IsSelected(int index) => index >= 0 && index < segments.Count && (segments[index].IsChecked ?? false);

  public void SetSelected(int index, bool isSelected)
  {
    if (index >= 0 && index < segments.Count) segments[index].IsChecked = isSelected;
  }

  /// <summary>The selected segment's index, or -1 if none is selected.</summary>
  public int SelectedIndex => segments.FindIndex(segment => segment.IsChecked ?? false);

  public void Select(int index)
  {
    // An index outside the range unchecks every segment, e.g. Select(-1).
    for (int i = 0; i < segments.Count; i++) segments[i].IsChecked = i == index;
  }

  public Action Changed { get; set; }

  public void SetToolTip(int index, string text)
  {
    if (index < 0 || index >= segments.Count) return;
    segments[index].ToolTip = text;
    AutomationProperties.SetName(segments[index], text);  // the accessibility label
  }

  /// <summary>
  /// Brushes are DynamicResource references, so they follow resource changes at runtime. The hover
  /// and focus highlights apply only to unchecked segments, so the selected background always
  /// shows.
  /// </summary>
  private static Style SegmentStyle() => segmentStyle ??= (Style)XamlReader.Parse("""
    <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
           xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ToggleButton">
        <Setter Property="Foreground" Value="{DynamicResource CommonTextBrush}" />
        <Setter Property="FontSize" Value="12" />
        <Setter Property="Cursor" Value="Hand" />
        <Setter Property="FocusVisualStyle" Value="{x:Null}" />
        <Setter Property="Template">
            <Setter.Value>
                <ControlTemplate TargetType="ToggleButton">
                    <Border x:Name="Bd" Background="Transparent" CornerRadius="4" Padding="{TemplateBinding Padding}">
                        <ContentPresenter x:Name="Content" HorizontalAlignment="Center" VerticalAlignment="Center" />
                    </Border>
                    <ControlTemplate.Triggers>
                        <MultiTrigger>
                            <MultiTrigger.Conditions>
                                <Condition Property="IsMouseOver" Value="True" />
                                <Condition Property="IsChecked" Value="False" />
                            </MultiTrigger.Conditions>
                            <Setter TargetName="Bd" Property="Background" Value="{DynamicResource AppPreferencesCategoryHoverBackgroundBrush}" />
                        </MultiTrigger>
                        <MultiTrigger>
                            <MultiTrigger.Conditions>
                                <Condition Property="IsKeyboardFocused" Value="True" />
                                <Condition Property="IsChecked" Value="False" />
                            </MultiTrigger.Conditions>
                            <Setter TargetName="Bd" Property="Background" Value="{DynamicResource AppPreferencesCategoryHoverBackgroundBrush}" />
                        </MultiTrigger>
                        <Trigger Property="IsChecked" Value="True">
                            <Setter TargetName="Bd" Property="Background" Value="{DynamicResource AppSegmentSelectedBackgroundBrush}" />
                        </Trigger>
                        <Trigger Property="IsEnabled" Value="False">
                            <Setter TargetName="Content" Property="Opacity" Value="0.5" />
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>
    """);
}

// ===============================================================================================
// The keep field: a typed count with a ▲▼ stepper; an empty field means All.
// ===============================================================================================
sealed class BackupKeepField : StackPanel
{
  private readonly TextBox textField = new() { Width = 60, Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
  private readonly BackupStepper stepper = new();
  /// <summary>
  /// A null count means All.
  /// </summary>
  private int? count;

  public BackupKeepField(string unit, string accessibleName)
  {
    Orientation = Orientation.Horizontal;
    VerticalAlignment = VerticalAlignment.Center;
    TextBoxHooks.SetPlaceholder(textField, Localizer.Localized("All"));
    AutomationProperties.SetName(textField, accessibleName);
    AutomationProperties.SetName(stepper, accessibleName);
    Children.Add(textField);
    Children.Add(stepper);
    var label = BackupFormLayout.Unit(unit);
    label.Margin = new Thickness(6, 0, 0, 0);
    Children.Add(label);
    textField.LostKeyboardFocus += (_, _) => Commit();
    textField.PreviewKeyDown += (_, e) => { if (e.Key == Key.Return) Commit(); };
    // ▲/▼ toggle between All (nil) and 1 over an empty field, else step by 1.
    stepper.Stepped += step =>
    {
      // The typed text is preferred over the stored count, so an uncommitted entry is stepped
      // from. Text that does not parse falls back to the count, or 0 when it is All.
      int current = int.TryParse(textField.Text.Trim(), out int typed) ? typed : count ?? 0;
      // The result is clamped to 0 to 999: typed "1000" with step +1 gives 999. From 1, a step of
      // -1 gives 0, which becomes All.
      int next = Math.Max(0, Math.Min(999, current + step));
      Take(next > 0 ? next : null);
    };
    IsEnabledChanged += (_, _) => textField.IsEnabled = stepper.IsEnabled = IsEnabled;
  }

  public Action<int?> Changed { get; set; }

  public int? Value
  {
    get => count;
    // Setting Value only updates the field. Changed is raised by Take alone.
    set { count = value; textField.Text = value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""; }
  }

  public bool IsEditing => textField.IsKeyboardFocusWithin;

  private void Commit()
  {
    // Empty, non-numeric, zero and negative input all become All: "0" and "-5" both give null.
    int? next = int.TryParse(textField.Text.Trim(), out int typed) && typed > 0 ? typed : null;
    // Returns only when both the value and the shown text are already canonical. For example, " 5"
    // with a count of 5 still proceeds, so the text is rewritten to "5" and Changed is raised.
    if (next == count && textField.Text == (count?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""))
      return;
    Take(next);
  }

  /// <summary>
  /// The value is stored and shown before listeners are notified, so Changed handlers read the new
  /// Value.
  /// </summary>
  private void Take(int? next) { Value = next; Changed?.Invoke(next); }
}
