namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>A source together with its state at the time it was asked for.</summary>
    public sealed class ConnectionSourceInfo
    {
        public ConnectionSourceInfo(ConnectionSource source, ConnectionSourceStatus status, bool isReadOnly, bool isLoaded)
        {
            Source = source;
            Status = status;
            IsReadOnly = isReadOnly;
            IsLoaded = isLoaded;
        }

        public ConnectionSource Source { get; }
        public ConnectionSourceStatus Status { get; }
        public bool IsReadOnly { get; }
        public bool IsLoaded { get; }

        public string Id => Source.Id;
        public string Name => Source.Name;
        public string Path => Source.Path;
        public string DisplayName => Source.DisplayName;
        public bool IsLocal => Source.IsLocal;

        /// <summary>
        /// The status line shown under the source's name; empty when the source is read and takes
        /// changes.
        /// </summary>
        public string StateText
        {
            get
            {
                switch (Status)
                {
                    case ConnectionSourceStatus.Unavailable:
                        return Localizer.Localized("Sources_placeholder_unavailable");
                    case ConnectionSourceStatus.Unreadable:
                        return Localizer.Localized("Sources_placeholder_unreadable");
                }
                if (IsReadOnly && IsLoaded) return string.Format(Localizer.Localized("Sources_read_only"), DisplayName);
                return "";
            }
        }
    }
}
