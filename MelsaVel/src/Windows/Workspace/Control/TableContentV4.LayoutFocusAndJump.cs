/*
 * Supplies layout, colour, lifecycle and jump support for the native-hosted grid. ResolvePalette
 * builds and caches a colour set from theme keys, WPF resources and fixed fallbacks.
 * RebuildColumnLayout and AutoFitColumn work out column widths from fixed settings, cached user
 * widths or sampled text measurement, then push them to ColumnLayout and NativeHost. OnLoaded and
 * OnUnloaded pair up the window hooks, theme and settings subscriptions. Editor focus is restored
 * after window reactivation through a pending flag and an incrementing request counter, so stale
 * callbacks drop out. The jump members capture and restore selection and scroll state, move to
 * cells and replace matched text through the paste pipeline.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.DynamoDB;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using Color = System.Drawing.Color;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public sealed partial class TableContentV4 : Grid, PluginDelegate
    {
        /// <summary>
        /// Returns the cached Palette, building it only when the field is null; OnLoaded nulls it
        /// so the next call reads the current theme. Each constructor argument is positional, so
        /// its order must match TableContentV4Palette. There are four kinds of source.
        /// ResourceColor reads only a WPF resource. ThemeResourceColor prefers a theme key, then a
        /// resource, then a constant. BrushColor over GetThemeColorFor reads the app theme setting
        /// directly. OptionalThemeResourceColor yields null when the theme defines nothing.
        /// </summary>
        internal TableContentV4Palette ResolvePalette()
        {
            if (Palette != null)
            {
                return Palette;
            }
            Palette = new TableContentV4Palette(
                ThemeResourceColor(ColorKeys.AppContentBackground, "WindowBackgroundBrush", Color.White),
                ResourceColor("DataGridRowBackgroundColorBrush", Color.White),
                ResourceColor("DataGridAlternatingRowBackgroundColorBrush", Color.FromArgb(248, 248, 248)),
                ResourceColor("AppGridRowHeaderBackgroundBrush", Color.FromArgb(245, 245, 245)),
                ResourceColor("AppGridHeaderBackgroundBrush", Color.FromArgb(245, 245, 245)),
                ResourceColor("AppGridHeaderHoverBackgroundBrush", Color.FromArgb(235, 235, 235)),
                ResourceColor("DataGridHeaderBorderBrush", Color.FromArgb(205, 205, 205)),
                ResourceColor("DataGridHeaderBorderBrush", Color.FromArgb(205, 205, 205)),
                ResourceColor("CommonTextBrush", Color.Black),
                ThemeResourceColor(ColorKeys.GridHeaderText, "CommonTextBrush", Color.Black),
                ThemeResourceColor(ColorKeys.GridPlaceholderText, "GridPlaceholderTextBrush", Color.Gray),
                ResourceColor("IconBrush", Color.Gray),
                ThemeResourceColor(ColorKeys.GridAccessoryForeground, "SecondaryTextBrush", Color.Gray),
                ThemeResourceColor(ColorKeys.GridAccessoryForeground, "DataGridRowSelectedForegroundBrush", Color.White),
                ThemeResourceColor(ColorKeys.GridRowHeaderForeground, "IconBrush", Color.Gray),
                ResourceColor("DataGridRowSelectedBrush", Color.FromArgb(0, 59, 94)),
                ResourceColor("DataGridRowSelectedForegroundBrush", Color.White),
                ResourceColor("ScrollBarBackgroundBrush", Color.FromArgb(32, 32, 32)),
                ResourceColor("ScrollBarForegroundBrush", Color.Gray),
                ResourceColor("ScrollBarHoverForegroundBrush", Color.LightGray),
                ResourceColor("ScrollBarDisabledForegroundBrush", Color.Gray),
                ResourceColor("OverlayScrollBarThumbBrush", Color.FromArgb(158, 255, 255, 255)),
                ResourceColor("OverlayScrollBarTrackBrush", Color.FromArgb(18, 255, 255, 255)),
                BrushColor(AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridCellSelectionBorder), Color.Red),
                BrushColor(AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.ContentInsertedBackground), Color.FromArgb(28, 72, 52)),
                BrushColor(AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.ContentDeletedRowBackground), Color.FromArgb(92, 45, 45)),
                BrushColor(AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.ContentModifiedBackground), Color.FromArgb(80, 68, 30)),
                BrushColor(AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridDropdownText), Color.Black),
                BrushColor(AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridDateTimeText), Color.Black),
                BrushColor(AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridNumberText), Color.Black),
                BrushColor(AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridText), Color.Black),
                BrushColor(ColorUtils.GetResource("GridRowOtherColorBrush"), Color.Black),
                BrushColor(AppDelegate.AppSetting.GetThemeColorFor(ColorKeys.GridRowHeaderForeground), Color.Gray),
                ThemeResourceColor(ColorKeys.GridInactiveSelectionText, "DataGridRowSelectedForegroundBrush", Color.White),
                OptionalThemeResourceColor(ColorKeys.GridLinkText),
                OptionalThemeResourceColor(ColorKeys.GridIconCellText),
                ThemeResourceColor(ColorKeys.GridCellSelectionBackground, "GridCellSelectionBackgroundDefaultBrush",
                    Color.FromArgb(0, 119, 174)));
            // Stored before returning, so later calls skip every resource lookup until Palette is
            // cleared.
            return Palette;
        }

        /// <summary>
        /// TryFindResource searches upward from this element; a missing key or a non-solid brush
        /// both end in the given fallback.
        /// </summary>
        private Color ResourceColor(string key, Color fallback)
        {
            return BrushColor(TryFindResource(key) as Brush, fallback);
        }

        /// <summary>
        /// A null result lets the palette tell that the theme set no colour, as opposed to
        /// supplying a default. A defined but non-solid brush becomes black here, not null.
        /// </summary>
        private static Color? OptionalThemeResourceColor(ColorKeys key)
        {
            Brush brush;
            return TPApplicationTheme.TryGetBrush(key, out brush) ? BrushColor(brush, Color.Black) : (Color?)null;
        }

        /// <summary>
        /// The fallback brush comes from the named resource, or is built from the constant when
        /// that resource is missing. GetBrushOrFallback returns it when the theme lacks the key. If
        /// the final brush is not solid, the constant fallback is used instead.
        /// </summary>
        private Color ThemeResourceColor(ColorKeys key, string fallbackResource, Color fallback)
        {
            Brush fallbackBrush = TryFindResource(fallbackResource) as Brush
                ?? new SolidColorBrush(System.Windows.Media.Color.FromArgb(fallback.A, fallback.R, fallback.G, fallback.B));
            return BrushColor(TPApplicationTheme.GetBrushOrFallback(key, fallbackBrush), fallback);
        }

        /// <summary>
        /// Copies A, R, G and B one by one from the WPF colour into a System.Drawing colour, so
        /// alpha is kept. Null, gradient and image brushes all fail the cast and return the
        /// fallback.
        /// </summary>
        private static Color BrushColor(Brush brush, Color fallback)
        {
            SolidColorBrush solidBrush = brush as SolidColorBrush;
            return solidBrush == null ? fallback : Color.FromArgb(solidBrush.Color.A, solidBrush.Color.R,
                solidBrush.Color.G, solidBrush.Color.B);
        }

        /// <summary>
        /// Builds exactly one width per column, in column order, and replaces the whole layout with
        /// them. With a fixed header width, every column takes that width, rounded up and never
        /// below 24. Otherwise a cached absolute width is clamped to 24–1500. Any column without
        /// one is measured from sampled cells.
        /// </summary>
        internal void RebuildColumnLayout()
        {
            List<int> widths = new List<int>(ResColumns.Count);
            // Counts only the columns that will be measured, which are those lacking an absolute
            // cached width. It stays zero in fixed mode, so no sampling happens.
            int minimumRequiredCellMeasurements = IsFixedHeaderWidth ? 0 :
                ResColumns.Count(column =>
                {
                    DataGridLength cached;
                    return !CachedColumnSize.TryGetValue(ColumnCacheKey(column), out cached) || !cached.IsAbsolute;
                });
            // Splits the measurement budget evenly across the measured columns using integer
            // division. For example, five unmeasured columns each get a fifth of the budget,
            // further capped by the sample maximum and the row count. The zero check keeps the
            // division from ever running with a zero divisor.
            int cappedSampleRows = minimumRequiredCellMeasurements == 0 ? 0 :
                Math.Min(Math.Min(MaximumAutomaticWidthSampleRows, ResRows.Count),
                    AutomaticWidthCellMeasurementBudget / minimumRequiredCellMeasurements);
            // Measured once and shared by every column, because it depends only on the font and
            // the sort setting.
            double sortIndicatorWidth = SortIndicatorTextWidth();
            for (int i = 0; i < ResColumns.Count; i++)
            {
                string cacheKey = ColumnCacheKey(ResColumns[i]);
                if (IsFixedHeaderWidth)
                {
                    widths.Add((int)Math.Ceiling(Math.Max(24d, FixedHeaderWidth)));
                    continue;
                }
                DataGridLength cachedWidth;
                // The cached upper clamp of 1500 is above the 520 automatic cap, so a width the
                // user set by dragging can stay wider than autofit would produce.
                if (CachedColumnSize.TryGetValue(cacheKey, out cachedWidth) && cachedWidth.IsAbsolute)
                    widths.Add((int)Math.Ceiling(Math.Max(24d,
                        Math.Min(1500d, cachedWidth.Value))));
                else
                    widths.Add(AutomaticColumnWidth(i, cappedSampleRows, sortIndicatorWidth));
            }
            // Reset replaces all widths at once, so the list must hold one entry per current
            // column.
            ColumnLayout.Reset(widths);
            RefreshResetColumnLayoutButtonState();
            // Column metrics can change at the first streaming tranche boundary without
            // appending rows. Preserve streaming offsets so a wider newer header cannot
            // move the rows already being read.
            NotifyDataChangedPreservingStreamingOffsets();
        }

        /// <summary>
        /// Passes false as the second DataChanged argument while IsAppendingData is set, and true
        /// otherwise. SetColumnWidth always passes true.
        /// </summary>
        private void NotifyDataChangedPreservingStreamingOffsets()
        {
            NativeHost.DataChanged(false, !IsAppendingData);
        }

        /// <summary>
        /// Does nothing when resizing is disabled or the index is out of range. Unlike
        /// RebuildColumnLayout, it does not divide a budget, because only one column is measured.
        /// The width goes through SetColumnWidth, so it is cached and enables the reset-layout
        /// button.
        /// </summary>
        internal void AutoFitColumn(int columnIndex)
        {
            if (!CanUserResizeColumns || columnIndex < 0 || columnIndex >= ResColumns.Count)
            {
                return;
            }
            // Explicit header autofit is a bounded UI action, not part of render
            // refresh. Use the same sampled measurement as automatic layout so a
            // single action cannot freeze on a wide local result.
            int sampledRows = Math.Min(MaximumAutomaticWidthSampleRows, ResRows.Count);
            int contentWidth = AutomaticColumnWidth(columnIndex, sampledRows, SortIndicatorTextWidth());
            SetColumnWidth(columnIndex, contentWidth);
        }

        /// <summary>
        /// The starting width depends on type: 40 for numeric or money, 50 for bool, 60 otherwise.
        /// Each of the first sampledRows cells is measured with padding plus the arrow allowance,
        /// keeping the widest, capped at 520. Trace: header text 80 plus padding 10 gives 90; the
        /// widest cell 200+10+16 gives 226; the sort indicator 12 makes 90+12=102. The result is
        /// max(24, 90, 226, 102) = 226.
        /// </summary>
        private int AutomaticColumnWidth(int columnIndex, int sampledRows, double sortIndicatorWidth)
        {
            ColumnInterface column = ResColumns[columnIndex];
            double horizontalPadding = NativeHost.CellTextHorizontalPaddingDip;
            // The 16 DIP allowance is added only to cell text of columns with foreign keys or a
            // defined type, never to the header width.
            double arrowWidth = (column.ForeignKeys?.Count ?? 0) > 0 || column.DefinedType != null ? 16d : 0d;
            double max = column.IsNumeric() || column.IsMoney() ? 40d : column.IsBool() ? 50d : 60d;
            string headerText = NativeBaseHeaderText(column);
            double headerWidth = MeasureTextWidth(headerText) + horizontalPadding;
            double value = max;
            // The loop stops early once the value reaches the 520 cap, since no further row can
            // widen the column.
            for (int row = 0; row < sampledRows && value < 520d; row++)
            {
                value = Math.Min(520d,
                    Math.Max(value,
                        Math.Ceiling(MeasureTextWidth(CellText(row, columnIndex)) + horizontalPadding + arrowWidth)));
            }
            double contentMax = Math.Max(24d, Math.Max(headerWidth, value));
            if (sortIndicatorWidth > 0d)
            {
                // The sort glyph is only added to the header, so it widens the column only when
                // header plus glyph beats the widest cell.
                contentMax = Math.Max(contentMax, headerWidth + sortIndicatorWidth);
            }
            return (int)Math.Ceiling(Math.Min(520d, contentMax));
        }

        /// <summary>
        /// Takes the wider of the two arrow strings, so flipping the sort direction never changes
        /// the reserved width. Returns 0 when sorting is off.
        /// </summary>
        private double SortIndicatorTextWidth()
        {
            if (!CanUserSortColumns)
            {
                return 0d;
            }
            return Math.Max(MeasureTextWidth(" ↑"), MeasureTextWidth(" ↓"));
        }

        /// <summary>
        /// Does not clamp the width itself. The pixel value is cached under the column key, and the
        /// next RebuildColumnLayout reuses it, clamped there to 24–1500.
        /// </summary>
        internal void SetColumnWidth(int columnIndex, int width)
        {
            if (!CanUserResizeColumns || columnIndex < 0 || columnIndex >= ResColumns.Count)
            {
                return;
            }
            ColumnLayout.SetWidth(columnIndex, width);
            CachedColumnSize[ColumnCacheKey(ResColumns[columnIndex])] =
                new DataGridLength(width, DataGridLengthUnitType.Pixel);
            CanShowResetColumnLayoutButton = true;
            // Always passes true as the second argument, unlike
            // NotifyDataChangedPreservingStreamingOffsets.
            NativeHost.DataChanged(false, true);
        }

        /// <summary>
        /// The key joins name, type and index with dots, so a column named id at index 0 gives
        /// "id.&lt;type&gt;.0". A column that moves to another index misses its cached width.
        /// </summary>
        private static string ColumnCacheKey(ColumnInterface column)
        {
            return $"{column.Name}.{column.Type}.{column.Index}";
        }

        /// <summary>
        /// Null and empty text measure as 0. Otherwise only the text up to the preview cap and
        /// before the first CR or LF is measured; "abc\r\ndef" measures "abc". Native measurement
        /// is tried first, and the managed ViewUtils fallback is used only when it reports failure.
        /// </summary>
        private double MeasureTextWidth(string value)
        {
            string text = value ?? string.Empty;
            if (text.Length == 0)
            {
                return 0d;
            }
            // Logical columns can contain tens or hundreds of thousands of
            // characters (for example a view database.sql.source column).
            // Native remeasurement of that complete cell during a render loop
            // costs seconds and dominates the first local-result frame. Match the
            // visible preview cap for very large cells; ordinary cells keep their
            // full text so the CPU measurement stays byte-for-byte consistent with
            // DirectWrite. Width is measured across the logical text, never by the
            // number of newline-terminated paragraphs inside one bounded preview. A
            // logical column possibly containing one multi-megabyte line must not
            // wait for the preview cap to stop scanning the first megabyte.
            int candidateLength = Math.Min(CellPreviewMaximumCharacters, text.Length);
            // The search is limited to the capped prefix, so a multi-megabyte single-line value is
            // never scanned past the cap.
            int paragraphBreak = text.IndexOfAny(new[] { '\r', '\n' }, 0, candidateLength);
            if (paragraphBreak >= 0)
            {
                candidateLength = paragraphBreak;
            }
            // Reuses the original string when nothing was cut, avoiding a copy for ordinary cells.
            string visibleText = candidateLength == text.Length ? text : text.Substring(0, candidateLength);
            double nativeWidth;
            return NativeHost.TryMeasureTextWidthDip(visibleText, out nativeWidth)
                ? nativeWidth
                : ViewUtils.TextWidth(visibleText, DataFontFamilyForMeasurement, DataFontStyle, DataFontWeight,
                    DataFontStretch, DataFontSize);
        }

        /// <summary>
        /// Every Attach helper checks its current target before subscribing, so repeated Loaded
        /// events do not double-subscribe. Row-number visibility is applied after the settings
        /// window is attached, so it reflects the current setting immediately.
        /// </summary>
        private void OnLoaded(object Sender, RoutedEventArgs E)
        {
            AttachWheelInputSource();
            AttachInputOwnerWindow();
            AttachThemeChanged();
            AttachRowNumberSettingsWindow();
            ApplyConfiguredRowNumberVisibility();
            // Release the old theme's resolved palette before libskiagrid revalidates its
            // HWND. Native theme-current requests wait across that window; renewal during the
            // gap would intentionally reject redraw until another palette notification arrived.
            Palette = null;
            NativeHost.RefreshPresentation();
        }

        /// <summary>
        /// Undoes OnLoaded. Clearing the pending focus restore first stops a later window
        /// activation from refocusing an editor that belongs to an unloaded grid. Presentation is
        /// suspended last, after all input sources are gone.
        /// </summary>
        private void OnUnloaded(object Sender, RoutedEventArgs E)
        {
            DetachWheelInputSource();
            DetachInputOwnerWindow();
            ClearPendingEditorFocusRestore();
            CloseActiveContextMenu(false);
            DetachThemeChanged();
            DetachRowNumberSettingsWindow();
            NativeCancelRectangularPointer(false);
            NativeHost.SuspendPresentation();
        }

        internal void ResumeNativePresentation()
        {
            NativeHost.ResumePresentation();
        }

        internal void SuspendNativePresentation()
        {
            NativeHost.SuspendPresentation();
        }

        /// <summary>
        /// Skipped after cleanup. When the source is unchanged it returns early, so the hook is
        /// added at most once. A null source, meaning the element is not connected, detaches the
        /// old hook and leaves the field null.
        /// </summary>
        private void AttachWheelInputSource()
        {
            if (IsCleanedUp)
                return;
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (WheelInputSource == source)
                return;
            DetachWheelInputSource();
            WheelInputSource = source;
            WheelInputSource?.AddHook(WheelInputHook);
        }

        private void DetachWheelInputSource()
        {
            if (WheelInputSource != null)
                WheelInputSource.RemoveHook(WheelInputHook);
            WheelInputSource = null;
        }

        /// <summary>
        /// Follows the same pattern as the wheel hook, but subscribes the Activated, Deactivated
        /// and PreviewMouseDown handlers on the owning window. DetachInputOwnerWindow removes the
        /// same three.
        /// </summary>
        private void AttachInputOwnerWindow()
        {
            if (IsCleanedUp)
                return;
            Window owner = Window.GetWindow(this);
            if (InputOwnerWindow == owner)
                return;
            DetachInputOwnerWindow();
            InputOwnerWindow = owner;
            if (InputOwnerWindow != null)
            {
                InputOwnerWindow.Activated += InputOwnerWindowActivated;
                InputOwnerWindow.Deactivated += InputOwnerWindowDeactivated;
                InputOwnerWindow.PreviewMouseDown += InputOwnerWindowPreviewMouseDown;
            }
        }

        private void DetachInputOwnerWindow()
        {
            if (InputOwnerWindow == null)
                return;
            InputOwnerWindow.Activated -= InputOwnerWindowActivated;
            InputOwnerWindow.Deactivated -= InputOwnerWindowDeactivated;
            InputOwnerWindow.PreviewMouseDown -= InputOwnerWindowPreviewMouseDown;
            InputOwnerWindow = null;
        }

        /// <summary>
        /// Redraws on every activation. When a restore is pending, it queues at most one
        /// ContextIdle callback per request number, so repeated Activated events reuse the queued
        /// callback. ContextIdle lets pending input and layout run before focus moves back.
        /// </summary>
        private void InputOwnerWindowActivated(Object Sender, EventArgs E)
        {
            NativeHost.InvalidateGrid();
            if (!EditorFocusRestorePending)
                return;
            long request = EditorFocusRestoreRequest;
            if (QueuedEditorFocusRestoreRequest == request)
                return;
            QueuedEditorFocusRestoreRequest = request;
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
                new Action(() => RestoreEditorFocusAfterActivation(request)));
        }

        /// <summary>
        /// Marks a restore only while an edit is open, not closing, and its native editor is
        /// visible.
        /// </summary>
        private void InputOwnerWindowDeactivated(Object Sender, EventArgs E)
        {
            NativeHost.InvalidateGrid();
            if (IsEditingCell && !EditorClosing && NativeHost.IsEditorVisible)
                MarkEditorFocusForActivationRestore();
        }

        /// <summary>
        /// A click inside this grid keeps the pending request, because activation may still follow.
        /// Any other click in the owner window cancels the restore and settles the edit first.
        /// </summary>
        private void InputOwnerWindowPreviewMouseDown(Object Sender, MouseButtonEventArgs E)
        {
            if (!EditorFocusRestorePending ||
                E.OriginalSource is DependencyObject source && IsInputWithinThisGrid(source))
                return; // WPF Activated can arrive after this click; keep its pending request alive.
            ClearPendingEditorFocusRestore();
            // A click in this owner must make the input model authoritative before activation
            // reconciliation. If validation rejects the current edit, prevent the click from
            // moving the selection and put native keyboard focus back in the editor.
            if (IsEditingCell && !CommitEdit(false))
            {
                E.Handled = true;
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => NativeHost.FocusEditor()));
            }
        }

        /// <summary>
        /// The queued marker is cleared only when it matches this request. The callback then
        /// returns unless this request is still the latest; every Mark and Clear increments the
        /// counter, so any later deactivation or cancellation makes this callback stale. A stale
        /// edit is cancelled.
        /// </summary>
        private void RestoreEditorFocusAfterActivation(long request)
        {
            if (QueuedEditorFocusRestoreRequest == request)
                QueuedEditorFocusRestoreRequest = 0L;
            if (!EditorFocusRestorePending || EditorFocusRestoreRequest != request)
                return;
            if (!CanRestoreEditorFocus(EditorFocusRestoreSession))
            {
                ClearPendingEditorFocusRestore();
                CancelEdit();
                return;
            }
            // A focused child belonging to a sheet on this same owner intentionally wins over the
            // old editor. Keep its native caret, but leave the edit open for a later explicit
            // commit. A filter-box TextBox is not in InputOwnerWindow and therefore allows restore.
            DependencyObject focused = Keyboard.FocusedElement as DependencyObject;
            // When another element in the same owner window, outside this grid, holds keyboard
            // focus, focus stays there and the edit is passed to CommitEdit(false) instead of
            // being refocused.
            if (focused != null && InputOwnerWindow != null && Window.GetWindow(focused) == InputOwnerWindow &&
                !IsInputWithinThisGrid(focused))
            {
                ClearPendingEditorFocusRestore();
                CommitEdit(false);
                return;
            }
            ClearPendingEditorFocusRestore();
            NativeHost.FocusEditor();
        }

        /// <summary>
        /// Requires the same edit session captured at deactivation, and that the editing row and
        /// column are still in the current collections. This way a replaced result set or a new
        /// edit is never refocused.
        /// </summary>
        private bool CanRestoreEditorFocus(long session)
        {
            // Ignore stale activation notifications for an edit that no longer exists.
            return IsLoaded && IsVisible && IsEnabled && !IsCleanedUp && IsEditingCell &&
                EditSession == session && EditingRow != null && EditingColumn != null &&
                ResRows.Contains(EditingRow) && ResColumns.Contains(EditingColumn) && NativeHost.IsEditorVisible;
        }

        /// <summary>
        /// Walks visual parents, and falls back to logical parents for non-visual nodes such as
        /// content elements. Returns true when this grid is the node or one of its ancestors.
        /// </summary>
        private bool IsInputWithinThisGrid(DependencyObject source)
        {
            DependencyObject cursor = source;
            while (cursor != null)
            {
                if (cursor == this)
                    return true;
                Visual visual = cursor as Visual;
                cursor = visual == null ? LogicalTreeHelper.GetParent(cursor) : VisualTreeHelper.GetParent(visual);
            }
            return false;
        }

        /// <summary>
        /// Records which edit session to restore. Incrementing the request number invalidates any
        /// callback queued for an earlier deactivation.
        /// </summary>
        private void MarkEditorFocusForActivationRestore()
        {
            EditorFocusRestorePending = true;
            EditorFocusRestoreSession = EditSession;
            ++EditorFocusRestoreRequest;
        }

        /// <summary>
        /// Also increments the request number, so a callback that is already queued sees a mismatch
        /// and does nothing.
        /// </summary>
        private void ClearPendingEditorFocusRestore()
        {
            EditorFocusRestorePending = false;
            EditorFocusRestoreSession = 0;
            QueuedEditorFocusRestoreRequest = 0;
            ++EditorFocusRestoreRequest;
        }

        /// <summary>
        /// The flag stops double subscription across repeated Loaded events and blocks subscription
        /// after cleanup.
        /// </summary>
        private void AttachThemeChanged()
        {
            if (IsThemeChangedAttached || IsCleanedUp)
                return;
            TPTheme.ThemeChanged += ThemeChanged;
            IsThemeChangedAttached = true;
        }

        private void DetachThemeChanged()
        {
            if (!IsThemeChangedAttached)
                return;
            TPTheme.ThemeChanged -= ThemeChanged;
            IsThemeChangedAttached = false;
        }

        private void ThemeChanged(Object sender, EventArgs e)
        {
            ReloadColors();
        }

        /// <summary>
        /// Subscribes only when row numbers are configurable. If the owner is not a
        /// WorkspaceWindow, the cast gives null, which detaches any previous window and leaves
        /// nothing attached.
        /// </summary>
        private void AttachRowNumberSettingsWindow()
        {
            if (RowNumbersMode == TableContentV4RowNumbersMode.None)
                return;
            WorkspaceWindow window = Window.GetWindow(this) as WorkspaceWindow;
            if (window == RowNumberSettingsWindow)
                return;

            DetachRowNumberSettingsWindow();
            RowNumberSettingsWindow = window;
            if (RowNumberSettingsWindow != null)
                RowNumberSettingsWindow.PropertyChanged += RowNumberSettingsWindowPropertyChanged;
        }

        private void DetachRowNumberSettingsWindow()
        {
            if (RowNumberSettingsWindow == null)
                return;
            RowNumberSettingsWindow.PropertyChanged -= RowNumberSettingsWindowPropertyChanged;
            RowNumberSettingsWindow = null;
        }

        /// <summary>
        /// Reacts only to the visibility property for this grid's mode. A null or empty name means
        /// all properties changed, under the INotifyPropertyChanged convention.
        /// </summary>
        private void RowNumberSettingsWindowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string name = RowNumbersMode == TableContentV4RowNumbersMode.TableAndView
                ? nameof(WorkspaceWindow.TableAndViewHeadersVisibility)
                : nameof(WorkspaceWindow.QueryResultHeadersVisibility);
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                ApplyConfiguredRowNumberVisibility();
        }

        /// <summary>
        /// TableAndView reads the item-view setting, QueryResult reads the query-result setting,
        /// and any other mode hides row numbers. Hiding them leaves column headers only.
        /// </summary>
        private void ApplyConfiguredRowNumberVisibility()
        {
            if (RowNumbersMode == TableContentV4RowNumbersMode.None)
                return;
            bool showsRowNumbers = RowNumbersMode == TableContentV4RowNumbersMode.TableAndView
                ? !AppDelegate.AppSetting.IsDisableRowNumbersInItemViews
                : RowNumbersMode == TableContentV4RowNumbersMode.QueryResult
                    ? !AppDelegate.AppSetting.IsDisableRowNumbersInQueryResults
                    : false;
            HeadersVisibility = showsRowNumbers
                ? DataGridHeadersVisibility.All
                : DataGridHeadersVisibility.Column;
        }

        internal GridJumpKind JumpKind { get; set; }
        internal IGridJumpTablePages JumpPages { get; set; }

        /// <summary>
        /// Jumping needs a jump kind and a loaded, visible grid with non-zero size, so the native
        /// host can compute positions.
        /// </summary>
        internal bool CanJump => JumpKind != GridJumpKind.None && IsLoaded && IsVisible &&
            ActualWidth > 0d && ActualHeight > 0d;

        /// <summary>
        /// Clones the selection so later edits to it do not change the snapshot. The generation is
        /// read with Interlocked.Read for an atomic 64-bit read. The row and column counts are kept
        /// for the validity check in ReturnToJumpOrigin.
        /// </summary>
        internal JumpOrigin CaptureJumpOrigin()
        {
            return new JumpOrigin(Selection.Clone(), HasRectangularSelectionState, RectangularSelectionTop,
                RectangularSelectionBottom, RectangularSelectionLeft, RectangularSelectionRight,
                RectangularSelectionActiveRow, RectangularSelectionActiveColumn, RectangularSelectionRowReversed,
                RectangularSelectionColumnReversed, RectangularSelectionOwnsRowRange,
                NativeHost.JumpVerticalOffset, NativeHost.JumpHorizontalOffset,
                Interlocked.Read(ref DataGeneration), ResRows.Count, ResColumns.Count);
        }

        /// <summary>
        /// Selection is restored only when the generation and both counts still match. The scroll
        /// offsets are always restored.
        /// </summary>
        internal void ReturnToJumpOrigin(JumpOrigin origin)
        {
            // Never restore saved logical rows into a replaced stream, filtered projection,
            // or capped/cleanup state. A vertical offset alone would silently reopen the
            // wrong data. Every data-changing path advances the generation before mutation,
            // while the row/column count checks also cover binary/filter replacement.
            if (origin.Generation == Interlocked.Read(ref DataGeneration) &&
                origin.RowCount == ResRows.Count && origin.ColumnCount == ResColumns.Count)
            {
                Selection.CopyFrom(origin.Selection);
                if (origin.HasRectangle)
                {
                    SetRectangularSelection(origin.Top, origin.Bottom, origin.Left, origin.Right, origin.ActiveRow,
                        origin.ActiveColumn, origin.RowReversed, origin.ColumnReversed, origin.OwnsRowRange);
                }
                else
                {
                    ResetRectangularSelection(false);
                }
                // The native side is notified after either branch, so it redraws the restored or
                // reset rectangle.
                NativeRectangularSelectionChanged();
            }
            NativeHost.JumpRestoreOffsets(origin.Vertical, origin.Horizontal);
        }

        /// <summary>
        /// The active cell of a rectangular selection wins over Selection.Current, and both are
        /// bounds-checked. When neither is usable, it returns false with -1 and -1.
        /// </summary>
        internal bool TryGetJumpFocusCell(out int row, out int column)
        {
            if (HasRectangularSelectionState && IsCellInBounds(RectangularSelectionActiveRow, RectangularSelectionActiveColumn))
            {
                row = RectangularSelectionActiveRow;
                column = RectangularSelectionActiveColumn;
                return true;
            }
            if (Selection.Current.IsValid && IsCellInBounds(Selection.Current.Row, Selection.Current.Column))
            {
                row = Selection.Current.Row;
                column = Selection.Current.Column;
                return true;
            }
            row = -1;
            column = -1;
            return false;
        }

        /// <summary>
        /// Falls back to the first visible row, clamped to be at least 0. JumpCurrentColumn mirrors
        /// this for columns.
        /// </summary>
        internal int JumpCurrentRow
        {
            get
            {
                int row;
                int column;
                return TryGetJumpFocusCell(out row, out column)
                    ? row
                    : Math.Max(0, NativeHost.JumpFirstVisibleRow);
            }
        }

        internal int JumpCurrentColumn
        {
            get
            {
                int row;
                int column;
                return TryGetJumpFocusCell(out row, out column)
                    ? column
                    : Math.Max(0, NativeHost.JumpFirstVisibleColumn);
            }
        }

        /// <summary>
        /// Zero when column headers are hidden, so callers do not offset for a header that is not
        /// drawn.
        /// </summary>
        internal double JumpHeaderHeight => ShowsColumnHeaders ? NativeHost.HeaderHeightDip : 0d;
        internal double JumpHorizontalScrollBarHeight => NativeHost.JumpHorizontalScrollBarDip;

        /// <summary>
        /// Ignores out-of-range cells. An open edit must commit first; if validation fails, nothing
        /// moves. The logical selection and the rectangle both collapse to this single cell before
        /// scrolling. coveredTop and coveredBottom are passed unchanged to JumpScroll.
        /// </summary>
        internal void JumpToCell(int row, int column, bool centerRow, double coveredTop = 0d, double coveredBottom = 0d)
        {
            if (!IsCellInBounds(row, column))
                return;
            if (IsEditingCell && !CommitEdit(false))
                return;
            Selection.Select(row, column, ResRows.Count, ResColumns.Count, false, false);
            SetSingleRectangularSelection(row, column);
            NativeHost.JumpScroll(row, column, centerRow, coveredTop, coveredBottom);
            NativeRectangularSelectionChanged();
        }

        internal void JumpToColumn(int column)
        {
            NativeHost.JumpScrollColumnIntoView(column);
        }

        internal bool CanShowJumpRow(int row, bool centerRow, double coveredTop, double coveredBottom)
        {
            return NativeHost.CanShowJumpRow(row, centerRow, coveredTop, coveredBottom);
        }

        internal bool TryJumpHeaderTitle(int column, out Rect bounds, out string title, out double titleWidth)
        {
            return NativeHost.TryJumpHeaderTitle(column, out bounds, out title, out titleWidth);
        }

        /// <summary>
        /// Lists the columns in UnfilteredColumns that are not currently shown, in unfiltered
        /// order. It is empty when there is no unfiltered list.
        /// </summary>
        internal List<ColumnInterface> JumpHiddenColumns
        {
            get
            {
                if (UnfilteredColumns == null)
                {
                    return new List<ColumnInterface>();
                }
                HashSet<ColumnInterface> shown = new HashSet<ColumnInterface>(ResColumns);
                return UnfilteredColumns.Where(column => !shown.Contains(column)).ToList();
            }
        }

        /// <summary>
        /// Returns the text a jump term is matched against, or null for cells to skip. Skipped
        /// cells are constants, null or empty raw values, cells with a binary label, and bytea
        /// columns. Bool-like columns whose type is not SL_boolean are formatted through
        /// FormatBoolCellText; all others return the raw text.
        /// </summary>
        internal string JumpDisplayText(RowInterface row, ColumnInterface column)
        {
            if (row.Constant(column.Index) != null)
            {
                return null;
            }
            string raw = row.LastRaw(column.Index);
            if (raw == null || raw.Length == 0)
            {
                return null;
            }
            bool hex = column.IsBytea();
            if (TryBinaryCellLabel(row, column, hex, out _))
            {
                return null;
            }
            if (hex)
            {
                return null;
            }
            if (column.Type != DataType.SL_boolean && column.IsBool())
            {
                return FormatBoolCellText(raw);
            }
            return raw;
        }

        /// <summary>
        /// Read-only and overview content fail with a localized message, while a rejected edit
        /// commit returns NothingToReplace. Bool columns are never touched. Out-of-range and
        /// pending-delete rows are skipped.
        /// </summary>
        internal GridJumpReplaceOutcome ReplaceJumpMatches(IReadOnlyList<int> rowIndexes, GridJumpTerm term, string replacement)
        {
            if (IsReadOnly || Type == RowType.Overview)
                return GridJumpReplaceOutcome.Failed(Localizer.Localized("MelsaVel_does_not_support_editing_this_content"));
            if (IsEditingCell && !CommitEdit(false))
                return GridJumpReplaceOutcome.NothingToReplace;

            // Column indexes are kept as display positions for targets and failures, while each
            // ColumnInterface goes to JumpDisplayText.
            var textColumns = new List<(int Index, ColumnInterface Column)>();
            for (int column = 0; column < ResColumns.Count; ++column)
                if (!ResColumns[column].IsBool())
                    textColumns.Add((column, ResColumns[column]));

            Dictionary<int, PastedColumnTarget> targets = new Dictionary<int, PastedColumnTarget>();
            Dictionary<int, string> columnFailures = new Dictionary<int, string>();
            string firstFailure = null;
            List<PastedCellTarget> changes = new List<PastedCellTarget>();
            foreach (int rowIndex in rowIndexes)
            {
                if (rowIndex < 0 || rowIndex >= ResRows.Count)
                    continue;
                RowInterface row = ResRows[rowIndex];
                if (row.WillDelete)
                    continue;
                foreach ((int columnIndex, ColumnInterface column) in textColumns)
                {
                    // The first failure in a column blocks that column for all remaining rows. If
                    // three rows match in a column whose target cannot be created, none of them
                    // count.
                    if (columnFailures.ContainsKey(columnIndex))
                        continue;
                    string display = JumpDisplayText(row, column);
                    if (display == null)
                        continue;
                    // A null result means the term does not match this cell's display text.
                    string replaced = term.Replacing(display, replacement);
                    if (replaced == null)
                        continue;
                    PastedColumnTarget target;
                    // Each column target is created at most once and reused for every row in that
                    // column.
                    if (!targets.TryGetValue(columnIndex, out target))
                    {
                        string error;
                        if (!TryCreatePastedColumnTarget(column, out target, out error))
                        {
                            columnFailures[columnIndex] = error;
                            if (firstFailure == null)
                                firstFailure = error;
                            continue;
                        }
                        targets[columnIndex] = target;
                    }
                    PastedCellTarget cell;
                    string cellError;
                    if (!TryCreatePastedCellTarget(rowIndex, target, replaced, out cell, out cellError))
                    {
                        columnFailures[columnIndex] = cellError;
                        if (firstFailure == null)
                            firstFailure = cellError;
                    }
                    else if (WouldPastedCellChange(cell))
                    {
                        changes.Add(cell);
                    }
                }
            }

            // Failures are reported only when nothing changed. When some cells changed, they are
            // applied and the failures of other columns go unreported.
            if (changes.Count == 0)
            {
                if (firstFailure != null)
                    return GridJumpReplaceOutcome.Failed(firstFailure);
                return GridJumpReplaceOutcome.NothingToReplace;
            }
            // All changes are applied in one ApplyPastedCellTargets call, each updating its row at
            // the column's Index.
            ApplyPastedCellTargets(changes, target => target.Row.Update(target.Value, target.Column.Index));
            return GridJumpReplaceOutcome.ChangedCells(changes.Count);
        }

        /// <summary>
        /// Only grids with a jump kind notify the controller after their data reloads.
        /// </summary>
        internal void NativeJumpDataChanged()
        {
            if (JumpKind != GridJumpKind.None)
            {
                GridJumpController.GridDidReloadData(this);
            }
        }

        /// <summary>
        /// Reports this grid as focused only when keyboard focus is inside it and it takes part in
        /// jumping.
        /// </summary>
        private void NoteJumpFocus()
        {
            if (JumpKind != GridJumpKind.None && IsKeyboardFocusWithin)
            {
                GridJumpController.NoteFocusedGrid(this);
            }
        }

        /// <summary>
        /// The public parameterless overload always passes true.
        /// </summary>
        public void AddEmptyRow()
        {
            AddEmptyRow(true);
        }
    }
}
