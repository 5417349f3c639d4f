using System;

namespace CSRedis;

/// <summary>
/// The event args for a Redis monitor.
/// </summary>
public class RedisMonitorEventArgs : EventArgs
{
    /// <summary>
    /// Gets the message.
    /// </summary>
    /// <value>The message.</value>
    public object Message { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisMonitorEventArgs"/> class.
    /// </summary>
    /// <param name="message">Message.</param>
    internal RedisMonitorEventArgs(object message) => Message = message;
}
