namespace CSRedis;

/// <summary>
/// A Redis status error encountered.
/// </summary>
public class RedisException : RedisClientException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RedisException"/> class.
    /// </summary>
    /// <param name="message">Error message</param>
    public RedisException(string message) : base(message) { }
}
