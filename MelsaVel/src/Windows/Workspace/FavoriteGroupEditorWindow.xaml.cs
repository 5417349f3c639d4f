/*
 * Names a favorite group. With no FavoriteGroup it creates a group under ParentGroup; with one, it
 * renames the group's directory in place. The window closes only when the operation succeeds.
 */
using System.Windows;
using System.Windows.Input;
using System.IO;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace;
using MelsaVel.Source.Drivers.SQL.Base;

public partial class FavoriteGroupEditorWindow : Window
{

    /// <summary>
    /// The constructor leaves this null; when it is assigned, saving renames this group instead of
    /// creating one.
    /// </summary>
    public FavoriteSection? FavoriteGroup;
    public string ParentGroup;

    public FavoriteGroupEditorWindow(string parentGroup)
    {
        ParentGroup = parentGroup;
        InitializeComponent();
    }
    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
        {
            this.DragMove();
        }
    }

    private void Close(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SaveAndClose(object sender, RoutedEventArgs e)
    {
        if (GroupName.Text == "")
        {
            Alert.ShowInMain(Localizer.Localized("Name_cant_be_empty"), Localizer.Localized("Error"));
            return;
        }
        bool result;
        if (FavoriteGroup == null)
        {
            result = HistoryService.AddFavoriteGroup(GroupName.Text, this.ParentGroup);
        }
        else
        {
            var parentDir = Path.GetDirectoryName(FavoriteGroup.Path);
            // The directory is moved to a sibling with the new name, so "C:/fav/old" becomes
            // "C:/fav/new".
            result = SystemService.MoveDir(FavoriteGroup.Path, parentDir + "/" + GroupName.Text);
        }
        if (result) Close();
    }
}
