using MelsaVel.Source.Models;
using MelsaVel.Source.Service.ConnectionSources;

namespace MelsaVel.Source.Windows.MCP
{
    /// <summary>A single row of the exposure popup's tree.</summary>
    internal abstract class MCPTokenConnectionTreeNode : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Nullable so a group row can show a mixed state; starts unchecked.
        /// </summary>
        private bool? isChecked = false;
        private bool isToggleEnabled;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>Source and group rows are disclosure rows, not connections.</summary>
        public abstract bool IsGroup { get; }

        /// <summary>The row's toggle state.</summary>
        public bool? IsChecked => isChecked;

        /// <summary>Whether the toggle can be changed.</summary>
        public bool IsToggleEnabled => isToggleEnabled;

        /// <summary>
        /// The disclosure state of a source or group row; always false on a
        /// connection row.
        /// </summary>
        public virtual bool IsExpanded
        {
            // Connection rows have nothing to disclose: reads are false and writes are ignored.
            get => false;
            set { }
        }

        /// <summary>Applies a freshly derived toggle and gating to the row.</summary>
        internal void UpdateToggle(bool? isChecked, bool isEnabled)
        {
            // IsChecked is always raised, even when unchanged; IsToggleEnabled is raised only on
            // an actual change.
            this.isChecked = isChecked;
            OnPropertyChanged(nameof(IsChecked));
            if (isToggleEnabled != isEnabled)
            {
                isToggleEnabled = isEnabled;
                OnPropertyChanged(nameof(IsToggleEnabled));
            }
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    /// <summary>A source or group row, and the children displayed below it.</summary>
    internal abstract class MCPTokenConnectionContainerNode : MCPTokenConnectionTreeNode
    {
        public override bool IsGroup => true;

        /// <summary>The rows displayed below this node.</summary>
        public System.Collections.Generic.List<MCPTokenConnectionTreeNode> Items { get; } = new System.Collections.Generic.List<MCPTokenConnectionTreeNode>();
    }

    /// <summary>One source at the head of the exposure tree.</summary>
    internal sealed class MCPTokenConnectionSourceNode : MCPTokenConnectionContainerNode
    {
        /// <summary>
        /// Frozen so the shared static geometry is read-only and can be used across threads.
        /// </summary>
        private static System.Windows.Media.Geometry FrozenGeometry(string data)
        {
            var geometry = System.Windows.Media.Geometry.Parse(data);
            if (geometry.CanFreeze) geometry.Freeze();
            return geometry;
        }

        /// <summary>Laptop glyph for the built-in Local source: a screen over a base, at 20 units.</summary>
        private static readonly System.Windows.Media.Geometry LaptopSymbol =
            FrozenGeometry("M4.5,4.5 H15.5 A1,1 0 0 1 16.5,5.5 V13.5 H3.5 V5.5 A1,1 0 0 1 4.5,4.5 Z M1.5,15.5 H18.5");

        /// <summary>Folder glyph for every source other than Local.</summary>
        private static readonly System.Windows.Media.Geometry FolderSymbol =
            FrozenGeometry("M2.5,5.5 A1.5,1.5 0 0 1 4,4 H7.6 L9.4,5.8 H16 A1.5,1.5 0 0 1 17.5,7.3 V14.5 A1.5,1.5 0 0 1 16,16 H4 A1.5,1.5 0 0 1 2.5,14.5 Z M2.5,8.3 H17.5");

        /// <summary>
        /// Source rows start expanded; group rows start collapsed.
        /// </summary>
        private bool isExpanded = true;

        public MCPTokenConnectionSourceNode(ConnectionSource source)
        {
            Source = source;
        }

        public ConnectionSource Source { get; }

        /// <summary>The name of the row: the source's display name.</summary>
        public string Name => Source.DisplayName;

        /// <summary>
        /// The source's symbol: the laptop glyph for the built-in Local source, the folder
        /// otherwise.
        /// </summary>
        public System.Windows.Media.Geometry Symbol => Source.IsLocal ? LaptopSymbol : FolderSymbol;

        public override bool IsExpanded
        {
            get => isExpanded;
            set
            {
                // No-op on an equal value, so bindings that write back the same state raise no
                // notification.
                if (isExpanded == value) return;
                isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }
    }

    /// <summary>A connection group row.</summary>
    internal sealed class MCPTokenConnectionGroupNode : MCPTokenConnectionContainerNode
    {
        private readonly System.Action<MCPTokenConnectionGroupNode, bool> expansionChanged;

        private bool isExpanded;
        private System.Windows.Media.ImageSource icon;
        private bool iconLoaded;

        public MCPTokenConnectionGroupNode(ConnectionGroup group,
                                           System.Action<MCPTokenConnectionGroupNode, bool> expansionChanged)
        {
            Group = group;
            this.expansionChanged = expansionChanged;
        }

        public ConnectionGroup Group { get; }
        public string Name => Group.Name ?? "";

        // The group's own icon, loaded once; null when it has none or it fails to load.
        public System.Windows.Media.ImageSource Icon
        {
            get
            {
                // The flag is set before the load, so a failed load is not retried and the
                // property keeps returning null.
                if (!iconLoaded)
                {
                    iconLoaded = true;
                    try
                    {
                        icon = Group.GroupIconSource;
                    }
                    catch (System.Exception ex)
                    {
                        // A corrupt or missing icon file simply shows no icon.
                        MelsaVel.Source.MCP.MCPLog.Notice("Failed to load the connection group icon: " + ex.Message);
                    }
                }
                return icon;
            }
        }

        public override bool IsExpanded
        {
            get => isExpanded;
            set
            {
                if (isExpanded == value) return;
                isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
                // Reported only after the notification; use SetExpandedSilently when restoring
                // state so the callback does not fire again.
                expansionChanged(this, value);
            }
        }

        /// <summary>Sets the expansion without reporting it through the callback.</summary>
        internal void SetExpandedSilently(bool value)
        {
            if (isExpanded == value) return;
            isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
        }
    }

    /// <summary>A leaf row, carrying its connection.</summary>
    internal sealed class MCPTokenConnectionNode : MCPTokenConnectionTreeNode
    {
        private readonly System.Action<MCPTokenConnectionNode, int> levelChanged;

        private bool isLevelShown;
        private bool isLevelEnabled;
        /// <summary>
        /// Starts at index 1 until UpdateLevel supplies the real selection.
        /// </summary>
        private int levelIndex = 1;

        public MCPTokenConnectionNode(Connection connection,
                                      System.Action<MCPTokenConnectionNode, int> levelChanged)
        {
            Connection = connection;
            this.levelChanged = levelChanged;
        }

        public Connection Connection { get; }

        public override bool IsGroup => false;

        /// <summary>The connection's level selection, as an index into the available levels.</summary>
        public int LevelIndex
        {
            get => levelIndex;
            set
            {
                // Negative values are dropped, which also ignores the -1 a selector writes back
                // when its selection is cleared.
                if (levelIndex == value || value < 0) return;
                levelIndex = value;
                OnPropertyChanged(nameof(LevelIndex));
                // Only user-driven changes reach the callback; UpdateLevel sets the index without
                // calling it, so refreshing from state does not echo back.
                levelChanged(this, value);
            }
        }

        public System.Windows.Visibility LevelVisibility =>
            isLevelShown ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        public bool IsLevelEnabled => isLevelEnabled;

        internal void UpdateLevel(bool isShown, bool isEnabled, int index)
        {
            // Each property is raised only when its value actually changes.
            if (levelIndex != index)
            {
                levelIndex = index;
                OnPropertyChanged(nameof(LevelIndex));
            }
            if (isLevelShown != isShown)
            {
                isLevelShown = isShown;
                OnPropertyChanged(nameof(LevelVisibility));
            }
            if (isLevelEnabled != isEnabled)
            {
                isLevelEnabled = isEnabled;
                OnPropertyChanged(nameof(IsLevelEnabled));
            }
        }
    }
}
