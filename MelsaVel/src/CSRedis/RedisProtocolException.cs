namespace CSRedis;

/// <summary>
/// If the client encounters syntax errors or an unexpected response from the server.
/// </summary>
public class RedisProtocolException : RedisClientException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RedisProtocolException"/> class.
    /// </summary>
    /// <param name="message">Error message</param>
    public RedisProtocolException(string message) : base(message) { }
}
