// Stands in for CSRedis's RedisClient, which no registry here serves in the form the app calls
// (the served CSRedisCore lacks these constructors): only the members the Redis driver calls, over
// a small RESP client (RedisConnector.cs). Call takes a command line (split into words the way the
// driver's RDWordTokenizer reads Redis command text) followed by extra arguments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MelsaVel.Source.Drivers.RedisDB;

namespace CSRedis;

public class RedisClient : IDisposable
{
    private readonly RedisConnector connector;

    public RedisClient(string host, int port, bool ssl, bool verifyCertificate)
    {
        connector = new RedisConnector(host, port, ssl, verifyCertificate);
    }

    public bool IsConnected => connector.IsConnected;

    public bool Connect(int timeout) => connector.Connect(timeout);

    public object Call(string command, params string[] args)
    {
        var words = RDWordTokenizer.SplitStringIntoQueries(command ?? "");
        if (args != null) words.AddRange(args);
        return connector.Call(words);
    }

    public string Select(int index) => AsString(connector.Call(new[] { "SELECT", index.ToString(CultureInfo.InvariantCulture) }));

    public string Get(string key) => AsString(connector.Call(new[] { "GET", key }));

    public Dictionary<string, string> HGetAll(string key)
    {
        var flat = AsStrings(connector.Call(new[] { "HGETALL", key }));
        var hash = new Dictionary<string, string>();
        for (int i = 0; i + 1 < flat.Length; i += 2) hash[flat[i]] = flat[i + 1];
        return hash;
    }

    public string[] LRange(string key, long start, long stop)
        => AsStrings(connector.Call(new[] { "LRANGE", key, start.ToString(CultureInfo.InvariantCulture), stop.ToString(CultureInfo.InvariantCulture) }));

    public string[] SMembers(string key) => AsStrings(connector.Call(new[] { "SMEMBERS", key }));

    /// <summary>Members by rank; with scores, the array alternates member and score.</summary>
    public string[] ZRange(string key, long start, long stop, bool withScores = false)
    {
        var words = new List<string> { "ZRANGE", key, start.ToString(CultureInfo.InvariantCulture), stop.ToString(CultureInfo.InvariantCulture) };
        if (withScores) words.Add("WITHSCORES");
        return AsStrings(connector.Call(words));
    }

    public RedisRole Role()
    {
        var reply = connector.Call(new[] { "ROLE" }) as object[];
        if (reply == null || reply.Length == 0) throw new RedisProtocolException("Empty ROLE reply");
        return new RedisRole(AsString(reply[0]));
    }

    public void Dispose() => connector.Dispose();

    internal static string AsString(object reply)
    {
        switch (reply)
        {
            case null: return null;
            case byte[] bytes: return Encoding.UTF8.GetString(bytes);
            case long number: return number.ToString(CultureInfo.InvariantCulture);
            default: return reply.ToString();
        }
    }

    internal static string[] AsStrings(object reply)
    {
        if (reply is object[] items) return items.Select(AsString).ToArray();
        return reply == null ? new string[0] : new[] { AsString(reply) };
    }
}
