/*
 * Runs one database backup from start to finish as a chain of callbacks on the main dispatcher.
 * The chain goes through preflight checks, an optional before script, a destination check, the
 * connection's startup script and password command, one dump per selected database, an optional
 * after script, and then Finish. Every asynchronous step checks isFinished when it returns, so
 * Cancel, Interrupt or the watchdog can end the chain at any point. Dumps are written to
 * ".partial-" paths that are listed in Run.TempPaths and recorded in the store, and a dump that
 * passes verification is renamed to its final name. The first failure sets the run's phase and
 * reason, and Finish turns that into the status, prunes old backups on success, closes the log and
 * calls OnFinish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using MelsaVel.Source.Drivers.MicrosoftSQLServer;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Service.ConnectionSources;

namespace MelsaVel.Source.Service.Schedules
{
	internal sealed class BackupRunner : IScheduledRun
	{
		public BackupSchedule Schedule { get; }
		public BackupRun Run { get; }
		public BackupRunLog Log { get; }
		/// <summary>
		/// Invoked once, at the very end of Finish, after the run has been recorded with its final
		/// status.
		/// </summary>
		public Action<BackupRun> OnFinish { get; set; }

		readonly BackupScheduleStore store = BackupScheduleStore.Shared;
		readonly BackupDumpCommand command = new();
		/// <summary>
		/// The version string that VersionsSupported gives for the chosen tool title. It stays
		/// empty until Preflight succeeds, and is then passed to every dump.
		/// </summary>
		string toolVersion = "";
		/// <summary>
		/// The MySQL default only holds until Preflight sets the real kind. The kind chooses the
		/// gzip flag, the file extension and how Problem verifies each file.
		/// </summary>
		BackupOutputKind outputKind = BackupOutputKind.MySQL;
		/// <summary>
		/// The expanded destination folder. DestinationProblem sets it only after every check
		/// passes, and Dump and Keep build their file paths inside it.
		/// </summary>
		string folder = "";
		/// <summary>
		/// Temporary paths that Finish could not delete. RemoveLeftovers tries them again once the
		/// dump command reports that it has terminated.
		/// </summary>
		List<string> leftovers = new();

		/// <summary>
		/// In seconds, the same unit that Duration formats elsewhere in this class, so the watchdog
		/// allows twelve hours.
		/// </summary>
		public const double MaxDuration = 43200;
		/// <summary>
		/// A multiplier on the last successful backup size. For example, a previous backup of
		/// 500,000,000 bytes needs 600,000,000 free bytes.
		/// </summary>
		const double SpaceMargin = 1.2;
		/// <summary>
		/// The script runner or password/startup process currently running. Each is held here so
		/// Cancel and Interrupt can stop it, and each is set back to null by its own callback.
		/// </summary>
		ScriptHookRunner hook;
		ScheduleRunProcess passwordTask;
		Connection model;
		DatabaseInterface driver;
		bool isPostgreSQL;
		/// <summary>
		/// The scheduled time when there is one, otherwise the start time. A late or catch-up run
		/// therefore names its files after the time it was meant for.
		/// </summary>
		readonly DateTime nameDate;
		bool isCancelled;
		bool isFinished;
		DispatcherTimer watchdog;

		public BackupRunner(BackupSchedule schedule, BackupRunTrigger trigger, DateTime? scheduledFor)
		{
			this.Schedule = schedule;
			var run = new BackupRun(schedule.Id, trigger, scheduledFor) { StartedAt = DateTime.Now };
			nameDate = scheduledFor ?? run.StartedAt;
			var path = store.LogPath(run);
			run.LogPath = path;
			this.Run = run;
			this.Log = new BackupRunLog(path, run.Id);
			// These callbacks keep Run.TempPaths in step with the work folders the dump command
			// makes and removes, and record every change. They are ignored after Finish, because
			// Finish has already swept and cleared TempPaths.
			command.MadeWorkFolder = folder => {
				if (isFinished) return;
				Run.TempPaths.Add(folder);
				store.Record(Run);
			};
			command.RemovedWorkFolder = folder => {
				if (isFinished) return;
				Run.TempPaths.Remove(folder);
				store.Record(Run);
			};
		}

		/// <summary>
		/// The first hyphen-separated block of the run's GUID, which is eight hex digits. It makes
		/// the write-probe and partial file names distinct for each run.
		/// </summary>
		string ShortRunID => Run.Id.ToString("D").Substring(0, 8).ToLowerInvariant();

		public void Start()
		{
			// The run is stored before any work starts, so it appears in the store even if a later
			// step never returns.
			store.Record(Run);
			WriteHeader();
			// The watchdog stops itself first, so it acts only once. A run that is still going
			// after MaxDuration is failed in the Dump phase, its processes are stopped, and it
			// finishes.
			watchdog = SyncMain.Every(MaxDuration, () => {
				watchdog?.Stop();
				if (isFinished) return;
				Fail(BackupRunPhase.Dump, "Schedule_backup_took_longer", ScriptHookRunner.Duration(MaxDuration));
				StopProcesses();
				Finish();
			});
			// A failed preflight goes straight to Finish, so a skipped run never runs the after
			// script.
			Preflight(ok => {
				if (!ok) { Finish(); return; }
				RunBeforeScript();
			});
		}

		/// <summary>Cancels the run and stops its child processes.</summary>
		public void Cancel()
		{
			// Has no effect once the run is finished. isCancelled makes Finish choose Cancelled
			// even when failures were already recorded.
			if (isFinished) return;
			isCancelled = true;
			Log.Write(Localizer.Localized("Sync_cancelled"));
			StopProcesses();
			Finish();
		}

		/// <summary>Stops every child process and keeps <see cref="BackupRunStatus.Interrupted"/>; the caller shuts down with everything stopped.</summary>
		public void Interrupt(Action completion)
		{
			// When the run is already finished, completion is called at once.
			if (isFinished) { completion(); return; }
			isCancelled = true;
			Log.Write(Localizer.Localized("Schedule_quit_while_backup_ran"));
			hook?.Cancel();
			passwordTask?.Stop();
			// Set directly rather than through Fail, so this reason replaces any reason already
			// recorded.
			Run.Reason = "Schedule_quit_while_backup_ran";
			// Finish runs before the dump command is terminated, so the status is already
			// Interrupted. The paths Finish could not delete are retried once termination
			// completes, and then the caller's completion runs.
			Finish(BackupRunStatus.Interrupted);
			command.Terminate(() => { RemoveLeftovers(); completion(); });
		}

		// Stops the dump, the running script and the password command.
		void StopProcesses()
		{
			// RemoveLeftovers is the completion of Terminate. It retries whatever the leftovers
			// list holds when the dump command reports that it has stopped.
			command.Terminate(RemoveLeftovers);
			hook?.Cancel();
			passwordTask?.Stop();
		}

		void WriteHeader()
		{
			// Dates are written in the current culture's general format, so header times follow
			// the user's locale.
			string Date(DateTime date) => date.ToString("G", System.Globalization.CultureInfo.CurrentCulture);
			var lines = new List<string> {
				"MelsaVel 27.4.1 (418)",
				string.Format(Localizer.Localized("Schedule_log_schedule"), Schedule.Name),
				string.Format(Localizer.Localized("Schedule_log_started"), Date(Run.StartedAt))
			};
			// A manual run has no date line. Scheduled and catch-up runs fall back to the start
			// time when no scheduled time is set.
			switch (Run.Trigger) {
				case BackupRunTrigger.Scheduled:
					lines.Add(string.Format(Localizer.Localized("Schedule_log_scheduled_for"), Date(Run.ScheduledFor ?? Run.StartedAt)));
					break;
				case BackupRunTrigger.CatchUp:
					lines.Add(string.Format(Localizer.Localized("Schedule_log_catching_up_backup"), Date(Run.ScheduledFor ?? Run.StartedAt)));
					break;
				case BackupRunTrigger.Manual:
					lines.Add(Localizer.Localized("Schedule_log_run_by_hand"));
					break;
			}
			// "-" stands in when the schedule has no connection reference.
			lines.Add(string.Format(Localizer.Localized("Schedule_log_connection"), Schedule.Connection?.NameSnapshot ?? "-"));
			lines.Add(string.Format(Localizer.Localized("Schedule_log_databases"), string.Join(", ", Schedule.Databases)));
			lines.Add(string.Format(Localizer.Localized("Schedule_log_folder"), Schedule.FolderPath));
			if (Schedule.Options.Count > 0)
				lines.Add(string.Format(Localizer.Localized("Schedule_log_options"), string.Join(" ", Schedule.Options)));
			Log.WriteHeader(lines);
		}

		// -----------------------------------------------------------------
		#region Preflight
		void Preflight(Action<bool> completion)
		{
			// Connection sources are reloaded first, so the lookups below see edits made since the
			// last run.
			ConnectionService.ReloadModifiedSources();
			var reference = Schedule.Connection;
			if (reference == null)
				completion(Skip("Schedule_choose_connection_to_back_up"));
			else if (store.Connection(reference) is not { } connection) {
				// A source that exists but is not Available gets its own reason. Every other
				// failed lookup is reported as a connection missing from its source.
				if (ConnectionService.Source(reference.SourceID) != null && ConnectionService.Status(reference.SourceID) != ConnectionSourceStatus.Available)
					completion(Skip("Schedule_location_isnt_available"));
				else
					completion(Skip("Schedule_connection_missing_from"));
			}
			else SyncMain.Then(
				BackupScheduleChecks.PopulatedCopyAsync(connection),
				(copy, error) => {
					// If the run finished while the copy was loading, the result is dropped and
					// completion is never called, so the chain stops here.
					if (isFinished) return;
					// A null copy is skipped with the error message as the only argument, or with
					// an empty string when there is no error.
					if (copy == null)
						completion(Skip("{0}", error?.Message ?? ""));
					else
						completion(Preflight(copy));
				});
		}

		bool Preflight(Connection copy)
		{
			// The loaded copy becomes the model that all later steps use.
			model = copy;
			// Secrets are registered before anything else is logged, so they are masked in the
			// log. With password mode 3 the database password is left out here and is added after
			// ResolvePassword fills it in.
			Log.AddSecrets(copy.DatabasePasswordMode == 3 ? "" : copy.DatabasePassword, copy.ServerPassword, copy.PrivateKeyPass, copy.TlsKeyPassword);
			Log.Write(string.Format(Localizer.Localized("Schedule_log_connection_driver"), copy.Name, BackupScheduleStore.DriverName(copy)));

			// The checks run in this order and the first one that fails wins. Unattended problems
			// come before approval, and approval comes before the database list.
			if (UnattendedProblem(copy) is string us) return Skip(us);
			if (store.NeedsApproval(Schedule, copy)) return Skip("Schedule_safe_mode_turn_on_again");
			if (Schedule.Databases.Count == 0) return Skip("Schedule_choose_databases_to_back_up");

			var database = BackupDumpCommand.Driver(copy);
			if (database == null || database.VersionsSupported().Count == 0)
				return Skip("Schedule_cant_back_up_driver", BackupScheduleStore.DriverName(copy));
			driver = database;
			var tools = database.VersionsSupported();
			// The tools are treated as PostgreSQL when any tool value starts with "pg_". This flag
			// decides which options are allowed and which output kind is used.
			isPostgreSQL = tools.Values.Any(tool => tool.StartsWith("pg_", StringComparison.Ordinal));

			string title;
			// A tool fixed on the schedule must still be offered by the driver, otherwise the run
			// is skipped instead of switching to another tool.
			if (Schedule.ToolTitle is { } fixedTitle) {
				if (!tools.ContainsKey(fixedTitle))
					return Skip("Schedule_tool_isnt_in_version", fixedTitle);
				title = fixedTitle;
			} else
				title = AutomaticTool(tools.Keys.ToList(), Schedule, copy, database);
			// An empty version is passed on when the title has no entry.
			toolVersion = tools.TryGetValue(title, out var version) ? version : "";
			Log.Write(string.Format(Localizer.Localized("Schedule_log_tool"), title));

			// Options are checked before the output kind is derived from them.
			if (BackupSchedule.UnsupportedOption(Schedule.Options, isPostgreSQL) is { } option)
				return Skip("Schedule_option_cant_be_used", option);
			outputKind = BackupSchedule.OutputKind(isPostgreSQL, Schedule.Options, Schedule.Gzip);
			return true;
		}

		/// <summary>A backup stops when it would need a person there, before any work.</summary>
		public static string UnattendedProblem(Connection model)
		{
			// Returns a localization key, or null when nothing needs a person. The first check
			// that matches decides the key.
			if (IsMSEntraIDAuthentication(model))
				return "Schedule_entra_needs_you";
			if (model.DatabasePasswordMode == 1) // asks for password every time
				return "Schedule_asks_password_every_time";
			// This covers SSH with password sign-in rather than a private key, where the server
			// password mode asks each time.
			if (model.IsOverSSH == 1 && model.IsUserPrivateKey == 0 && model.ServerPasswordMode == 1)
				return "Schedule_asks_ssh_password_every_time";
			if (!string.IsNullOrWhiteSpace(model.StartupBashScript) && HasUnapprovedStartupScript(model))
				return "Schedule_startup_script_not_approved";
			return null;
		}

		/// <summary>Microsoft Entra authentication needs a person at a browser, so a backup can never use it.</summary>
		public static bool IsMSEntraIDAuthentication(Connection model) =>
			model.Driver() == SQLDriver.MicrosoftSQLServer && SSDatabase.IsEntraAuthenticationMode(model.DatabaseUserRole);

		/// <summary>Whether the connection's startup script would be refused without asking.</summary>
		public static bool HasUnapprovedStartupScript(Connection model)
		{
			// Blocks until the gate decides. A null decision counts as approved.
			StartupScriptDecision decision = StartupScriptGate.DecideAsync(model).Result;
			return decision != null && !decision.Runs;
		}

		/// <summary>Picks the tool matching the recorded server version, otherwise the newest one.</summary>
		public static string AutomaticTool(IReadOnlyList<string> titles, BackupSchedule schedule, Connection model, DatabaseInterface database)
		{
			// Titles are sorted in ordinal descending order, so among the MySQL titles "MySQL 8.0"
			// comes before "MySQL 5.7" and is the fallback.
			var ordered = titles.OrderByDescending(title => title, StringComparer.Ordinal).ToList();
			bool isRedshift = database.Driver() == SQLDriver.Redshift;
			// The order of preference is: a tool matching the recorded server version, then for
			// Redshift a tool matching the live connection's version, then MySQL 5.7 when the
			// recorded version mentions "MySQL 5", and finally the first title.
			if (schedule.ServerVersion is { } recorded && BackupDumpCommand.PostgreSQLToolTitle(recorded, isRedshift, ordered) is { } byVersion)
				return byVersion;
			if (isRedshift && BackupDumpCommand.PostgreSQLToolTitle(database.Version ?? "", true, ordered) is { } onLive)
				return onLive;
			if (ordered.Contains("MySQL 5.7") && (schedule.ServerVersion?.Contains("MySQL 5") ?? false))
				return "MySQL 5.7";
			// Gives an empty string only when there are no titles.
			return ordered.FirstOrDefault() ?? "";
		}
		#endregion

		// -----------------------------------------------------------------
		#region Hooks
		Dictionary<string, string> Environment() => new() {
			["TP_SCHEDULE_NAME"] = Schedule.Name,
			["TP_CONNECTION_NAME"] = model?.Name ?? Schedule.Connection?.NameSnapshot ?? "",
			["TP_DATABASES"] = string.Join("\n", Schedule.Databases),
			["TP_OUTPUT_DIR"] = ExpandedPath(Schedule.FolderPath),
			["TP_RUN_ID"] = Run.Id.ToString().ToUpperInvariant(),
			["TP_LOG_FILE"] = Log.FilePath
		};

		void RunBeforeScript()
		{
			// With no before script, the run goes straight to the destination check.
			if (Schedule.Before.IsEmpty) { CheckDestination(); return; }
			Log.Write(Localizer.Localized("Schedule_log_running_before_script"));
			RunScript(Schedule.Before, Environment(), result => {
				if (!result.Succeeded) {
					if (result.TimedOut)
						Fail(BackupRunPhase.BeforeScript, "Schedule_before_script_too_long");
					else
						Fail(BackupRunPhase.BeforeScript, "Schedule_before_script_failed",
							result.Status.ToString(System.Globalization.CultureInfo.InvariantCulture));
					// A failed before script skips the dumps but still goes through the after
					// script, which only runs when its setting is not OnSuccess.
					RunAfterScript();
					return;
				}
				CheckDestination();
			});
		}

		void RunScript(BackupScriptHook script, Dictionary<string, string> environment, Action<ScriptHookRunner.Result> completion)
		{
			var runner = new ScriptHookRunner();
			// The runner is kept in hook so Cancel and Interrupt can stop it while it runs.
			hook = runner;
			var log = Log;
			runner.Run(script.Script, environment, script.Timeout, line => log.Write(line), result => {
				hook = null;
				// Results that arrive after Finish are dropped, so completion is never called for
				// them.
				if (isFinished) return;
				Log.Write(string.Format(Localizer.Localized("Schedule_script_ended_with"), result.Status.ToString(System.Globalization.CultureInfo.InvariantCulture)));
				completion(result);
			});
		}
		#endregion

		// -----------------------------------------------------------------
		#region Destination
		void CheckDestination()
		{
			// A destination problem fails the Destination phase and skips the dumps. The after
			// script still gets its chance to run.
			if (DestinationProblem() is { } problem) {
				Fail(BackupRunPhase.Destination, problem.reason, problem.arguments);
				RunAfterScript();
				return;
			}
			RunStartupScript();
		}

		/// <summary>Expands a leading ~ to the user's profile folder.</summary>
		public static string ExpandedPath(string folderPath)
		{
			// Only a bare "~" or a "~\" or "~/" prefix is expanded. For example, "~/Backups"
			// becomes the profile folder plus "/Backups", and "~name" is left as it is.
			if (folderPath == "~" || folderPath.StartsWith("~\\", StringComparison.Ordinal) || folderPath.StartsWith("~/", StringComparison.Ordinal))
				return System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + folderPath.Substring(1);
			return folderPath;
		}

		/// <summary>A quick look at the folder that changes nothing on disk.</summary>
		public static (string reason, List<string> arguments)? FolderProblem(string folderPath)
		{
			var expanded = ExpandedPath(folderPath);
			// Expanding an empty path yields an empty string, which asks the user to choose a
			// folder.
			if (expanded.Length == 0) return ("Schedule_choose_folder_to", new());
			// Any exception from parsing or probing the path is swallowed and treated as no
			// problem. The create and write steps in DestinationProblem then decide.
			try {
				var root = Path.GetPathRoot(expanded);
				// A rooted path whose root does not exist counts as a disconnected disk. For
				// example, "E:\Backups" with no E: drive reports "E:".
				if (!string.IsNullOrEmpty(root) && Path.IsPathRooted(expanded) && !Directory.Exists(root))
					return ("Schedule_disk_isnt_connected", new() { root.TrimEnd('\\', '/') });
				// A regular file at the path cannot be used as the folder.
				if (File.Exists(expanded))
					return ("Schedule_isnt_a_folder", new() { expanded });
			} catch (Exception) {
			}
			return null;
		}

		(string reason, List<string> arguments)? DestinationProblem()
		{
			if (FolderProblem(Schedule.FolderPath) is { } basic) return basic;
			var path = ExpandedPath(Schedule.FolderPath);
			// A missing folder is created. A failure to create it becomes its own reason, with the
			// path as the argument.
			if (!Directory.Exists(path)) {
				try { Directory.CreateDirectory(path); }
				catch { return ("Schedule_folder_couldnt_be_made", new() { path }); }
			}
			// The probe is opened with CreateNew, so it fails when the file already exists.
			// Including the run ID in the name keeps this from tripping over another run's probe.
			var probe = Path.Combine(path, ".melsavel-write-check-" + ShortRunID);
			try {
				using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
			} catch {
				return ("Schedule_cant_write_in", new() { path });
			}
			SyncFiles.TryDelete(probe);
			// Free space is checked only when the schedule has a previous successful size above
			// zero. A FreeBytes result of long.MaxValue skips the check.
			if (store.LastSuccessfulSize(Schedule.Id) is { } previous && previous > 0) {
				var free = SyncFiles.FreeBytes(path);
				var needed = (long)(previous * SpaceMargin);
				if (free != long.MaxValue && free < needed)
					return ("Schedule_disk_has_free_less", new() { Size(free), Size(needed) });
			}
			// folder is set only once every check has passed, and the dump steps rely on it.
			folder = path;
			return null;
		}
		#endregion

		// -----------------------------------------------------------------
		#region Dump
		void RunStartupScript()
		{
			// Works on a local copy of the model field.
			var model = this.model;
			if (model == null || string.IsNullOrWhiteSpace(model.StartupBashScript)) { ResolvePassword(); return; }
			// Approval is checked again here, just before the script would run, even though
			// Preflight already checked it.
			if (HasUnapprovedStartupScript(model)) {
				Fail(BackupRunPhase.Dump, "Schedule_startup_script_not_approved");
				RunAfterScript();
				return;
			}
			Log.Write(string.Format(Localizer.Localized("Schedule_log_running_startup_script"), model.Name));
			passwordTask = SyncUnattended.RunStartupScript(model, problem => {
				passwordTask = null;
				if (isFinished) return;
				// A startup script problem fails the Dump phase and goes to the after script.
				// Success moves on to resolving the password.
				if (problem != null) { Fail(BackupRunPhase.Dump, problem); RunAfterScript(); } else ResolvePassword();
			});
		}

		void ResolvePassword()
		{
			var model = this.model;
			// The password command runs only for password mode 3 on a connection that is not
			// Entra. Every other connection starts dumping at once.
			if (model == null || model.DatabasePasswordMode != 3 || IsMSEntraIDAuthentication(model)) { Dump(0); return; }
			Log.Write(Localizer.Localized("Schedule_log_running_password_command"));
			passwordTask = SyncUnattended.ResolvePassword(model, problem => {
				passwordTask = null;
				if (isFinished) return;
				if (problem != null) { Fail(BackupRunPhase.Dump, problem); RunAfterScript(); return; }
				// The password the command fills in is masked from here on.
				Log.AddSecrets(model.DatabasePassword);
				Dump(0);
			});
		}

		/// <summary>
		/// Steps through Schedule.Databases one index at a time. Every outcome calls Dump(index +
		/// 1), so one failed database does not stop the others, and an index past the end moves on
		/// to the after script.
		/// </summary>
		void Dump(int index)
		{
			if (isFinished) return;
			if (index >= Schedule.Databases.Count || this.model == null || driver == null) { RunAfterScript(); return; }
			var model = this.model;
			var name = Schedule.Databases[index];
			var gzip = outputKind == BackupOutputKind.MySQLGzip;
			// The file name is built from the schedule's pattern, or the default pattern when that
			// is empty. It is sanitized with room kept for the extension's UTF-8 byte count plus
			// 24, then made unique inside folder.
			var fileName = BackupSchedule.UniqueFileName(
				BackupSchedule.SanitizeFileName(NameFromPattern(Schedule.NamePattern.Count == 0 ? BackupSchedule.DefaultNamePattern : Schedule.NamePattern, model, name, null, nameDate), Encoding.UTF8.GetByteCount(BackupSchedule.FileExtension(outputKind)) + 24),
				BackupSchedule.FileExtension(outputKind), folder, Exists);
			// The partial file's path is recorded in TempPaths before the dump starts, so Finish
			// can remove it if the run ends partway through.
			var partialPath = Path.Combine(folder, fileName) + ".partial-" + ShortRunID;
			Run.TempPaths.Add(partialPath);
			store.Record(Run);
			Log.Write(string.Format(Localizer.Localized("Schedule_log_backing_up"), name, fileName));
			var started = DateTime.Now;
			command.CreatesPrivateFiles = true;
			Action<string> write = line => Log.Write(line);
			Action<bool> done = success => {
				// A result that arrives after Finish only deletes its partial file.
				if (isFinished) { SyncFiles.TryDelete(partialPath); return; }
				if (!success) {
					SyncFiles.TryDelete(partialPath);
					// The exit status is logged as "-" when the command has none.
					var status = command.ExitStatus?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-";
					Fail(BackupRunPhase.Dump, "Schedule_backup_of_failed", name, status);
					Dump(index + 1);
					return;
				}
				// A successful dump is verified before it is renamed. A verification problem
				// deletes the partial file and moves on to the next database.
				Verify(partialPath, outputKind, Schedule.Options, problem => {
					if (isFinished) return;
					if (problem != null) {
						SyncFiles.TryDelete(partialPath);
						Fail(BackupRunPhase.Dump, problem, name);
						Dump(index + 1);
					} else {
						Keep(partialPath, fileName, name, started);
						Dump(index + 1);
					}
				});
			};
			var gzipLog = Log;
			// For MySQL databases whose names are non-ASCII code-page text, the run first connects
			// to read the database's bytes and passes them to the dump command. A failed
			// connection or a null result falls back to an empty string.
			if (driver.Driver() == SQLDriver.MySQL && !SyncCommandBuilder.IsAscii(name) && SyncCommandBuilder.IsCodePageText(name)) {
				SyncMain.Then(SyncConnector.ConnectAsync(model, name, true, true), (result, failure) => {
					var connection = result.Item1;
					if (connection == null) { if (!isFinished) DumpDatabase(""); return;}
					SyncMain.Then(SyncInspector.DatabaseBytes(connection), (bytes, error) => {
						// The inspection connection is shut down before the dump starts.
						connection.ShutDown();
						if (!isFinished) DumpDatabase(bytes ?? "");
					});
				});
			} else {
				DumpDatabase("");
			}
			return;

			void DumpDatabase(string databaseBytes)
			{
				command.DumpDatabase(model, name, toolVersion, gzip, partialPath, Schedule.Options, driver, Schedule.ServerVersion, line => gzipLog.Write(line), done, databaseBytes);
			}
		}

		static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

		void Keep(string partialPath, string fileName, string database, DateTime started)
		{
			var path = Path.Combine(folder, fileName);
			// If a file with the final name appeared while the dump ran, a new unique name is
			// built from the base name without the extension.
			if (Exists(path)) {
				var extension = BackupSchedule.FileExtension(outputKind);
				var baseName = fileName.Substring(0, fileName.Length - extension.Length);
				path = Path.Combine(folder, BackupSchedule.UniqueFileName(baseName, extension, folder, Exists));
			}
			try {
				// A failed rename deletes the partial file and fails the database. The file is
				// then neither kept nor added to Run.Files.
				File.Move(partialPath, path);
			} catch (Exception error) {
				SyncFiles.TryDelete(partialPath);
				Fail(BackupRunPhase.Dump, "Schedule_backup_of_couldnt_be_renamed", database, error.Message);
				return;
			}
			Run.TempPaths.Remove(partialPath);
			long size = 0;
			// The size stays 0 if the saved file cannot be read.
			try { size = new FileInfo(path).Length; } catch { }
			Run.Files.Add(new BackupRun.File(database, path, size));
			store.Record(Run);
			// The logged duration is at least one second.
			Log.Write(string.Format(Localizer.Localized("Schedule_log_saved"), Path.GetFileName(path), Size(size), ScriptHookRunner.Duration(Math.Max(1, (DateTime.Now - started).TotalSeconds))));
		}

		/// <summary>Checks on a background thread that the file looks like a complete backup of its kind.</summary>
		public static void Verify(string path, BackupOutputKind kind, IReadOnlyList<string> options, Action<string> completion)
		{
			// The options are copied into a list before the background task starts.
			List<string> words = options.ToList();
			Task.Run(() => Problem(path, kind, words)).ContinueWith(task => {
				// An exception thrown by Problem is reported the same way as a missing file.
				string problem = task.IsFaulted ? "Schedule_backup_file_missing" : task.Result;
				// The completion is posted back to the main thread, where the rest of the run's
				// chain works.
				SyncMain.Async(() => completion(problem));
			}, TaskScheduler.Default);
		}

		static string Problem(string path, BackupOutputKind kind, List<string> options)
		{
			FileStream handle;
			// The file is opened with shared read, write and delete access, so it can still be
			// moved or deleted while it is checked.
			try { handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
			catch { return "Schedule_backup_file_missing"; }
			using (handle) {
				long size = handle.Length;
				if (size == 0) return "Schedule_backup_file_empty";
				// Reads from the start and returns fewer than count bytes when the file is
				// shorter.
				byte[] Head(int count)
				{
					handle.Seek(0, SeekOrigin.Begin);
					var buffer = new byte[count];
					int filled = 0;
					while (filled < count) {
						int read = handle.Read(buffer, filled, count - filled);
						if (read <= 0) break;
						filled += read;
					}
					return buffer.Take(filled).ToArray();
				}
				string Tail(long count)
				{
					// Reads the last count bytes, or the whole file when it is smaller. The text
					// is decoded as UTF-8 without throwing, so a character cut in half becomes a
					// replacement character.
					handle.Seek(size > count ? size - count : 0, SeekOrigin.Begin);
					using (var buffer = new MemoryStream()) {
						handle.CopyTo(buffer);
						return new UTF8Encoding(false, false).GetString(buffer.ToArray());
					}
				}
				switch (kind) {
					case BackupOutputKind.PostgreSQLCustom:
						// The custom format must begin with the ASCII bytes "PGDMP".
						return Head(5).SequenceEqual(Encoding.ASCII.GetBytes("PGDMP")) ? null : "Schedule_backup_file_not_pg_dump";
					case BackupOutputKind.PostgreSQLTar:
						var header = Head(512);
						// A tar file needs a full 512-byte header with "ustar" at offset 257.
						return header.Length == 512 && header.Skip(257).Take(5).SequenceEqual(Encoding.ASCII.GetBytes("ustar")) ? null : "Schedule_backup_file_not_tar";
					case BackupOutputKind.PostgreSQLPlain:
						// A plain dump must have its completion trailer within the last 4096
						// bytes.
						return Tail(4096).Contains("PostgreSQL database dump complete") ? null : "Schedule_backup_file_ends_early";
					case BackupOutputKind.MySQL:
						// Options that drop comments also drop the "Dump completed" trailer, so
						// those files are accepted without the tail check.
						if (options.Any(option => option.Contains("--skip-comments") || option.Contains("--compact"))) return null;
						return Tail(4096).Contains("-- Dump completed") ? null : "Schedule_backup_file_ends_early";
					default:
						// Every other output kind is checked by reading the whole gzip stream. A
						// reader with no Failure counts as valid.
						handle.Dispose();
						try {
							using (var reader = new SyncGzipReader(path)) {
								var buffer = new byte[65536];
								while (reader.Read(buffer, 0, buffer.Length) > 0) { }
								return reader.Failure == null ? null : "Schedule_backup_file_not_gzip";
							}
						} catch {
							return "Schedule_backup_file_not_gzip";
						}
				}
			}
		}

		public static string NameFromPattern(IReadOnlyList<string> patterns, Connection model, string database, string table, DateTime date)
		{
			// With no patterns, the name is the table, else the database, else "untitled".
			if (patterns.Count == 0)
				return table ?? database ?? "untitled";
			string tag = model?.Tag;
			// Each token is mapped and the results are joined. Unknown tokens are kept as literal
			// text. For example, ["database name", "-", "hour", "minute"] for database "shop" at
			// 09:05 gives "shop-0905". "schema name" always gives its placeholder.
			return string.Concat(patterns.Select(pattern => pattern switch {
				"connection name" => model?.Name ?? "unknown_connection",
				"database name" => database ?? "unknown_database",
				"schema name" => "unknown_schema",
				"table name" => table ?? "unknown_table",
				"tag" => string.IsNullOrWhiteSpace(tag) ? "tag" : tag,
				"year" => date.Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
				"month" => date.ToString("MM", System.Globalization.CultureInfo.InvariantCulture),
				"month pretty" => date.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture),
				"day" => date.ToString("dd", System.Globalization.CultureInfo.InvariantCulture),
				"hour" => date.ToString("HH", System.Globalization.CultureInfo.InvariantCulture),
				"minute" => date.ToString("mm", System.Globalization.CultureInfo.InvariantCulture),
				"second" => date.ToString("ss", System.Globalization.CultureInfo.InvariantCulture),
				"space" => " ",
				_ => pattern
			}));
		}
		#endregion

		// -----------------------------------------------------------------
		#region Finish
		void RunAfterScript()
		{
			if (isFinished) return;
			bool ok = Run.FailedPhase == null;
			var after = Schedule.After;
			// An after script set to OnSuccess is skipped once any failure has been recorded.
			if (after.IsEmpty || (after.When == BackupScriptWhen.OnSuccess && !ok)) { Finish(); return; }
			var environment = Environment();
			// These variables are added to a fresh Environment() dictionary. TP_BACKUP_FILES lists
			// each kept file's path on its own line.
			environment["TP_STATUS"] = ok ? "succeeded" : "failed";
			environment["TP_BACKUP_FILES"] = string.Join("\n", Run.Files.Select(file => file.Path));
			Log.Write(Localizer.Localized("Schedule_log_running_after_script"));
			RunScript(after, environment, result => {
				// A failed after script is recorded only when no earlier failure exists, but it is
				// always logged.
				if (!result.Succeeded) {
					if (result.TimedOut)
						Fail(BackupRunPhase.AfterScript, "Schedule_after_script_too_long");
					else
						Fail(BackupRunPhase.AfterScript, "Schedule_after_script_failed",
							result.Status.ToString(System.Globalization.CultureInfo.InvariantCulture));
				}
				Finish();
			});
		}

		/// <summary>Records the produced files and, when asked, removes older backups beyond the number to keep.</summary>
		void KeepFiles(bool prunes)
		{
			var now = DateTime.Now;
			// This run's files, all stamped with the same time, are merged into the schedule's
			// stored list.
			var files = BackupProducedFile.Adding(Run.Files.Select(file =>
				new BackupProducedFile(Run.Id, file.Path, file.Size, now, null)), store.ProducedFiles(Schedule.Id));
			// Pruning happens only when the caller allows it and KeepLast is set. Entries marked
			// IsSync are never candidates.
			if (prunes && Schedule.KeepLast is int keep) {
				foreach (var file in BackupProducedFile.FilesToPrune(files.Where(file => file.IsSync != true).ToList(), keep, Run.Id)) {
					// Entries that are no longer at their path are dropped from the list without
					// touching the disk.
					if (!file.IsAtItsPath) { files.RemoveAll(item => item.Equals(file)); continue; }
					try {
						File.Delete(file.Path);
						// An entry is removed from the list only after its file was deleted. An
						// entry whose file could not be deleted stays in the list, and the error
						// is logged.
						files.RemoveAll(item => item.Path == file.Path);
						Log.Write(string.Format(Localizer.Localized("Schedule_log_removed_old_backup"), file.Path));
					} catch (Exception error) {
						Log.Write(string.Format(Localizer.Localized("Schedule_log_old_backup_couldnt_be_removed"), file.Path, error.Message));
					}
				}
			}
			store.SetProducedFiles(files, Schedule.Id);
		}

		bool Skip(string reason, params string[] arguments)
		{
			// The Preflight phase makes Finish choose Skipped. Returning false lets the preflight
			// methods return or complete with the result directly.
			Fail(BackupRunPhase.Preflight, reason, arguments.ToList());
			return false;
		}

		void Fail(BackupRunPhase phase, string reason, params string[] arguments) => Fail(phase, reason, arguments.ToList());

		void Fail(BackupRunPhase phase, string reason, List<string> arguments)
		{
			// Only the first failure sets the phase, reason and arguments. Every failure is still
			// logged.
			if (Run.FailedPhase == null) {
				Run.FailedPhase = phase;
				Run.Reason = reason;
				Run.ReasonArguments = arguments;
			}
			Log.Write(BackupRun.Localized(reason, arguments));
		}

		void Finish(BackupRunStatus? status = null)
		{
			// The guard makes Finish run only once, however many paths reach it.
			if (isFinished) return;
			isFinished = true;
			watchdog?.Stop();
			// Temporary paths that cannot be removed are kept in leftovers for RemoveLeftovers to
			// retry. The stored run's TempPaths list is cleared.
			leftovers = Run.TempPaths.Where(path => !Remove(path)).ToList();
			Run.TempPaths = new();
			// The status is chosen in this order: an explicit status, then Cancelled, then Skipped
			// for a preflight failure, then Failed or Succeeded. For example, cancelling after a
			// failed dump gives Cancelled.
			if (status is { } chosen)
				Run.Status = chosen;
			else if (isCancelled)
				Run.Status = BackupRunStatus.Cancelled;
			else if (Run.FailedPhase == BackupRunPhase.Preflight)
				Run.Status = BackupRunStatus.Skipped;
			else
				Run.Status = Run.FailedPhase == null ? BackupRunStatus.Succeeded : BackupRunStatus.Failed;
			// Old backups are pruned only after a run that succeeded.
			KeepFiles(Run.Status == BackupRunStatus.Succeeded);
			var ended = DateTime.Now;
			Run.EndedAt = ended;
			var duration = ScriptHookRunner.Duration(Math.Max(1, (ended - Run.StartedAt).TotalSeconds));
			Log.Write(string.Format(Localizer.Localized("Schedule_log_status_after"), BackupRun.StatusTitle(Run.Status), duration));
			// The log is closed before the run is recorded and handed to OnFinish.
			Log.Close();
			store.Record(Run);
			OnFinish?.Invoke(Run);
		}

		/// <summary>
		/// Returns true when the path is gone after the deletion attempt.
		/// </summary>
		static bool Remove(string path)
		{
			if (Directory.Exists(path)) {
				ScheduleRunFiles.TryDeleteFolder(path);
				return !Directory.Exists(path);
			}
			SyncFiles.TryDelete(path);
			return !File.Exists(path);
		}

		/// <summary>
		/// Keeps only the paths that still exist after another deletion attempt.
		/// </summary>
		void RemoveLeftovers() => leftovers = leftovers.Where(path => !Remove(path)).ToList();

		public static string Size(long bytes) => SyncFormat.Bytes(bytes);
		#endregion
	}
}
