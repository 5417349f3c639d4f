/*
 * Defines the immutable data carried through pairing: the client's request, the code-and-verifier
 * exchange and the approval granted. Constructors reject null required strings and URIs. Every
 * connection-id list passes through PairingIdSet, so duplicates are removed once, at construction.
 */
namespace MelsaVel.Source.MCP;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using global::MelsaVel.Source.Service;

public sealed class PairingRequest
{
    public PairingRequest(string clientName, string challenge, Uri redirectURL, string requestedScopes, IReadOnlyCollection<Guid> requestedConnectionIds)
    {
        ClientName = clientName ?? throw new ArgumentNullException(nameof(clientName));
        Challenge = challenge ?? throw new ArgumentNullException(nameof(challenge));
        RedirectURL = redirectURL ?? throw new ArgumentNullException(nameof(redirectURL));
        RequestedScopes = requestedScopes;
        RequestedConnectionIds = PairingIdSet.From(requestedConnectionIds);
    }

    public string ClientName { get; }
    public string Challenge { get; }
    public Uri RedirectURL { get; }
    public string? RequestedScopes { get; }
    public IReadOnlyCollection<Guid>? RequestedConnectionIds { get; }
}

public sealed class PairingExchange
{
    public PairingExchange(string code, string verifier)
    {
        Code = code ?? throw new ArgumentNullException(nameof(code));
        Verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
    }

    public string Code { get; }
    public string Verifier { get; }
}

public sealed class PairingApproval
{
    /// <summary>
    /// A null allowedConnectionIds stays null, which keeps it distinct from an empty list;
    /// expiresAt is stored as given.
    /// </summary>
    public PairingApproval(TokenPermissions grantedPermissions, IReadOnlyCollection<Guid>? allowedConnectionIds, DateTime? expiresAt)
    {
        GrantedPermissions = grantedPermissions;
        AllowedConnectionIds = PairingIdSet.From(allowedConnectionIds);
        ExpiresAt = expiresAt;
    }

    public TokenPermissions GrantedPermissions { get; }
    public IReadOnlyCollection<Guid>? AllowedConnectionIds { get; }
    public DateTime? ExpiresAt { get; }
}

internal static class PairingIdSet
{
    /// <summary>
    /// Keeps the first occurrence of each id in input order, so [A, B, A] becomes [A, B]. Null maps
    /// to null, and an empty input gives an empty read-only list.
    /// </summary>
    public static IReadOnlyCollection<Guid>? From(IReadOnlyCollection<Guid>? ids)
    {
        if (ids is null)
        {
            return null;
        }

        var seen = new HashSet<Guid>();
        return ids.Where(id => seen.Add(id)).ToList().AsReadOnly();
    }
}
