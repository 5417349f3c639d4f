using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
namespace MelsaVel.Source.Windows.Workspace.Control;

/// <summary> Keeps document lines longer than <see cref="LineThreshold"/> characters cheap to
/// render. Only a window of <see cref="SectionLength"/> characters around each caret is laid
/// out as text; the rest of the line is replaced by clickable " … " elements that move the
/// caret into the hidden part when clicked. </summary>
internal sealed class LongLineSectionGenerator : VisualLineElementGenerator, IDisposable {

  /// <summary> Lines with at most this many characters keep the stock rendering. </summary>
  internal const int LineThreshold = 65536;

  /// <summary> Granularity, in columns, at which caret windows are aligned. </summary>
  private const int SectionStep = 4096;

  /// <summary> Number of columns laid out as text around a caret. </summary>
  private const int SectionLength = 8192;

  private readonly TextArea Area;
  private Dictionary<DocumentLine, int[]> PreviousSections = new Dictionary<DocumentLine, int[]>();

  internal LongLineSectionGenerator(TextArea area) {
    Area = area;
    Area.TACaretPositionChanged += CaretChanged;
    Area.DocumentChanged        += DocumentChanged;
  }

  private void DocumentChanged(object sender, EventArgs e) {
    // Stored DocumentLine keys belong to the old document, so they are dropped.
    PreviousSections.Clear();
  }

  /// <summary> Window start (column) for a caret at <paramref name="relativeCaret"/>: aligned
  /// to <see cref="SectionStep"/>, moved back by 2048 columns and clamped so the window
  /// fits inside the line. Lines not above <see cref="LineThreshold"/> always start at 0.
  /// </summary>
  internal static int SectionStart(int lineLength, int relativeCaret) {
    if (lineLength <= LineThreshold) {
      return 0;
    }
    int viewportStart = Math.Max(0, Math.Min(lineLength, relativeCaret));
    // Example: length 100000 and caret at column 10000 give 8192 - 2048 = 6144. Near the end, the
    // lineLength - SectionLength clamp keeps a full 8192-column window. The threshold check above
    // keeps that difference positive.
    return Math.Min(lineLength - SectionLength, Math.Max(0, viewportStart / SectionStep * SectionStep - 2048));
  }

  private void CaretChanged() {
    TextDocument document = Area.Document;
    if (document == null) {
      return;
    }
    // Only lines longer than the threshold are tracked. Window starts are sorted and de-duplicated
    // so SequenceEqual can compare snapshots.
    Dictionary<DocumentLine, int[]> sections = Area.Carets.GroupBy(caret => document.GetLineByOffset(caret.Offset))
      .Where(group => group.Key.Length > LineThreshold)
      .ToDictionary(group => group.Key, group => group.Select(caret => SectionStart(group.Key.Length, caret.Offset - group.Key.Offset)).Distinct().OrderBy(x => x).ToArray());
    Dictionary<DocumentLine, int[]> previousSections = PreviousSections;
    PreviousSections = sections;

    // Only lines whose windows actually changed need redrawing.
    foreach (DocumentLine line in previousSections.Keys.Union(sections.Keys)) {
      // A line removed by an edit can still be a key from before the change. Redrawing it is
      // neither possible nor needed.
      if (line.IsDeleted) {
        continue;
      }
      bool previous = previousSections.TryGetValue(line, out int[] before);
      bool current = sections.TryGetValue(line, out int[] now);
      // A line that gained or lost its long-line carets must be redrawn as well, since its windows
      // appear or vanish.
      if (!previous || !current || !before.SequenceEqual(now)) {
        Area.TextView.Redraw(line, System.Windows.Threading.DispatcherPriority.Normal);
      }
    }
  }

  /// <summary> Document ranges of <paramref name="line"/> that are laid out as text, widened
  /// to the nearest caret positions and with overlapping or adjoining windows merged. </summary>
  private List<(int Start, int End)> VisibleRanges(DocumentLine line) {
    List<(int Start, int End)> ranges = new List<(int Start, int End)>();
    // Distinct: several carets inside one window still get a single section run.
    foreach (int sectionStart in Area.Carets.Select(caret => caret.Offset).Where(offset => offset >= line.Offset && offset <= line.EndOffset).Select(offset => SectionStart(line.Length, offset - line.Offset)).DefaultIfEmpty(0).Distinct().OrderBy(offset => offset)) {
      int start = line.Offset + sectionStart;
      int end = start + Math.Min(SectionLength, line.EndOffset - start);
      if (start > line.Offset) {
        // Widen to a caret stop so the window never starts inside a surrogate pair or combining
        // sequence.
        start = Math.Max(line.Offset, TextUtilities.GetNextCaretPosition(Area.Document, start + 1, LogicalDirection.Backward, CaretPositioningMode.Normal));
      }
      if (end < line.EndOffset) {
        // Likewise end on a caret stop so the last character shown is never split.
        end = Math.Min(line.EndOffset, TextUtilities.GetNextCaretPosition(Area.Document, end - 1, LogicalDirection.Forward, CaretPositioningMode.Normal));
      }

      // A window that overlaps its predecessor, or abuts it, is folded into it.
      if (ranges.Count > 0 && ranges[ranges.Count - 1].End >= start) {
        ranges[ranges.Count - 1] = (ranges[ranges.Count - 1].Start, Math.Max(end, ranges[ranges.Count - 1].End));
      } else {
        ranges.Add((start, end));
      }
    }
    return ranges;
  }

  public override int GetFirstInterestedOffset(int startOffset) {
    DocumentLine line = CurrentContext.VisualLine.LastDocumentLine;
    if (line.Length <= LineThreshold) {
      return -1;
    }
    foreach ((int Start, int End) in VisibleRanges(line)) {
      if (startOffset < Start) {
        return startOffset;
      }
      if (startOffset < End) {
        startOffset = End;
      }
    }
    // Returning an offset inside a hidden gap makes AvalonEdit call ConstructElement there. -1
    // means nothing more on this line needs an element.
    return startOffset < line.EndOffset ? startOffset : -1;
  }

  public override VisualLineElement ConstructElement(int offset) {
    DocumentLine line = CurrentContext.VisualLine.LastDocumentLine;
    if (line.Length <= LineThreshold) {
      return null;
    }
    foreach ((int Start, int End) in VisibleRanges(line)) {
      if (offset < Start) {
        // The element covers everything up to the next window. Clicking it reveals the column just
        // before that window, whose own window then touches the visible text.
        return new Continuation(Area, Start - offset, Start - 1);
      }
      if (offset < End) {
        return null;
      }
    }
    // The tail after the last window is hidden as one element. Clicking it moves the caret to its
    // first hidden column.
    return offset >= line.EndOffset ? null : new Continuation(Area, line.EndOffset - offset, offset);
  }

  public void Dispose() {
    Area.TACaretPositionChanged -= CaretChanged;
    Area.DocumentChanged        -= DocumentChanged;
    // Removing the generator stops the view from calling into this object after disposal.
    Area.TextView.ElementGenerators.Remove(this);
    PreviousSections.Clear();
  }

  /// <summary> A " … " element standing in for a hidden part of a long line. Clicking it
  /// with the left button clears the selection and moves the caret to
  /// <see cref="RevealOffset"/>. </summary>
  private sealed class Continuation : FormattedTextElement {

    private readonly TextArea Area;
    private readonly int RevealOffset;

    internal Continuation(TextArea area, int length, int revealOffset) : base(" … ", length) {
      Area       = area;
      RevealOffset = revealOffset;
    }

    protected internal override void OnQueryCursor(QueryCursorEventArgs e) {
      e.Cursor = Cursors.Hand;
      // Marking the event handled stops the text view from replacing the hand with its own I-beam
      // cursor.
      e.Handled = true;
    }

    protected internal override void OnMouseDown(MouseButtonEventArgs e) {
      if (e.ChangedButton != MouseButton.Left) {
        return;
      }
      Area.ClearSelection();
      Area.DefaultCaret().Offset = RevealOffset;
      Area.DefaultCaret().BringCaretToView();
      // Focus is taken so the moved caret shows and takes keyboard input straight away.
      Area.Focus();
      e.Handled = true;
    }
  }
}
