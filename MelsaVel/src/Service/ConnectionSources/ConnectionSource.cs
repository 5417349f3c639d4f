namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>
    /// One place connections are listed from: the app's own list ("local") or a folder added as a
    /// source, with the name it shows under.
    /// </summary>
    public sealed class ConnectionSource
    {
        /// <summary>The app's own list, kept in its folder on this PC; it has no folder of its own to show.</summary>
        public static readonly ConnectionSource Local = new ConnectionSource("local", "Local", null);

        public ConnectionSource(string id, string name, string path)
        {
            Id = id;
            Name = name;
            Path = path;
        }

        public string Id { get; }
        public string Name { get; }
        public string Path { get; }

        public bool IsLocal => Id == "local";

        public string DisplayName => IsLocal ? Localizer.Localized(Name) : Name;
    }
}
