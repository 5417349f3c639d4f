using System;

namespace CSRedis;

/// <summary>
/// The event args for a Redis response message with changes to channel or pattern subscription.
/// </summary>
public class RedisSubscriptionChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the response.
    /// </summary>
    /// <value>The response.</value>
    public RedisSubscriptionChannel Response { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisSubscriptionChangedEventArgs"/> class.
    /// </summary>
    /// <param name="response">Response.</param>
    internal RedisSubscriptionChangedEventArgs(RedisSubscriptionChannel response) => Response = response;
}
