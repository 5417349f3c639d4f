/*
 * Holds the view state of one database object on the diagram: the SQLItem it wraps, its columns,
 * its layout rectangle, colors and selection or error flags. Property setters raise
 * PropertyChanged so bound views and renderers redraw. Computed names and the column count have no
 * setters, so RefreshDisplayProperties must be called after the item or the Columns list changes.
 * Id is fixed at construction from schema and name, and RebindItem does not change it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Windows.Diagram
{
    public sealed class DiagramColumnModel
    {
        public int Index { get; set; }
        public string Name { get; set; } = "";
        public string OriginalName { get; set; } = "";
        public string DataType { get; set; } = "";
        public bool NameIsPlaceholder { get; set; }
        public bool DataTypeIsPlaceholder { get; set; }
    }

    public sealed class DiagramObjectModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool _isSelected;
        private bool _hasMetadataError;
        private double _x;
        private double _y;
        private double _width;
        private double _height;

        private Brush _background = System.Windows.Media.Brushes.White;
        private Brush _foreground = System.Windows.Media.Brushes.Black;
        private Brush _customBackground;
        private int? _customColorIndex;

        public SQLItem Item { get; private set; }
        public string Id { get; }
        public string Schema { get; private set; }
        public string Name { get; private set; }
        public List<DiagramColumnModel> Columns { get; } = new List<DiagramColumnModel>();
        public int Rank { get; set; }
        /// <summary>
        /// -1 means the object belongs to no related group; HasRelations depends on this.
        /// </summary>
        public int ComponentIndex { get; set; } = -1;
        /// <summary>
        /// Text shown for a metadata problem. Setting it raises no change event; the
        /// HasMetadataError flag drives the badge.
        /// </summary>
        public string MetadataError { get; set; } = "";

        /// <summary>
        /// item must not be null, because its Schema and Name are read at once. Null schema or name
        /// is stored as an empty string before the Id is built.
        /// </summary>
        public DiagramObjectModel(SQLItem item)
        {
            Item = item;
            Schema = item.Schema ?? "";
            Name = item.Name ?? "";
            Id = MakeId(Schema, Name);
        }

        public int ColumnCount => Columns.Count;
        public bool HasRelations => ComponentIndex >= 0;
        /// <summary>
        /// Prefers the item's LastName and falls back to the stored Name.
        /// </summary>
        public string DisplayName => Item.LastName ?? Name;
        /// <summary>
        /// Example: schema "dbo" and display name "Orders" give "dbo.Orders"; a blank schema gives
        /// just "Orders".
        /// </summary>
        public string QualifiedName => string.IsNullOrWhiteSpace(Schema) ? DisplayName : Schema + "." + DisplayName;

        public double X
        {
            get => _x;
            set
            {
                // Changes under 0.01 are dropped without a notification, to avoid redraws for tiny
                // drag jitter. As a result, a run of such tiny steps never moves the stored value.
                if (System.Math.Abs(_x - value) < 0.01)
                {
                    return;
                }

                _x = value;
                OnPropertyChanged();
            }
        }

        public double Y
        {
            get => _y;
            set
            {
                if (System.Math.Abs(_y - value) < 0.01)
                {
                    return;
                }

                _y = value;
                OnPropertyChanged();
            }
        }

        public double Width
        {
            get => _width;
            set
            {
                if (System.Math.Abs(_width - value) < 0.01)
                {
                    return;
                }

                _width = value;
                OnPropertyChanged();
            }
        }

        public double Height
        {
            get => _height;
            set
            {
                if (System.Math.Abs(_height - value) < 0.01)
                {
                    return;
                }

                _height = value;
                OnPropertyChanged();
            }
        }

        public Brush Background
        {
            get => _background;
            set
            {
                // Unlike the layout properties, brush setters always notify, even when the same
                // brush is assigned again.
                _background = value;
                OnPropertyChanged();
            }
        }

        public Brush Foreground
        {
            get => _foreground;
            set
            {
                _foreground = value;
                OnPropertyChanged();
            }
        }

        public Brush CustomBackground
        {
            get => _customBackground;
            set
            {
                _customBackground = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// null means no custom palette choice has been made.
        /// </summary>
        public int? CustomColorIndex
        {
            get => _customColorIndex;
            set
            {
                _customColorIndex = value;
                OnPropertyChanged();
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public bool HasMetadataError
        {
            get => _hasMetadataError;
            set
            {
                if (_hasMetadataError == value)
                {
                    return;
                }

                _hasMetadataError = value;
                OnPropertyChanged();
            }
        }

        public static string MakeId(string schema, string name)
        {
            return DiagramIdentity.ObjectId(schema, name);
        }

        /// <summary>
        /// The computed properties have no setters of their own, so they announce their changes
        /// here. ColumnCount is included because adding to or removing from Columns raises no
        /// event.
        /// </summary>
        public void RefreshDisplayProperties()
        {
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(QualifiedName));
            OnPropertyChanged(nameof(ColumnCount));
        }

        /// <summary>
        /// Skips the work only when it is the very same instance; an equal but different item still
        /// rebinds. Id stays as created, even if the new item's schema or name differ.
        /// </summary>
        public void RebindItem(SQLItem item)
        {
            if (ReferenceEquals(Item, item))
            {
                return;
            }

            Item = item;
            Schema = item.Schema ?? "";
            Name = item.Name ?? "";
            RefreshDisplayProperties();
        }
    }
}
