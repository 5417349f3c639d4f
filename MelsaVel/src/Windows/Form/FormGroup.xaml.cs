/*
 * A dialog that edits one connection group's name and icon and then saves them. The constructor
 * loads the current name and stored icon bytes. The icon buttons set a pending file path or clear
 * both the path and the stored bytes, and raise change notifications so the bound preview
 * refreshes. The save handler copies the name back, gives a new group an ID, saves it, writes the
 * icon only if the user changed it, signals a reload and closes.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Components;
namespace MelsaVel.Source.Windows.Form
{
    /// <summary>
    /// Form To Create/Edit a Connection Group
    /// </summary>
    /// 
    //////////////////////////////////////////////////////////////////////////////////////
    /// Please refer ConnectionGroup model to know which fields you can access or create
    /////////////////////////////////////////////////////////////////////////////////////

    public partial class FormGroup : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Avoid exist files  > LIMIT_FILE_SIZE_IN_MB
        /// </summary>
        private const int LIMIT_FILE_SIZE_IN_MB = 5;
        /// <summary>
        /// The group being edited; it is changed in place, so callers holding the same instance see
        /// the new values.
        /// </summary>
        private readonly ConnectionGroup Group;
        /// <summary>
        /// Icon bytes loaded from the service; they are shown only while no new file has been
        /// picked.
        /// </summary>
        private byte[] StoredGroupIcon;
        /// <summary>
        /// Path of a newly picked icon file; when set it takes precedence over StoredGroupIcon for
        /// both the preview and the button state.
        /// </summary>
        private string GroupIconPath;
        /// <summary>
        /// Set by choosing or clearing an icon and checked by SaveGroupIcon, so saving an unchanged
        /// icon is skipped.
        /// </summary>
        private bool NeedsUpdateIcon = false;
        /// <summary>
        /// Guards SaveAndClose against a second click while the first save is still awaiting.
        /// </summary>
        private bool IsSaving = false;
        /// <summary>
        /// https://docs.microsoft.com/en-us/dotnet/desktop/wpf/data/data-binding-overview?view=netframeworkdesktop-4.8
        /// https://stackoverflow.com/questions/17127283/when-should-i-call-onpropertychanged-in-wpf/17129100#17129100
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler? ConnectionReload;
        public BitmapImage GroupIconSource
        {
            get
            {
                try
                {
                    // A picked path wins over the stored bytes; if the picked file no longer
                    // exists, iconData is null and the default image is used.
                    byte[]? iconData = GroupIconPath is null
                        ? StoredGroupIcon
                        : File.Exists(GroupIconPath)
                            ? File.ReadAllBytes(GroupIconPath)
                            : null;
                    if (iconData != null)
                    {
                        var bitmap = new BitmapImage();
                        using (var stream = new MemoryStream(iconData))
                        {
                            bitmap.BeginInit();
                            // OnLoad decodes the whole stream during EndInit, so the bitmap stays
                            // usable after the using block disposes the MemoryStream.
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = stream;
                            bitmap.EndInit();
                        }
                        return bitmap;
                    }
                }
                catch { }

                // Used when there is no icon data or when reading or decoding throws.
                return new BitmapImage(new Uri("pack://application:,,,/Images/connection@2x.png"));
            }
        }
        public FormGroup(ConnectionGroup group)
        {
            Group = group;
            InitializeComponent();
            LoadGroup(group);
        }
        private void LoadGroup(ConnectionGroup group)
        {
            GroupName.Text = group.Name;
            StoredGroupIcon = ConnectionService.GroupIcon(group.Key);
            UpdateGroupIconState();
            this.OnPropertyChanged("GroupIconSource");
        }
        private void UpdateGroupIconState()
        {
            // Uses the same precedence as GroupIconSource, so the Choose/Clear buttons match what
            // the preview shows.
            bool hasIcon = GroupIconPath is null
                ? StoredGroupIcon != null
                : File.Exists(GroupIconPath);
            ChooseIconBtn.Visibility = hasIcon ? Visibility.Collapsed : Visibility.Visible;
            ClearIconBtn.Visibility = hasIcon ? Visibility.Visible : Visibility.Collapsed;
        }
        private void Close(Object sender, RoutedEventArgs e)
        {
            Close();
        }
        private async void SaveAndClose(Object sender, RoutedEventArgs e)
        {
            if (IsSaving)
            {
                return;
            }

            IsSaving = true;
            try
            {
                // IsLoaded is checked after the await because the window may have been closed
                // while the guard was waiting.
                if (await ConnectionSourceGuard.RefusesSavingAsync(Group, this) || !IsLoaded)
                {
                    return;
                }
                BuildGroup();
                // A group without an ID is new: it gets its ID and joins its Source's list.
                if (string.IsNullOrWhiteSpace(Group.ID))
                {
                    var record = Group.BuildRaw();
                    // New IDs are upper-case GUID strings.
                    record["ID"] = Guid.NewGuid().ToString().ToUpperInvariant();
                    Group.InitData(record, Group.SourceID);
                    ConnectionService.CreateGroup(Group);
                }
                Group.Save();
                // Runs after the ID is assigned, because SaveGroupIcon does nothing for a group
                // without an ID.
                SaveGroupIcon();
                ConnectionReload?.Invoke(false, e);
                Close();
            }
            finally
            {
                IsSaving = false;
            }
        }
        private void BuildGroup()
        {
            Group.Name = GroupName.Text;
        }
        private void SaveGroupIcon()
        {
            // Clears the flag first, so a later call writes nothing unless the icon is changed
            // again.
            if (string.IsNullOrWhiteSpace(Group.ID) || !NeedsUpdateIcon)
            {
                return;
            }
            NeedsUpdateIcon = false;

            byte[]? iconData = null;
            if (!string.IsNullOrWhiteSpace(GroupIconPath))
            {
                try
                {
                    using var image = System.Drawing.Image.FromFile(GroupIconPath);
                    using var stream = new MemoryStream();
                    // Re-encodes the file in its own format, so the saved bytes match a decoded
                    // image rather than the raw file.
                    image.Save(stream, image.RawFormat);
                    iconData = stream.ToArray();
                    stream.Close();
                }
                catch { }
            }

            var group = Group;
            // Groups from the "local" source are written synchronously; other sources are written
            // on a thread pool thread.
            if (group.SourceID == "local")
            {
                ConnectionService.SaveGroupIcon(group, iconData);
                group.OnPropertyChanged(nameof(ConnectionGroup.GroupIconSource));
                return;
            }

            // The dispatcher is captured so the change notification is raised back on the UI
            // thread once the background write finishes.
            Dispatcher dispatcher = Dispatcher;
            Task.Run(() => ConnectionService.SaveGroupIcon(group, iconData))
                .ContinueWith(_ => dispatcher.BeginInvoke(
                    new Action(() => group.OnPropertyChanged(nameof(ConnectionGroup.GroupIconSource)))));
        }
        private void ChooseIconClicked(Object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                Filter = "Image files (*.png;*.jpeg;*.gif;*.bmp)|*.png;*.jpeg;*.gif;*.bmp|All files (*.*)|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                string candidatePath = openFileDialog.FileName;
                long fileSize = new FileInfo(candidatePath).Length;
                // 5 × 1024 × 1024 = 5,242,880 bytes; a file of exactly that size is still
                // accepted.
                long limitFileSize = LIMIT_FILE_SIZE_IN_MB * 1024 * 1024;
                if (fileSize <= limitFileSize)
                {
                    GroupIconPath = candidatePath;
                    NeedsUpdateIcon = true;
                }
                else
                {
                    Alert.Show($"The icon must have size less than {LIMIT_FILE_SIZE_IN_MB}MB", "Warning");
                    return;
                }
            }
            UpdateGroupIconState();
            this.OnPropertyChanged("GroupIconSource");
            this.Group.OnPropertyChanged("GroupIconSource");
        }
        private void ClearIconClicked(Object sender, RoutedEventArgs e)
        {
            GroupIconPath = null;
            // Clearing both sources makes the preview show the default image, and SaveGroupIcon
            // then passes null icon data.
            StoredGroupIcon = null;
            NeedsUpdateIcon = true;
            UpdateGroupIconState();
            this.OnPropertyChanged("GroupIconSource");
            this.Group.OnPropertyChanged("GroupIconSource");
        }
    }
}
