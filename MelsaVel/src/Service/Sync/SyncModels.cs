/*
 * Plain data types for planning a sync between two databases, or between a database and a dump
 * file. SyncPlanInput carries the facts, names, scope, host details and a SyncPlanMode that
 * chooses between two databases, restoring a dump file or dumping to a file. SyncPlan gathers
 * steps, blocking and warning issues, and lists of affected object names. SyncEncoding holds one
 * pure check on encoding names.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Service.Sync;

internal sealed record SyncStep(
	SyncStepKind Kind,
	SyncSide Side,
	string Title,
	SyncToolSpec Tool = null,
	SyncToolSpec? FallbackTool = null,
	string? FallbackTitle = null);

/// <summary>
/// Weight falls back to Note when a caller passes only a message.
/// </summary>
internal readonly record struct SyncIssue(string Message, SyncIssue.IssueWeight Weight = SyncIssue.IssueWeight.Note)
{
	internal enum IssueWeight
	{
		Note,
		Loss,
		Conflict,
		Caution
	}
}

internal sealed class SyncPlan
{
	public List<SyncStep> Steps { get; set; } = new();
	public List<SyncIssue> Blockers { get; set; } = new();
	public List<SyncIssue> Warnings { get; set; } = new();
	public List<string> Losses { get; set; } = new();
	public List<string> TargetOnly { get; set; } = new();
	public List<string> Summary { get; set; } = new();
	public List<string> Sides { get; set; } = new();
	public List<string> HostNotes { get; set; } = new();
	public List<SyncObjectName> Replaced { get; set; } = new();
	public List<SyncObjectName> Created { get; set; } = new();
	/// <summary>
	/// Null means no dependents were set, which differs from a tuple of two empty lists; when set,
	/// the AsOrphan and AsAdded names stay in separate lists.
	/// </summary>
	public (List<SyncObjectName> AsOrphan, List<SyncObjectName> AsAdded)? DependentsToAdd { get; set; }
}

internal abstract record SyncPlanMode
{
	/// <summary>
	/// DatabasesMode has no fields, so record equality makes every instance of it equal to this
	/// shared default.
	/// </summary>
	public static readonly SyncPlanMode Databases = new DatabasesMode();

	public sealed record DatabasesMode : SyncPlanMode;

	public sealed record RestoreFile(SyncDumpFileFacts File) : SyncPlanMode;

	public sealed record DumpToFile(SyncFileTarget Target) : SyncPlanMode;
}

internal sealed class SyncPlanInput
{
	public SyncFacts Facts { get; set; }
	public string SourceDatabase { get; set; } = "";
	public string TargetDatabase { get; set; } = "";
	public string SourceName { get; set; } = "";
	public string TargetName { get; set; } = "";
	public SyncScope Scope { get; set; } = SyncScope.WholeDatabase;
	public HashSet<string> BundledTools { get; set; } = new();
	public bool SourceFileOnWorkVolume { get; set; } = true;
	public bool BackUpTargetFirst { get; set; }
	public long FreeBytes { get; set; }
	public SyncPlanMode Mode { get; set; } = SyncPlanMode.Databases;
	public SyncDumpOptions DumpOptions { get; set; } = new();
	public bool SourceOverSSH { get; set; }
	public bool TargetOverSSH { get; set; }
	public SyncHostInfo? SourceHost { get; set; }
	public SyncHostInfo? TargetHost { get; set; }
	public bool IsUnattended { get; set; }

	/// <summary>
	/// Facts is the only required value; the rest keep defaults such as whole-database scope,
	/// Databases mode and a source file assumed to be on the work volume.
	/// </summary>
	public SyncPlanInput(SyncFacts facts) => Facts = facts;
}

internal sealed record SyncDumpFormat
{
	public enum FormatKind
	{
		PostgreSQLArchive,
		PostgreSQLText,
		SqlText,
		Unknown
	}

	public static readonly SyncDumpFormat PostgreSQLArchive = new(FormatKind.PostgreSQLArchive, "");
	public static readonly SyncDumpFormat PostgreSQLText = new(FormatKind.PostgreSQLText, "");
	public static readonly SyncDumpFormat SqlText = new(FormatKind.SqlText, "");

	public FormatKind Kind { get; }
	public string Reason { get; }

	/// <summary>
	/// The constructor is private, so the three fixed formats carry an empty reason and only
	/// Unknown, through its factory, can carry one.
	/// </summary>
	private SyncDumpFormat(FormatKind kind, string reason)
	{
		Kind = kind;
		Reason = reason;
	}

	public static SyncDumpFormat Unknown(string reason) => new(FormatKind.Unknown, reason);
}

internal sealed record SyncDumpForeignKey
{
	public string Table { get; init; } = "";
	public string Name { get; init; } = "";
	public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();
	public string ReferencedSchema { get; init; } = "";
	public string ReferencedTable { get; init; } = "";
	public IReadOnlyList<string> ReferencedColumns { get; init; } = Array.Empty<string>();
}

internal static class SyncEncoding
{
	/// <summary>
	/// Whether bytes written as `source` stay legible when read as `target`. A SQL_ASCII target takes anything;
	/// a UTF8 target takes every source but SQL_ASCII.
	/// </summary>
	public static bool Holds(string target, string source)
	{
		// Names compare case-sensitively, and an empty name on either side counts as compatible.
		// Holds("UTF8", "SQL_ASCII") is false, and Holds("LATIN1", "UTF8") reaches the last line
		// and is false because that target is neither SQL_ASCII nor UTF8.
		if (source.Length == 0 || target.Length == 0 || source == target) return true;
		if (target == "SQL_ASCII") return true;
		return target == "UTF8" && source != "SQL_ASCII";
	}
}
