/*
 * Names where a request came from: either the one shared loopback instance or a remote host, which
 * Remote never lets be null. The bearer authenticator builds its rate-limit keys from it. Equality
 * compares the loopback flag and the host ordinally, so host names that differ only in case are
 * different addresses.
 */
namespace MelsaVel.Source.MCP {
	using System;

	public sealed class MCPClientAddress : IEquatable<MCPClientAddress> {
		MCPClientAddress( bool isLoopback, string remoteHost ) {
			IsLoopback = isLoopback;
			RemoteHost = remoteHost;
		}

		public static MCPClientAddress Loopback { get; } = new MCPClientAddress( true, null );

		public static MCPClientAddress Remote( string host ) {
			if ( host == null ) {
				throw new ArgumentNullException( nameof(host) );
			}

			return new MCPClientAddress( false, host );
		}

		public bool IsLoopback { get; }

		public string RemoteHost { get; }

		public string AuditDescription {
			get {
				return IsLoopback ? "127.0.0.1" : RemoteHost ?? string.Empty;
			}
		}

		public bool Equals( MCPClientAddress other ) {
			if ( other == null ) {
				return false;
			}

			return IsLoopback == other.IsLoopback
				&& string.Equals( RemoteHost, other.RemoteHost, StringComparison.Ordinal );
		}

		public override bool Equals( object obj ) {
			return Equals( obj as MCPClientAddress );
		}

		/// <summary>
		/// Every loopback instance hashes to 1, and a remote one hashes by its host ordinally,
		/// consistent with Equals.
		/// </summary>
		public override int GetHashCode() {
			if ( IsLoopback ) {
				return 1;
			}

			return RemoteHost == null ? 0 : StringComparer.Ordinal.GetHashCode( RemoteHost );
		}

		public override string ToString() {
			return IsLoopback ? "loopback" : $"remote(\"{RemoteHost}\")";
		}

		public static bool operator ==( MCPClientAddress left, MCPClientAddress right ) {
			if ( ReferenceEquals( left, right ) ) {
				return true;
			}

			if ( left is null ) {
				return false;
			}

			return left.Equals( right );
		}

		public static bool operator !=( MCPClientAddress left, MCPClientAddress right ) {
			return !( left == right );
		}
	}
}
