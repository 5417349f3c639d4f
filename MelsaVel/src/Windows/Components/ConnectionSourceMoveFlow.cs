using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.ConnectionSources;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Components
{
    /// The whole act of putting connection-list items into another Source: the same refusals a
    /// save gets (read-only or unavailable destination), the confirmation naming exactly what
    /// happens - including when the target spot is already occupied - and the move itself.
    internal static class ConnectionSourceMoveFlow
    {
        /// Confirms and moves the payload of connection-list items into the Source. Returns the
        /// renames of a performed move, null when it was refused or cancelled.
        public static async Task<IReadOnlyDictionary<ConnectionItemKey, ConnectionItemKey>>
            ConfirmAndMoveAsync(Window owner, IReadOnlyList<object> payload, string destinationSourceID,
                string destinationGroupID, int destinationConnectionIndex, int destinationGroupIndex,
                bool expandDestinationGroup, long expectedRevision)
        {
            // Anything in the payload that is neither a connection nor a group is dropped before
            // any check.
            var items = payload.Where(item => item is Connection || item is ConnectionGroup).ToList();
            // A mixed-origin payload gives null and the move is refused, as is a move into the
            // Source the items already sit in.
            var originSourceID = CommonSourceID(items);
            if (originSourceID == null || originSourceID == destinationSourceID
                || !CanMove(items, originSourceID, destinationSourceID, destinationGroupID))
                return null;

            var connectionIDs = items.OfType<Connection>().Select(connection => connection.ID).ToList();
            var groupIDs = items.OfType<ConnectionGroup>().Select(group => group.ID).ToList();
            (IReadOnlyList<string>, IReadOnlyList<string>) clashes;
            // Clashes are computed off the UI thread; a failure is logged with a beep and treated
            // as a cancelled move.
            try
            {
                clashes = await Task.Run(() => ConnectionService.MoveClashes(connectionIDs, groupIDs,
                    originSourceID, destinationSourceID));
            }
            catch (Exception ex)
            {
                AppDelegate.Logger($"Connection move clashes failed: {ex.Message}");
                SystemSounds.Beep.Play();
                return null;
            }
            // The owner may have closed during the await, and the alert needs a live owner.
            if (!owner.IsLoaded) return null;

            var destinationName = SourceName(destinationSourceID);
            var title = items.Count == 1
                ? string.Format(Localizer.Localized("Sources_move_one"), NameOf(items[0]), destinationName)
                : string.Format(Localizer.Localized("Sources_move_many"), items.Count, destinationName);
            // Only an explicit Yes proceeds; closing the alert counts as cancelling.
            if (Alert.Show(InformativeText(items, clashes, SourceName(originSourceID), destinationName), title,
                    new AlertOption(owner, okTitle: Localizer.Localized("Sources_move"),
                        noTitle: Localizer.Localized("Cancel"), buttonType: MessageBoxButton.YesNo, alertWidth: 500))
                != MessageBoxResult.Yes)
                return null;

            // The state may have changed while the dialog was open, so the move is checked again.
            if (!CanMove(items, originSourceID, destinationSourceID, destinationGroupID))
                return null;
            // The destination is expanded so the moved items are visible in the list.
            ConnectionService.SetCollapsed(destinationSourceID, false);
            // Starts empty, so a lambda that reads it before the move assigns it gets an empty map
            // rather than null.
            IReadOnlyDictionary<ConnectionItemKey, ConnectionItemKey> renames =
                new Dictionary<ConnectionItemKey, ConnectionItemKey>();
            ConnectionListMoveResult result;
            try
            {
                // The move runs off the UI thread inside KeepingTokenAccess, which is handed the
                // renames through a lambda read after the move has assigned them.
                result = await Task.Run(() => MCPConnectionResolver.KeepingTokenAccess(
                    () => ConnectionService.MoveConnectionListItems(items, destinationSourceID,
                        destinationGroupID, destinationConnectionIndex, destinationGroupIndex,
                        expandDestinationGroup, expectedRevision, out renames),
                    () => renames));
            }
            catch (Exception ex)
            {
                AppDelegate.Logger($"Connection move to another source failed: {ex.Message}");
                SystemSounds.Beep.Play();
                return null;
            }
            // Any result other than Moved (for example a revision mismatch with expectedRevision)
            // is a silent failure signalled only by a beep.
            if (result != ConnectionListMoveResult.Moved)
            {
                SystemSounds.Beep.Play();
                return null;
            }
            return renames;
        }

        /// Whether <paramref name="items"/> may be put into <paramref name="destinationSourceID"/>.
        /// Revalidated after every modal wait, since the state earlier awaits found may have changed.
        private static bool CanMove(IReadOnlyList<object> items, string originSourceID,
            string destinationSourceID, string destinationGroupID)
        {
            if (items.Count == 0) return false;
            if (ConnectionService.IsReadOnly(destinationSourceID)) return false;
            // A move takes items out of the origin, so it must accept writes too.
            if (ConnectionService.IsReadOnly(originSourceID)) return false;
            // A named destination group must exist in the destination Source; an empty group ID
            // targets the Source root.
            if (!string.IsNullOrEmpty(destinationGroupID) && ConnectionService.FindGroup(
                    new ConnectionItemKey(destinationSourceID, destinationGroupID)) == null) return false;
            // An item that vanished meanwhile is not there to move.
            foreach (var item in items)
            {
                if (item is Connection connection && ConnectionService.FindConnection(connection.Key) == null)
                    return false;
                if (item is ConnectionGroup group && ConnectionService.FindGroup(group.Key) == null)
                    return false;
            }
            return true;
        }

        /// A move that lands items where others already sit is not silent: the alert names what
        /// happens - a clashing connection, a clashing group, or several clashes.
        private static string InformativeText(IReadOnlyList<object> items,
            (IReadOnlyList<string>, IReadOnlyList<string>) clashes,
            string originName, string destinationName)
        {
            bool noClash = clashes.Item1.Count == 0 && clashes.Item2.Count == 0;
            if (noClash)
                return string.Format(Localizer.Localized(items.Count == 1
                    ? "Sources_move_one_detail" : "Sources_move_many_detail"), originName);
            // A single connection with no group clash gets the connection-specific wording.
            if (items.Count == 1 && items[0] is Connection && clashes.Item2.Count == 0)
                return string.Format(Localizer.Localized("Sources_move_clash_connection"), destinationName);
            // A single group gets the group wording only when the sole clash is that group itself;
            // clashes of its contents fall through to the general text.
            if (items.Count == 1 && items[0] is ConnectionGroup && clashes.Item1.Count == 0
                && clashes.Item2.Count == 1 && clashes.Item2[0] == ((ConnectionGroup)items[0]).ID)
                return string.Format(Localizer.Localized("Sources_move_clash_group"), destinationName);
            return string.Format(Localizer.Localized("Sources_move_clash_some"), destinationName);
        }

        /// The Source a whole move starts from, or null when the items do not share one.
        private static string CommonSourceID(IReadOnlyList<object> items)
        {
            // Source IDs pass through SourceIdOf before the ordinal comparison, so different
            // spellings that resolve to the same Source count as one.
            var sourceIDs = items
                .Select(item => item is Connection
                    ? ConnectionService.SourceIdOf(((Connection)item).SourceID)
                    : ConnectionService.SourceIdOf(((ConnectionGroup)item).SourceID))
                .Distinct(StringComparer.Ordinal).ToList();
            return sourceIDs.Count == 1 ? sourceIDs[0] : null;
        }

        private static string NameOf(object item)
        {
            if (item is Connection connection)
                return ConnectionService.FindConnection(connection.Key)?.Name ?? connection.Name;
            var group = (ConnectionGroup)item;
            return ConnectionService.FindGroup(group.Key)?.Name ?? group.Name;
        }

        private static string SourceName(string sourceID) => ConnectionService.Source(sourceID)?.DisplayName ?? "";
    }
}
