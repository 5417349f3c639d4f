// Stands in for AvalonEdit's TextEditorOptions: the editor's options, with change notification.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditorOptions : INotifyPropertyChanged
    {
        private bool showSpaces, showTabs, showEndOfLine, showBoxForControlCharacters = true;
        private bool enableHyperlinks = true, enableEmailHyperlinks = true;
        private bool convertTabsToSpaces, cutCopyWholeLine = true;
        private int indentationSize = 4;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool ShowSpaces { get { return showSpaces; } set { Set(ref showSpaces, value); } }
        public bool ShowTabs { get { return showTabs; } set { Set(ref showTabs, value); } }
        public bool ShowEndOfLine { get { return showEndOfLine; } set { Set(ref showEndOfLine, value); } }
        public bool ShowBoxForControlCharacters { get { return showBoxForControlCharacters; } set { Set(ref showBoxForControlCharacters, value); } }
        public bool EnableHyperlinks { get { return enableHyperlinks; } set { Set(ref enableHyperlinks, value); } }
        public bool EnableEmailHyperlinks { get { return enableEmailHyperlinks; } set { Set(ref enableEmailHyperlinks, value); } }
        public bool ConvertTabsToSpaces { get { return convertTabsToSpaces; } set { Set(ref convertTabsToSpaces, value); } }
        /// <summary>Copy or cut with an empty selection takes the whole line.</summary>
        public bool CutCopyWholeLine { get { return cutCopyWholeLine; } set { Set(ref cutCopyWholeLine, value); } }
        /// <summary>
        /// A size below 1 is ignored here and the old size is kept, whereas AvalonEdit's
        /// TextEditorOptions throws ArgumentOutOfRangeException for it.
        /// </summary>
        public int IndentationSize { get { return indentationSize; } set { if (value >= 1) Set(ref indentationSize, value); } }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
