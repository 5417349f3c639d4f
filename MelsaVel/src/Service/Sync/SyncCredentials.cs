/*
 * Immutable set of login and TLS settings. Strings and the key-path list default to empty rather
 * than null, and values are set only through object initializers.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Service.Sync;

internal sealed record SyncCredentials
{
	public string User { get; init; } = "";

	public string Password { get; init; } = "";

	public int TlsMode { get; init; }

	public List<string> TlsKeyPaths { get; init; } = [];

	public bool EnableCleartextPlugin { get; init; }

	public int TlsNegotiation { get; init; }

	public bool DisableChannelBinding { get; init; }
}
