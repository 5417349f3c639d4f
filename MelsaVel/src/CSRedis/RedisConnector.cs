// Part of the stand-in for the CSRedis library, which no registry here serves in the form the app
// calls (the served CSRedisCore lacks these constructors). The link that RedisClient and
// RedisSentinelClient share: a TCP connection, optionally TLS, speaking RESP2. Commands go out as
// arrays of bulk strings; replies come back as string (status), long (integer), byte[] (bulk),
// object[] (array) or null (nil), and an error reply throws RedisException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CSRedis;

internal sealed class RedisConnector : IDisposable
{
    private readonly string host;
    private readonly int port;
    private readonly bool ssl;
    private readonly bool verifyCertificate;
    private readonly object callLock = new object();
    private TcpClient tcp;
    private Stream stream;
    private int receiveTimeout;
    private int sendTimeout;

    public RedisConnector(string host, int port, bool ssl, bool verifyCertificate)
    {
        this.host = host;
        this.port = port;
        this.ssl = ssl;
        this.verifyCertificate = verifyCertificate;
    }

    /// <summary>True once the TCP link is up (the TLS handshake may still be running).</summary>
    public bool IsConnected => tcp != null && tcp.Connected;

    public int ReceiveTimeout
    {
        get => receiveTimeout;
        set { receiveTimeout = value; if (tcp != null) tcp.ReceiveTimeout = value; }
    }

    public int SendTimeout
    {
        get => sendTimeout;
        set { sendTimeout = value; if (tcp != null) tcp.SendTimeout = value; }
    }

    /// <summary>
    /// Opens the link within the timeout (milliseconds). Returns false when the server does not
    /// answer in time; a refused or failed connection or TLS handshake throws.
    /// </summary>
    public bool Connect(int timeout)
    {
        var client = new TcpClient { NoDelay = true, ReceiveTimeout = receiveTimeout, SendTimeout = sendTimeout };
        tcp = client;
        Task connecting = client.ConnectAsync(host, port);
        if (!Finishes(connecting, timeout))
        {
            client.Dispose();
            return false;
        }
        connecting.GetAwaiter().GetResult();
        Stream network = client.GetStream();
        if (ssl)
        {
            var secure = new SslStream(network, false, (sender, certificate, chain, errors) =>
                !verifyCertificate || errors == SslPolicyErrors.None);
            Task handshake = secure.AuthenticateAsClientAsync(host);
            if (!Finishes(handshake, timeout))
            {
                client.Dispose();
                return false;
            }
            handshake.GetAwaiter().GetResult();
            network = secure;
        }
        stream = new BufferedStream(network);
        return true;
    }

    /// <summary>Waits for the task up to the timeout; its failure is thrown by the caller's GetResult.</summary>
    private static bool Finishes(Task task, int timeout)
    {
        return Task.WhenAny(task, Task.Delay(timeout)).GetAwaiter().GetResult() == task;
    }

    public object Call(IList<string> words)
    {
        lock (callLock)
        {
            if (stream == null) throw new RedisClientException("Not connected");
            Write(words);
            return ReadReply();
        }
    }

    private void Write(IList<string> words)
    {
        var message = new MemoryStream();
        WriteLine(message, "*" + words.Count.ToString(CultureInfo.InvariantCulture));
        foreach (var word in words)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(word ?? "");
            WriteLine(message, "$" + bytes.Length.ToString(CultureInfo.InvariantCulture));
            message.Write(bytes, 0, bytes.Length);
            WriteLine(message, "");
        }
        message.WriteTo(stream);
        stream.Flush();
    }

    private static void WriteLine(Stream target, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text + "\r\n");
        target.Write(bytes, 0, bytes.Length);
    }

    private object ReadReply()
    {
        int kind = stream.ReadByte();
        if (kind < 0) throw new IOException("Server closed the connection.");
        string line = ReadLine();
        switch ((char)kind)
        {
            case '+':
                return line;
            case '-':
                throw new RedisException(line);
            case ':':
                return long.Parse(line, CultureInfo.InvariantCulture);
            case '$':
            {
                int length = int.Parse(line, CultureInfo.InvariantCulture);
                if (length < 0) return null;
                var data = new byte[length];
                int read = 0;
                while (read < length)
                {
                    int count = stream.Read(data, read, length - read);
                    if (count <= 0) throw new IOException("Server closed the connection.");
                    read += count;
                }
                if (ReadLine().Length != 0) throw new RedisProtocolException("Bulk reply is not followed by CRLF");
                return data;
            }
            case '*':
            {
                int count = int.Parse(line, CultureInfo.InvariantCulture);
                if (count < 0) return null;
                var items = new object[count];
                for (int i = 0; i < count; i++)
                {
                    // An error inside an array (e.g. from EXEC) is kept as its item.
                    try { items[i] = ReadReply(); }
                    catch (RedisException error) { items[i] = error; }
                }
                return items;
            }
            default:
                throw new RedisProtocolException("Unexpected reply type '" + (char)kind + "'");
        }
    }

    private string ReadLine()
    {
        var bytes = new List<byte>();
        while (true)
        {
            int next = stream.ReadByte();
            if (next < 0) throw new IOException("Server closed the connection.");
            if (next == '\r')
            {
                if (stream.ReadByte() != '\n') throw new RedisProtocolException("Expected LF after CR");
                return Encoding.UTF8.GetString(bytes.ToArray());
            }
            bytes.Add((byte)next);
        }
    }

    public void Dispose()
    {
        stream?.Dispose();
        tcp?.Dispose();
        stream = null;
    }
}
