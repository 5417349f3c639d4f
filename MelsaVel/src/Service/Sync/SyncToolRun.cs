/*
 * Plain data records describing one run of a native backup tool: executable, argument list,
 * environment, files with secret contents, and optional stdin, stdout and working-directory
 * settings.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Pairs a flag string with the object it applies to.
/// </summary>
internal readonly record struct SyncToolObject(string Flag, SyncObjectName Object);

/// <summary>
/// A native backup tool's argv plus its stdio/secret wiring.
/// </summary>
internal sealed record SyncToolInvocation
{
    /// <summary>
    /// Every property is init-only, and collections default to empty instances, so an invocation
    /// built without them still has non-null lists.
    /// </summary>
    public string                  Executable      { get; init; } = "";
    public IReadOnlyList<string>   Arguments       { get; init; } = System.Array.Empty<string>();
    public IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<SyncSecretFile>      SecretFiles   { get; init; } = System.Array.Empty<SyncSecretFile>();
    public string?                 StdinFile       { get; init; }
    public string?                 StdinPrefix     { get; init; }
    public string?                 StdoutFile      { get; init; }
    public string?                 WorkingDirectory { get; init; }
}

internal readonly record struct SyncSecretFile(string Path, string Contents);
