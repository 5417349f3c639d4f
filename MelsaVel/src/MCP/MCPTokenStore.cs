/*
 * Turns a token found by MCPTokenStore into the result the bearer authenticator reads.
 * ValidateBearerToken checks in turn that the token is known, not expired and active. On success
 * it copies the token's id, name, prefix, times and connection settings, plus the scopes derived
 * from its highest permission, into an MCPValidatedToken. MCPTokenValidationResult holds either
 * that token or an error.
 */
namespace MelsaVel.Source.MCP {
	using System;
	using System.Collections.Generic;

	public sealed class MCPValidatedToken {
		public MCPValidatedToken( Guid tokenId, string label, string tokenPrefix, IEnumerable<MCPScope> scopes, ConnectionAccess connectionAccess, DateTime issuedAt, DateTime? expiresAt, ConnectionPermissions connectionPermissions = null ) {
			TokenId = tokenId;
			Label = label;
			TokenPrefix = tokenPrefix;
			// Copied into a new set, so duplicate scopes collapse to one. A null sequence throws
			// here.
			Scopes = new HashSet<MCPScope>( scopes );
			ConnectionAccess = connectionAccess;
			ConnectionPermissions = connectionPermissions;
			IssuedAt = issuedAt;
			ExpiresAt = expiresAt;
		}

		public Guid TokenId { get; }

		public string Label { get; }

		public string TokenPrefix { get; }

		public System.Collections.Generic.IReadOnlyCollection<MCPScope> Scopes { get; }

		public ConnectionAccess ConnectionAccess { get; }

		public ConnectionPermissions ConnectionPermissions { get; }

		public DateTime IssuedAt { get; }

		public DateTime? ExpiresAt { get; }
	}

	public sealed class MCPTokenValidationResult {
		MCPTokenValidationResult( bool isSuccess, MCPValidatedToken token, MCPTokenValidationError? error ) {
			IsSuccess = isSuccess;
			Token = token;
			Error = error;
		}

		public static MCPTokenValidationResult Success( MCPValidatedToken token ) {
			if ( token == null ) {
				throw new ArgumentNullException( nameof(token) );
			}

			return new MCPTokenValidationResult( true, token, null );
		}

		/// <summary>
		/// Error is always set on a failure and is null on a success.
		/// </summary>
		public static MCPTokenValidationResult Failure( MCPTokenValidationError error ) {
			return new MCPTokenValidationResult( false, null, error );
		}

		public bool IsSuccess { get; }

		public MCPValidatedToken Token { get; }

		public MCPTokenValidationError? Error { get; }
	}

	internal static class MCPTokenStoreValidation {
		public static MCPTokenValidationResult ValidateBearerToken( MCPTokenStore store, string bearerToken ) {
			MCPAuthToken token = store.Validate( bearerToken );
			if ( token == null ) {
				return MCPTokenValidationResult.Failure( MCPTokenValidationError.UnknownToken );
			}

			// Expiry is checked before the active flag. A token that is both expired and inactive
			// therefore reports Expired, which the authenticator answers with token_expired.
			if ( token.IsExpired ) {
				return MCPTokenValidationResult.Failure( MCPTokenValidationError.Expired );
			}

			if ( !token.IsActive ) {
				return MCPTokenValidationResult.Failure( MCPTokenValidationError.Revoked );
			}

			return MCPTokenValidationResult.Success( new MCPValidatedToken(
				token.Id,
				token.Name,
				token.Prefix,
				MCPScopes( token.HighestPermission ),
				token.ConnectionAccess,
				token.CreatedAt,
				token.ExpiresAt,
				token.CustomPermissions ) );
		}

		/// <summary>
		/// Each level adds to the scopes of the one before it. For example, ReadWrite yields
		/// ToolsRead, ToolsWrite and ResourcesRead but not Admin. Any other value gets no scopes.
		/// </summary>
		public static MCPScope[] MCPScopes( TokenPermissions permissions ) {
			switch ( permissions ) {
				case TokenPermissions.ReadOnly:
					return new[] { MCPScope.ToolsRead, MCPScope.ResourcesRead };
				case TokenPermissions.ReadWrite:
					return new[] { MCPScope.ToolsRead, MCPScope.ToolsWrite, MCPScope.ResourcesRead };
				case TokenPermissions.FullAccess:
					return new[] { MCPScope.ToolsRead, MCPScope.ToolsWrite, MCPScope.ResourcesRead, MCPScope.Admin };
				default:
					return new MCPScope[0];
			}
		}
	}
}
