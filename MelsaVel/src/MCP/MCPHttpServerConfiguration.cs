using System;
using System.Globalization;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace MelsaVel.Source.MCP;

using Microsoft.Win32;

/// <summary>
/// Server-side TLS configuration — identity + minimum protocol version.
///
/// The minimum defaults to TLS 1.2; 1.3 is opt-in for environments where every consumer is
/// known to speak 1.3.
/// </summary>
public sealed class MCPTLSConfiguration
{
    public MCPTLSConfiguration(X509Certificate2 identity, TLSProtocolVersion minimumProtocol = TLSProtocolVersion.Tls12)
    {
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        MinimumProtocol = minimumProtocol;
    }

    /// <summary>Server certificate with its matching private key.</summary>
    public X509Certificate2 Identity { get; }

    /// <summary>Minimum TLS version to accept. The listener will reject a connection that tries to negotiate anything lower.</summary>
    public TLSProtocolVersion MinimumProtocol { get; }

    /// <summary>
    /// The TLS protocols the listener enables. TLS 1.0/1.1 are never offered. With a 1.2
    /// minimum, TLS 1.3 is added only when the host supports it (see <see cref="IsTls13Supported"/>).
    /// </summary>
    public System.Security.Authentication.SslProtocols EnabledSslProtocols
    {
        get
        {
            // A 1.3 minimum enables TLS 1.3 alone, even on a host where IsTls13Supported is false;
            // that check only applies to the 1.2 default.
            if (MinimumProtocol == TLSProtocolVersion.Tls13)
            {
                return System.Security.Authentication.SslProtocols.Tls13;
            }
            if (!IsTls13Supported)
            {
                return System.Security.Authentication.SslProtocols.Tls12;
            }
            return System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13;
        }
    }

    /// <summary>
    /// Whether the host negotiates TLS 1.3. This reads the Windows build number from the
    /// registry (<c>CurrentBuildNumber</c>) and compares it against the first build with
    /// TLS 1.3 support; the result is computed once.
    /// </summary>
    public static bool IsTls13Supported => Tls13Support.Value;

    /// <summary>
    /// Hosts with a build number of 20348 or higher count as supporting TLS 1.3; lower builds get
    /// TLS 1.2 only.
    /// </summary>
    private const int MinimumTls13BuildNumber = 20348; // Windows Server 2022.

    /// <summary>
    /// Lazy makes the registry read run once and be shared safely across threads.
    /// </summary>
    private static readonly Lazy<bool> Tls13Support = new Lazy<bool>(DetectTls13Support);

    private static bool DetectTls13Support()
    {
        try
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (var version = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                var raw = version?.GetValue("CurrentBuildNumber");
                if (raw == null)
                {
                    return false;
                }
                // The value is converted to text with the invariant culture before parsing, so a
                // REG_SZ "20348" and a numeric value are read the same way; text that will not
                // parse means unsupported.
                return int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var build)
                    && build >= MinimumTls13BuildNumber;
            }
        }
        catch (Exception)
        {
            // Registry missing or unreadable — assume the conservative TLS 1.2 cap.
            return false;
        }
    }
}

/// <summary>
/// Tunable limits applied by the HTTP listener.
/// </summary>
public sealed class MCPHttpServerLimits : IEquatable<MCPHttpServerLimits>
{
    public MCPHttpServerLimits(int maxRequestBodyBytes, int maxHeaderBytes, double connectionTimeout)
    {
        // The values are stored as given without range checks; a zero or negative body limit makes
        // every non-empty POST to /mcp get a 413.
        MaxRequestBodyBytes = maxRequestBodyBytes;
        MaxHeaderBytes = maxHeaderBytes;
        ConnectionTimeout = connectionTimeout;
    }

    /// <summary>Maximum size in bytes of a single request body. Anything over this is rejected with an HTTP 413.</summary>
    public int MaxRequestBodyBytes { get; }

    /// <summary>Maximum size in bytes of the HTTP header block (request line + all header lines).</summary>
    public int MaxHeaderBytes { get; }

    /// <summary>How long to wait for the client to deliver a request before the connection is torn down.</summary>
    public double ConnectionTimeout { get; }

    /// <summary>Standard limits: 10 MiB request body, 16 KiB header block, 30s connection timeout.</summary>
    public static MCPHttpServerLimits Standard { get; } = new MCPHttpServerLimits(
        maxRequestBodyBytes: 10 * 1024 * 1024,
        maxHeaderBytes: 16 * 1024,
        connectionTimeout: 30.0
    );

    public bool Equals(MCPHttpServerLimits other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return MaxRequestBodyBytes == other.MaxRequestBodyBytes
            && MaxHeaderBytes == other.MaxHeaderBytes
            && ConnectionTimeout.Equals(other.ConnectionTimeout);
    }

    public override bool Equals(object obj) => Equals(obj as MCPHttpServerLimits);

    public override int GetHashCode()
    {
        var hash = 17;
        // The combination is unchecked by default, so overflow wraps instead of throwing; equal
        // limits still give equal hashes.
        hash = hash * 31 + MaxRequestBodyBytes;
        hash = hash * 31 + MaxHeaderBytes;
        // ConnectionTimeout is a double and is compared with Equals, so NaN equals NaN here,
        // keeping Equals and GetHashCode consistent.
        hash = hash * 31 + ConnectionTimeout.GetHashCode();
        return hash;
    }
}

/// <summary>
/// What the HTTP listener hands to the embedded server: bind target, port, optional TLS, and limits.
/// </summary>
/// <remarks>
/// Two public invariants are encoded in the shape of this type:
/// 1. A non-loopback bind <i>requires</i> TLS — the factory methods enforce this mechanically.
/// 2. A loopback bind may carry TLS too, but it's not required.
///
/// There is no public unencrypted HTTP-on-0.0.0.0 configuration; <see cref="Loopback(ushort,MCPTLSConfiguration,MCPHttpServerLimits)"/>
/// and <see cref="Remote"/> are the only options.
/// </remarks>
public sealed class MCPHttpServerConfiguration
{
    private MCPHttpServerConfiguration(MCPBindAddress bindAddress, ushort port, MCPTLSConfiguration tls, MCPHttpServerLimits limits)
    {
        BindAddress = bindAddress;
        Port = port;
        Tls = tls;
        Limits = limits;
    }

    /// <summary>Address to bind to — loopback or any interface.</summary>
    public MCPBindAddress BindAddress { get; }

    /// <summary>Port to listen on.</summary>
    public ushort Port { get; }

    /// <summary>TLS configuration. Mandatory when <see cref="BindAddress"/> is non-loopback, optional for loopback.</summary>
    public MCPTLSConfiguration Tls { get; }

    /// <summary>Request size + timeout limits.</summary>
    public MCPHttpServerLimits Limits { get; }

    /// <summary>Loopback binding without TLS. Uses <see cref="MCPHttpServerLimits.Standard"/> when <paramref name="limits"/> is null.</summary>
    public static MCPHttpServerConfiguration Loopback(ushort port, MCPHttpServerLimits limits = null)
    {
        // This overload takes no TLS argument, so passing a null tls resolves to the other
        // overload and throws; plain HTTP is only reachable through this one.
        return new MCPHttpServerConfiguration(MCPBindAddress.Loopback, port, tls: null, limits ?? MCPHttpServerLimits.Standard);
    }

    /// <summary>Loopback binding with TLS. Uses <see cref="MCPHttpServerLimits.Standard"/> when <paramref name="limits"/> is null.</summary>
    public static MCPHttpServerConfiguration Loopback(ushort port, MCPTLSConfiguration tls, MCPHttpServerLimits limits = null)
    {
        if (tls == null) throw new ArgumentNullException(nameof(tls));
        return new MCPHttpServerConfiguration(MCPBindAddress.Loopback, port, tls, limits ?? MCPHttpServerLimits.Standard);
    }

    /// <summary>Non-loopback binding (wildcard interface). <b>Always</b> carries TLS — there's no way to construct one without it. Uses <see cref="MCPHttpServerLimits.Standard"/> when <paramref name="limits"/> is null.</summary>
    public static MCPHttpServerConfiguration Remote(ushort port, MCPTLSConfiguration tls, MCPHttpServerLimits limits = null)
    {
        // This null check is what guarantees an AnyInterface bind is never built without TLS,
        // since the constructor is private.
        if (tls == null) throw new ArgumentNullException(nameof(tls));
        return new MCPHttpServerConfiguration(MCPBindAddress.AnyInterface, port, tls, limits ?? MCPHttpServerLimits.Standard);
    }
}

/// <summary>
/// Failures the HTTP listener can raise during <c>Start()</c> / <c>Stop()</c>.
/// </summary>
public sealed class MCPHttpServerError : Exception
{
    public enum ErrorKind : int
    {
        /// <summary>Non-loopback bind requested without a <c>MCPTLSConfiguration</c>. Enforced at construction time too.</summary>
        TlsRequiredForRemoteAccess = 0,

        /// <summary><c>Start()</c> was called while the server is already running. Stop first.</summary>
        AlreadyStarted = 1,

        /// <summary>A lifecycle method ran while the server is not running.</summary>
        NotStarted = 2,

        /// <summary>The OS refused the bind — typically the port is already in use. The underlying <see cref="Reason"/> has the platform message.</summary>
        BindFailed = 3,

        /// <summary>The accept loop was cancelled before the server was ready to serve.</summary>
        AcceptCancelled = 4
    }

    /// <summary>
    /// Reason is set only by BindFailed; every other factory leaves it null.
    /// </summary>
    private MCPHttpServerError(ErrorKind kind, string message, string reason = null) : base(message)
    {
        Kind = kind;
        Reason = reason;
    }

    /// <summary>Which lifecycle failure this represents.</summary>
    public ErrorKind Kind { get; }

    /// <summary>Platform-specific detail for <see cref="ErrorKind.BindFailed"/>; <c>null</c> for other kinds.</summary>
    public string Reason { get; }

    public static MCPHttpServerError TlsRequiredForRemoteAccess() =>
        new MCPHttpServerError(ErrorKind.TlsRequiredForRemoteAccess,
            "Remote access requires TLS to be enabled");

    public static MCPHttpServerError AlreadyStarted() =>
        new MCPHttpServerError(ErrorKind.AlreadyStarted, "MCP server is already running");

    public static MCPHttpServerError NotStarted() =>
        new MCPHttpServerError(ErrorKind.NotStarted, "MCP server is not running");

    public static MCPHttpServerError BindFailed(string reason) =>
        new MCPHttpServerError(ErrorKind.BindFailed, "Failed to bind MCP server: " + reason, reason);

    public static MCPHttpServerError AcceptCancelled() =>
        new MCPHttpServerError(ErrorKind.AcceptCancelled, "MCP server accept loop was cancelled");
}
