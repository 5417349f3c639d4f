/*
 * Edits a favorite SQL query stored as a .sql file plus a .sql.tag file that holds its
 * comma-separated tags. The window is in create mode while FavoriteQuery is null, writing new
 * files under ParentFolder, and in edit mode otherwise, rewriting or renaming the files beside the
 * existing one. A watcher on the query file reloads the editor when the file changes on disk, and
 * asks first if the editor has unsaved text. Saving stops the watcher, and it is restarted only
 * after a successful write; OriginalText records the last text loaded or saved so edits can be
 * detected.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System;
using System.Text;
using ICSharpCode.AvalonEdit.Utils;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;
using MelsaVel.Source.Windows.Workspace;

namespace MelsaVel.Source.Windows.Workspace;

public partial class FavoriteEditorWindow : Window
{

    /// <summary>
    /// Null means a new query is being created; the first successful save assigns it, and later
    /// saves take the edit path.
    /// </summary>
    public Query? FavoriteQuery;

    /// <summary>
    /// Read only in create mode, as the folder for the new files.
    /// </summary>
    public string ParentFolder;

    /// <summary>
    /// Baseline for IsEdited and for skipping an unchanged text write on save; it is updated on
    /// every load and on every successful edit-mode save.
    /// </summary>
    private string OriginalText = "";
    private DirectoryWatcher? Watcher;

    public FavoriteEditorWindow(string parentFolder, string content, string title)
    {
        ParentFolder = parentFolder;
        InitializeComponent();
        NameField.Text = title;
        EditorController.SetText(content);

        // Name field focus is deferred to Loaded because the window is not shown yet during
        // construction.
        Loaded += (a, b) => NameField.Focus();
    }

    public FavoriteEditorWindow(Query favorite)
    {
        FavoriteQuery = favorite;
        InitializeComponent();
        EditorController.Container.BorderThickness = new Thickness(1);
        NameField.Text = FavoriteQuery.Name;
        // Tags are stored comma-joined, so "report,daily" becomes the tokens "report" and "daily".
        KeywordTokenField.AddTokens(FavoriteQuery.Tags.Split(',').ToList());
        LoadContentFromPath(FavoriteQuery.FilePath);
        StartWatcher();
        Loaded += (a, b) => NameField.Focus();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        StopWatcher();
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

    private void SaveFavorite(object sender, RoutedEventArgs e)
    {
        if (SaveFavorite())
            Close();
    }

    private bool SaveFavorite()
    {
        KeywordTokenField.EndEditing();
        if (NameField.Text == "")
        {
            Alert.ShowInMain(Localizer.Localized("Name_cant_be_empty"), Localizer.Localized("Error"));
            return false;
        }

        // Captured so that keyboard focus can be restored after the token field is rebuilt on
        // success.
        var focusView = Keyboard.FocusedElement;
        bool result = false;

        // The watcher is stopped so this window's own writes below do not raise a change
        // notification and trigger a reload.
        StopWatcher();

        if (FavoriteQuery == null)
        {
            // For the name "daily" this writes "daily.sql" and, beside it, "daily.sql.tag".
            string path = Path.Combine(ParentFolder, NameField.Text + ".sql");
            string tagPath = path + ".tag";
            var keyword = string.Join(",", KeywordTokenField.GetTokens());

            if (File.Exists(path))
            {
                Alert.ShowInMain(string.Format(Localizer.Localized("Query_name_exists_create"), NameField.Text), Localizer.Localized("Error"));
                return false;
            }

            // The tag file is written only if the query text was written, and result stays false
            // when either write fails.
            if (SystemService.WriteFile(EditorController.QueryEditor.Text, path))
            {
                result = SystemService.WriteFile(keyword, tagPath);
            }

            if (result)
            {
                // Once the files exist, the query object is created and the watcher can start,
                // which switches the window into edit mode.
                FavoriteQuery = new Query(NameField.Text, path, keyword);
                KeywordTokenField.ClearTokens();
                KeywordTokenField.AddTokens(FavoriteQuery.Tags.Split(',').ToList());
                StartWatcher();
                Keyboard.Focus(focusView);
            }
            return result;
        }

        // The new path stays in the current file's directory, so "C:/fav/sub/old.sql" renamed to
        // "new" becomes "C:/fav/sub/new.sql".
        string newPath = Path.Combine(Path.GetDirectoryName(FavoriteQuery.FilePath), NameField.Text + ".sql");
        string newTagPath = newPath + ".tag";
        var tag = string.Join(",", KeywordTokenField.GetTokens());
        var isNameChanged = NameField.Text != FavoriteQuery.Name;

        if (isNameChanged)
        {
            if (File.Exists(newPath))
            {
                Alert.ShowInMain(string.Format(Localizer.Localized("Query_name_exists_rename"), FavoriteQuery.Name, NameField.Text), Localizer.Localized("Error"));
                return false;
            }

            // On rename the old files are deleted only after the new ones are written, so a failed
            // write leaves the old copy on disk.
        }

        var text = EditorController.QueryEditor.Text;
        bool textSaved = true;
        // A rename always writes the text, so the new file exists; otherwise the text is written
        // only if it differs from OriginalText. The tag file is always rewritten.
        if (isNameChanged || text != OriginalText)
        {
            textSaved = SystemService.WriteFile(text, newPath);
        }

        if (textSaved)
        {
            result = SystemService.WriteFile(tag, newTagPath);
        }

        if (result)
        {
            var oldPath = FavoriteQuery.FilePath;
            // After a successful save the editor counts as unedited, so a later disk change
            // reloads without a prompt.
            OriginalText = text;
            FavoriteQuery.Name = NameField.Text;
            FavoriteQuery.FilePath = newPath;
            FavoriteQuery.DisplayName = Path.GetFileName(newPath);
            FavoriteQuery.Tags = tag;
            KeywordTokenField.ClearTokens();
            KeywordTokenField.AddTokens(FavoriteQuery.Tags.Split(',').ToList());
            StartWatcher();
            Keyboard.Focus(focusView);

            if (isNameChanged)
            {
                SystemService.DelFile(oldPath);
                SystemService.DelFile(oldPath + ".tag");
                // The old path is passed along with the already-updated query.
                HistoryService.NotifyFavoriteQueryRenamed(oldPath, FavoriteQuery);
            }
        }

        return result;
    }

    /// <summary>
    /// Escape closes the window without saving; Ctrl+S saves and keeps the window open.
    /// </summary>
    void WindowKeyDownHandler(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
        else if (e.Key == Key.S)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                SaveFavorite();
            }
        }
    }

    bool IsEdited { get => EditorController.QueryEditor.Text != OriginalText; }

    /// <summary>
    /// Does nothing without a query or an existing file. Any previous watcher is closed and
    /// unsubscribed before a new one watches only this file name for last-write changes.
    /// </summary>
    void StartWatcher()
    {
        if (FavoriteQuery == null)
            return;

        var path = Directory.GetParent(FavoriteQuery.FilePath).FullName;
        var name = Path.GetFileName(FavoriteQuery.FilePath);
        if (!File.Exists(FavoriteQuery.FilePath) || string.IsNullOrEmpty(path) || string.IsNullOrEmpty(name))
            return;

        if (Watcher != null)
        {
            Watcher.Close();
            Watcher.OnChanged -= WatcherReceiveChanges;
        }

        Watcher = new DirectoryWatcher(path, name, NotifyFilters.LastWrite);
        Watcher.OnChanged += WatcherReceiveChanges;
    }

    void StopWatcher()
    {
        if (Watcher != null)
        {
            Watcher.Close();
            Watcher.OnChanged -= WatcherReceiveChanges;
            Watcher = null;
        }
    }

    /// <summary>
    /// With unsaved text the user chooses: the Yes button is labelled Ignore, and the No button,
    /// labelled Reload, reloads the file. Without unsaved text the reload happens silently.
    /// </summary>
    private void WatcherReceiveChanges(object sender, EventArgs e)
    {
        if (FavoriteQuery == null)
            return;

        if (IsEdited)
        {
            var fileName = Path.GetFileName(FavoriteQuery.FilePath);
            var title = "Warning";
            var msg = fileName + " has changed on disk. Do you want to reload it?";
            var result = Alert.Show(msg, title, new AlertOption
            {
                Owner = this,
                ButtonType = MessageBoxButton.YesNo,
                OkTitle = "Ignore",
                NoTitle = "Reload"
            });
            if (result == MessageBoxResult.No)
            {
                LoadContentFromPath(FavoriteQuery.FilePath);
            }
        }
        else
        {
            LoadContentFromPath(FavoriteQuery.FilePath);
        }
    }

    /// <summary>
    /// A missing file is ignored. The caret offset is kept when it still fits the new text;
    /// otherwise the caret moves to the end, so offset 50 in 30-character content becomes 30, and
    /// empty content gets no selection.
    /// </summary>
    void LoadContentFromPath(string path)
    {
        if (!File.Exists(path))
            return;

        // On a read failure the error is shown and the editor is left untouched.
        string content = "";
        try
        {
            content = FileReader.ReadFileContent(path, Encoding.UTF8);
        }
        catch (Exception e)
        {
            Alert.Show(e.Message, "Error");
            return;
        }
        var oldIdx = EditorController.QueryEditor.SelectionStart;
        EditorController.SetText(content);
        OriginalText = content;
        if (oldIdx >= 0 && oldIdx < content.Length)
        {
            EditorController.QueryEditor.Select(oldIdx, 0);
        }
        else if (content.Length > 0)
        {
            EditorController.QueryEditor.Select(content.Length, 0);
        }
    }
}
