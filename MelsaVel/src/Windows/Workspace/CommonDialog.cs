using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Workspace.Control;
using System.Windows;
using System.Windows.Input;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// The base of the workspace's editing dialogs (checks, triggers, the pending-change SQL
    /// preview): a window that drags by its background, saves with Ctrl+S, and commits or
    /// discards the pending changes of the workspace it was opened over.
    /// </summary>
    public class CommonDialog : Window
    {
        public CommonDialog()
        {
            KeyDown += DialogKeydown;
            MouseLeftButtonDown += DialogDragWindow;
        }

        public virtual void DialogDragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        public virtual void DialogKeydown(object sender, KeyEventArgs e)
        {
            if (e.Handled) return;
            if (KeyboardExtension.IsControlOn(e, Key.S))
            {
                e.Handled = true;
                Commit();
            }
        }

        /// <summary>
        /// The workspace of the selected tab of the owner window, whose pending changes the
        /// dialog commits or discards; null when the owner is no workspace window.
        /// </summary>
        protected WorkspaceController OwnerWorkspace
            => ((Owner as WorkspaceWindow)?.WorkspaceTab.SelectedItem as WorkspaceTabItem)?.Workspace;

        public virtual void Commit()
        {
            OwnerWorkspace?.CommitChanges();
        }

        public virtual void Discard()
        {
            OwnerWorkspace?.DiscardChanges();
        }
    }
}
