namespace MelsaVel.Source.MCP {
	using System;
	using System.Threading.Tasks;

	public sealed class MCPBearerTokenAuthenticator : IMCPAuthenticator {
		readonly IMCPTokenStore tokenStore;
		readonly MCPRateLimiter rateLimiter;
		readonly IMCPClock clock;

		public MCPBearerTokenAuthenticator( IMCPTokenStore tokenStore, MCPRateLimiter rateLimiter, IMCPClock clock = null ) {
			this.tokenStore = tokenStore;
			this.rateLimiter = rateLimiter;
			this.clock = clock ?? MCPSystemClock.Shared;
		}

		public async Task<MCPAuthDecision> AuthenticateAsync( string authorizationHeader, MCPClientAddress clientAddress ) {
			// A missing header is never recorded as a failure, only refused, so it cannot itself
			// lock an address.
			if ( authorizationHeader == null || authorizationHeader.Length == 0 ) {
				// A null fingerprint keys the limit by address alone, shared by every header-less
				// or malformed request from that client.
				MCPRateLimitKey lockKey = new MCPRateLimitKey( clientAddress, null );
				int? retryAfter = RateLimitedRetryAfter( lockKey );
				if ( retryAfter.HasValue ) {
					// A client locked by its address stays locked, even when it sends no header.
					MelsaVel.Info( "Auth rejected (rate limited, missing header)" );
					return MCPAuthDecision.Deny( MCPAuthDenialReason.RateLimited( retryAfter.Value ) );
				}

				MelsaVel.Info( "Auth missing Authorization header" );
				return MCPAuthDecision.Deny( MCPAuthDenialReason.Unauthenticated( "missing_authorization_header" ) );
			}

			string bearerToken = ParseBearerToken( authorizationHeader );
			if ( bearerToken == null ) {
				// A header that never parses counts as a failure against the address. The
				// address lock is checked first: a locked client is throttled, and a failure
				// recorded under a lock it already has would only push the moment it is
				// served again further away.
				MCPRateLimitKey lockKey = new MCPRateLimitKey( clientAddress, null );
				int? retryAfter = RateLimitedRetryAfter( lockKey );
				if ( retryAfter.HasValue ) {
					return MCPAuthDecision.Deny( MCPAuthDenialReason.RateLimited( retryAfter.Value ) );
				}

				rateLimiter.RecordAttempt( lockKey, false );
				MelsaVel.Info( "Auth invalid Authorization scheme" );
				return MCPAuthDecision.Deny( MCPAuthDenialReason.Unauthenticated( "invalid_authorization_scheme" ) );
			}

			// The first 16 hex characters of the token's SHA-256, so logs and rate-limit keys
			// never hold the token itself.
			string fingerprint = Fingerprint( bearerToken );
			// The address key and the address-and-token key are checked before validation, so a
			// locked client is refused without the store validating its token again.
			MCPRateLimitKey addressKey = new MCPRateLimitKey( clientAddress, null );
			MCPRateLimitKey principalKey = new MCPRateLimitKey( clientAddress, fingerprint );
			int? rateLimited = RateLimitedRetryAfter( addressKey ) ?? RateLimitedRetryAfter( principalKey );
			if ( rateLimited.HasValue ) {
				MelsaVel.Info( "Auth rate limited fingerprint=" + fingerprint );
				return MCPAuthDecision.Deny( MCPAuthDenialReason.RateLimited( rateLimited.Value ) );
			}

			MCPTokenValidationResult result = await tokenStore.ValidateBearerTokenAsync( bearerToken )
				.ConfigureAwait( false );
			MCPValidatedToken token = result.IsSuccess ? result.Token : null;

			if ( token == null ) {
				// A failure that trips the lock answers 429 at once instead of the reason, so the
				// request that locks the client doesn't also say whether the token was known.
				MCPRateLimitVerdict verdict = rateLimiter.RecordAttempt( principalKey, false );
				if ( !verdict.IsAllowed && verdict.Until.HasValue ) {
					return MCPAuthDecision.Deny( MCPAuthDenialReason.RateLimited( RetryAfter( verdict.Until.Value ) ) );
				}

				// A failed result with no error is handled as an unknown token.
				switch ( result.Error ?? MCPTokenValidationError.UnknownToken ) {
					case MCPTokenValidationError.Expired:
						MelsaVel.Info( "Auth expired token fingerprint=" + fingerprint );
						return MCPAuthDecision.Deny( MCPAuthDenialReason.TokenExpired() );
					case MCPTokenValidationError.Revoked:
						MelsaVel.Info( "Auth revoked token fingerprint=" + fingerprint );
						return MCPAuthDecision.Deny( MCPAuthDenialReason.TokenInvalid( "token_revoked" ) );
					default:
						MelsaVel.Info( "Auth unknown token fingerprint=" + fingerprint );
						return MCPAuthDecision.Deny( MCPAuthDenialReason.TokenInvalid( "unknown_token" ) );
				}
			}

			// Recorded only after a successful validation; a refusal above never counts as a
			// success.
			rateLimiter.RecordAttempt( principalKey, true );

			MCPPrincipal principal = new MCPPrincipal(
				fingerprint,
				token.TokenId,
				token.Scopes,
				token.ConnectionAccess,
				new MCPPrincipalMetadata(
					token.Label,
					token.TokenPrefix,
					token.IssuedAt,
					token.ExpiresAt ),
				token.ConnectionPermissions );

			MelsaVel.Info( "Auth allowed fingerprint=" + fingerprint );
			return MCPAuthDecision.Allow( principal );
		}

		// The seconds to wait when the key is locked, or null when it is not locked or the
		// lock has no known end.
		int? RateLimitedRetryAfter( MCPRateLimitKey key ) {
			if ( !rateLimiter.IsLocked( key ) ) {
				return null;
			}

			DateTime? until = rateLimiter.LockedUntil( key );
			return until.HasValue ? RetryAfter( until.Value ) : (int?)null;
		}

		// Seconds for an HTTP Retry-After from a lock expiring at the given instant.
		// Rounded up rather than truncated, so the retry never lands before the lock lifts.
		// A lock already past answers as one second.
		int RetryAfter( DateTime unlockDate ) {
			double seconds = ( unlockDate - clock.Now() ).TotalSeconds;
			if ( seconds <= 0 ) {
				return 1;
			}

			double rounded = Math.Ceiling( seconds );
			// Clamped at int.MaxValue before the cast so a far-off lock can't overflow; for
			// example, 2.1 seconds left gives 3.
			return rounded >= int.MaxValue ? int.MaxValue : Math.Max( 1, (int)rounded );
		}

		public static string ParseBearerToken( string header ) {
			if ( header == null ) {
				return null;
			}

			// The scheme is matched without regard to case and split at the first space; a tab
			// between scheme and token does not count as the separator.
			string trimmed = header.Trim();
			int space = trimmed.IndexOf( ' ' );
			if ( space < 0 ) {
				return null;
			}

			string scheme = trimmed.Substring( 0, space );
			if ( scheme.ToLowerInvariant() != "bearer" ) {
				return null;
			}

			string rest = trimmed.Substring( space + 1 ).Trim();
			return rest.Length == 0 ? null : rest;
		}

		public static string Fingerprint( string token ) {
			string hex = MCPTokenHashing.Sha256LowerHex( token );
			// Sixty-four bits of the hash; two tokens that shared this prefix would share
			// rate-limit state and log name.
			return hex.Substring( 0, 16 );
		}
	}
}
