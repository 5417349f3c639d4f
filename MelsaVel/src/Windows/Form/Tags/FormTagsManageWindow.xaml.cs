/*
 * Window for managing the tags in AppDelegate.AppSetting.Tags. LoadTags rebuilds TagsSource from
 * the dictionary keys. Every change to the settings is followed by a reload, a colour push to the
 * open windows through NotifyTagColorsChanged, and the TagsChanged event. A row enters rename mode
 * when double-clicked, unless it is a default tag, or when the row of a newly added tag loads.
 * Return or losing focus commits the rename; Escape cancels it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaVel.Source.Models.Setting;

namespace MelsaVel.Source.Windows.Form.Tags
{
    /// <summary>
    /// Interaction logic for FormTagsManageWindow.xaml
    /// </summary>
    public partial class FormTagsManageWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public void OnPropertyChanged(String name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>Raised after tags change so callers can refresh their own UI.</summary>
        public event EventHandler? TagsChanged;

        /// <summary>
        /// Holds the key of the tag just added so ColorRowLoaded can open it for editing when its
        /// row appears; it is then cleared so later loads don't reopen it.
        /// </summary>
        String? WillEditTag = null;

        public ObservableCollection<ColorRow> TagsSource { get; set; } = new ObservableCollection<ColorRow>();

        public FormTagsManageWindow()
        {
            InitializeComponent();
            LoadTags();
        }

        private void LoadTags()
        {
            // A null tag dictionary is treated as empty.
            var tags = AppDelegate.AppSetting.Tags ?? new Dictionary<String, String>();
            // Rows are rebuilt as new ColorRow objects, so any edit state on the old rows is
            // dropped.
            TagsSource.Clear();
            foreach (var item in tags)
            {
                TagsSource.Add(new ColorRow(item.Key));
            }
        }

        /// <summary>
        /// Opens the Windows color dialog for a tag row.
        /// </summary>
        private void ThemesChangeColor(Object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (button.DataContext is ColorRow row)
                {
                    // WinForms stuff, yuck.
                    var color = AppDelegate.AppSetting.GetTagColorFor(row.Key).Color;
                    // The WPF colour is converted to the WinForms dialog's type one channel at a
                    // time, alpha included, and back again on OK.
                    var dlg = new System.Windows.Forms.ColorDialog()
                    {
                        Color = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B),
                        FullOpen = true
                    };

                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        var brush = new SolidColorBrush(Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B));

                        AppDelegate.AppSetting.SaveTagColorFor(brush, row.Key);
                        // Settings are saved as soon as a colour is chosen.
                        AppDelegate.AppSetting.Save();
                        row.ColorChanged();
                        NotifyTagColorsChanged();
                    }
                }
            }
        }

        private void ColorRowDoubleClick(Object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem item)
            {
                if (item.DataContext is ColorRow row)
                {
                    // Default tags cannot be renamed, so double-clicking them does nothing.
                    if (!SettingConstants.DefaultTags.Contains(row.Key))
                    {
                        row.SetEdit(true);
                        // Only a TextBox named ColorRowKeyTb found inside the item is filled and
                        // focused.
                        if (Utils.ViewUtils.VisualDownwardSearch<TextBox>(item) is TextBox textbox && textbox.Name == "ColorRowKeyTb")
                        {
                            textbox.Text = row.Key;
                            // Focus is set 100 ms later; the continuation may run off the UI
                            // thread, so the focus calls go through the Dispatcher.
                            Task.Delay(100).ContinueWith(_ =>
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    Keyboard.Focus(textbox);
                                    textbox.Focus();
                                    textbox.SelectAll();
                                });
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the double-click handler, this one reads the row from the item's Header and acts
        /// only on the row whose key matches WillEditTag.
        /// </summary>
        private void ColorRowLoaded(Object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(WillEditTag) == false && sender is TreeViewItem item)
            {
                if (item.Header is ColorRow row)
                {
                    if (row.Key == WillEditTag)
                    {
                        row.SetEdit(true);
                        if (Utils.ViewUtils.VisualDownwardSearch<TextBox>(item) is TextBox textbox && textbox.Name == "ColorRowKeyTb")
                        {
                            textbox.Text = row.Key;
                            Task.Delay(100).ContinueWith(_ =>
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    Keyboard.Focus(textbox);
                                    textbox.Focus();
                                    textbox.SelectAll();
                                });
                            });
                        }
                        WillEditTag = null;
                    }
                }
            }
        }

        private void ColorKeyTextboxKeyDown(Object sender, KeyEventArgs e)
        {
            if (sender is TextBox textbox)
            {
                if (textbox.DataContext is ColorRow row)
                {
                    switch (e.Key)
                    {
                        case Key.Return:

                            // A rename moves the colour to the new key and removes the old one;
                            // unchanged text only leaves edit mode.
                            if(textbox.Text != row.Key)
                            {
                                // new Key
                                var tag = new ColorRow(textbox.Text);
                                // The colour is read before the old key is removed, because Color
                                // looks it up by that key.
                                var color = row.Color;
                                AppDelegate.AppSetting.Tags!.Remove(row.Key);
                                AppDelegate.AppSetting.SaveTagColorFor(color, tag.Key);
                            }

                            row.SetEdit(false);
                            LoadTags();
                            NotifyTagColorsChanged();
                            // TagsChanged is raised with null event arguments.
                            TagsChanged?.Invoke(this, null!);

                            break;
                        case Key.Escape:
                            row.SetEdit(false);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Losing focus commits the text the same way Return does.
        /// </summary>
        private void ColorKeyTextBoxLostFocus(Object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textbox)
            {
                if (textbox.DataContext is ColorRow row)
                {
                    if (textbox.Text != row.Key)
                    {
                        // new Key
                        var tag = new ColorRow(textbox.Text);
                        var color = row.Color;
                        AppDelegate.AppSetting.Tags!.Remove(row.Key);
                        AppDelegate.AppSetting.SaveTagColorFor(color, tag.Key);
                    }
                    row.SetEdit(false);
                    LoadTags();
                    NotifyTagColorsChanged();
                    TagsChanged?.Invoke(this, null!);
                }
            }
        }

        private void NotifyTagColorsChanged()
        {
            // The open windows are copied to a list first; only these four window types get their
            // tag colours refreshed.
            foreach (var window in Application.Current.Windows.OfType<Window>().ToList())
            {
                if (window is MainWindow mainWindow)
                {
                    mainWindow.UpdateTagColors();
                }
                else if (window is DatabaseBackup.DatabaseBackupWindow backupWindow)
                {
                    backupWindow.UpdateTagColors();
                }
                else if (window is DatabaseRestore.DatabaseRestoreWindow restoreWindow)
                {
                    restoreWindow.UpdateTagColors();
                }
                else if (window is Workspace.OpenWorkspaceWindow workspaceWindow)
                {
                    workspaceWindow.UpdateTagColors();
                }
            }
        }

        private void AddTag(Object sender, RoutedEventArgs e)
        {
            // Picks the first free name: "tag", then "tag 0", "tag 1" and so on; if "tag" and "tag
            // 0" are taken, the key becomes "tag 1".
            var key = "tag";

            var number = 0;
            while (AppDelegate.AppSetting.Tags!.ContainsKey(key))
            {
                key = $"tag {number}";
                number += 1;
            }

            // Set before LoadTags so that ColorRowLoaded sees it when the new row is created.
            WillEditTag = key;

            // A new tag starts with an empty colour value.
            AppDelegate.AppSetting.Tags!.Add(key, "");
            AppDelegate.AppSetting.Save();

            LoadTags();
            NotifyTagColorsChanged();
            TagsChanged?.Invoke(this, null!);
        }

        private void RemoveTag(object sender, RoutedEventArgs e)
        {
            // With no row selected, nothing happens.
            if (TagsTreeView.SelectedItem is ColorRow row)
            {
                if (SettingConstants.DefaultTags.Contains(row.Key))
                {
                    Alert.Show(Localizer.Localized("You_cannot_remove_default_tags"), Localizer.Localized("Error"));
                    return;
                }

                AppDelegate.AppSetting.Tags!.Remove(row.Key);
                AppDelegate.AppSetting.Save();
                LoadTags();
                NotifyTagColorsChanged();
                TagsChanged?.Invoke(this, null!);
            }
        }
        private void ResetDefaultColor(Object sender, RoutedEventArgs e)
        {
            // Restore each default tag's color to empty.
            foreach (var item in SettingConstants.DefaultTags)
            {
                // Default tags that are missing are added back; custom tags keep their colours.
                if (AppDelegate.AppSetting.Tags!.ContainsKey(item))
                {
                    AppDelegate.AppSetting.Tags[item] = "";
                }
                else
                {
                    AppDelegate.AppSetting.Tags!.Add(item, "");
                }
            }
            AppDelegate.AppSetting.Save();
            LoadTags();
            NotifyTagColorsChanged();
            TagsChanged?.Invoke(this, null!);
        }
    }

}
