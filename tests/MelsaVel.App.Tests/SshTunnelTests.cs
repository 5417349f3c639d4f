using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MelsaVel;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using Xunit;

namespace MelsaVel.App.Tests
{
    /// <summary>
    /// Connections over SSH: the OpenSSH server of tests/servers.sh (127.0.0.1:2222, root signs in
    /// with the keys in MELSAVEL_SSH_DIR) forwards to the PostgreSQL test server (127.0.0.1:54321).
    /// A connection is opened as the workspace opens it, DatabaseService.Init through the service's
    /// queue: SSH.Connect, SSHCallback's SSH.Tunneling, then the driver against the tunnel's local
    /// end. What the connect shows after a failure (ShowConnectionErrorAlert, a WPF alert) cannot
    /// run here; the failure is seen in DatabaseConnect and in the message SSH.Connect reports.
    /// </summary>
    public class SshTunnelTests : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        private static string KeyDir => Environment.GetEnvironmentVariable("MELSAVEL_SSH_DIR")
            ?? throw new InvalidOperationException("MELSAVEL_SSH_DIR is not set: start the servers with tests/servers.sh");
        private static string Key(string name) => File.ReadAllText(Path.Combine(KeyDir, name));

        private DatabaseService service;
        private SSH ssh;

        /// <summary>A PostgreSQL connection over SSH with a private key, as the connection form fills it.</summary>
        private static Connection OverSsh(string keyName, string keyPassphrase = "") => new Connection
        {
            DriverName = "PostgreSQL",
            DatabaseHost = "127.0.0.1",
            DatabasePort = "54321",
            DatabaseUser = "melsa",
            DatabasePassword = "melsa-pass",
            Database = "shop",
            LazyLoadSchemaItems = 1,
            IsOverSSH = 1,
            ServerHost = "127.0.0.1",
            ServerPort = "2222",
            ServerUser = "root",
            IsUserPrivateKey = 1,
            PrivateKeyName = keyName,
            PrivateKeyData = Key(keyName),
            PrivateKeyPass = keyPassphrase,
        };

        /// <summary>Opens the connection as the workspace does and waits for the connect's outcome; on success also for the sidebar load that follows it.</summary>
        private bool Open(Connection connection)
        {
            service = new DatabaseService(connection);
            var outcome = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            service.DatabaseConnect += ok => outcome.TrySetResult(ok);
            var started = false;
            service.Queue.Enqueue(async () => { started = await service.Init(false); }).Wait(Wait);
            Assert.True(started);
            Assert.True(outcome.Task.Wait(Wait), "the connect over SSH neither succeeded nor failed");
            // After DatabaseConnect the SSH callback goes on to ReloadData on the same driver connection.
            if (outcome.Task.Result) Assert.True(SpinWait.SpinUntil(() => service.ItemModelVersion > 0, Wait));
            return outcome.Task.Result;
        }

        private static string SignIn(SSH ssh, SSH.SSHParams parameters)
        {
            var result = new TaskCompletionSource<string>();
            ssh.Connect(parameters, (ok, message) => result.TrySetResult(ok ? null : message));
            Assert.True(result.Task.Wait(Wait), "the SSH sign-in did not end");
            return result.Task.Result;
        }

        public void Dispose()
        {
            service?.Shutdown();
            service?.Queue.Enqueue(() => { }).Wait(Wait);
            ssh?.Shutdown();
        }

        [Fact]
        public void PostgresOverSshWithAPrivateKeyRunsASelectThroughTheTunnel()
        {
            Assert.True(Open(OverSsh("client_key")));
            long carried = 0;
            service.TrafficCb += (bytes, e) => Interlocked.Add(ref carried, (long)bytes);

            var result = service.ExecuteQuery(new QueryParams("SELECT 'via ssh' AS how, inet_server_port() AS port;"));

            Assert.True(result.Status == 0, result.Message);
            Assert.Equal(new[] { ("via ssh", "54321") }, result.Rows.Select(r => (r.Raw("how"), r.Raw("port"))));
            Assert.False(service.IsDisconnected);
            // The query and its answer went through the tunnel's relay, not straight to the server.
            Assert.True(SpinWait.SpinUntil(() => Interlocked.Read(ref carried) > 0, Wait));
        }

        [Fact]
        public void RefusedKeyOrPasswordIsReportedAsAFailedSignIn()
        {
            // A key the server does not know: the connect ends as failed, the session is marked disconnected.
            Assert.False(Open(OverSsh("other_key")));
            Assert.True(service.IsDisconnected);

            // The message the connection error alert shows, for a refused key and a refused password.
            var refused = Localizer.Localized("Wrong_username_or_password");
            ssh = new SSH();
            Assert.Equal(refused, SignIn(ssh, new SSH.SSHParams("127.0.0.1", "2222", 1, Key("other_key"), "", "root", "", null)));
            var byPassword = new SSH();
            try
            {
                Assert.Equal(refused, SignIn(byPassword, new SSH.SSHParams("127.0.0.1", "2222", 0, "", "", "root", "not-the-password", null)));
            }
            finally
            {
                byPassword.Shutdown();
            }
        }

        [Fact]
        public async Task ShutdownClosesTheTunnelAndItsOpenConnections()
        {
            ssh = new SSH();
            Assert.Null(SignIn(ssh, new SSH.SSHParams("127.0.0.1", "2222", 1, Key("client_key"), "", "root", "", null)));
            var port = new TaskCompletionSource<int>();
            ssh.Tunneling("127.0.0.1", "127.0.0.1", 54321, p => port.TrySetResult(p), () => port.TrySetResult(-1));
            var local = await port.Task.WaitAsync(Wait);
            Assert.True(local > 0, "the tunnel did not open");
            using var open = new TcpClient();
            open.Connect(IPAddress.Loopback, local);
            open.ReceiveTimeout = 5000;
            // PostgreSQL's SSLRequest; the server answers one byte, 'S' or 'N': the tunnel carries this connection.
            open.GetStream().Write(new byte[] { 0, 0, 0, 8, 4, 210, 22, 47 });
            Assert.Contains(open.GetStream().ReadByte(), new[] { (int)'S', 'N' });
            Assert.True(ssh.IsActive());

            ssh.Shutdown();

            Assert.False(ssh.IsActive());
            using var late = new TcpClient();
            Assert.Throws<SocketException>(() => late.Connect(IPAddress.Loopback, local));
            // The connection made before is closed too: reading ends at once instead of waiting for the server.
            var read = Record.Exception(() => Assert.Equal(0, open.GetStream().Read(new byte[16], 0, 16)));
            Assert.False(read?.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut }, "the connection made before stayed open");
            Assert.True(read == null || read is IOException, read?.ToString());
        }

        [Fact]
        public void EncryptedKeyOpensWithItsPassphraseAndFailsWithoutIt()
        {
            Assert.True(Open(OverSsh("client_key_enc", "melsa-key-pass")));
            Assert.Equal("1", service.ExecuteQuery(new QueryParams("SELECT 1 AS one;")).Rows.Single().Raw("one"));
            service.Shutdown();

            // Without it the connect asks for one (a WPF prompt, which cannot show here) and, not
            // given one, ends as failed instead of waiting.
            Assert.False(Open(OverSsh("client_key_enc")));
            ssh = new SSH();
            // Where it may not ask, the failure names the missing passphrase, not a refused sign-in.
            Assert.Contains("passphrase", SignIn(ssh, new SSH.SSHParams("127.0.0.1", "2222", 1, Key("client_key_enc"), "", "root", "", null)));
        }
    }
}
