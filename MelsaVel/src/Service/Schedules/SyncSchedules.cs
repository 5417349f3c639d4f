using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using MelsaVel.Source.Models;
using static MelsaVel.Source.Service.Schedules.BackupScheduleChecks;

namespace MelsaVel.Source.Service.Schedules
{
	/// <summary>
	/// The schedules file a sync holds: the schedules, the order they were saved in, and the version that wrote it.
	/// </summary>
	internal sealed class SyncSchedulesFile
	{
		/// <summary>The version this app writes.</summary>
		public const int CurrentVersion = 1;

		public int Version { get; set; } = CurrentVersion;

		public List<BackupSchedule> Schedules { get; set; } = new List<BackupSchedule>();

		public List<Guid> Order { get; set; } = new List<Guid>();

		public SyncSchedulesFile(List<BackupSchedule> schedules, List<Guid> order)
		{
			Schedules = schedules;
			Order = order;
		}
		
		/// <summary>
		/// Schedules and the order list are copied, so changing the clone leaves this file
		/// untouched.
		/// </summary>
		public SyncSchedulesFile Clone() => new SyncSchedulesFile(Schedules.Select(schedule => schedule.Clone()).ToList(), Order.ToList()) { Version = Version };

		public JObject ToJson() => new JObject
		{
			["version"] = Version,
			["schedules"] = new JArray((object) Schedules.Select(schedule => schedule.ToJson())),
			["order"] = new JArray((object) Order.Select(ScheduleJson.UuidText))
		};

		/// <summary>A file that names no version reads as version 1.</summary>
		public static SyncSchedulesFile FromJson(JToken token)
		{
			JObject root = token as JObject;
			// A root that is not a JSON object gives null, which Load treats as unreadable.
			if (root == null)
			{
				return null;
			}

			return new SyncSchedulesFile(
				ScheduleJson.TolerantList(ScheduleJson.Array(root, "schedules"), BackupSchedule.FromJson),
				ScheduleJson.Uuids(root, "order") ?? new List<Guid>()
			) { Version = ScheduleJson.Int(root, "version") ?? CurrentVersion };
		}

		/// <summary>No file reads as missing; a file that does not parse is moved aside.<br/>
		/// A file written by a newer version is flagged as such.</summary>
		public static ScheduleFileLoadResult<SyncSchedulesFile> Load(string path)
		{
			if (!File.Exists(path))
			{
				return ScheduleFileLoadResult<SyncSchedulesFile>.Missing();
			}

			SyncSchedulesFile file = FromJson(ScheduleJson.ReadFile(path));
			return file != null
				? ScheduleFileLoadResult<SyncSchedulesFile>.Loaded(file, file.Version > CurrentVersion)
				: ScheduleFileLoadResult<SyncSchedulesFile>.Unreadable(BackupScheduleFile.MoveAside(path));
		}

		/// <summary>The schedules in the saved order; a schedule the order does not name goes at the end.</summary>
		public static List<BackupSchedule> Ordered(IEnumerable<BackupSchedule> schedules, IReadOnlyList<Guid> order)
		{
			Dictionary<Guid, int> position = new Dictionary<Guid, int>();
			for (int p = 0; p < order.Count; p++)
			{
				// Only the first position of an id counts, so an order listing the same id twice
				// keeps it at its earlier place.
				if (!position.ContainsKey(order[p]))
				{
					position[order[p]] = p;
				}
			}

			// OrderBy is stable, so schedules the order does not name keep their incoming order
			// after the named ones. For order [B, A], schedules A, C, B come out as B, A, C.
			return schedules.OrderBy(schedule => position.TryGetValue(schedule.Id, out int p) ? p : int.MaxValue).ToList();
		}
	}

	/// <summary>
	/// Preparing a connection for a schedule that runs with nobody at it.
	/// </summary>
	internal static class SyncUnattended
	{
		/// <summary>A copy of the connection with its details filled in.</summary>
		public static Task<Connection> CopyAsync(Connection connection) => PopulatedCopyAsync(connection);

		public static string Problem(Connection model)
		{
			string problem = BackupRunner.UnattendedProblem(model);
			if (problem != null)
			{
				return problem;
			}

			// Unattended problems from the runner come first; an unapproved startup script is
			// checked only when there are none.
			return BackupRunner.HasUnapprovedStartupScript(model) ? "Schedule_startup_script_not_approved" : null;
		}

		public static ScheduleRunProcess ResolvePassword(Connection model, Action<string> completion)
		{
			// Only a changeable-command password is run; other modes and Entra ID sign-in finish
			// at once with no problem and no process.
			if (model.DatabasePasswordMode != 3 || BackupRunner.IsMSEntraIDAuthentication(model))
			{
				completion(null);
				return null;
			}

			// The command gets 60 as its limit; a null result means it did not finish.
			return BackupDumpCommand.RunPasswordCommand(model.DatabasePassword ?? "", 60,
				password =>
				{
					if (password == null)
					{
						completion("Schedule_password_command_didnt_finish");
						return;
					}

					// The command's output replaces the password and the mode becomes Storage, so
					// the model is not run through the command again.
					model.DatabasePassword = password;
					model.DatabasePasswordMode = 0;
					completion(null);
				});
		}

		public static ScheduleRunProcess RunStartupScript(Connection model, Action<string> completion)
		{
			string script = model.StartupBashScript ?? "";
			// An empty or unapproved startup script is not run; the unapproved case is reported by
			// Problem instead.
			if (string.IsNullOrWhiteSpace(script) || BackupRunner.HasUnapprovedStartupScript(model))
			{
				completion(null);
				return null;
			}

			// The trimmed script is wrapped in double quotes before it is passed on as a command.
			return BackupDumpCommand.RunPasswordCommand("\"" + script.Trim() + "\"",
				60, output => completion(output == null ? "Schedule_startup_script_didnt_finish" : null));
		}
	}

	/// <summary>What one of a schedule's restored files looked like when it was written.</summary>
	internal sealed class SyncRestoredFile : IEquatable<SyncRestoredFile>
	{
		public string Name { get; set; }

		public long Size { get; set; }

		public DateTime Modified { get; set; }

		public SyncRestoredFile(string name, long size, DateTime modified)
		{
			Name = name;
			Size = size;
			Modified = modified;
		}

		public SyncRestoredFile Clone() => new SyncRestoredFile(Name, Size, Modified);

		public JObject ToJson() => new JObject { ["name"] = Name, ["size"] = Size, ["modified"] = ScheduleJson.DateText(Modified) };

		public static SyncRestoredFile FromJson(JToken token)
		{
			if (!(token is JObject entry))
			{
				return null;
			}

			string name = ScheduleJson.String(entry, "name");
			// Each field is read only if the one before it was present, so a missing name, size or
			// date drops the whole entry.
			long? size = name == null ? null : ScheduleJson.Integer(entry, "size");
			DateTime? modified = size == null ? null : ScheduleJson.Date(entry, "modified");
			return modified == null ? null : new SyncRestoredFile(name, size.Value, modified.Value);
		}

		/// <summary>
		/// Equality compares the serialized JSON, so two entries are equal only when every field
		/// writes out the same.
		/// </summary>
		public bool Equals(SyncRestoredFile other) => other != null && JToken.DeepEquals(ToJson(), other.ToJson());
		public override bool Equals(object obj) => Equals(obj as SyncRestoredFile);

		/// <summary>
		/// Only the name feeds the hash; entries that are equal always share a name, so equal
		/// entries hash alike.
		/// </summary>
		public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Name);
	}

	/// <summary>A withdrawn approval: the day and the lines.</summary>
	internal sealed class SyncApprovalWithdrawal : IEquatable<SyncApprovalWithdrawal>
	{
		public DateTime Date { get; set; }

		public List<string> Lines { get; set; }

		public SyncApprovalWithdrawal(DateTime date, List<string> lines)
		{
			Date = date;
			Lines = lines;
		}

		public SyncApprovalWithdrawal Clone() => new SyncApprovalWithdrawal(Date, Lines.ToList());

		public JObject ToJson() => new JObject { ["date"] = ScheduleJson.DateText(Date), ["lines"] = new JArray(Lines) };

		public static SyncApprovalWithdrawal FromJson(JToken token)
		{
			if (!(token is JObject entry))
			{
				return null;
			}

			DateTime? date = ScheduleJson.Date(entry, "date");
			// A withdrawal with no readable date takes the current time rather than being dropped.
			return new SyncApprovalWithdrawal(date ?? DateTime.Now, ScheduleJson.Strings(entry, "lines") ?? new List<string>());
		}

		public bool Equals(SyncApprovalWithdrawal other) => other != null && JToken.DeepEquals(ToJson(), other.ToJson());
		public override bool Equals(object obj) => Equals(obj as SyncApprovalWithdrawal);

		/// <summary>How many lines it holds is all equal hashes ask; Equals is what decides</summary>
		public override int GetHashCode() => Lines.Count;
	}

	/// <summary>What a sync between a source and a target comes to: the tables it replaces and creates,<br/>
	/// what the target loses, and the warnings it reports.</summary>
	internal sealed class SyncPairShape : IEquatable<SyncPairShape>
	{
		public bool IsNew { get; set; }

		public string Source { get; set; } = "";

		public string Target { get; set; } = "";

		public List<string> Replaced { get; set; } = new List<string>();

		public List<string> Created { get; set; } = new List<string>();

		public List<string> Losses { get; set; } = new List<string>();

		public List<string> Warnings { get; set; } = new List<string>();

		private SyncPairShape()
		{
		}

		/// <summary>The shape of a planned pair, its source named as given: a dump file's pattern or the database.</summary>
		public SyncPairShape(Sync.SyncPlannedPair planned, string source)
		{
			Source = source;
			Target = planned.Pair.Target.Database;
			IsNew = planned.Pair.Target.IsNew;
			Replaced = planned.Plan.Replaced.Select(name => name.ToString()).ToList();
			Created = planned.Plan.Created.Select(name => name.ToString()).ToList();
			Losses = planned.Plan.Losses.ToList();
			Warnings = planned.Plan.Warnings.Select(issue => issue.Message).ToList();
		}

		public SyncPairShape Clone() => new SyncPairShape { Source = Source, Target = Target, IsNew = IsNew, Replaced = Replaced.ToList(), Created = Created.ToList(), Losses = Losses.ToList(), Warnings = Warnings.ToList() };

		public JObject ToJson() => new JObject
		{
			["source"] = Source,
			["target"] = Target,
			["isNew"] = IsNew,
			["replaced"] = new JArray(Replaced),
			["created"] = new JArray(Created),
			["losses"] = new JArray(Losses),
			["warnings"] = new JArray(Warnings)
		};

		public static SyncPairShape FromJson(JToken token)
		{
			if (!(token is JObject entry))
			{
				return null;
			}

			return new SyncPairShape
			{
				Source = ScheduleJson.String(entry, "source") ?? "",
				Target = ScheduleJson.String(entry, "target") ?? "",
				IsNew = ScheduleJson.Bool(entry, "isNew") ?? false,
				Replaced = ScheduleJson.Strings(entry, "replaced") ?? new List<string>(),
				Created = ScheduleJson.Strings(entry, "created") ?? new List<string>(),
				Losses = ScheduleJson.Strings(entry, "losses") ?? new List<string>(),
				Warnings = ScheduleJson.Strings(entry, "warnings") ?? new List<string>()
			};
		}

		public bool Equals(SyncPairShape other) => other != null && JToken.DeepEquals(ToJson(), other.ToJson());
		public override bool Equals(object obj) => Equals(obj as SyncPairShape);
		/// <summary>
		/// Source and target are never null after FromJson, which falls back to empty text, so
		/// hashing them does not throw.
		/// </summary>
		public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Source) * 31 + StringComparer.Ordinal.GetHashCode(Target);

		/// <summary>What this shape comes to that the approved one does not cover: tables replaced that were not approved,<br/>
		/// losses and warnings the approved shape does not name.</summary>
		public List<string> Changes(SyncPairShape approved, bool madeHere)
		{
			// A shape that is itself new has nothing approved to compare against, so it reports no
			// changes.
			if (IsNew)
			{
				return new List<string>();
			}

			if (approved.IsNew)
			{
				// When the approved shape is new, the target's losses are listed only if the sync
				// was made here; otherwise a single change names the target.
				return madeHere ? Losses.Select(loss => string.Format(Localizer.Localized("Schedule_target_loses"), loss)).ToList()
					: new List<string> { string.Format(Localizer.Localized("Schedule_on_target_not_made_here"), Target) };
			}

			List<string> changes = new List<string>();
			HashSet<string> allowed = new HashSet<string>(approved.Replaced.Concat(approved.Created), StringComparer.Ordinal);
			HashSet<string> printedAllowed = new HashSet<string>(allowed.Select(Printed), StringComparer.Ordinal);
			// A replaced table passes if its name, or its name with dots turned to spaces, was
			// approved, so "public.users" is covered by an approval of "public users".
			foreach (string table in Replaced.Where(name => !allowed.Contains(name) && !printedAllowed.Contains(Printed(name))))
			{
				changes.Add(string.Format(Localizer.Localized("Schedule_replaces_unapproved"), table));
			}

			foreach (string loss in Losses.Where(loss => !approved.Losses.Contains(loss)))
			{
				changes.Add(string.Format(Localizer.Localized("Schedule_target_loses"), loss));
			}

			foreach (string warning in Warnings.Where(warning => !approved.Warnings.Contains(warning)))
			{
				changes.Add(string.Format(Localizer.Localized("Schedule_new_warning"), warning));
			}

			return changes;
		}

		private static string Printed(string description) => description.Replace(".", " ");

		/// <summary>This shape merged with what was approved before; when either is new, this shape as it stands.</summary>
		public SyncPairShape Approved(SyncPairShape approved)
		{
			// Either side being new means there is nothing to merge, and the approval becomes a
			// copy of this shape.
			if (approved.IsNew || IsNew)
			{
				return Clone();
			}

			SyncPairShape result = Clone();
			// Approval only ever widens: replaced, losses and warnings are unions of both shapes,
			// deduplicated and sorted ordinally so equal sets serialize the same.
			result.Replaced = Sorted(Replaced.Concat(approved.Replaced));
			HashSet<string> replaced = new HashSet<string>(result.Replaced, StringComparer.Ordinal);
			// A name approved as replaced is dropped from created, so one table never sits in both
			// lists.
			result.Created = Sorted(Created.Concat(approved.Created).Where(name => !replaced.Contains(name)));
			result.Losses = Sorted(Losses.Concat(approved.Losses));
			result.Warnings = Sorted(Warnings.Concat(approved.Warnings));
			return result;
		}

		private static List<string> Sorted(IEnumerable<string> values)
		{
			List<string> result = values.Distinct(StringComparer.Ordinal).ToList();
			result.Sort(string.CompareOrdinal);
			return result;
		}
	}

	/// <summary>A schedule that cannot run with nobody at it, with the reason and its arguments.</summary>
	internal sealed class SyncScheduleProblem
	{
		public string Reason { get; }

		public IReadOnlyList<string> Arguments { get; }

		/// <summary>
		/// Only Skipping sets this; the public constructor always leaves it false.
		/// </summary>
		public bool Skips { get; private set; }

		public SyncScheduleProblem(string reason, params string[] arguments)
		{
			Reason = reason;
			Arguments = arguments;
		}

		public static SyncScheduleProblem Skipping(string reason) => new SyncScheduleProblem(reason) { Skips = true };

		public string Localized() => BackupRun.Localized(Reason, Arguments);
	}
}
