/*
 * Keeps one AvalonEdit document of timestamped, styled log lines and drives a single log window
 * ("sheet") whose one button moves between Cancel, a disabled cancelling state, and OK. AppendLine
 * and ShowProgress write into the document, and a progress line is replaced by the next write
 * while it is still the last text. BeginSheet must run first: FinishSheet, CancelSheet,
 * ResumeSheet and CloseSheet ignore any window that is not the current sheet. A close either comes
 * from code (Close) or from the user (SheetClosing, then SheetClosed). Both paths clear the sheet
 * and handlers before running the button handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows;
using ICSharpCode.AvalonEdit.Document;

namespace MelsaVel.Source.Windows.Sync;

internal sealed class CommandLogController
{
    /// <summary>
    /// Default width and height of the log window, in WPF device-independent units.
    /// </summary>
    public static readonly Size DefaultSheetSize = new(440, 330);

    /// <summary>
    /// Handed to every window built in BeginSheet and kept between sheets, so a new sheet still
    /// shows text that was logged earlier.
    /// </summary>
    private readonly TextDocument document = new();

    /// <summary>
    /// Style spans keyed by document offset; every insert into or removal from the document is
    /// matched here at the same offset.
    /// </summary>
    private readonly LogLineSpans spans = new();

    private CommandLogWindow? sheet;

    /// <summary>
    /// True: cancelling closes the sheet at once and runs the button handler. False: cancelling
    /// only calls cancelHandler, and the sheet stays open until FinishSheet.
    /// </summary>
    private bool closesOnCancel = true;

    private Action? buttonHandler;

    private Action? cancelHandler;

    /// <summary>
    /// Set by a non-closing cancel, which stops repeat cancel requests until FinishSheet or
    /// ResumeSheet clears it.
    /// </summary>
    private bool isCancelling;

    /// <summary>
    /// Set by FinishSheet; from then on the button and the window's close box close the sheet
    /// instead of cancelling.
    /// </summary>
    private bool isFinished;

    /// <summary>
    /// The styler carries state from line to line; AppendLine replaces it whenever the document is
    /// empty, so a cleared log starts fresh.
    /// </summary>
    private LogLineStyler styler = new(false);

    /// <summary>
    /// Offset and length, newline included, of the current progress line; null when there is none.
    /// </summary>
    private (int Offset, int Length)? progressRange;

    private string sheetTitle = "";

    public CommandLogController()
    {
        // A size limit of 0 keeps no undo history, so a long log does not build up undo entries.
        document.UndoStack.SizeLimit = 0;
    }

    public string Text => document.Text;

    public void ClearLog()
    {
        progressRange = null;
        spans.Clear();
        document.Text = string.Empty;
    }

    public void AppendLine(string text)
    {
        RemoveProgressLine();
        // An empty document means the log was cleared or has just started, so styling restarts
        // from its initial state.
        if (document.TextLength == 0)
            styler = new(false);

        // All lines of one call share one timestamp.
        var stamp = Time();
        var insert = document.TextLength;
        var builder = new StringBuilder();
        // CRLF is turned into LF before splitting, so each line gets its own stamp: "a\r\nb"
        // becomes "[hh:mm:ss] a" and "[hh:mm:ss] b". A trailing newline adds a stamped empty line.
        foreach (var part in text.Replace("\r\n", "\n").Split('\n'))
        {
            var styled = styler.StyleLine(stamp + part);
            // The span offset is where this line will sit once the whole block is inserted by the
            // single Insert below.
            spans.Add(insert + builder.Length, styled);
            builder.Append(styled.Text).Append('\n');
        }

        document.Insert(insert, builder.ToString());
        sheet?.ScrollToEnd();
    }

    public void ShowProgress(string text)
    {
        RemoveProgressLine();
        var styled = styler.StyleLine(Time() + text);
        var insert = document.TextLength;
        var line = styled.Text + "\n";
        spans.Add(insert, styled);
        // Recorded after the span is added so RemoveProgressLine can drop both the span and the
        // text by this range.
        progressRange = (insert, line.Length);
        document.Insert(insert, line);
        sheet?.ScrollToEnd();
    }

    private static string Time() => "[" + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "] ";

    private void RemoveProgressLine()
    {
        if (progressRange is not { } range)
            return;

        progressRange = null;
        // Only a progress line that is still the last text is removed. Otherwise the range is
        // forgotten and the line stays in the log.
        if (range.Offset + range.Length == document.TextLength)
        {
            // Spans are cut first, at the same offset the text is removed from.
            spans.RemoveFrom(range.Offset);
            document.Remove(range.Offset, range.Length);
        }
    }

    public void ShowCheckpoints(IList<string> titles, int current = 0, string? note = null)
    {
        // For example, title "Sync" with note "2 of 3" shows "Sync - 2 of 3"; a null or empty note
        // shows just the title.
        var title = !string.IsNullOrEmpty(note) ? sheetTitle + " - " + note : sheetTitle;
        sheet?.ShowCheckpoints(titles, current, title);
    }

    public void ReachCheckpoint(int index)
    {
        sheet?.ReachCheckpoint(index);
    }

    public void EndCheckpoints(LogCheckpointOutcome outcome)
    {
        sheet?.EndCheckpoints(outcome);
    }

    public CommandLogWindow BeginSheet(string title, Window owner, System.Windows.Size size, IList<string> checkpoints, bool closesOnCancel, Action cancelHandler, Action buttonHandler)
    {
        var window = new CommandLogWindow(this, document, spans, size);
        sheetTitle = title;
        window.ShowTitle(title, checkpoints);
        // These fields are set before ShowCancel, which reads sheet and closesOnCancel to choose
        // the button key.
        this.closesOnCancel = closesOnCancel;
        isCancelling = false;
        isFinished = false;
        sheet = window;
        this.buttonHandler = buttonHandler;
        this.cancelHandler = cancelHandler;
        ShowCancel();
        window.Present(owner);
        return window;
    }

    public void FinishSheet(Window sheet)
    {
        if (!ReferenceEquals(sheet, this.sheet) || this.sheet is null)
            return;

        isCancelling = false;
        isFinished = true;
        // Turns the button into an enabled OK bound to Return. With isFinished set, ButtonAction
        // and SheetClosing now close the sheet.
        this.sheet.SetButton(Localizer.Localized("Sync_log_ok"), true, CommandLogButtonKey.Return);
    }

    public void CancelSheet(Window sheet)
    {
        // No-op for a stale window, after FinishSheet, or while a cancel is already pending.
        if (!ReferenceEquals(sheet, this.sheet) || this.sheet is null || isFinished || isCancelling)
            return;

        if (closesOnCancel)
        {
            Close(this.sheet, runsButtonHandler: true);
            return;
        }

        isCancelling = true;
        // The button is disabled and keeps its current key until FinishSheet or ResumeSheet
        // replaces it.
        this.sheet.SetButton(Localizer.Localized("Sync_cancelling"), false, this.sheet.ButtonKey);
        cancelHandler?.Invoke();
    }

    public void ResumeSheet(Window sheet)
    {
        if (!ReferenceEquals(sheet, this.sheet))
            return;

        isCancelling = false;
        isFinished = false;
        // Puts the sheet back into its running state with the Cancel button.
        ShowCancel();
    }

    public void CloseSheet(Window sheet)
    {
        if (!ReferenceEquals(sheet, this.sheet) || this.sheet is null)
            return;

        Close(this.sheet, runsButtonHandler: false);
    }

    private void ShowCancel()
    {
        // Escape is bound only when cancelling closes the sheet.
        sheet?.SetButton(Localizer.Localized("Sync_log_cancel"), true, closesOnCancel ? CommandLogButtonKey.Escape : CommandLogButtonKey.None);
    }

    private void Close(CommandLogWindow window, bool runsButtonHandler)
    {
        // The sheet is cleared before CloseFromCode, so a Closed event raised by it does not match
        // in SheetClosed, and the handler runs only here.
        sheet = null;
        var handler = buttonHandler;
        buttonHandler = null;
        cancelHandler = null;
        window.CloseFromCode();
        if (runsButtonHandler && handler is not null)
            handler();
    }

    internal void ButtonAction(CommandLogWindow window)
    {
        if (sheet is null || !ReferenceEquals(window, sheet))
            return;

        // While running in non-closing mode the button asks to cancel; once finished, or in
        // closing mode, it closes and runs the button handler.
        if (!closesOnCancel && !isFinished)
            CancelSheet(sheet);
        else
            Close(sheet, runsButtonHandler: true);
    }

    internal void SheetClosing(CommandLogWindow window, CancelEventArgs e)
    {
        if (!ReferenceEquals(window, sheet))
            return;

        if (!closesOnCancel && !isFinished)
        {
            // A user close is refused until the work finishes and is turned into a cancel request
            // instead.
            e.Cancel = true;
            CancelSheet(window);
            return;
        }

        // Tells SheetClosed to run the button handler once the window has actually closed.
        window.RunsButtonHandlerOnClose = true;
    }

    internal void SheetClosed(CommandLogWindow window)
    {
        if (!ReferenceEquals(window, sheet))
            return;

        // Same teardown as Close, for windows closed by the user.
        sheet = null;
        var handler = buttonHandler;
        buttonHandler = null;
        cancelHandler = null;
        if (window.RunsButtonHandlerOnClose && handler is not null)
            handler();
    }
}
