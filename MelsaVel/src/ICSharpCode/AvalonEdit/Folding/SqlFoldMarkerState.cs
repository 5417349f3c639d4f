/*
 * Immutable snapshot of how one fold marker is drawn: whether it shows, which way it points and
 * which theme role colours it; only code in the same assembly can create it.
 */
namespace ICSharpCode.AvalonEdit.Folding {
    public sealed class SqlFoldMarkerState {
        internal SqlFoldMarkerState(
            bool isVisible,
            FoldingMarkerDirection direction,
            SqlFoldingThemeRole themeRole) {
            IsVisible = isVisible;
            Direction = direction;
            ThemeRole = themeRole;
        }

        public bool IsVisible { get; private set; }

        public FoldingMarkerDirection Direction { get; private set; }

        public SqlFoldingThemeRole ThemeRole { get; private set; }
    }
}
