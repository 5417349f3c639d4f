using System;
using System.Threading.Tasks;
using System.Windows;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Components
{
    /// Write gate for destinations: a destination Source may be read-only, and a cached source may
    /// no longer be loadable. Availability of a stored connection's Source is rechecked once before the write.
    internal static class ConnectionSourceGuard
    {
        /// True when saving the connection into its Source is refused (the refusal is already
        /// explained) - the caller keeps its dialog open so nothing typed is lost.
        public static async Task<bool> RefusesSavingAsync(Connection connection, Window owner)
        {
            // The status is null when the write is allowed; only a non-null status leads to the
            // alert and a refusal.
            var status = await RefusalAsync(connection);
            if (status == null) return false;
            ShowRefusal(connection.SourceID, status.Value, Localizer.Localized("Sources_duplicate_to_local"), owner);
            return true;
        }

        /// True when saving a connection group into its Source is refused, as above.
        public static async Task<bool> RefusesSavingAsync(ConnectionGroup group, Window owner)
        {
            var status = await RefusalAsync(group.SourceID);
            if (status == null) return false;
            ShowRefusal(group.SourceID, status.Value, "", owner);
            return true;
        }

        /// The counterpart of <see cref="RefusesSavingAsync(Connection, Window)"/> without a dialog.
        public static async Task<bool> AllowsSavingAsync(Connection connection)
        {
            // Performs the same checks, including any reload of modified sources, but shows
            // nothing; true means the write may proceed.
            return await RefusalAsync(connection) == null;
        }

        /// A new or local connection is checked by its Source alone. A stored one is refused with
        /// its Source's current status when that Source refuses the write.
        private static async Task<ConnectionSourceStatus?> RefusalAsync(Connection connection)
        {
            var sourceID = connection.SourceID;
            // An empty ID marks a connection not yet stored, so there is no stored state to
            // consult, only whether its Source accepts writes.
            if (string.IsNullOrEmpty(connection.ID) || sourceID == "local")
                return await RefusalAsync(sourceID);

            // The second item of the state is whether the Source refuses the write (read-only or unwritable).
            (ConnectionSourceStatus Status, bool ReadOnly) state = await ConnectionService.CurrentStateAsync(sourceID);
            // A reload of modified sources may change the state, so it is read again.
            if (state.ReadOnly && state.Status == ConnectionSourceStatus.Available
                && await ConnectionService.ReloadModifiedSourcesAsync())
                state = await ConnectionService.CurrentStateAsync(sourceID);
            // A stored connection whose Source refuses the write is refused with its Source's status,
            // even when that status is Available.
            return state.ReadOnly ? state.Status : (ConnectionSourceStatus?)null;
        }

        /// The status of a read-only destination Source, or null when it accepts writes.
        /// An empty Source means the local one.
        private static async Task<ConnectionSourceStatus?> RefusalAsync(string itemSourceID)
        {
            // The local Source is never reloaded; any other Source is refreshed first, so the
            // read-only check sees its current state.
            if (itemSourceID != "local")
                await ConnectionService.ReloadModifiedSourcesAsync();
            var sourceID = string.IsNullOrEmpty(itemSourceID) ? "local" : itemSourceID;
            if (!ConnectionService.IsReadOnly(sourceID)) return null;
            return ConnectionService.Status(sourceID);
        }

        private static void ShowRefusal(string sourceID, ConnectionSourceStatus status, string message, Window owner)
        {
            // An unknown Source yields an empty name rather than failing, so the alert still
            // shows.
            var name = ConnectionService.Source(sourceID)?.DisplayName ?? "";
            // Any status other than ReadOnly is worded as "not available".
            var note = status == ConnectionSourceStatus.ReadOnly
                ? string.Format(Localizer.Localized("Sources_read_only"), name)
                : string.Format(Localizer.Localized("Sources_not_available"), name);
            Alert.Show(message, note, new AlertOption(owner, buttonType: MessageBoxButton.OK, alertWidth: 500));
        }
    }
}
