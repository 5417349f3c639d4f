/*
 * Holds facts about a source and a target server for a sync: flags, counts, sizes, encodings, sets
 * of object names and lists of strings. Every property is publicly settable, so the code that
 * inspects the servers fills it in one property at a time. Clone returns a copy whose lists, sets
 * and dictionaries are new containers, so adding to or removing from the copy leaves the original
 * unchanged. The Source and Target objects and the stored elements are shared between the two.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// The two server snapshots passed here are stored by reference, without any check or copy.
/// </summary>
internal sealed class SyncFacts(SyncServerFacts source, SyncServerFacts target)
{
	public SyncServerFacts Source { get; set; } = source;

	public SyncServerFacts Target { get; set; } = target;

	public bool TargetIsNew { get; set; }

	/// <summary>
	/// Has no initializer, so it stays null until set, and Clone passes a null through unchanged.
	/// </summary>
	public string TargetRoleWithoutCreateDB { get; set; }

	public List<string> NewTargetMissing { get; set; } = [];

	public Dictionary<SyncObjectName, List<SyncObjectName>> Children { get; set; } = [];

	public List<SyncObjectName> StandaloneSequences { get; set; } = [];

	public HashSet<SyncObjectName> PartitionedTables { get; set; } = [];

	public HashSet<SyncObjectName> PartitionedIndexes { get; set; } = [];

	public Dictionary<string, string> SourceExtensions { get; set; } = [];

	public Dictionary<string, string> TargetExtensions { get; set; } = [];

	public int SourceRelationCount { get; set; }

	public int TargetRelationCount { get; set; }

	public long SourceSizeBytes { get; set; }

	public Dictionary<SyncObjectName, long> TargetTableBytes { get; set; } = [];

	public string SourceEncoding { get; set; } = "";

	public Dictionary<string, string> SourceNameCodes { get; set; } = [];

	public string SourceDatabaseBytes { get; set; } = "";

	public string TargetDatabaseBytes { get; set; } = "";

	public string TargetEncoding { get; set; } = "";

	/// <summary>
	/// Unlike TargetEncoding, this starts as null rather than empty, so null and an empty string
	/// can mean different things here.
	/// </summary>
	public string NewTargetEncoding { get; set; }

	public HashSet<SyncObjectName> TargetTables { get; set; } = [];

	public HashSet<SyncObjectName> TargetSequences { get; set; } = [];

	public List<SyncDependent> Dependents { get; set; } = [];

	public List<string> ColumnTypeMismatches { get; set; } = [];

	public List<string> Losses { get; set; } = [];

	public List<string> TargetOnly { get; set; } = [];

	public List<string> ReapplyStatements { get; set; } = [];

	public List<string> NotReapplied { get; set; } = [];

	public List<string> OpenTransactions { get; set; } = [];

	public bool SourceHasDefiners { get; set; }

	public bool SourceRoutinesHaveDefiners { get; set; }

	public bool SourceHasEvents { get; set; }

	public bool SourceEventsHaveDefiners { get; set; }

	public bool ReplacedTablesHaveTriggers { get; set; }

	public List<SyncObjectName> ReplacedTables { get; set; } = [];

	public List<SyncObjectName> CreatedTables { get; set; } = [];

	public List<string> Warnings { get; set; } = [];

	public List<string> Cautions { get; set; } = [];

	public List<string> OwnerChanges { get; set; } = [];

	/// <summary>
	/// Copies one level deep: each collection is rebuilt, but its elements are carried over
	/// unchanged. For Children, both the dictionary and every child list are new, so changing a
	/// child list in the copy does not reach the original.
	/// </summary>
	public SyncFacts Clone()
	{
		// Source and Target go to the new instance by reference, so a change made inside either
		// server snapshot shows through both objects.
		SyncFacts syncFacts = new SyncFacts(Source, Target);
		syncFacts.TargetIsNew = TargetIsNew;
		syncFacts.TargetRoleWithoutCreateDB = TargetRoleWithoutCreateDB;
		syncFacts.NewTargetMissing = NewTargetMissing.ToList();
		syncFacts.Children = Children.ToDictionary((KeyValuePair<SyncObjectName, List<SyncObjectName>> pair) => pair.Key, (KeyValuePair<SyncObjectName, List<SyncObjectName>> pair) => pair.Value.ToList());
		syncFacts.StandaloneSequences = StandaloneSequences.ToList();
		// syncFacts2 through syncFacts5 are only other names for syncFacts. Each hash set is
		// filled by enumerating the original, then assigned onto the copy through that name.
		SyncFacts syncFacts2 = syncFacts;
		// A set built with the parameterless constructor uses the default equality comparer,
		// whatever comparer the original set held.
		HashSet<SyncObjectName> hashSet = new HashSet<SyncObjectName>();
		foreach (SyncObjectName item in PartitionedTables)
		{
			hashSet.Add(item);
		}
		syncFacts2.PartitionedTables = hashSet;
		SyncFacts syncFacts3 = syncFacts;
		HashSet<SyncObjectName> hashSet2 = new HashSet<SyncObjectName>();
		foreach (SyncObjectName partitionedIndex in PartitionedIndexes)
		{
			hashSet2.Add(partitionedIndex);
		}
		syncFacts3.PartitionedIndexes = hashSet2;
		// The dictionary copy constructor copies every pair. With no comparer argument, the new
		// dictionary uses the default comparer, which for string keys is case-sensitive.
		syncFacts.SourceExtensions = new Dictionary<string, string>(SourceExtensions);
		syncFacts.TargetExtensions = new Dictionary<string, string>(TargetExtensions);
		syncFacts.SourceRelationCount = SourceRelationCount;
		syncFacts.TargetRelationCount = TargetRelationCount;
		syncFacts.SourceSizeBytes = SourceSizeBytes;
		syncFacts.TargetTableBytes = new Dictionary<SyncObjectName, long>(TargetTableBytes);
		syncFacts.SourceEncoding = SourceEncoding;
		syncFacts.SourceNameCodes = new Dictionary<string, string>(SourceNameCodes);
		syncFacts.SourceDatabaseBytes = SourceDatabaseBytes;
		syncFacts.TargetDatabaseBytes = TargetDatabaseBytes;
		syncFacts.TargetEncoding = TargetEncoding;
		syncFacts.NewTargetEncoding = NewTargetEncoding;
		SyncFacts syncFacts4 = syncFacts;
		HashSet<SyncObjectName> hashSet3 = new HashSet<SyncObjectName>();
		foreach (SyncObjectName targetTable in TargetTables)
		{
			hashSet3.Add(targetTable);
		}
		syncFacts4.TargetTables = hashSet3;
		SyncFacts syncFacts5 = syncFacts;
		HashSet<SyncObjectName> hashSet4 = new HashSet<SyncObjectName>();
		foreach (SyncObjectName targetSequence in TargetSequences)
		{
			hashSet4.Add(targetSequence);
		}
		syncFacts5.TargetSequences = hashSet4;
		// ToList copies the SyncDependent elements themselves, because a record struct is copied
		// by value, so this list in the copy is fully independent.
		syncFacts.Dependents = Dependents.ToList();
		syncFacts.ColumnTypeMismatches = ColumnTypeMismatches.ToList();
		syncFacts.Losses = Losses.ToList();
		syncFacts.TargetOnly = TargetOnly.ToList();
		syncFacts.ReapplyStatements = ReapplyStatements.ToList();
		syncFacts.NotReapplied = NotReapplied.ToList();
		syncFacts.OpenTransactions = OpenTransactions.ToList();
		syncFacts.SourceHasDefiners = SourceHasDefiners;
		syncFacts.SourceRoutinesHaveDefiners = SourceRoutinesHaveDefiners;
		syncFacts.SourceHasEvents = SourceHasEvents;
		syncFacts.SourceEventsHaveDefiners = SourceEventsHaveDefiners;
		syncFacts.ReplacedTablesHaveTriggers = ReplacedTablesHaveTriggers;
		syncFacts.ReplacedTables = ReplacedTables.ToList();
		syncFacts.CreatedTables = CreatedTables.ToList();
		syncFacts.Warnings = Warnings.ToList();
		syncFacts.Cautions = Cautions.ToList();
		syncFacts.OwnerChanges = OwnerChanges.ToList();
		return syncFacts;
	}
}
