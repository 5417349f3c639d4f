/*
 * View model for one row of the sync tree, raising PropertyChanged for each change. Setters of
 * properties that feed derived ones also announce the derived name, such as HasIcon, FontSize,
 * HasAction and HasActionBrush. Setting IsExpanded or IsSelected also reports to the owning tree,
 * while SetExpanded and SetSelected update the row silently. Show replaces every display property
 * at once.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Windows.Sync {
internal sealed class SyncTreeRow : INotifyPropertyChanged {
    public event PropertyChangedEventHandler PropertyChanged;
    public object Item { get; }
    public SyncDatabaseTree Tree { get; }
    public ObservableCollection<SyncTreeRow> Children { get; } = [];

    public string Text { get => text; set => Set(ref text, value); }
    public string Detail { get => detail; set => Set(ref detail, value); }
    public Brush TextBrush { get => textBrush; set => Set(ref textBrush, value); }
    public Brush DetailBrush { get => detailBrush; set => Set(ref detailBrush, value); }

    /// <summary>
    /// The HasIcon notice is raised on every set, even when the icon is unchanged.
    /// </summary>
    public ImageSource Icon {
        get => icon;
        set {
            Set(ref icon, value);
            OnChanged(nameof(HasIcon));
        }
    }

    public bool ShowsCheckbox { get => showsCheckbox; set => Set(ref showsCheckbox, value); }
    public bool? CheckState { get => checkState; set => Set(ref checkState, value); }
    public bool IsEnabled { get => isEnabled; set => Set(ref isEnabled, value); }

    /// <summary>
    /// Message rows use font size 11 and other rows 12, so FontSize is announced with every set.
    /// </summary>
    public bool IsMessage {
        get => isMessage;
        set {
            Set(ref isMessage, value);
            OnChanged(nameof(FontSize));
        }
    }

    public string ActionTitle {
        get => actionTitle;
        set {
            Set(ref actionTitle, value);
            OnChanged(nameof(HasAction));
        }
    }

    public Brush ActionBrush {
        get => actionBrush;
        set {
            Set(ref actionBrush, value);
            OnChanged(nameof(HasActionBrush));
        }
    }

    public bool HasIcon => icon != null;
    public double FontSize => isMessage ? 11 : 12;
    public bool HasAction => !string.IsNullOrEmpty(actionTitle);
    public bool HasActionBrush => actionBrush != null;
    /// <summary>
    /// Has no change notice, unlike the other properties.
    /// </summary>
    public Action<System.Windows.FrameworkElement> Action { get; set; }
    public string CheckboxToolTip { get => checkboxToolTip; set => Set(ref checkboxToolTip, value); }

    /// <summary>
    /// Reports to the tree only on a real change, after the binding has been notified.
    /// </summary>
    public bool IsExpanded {
        get => isExpanded;
        set {
            if (isExpanded == value) {
                return;
            }
            isExpanded = value;
            OnChanged();
            Tree.RowExpansionChanged(this, value);
        }
    }

    public bool IsSelected {
        get => isSelected;
        set {
            if (isSelected == value) {
                return;
            }
            isSelected = value;
            OnChanged();
            Tree.RowSelectionChanged(this, value);
        }
    }

    /// <summary>
    /// Lets the tree update the row without re-entering RowExpansionChanged. SetSelected does the
    /// same for selection.
    /// </summary>
    public void SetExpanded(bool value) {
        if (isExpanded != value) {
            isExpanded = value;
            OnChanged(nameof(IsExpanded));
        }
    }

    public void SetSelected(bool value) {
        if (isSelected != value) {
            isSelected = value;
            OnChanged(nameof(IsSelected));
        }
    }

    public SyncTreeRow(object item, SyncDatabaseTree tree) {
        Item = item;
        Tree = tree;
    }

    private string text = "";
    private string detail = "";
    private Brush textBrush = SyncColors.Text;
    private Brush detailBrush = SyncColors.Secondary;
    private ImageSource icon = null;
    private bool showsCheckbox = false;
    private bool? checkState = false;
    private bool isEnabled = true;
    private bool isMessage;
    private bool isExpanded;
    private bool isSelected;
    private string actionTitle;
    private Brush actionBrush;
    private string checkboxToolTip;

    /// <summary>
    /// Every display property is reset. Arguments left out fall back to their defaults, so a row
    /// never keeps the text, detail or action of an earlier call.
    /// </summary>
    public void Show(string text, ImageSource image, bool hasCheckbox = false, bool? state = false, bool isEnabled = true, Brush textBrush = null, string detail = "", Brush detailBrush = null, bool isMessage = false, string action = null, Action<System.Windows.FrameworkElement> handler = null, Brush actionBrush = null) {
        Text = text;
        Icon = image;
        ShowsCheckbox = hasCheckbox;
        CheckState = state;
        IsEnabled = isEnabled;
        IsMessage = isMessage;
        // Message rows always use the secondary brush and ignore textBrush. Other rows use
        // textBrush, or the text brush when it is null.
        TextBrush = isMessage ? SyncColors.Secondary : textBrush ?? SyncColors.Text;
        Detail = detail;
        DetailBrush = detailBrush ?? SyncColors.Secondary;
        ActionTitle = action;
        Action = handler;
        // Disabled rows drop the action brush, so HasActionBrush becomes false.
        ActionBrush = isEnabled ? actionBrush : null;
    }

    /// <summary>
    /// Compares with object.Equals, so assigning an equal value raises nothing. The property name
    /// comes from the calling member.
    /// </summary>
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "") {
        if (Equals(field, value)) {
            return;
        }
        field = value;
        OnChanged(name);
    }

    /// <summary>
    /// Called with no argument from a property setter, it reports that property's own name, for
    /// example "IsExpanded".
    /// </summary>
    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "") {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
}
