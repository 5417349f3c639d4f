/*
 * Immutable description of one keymap action, holding its id, section, title, scope and default
 * key gesture. It also carries visibility and editability flags, which both default to true when
 * not given.
 */
using System.Text.Json;
using System.Windows;
using MelsaVel.Source.Models.Setting;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Service;

public sealed class KeymapActionDefinition
{
    public KeymapActionDefinition(
        string id,
        string section,
        string title,
        KeymapScope scope,
        KeymapGesture defaultGesture,
        bool isVisible = true,
        bool isEditable = true)
    {
        Id = id;
        Section = section;
        Title = title;
        Scope = scope;
        DefaultGesture = defaultGesture;
        IsVisible = isVisible;
        IsEditable = isEditable;
    }

    public string Id { get; }
    public string Section { get; }
    public string Title { get; }
    public KeymapScope Scope { get; }
    public KeymapGesture DefaultGesture { get; }
    public bool IsVisible { get; }
    public bool IsEditable { get; }
}
