// Stands in for CSRedis's RedisSentinelClient, which no registry here serves in the form the app
// calls: a link to a Sentinel with Connect, the socket timeouts and Call (see RedisClient.cs).
using System;
using System.Collections.Generic;

namespace CSRedis;

public class RedisSentinelClient : IDisposable
{
    private readonly RedisConnector connector;

    public RedisSentinelClient(string host, int port, bool ssl, bool verifyCertificate)
    {
        connector = new RedisConnector(host, port, ssl, verifyCertificate);
    }

    public int ReceiveTimeout
    {
        get => connector.ReceiveTimeout;
        set => connector.ReceiveTimeout = value;
    }

    public int SendTimeout
    {
        get => connector.SendTimeout;
        set => connector.SendTimeout = value;
    }

    public bool Connect(int timeout) => connector.Connect(timeout);

    public object Call(string command, params string[] args)
    {
        var words = new List<string> { command };
        if (args != null) words.AddRange(args);
        return connector.Call(words);
    }

    public void Dispose() => connector.Dispose();
}
