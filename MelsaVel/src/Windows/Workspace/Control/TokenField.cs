/*
 * Turns typed or pasted text into chip-like tokens inside a RichTextBox. Each chip is an
 * InlineUIContainer wrapping a ContentPresenter whose Content is the token string, kept in the
 * caret's paragraph or the document's first paragraph. TextChanged and KeyDown watch the text
 * being typed in a Run; once it ends with a separator, or Return or Tab is pressed,
 * ReplaceTextWithToken swaps the raw text for a chip and TokenFieldChanged fires. Programmatic
 * edits run inside UpdateDocument, which detaches the TextChanged handler so they do not re-enter
 * the typing logic. Chips can also be dragged within a field or between fields, and Copy, Cut and
 * Paste are rerouted to work on tokens.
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
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public class TokenField : RichTextBox
    {
        /// <summary>
        /// Used as the ContentTemplate of every chip presenter built by CreateTokenContainer; the
        /// value is read when a chip is created, so changing it later leaves existing chips as they
        /// are.
        /// </summary>
        public static readonly DependencyProperty TokenTemplateProperty =
            DependencyProperty.Register(
                nameof(TokenTemplate),
                typeof(DataTemplate),
                typeof(TokenField));

        /// <summary>
        /// Gates the chip press handler, the mouse-move handler and the custom cursor logic; with
        /// the default false, chips cannot be dragged and the RichTextBox keeps its normal cursor.
        /// </summary>
        public static readonly DependencyProperty CanDragTokensProperty =
            DependencyProperty.Register(
                nameof(CanDragTokens),
                typeof(bool),
                typeof(TokenField),
                new PropertyMetadata(false));

        /// <summary>
        /// Checked on the field under the pointer by FindTokenDropTargetUnderPointer; a field with
        /// false is skipped and the search continues up its ancestors.
        /// </summary>
        public static readonly DependencyProperty CanDropTokensProperty =
            DependencyProperty.Register(
                nameof(CanDropTokens),
                typeof(bool),
                typeof(TokenField),
                new PropertyMetadata(false));

        /// <summary>
        /// Only an exact Move is kept when a drag starts; any other value, including None or
        /// combined flags, becomes Copy. Move only reorders when source and target are the same
        /// field; a Move onto another field inserts the token there and leaves the source chip in
        /// place.
        /// </summary>
        public static readonly DependencyProperty TokenDragEffectProperty =
            DependencyProperty.Register(
                nameof(TokenDragEffect),
                typeof(DragDropEffects),
                typeof(TokenField),
                new PropertyMetadata(DragDropEffects.Copy));

        public DataTemplate TokenTemplate { get => (DataTemplate)GetValue(TokenTemplateProperty); set => SetValue(TokenTemplateProperty, value); }

        public bool CanDragTokens { get => (bool)GetValue(CanDragTokensProperty); set => SetValue(CanDragTokensProperty, value); }

        public bool CanDropTokens { get => (bool)GetValue(CanDropTokensProperty); set => SetValue(CanDropTokensProperty, value); }

        public DragDropEffects TokenDragEffect { get => (DragDropEffects)GetValue(TokenDragEffectProperty); set => SetValue(TokenDragEffectProperty, value); }

        /// <summary>
        /// Raised from KeyDown when Return is pressed and the document text does not end in a
        /// separator; the KeyEventArgs is passed as the event args.
        /// </summary>
        public event EventHandler TokenFieldDidEnter;

        /// <summary>
        /// Raised after commits, drops, moves, adds and clears. The constructor also subscribes
        /// TrackLastTokens to it, so LastTokens is refreshed every time it fires.
        /// </summary>
        public event EventHandler TokenFieldChanged;

        public string Text => GetText().Trim('\n', '\r');

        /// <summary>
        /// Order matters: ReduceString splits on the first entry found in the text, and GetToken
        /// stops at the first entry the text ends with. GetToken treats a null list as having no
        /// separators.
        /// </summary>
        public List<string> TokenSeparators { get; set; } = new List<string> { ",", "\t", "\n", "\r", "\r\n" };

        /// <summary>
        /// Snapshot of GetTokens taken on every TokenFieldChanged; TokenFieldTextChanged compares
        /// against it to notice chips removed by an edit that leaves no typed text.
        /// </summary>
        private List<string> LastTokens = new List<string>();

        /// <summary>
        /// Pointer position in this field's coordinates at the chip press; non-null means a drag
        /// from this field is pending or active.
        /// </summary>
        private Point? TokenDragStart;

        private InlineUIContainer TokenDragContainer;

        private string TokenDragValue;

        /// <summary>
        /// Opacity the dragged chip had before it was dimmed; null means there is nothing to
        /// restore.
        /// </summary>
        private double? TokenDragOriginalOpacity;

        /// <summary>
        /// Caret adorner drawn while this field is the drop target of some drag; it is created
        /// lazily together with the cached layer and both are dropped in HideInsertionAdorner.
        /// </summary>
        private TokenInsertionAdorner InsertionAdorner;

        private AdornerLayer InsertionAdornerLayer;

        /// <summary>
        /// Set only once the pointer passes the drag threshold. Handlers compare its Source with
        /// this field, because a drop target also receives this context from another field.
        /// </summary>
        private TokenDragContext ActiveTokenDrag;

        private Popup TokenDragPreview;

        /// <summary>
        /// Tracks whether Loaded attached the editing handlers, so a repeated Loaded does not
        /// subscribe twice and UpdateDocument only re-adds TextChanged when it was attached.
        /// </summary>
        private bool AreEditingHandlersAttached;

        /// <summary>
        /// Carries one drag from the source field to its target: the dragged chip, its token and
        /// the resolved effect, plus the current target and index, which UpdateTokenDropTarget
        /// rewrites on each move and CompleteTokenDrag reads on release.
        /// </summary>
        private sealed class TokenDragContext
        {
            public TokenDragContext(TokenField source, InlineUIContainer container, string token, DragDropEffects effect)
            {
                Source = source;
                Container = container;
                Token = token;
                Effect = effect;
            }

            public TokenField Source { get; }

            public InlineUIContainer Container { get; }

            public string Token { get; }

            public DragDropEffects Effect { get; }

            public TokenField DropTarget { get; set; }

            /// <summary>
            /// A value of -1 means there is no valid drop spot; CompleteTokenDrag drops nothing
            /// while it is negative.
            /// </summary>
            public int InsertionIndex { get; set; } = -1;
        }

        public TokenField()
        {
            SetResourceReference(StyleProperty, "RoundedRichTextBoxStyle");
            SetResourceReference(BackgroundProperty, "TextBoxBackground");

            // Return and Tab are not inserted as text, so KeyDown can use them to commit a token.
            // Undo is off for the whole control, including the programmatic inline swaps.
            AcceptsReturn = false;
            AcceptsTab = false;
            IsUndoEnabled = false;

            // Registered with handledEventsToo, so these run even when the RichTextBox or a chip
            // has already marked the event handled.
            AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(TokenFieldPreviewMouseLeftButtonUp), true);
            AddHandler(PreviewMouseMoveEvent, new MouseEventHandler(TokenFieldPreviewMouseMove), true);
            AddHandler(PreviewKeyDownEvent, new KeyEventHandler(TokenFieldPreviewKeyDown), true);
            AddHandler(Mouse.LostMouseCaptureEvent, new MouseEventHandler(TokenFieldLostMouseCapture), true);
            AddHandler(Mouse.QueryCursorEvent, new QueryCursorEventHandler(TokenFieldQueryCursor), true);

            TokenFieldChanged += TrackLastTokens;

            // Ctrl+L and Ctrl+R are bound to NotACommand, which swallows these gestures so the
            // RichTextBox's own AlignLeft and AlignRight bindings never apply paragraph alignment.
            InputBindings.Add(new KeyBinding(ApplicationCommands.NotACommand, Key.L, ModifierKeys.Control));
            InputBindings.Add(new KeyBinding(ApplicationCommands.NotACommand, Key.R, ModifierKeys.Control));

            // Replaces the RichTextBox's clipboard handling, so Copy, Cut and Paste move token
            // strings rather than rich content.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, TokenFieldCopyData));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, TokenFieldCutData));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, TokenFieldPasteData));

            Loaded += TokenFieldLoaded;
            Unloaded += TokenFieldUnloaded;
        }

        /// <summary>
        /// Loaded can fire more than once for the same control, for example after re-parenting; the
        /// flag keeps the handlers from being added twice.
        /// </summary>
        private void TokenFieldLoaded(object sender, RoutedEventArgs e)
        {
            if (AreEditingHandlersAttached)
            {
                return;
            }

            TextChanged += TokenFieldTextChanged;
            KeyDown += TokenFieldKeyDown;
            SelectionChanged += TokenFieldSelectionChanged;
            AreEditingHandlersAttached = true;
        }

        /// <summary>
        /// Cancels any drag started here and hides an adorner that may be showing because this
        /// field is the target of another field's drag, then detaches the editing handlers that
        /// Loaded added.
        /// </summary>
        private void TokenFieldUnloaded(object sender, RoutedEventArgs e)
        {
            if (ActiveTokenDrag?.Source == this || TokenDragStart.HasValue)
            {
                CancelTokenDrag();
            }

            HideInsertionAdorner();
            if (!AreEditingHandlersAttached)
            {
                return;
            }

            TextChanged -= TokenFieldTextChanged;
            KeyDown -= TokenFieldKeyDown;
            SelectionChanged -= TokenFieldSelectionChanged;
            AreEditingHandlersAttached = false;
        }

        private void TrackLastTokens(object sender, EventArgs e)
        {
            LastTokens = GetTokens();
        }

        /// <summary>
        /// Attached to every chip presenter by CreateTokenContainer. It arms a pending drag without
        /// starting it: it records the press point, chip and token, then marks the event handled so
        /// the RichTextBox does not move the caret or start a text selection.
        /// </summary>
        private void TokenPresenterPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!CanDragTokens ||
                !(sender is ContentPresenter presenter) ||
                !(presenter.Tag is InlineUIContainer container) ||
                !(presenter.Content is string token) ||
                string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            // Clears leftover state from any earlier press before recording the new one.
            CancelTokenDrag();
            TokenDragStart = e.GetPosition(this);
            TokenDragContainer = container;
            TokenDragValue = token;
            e.Handled = true;

            // Capturing is optional for drag behavior. If capture fails, leave the source responsive.
            if (!CaptureMouse())
            {
                ClearPendingTokenDrag();
            }
        }

        /// <summary>
        /// A release after the threshold was crossed re-resolves the target at the final pointer
        /// position and drops; a release before that was just a click on a chip, and only the
        /// pending state is cleared.
        /// </summary>
        private void TokenFieldPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!TokenDragStart.HasValue && ActiveTokenDrag?.Source != this)
            {
                return;
            }

            e.Handled = true;
            if (ActiveTokenDrag?.Source == this)
            {
                UpdateTokenDropTarget();
                CompleteTokenDrag();
                return;
            }

            CancelTokenDrag();
        }

        /// <summary>
        /// During an active drag this shows Hand; otherwise it shows Arrow over a chip and IBeam
        /// over text. It does nothing unless CanDragTokens is set.
        /// </summary>
        private void TokenFieldQueryCursor(object sender, QueryCursorEventArgs e)
        {
            if (!CanDragTokens)
            {
                return;
            }

            if (ActiveTokenDrag?.Source == this)
            {
                e.Cursor = Cursors.Hand;
            }
            else
            {
                e.Cursor = TryGetTokenAtPoint(Mouse.GetPosition(this), out _, out _) ? Cursors.Arrow : Cursors.IBeam;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Escape aborts a pending or active drag from this field and is consumed; every other key
        /// passes through untouched.
        /// </summary>
        private void TokenFieldPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape || (!TokenDragStart.HasValue && ActiveTokenDrag?.Source != this))
            {
                return;
            }

            CancelTokenDrag();
            e.Handled = true;
        }

        /// <summary>
        /// The event also arrives while this field still holds capture, for example when it bubbles
        /// up from a descendant, so a drag is cancelled only when capture has really moved
        /// elsewhere.
        /// </summary>
        private void TokenFieldLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (Mouse.Captured == this)
            {
                return;
            }

            if (TokenDragStart.HasValue || ActiveTokenDrag?.Source == this)
            {
                CancelTokenDrag();
            }
        }

        private void TokenFieldPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!CanDragTokens)
            {
                return;
            }

            var pointer = e.GetPosition(this);
            if (!TokenDragStart.HasValue || TokenDragContainer == null || TokenDragValue == null)
            {
                return;
            }

            // The button was released without a mouse-up reaching this field, so the drag is
            // dropped rather than left armed.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                CancelTokenDrag();
                return;
            }

            e.Handled = true;
            if (ActiveTokenDrag?.Source != this)
            {
                // A drag starts only once the movement reaches the system minimum on either axis.
                // With minimums of 4, a move of (3,3) stays pending and a move of (5,0) starts the
                // drag.
                if (Math.Abs(pointer.X - TokenDragStart.Value.X) <
                        SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(pointer.Y - TokenDragStart.Value.Y) <
                        SystemParameters.MinimumVerticalDragDistance)
                {
                    return;
                }

                var effect = TokenDragEffect == DragDropEffects.Move
                    ? DragDropEffects.Move
                    : DragDropEffects.Copy;
                ActiveTokenDrag = new TokenDragContext(this, TokenDragContainer, TokenDragValue, effect);
                SetTokenDragAppearance(isDragging: true);
                ShowTokenDragPreview(TokenDragValue);
                // Forces QueryCursor to run again, so the Hand cursor appears right away.
                Mouse.UpdateCursor();
            }

            UpdateTokenDragPreviewPosition();
            UpdateTokenDropTarget();
        }

        /// <summary>
        /// Runs only on the source field. It hit-tests the window for a field that accepts drops
        /// and hides the caret on the previous target when the target changes. The new target
        /// computes the index in its own coordinates and draws its caret; with no target, the index
        /// becomes -1.
        /// </summary>
        private void UpdateTokenDropTarget()
        {
            var context = ActiveTokenDrag;
            if (context?.Source != this)
            {
                return;
            }

            var dropTarget = FindTokenDropTargetUnderPointer();
            if (!ReferenceEquals(context.DropTarget, dropTarget))
            {
                context.DropTarget?.HideInsertionAdorner();
            }

            context.DropTarget = dropTarget;
            context.InsertionIndex = dropTarget?.ShowInsertionAtPoint(Mouse.GetPosition(dropTarget)) ?? -1;
        }

        /// <summary>
        /// Hit-tests from the window's root visual, so any field in the same window can be found,
        /// including this one when it accepts drops. From the element under the pointer it walks
        /// visual and logical parents to the first enabled, visible field with CanDropTokens.
        /// </summary>
        private TokenField FindTokenDropTargetUnderPointer()
        {
            var pointerContainer = PresentationSource.FromVisual(this)?.RootVisual as UIElement;
            if (pointerContainer == null ||
                !(pointerContainer.InputHitTest(Mouse.GetPosition(pointerContainer)) is DependencyObject visual))
            {
                return null;
            }

            while (visual != null)
            {
                if (visual is TokenField field && field.CanDropTokens && field.IsEnabled && field.IsVisible)
                {
                    return field;
                }

                visual = GetParent(visual);
            }

            return null;
        }

        /// <summary>
        /// Target and index are read before CancelTokenDrag clears the context. The finally block
        /// releases capture, preview and dimming even if the insertion throws, and focus moves to
        /// the target only after a successful drop.
        /// </summary>
        private void CompleteTokenDrag()
        {
            var context = ActiveTokenDrag;
            if (context?.Source != this)
            {
                CancelTokenDrag();
                return;
            }

            var target = context.DropTarget;
            var changedTarget = false;
            try
            {
                if (target != null && context.InsertionIndex >= 0)
                {
                    target.AcceptTokenDrop(context, context.InsertionIndex);
                    changedTarget = true;
                }
            }
            finally
            {
                CancelTokenDrag();
            }

            if (changedTarget)
            {
                target.Focus();
            }
        }

        /// <summary>
        /// Runs on the target. Only a Move within the source field reorders; every other case
        /// inserts a new chip carrying the token string.
        /// </summary>
        private void AcceptTokenDrop(TokenDragContext context, int insertionIndex)
        {
            if (context.Effect == DragDropEffects.Move && ReferenceEquals(context.Source, this))
            {
                MoveToken(context.Container, context.Token, insertionIndex);
                return;
            }

            InsertTokenAtIndex(context.Token, insertionIndex);
        }

        /// <summary>
        /// Order matters: the dim is undone while TokenDragContainer still points at the chip.
        /// Capture is released last, so the LostMouseCapture it raises finds no drag state and does
        /// not cancel again.
        /// </summary>
        private void CancelTokenDrag()
        {
            var context = ActiveTokenDrag;
            if (context?.Source == this)
            {
                context.DropTarget?.HideInsertionAdorner();
                context.DropTarget = null;
                ActiveTokenDrag = null;
            }

            SetTokenDragAppearance(isDragging: false);
            HideTokenDragPreview();
            TokenDragStart = null;
            TokenDragContainer = null;
            TokenDragValue = null;

            if (Mouse.Captured == this)
            {
                Mouse.Capture(null);
            }

            Mouse.UpdateCursor();
        }

        /// <summary>
        /// Clears only the press data; used when capture could not be taken and nothing visual has
        /// changed yet.
        /// </summary>
        private void ClearPendingTokenDrag()
        {
            TokenDragStart = null;
            TokenDragContainer = null;
            TokenDragValue = null;
        }

        /// <summary>
        /// Dims the chip to 0.65 while dragging. The original opacity is saved only once, so a
        /// repeated dim call cannot overwrite it with 0.65; restoring sets it back and forgets it.
        /// </summary>
        private void SetTokenDragAppearance(bool isDragging)
        {
            if (TokenDragContainer?.Child is UIElement element)
            {
                if (isDragging)
                {
                    if (TokenDragOriginalOpacity == null)
                    {
                        TokenDragOriginalOpacity = element.Opacity;
                    }

                    element.Opacity = 0.65;
                }
                else if (TokenDragOriginalOpacity is double originalOpacity)
                {
                    element.Opacity = originalOpacity;
                    TokenDragOriginalOpacity = null;
                }
            }
        }

        /// <summary>
        /// A Popup is its own top-level surface, so the preview can follow the pointer outside this
        /// field's bounds. Long tokens are cut to 240 pixels with an ellipsis.
        /// </summary>
        private void ShowTokenDragPreview(string token)
        {
            HideTokenDragPreview();
            var label = new TextBlock
            {
                FontSize = FontSize,
                MaxWidth = 240,
                Text = token,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "ControlForegroundColorBrush");

            var chip = new Border
            {
                BorderThickness = new Thickness(1),
                Child = label,
                CornerRadius = new CornerRadius(4),
                IsHitTestVisible = false,
                Opacity = 0.95,
                Padding = new Thickness(10, 2, 10, 3),
                SnapsToDevicePixels = true
            };
            chip.SetResourceReference(Border.BackgroundProperty, "DataGridCellSelectedBackgroundBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");

            TokenDragPreview = new Popup
            {
                AllowsTransparency = true,
                Child = chip,
                Focusable = false,
                IsHitTestVisible = false,
                Placement = PlacementMode.RelativePoint,
                PlacementTarget = this,
                PopupAnimation = PopupAnimation.None,
                StaysOpen = true
            };
            UpdateTokenDragPreviewPosition();
            TokenDragPreview.IsOpen = true;
        }

        /// <summary>
        /// With RelativePoint placement on this field, the offsets are the pointer position plus
        /// (12,16), which keeps the chip just below and to the right of the cursor.
        /// </summary>
        private void UpdateTokenDragPreviewPosition()
        {
            if (TokenDragPreview == null)
            {
                return;
            }

            var pointer = Mouse.GetPosition(this);
            TokenDragPreview.HorizontalOffset = pointer.X + 12;
            TokenDragPreview.VerticalOffset = pointer.Y + 16;
        }

        /// <summary>
        /// Detaches the chip and placement target before dropping the reference, so a later
        /// ShowTokenDragPreview always starts with a fresh popup.
        /// </summary>
        private void HideTokenDragPreview()
        {
            if (TokenDragPreview == null)
            {
                return;
            }

            TokenDragPreview.IsOpen = false;
            TokenDragPreview.Child = null;
            TokenDragPreview.PlacementTarget = null;
            TokenDragPreview = null;
        }

        /// <summary>
        /// Over a chip, the index is that chip's position, plus one if the pointer is in its right
        /// half. For a chip at index 2 with left 100 and width 60, x=120 gives 2 and x=135 gives 3.
        /// Elsewhere, the index is the number of chips that start before the snapped text position,
        /// or the chip count when there is none.
        /// </summary>
        private int GetTokenInsertionIndexAtPoint(Point point)
        {
            var containers = TokenContainers();
            if (TryGetTokenAtPoint(point, out var container, out _))
            {
                var index = containers.IndexOf(container);
                if (index >= 0 && container.Child is FrameworkElement element)
                {
                    var left = element.TranslatePoint(new Point(), this).X;
                    if (point.X >= left + element.ActualWidth / 2)
                    {
                        index++;
                    }
                }

                // IndexOf gives -1 for a chip outside this paragraph's list; the clamp turns that
                // into 0.
                return Math.Max(0, index);
            }

            var position = GetPositionFromPoint(point, snapToText: true);
            return position == null
                ? containers.Count
                : containers.Count(item => item.ContentStart.CompareTo(position) < 0);
        }

        /// <summary>
        /// The index counts the chip itself, so it shifts down after removal. With chips A,B,C,D,
        /// dragging B (index 1) to 3, just before D, becomes 2 and gives A,C,B,D. Dropping B on
        /// either side of itself gives 1 or 2, which both become 1 and do nothing.
        /// </summary>
        private void MoveToken(InlineUIContainer container, string token, int insertionIndex)
        {
            var originalIndex = TokenContainers().IndexOf(container);
            if (originalIndex < 0)
            {
                return;
            }

            if (insertionIndex > originalIndex)
            {
                insertionIndex--;
            }

            if (insertionIndex == originalIndex)
            {
                return;
            }

            // RichTextBox editing is programmatic; suppress per-step text events until the final chip
            // is inserted, then notify consumers once with the same changed event used when typing completes.
            UpdateDocument(() =>
            {
                var paragraph = GetParagraph();
                if (paragraph == null)
                {
                    return;
                }

                paragraph.Inlines.Remove(container);
                InsertTokenAtIndex(paragraph, token, insertionIndex);
            });
            TokenFieldChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Used for drops from another field or for Copy drags; the chip is added in one suppressed
        /// update, followed by a single change notification.
        /// </summary>
        private void InsertTokenAtIndex(string token, int insertionIndex)
        {
            UpdateDocument(() =>
            {
                if (GetParagraph() is Paragraph paragraph)
                {
                    InsertTokenAtIndex(paragraph, token, insertionIndex);
                }
            });
            TokenFieldChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Only InlineUIContainers count toward the index, so Runs of typed text between chips do
        /// not shift it. The index is clamped to 0..count. Past the end, the chip goes right after
        /// the last chip, which is ahead of any text that follows it, or at the paragraph's end
        /// when there are no chips.
        /// </summary>
        private void InsertTokenAtIndex(Paragraph paragraph, string token, int insertionIndex)
        {
            var containers = paragraph.Inlines.OfType<InlineUIContainer>().ToList();
            var container = CreateTokenContainer(token);
            insertionIndex = Math.Max(0, Math.Min(insertionIndex, containers.Count));
            if (insertionIndex < containers.Count)
            {
                paragraph.Inlines.InsertBefore(containers[insertionIndex], container);
            }
            else if (containers.LastOrDefault() is InlineUIContainer tail)
            {
                paragraph.Inlines.InsertAfter(tail, container);
            }
            else
            {
                paragraph.Inlines.Add(container);
            }

            CaretPosition = container.ContentEnd;
        }

        /// <summary>
        /// Includes every InlineUIContainer, even blank ones that ParseToken rejects, so indexes
        /// here line up with InsertTokenAtIndex's count.
        /// </summary>
        private List<InlineUIContainer> TokenContainers()
        {
            return GetParagraph()?.Inlines.OfType<InlineUIContainer>().ToList() ?? new List<InlineUIContainer>();
        }

        /// <summary>
        /// Called on the target by the source's UpdateTokenDropTarget, with the point already in
        /// this field's coordinates.
        /// </summary>
        private int ShowInsertionAtPoint(Point point)
        {
            var insertionIndex = GetTokenInsertionIndexAtPoint(point);
            ShowInsertionAdorner(insertionIndex, point);
            return insertionIndex;
        }

        /// <summary>
        /// The caret sits at the left edge of the chip at the index, at the right edge of the last
        /// chip when appending, or at the text position under the pointer. With no chips and no
        /// usable position it falls back to (4,4) with height 18. Without an adorner layer nothing
        /// is drawn, but the caller still gets its index.
        /// </summary>
        private void ShowInsertionAdorner(int insertionIndex, Point point)
        {
            var containers = TokenContainers();
            Rect caretRect;
            if (insertionIndex < containers.Count && containers[insertionIndex].Child is FrameworkElement elementAtDropPosition)
            {
                var left = elementAtDropPosition.TranslatePoint(new Point(), this);
                caretRect = new Rect(left.X, left.Y, 0, Math.Max(18, elementAtDropPosition.ActualHeight));
            }
            else if (containers.LastOrDefault()?.Child is FrameworkElement elementAfterInsertion)
            {
                var left = elementAfterInsertion.TranslatePoint(new Point(), this);
                caretRect = new Rect(left.X + elementAfterInsertion.ActualWidth, left.Y, 0, Math.Max(18, elementAfterInsertion.ActualHeight));
            }
            else
            {
                caretRect = GetPositionFromPoint(point, snapToText: true)?.GetCharacterRect(LogicalDirection.Forward) ?? Rect.Empty;
                if (caretRect.IsEmpty)
                {
                    caretRect = new Rect(4, 4, 0, 18);
                }
            }

            if (InsertionAdornerLayer == null)
            {
                InsertionAdornerLayer = AdornerLayer.GetAdornerLayer(this);
            }
            if (InsertionAdornerLayer == null)
            {
                return;
            }
            if (InsertionAdorner == null)
            {
                InsertionAdorner = new TokenInsertionAdorner(this);
                InsertionAdornerLayer.Add(InsertionAdorner);
            }
            InsertionAdorner.Update(caretRect);
        }

        private void HideInsertionAdorner()
        {
            if (InsertionAdorner != null && InsertionAdornerLayer != null)
            {
                InsertionAdornerLayer.Remove(InsertionAdorner);
            }
            InsertionAdorner = null;
            InsertionAdornerLayer = null;
        }

        /// <summary>
        /// Not hit-testable, so it never becomes the hit-test result used to find chips and drop
        /// targets.
        /// </summary>
        private sealed class TokenInsertionAdorner : Adorner
        {
            private Rect CaretRect;

            public TokenInsertionAdorner(UIElement adornedElement) : base(adornedElement)
            {
                IsHitTestVisible = false;
            }

            public void Update(Rect caretRect)
            {
                CaretRect = caretRect;
                InvalidateVisual();
            }

            /// <summary>
            /// Draws a 2-pixel vertical line at the caret's left edge, at least 18 pixels tall even
            /// when the caret rect is shorter.
            /// </summary>
            protected override void OnRender(DrawingContext drawingContext)
            {
                base.OnRender(drawingContext);
                var top = CaretRect.Top;
                var bottom = Math.Max(CaretRect.Bottom, top + 18);
                drawingContext.DrawLine(new Pen(SystemColors.HighlightBrush, 2), new Point(CaretRect.Left, top), new Point(CaretRect.Left, bottom));
            }
        }

        /// <summary>
        /// When the selected text is empty or whitespace, the strings of inlines lying wholly
        /// inside the selection are joined with commas, so two selected chips a and b copy as
        /// "a,b". Otherwise the selected text is copied, trimmed.
        /// </summary>
        private void TokenFieldCopyData(object sender, ExecutedRoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Selection.Text))
            {
                var tokens = SelectedTokens(false);
                var text = string.Join(",", tokens).Trim();
                SystemService.TrySaveToClipboard(text);
            }
            else
            {
                var text = Selection.Text.Trim();
                SystemService.TrySaveToClipboard(text);
            }
        }

        /// <summary>
        /// Same as copy, but the token path removes the selected chips and blanks selected Runs,
        /// and the text path deletes the selected text.
        /// </summary>
        private void TokenFieldCutData(object sender, ExecutedRoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Selection.Text))
            {
                var tokens = SelectedTokens(true);
                var text = string.Join(",", tokens).Trim();
                SystemService.TrySaveToClipboard(text);
            }
            else
            {
                var text = Selection.Text.Trim();
                SystemService.TrySaveToClipboard(text);
                Selection.Text = "";
            }
        }

        /// <summary>
        /// Inlines wholly inside the selection are removed, loose Runs become chips, and the
        /// clipboard text is split by ReduceString and inserted at the caret as chips.
        /// </summary>
        private void TokenFieldPasteData(object sender, ExecutedRoutedEventArgs e)
        {
            var text = ClipboardHelper.GetText();
            RemoveSelection();
            ClearRuns();
            var tokens = ReduceString(text);
            InsertTokensAtCaret(tokens);
        }

        /// <summary>
        /// Runs only when the full document text ends with a separator. If a non-blank chip lies
        /// wholly inside the selection, every Run is turned into a chip and a change is raised.
        /// </summary>
        private void TokenFieldSelectionChanged(object sender, RoutedEventArgs e)
        {
            var text = GetText();
            var token = GetToken(text);
            if (token != null && !string.IsNullOrWhiteSpace(token))
            {
                var paragraph = GetParagraph();
                var selected = paragraph?.Inlines.ToList().Find(inline =>
                {
                    if (Selection.Contains(inline.ContentStart) && Selection.Contains(inline.ContentEnd))
                    {
                        if (inline is InlineUIContainer uiContainer)
                        {
                            return ParseToken(uiContainer) != null;
                        }
                    }
                    return false;
                });
                if (selected != null)
                {
                    ClearRuns();
                    TokenFieldChanged?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Every Run becomes a chip, including empty or whitespace Runs, whose chips ParseToken
        /// later ignores. Text ending in a separator loses its last character and is trimmed; other
        /// text is kept as is. The list is snapshotted, so removing Runs inside the loop is
        /// allowed.
        /// </summary>
        private void ClearRuns()
        {
            var paragraph = GetParagraph();
            if (paragraph != null)
            {
                var runs = paragraph.Inlines.ToList().FindAll(o => o is Run).Cast<Run>();
                foreach (var run in runs)
                {
                    var text = GetToken(run.Text) ?? run.Text;
                    var container = CreateTokenContainer(text);
                    paragraph.Inlines.InsertBefore(run, container);
                    paragraph.Inlines.Remove(run);
                }
            }
        }

        private void RemoveSelection()
        {
            if (GetParagraph() is Paragraph para)
            {
                para.Inlines.ToList()
                    .FindAll(o => Selection.Contains(o.ContentStart) && Selection.Contains(o.ContentEnd))
                    .ForEach(o => para.Inlines.Remove(o));
            }
        }

        /// <summary>
        /// Collects chip tokens and raw Run text from inlines wholly inside the selection, in
        /// document order. With isCut, chips are removed after the loop, so the collection is not
        /// changed while it is being walked, and Runs are emptied in place.
        /// </summary>
        private List<string> SelectedTokens(bool isCut)
        {
            var tokenResult = new List<string>();
            var removes = new List<Inline>();

            if (GetParagraph() is Paragraph para)
            {
                foreach (var inline in para.Inlines.ToList().FindAll(inline => Selection.Contains(inline.ContentStart) && Selection.Contains(inline.ContentEnd)))
                {
                    if (inline is InlineUIContainer uiContainer)
                    {
                        var token = ParseToken(uiContainer);
                        if (token != null)
                        {
                            tokenResult.Add(token);
                            removes.Add(inline);
                            continue;
                        }
                    }
                    if (inline is Run run)
                    {
                        tokenResult.Add(run.Text);
                        if (isCut)
                        {
                            run.Text = "";
                        }
                    }
                }
                if (isCut)
                {
                    removes.ForEach(o => para.Inlines.Remove(o));
                }
            }

            return tokenResult;
        }

        /// <summary>
        /// Splits recursively: the first separator in list order that occurs is used, splitting on
        /// its first character, and each piece is split again for the remaining separators.
        /// "a,b\tc" gives "a" and "b\tc", then "b" and "c". Blank pieces are dropped, but pieces
        /// are not trimmed, so "a, b" yields " b".
        /// </summary>
        private List<string> ReduceString(string text)
        {
            var tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return tokens;

            string separator = "";
            foreach (string sep in TokenSeparators)
            {
                if (text.Contains(sep))
                {
                    separator = sep;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(separator))
            {
                var splits = text.Split(separator.ToCharArray()[0]);
                foreach (var split in splits)
                {
                    tokens.AddRange(ReduceString(split));
                }
            }
            else
            {
                tokens.Add(text);
            }
            return tokens;
        }

        /// <summary>
        /// Each chip goes before the first inline that starts strictly after the caret, and the
        /// caret then moves past it, so multiple tokens keep their order. If no inline follows, or
        /// the caret has no paragraph, the chip is appended.
        /// </summary>
        private void InsertTokensAtCaret(List<string> tokens)
        {
            UpdateDocument(() =>
            {
                var paragraph = GetParagraph();
                if (paragraph == null)
                {
                    return;
                }

                foreach (string token in tokens)
                {
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        var container = CreateTokenContainer(token);
                        if (CaretPosition.Paragraph == null)
                        {
                            paragraph.Inlines.Add(container);
                            CaretPosition = container.ContentEnd;
                        }
                        else
                        {
                            var inserted = false;
                            foreach (Inline inline in paragraph.Inlines)
                            {
                                if (inline.ContentStart.CompareTo(CaretPosition) == 1)
                                {
                                    paragraph.Inlines.InsertBefore(inline, container);
                                    CaretPosition = container.ContentEnd;
                                    inserted = true;
                                    break;
                                }
                            }
                            if (!inserted)
                            {
                                paragraph.Inlines.Add(container);
                                CaretPosition = container.ContentEnd;
                            }
                        }
                    }
                }
            });

            TokenFieldChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Always appends at the paragraph end, whatever the caret position. The change event fires
        /// even when nothing was added.
        /// </summary>
        public void AddTokens(IEnumerable<string> tokens)
        {
            UpdateDocument(() =>
            {
                var paragraph = GetParagraph();
                if (paragraph == null)
                {
                    return;
                }

                foreach (var token in tokens)
                {
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        var container = CreateTokenContainer(token);
                        paragraph.Inlines.Add(container);
                        CaretPosition = container.ContentEnd;
                    }
                }
            });

            TokenFieldChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Unlike AddTokens, the change event fires only when a chip was actually appended.
        /// </summary>
        public void AddToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            var isAdded = false;
            UpdateDocument(() =>
            {
                var paragraph = GetParagraph();
                if (paragraph == null)
                {
                    return;
                }

                var container = CreateTokenContainer(token);
                paragraph.Inlines.Add(container);
                CaretPosition = container.ContentEnd;
                isAdded = true;
            });

            if (isAdded)
            {
                TokenFieldChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Only non-blank chips count, in document order; Runs of typed text are ignored.
        /// </summary>
        public List<string> GetTokens()
        {
            var tokens = new List<string>();
            if (GetParagraph() is Paragraph par)
            {
                foreach (var inline in par.Inlines)
                {
                    if (inline is InlineUIContainer ui)
                    {
                        var token = ParseToken(ui);
                        if (token != null)
                        {
                            tokens.Add(token);
                        }
                    }
                }
            }
            return tokens;
        }

        /// <summary>
        /// Adds typed Runs split on every separator as whole strings, then trimmed with empties
        /// dropped, so a Run "x, y" adds "x" and "y".
        /// </summary>
        public List<string> GetTokensIncludingText()
        {
            var tokens = new List<string>();
            if (GetParagraph() is Paragraph par)
            {
                foreach (var inline in par.Inlines)
                {
                    if (inline is InlineUIContainer ui)
                    {
                        var token = ParseToken(ui);
                        if (token != null)
                        {
                            tokens.Add(token);
                        }
                    }
                    else if (inline is Run run)
                    {
                        var texts = run.Text.Split(TokenSeparators.ToArray(), StringSplitOptions.None);
                        tokens.AddRange(texts.Select(text => text.Trim()).Where(text => text.Length > 0));
                    }
                }
            }
            return tokens;
        }

        /// <summary>
        /// Clears every inline in the paragraph, typed text included; nothing fires when there is
        /// no paragraph.
        /// </summary>
        public void ClearTokens()
        {
            if (GetParagraph() is Paragraph para)
            {
                UpdateDocument(para.Inlines.Clear);
                TokenFieldChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Converts leftover typed text to chips before dropping keyboard focus.
        /// </summary>
        public void EndEditing()
        {
            ClearRuns();
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Looks at the whole document text, not only the Run at the caret, and commits only when
        /// that text ends with a separator and leaves a non-blank token.
        /// </summary>
        public void CommitInProgressToken()
        {
            var text = GetText();
            var token = GetToken(text);
            if (token != null && !string.IsNullOrWhiteSpace(token))
            {
                ReplaceTextWithToken(text.Trim(), token);
                TokenFieldChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Returns the text between the start of the caret's Run and the caret.
        /// </summary>
        public string GetInProgressText()
        {
            return CaretPosition.GetTextInRun(LogicalDirection.Backward);
        }

        /// <summary>
        /// Without typed text before the caret, the token is appended through AddToken, which
        /// raises the change event itself.
        /// </summary>
        public void ReplaceInProgressTextWithToken(string token)
        {
            var inputText = GetInProgressText().Trim();
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(inputText))
            {
                AddToken(token);
                return;
            }

            ReplaceTextWithToken(inputText, token);
            TokenFieldChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Keeps a popup anchor inside the field. x is clamped between 4 and ActualWidth-180, so
        /// with width 300 a caret at 250 gives 120. y is just below the caret line and stays within
        /// ActualHeight-4. An unusable rect falls back to (4, ActualHeight), just below the field.
        /// </summary>
        public Point GetCaretPopupPoint()
        {
            var rect = CaretPosition.GetCharacterRect(LogicalDirection.Forward);
            if (rect.IsEmpty ||
                double.IsNaN(rect.X) ||
                double.IsNaN(rect.Y) ||
                double.IsInfinity(rect.X) ||
                double.IsInfinity(rect.Y))
            {
                return new Point(4, ActualHeight);
            }

            var left = Math.Max(4, Math.Min(rect.X, Math.Max(4, ActualWidth - 180)));
            var top = Math.Max(4, Math.Min(rect.Bottom + 4, Math.Max(4, ActualHeight - 4)));
            return new Point(left, top);
        }

        /// <summary>
        /// On failure, container is null and token is empty. The Child check stops a presenter
        /// whose Tag happens to hold some other container from matching.
        /// </summary>
        private bool TryGetTokenAtPoint(Point point, out InlineUIContainer container, out string token)
        {
            container = null;
            token = string.Empty;

            // RichTextBox hit tests can return the inner ContentPresenter, so walk up until the chip's
            // owning container is found rather than hard-coding the expected visual depth.
            DependencyObject visual = InputHitTest(point) as DependencyObject;
            while (visual != null)
            {
                if (visual is ContentPresenter presenter &&
                    presenter.Tag is InlineUIContainer inlineContainer &&
                    inlineContainer.Child == presenter &&
                    presenter.Content is string tokenValue &&
                    !string.IsNullOrWhiteSpace(tokenValue))
                {
                    container = inlineContainer;
                    token = tokenValue;
                    return true;
                }

                visual = GetParent(visual);
            }

            return false;
        }

        /// <summary>
        /// VisualTreeHelper.GetParent throws for non-visual objects such as inlines, so those use
        /// the logical parent. A visual with no visual parent, like a chip presenter, falls back to
        /// its logical parent.
        /// </summary>
        private static DependencyObject GetParent(DependencyObject obj)
        {
            return obj is Visual || obj is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(obj) ?? LogicalTreeHelper.GetParent(obj)
                : LogicalTreeHelper.GetParent(obj);
        }

        /// <summary>
        /// Return and Tab commit the text when it ends with a separator, and the key is then
        /// consumed. Otherwise Return raises TokenFieldDidEnter, and Tab falls through unhandled.
        /// </summary>
        private void TokenFieldKeyDown(object sender, KeyEventArgs keyEvent)
        {
            if (keyEvent.Key == Key.Return || keyEvent.Key == Key.Return || keyEvent.Key == Key.Tab)
            {
                var text = GetText();
                var token = GetToken(text);
                if (token != null && !string.IsNullOrWhiteSpace(token))
                {
                    ReplaceTextWithToken(text.Trim(), token);
                    TokenFieldChanged?.Invoke(this, null);
                    keyEvent.Handled = true;
                }
                else if (keyEvent.Key == Key.Return || keyEvent.Key == Key.Return)
                {
                    TokenFieldDidEnter?.Invoke(this, keyEvent);
                }
            }
        }

        private string GetText()
        {
            return new TextRange(Document.ContentStart, Document.ContentEnd).Text;
        }

        /// <summary>
        /// Restoring in finally keeps an exception inside update from leaving typing detection off.
        /// The handler is only re-added when it was attached before, so calls made while unloaded
        /// do not attach it.
        /// </summary>
        private void UpdateDocument(Action update)
        {
            // Our own replacement/insertion should not feed back through TokenFieldTextChanged. Manual
            // keyboard edits still pass through KeyDown/TextChanged normally and notify listeners there.
            var didAttachHandlers = AreEditingHandlersAttached;
            if (didAttachHandlers)
            {
                TextChanged -= TokenFieldTextChanged;
            }
            try
            {
                update();
            }
            finally
            {
                if (didAttachHandlers)
                {
                    TextChanged += TokenFieldTextChanged;
                }
            }
        }

        /// <summary>
        /// Looks at the Run text before the caret; typing "abc," commits the chip "abc". When no
        /// text precedes the caret, as after deleting a chip, it compares tokens with LastTokens
        /// and raises a change only if they differ.
        /// </summary>
        private void TokenFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            var text = CaretPosition.GetTextInRun(LogicalDirection.Backward);
            var token = GetToken(text);
            if (token != null)
            {
                ReplaceTextWithToken(text.Trim(), token);
                TokenFieldChanged?.Invoke(this, null);
            }
            else if (String.IsNullOrEmpty(text))
            {
                if (!GetTokens().SequenceEqual(LastTokens))
                {
                    TokenFieldChanged?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Strips exactly one character and trims, so "abc," gives "abc". A separator alone gives
        /// an empty string rather than null, and callers differ in whether they accept it.
        /// </summary>
        private string GetToken(string text)
        {
            if (TokenSeparators != null)
            {
                foreach (var tokenSep in TokenSeparators)
                {
                    if (text.EndsWith(tokenSep))
                    {
                        return text.Substring(0, text.Length - 1).Trim();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the first Run with visible text containing inputText. The chip goes before that
        /// Run; a Run equal to inputText is removed, otherwise only the text after the first match
        /// survives as a new Run. "abc,def" with input "abc," becomes chip "abc" followed by the
        /// Run "def"; text before the match is discarded.
        /// </summary>
        private void ReplaceTextWithToken(string inputText, string token)
        {
            UpdateDocument(() =>
            {
                var paragraph = GetParagraph();
                if (paragraph == null)
                {
                    return;
                }

                // Find the first non-empty run that still contains the committed raw text.
                // Empty editor-created runs must not shadow legitimate user text before commit.
                var inline = paragraph.Inlines.FirstOrDefault(item => item is Run run &&
                    !string.IsNullOrWhiteSpace(run.Text) &&
                    run.Text.Contains(inputText)) as Run;

                if (inline == null)
                {
                    return;
                }

                var tokenContainer = CreateTokenContainer(token);
                paragraph.Inlines.InsertBefore(inline, tokenContainer);

                if (inline.Text == inputText)
                {
                    paragraph.Inlines.Remove(inline);
                }
                else
                {
                    var split = inline.Text.IndexOf(inputText) + inputText.Length;
                    var remainRun = new Run(inline.Text.Substring(split));
                    paragraph.Inlines.InsertAfter(inline, remainRun);
                    paragraph.Inlines.Remove(inline);
                }
            });
        }

        /// <summary>
        /// The presenter's Tag points back to its container, so the press handler and
        /// TryGetTokenAtPoint can reach the inline from the visual. ForceCursor keeps the Arrow
        /// cursor over chips inside the editable area.
        /// </summary>
        private InlineUIContainer CreateTokenContainer(string token)
        {
            var presenter = new ContentPresenter
            {
                Content = token,
                ContentTemplate = TokenTemplate,
                Cursor = Cursors.Arrow,
                Focusable = false,
                ForceCursor = true
            };
            var container = new InlineUIContainer(presenter)
            {
                BaselineAlignment = BaselineAlignment.TextBottom
            };
            presenter.Tag = container;
            presenter.AddHandler(
                UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(TokenPresenterPreviewMouseLeftButtonDown),
                true);
            return container;
        }

        /// <summary>
        /// Prefers the caret's paragraph and falls back to the first block. Token operations work
        /// only within this one paragraph.
        /// </summary>
        private Paragraph GetParagraph()
        {
            if (CaretPosition.Paragraph is Paragraph paragraph)
            {
                return paragraph;
            }

            if (Document.Blocks.FirstBlock is Paragraph firstParagraph)
            {
                return firstParagraph;
            }

            return null;
        }

        /// <summary>
        /// Blank chip content returns null, so empty chips are left out of GetTokens and the copy
        /// and cut paths.
        /// </summary>
        private string ParseToken(InlineUIContainer ui)
        {
            if (ui.Child is ContentPresenter tokenBlock)
            {
                if (tokenBlock.Content is string text && !string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
            return null;
        }
    }
}
