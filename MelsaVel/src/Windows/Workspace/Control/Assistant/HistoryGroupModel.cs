/*
 * View models for a tree of assistant conversations. Each HistoryGroupModel wraps a conversation
 * folder and holds HistoryItemModel entries, one per conversation. Both types expose the same font
 * settings, IsGroup and IsExpanded, so the same bindings work on either kind of node; items always
 * report IsExpanded as false. Fonts are read from the app settings on every get and raise no
 * change notification.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using MelsaVel.Source.Models.AI;

namespace MelsaVel.Source.Windows.Workspace.Control.Assistant;

public class HistoryGroupModel : INotifyPropertyChanged
{
    /// <summary>
    /// These are plain fields that raise no PropertyChanged when they change.
    /// </summary>
    public bool IsLoaded;
    public bool IsLoading;
    private bool isExpanded;

    public HistoryGroupModel(AIConversationFolderModel folder)
    {
        Folder = folder;
        Items = new ObservableCollection<HistoryItemModel>();
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public AIConversationFolderModel Folder { get; }
    public string Name 
    { 
        get => Folder.FolderName;
        // Assignments are ignored; the name always comes from the folder.
        set { }
    }

    public ObservableCollection<HistoryItemModel> Items { get; set; }

    public string FontFamily => AppDelegate.AppSetting.GetLeftSideBarFontFamily();
    public double FontSize => AppDelegate.AppSetting.GetLeftSideBarFontSize();
    public string FontWeight => AppDelegate.AppSetting.GetLeftSideBarFontWeight();
    public string FontStyle => AppDelegate.AppSetting.GetLeftSideBarFontStyle();

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            // This notifies on every assignment, even when the value is unchanged.
            isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
        }
    }

    public bool IsGroup => true;
}

public class HistoryItemModel : INotifyPropertyChanged
{
    private bool isSelected;

    public HistoryItemModel(AIConversationModel conversation)
    {
        Conversation = conversation;
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public AIConversationModel Conversation { get; }
    public string Content
    { 
        get
        {
            // Shows the last message cut to 300 characters: a 450-character message yields its
            // first 300, and a 120-character one is returned whole. A conversation with no
            // messages shows the placeholder instead.
            var last = Conversation.Messages.LastOrDefault();
            if (last != null)
            {
                var content = last.Content;
                return content.Substring(0, Math.Min(300, content.Length));
            }
            else
            {
                return "<Empty chat>";
            }
        }
    }
    public string CreatedAt
    { 
        get
        {
            // The stored timestamp is a string. A parsed value is shown as a 12-hour time with a
            // day-period designator and no date, such as 03:07:09 PM; unparsable text gives an
            // empty string.
            if (DateTime.TryParse(Conversation.CreatedAt, out var time))
            {
                return time.ToString("hh:mm:ss tt");
            }
            return "";
        } 
    }

    public string FontFamily => AppDelegate.AppSetting.GetLeftSideBarFontFamily();
    public double FontSize => AppDelegate.AppSetting.GetLeftSideBarFontSize();
    public string FontWeight => AppDelegate.AppSetting.GetLeftSideBarFontWeight();
    public string FontStyle => AppDelegate.AppSetting.GetLeftSideBarFontStyle();

    public bool IsGroup => false;
    /// <summary>
    /// Items never expand, and the setter discards whatever value it is given.
    /// </summary>
    public bool IsExpanded { get => false; set { } }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
}
