
/*
 * An endpoint is either a TCP host and port or a socket path with a port. Both keep the port as a
 * string, and record equality also compares the concrete type.
 */
namespace MelsaVel.Source.Service.Sync;

internal abstract record SyncEndpoint
{
	public sealed record Tcp(string Host, string Port)
		: SyncEndpoint()
	{
		public string Host { get; init; } = Host;

		public string Port { get; init; } = Port;
	}

	public sealed record Socket(string Path, string Port)
		: SyncEndpoint()
	{
		public string Path { get; init; } = Path;

		public string Port { get; init; } = Port;
	}
}
