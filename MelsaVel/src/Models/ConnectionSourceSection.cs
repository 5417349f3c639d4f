/*
 * Models a collapsible group for one connection source. ConnectionSourceSection wraps a
 * ConnectionSourceInfo, forwards its fields, and holds a Members collection plus an Expanded flag
 * with change notification. ConnectionSourcePlaceholder pairs a source ID with status-dependent
 * text built from the same info.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

using MelsaVel.Source.Service.ConnectionSources;

namespace MelsaVel.Source.Models
{
    public sealed class ConnectionSourceSection : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public so callers can signal a change to any property by name; the null-conditional call
        /// does nothing when no handler is subscribed.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool expanded;

        /// <summary>
        /// Starts empty and is filled by callers; it holds plain objects, so members of any type
        /// fit.
        /// </summary>
        public ObservableCollection<object> Members { get; } = new ObservableCollection<object>();

        public ConnectionSourceSection(ConnectionSourceInfo info, bool expanded)
        {
            Info = info;
            this.expanded = expanded;
        }

        public ConnectionSourceInfo Info { get; }

        /// <summary>
        /// These pass-through properties read Info on every access and raise no notification of
        /// their own.
        /// </summary>
        public string SourceID { get => Info.Id; }

        public string Name { get => Info.Name; }

        public string DisplayName { get => Info.DisplayName; }

        public string StateText { get => Info.StateText; }

        /// <summary>
        /// True only when StateText has at least one character.
        /// </summary>
        public bool HasStateText { get => StateText.Length > 0; }

        public ConnectionSourceStatus Status { get => Info.Status; }

        public bool IsReadOnly { get => Info.IsReadOnly; }

        public bool IsLocal { get => Info.IsLocal; }

        public bool Expanded
        {
            get => expanded;

            set
            {
                // Returning early on an equal value keeps listeners from being notified when
                // nothing changed.
                if (expanded == value)
                    return;

                expanded = value;

                OnPropertyChanged(nameof(Expanded));
            }
        }

        /// <summary>
        /// The copy shares the same Info, keeps the current Expanded value and starts with an empty
        /// Members collection.
        /// </summary>
        public ConnectionSourceSection CloneWithoutMembers()
        {
            return new ConnectionSourceSection(Info, Expanded);
        }
    }

    public sealed class ConnectionSourcePlaceholder
    {
        public ConnectionSourcePlaceholder(string sourceID, string text)
        {
            SourceID = sourceID;
            Text = text;
        }

        public string SourceID { get; }

        public string Text { get; }

        public static ConnectionSourcePlaceholder For(ConnectionSourceInfo info)
        {
            return new ConnectionSourcePlaceholder(info.Id, TextFor(info.Status));
        }

        public static string TextFor(ConnectionSourceStatus status)
        {
            // Empty and any status not listed here both fall through to the empty-placeholder
            // text.
            switch (status)
            {
                case ConnectionSourceStatus.Unavailable:
                    return Localizer.Localized("Sources_placeholder_unavailable");
                case ConnectionSourceStatus.Unreadable:
                    return Localizer.Localized("Sources_placeholder_unreadable");
                case ConnectionSourceStatus.Empty:
                default:
                    return Localizer.Localized("Sources_placeholder_empty");
            }
        }
    }
}
