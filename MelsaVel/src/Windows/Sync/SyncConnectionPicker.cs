/*
 * Manages the choice of a source connection for sync. Selecting a connection resolves an engine,
 * opens a listing connection asynchronously, loads database names through the service queue and
 * then reads their sizes, reporting each stage through the callback properties. A generation
 * counter, bumped by Close, is captured by every async continuation so that results from a
 * superseded selection are dropped and their connections shut down. DidSelect starts the flow, and
 * DropIfLost, Reconnect, Relist and ReadSizes then act on whatever listing connection is current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Windows.Sync {

internal sealed class SyncConnectionPicker {
    /// <summary>
    /// Changed only by Close. Each async step compares its captured copy with this value and
    /// abandons its result on a mismatch.
    /// </summary>
    private int generation;
    public Action<string, string> Failed { get; set; }
    public Action<Connection, SyncEngine?> Chose { get; set; }
    public Action<List<string>> Listed { get; set; }
    public Action<Dictionary<string, long>> Sized { get; set; }
    public Action Changed { get; set; }
    public Action Picked { get; set; }
    public Action ChosenAgain { get; set; }
    public Action Deselect { get; set; }
    /// <summary>
    /// While true, DidSelect returns before its try block, so it neither changes state nor fires
    /// Picked.
    /// </summary>
    public bool IsLocked { get; set; }

    public Connection Model { get; private set; }
    public SyncEngine? Engine { get; private set; }
    public SyncDatabase ListingConnection { get; private set; }
    public List<string> ListedNames { get; private set; } = new List<string>();
    public bool IsListing { get; private set; }

    /// <summary>
    /// Uses the set's default, case-sensitive comparer, so "mysql" is hidden but "MySQL" stays in
    /// the list.
    /// </summary>
    public static List<string> DatabaseNames(IEnumerable<string> names) {
        return names.Where(name => !SyncHiddenDatabases.Names.Contains(name)).ToList();
    }

    /// <summary>
    /// Runs on the service's queue so the load is serialized with other queued work. It returns
    /// null when the service is shut down or has no available connection, and callers treat null as
    /// no list.
    /// </summary>
    private static async Task<List<string>> ListDatabases(SyncDatabase listing) {
        DatabaseService service = listing.Service;
        List<string> names = null;
        await service.Queue.Enqueue(() => {
            if (service.IsShutdown || service.database?.AvailableConnection() == null) {
                return;
            }
            service.LoadDatabases();
            names = service.Databases.Select(database => database.Name).ToList();
        });
        return names;
    }

    /// <summary>
    /// Bumps the generation first so that pending continuations see a mismatch. It then releases
    /// the listing connection and clears the selection without firing Changed.
    /// </summary>
    public void Close() {
        generation++;
        IsListing = false;
        ListingConnection?.ShutDown();
        ListingConnection = null;
        ListedNames = new List<string>();
        Model = null;
        Engine = null;
    }

    public void DidSelect(Connection connection) {
        if (IsLocked) {
            return;
        }
        try {
            // Reselecting the same connection (same ID and SourceID) is ignored while a listing is
            // in progress. When it is already connected or dropped, ChosenAgain fires instead of
            // reconnecting.
            if (Model != null && Model.ID == connection.ID && Model.SourceID == connection.SourceID) {
                if (IsListing) {
                    return;
                }
                if (ListingConnection != null || IsDropped) {
                    ChosenAgain?.Invoke();
                    return;
                }
            }
            Close();
            Model = connection;
            // A null engine leaves Model set but stops before any connection is opened.
            Engine = SyncConnector.Engine(connection);
            Chose?.Invoke(connection, Engine);
            if (Engine == null) {
                Changed?.Invoke();
                return;
            }
            IsListing = true;
            // Captured after Close has bumped the counter, so this attempt owns the new
            // generation.
            int current = generation;
            Changed?.Invoke();
            // No cancellation predicate is passed here, unlike in Reconnect. A superseded attempt
            // therefore completes, and its connection is shut down by the check below.
            SyncMain.Then(SyncConnector.ConnectAsync(connection, "", false, true, null), (result, _) => {
                (SyncDatabase listing, string message) = result;
                // A stale result's connection has no other owner, so it is shut down here.
                if (current != generation) {
                    listing?.ShutDown();
                    return;
                }
                IsListing = false;
                // On a failed connect the selection is fully cleared, Chose and Deselect report no
                // choice, and then Failed gets the localized title with the connection name plus
                // the message ("" when none).
                if (listing == null) {
                    Model = null;
                    Engine = null;
                    Chose?.Invoke(null, null);
                    Deselect?.Invoke();
                    Changed?.Invoke();
                    Failed?.Invoke(string.Format(Localizer.Localized("Sync_couldnt_connect_to_title"), connection.Name), message ?? "");
                    return;
                }
                ListingConnection = listing;
                Changed?.Invoke();
                SyncMain.Then(ListDatabases(listing), (names, _) => {
                    if (current != generation) {
                        return;
                    }
                    // A null list is kept as empty while the listing connection stays open.
                    ListedNames = names ?? new List<string>();
                    Listed?.Invoke(DatabaseNames(ListedNames));
                    Changed?.Invoke();
                    ReadSizes();
                });
            });
        }
        finally {
            // Fires synchronously once per call that gets past IsLocked, even on the early
            // returns. It runs before any async continuation above has finished.
            Picked?.Invoke();
        }
    }

    /// <summary>
    /// True when a connection and engine are chosen but the listing connection was released, as
    /// after DropIfLost, or after Reconnect fails or finds no databases.
    /// </summary>
    public bool IsDropped => Model != null && Engine != null && !IsListing && ListingConnection == null;

    /// <summary>
    /// Releases the listing connection only if it is reported lost, isFree() is true when the check
    /// completes, and neither the generation nor the installed connection has changed. Model and
    /// Engine are kept, so afterwards IsDropped is true. The callback receives true only when a
    /// drop happened.
    /// </summary>
    public void DropIfLost(Func<bool> isFree, Action<bool> then) {
        SyncDatabase listing = ListingConnection;
        if (listing == null) {
            then(false);
            return;
        }
        int current = generation;
        SyncMain.Then(SyncConnector.CheckLostAsync(listing, 10), (isLost, _) => {
            if (!isLost || !isFree() || current != generation || !ReferenceEquals(listing, ListingConnection)) {
                then(false);
                return;
            }
            ListingConnection = null;
            listing.ShutDown();
            Changed?.Invoke();
            then(true);
        });
    }

    /// <summary>
    /// Only acts in the dropped state. The completion gets null for success or when there is
    /// nothing to do, and a string (possibly "") for failure.
    /// </summary>
    public void Reconnect(Action<string> completion) {
        Connection target = Model;
        if (target == null || !IsDropped) {
            completion(null);
            return;
        }
        IsListing = true;
        int current = generation;
        Changed?.Invoke();
        // The predicate lets the connector check whether this attempt is still current.
        SyncMain.Then(SyncConnector.ConnectAsync(target, "", false, false, () => generation == current), (result, _) => {
            (SyncDatabase listing, string message) = result;
            if (current != generation) {
                listing?.ShutDown();
                return;
            }
            if (listing == null) {
                IsListing = false;
                Changed?.Invoke();
                completion(message ?? "");
                return;
            }
            SyncMain.Then(ListDatabases(listing), (names, _) => {
                if (current != generation) {
                    listing.ShutDown();
                    return;
                }
                IsListing = false;
                // A null or empty list counts as a failure: the new connection is shut down, the
                // picker stays dropped and the completion gets "".
                if (names == null || names.Count == 0) {
                    listing.ShutDown();
                    Changed?.Invoke();
                    completion("");
                    return;
                }
                ListingConnection = listing;
                ListedNames = names;
                Listed?.Invoke(DatabaseNames(names));
                Changed?.Invoke();
                ReadSizes();
                completion(null);
            });
        });
    }

    /// <summary>
    /// Calls the completion only on success. With no listing connection, a stale generation or a
    /// null list, it never calls it.
    /// </summary>
    public void Relist(Action<List<string>> completion) {
        SyncDatabase listing = ListingConnection;
        if (listing == null) {
            return;
        }
        int current = generation;
        SyncMain.Then(ListDatabases(listing), (names, _) => {
            if (current != generation || names == null) {
                return;
            }
            ListedNames = names;
            completion(DatabaseNames(names));
        });
    }

    /// <summary>
    /// Needs both a listing connection and an engine. Null sizes, or a result from a superseded
    /// generation, are ignored without notifying.
    /// </summary>
    public void ReadSizes() {
        if (ListingConnection is not SyncDatabase listing || Engine is not SyncEngine engine) {
            return;
        }
        int current = generation;
        SyncMain.Then(SyncInspector.DatabaseSizes(listing, engine), (sizes, _) => {
            if (current != generation || sizes == null) {
                return;
            }
            Sized?.Invoke(sizes);
        });
    }
}
}
