/*
 * Carries the outcome of one authentication, built only through Allow or Deny. An allowed decision
 * holds a principal and no denial, and a denied one holds a reason and no principal.
 */
namespace MelsaVel.Source.MCP {
	using System;

	public sealed class MCPAuthDecision {
		/// <summary>
		/// Private, so a decision can't be built with both a principal and a denial, or with
		/// neither.
		/// </summary>
		MCPAuthDecision( bool isAllowed, MCPPrincipal principal, MCPAuthDenialReason denial ) {
			IsAllowed = isAllowed;
			Principal = principal;
			Denial = denial;
		}

		public static MCPAuthDecision Allow( MCPPrincipal principal ) {
			if ( principal == null ) {
				throw new ArgumentNullException( nameof(principal) );
			}

			return new MCPAuthDecision( true, principal, null );
		}

		public static MCPAuthDecision Deny( MCPAuthDenialReason reason ) {
			if ( reason == null ) {
				throw new ArgumentNullException( nameof(reason) );
			}

			return new MCPAuthDecision( false, null, reason );
		}

		public bool IsAllowed { get; }

		public MCPPrincipal Principal { get; }

		public MCPAuthDenialReason Denial { get; }
	}
}
