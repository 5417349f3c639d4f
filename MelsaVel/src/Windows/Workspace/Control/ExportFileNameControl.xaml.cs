/*
 * Shows a file-name preview for an export or a backup and returns the name to use. The name is
 * built by ExportFileNameService from a stored pattern list unless the user has typed in the text
 * box. A Configure call picks the context and which settings list applies, then refills the
 * preview. IsUpdating marks programmatic text changes so that only user typing switches to manual
 * mode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class ExportFileNameControl : UserControl
    {
        private enum PatternStorage { Export, Backup }

        /// <summary>
        /// The context used for the preview and as the fallback when GetFileName gets no context.
        /// </summary>
        ExportFileNameContext Context = new ExportFileNameContext();
        private PatternStorage Storage;
        bool IsUpdating;
        /// <summary>
        /// Set once the user edits the text box; while set, GetFileName returns the typed text and
        /// ignores both the patterns and any context passed in.
        /// </summary>
        bool IsManual;

        public ExportFileNameControl()
        {
            InitializeComponent();
        }

        public void ConfigureForExport(ExportFileNameContext context)
        {
            Configure(context, PatternStorage.Export);
        }

        public void ConfigureForBackup(ExportFileNameContext context)
        {
            Configure(context, PatternStorage.Backup);
        }

        void Configure(ExportFileNameContext context, PatternStorage storage)
        {
            Context = context;
            Storage = storage;
            IsManual = false;
            ReloadPreview();
        }

        public string GetFileName(ExportFileNameContext context = null)
        {
            if (IsManual) return FileNameTextBox.Text;
            return ExportFileNameService.Resolve(PersistentPatterns, context ?? Context);
        }

        /// <summary>
        /// Returns the live list held by the app settings, not a copy, so changing it changes the
        /// stored patterns.
        /// </summary>
        List<string> PersistentPatterns =>
            Storage == PatternStorage.Backup ?
                AppDelegate.AppSetting.BackupFileNamePatterns :
                AppDelegate.AppSetting.ExportFileNamePatterns;

        public string GetSafeFileName(ExportFileNameContext context = null)
        {
            return ExportFileNameService.SanitizeFileName(GetFileName(context));
        }

        private void ReloadPreview()
        {
            // The flag stays set while Text is assigned, so the TextChanged handler does not treat
            // the refill as a user edit.
            IsUpdating = true;
            FileNameTextBox.Text = GetSafeFileName(Context);
            IsUpdating = false;
        }

        private void FileNameTextBoxChanged(object sender, TextChangedEventArgs e)
        {
            if (IsUpdating) return;
            IsManual = true;
        }

        private void CustomizeClicked(object sender, RoutedEventArgs e)
        {
            var patterns = PersistentPatterns;
            var current = patterns.ToList();
            // An empty export list is seeded with a default pattern for the dialog only; it is
            // stored only if the dialog is accepted. An empty backup list stays empty.
            if (current.Count == 0 && Storage == PatternStorage.Export) current.Add("table name");

            var window = new ExportFileNameCustomizeWindow(Context, current) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true)
            {
                // Clear and AddRange change the same list instance the settings hold, so Save
                // writes the new patterns.
                patterns.Clear();
                patterns.AddRange(window.SelectedPatterns);
                AppDelegate.AppSetting.Save();
                IsManual = false;
                ReloadPreview();
            }
        }
    }
}
