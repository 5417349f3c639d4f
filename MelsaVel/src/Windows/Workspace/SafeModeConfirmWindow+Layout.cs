/*
 * Reshapes an already-built SafeModeConfirmWindow for other prompts: approving an agent's query,
 * confirming statements flagged by NoWhereWarning, and adding a warning note. Each mode relabels
 * the title, caption and buttons. It collapses the password box but keeps its container visible,
 * so the note text still shows, and it lets the caption wrap at automatic height.
 * ContentGrid.Width is recomputed from the native frame at call time, on Loaded and on every
 * SizeChanged. These methods are meant to run before ShowValidation, because their Loaded handlers
 * only fire if attached before the window loads.
 */
using System;
using System.Windows;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace {
    public partial class SafeModeConfirmWindow : Window {
        public void ShowAsAgentApproval(string connectionName) {
            Localizer.SetLocalizedText(TitleLabel, "MCP_Approve_agent_query");
            CaptionLabel.Text = string.Format(Localizer.Localized("MCP_Agent_wants_to_run_query"), connectionName);
            Localizer.SetLocalizedText(PasswordRequiredLabel, "MCP_Agent_approval_note");
            PasswordRequiredLabel.TextWrapping = TextWrapping.Wrap;
            CaptionLabel.TextWrapping = TextWrapping.Wrap;
            CaptionLabel.TextAlignment = TextAlignment.Center;
            // NaN makes the height automatic, so a wrapped caption grows with its text. MinHeight
            // keeps at least one line.
            CaptionLabel.Height = double.NaN;
            CaptionLabel.MinHeight = 22;
            UpdateWindowSize();
            Loaded += (_, _) => UpdateWindowSize();
            SizeChanged += (_, _) => UpdateWindowSize();
            DatabasePasswordBox.Visibility = Visibility.Collapsed;
            PasswordContainer.Height = double.NaN;
            PasswordContainer.Visibility = Visibility.Visible;
            // Restores the gap that RenderLayout sets to 0 for an empty query or for levels 0 and
            // 1.
            PaddingRow.Height = new GridLength(12);
            CancelButton.SetResourceReference(ContentProperty, "MCP_Deny");
            ConfirmButton.SetResourceReference(ContentProperty, "MCP_Allow");
        }

        public void ShowWarningNote(string message) {
            WarningNoteLabel.Text = message;
            WarningNoteLabel.Visibility = Visibility.Visible;
            // Starts the width tracking only if no earlier call already did.
            KeepContentWithinWindow();
        }

        public void ShowAsNoWhereWarning(string message, string actionKey) {
            Localizer.SetLocalizedText(TitleLabel, "NoWhere_title");
            CaptionLabel.Text = message;
            CaptionLabel.TextWrapping = TextWrapping.Wrap;
            CaptionLabel.TextAlignment = TextAlignment.Center;
            CaptionLabel.Height = double.NaN;
            CaptionLabel.MinHeight = 22;
            Localizer.SetLocalizedText(PasswordRequiredLabel, "NoWhere_silent_mode_note");
            PasswordRequiredLabel.TextWrapping = TextWrapping.Wrap;
            DatabasePasswordBox.Visibility = Visibility.Collapsed;
            PasswordContainer.Height = double.NaN;
            PasswordContainer.Visibility = Visibility.Visible;
            PaddingRow.Height = new GridLength(12);
            ConfirmButton.SetResourceReference(ContentProperty, actionKey);
            CancelButton.SetResourceReference(ContentProperty, "Cancel");
            // Cancel becomes a default button and takes focus now and again on Loaded, so the
            // prompt opens on the choice that does not run the statements.
            CancelButton.IsDefault = true;
            System.Windows.Input.FocusManager.SetFocusedElement(ContentGrid, CancelButton);
            Loaded += (_, _) => CancelButton.Focus();
            KeepContentWithinWindow();
        }

        private void KeepContentWithinWindow() {
            // A window that gets both a warning note and the no-WHERE layout would otherwise add
            // the Loaded and SizeChanged handlers twice.
            if (KeepsContentWithinWindow) return; // hook the window once
            KeepsContentWithinWindow = true;
            UpdateNcShrunkSize();
            Loaded += (_, _) => UpdateNcShrunkSize();
            SizeChanged += (_, _) => UpdateNcShrunkSize();
        }

        private void UpdateWindowSize() {
            // Width is the content area minus the window border and frame inset on each side,
            // floored at 0. For example, 400 − 1 − 1 − 8 − 8 gives 382.
            double contentWidth = WindowNativeFrame.GetContentAreaWidth(this);
            Thickness inset = WindowNativeFrame.GetFrameContentInset(this);
            ContentGrid.Width = Math.Max(0,
                contentWidth - BorderThickness.Left - BorderThickness.Right - inset.Left - inset.Right);
            // Left alignment pins the narrowed grid to the left edge, so it does not center inside
            // leftover space.
            ContentGrid.HorizontalAlignment = HorizontalAlignment.Left;
        }

        private void UpdateNcShrunkSize() {
            double contentWidth = WindowNativeFrame.GetContentAreaWidth(this);
            Thickness inset = WindowNativeFrame.GetFrameContentInset(this);
            ContentGrid.Width = Math.Max(0,
                contentWidth - BorderThickness.Left - BorderThickness.Right - inset.Left - inset.Right);
            ContentGrid.HorizontalAlignment = HorizontalAlignment.Left;
        }
    }
}
