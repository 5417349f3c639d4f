using System;

namespace CSRedis;

/// <summary>
/// The event args for a Redis message received.
/// </summary>
public class RedisSubscriptionReceivedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the message.
    /// </summary>
    /// <value>The message.</value>
    public RedisSubscriptionMessage Message { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisSubscriptionReceivedEventArgs"/> class.
    /// </summary>
    /// <param name="message">Message.</param>
    internal RedisSubscriptionReceivedEventArgs(RedisSubscriptionMessage message) => Message = message;
}
