using System;

namespace CSRedis;

/// <summary>
/// An error occurred on the client.
/// </summary>
public class RedisClientException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RedisClientException"/> class.
    /// </summary>
    /// <param name="message">Error message</param>
    public RedisClientException(string message) : base(message) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisClientException"/> class.
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="inner">Inner Exception</param>
    public RedisClientException(string message, Exception inner) : base(message, inner) { }
}
