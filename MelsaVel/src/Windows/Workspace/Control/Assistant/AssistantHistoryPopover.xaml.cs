/*
 * Shows caller-supplied conversation folders as expandable groups of conversation items, and
 * raises HistoryDidSelect when an item is double-clicked. The window closes itself when it loses
 * activation, on Escape, or after a selection. Popovers can be chained: assigning another popover
 * to ParentWindow registers this one in that popover's Children list. CloseIfNeeded will not close
 * while owned windows or registered children remain, and otherwise passes the close on to an
 * active parent popover. The groups are built once in the constructor, right after
 * InitializeComponent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MelsaVel.Source.Models.AI;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control.Assistant
{
    public partial class AssistantHistoryPopover : Window, INotifyPropertyChanged
    {
        private readonly DatabaseService DatabaseSv;
        private Window? _ParentWindow;

        /// <summary>
        /// Read only by LoadTreeView, which copies each folder into new group and item models, so
        /// conversations added to a folder later do not appear until LoadTreeView runs again.
        /// </summary>
        private readonly List<AIConversationFolderModel> Folders;

        /// <summary>
        /// Popovers whose ParentWindow is this window; only the ParentWindow setter adds or removes
        /// entries, and a non-empty list keeps this window open.
        /// </summary>
        public readonly List<Window> Children = new List<Window>();
        public ObservableCollection<HistoryGroupModel> Groups { get; set; } = new ObservableCollection<HistoryGroupModel>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AssistantHistoryPopover"/> class.
        /// Loads the folder tree.
        /// </summary>
        /// <param name="databaseSv">Database service.</param>
        /// <param name="folders">Pre-loaded folder list with conversations.</param>
        public AssistantHistoryPopover(DatabaseService databaseSv, List<AIConversationFolderModel> folders)
        {
            this.DatabaseSv = databaseSv;
            this.Folders = folders;
            this.InitializeComponent();
            this.LoadTreeView();
        }

        /// <summary>
        /// With parent A and child B, B has no children, so it detaches from A (leaving A.Children
        /// empty), closes, and then lets A close too if A is active.
        /// </summary>
        public void CloseIfNeeded()
        {
            if (this.OwnedWindows.Count > 0)
            {
                return;
            }
            if (this.Children.Count == 0)
            {
                Window? parent = this.ParentWindow;
                // Detaching before the parent is asked to close matters, because otherwise this
                // popover would still be in the parent's Children and the parent would stay open.
                this.ParentWindow = null;
                // Close is only called while visible, since this method can run again on an
                // already closed window, for example after Escape and then deactivation.
                if (this.IsVisible)
                {
                    this.Close();
                }
                if (parent is AssistantHistoryPopover popover && popover.IsActive)
                {
                    popover.CloseIfNeeded();
                }
            }
        }

        /// <summary>
        /// Clicking outside the popover deactivates it, which is what dismisses it.
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            this.CloseIfNeeded();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        private void AssistantHistoryPopoverKeyDown(object sender, KeyEventArgs e)
        {
            // The handler only acts when the sender is the window itself.
            if (sender == this)
            {
                if (e.Key == Key.Escape)
                {
                    this.CloseIfNeeded();
                }
            }
        }

        public Window? ParentWindow
        {
            get => this._ParentWindow;
            // Keeps both parents' Children lists consistent: removes this popover from the old
            // parent and adds it to the new one without duplicates, and assigning null just
            // detaches it.
            set
            {
                if (this._ParentWindow is AssistantHistoryPopover currentParent)
                {
                    if (currentParent.Children.Contains(this))
                    {
                        currentParent.Children.Remove(this);
                    }
                }

                if (value is AssistantHistoryPopover newParent)
                {
                    if (!newParent.Children.Contains(this))
                    {
                        newParent.Children.Add(this);
                    }
                }
                this._ParentWindow = value;
            }
        }

        public event HistoryDidSelectEventHandler? HistoryDidSelect;
        public delegate void HistoryDidSelectEventHandler(AIConversationModel conversation);
        public event PropertyChangedEventHandler? PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Converts folder/conversation data into the group/item hierarchy.
        /// Auto-expands the first group.
        /// </summary>
        private void LoadTreeView()
        {
            // Clearing first means a repeated call rebuilds the groups instead of appending
            // duplicates.
            this.Groups.Clear();
            this.Folders
                .Select(folder =>
                {
                    HistoryGroupModel group = new HistoryGroupModel(folder);
                    folder.Conversations
                        .Select(c => new HistoryItemModel(c))
                        .ToList()
                        .ForEach(i => group.Items.Add(i));
                    return group;
                })
                .ToList()
                .ForEach(
                    o => this.Groups.Add(o)
                );

            // Only the first group starts expanded; an empty folder list leaves nothing to expand.
            if (this.Groups.Count > 0)
            {
                var group = this.Groups.FirstOrDefault();
                if (group != null)
                {
                    group.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Single-click: select items, or toggle group expand/collapse.
        /// </summary>
        private void TreeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem tvi)
            {
                if (tvi.DataContext is HistoryItemModel item)
                {
                    item.IsSelected = true;
                }
                else if (tvi.DataContext is HistoryGroupModel group)
                {
                    // Preview events tunnel through the group's TreeViewItem before reaching a
                    // child item row, so this check stops a click on an item from also collapsing
                    // its group.
                    if (e.OriginalSource is FrameworkElement { DataContext: HistoryItemModel })
                    {
                        // Click landed on an item row, not the group header
                    }
                    else
                    {
                        group.IsExpanded = !group.IsExpanded;
                    }
                }
            }
        }

        private void TreeViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem tvi)
            {
                // Group models are passed on as well; HandleDoubleClick ignores anything that is
                // not an item.
                object model = tvi.DataContext;
                this.HandleDoubleClick(model);
                e.Handled = true;
            }
        }

        private void HandleDoubleClick(object model)
        {
            if (model is HistoryItemModel item)
            {
                // Subscribers receive the conversation before the popover tries to close.
                HistoryDidSelect?.Invoke(item.Conversation);
                this.CloseIfNeeded();
            }
        }
    }
}
