using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;
using MelsaVel.Source.Service.ConnectionSources;

namespace MelsaVel.Source.MCP;

/// <summary>
/// Thread-safe in-memory token store backed by a per-user protected token file.
/// Cooperating processes share the file through a named mutex and pick up each other's
/// changes by re-reading it whenever it changes.
/// </summary>
public sealed class MCPTokenStore : IMCPTokenStore
{
    private readonly object gate = new();
    private readonly List<MCPAuthToken> tokens = new();

    // Tokens that live in memory only and are never written to the token file.
    private readonly HashSet<Guid> transientTokenIds = new();

    // `lastUsedAt` / `prefix` observed by Validate since the last save, and not yet on disk.
    // Kept apart from what was read from the file so a postponed write can still be merged
    // with newer values written by another process.
    private readonly Dictionary<Guid, PendingUsage> pendingUsage = new();

    // Observers told when tokens other than transient ones have been revoked, deleted, or had
    // their expiry reached, so a running server can drop the sessions that use them.
    private readonly Dictionary<Guid, Func<string, Task>> revocationObservers = new();

    private DateTime lastSavedAt = DateTime.MinValue;

    private FileStamp? diskStamp;
    private FileSystemWatcher? storageWatcher;

    /// <summary>Name used for stdio bridge tokens; tokens with this name are removed on load.</summary>
    public const string StdioBridgeTokenName = "melsavel_mcp_token";

    /// <summary>Number of text elements shown as the identifying token prefix.</summary>
    public const int TokenPrefixLength = 10;

    /// <summary>
    /// Minimum time between the token file writes that only persist <c>lastUsedAt</c> / <c>prefix</c>. Any
    /// other save still flushes pending usage earlier.
    /// </summary>
    private const double SaveCooldownSeconds = 60;

    private const string StorageFileName = "mcp-tokens.dat";
    private const string FileMutexName = "Local\\MelsaVel.MCPTokens";
    private const int FileMutexTimeoutMilliseconds = 5000;

    private static string StorageFilePath => Path.Combine(global::MelsaVel.Libraries.Constants.HomePath, "MCP", StorageFileName);

    /// <summary>Posted after the token list changes so the management UI refreshes.</summary>
    public static event EventHandler? DidChange;

    /// <summary>Raises <see cref="DidChange"/> for observers. Observer failures are logged and ignored.</summary>
    public static void PostDidChange()
    {
        var handler = DidChange;
        if (handler == null) return;
        foreach (Delegate d in handler.GetInvocationList())
        {
            try { ((EventHandler)d)(null, EventArgs.Empty); }
            catch (Exception ex) { MelsaVel.Notice($"MCPTokenStoreDidChange observer failed: {ex.Message}"); }
        }
    }

    /// <summary>Registers a revocation observer and returns the observer's identity.</summary>
    /// <remarks>
    /// Observers receive the formatted ids of affected tokens, including persisted expiry transitions.
    /// </remarks>
    public Guid AddRevocationObserver(Func<string, Task> handler)
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        var observerId = Guid.NewGuid();
        lock (gate)
        {
            revocationObservers[observerId] = handler;
            UpdateStorageWatcherLocked();
        }
        return observerId;
    }

    /// <summary>Removes a previously registered revocation observer.</summary>
    public void RemoveRevocationObserver(Guid observerId)
    {
        lock (gate)
        {
            revocationObservers.Remove(observerId);
            UpdateStorageWatcherLocked();
        }
    }

    /// <summary>
    /// Generates a new random token, stores it and returns the token together with the generated
    /// plaintext. The plaintext is shown once and can never be retrieved afterwards.
    /// </summary>
    /// <param name="expiresAt">Optional time after which the token is rejected.</param>
    /// <param name="auditCreation">When false the caller owns the audit entry.</param>
    /// <param name="persist">
    /// When false the token lives in memory only and is never written to the token file and never
    /// survives a restart.
    /// </param>
    /// <param name="connectionPermissions">
    /// Optional per-connection permission overrides, persisted as JSON on the stored token. Omit or
    /// pass an empty dictionary to leave the token without overrides.
    /// </param>
    public (MCPAuthToken Token, string PlaintextToken) Generate(
        string name,
        TokenPermissions permissions,
        ConnectionAccess? connectionAccess = null,
        DateTime? expiresAt = null,
        bool auditCreation = true,
        bool persist = true,
        IReadOnlyDictionary<Guid, TokenPermissions>? connectionPermissions = null)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        // 32 random bytes come out as 43 base64url characters, so the token is "TP_" plus those
        // 43.
        byte[] plaintextBytes = MCPTokenHashing.RandomBytes(32);
        string plaintext = "TP_" + MCPTokenHashing.Base64UrlEncode(plaintextBytes);
        string salt = Convert.ToBase64String(MCPTokenHashing.RandomBytes(16));
        string hash = ComputeHash(salt, plaintext);
        string prefix = TokenPrefixFor(plaintext);
        var authToken = new MCPAuthToken(
            Guid.NewGuid(), name, prefix, hash, salt, permissions,
            connectionAccess ?? ConnectionAccess.All, DateTime.UtcNow, null, expiresAt, true, connectionPermissions);
        var revoked = new List<Guid>();
        lock (gate)
        {
            if (persist)
            {
                // The file mutex is held across the read, merge and write, so another process
                // cannot write between them.
                using (AcquireFileMutex())
                {
                    bool merged = ReadAndMergeLocked(revoked);
                    tokens.Add(authToken);
                    // The token is journaled before saving, so if the save fails a later merge
                    // still keeps it.
                    UnsavedChanges.RecordGenerated(authToken);
                    SaveAfterMergeLocked(merged);
                }
            }
            else
            {
                // A transient token needs no write, but the reload still brings in changes made
                // elsewhere.
                ReloadIfChangedLocked(revoked);
                tokens.Add(authToken);
                transientTokenIds.Add(authToken.Id);
            }
        }
        NotifyRevocationObservers(revoked);
        MelsaVel.Info($"Generated MCP token '{name}' with prefix {prefix}");
        if (auditCreation) MCPAuditLogger.LogTokenCreated(authToken.Id, name, prefix);
        return (authToken, plaintext);
    }

    /// <summary>Validates a raw bearer token against all active, non-expired stored tokens.</summary>
    public MCPAuthToken? Validate(string bearerToken)
    {
        if (bearerToken == null) throw new ArgumentNullException(nameof(bearerToken));
        // Revocations observed by the reload are reported once the lock is released.
        var revoked = new List<Guid>();
        MCPAuthToken? result = null;
        lock (gate)
        {
            // The reload runs first, so revocations made by other processes are honoured before
            // any match.
            ReloadIfChangedLocked(revoked);

            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (!token.IsActive || token.IsExpired) continue;
                // Every active token is hashed with its own salt, so the cost of a lookup grows
                // with the number of tokens.
                if (!MCPTokenHashing.ConstantTimeEquals(ComputeHash(token.Salt, bearerToken), token.TokenHash)) continue;

                var updated = token.WithUsage(TokenPrefixFor(bearerToken), DateTime.UtcNow);
                tokens[i] = updated;
                result = updated;

                // Transient tokens are never persisted, so their usage stays in memory only.
                if (transientTokenIds.Contains(token.Id)) break;

                // When LastUsedAt is null, the current time is used instead.
                pendingUsage[token.Id] = new PendingUsage(updated.Prefix, updated.LastUsedAt ?? DateTime.UtcNow);
                SaveIfCooldownElapsedLocked(revoked);

                // The save above may have re-read the file, so hand back whatever the store now holds.
                result = tokens.FirstOrDefault(t => t.Id == token.Id);
                break;
            }
        }
        NotifyRevocationObservers(revoked);
        if (result != null) MelsaVel.Info($"Validated MCP token '{result.Name}'");
        else MelsaVel.Info("MCP token validation failed for bearer token");
        return result;
    }

    /// <summary>Marks a token as revoked (keeps it in the store, prevents future validation).</summary>
    public void Revoke(Guid tokenId)
    {
        var revoked = new List<Guid>();
        MCPAuthToken? revokedToken = null;
        lock (gate)
        {
            using (AcquireFileMutex())
            {
                bool merged = ReadAndMergeLocked(revoked);
                int idx = tokens.FindIndex(t => t.Id == tokenId);
                if (idx >= 0)
                {
                    tokens[idx] = tokens[idx].WithActive(false);
                    revokedToken = tokens[idx];
                    // Transient tokens were never persisted, so there is nothing for the journal to remember.
                    if (!transientTokenIds.Contains(tokenId)) UnsavedChanges.RecordRevoked(tokenId);
                    SaveAfterMergeLocked(merged);
                }
            }
        }
        if (revokedToken == null)
        {
            // Revocations found by the reload are reported even when the id was not found.
            NotifyRevocationObservers(revoked);
            MelsaVel.Info($"Attempted to revoke non-existent token {MCPUuid.Format(tokenId)}");
            return;
        }
        // The target is added after the lock is released, and Distinct in the notifier removes it
        // if the merge also reported it.
        revoked.Add(tokenId);
        NotifyRevocationObservers(revoked);
        MelsaVel.Info($"Revoked MCP token '{revokedToken.Name}'");
        MCPAuditLogger.LogTokenRevoked(revokedToken.Id, revokedToken.Name, revokedToken.Prefix);
    }

    /// <summary>Permanently removes a token from the store and the token file.</summary>
    /// <param name="auditDeletion">When false the caller owns the audit entry.</param>
    public void Delete(Guid tokenId, bool auditDeletion = true)
    {
        var revoked = new List<Guid>();
        MCPAuthToken? deletedToken = null;
        lock (gate)
        {
            using (AcquireFileMutex())
            {
                bool merged = ReadAndMergeLocked(revoked);
                int idx = tokens.FindIndex(t => t.Id == tokenId);
                if (idx >= 0)
                {
                    deletedToken = tokens[idx];
                    tokens.RemoveAt(idx);
                    // A transient id is removed from the set here; any other id is journaled so
                    // the merge keeps it deleted.
                    if (!transientTokenIds.Remove(deletedToken.Id)) UnsavedChanges.RecordDeleted(deletedToken.Id);
                    pendingUsage.Remove(deletedToken.Id);
                    SaveAfterMergeLocked(merged);
                }
            }
        }
        if (deletedToken == null)
        {
            NotifyRevocationObservers(revoked);
            MelsaVel.Info($"Attempted to delete non-existent token {MCPUuid.Format(tokenId)}");
            return;
        }
        revoked.Add(tokenId);
        NotifyRevocationObservers(revoked);
        MelsaVel.Info($"Deleted MCP token '{deletedToken.Name}'");
        if (auditDeletion) MCPAuditLogger.LogTokenDeleted(deletedToken.Id, deletedToken.Name, deletedToken.Prefix);
    }

    /// <summary>Returns all tokens in the store (including revoked ones).</summary>
    public IReadOnlyList<MCPAuthToken> List()
    {
        var revoked = new List<Guid>();
        List<MCPAuthToken> result;
        lock (gate)
        {
            ReloadIfChangedLocked(revoked);
            result = tokens.ToList();
        }
        NotifyRevocationObservers(revoked);
        return result;
    }

    /// <summary>Returns only active non-expired tokens.</summary>
    public IReadOnlyList<MCPAuthToken> ActiveTokens() => List().Where(t => t.IsActive && !t.IsExpired).ToList();

    /// <summary>Applies a change to the access list of every stored token bound to it.</summary>
    /// <remarks>
    /// Tokens without a limited connection list are untouched. Returns true when any token changed.
    /// </remarks>
    internal bool UpdateConnectionAccess(MCPConnectionAccessChange change)
    {
        if (change == null) throw new ArgumentNullException(nameof(change));
        if (change.IsEmpty) return false;

        var revoked = new List<Guid>();
        bool changed = false;
        lock (gate)
        {
            using (AcquireFileMutex())
            {
                bool merged = ReadAndMergeLocked(revoked);
                for (int i = 0; i < tokens.Count; i++)
                {
                    var token = tokens[i];
                    var allowed = token.ConnectionAccess.AllowedIds;
                    // A null AllowedIds means the token has access to all connections, and there
                    // is nothing to edit.
                    if (allowed == null) continue;
                    var applied = change.Applied(allowed);
                    // The comparison is set equality, so a change that only reorders ids does not
                    // count as a change.
                    if (new HashSet<Guid>(applied).SetEquals(allowed)) continue;
                    tokens[i] = token.WithConnectionAccess(ConnectionAccess.Limited(applied));
                    if (!transientTokenIds.Contains(token.Id)) UnsavedChanges.RecordConnectionAccess(token.Id, tokens[i].ConnectionAccess);
                    changed = true;
                }
                if (changed) SaveAfterMergeLocked(merged);
            }
        }
        NotifyRevocationObservers(revoked);
        if (changed) MelsaVel.Info("Updated the connections MCP tokens are limited to");
        return changed;
    }

    /// <summary>
    /// Loads the persisted token list from the token file and removes any stored bridge tokens.
    /// Called synchronously during bootstrap so the server can reject token requests immediately.
    /// </summary>
    public void Load()
    {
        lock (gate)
        {
            using (AcquireFileMutex())
            {
                var storagePath = StorageFilePath;
                // The stamp is taken before reading, so a write by another process during the load
                // shows up as a change on the next reload.
                var stampBeforeLoad = FileStamp.Read(storagePath);
                // An unreadable file leaves no signature behind, so later reloads keep retrying it
                // instead of treating its current contents as merged.
                bool loaded = true;

                try
                {
                    var stored = MCPTokenFileStorage.Load(storagePath);
                    tokens.Clear();
                    transientTokenIds.Clear();
                    pendingUsage.Clear();
                    MergeStoredTokensLocked(stored, new List<Guid>());
                    MelsaVel.Info($"Loaded {tokens.Count} MCP tokens from Keychain");
                }
                catch (MCPTokenKeychainStorageError err) when (err.IsReadFailure)
                {
                    MelsaVel.Notice($"Failed to load MCP tokens from Keychain: {err.Message}");
                    loaded = false;
                }
                catch (Exception ex)
                {
                    MelsaVel.Notice($"Failed to load MCP tokens from Keychain: {ex.Message}");
                }
                finally
                {
                    // A read failure leaves the stamp null so the next reload retries the file;
                    // any other outcome records the stamp taken before the read.
                    diskStamp = loaded ? stampBeforeLoad : null;
                }

                // Remove any bridge tokens left behind, recognised by their name.
                var bridgeTokens = tokens.Where(t => t.Name == StdioBridgeTokenName).ToList();
                if (bridgeTokens.Count > 0)
                {
                    tokens.RemoveAll(t => t.Name == StdioBridgeTokenName);
                    foreach (var bridgeToken in bridgeTokens)
                    {
                        if (!transientTokenIds.Remove(bridgeToken.Id)) UnsavedChanges.RecordDeleted(bridgeToken.Id);
                        pendingUsage.Remove(bridgeToken.Id);
                    }
                    // When the file could not be read, the bridge deletions stay in the journal
                    // and go out with the next successful write.
                    SaveAfterMergeLocked(loaded);
                    MelsaVel.Info($"Cleaned up {bridgeTokens.Count} stale bridge token(s)");
                }
            }
        }
    }

    /// <summary>Validates a bearer token against stored tokens (protocol method).</summary>
    public Task<MCPTokenValidationResult> ValidateBearerTokenAsync(string token)
        => Task.FromResult(MCPTokenStoreValidation.ValidateBearerToken(this, token));

    /// <summary>
    /// The UI identifies a token by its leading characters. Rendering Unicode scalar values instead
    /// would cut between the two halves of an emoji or combine consecutive Regional Indicators.
    /// </summary>
    private static string TokenPrefixFor(string plaintext)
    {
        var scalars = new StringInfo(plaintext);
        // For example, a generated "TP_..." token longer than ten text elements keeps its first
        // ten, such as "TP_" plus seven characters.
        return scalars.LengthInTextElements > TokenPrefixLength
            ? scalars.SubstringByTextElements(0, TokenPrefixLength)
            : plaintext;
    }

    private static string ComputeHash(string salt, string plaintext)
        => MCPTokenHashing.Sha256LowerHex(salt + plaintext);

    // Token file persistence

    private void ReloadIfChangedLocked(List<Guid> revoked)
    {
        var current = FileStamp.Read(StorageFilePath);
        // A null stamp, whether the read failed or the store is unloaded, always forces a reload
        // under the file mutex.
        if (current != null && diskStamp != null && current.Value.Equals(diskStamp.Value))
            return;

        // The mutex is reentrant within one thread, so callers that already hold it can take it
        // again.
        using (AcquireFileMutex())
        {
            ReadAndMergeLocked(revoked);
        }
    }

    /// <summary>
    /// Re-reads the token file and reconciles its contents with what this instance believes. Call
    /// while holding the file mutex.
    /// </summary>
    /// <remarks>
    /// Revocations and deletions are honoured while concurrent additions and non-conflicting changes
    /// survive. Returns false when the protected storage file cannot be read.
    /// </remarks>
    private bool ReadAndMergeLocked(List<Guid> revoked)
    {
        var path = StorageFilePath;
        var stamp = FileStamp.Read(path);
        List<MCPAuthToken> stored;
        try
        {
            stored = MCPTokenFileStorage.Load(path);
        }
        catch (MCPTokenKeychainStorageError err) when (err.IsReadFailure)
        {
            // Do not advance diskStamp: an unreadable file must remain "changed" until a later
            // reload can read and merge the current contents.
            MelsaVel.Notice($"Failed to load MCP tokens from Keychain: {err.Message}");
            // Clearing the stamp makes the next ReloadIfChangedLocked read the file again even
            // when its stamp has not changed.
            diskStamp = null;
            // False tells callers not to write, because saving now would replace tokens this
            // instance could not see.
            return false;
        }
        catch (Exception ex)
        {
            // Readable but undecodable contents are not a transient failure. Accept that exact
            // signature rather than retrying the same contents forever.
            MelsaVel.Notice($"Failed to load MCP tokens from Keychain: {ex.Message}");
            diskStamp = stamp;
            return true;
        }
        MergeStoredTokensLocked(stored, revoked);
        diskStamp = stamp;
        return true;
    }

    private void MergeStoredTokensLocked(List<MCPAuthToken> stored, List<Guid> revoked)
    {
        // The journal is static, so unsaved changes are shared by every store instance in this
        // process and survive a reload that replaces the token list.
        var journal = UnsavedChanges.Snapshot();
        var storedById = new Dictionary<Guid, MCPAuthToken>();
        foreach (var token in stored) storedById[token.Id] = token;

        var result = new List<MCPAuthToken>(stored.Count + transientTokenIds.Count + journal.GeneratedTokens.Count);
        var includedIds = new HashSet<Guid>();

        // Preserve in-memory-only credentials.
        foreach (var token in tokens)
        {
            if (transientTokenIds.Contains(token.Id))
            {
                if (includedIds.Add(token.Id)) result.Add(token);
                continue;
            }

            // An unsaved delete from this process keeps the token deleted.
            if (journal.DeletedIds.Contains(token.Id))
            {
                pendingUsage.Remove(token.Id);
                continue;
            }

            // A token that is still in the file takes the file's values, with only this process's
            // newer usage laid on top.
            if (storedById.TryGetValue(token.Id, out _))
            {
                if (includedIds.Add(token.Id)) result.Add(OverlayPendingUsageLocked(storedById[token.Id]));
                continue;
            }

            // Preserve a freshly generated token that has not been saved yet. A persisted-but-missing
            // token was deleted elsewhere and must not return.
            if (journal.GeneratedIds.Contains(token.Id))
            {
                if (includedIds.Add(token.Id)) result.Add(token);
                continue;
            }

            // A persisted token that is gone from the file and was not freshly generated was
            // deleted elsewhere, so it is dropped along with its usage.
            pendingUsage.Remove(token.Id);
        }

        // Tokens added by other processes and missing from memory are adopted here, unless this
        // process has an unsaved delete for them.
        foreach (var token in stored)
        {
            if (journal.DeletedIds.Contains(token.Id)) continue;
            if (includedIds.Add(token.Id)) result.Add(OverlayPendingUsageLocked(storedById[token.Id]));
        }
        // Generated tokens never seen in memory, such as those of another store instance in this
        // process, are added from the journal.
        foreach (var token in journal.GeneratedTokens)
        {
            if (journal.DeletedIds.Contains(token.Id)) continue;
            if (includedIds.Add(token.Id)) result.Add(token);
        }

        // Unsaved revocations and per-connection access edits are reapplied on top of the file.
        if (journal.RevokedIds.Count > 0)
        {
            for (int i = 0; i < result.Count; i++)
            {
                // Revocation only goes one way, so tokens that are already inactive are skipped.
                if (!result[i].IsActive) continue;
                // A file copy that is still active loses to an unsaved local revocation.
                if (journal.RevokedIds.Contains(result[i].Id) && !transientTokenIds.Contains(result[i].Id))
                    result[i] = result[i].WithActive(false);
            }
        }

        if (journal.ConnectionAccessById.Count > 0)
        {
            for (int i = 0; i < result.Count; i++)
            {
                if (!journal.ConnectionAccessById.TryGetValue(result[i].Id, out var access)) continue;
                if (transientTokenIds.Contains(result[i].Id)) continue;
                if (!result[i].ConnectionAccess.Equals(access)) result[i] = result[i].WithConnectionAccess(access);
            }
        }

        var resultById = new Dictionary<Guid, MCPAuthToken>(result.Count);
        foreach (var token in result) resultById[token.Id] = token;

        // A local active token that did not survive the merge was removed by another instance. A
        // local active token that is no longer active was revoked or has expired.
        foreach (var token in tokens)
        {
            if (!token.IsActive || transientTokenIds.Contains(token.Id)) continue;
            // For example, a token that was active here but is missing or inactive after the merge
            // is reported once as revoked.
            if (!resultById.TryGetValue(token.Id, out var entry) || !entry.IsActive) revoked.Add(token.Id);
        }

        // The list is replaced only after the comparison above, which needs the old contents.
        tokens.Clear();
        tokens.AddRange(result);
    }

    /// <summary>
    /// Applies in-memory usage observations onto a persisted token that has not seen a newer value.
    /// The observation is discarded once the file carries something at least as recent, whoever wrote it.
    /// </summary>
    private MCPAuthToken OverlayPendingUsageLocked(MCPAuthToken persisted)
    {
        if (!pendingUsage.TryGetValue(persisted.Id, out var pending)) return persisted;
        var persistedLastUsed = persisted.LastUsedAt;
        // The newer time wins: if the file holds a time at least as recent, the pending entry is
        // discarded and the file's prefix is kept.
        if (persistedLastUsed.HasValue && persistedLastUsed.Value >= pending.LastUsedAt)
        {
            pendingUsage.Remove(persisted.Id);
            return persisted;
        }
        return persisted.WithUsage(pending.Prefix, pending.LastUsedAt);
    }

    /// <summary>Usage observations are written at most once per cooldown window; the rest wait.</summary>
    private void SaveIfCooldownElapsedLocked(List<Guid> revoked)
    {
        // With a 60 s cooldown, a save at 10:00:00 means validations until 10:01:00 only update
        // pendingUsage; the first one after that writes.
        if ((DateTime.UtcNow - lastSavedAt).TotalSeconds <= SaveCooldownSeconds) return;

        using (AcquireFileMutex())
        {
            // The merge happens before writing so concurrent instances keep their revocations,
            // deletions and additions instead of overwriting them with this instance's older view.
            if (ReadAndMergeLocked(revoked)) SaveLocked();
        }
    }

    private void SaveAfterMergeLocked(bool merged)
    {
        if (merged)
        {
            SaveLocked();
            return;
        }

        MelsaVel.Notice("MCP token file could not be read; the change will be saved by the next token store write");
    }

    private void SaveLocked()
    {
        // The time is stamped before trying to write, so a failed save also starts a new cooldown
        // window.
        lastSavedAt = DateTime.UtcNow;
        var storagePath = StorageFilePath;
        // Transient tokens are never persisted.
        var toPersist = tokens.Where(t => !transientTokenIds.Contains(t.Id)).ToList();
        try
        {
            MCPTokenFileStorage.Save(storagePath, toPersist);
            // Pending usage and the journal are cleared only after the file write succeeds; a
            // failed write keeps them for a retry.
            pendingUsage.Clear();
            UnsavedChanges.Acknowledge(toPersist);
        }
        catch (Exception ex)
        {
            // Keep the token operation successful so MCP calls can continue; pending usage and
            // unsaved changes stay for a later write.
            MelsaVel.Notice($"Failed to save MCP tokens to Keychain: {ex.Message}");
        }
        // The stamp is read again even after a failure, so this instance's own write does not
        // trigger a reload.
        diskStamp = FileStamp.Read(storagePath);
    }

    /// <summary>
    /// Notifies revocation observers of all tokens that have left the active set, whether revoked,
    /// deleted, or expired, as observed by any reload.
    /// </summary>
    private void NotifyRevocationObservers(List<Guid> tokenIds)
    {
        if (tokenIds.Count == 0) return;
        List<Func<string, Task>> callbacks;
        lock (gate)
        {
            // Callbacks are copied under the lock and run outside it, so an observer can add or
            // remove observers without deadlocking.
            callbacks = revocationObservers.Values.ToList();
        }
        if (callbacks.Count == 0) return;
        // Observers run asynchronously so a slow one cannot hold up the caller.
        foreach (var tokenId in tokenIds.Distinct())
        {
            string prefixedTokenId = MCPUuid.Format(tokenId);
            foreach (var callback in callbacks)
            {
                // Each observer gets its own task per id, and neither order nor completion is
                // awaited.
                _ = Task.Run(async () =>
                {
                    try { await callback(prefixedTokenId).ConfigureAwait(false); }
                    catch (Exception ex) { MelsaVel.Notice($"MCP token revocation observer failed: {ex.Message}"); }
                });
            }
        }
    }

    private void UpdateStorageWatcherLocked()
    {
        // The file is watched only while someone listens for revocations; the watcher triggers a
        // reload so the server hears of changes made by other processes.
        bool shouldWatch = revocationObservers.Count > 0;
        if (shouldWatch && storageWatcher == null)
        {
            try
            {
                var directory = Path.GetDirectoryName(StorageFilePath);
                // An empty directory leaves no watcher, and the next observer change tries again.
                if (string.IsNullOrEmpty(directory)) return;
                Directory.CreateDirectory(directory);

                var watcher = new FileSystemWatcher(directory, StorageFileName)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                watcher.Changed += OnStorageFileChanged;
                watcher.Created += OnStorageFileChanged;
                watcher.Deleted += OnStorageFileChanged;
                watcher.Renamed += OnStorageFileChanged;
                watcher.EnableRaisingEvents = true;
                storageWatcher = watcher;
            }
            catch (Exception ex) { MelsaVel.Notice($"MCP token store could not watch the token file: {ex.Message}"); }
        }
        else if (!shouldWatch && storageWatcher != null)
        {
            var watcher = storageWatcher;
            storageWatcher = null;
            try
            {
                watcher.EnableRaisingEvents = false;
                watcher.Changed -= OnStorageFileChanged;
                watcher.Created -= OnStorageFileChanged;
                watcher.Deleted -= OnStorageFileChanged;
                watcher.Renamed -= OnStorageFileChanged;
                watcher.Dispose();
            }
            catch (Exception ex) { MelsaVel.Notice($"MCP token store could not stop watching the token file: {ex.Message}"); }
        }
    }

    private void OnStorageFileChanged(object? sender, FileSystemEventArgs e)
    {
        try
        {
            var revoked = new List<Guid>();
            lock (gate)
            {
                // Events can arrive after the last observer was removed, and those are ignored.
                if (revocationObservers.Count == 0) return;
                ReloadIfChangedLocked(revoked);
            }
            NotifyRevocationObservers(revoked);
        }
        catch (Exception ex)
        {
            MelsaVel.Notice($"MCP token store reload failed: {ex.Message}");
        }
    }

    private static readonly object fileMutexGate = new();
    private static Mutex? fileMutex;
    private static bool fileMutexUnavailable;

    private static FileMutexLease AcquireFileMutex()
    {
        Mutex? mutex;
        lock (fileMutexGate)
        {
            // If creating the mutex fails once, later calls skip it for the life of the process
            // and run without cross-process locking.
            if (fileMutex == null && !fileMutexUnavailable)
            {
                try
                {
                    fileMutex = new Mutex(false, FileMutexName);
                }
                catch (Exception ex)
                {
                    fileMutexUnavailable = true;
                    MelsaVel.Notice($"MCP token store could not create its file lock: {ex.Message}");
                }
            }
            mutex = fileMutex;
        }
        if (mutex == null) return new FileMutexLease(null);

        bool acquired;
        try
        {
            acquired = mutex.WaitOne(FileMutexTimeoutMilliseconds);
        }
        catch (AbandonedMutexException)
        {
            acquired = true;
        }
        // On timeout the work goes ahead without the lock rather than failing the token operation.
        if (!acquired) MelsaVel.Notice("MCP token store timed out waiting for its file lock; continuing without it");
        // A null lease means Dispose releases nothing, so a mutex that was never acquired is never
        // released.
        return new FileMutexLease(acquired ? mutex : null);
    }

    private static class UnsavedChanges
    {
        public static void RecordGenerated(MCPAuthToken token)
        {
            lock (journalGate)
            {
                // Recording the same id again replaces the earlier snapshot and does not add a
                // duplicate.
                generatedTokens.RemoveAll(t => t.Id == token.Id);
                generatedTokens.Add(token);
            }
        }

        public static void RecordRevoked(Guid tokenId)
        {
            lock (journalGate) revokedIds.Add(tokenId);
        }

        public static void RecordConnectionAccess(Guid tokenId, ConnectionAccess access)
        {
            lock (journalGate) connectionAccess[tokenId] = access;
        }

        public static void RecordDeleted(Guid tokenId)
        {
            lock (journalGate)
            {
                deletedIds.Add(tokenId);
                // A delete replaces every other pending change for the id.
                revokedIds.Remove(tokenId);
                generatedTokens.RemoveAll(t => t.Id == tokenId);
                connectionAccess.Remove(tokenId);
            }
        }

        public static UnsavedChangesSnapshot Snapshot()
        {
            lock (journalGate)
            {
                return new UnsavedChangesSnapshot(
                    new HashSet<Guid>(revokedIds),
                    new HashSet<Guid>(deletedIds),
                    generatedTokens.ToList(),
                    new Dictionary<Guid, ConnectionAccess>(connectionAccess));
            }
        }

        public static void Acknowledge(IReadOnlyList<MCPAuthToken> saved)
        {
            var savedById = new Dictionary<Guid, MCPAuthToken>(saved.Count);
            foreach (var token in saved) savedById[token.Id] = token;
            lock (journalGate)
            {
                // A revocation entry is dropped once the file holds the token as inactive, or no
                // longer holds it.
                revokedIds.RemoveWhere(id => !savedById.TryGetValue(id, out var token) || !token.IsActive);
                // A delete entry is dropped only once the saved list no longer contains the id.
                deletedIds.RemoveWhere(id => !savedById.ContainsKey(id));
                generatedTokens.RemoveAll(t => savedById.ContainsKey(t.Id));
                foreach (var id in connectionAccess.Keys.ToList())
                {
                    // An access edit is kept while the saved token holds a different value.
                    if (!savedById.TryGetValue(id, out var token) || token.ConnectionAccess.Equals(connectionAccess[id]))
                        connectionAccess.Remove(id);
                }
            }
        }

        private static readonly object journalGate = new();
        private static readonly HashSet<Guid> revokedIds = new();
        private static readonly HashSet<Guid> deletedIds = new();
        private static readonly List<MCPAuthToken> generatedTokens = new();
        private static readonly Dictionary<Guid, ConnectionAccess> connectionAccess = new();
    }

    private sealed class UnsavedChangesSnapshot
    {
        public UnsavedChangesSnapshot(
            HashSet<Guid> revokedIds,
            HashSet<Guid> deletedIds,
            List<MCPAuthToken> generatedTokens,
            Dictionary<Guid, ConnectionAccess> connectionAccess)
        {
            RevokedIds = revokedIds;
            DeletedIds = deletedIds;
            GeneratedTokens = generatedTokens;
            GeneratedIds = new HashSet<Guid>(generatedTokens.Select(t => t.Id));
            ConnectionAccessById = connectionAccess;
        }

        public HashSet<Guid> RevokedIds { get; }
        public HashSet<Guid> DeletedIds { get; }
        public List<MCPAuthToken> GeneratedTokens { get; }
        public HashSet<Guid> GeneratedIds { get; }
        public Dictionary<Guid, ConnectionAccess> ConnectionAccessById { get; }
    }

    private sealed class FileMutexLease : IDisposable
    {
        private Mutex? mutex;

        public FileMutexLease(Mutex? mutex) => this.mutex = mutex;

        public void Dispose()
        {
            var m = mutex;
            mutex = null;
            if (m == null) return;
            try { m.ReleaseMutex(); }
            catch (ApplicationException) { }
        }
    }

    private readonly struct PendingUsage
    {
        public PendingUsage(string prefix, DateTime lastUsedAt)
        {
            Prefix = prefix;
            LastUsedAt = lastUsedAt;
        }

        public string Prefix { get; }
        public DateTime LastUsedAt { get; }
    }

    /// <summary>Persists the token collection as a file protected with the current user's data-protection key.</summary>
    private static class MCPTokenFileStorage
    {
        // Transient file contention is retried a few times, fifty ms apart; failures past that
        // propagate to callers that already catch read and write errors.
        private const int ReadAttempts = 3;
        private const int WriteAttempts = 3;
        private const int RetryDelayMilliseconds = 50;
        private static readonly byte[] Entropy = new UTF8Encoding(false).GetBytes("com.melsavel.mcp.tokens");

        /// <summary>Loads tokens from the protected file; a missing file yields no tokens.</summary>
        public static List<MCPAuthToken> Load(string path)
        {
            byte[] protectedValue;
            try
            {
                // A missing file is an empty store, not an error, so a first run and a save of
                // zero tokens both load as empty.
                if (!File.Exists(path))
                    return new List<MCPAuthToken>();
                protectedValue = ReadAllBytes(path);
            }
            catch (FileNotFoundException) { return new List<MCPAuthToken>(); }
            catch (DirectoryNotFoundException) { return new List<MCPAuthToken>(); }
            catch (Exception ex) { throw new MCPTokenKeychainStorageError($"MCP token store load failed: {ex.Message}", isReadFailure: true); }

            try
            {
                return DecodeTokens(JsonValue.Parse(ProtectedData.Unprotect(protectedValue, Entropy, DataProtectionScope.CurrentUser)));
            }
            catch (Exception ex)
            {
                throw new MCPTokenKeychainStorageError($"MCP token store load failed: {ex.Message}");
            }
        }

        /// <summary>Saves the token collection atomically, or deletes it when no tokens remain.</summary>
        public static void Save(string path, IReadOnlyList<MCPAuthToken> tokens)
        {
            // Zero tokens deletes the file, which later loads as an empty list.
            if (tokens.Count == 0)
            {
                Delete(path);
                return;
            }

            string? tempPath = null;
            try
            {
                var protectedValue = ProtectedData.Protect(EncodeTokens(tokens), Entropy, DataProtectionScope.CurrentUser);
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // A unique temporary name with CreateNew keeps concurrent writers from sharing a
                // temporary file.
                tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(protectedValue, 0, protectedValue.Length);
                    stream.Flush(flushToDisk: true);
                }

                // The destination is swapped whole, so readers see either the old file or the new
                // one, never a partly written file.
                MoveIntoPlace(tempPath, path);
            }
            catch (Exception ex)
            {
                throw new MCPTokenKeychainStorageError($"MCP token store save failed: {ex.Message}");
            }
            finally
            {
                // The temporary file is cleaned up on every path; when the move succeeded it no
                // longer exists.
                if (tempPath != null) { try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { } }
            }
        }

        /// <summary>Deletes the protected secret file if it exists.</summary>
        private static void Delete(string path)
        {
            try
            {
                for (int attempt = 1;; attempt++)
                {
                    try
                    {
                        if (File.Exists(path)) File.Delete(path);
                        return;
                    }
                    catch (Exception ex) when (attempt < WriteAttempts && IsTransientWriteFailure(ex))
                    {
                        Thread.Sleep(RetryDelayMilliseconds);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new MCPTokenKeychainStorageError($"MCP token store delete failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the destination with the written temporary file, or moves it there when no
        /// destination exists yet, retrying transient failures.
        /// </summary>
        private static void MoveIntoPlace(string tempPath, string path)
        {
            for (int attempt = 1;; attempt++)
            {
                try
                {
                    if (File.Exists(path)) File.Replace(tempPath, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
                    else File.Move(tempPath, path);
                    return;
                }
                catch (Exception ex) when (attempt < WriteAttempts && IsTransientWriteFailure(ex) && File.Exists(tempPath))
                {
                    Thread.Sleep(RetryDelayMilliseconds);
                }
            }
        }

        /// <summary>File access can fail briefly while another process is using the file.</summary>
        private static bool IsTransientWriteFailure(Exception ex)
            => ex is IOException && ex is not DirectoryNotFoundException
            || ex is UnauthorizedAccessException;

        /// <summary>Retries read contention while the file is still settling.</summary>
        private static byte[] ReadAllBytes(string path)
        {
            for (int attempt = 1; ; attempt++)
            {
                try { return File.ReadAllBytes(path); }
                catch (IOException ex) when (attempt < ReadAttempts && ex is not FileNotFoundException and not DirectoryNotFoundException)
                {
                    Thread.Sleep(RetryDelayMilliseconds);
                }
            }
        }

        /// <summary>Encodes the token collection with the store's indented JSON format.</summary>
        private static byte[] EncodeTokens(IReadOnlyList<MCPAuthToken> tokens)
        {
            var array = JsonValue.Array(tokens.Select(EncodeToken));
            var options = JsonValue.WriterOptions;
            // JsonValue.WriterOptions is a property; whether setting Indented here affects other
            // users depends on whether it returns a copy.
            options.Indented = true;
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                array.WriteTo(writer, true);
                writer.Flush();
            }
            return stream.ToArray();
        }

        /// <summary>Encodes one persisted token object.</summary>
        private static JsonValue EncodeToken(MCPAuthToken token)
        {
            var builder = new JsonObjectBuilder
            {
                { "id", JsonValue.String(MCPUuid.Format(token.Id)) },
                { "name", JsonValue.String(token.Name) },
                { "prefix", JsonValue.String(token.Prefix) },
                { "tokenHash", JsonValue.String(token.TokenHash) },
                { "salt", JsonValue.String(token.Salt) },
                { "permissions", JsonValue.String(token.Permissions.RawValue()) },
                { "connectionAccess", token.ConnectionAccess.ToJsonValue() },
                { "createdAt", JsonValue.String(MCPTokenDates.Format(token.CreatedAt)) },
            };

            if (token.HasCustomPermissions)
            {
                var permsObj = new JsonObjectBuilder();
                foreach (var kvp in token.ConnectionPermissions)
                    permsObj.Add(MCPUuid.Format(kvp.Key), JsonValue.String(kvp.Value.RawValue()));
                builder.Add("connectionPermissions", permsObj.Build());
            }

            if (token.LastUsedAt is DateTime lastUsedAt) builder.Add("lastUsedAt", JsonValue.String(MCPTokenDates.Format(lastUsedAt)));
            if (token.ExpiresAt is DateTime expiresAt) builder.Add("expiresAt", JsonValue.String(MCPTokenDates.Format(expiresAt)));
            builder.Add("isActive", JsonValue.Bool(token.IsActive));

            return builder.Build();
        }

        /// <summary>Decodes a persisted token array.</summary>
        private static List<MCPAuthToken> DecodeTokens(JsonValue root)
        {
            var values = root.ArrayValue ?? throw new FormatException("Expected to decode Array but found a different value.");
            var tokens = new List<MCPAuthToken>(values.Count);
            for (int index = 0; index < values.Count; index++)
                tokens.Add(DecodeToken(values[index], index));
            return tokens;
        }

        /// <summary>Decodes one persisted token object.</summary>
        private static MCPAuthToken DecodeToken(JsonValue value, int index)
        {
            if (value.ObjectMembers == null)
                throw new FormatException($"Index {index}: expected to decode Dictionary but found a different value.");

            if (!MCPUuid.TryParse(RequireString(value, "id", index), out var id))
                throw new FormatException($"Index {index}: attempted to decode UUID from invalid UUID string.");

            var name = RequireString(value, "name", index);
            var prefix = RequireString(value, "prefix", index);
            var tokenHash = RequireString(value, "tokenHash", index);
            var salt = RequireString(value, "salt", index);
            var permissionsRaw = RequireString(value, "permissions", index);
            TokenPermissions permissions = TokenPermissionsExtensions.FromRawValue(permissionsRaw) is TokenPermissions tp ? tp
                : throw new FormatException($"Index {index}: cannot initialize TokenPermissions from invalid String value {permissionsRaw}");

            var createdAt = RequireDate(value, "createdAt", index);
            var lastUsedAt = OptionalDate(value, "lastUsedAt", index);
            var expiresAt = OptionalDate(value, "expiresAt", index);
            bool isActive = value["isActive"]?.BoolValue
                ?? throw new FormatException($"Index {index}: no Bool value for key \"isActive\".");

            // Tokens without the key get access to all connections.
            var accessValue = value["connectionAccess"];
            // A missing or null key decodes as All, the same default that Generate uses.
            var connectionAccess = (accessValue == null || accessValue.IsNull)
                ? ConnectionAccess.All
                : ConnectionAccess.FromJsonValue(accessValue)
                    ?? throw new FormatException($"Index {index}: invalid value for key \"connectionAccess\".");

            var connectionPermissions = new Dictionary<Guid, TokenPermissions>();
            var permsValue = value["connectionPermissions"];
            if (permsValue != null && !permsValue.IsNull)
            {
                var permsElement = permsValue.ObjectMembers ?? throw new FormatException($"Index {index}: invalid value for key \"connectionPermissions\".");
                foreach (var kvp in permsElement)
                {
                    string permStr = kvp.Value.StringValue;
                    TokenPermissions perm = TokenPermissionsExtensions.FromRawValue(permStr) is TokenPermissions tp2 ? tp2
                        : throw new FormatException($"Index {index}: cannot initialize TokenPermissions from invalid String value {permStr}");
                    // Connection keys that are not in "D" format are skipped quietly, but a bad
                    // permission value fails the whole file.
                    if (Guid.TryParseExact(kvp.Key, "D", out var connId))
                        connectionPermissions[connId] = perm;
                }
            }

            return new MCPAuthToken(id, name, prefix, tokenHash, salt, permissions, connectionAccess, createdAt, lastUsedAt, expiresAt, isActive, connectionPermissions);
        }

        /// <summary>Requires a string member.</summary>
        private static string RequireString(JsonValue value, string key, int index)
            => value[key]?.StringValue
                ?? throw new FormatException($"Index {index}: no String value for key \"{key}\".");

        /// <summary>Requires a formatted date member.</summary>
        private static DateTime RequireDate(JsonValue value, string key, int index)
        {
            var raw = RequireString(value, key, index);
            if (!MCPTokenDates.TryParse(raw, out var date))
                throw new FormatException($"Index {index}: expected date string to be ISO8601-formatted for key \"{key}\".");
            return date;
        }

        /// <summary>Optionally decodes a formatted date member.</summary>
        private static DateTime? OptionalDate(JsonValue value, string key, int index)
            => value[key] is { IsNull: false } ? RequireDate(value, key, index) : null;
    }

    private sealed class MCPTokenKeychainStorageError : Exception
    {
        public MCPTokenKeychainStorageError(string message, bool isReadFailure = false) : base(message)
            => IsReadFailure = isReadFailure;

        public bool IsReadFailure { get; }
    }
}
