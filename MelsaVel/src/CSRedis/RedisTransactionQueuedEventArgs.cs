using System;

namespace CSRedis;

/// <summary>
/// The event args for a Redis transaction command(command issued between multi and exec).
/// </summary>
public class RedisTransactionQueuedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the status.
    /// </summary>
    /// <value>The status.</value>
    public string Status { get; private set; }
    /// <summary>
    /// The redis command name
    /// </summary>
    public string Command { get; private set; }
    /// <summary>
    /// The redis command arguments
    /// </summary>
    public object[] Arguments { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisTransactionQueuedEventArgs"/> class.
    /// </summary>
    /// <param name="status">The return status.</param>
    /// <param name="command">The redis command name</param>
    /// <param name="arguments">The redis command arguments</param>
    internal RedisTransactionQueuedEventArgs(string status, string command, object[] arguments)
    {
        // Values are stored as given, and null is not rejected. The arguments array is kept by
        // reference, not copied, so later changes by the caller show through to handlers.
        Status = status;
        Command = command;
        Arguments = arguments;
    }
}
