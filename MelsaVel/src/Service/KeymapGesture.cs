/*
 * An immutable key plus modifier combination; Equals compares both fields, and ToSetting stores
 * their enum names as strings in a setting marked as not cleared.
 */
using System.Windows.Input;
using MelsaVel.Source.Models.Setting;

namespace MelsaVel.Source.Service;

public sealed class KeymapGesture
{
    public KeymapGesture(Key key, ModifierKeys modifiers)
    {
        Key = key;
        Modifiers = modifiers;
    }

    public Key Key { get; }
    public ModifierKeys Modifiers { get; }

    public bool Equals(KeymapGesture? other) =>
        other is not null && Key == other.Key && Modifiers == other.Modifiers;

    public KeymapShortcutSetting ToSetting() => new()
    {
        Key = Key.ToString(),
        Modifiers = Modifiers.ToString(),
        IsCleared = false
    };
}
