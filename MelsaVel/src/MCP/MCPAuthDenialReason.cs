/*
 * Describes, in HTTP terms, why a request was refused: the status, the bearer challenge if there
 * is one, a message for the log and an optional wait in seconds. The factory methods fix the
 * status and challenge for each refusal the bearer authenticator returns. Equality compares all
 * four values, so two reasons built the same way are equal.
 */
namespace MelsaVel.Source.MCP {
	using System;

	public sealed class MCPAuthDenialReason : IEquatable<MCPAuthDenialReason> {
		/// <summary>
		/// Only logMessage is required. The challenge may be null, as the 403 and 429 factories
		/// pass it.
		/// </summary>
		public MCPAuthDenialReason( int httpStatus, string challenge, string logMessage, int? retryAfterSeconds = null ) {
			HttpStatus = httpStatus;
			Challenge = challenge;
			LogMessage = logMessage ?? throw new ArgumentNullException( nameof(logMessage) );
			RetryAfterSeconds = retryAfterSeconds;
		}

		public int HttpStatus { get; }

		public string Challenge { get; }

		public string LogMessage { get; }

		public int? RetryAfterSeconds { get; }

		public static MCPAuthDenialReason Unauthenticated( string reason ) {
			return new MCPAuthDenialReason(
				401,
				"Bearer realm=\"MelsaVel MCP\"",
				reason );
		}

		public static MCPAuthDenialReason TokenExpired() {
			return new MCPAuthDenialReason(
				401,
				"Bearer realm=\"MelsaVel MCP\", error=\"invalid_token\", error_description=\"token_expired\"",
				"token_expired" );
		}

		public static MCPAuthDenialReason TokenInvalid( string reason ) {
			return new MCPAuthDenialReason(
				401,
				"Bearer realm=\"MelsaVel MCP\", error=\"invalid_token\"",
				reason );
		}

		public static MCPAuthDenialReason Forbidden( string reason ) {
			return new MCPAuthDenialReason(
				403,
				null,
				reason );
		}

		/// <summary>
		/// Stays null when the lock has no known end. Otherwise the authenticator passes the
		/// seconds from its RetryAfter, rounded up and at least one.
		/// </summary>
		public static MCPAuthDenialReason RateLimited( int? retryAfterSeconds = null ) {
			return new MCPAuthDenialReason(
				429,
				null,
				"rate_limited",
				retryAfterSeconds );
		}

		public bool Equals( MCPAuthDenialReason other ) {
			if ( other == null ) {
				return false;
			}

			return HttpStatus == other.HttpStatus
				&& string.Equals( Challenge, other.Challenge, StringComparison.Ordinal )
				&& string.Equals( LogMessage, other.LogMessage, StringComparison.Ordinal )
				&& Nullable.Equals( RetryAfterSeconds, other.RetryAfterSeconds );
		}

		public override bool Equals( object obj ) {
			return Equals( obj as MCPAuthDenialReason );
		}

		/// <summary>
		/// A null Challenge adds 0 and a null RetryAfterSeconds adds -1, matching Equals, which
		/// counts two nulls as the same.
		/// </summary>
		public override int GetHashCode() {
			unchecked {
				int hash = HttpStatus;
				hash = ( hash * 31 ) + ( Challenge == null ? 0 : StringComparer.Ordinal.GetHashCode( Challenge ) );
				hash = ( hash * 31 ) + StringComparer.Ordinal.GetHashCode( LogMessage );
				hash = ( hash * 31 ) + ( RetryAfterSeconds ?? -1 );
				return hash;
			}
		}

		/// <summary>
		/// The reference check makes two nulls equal. A null left with a non-null right is false,
		/// and otherwise Equals decides, and it returns false for a null right.
		/// </summary>
		public static bool operator ==( MCPAuthDenialReason left, MCPAuthDenialReason right ) {
			if ( ReferenceEquals( left, right ) ) {
				return true;
			}

			if ( left is null ) {
				return false;
			}

			return left.Equals( right );
		}

		public static bool operator !=( MCPAuthDenialReason left, MCPAuthDenialReason right ) {
			return !( left == right );
		}
	}
}
