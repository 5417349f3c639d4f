using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Service.Schedules {

    /// Log of a run: written to a file, and each new entry is reported as it is written.
    internal sealed class BackupRunLog {

        /// Rough upper size of the log file: past it, only the most recent entries are kept
        /// and written when the log is closed.
        public const int MaxBytes = 2 * 1024 * 1024;
        private const int TailBytes = 256 * 1024;

        /// How many of the most recent entries are shown.
        private const int ShownLines = 5000;
        private const int ShortestSecret = 3;

        public string FilePath { get; }
        public Guid RunID { get; }

        /// Entries shown: up to ShownLines, added as the run progresses.
        public IReadOnlyList<string> Lines => lines;
        private readonly List<string> lines = new List<string>();
        private readonly object queueLock = new object();
        private Task queueTail = Task.CompletedTask;
        private FileStream handle;
        private int written;

        /// Most recent entries once the file is full, written when the log is closed.
        private readonly List<string> tail = new List<string>();
        private int tailSize;
        private int leftOut;
        private List<string> secrets = new List<string>();
        private List<string> pending = new List<string>();
        private bool isFlushScheduled;
        public static event Action<Guid, IReadOnlyList<string>> LinesAppended;

        public BackupRunLog(string filePath, Guid runID) {
            FilePath = filePath;
            RunID = runID;
            try {
                handle = new FileInfo(filePath).Create(FileMode.Create,
                    System.Security.AccessControl.FileSystemRights.ReadData
                    | System.Security.AccessControl.FileSystemRights.WriteData
                    | System.Security.AccessControl.FileSystemRights.AppendData
                    | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes
                    | System.Security.AccessControl.FileSystemRights.WriteAttributes
                    | System.Security.AccessControl.FileSystemRights.Synchronize,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.None,
                    ScheduleRunFiles.PrivateFileSecurity());
            } catch { handle = null; }
        }

        /// Secret values are replaced by bullets in every entry written afterwards, so the
        /// log file never leaves the machine with a database password. A secret is matched
        /// both as-is and under URL encoding.
        /// A very short secret cannot be told apart from ordinary output and would replace
        /// perfectly innocent text.
        public void AddSecrets(params string[] secrets) => AddSecrets((IEnumerable<string>)secrets);
        public void AddSecrets(IEnumerable<string> secrets) {
            // Null secrets and secrets shorter than ShortestSecret are dropped. Each kept secret
            // adds two entries, itself and its encoded form, and Distinct removes the duplicate
            // when both are the same.
            var added = secrets.Where(secret => secret != null && secret.Length >= ShortestSecret)
                .SelectMany(secret => new[] { secret, UrlEncode(secret) }).ToList();
            Enqueue(() => {
                // Longer secrets are replaced first, so a secret that contains a shorter one is
                // hidden whole instead of being partly replaced and left readable.
                this.secrets = this.secrets.Concat(added).Distinct()
                    .OrderByDescending(secret => secret.Length).ToList();
            });
        }

        /// Command lines of the plan, written when it is settled.
        public void WriteHeader(IEnumerable<string> lines) {
            var header = lines.ToList();
            Enqueue(() => { foreach (var line in header) { Output(line); } Output(""); });
        }

        public void Write(string line) {
            var time = DateTime.Now;
            Enqueue(() => {
                // The timestamp is taken when Write is called, not when the queued work runs.
                // Every line of a multi-line message gets the same timestamp.
                foreach (var part in line.Replace("\r", "").Split('\n')) { Output("[" + time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "] " + part); }
            });
        }

        public void Close() {
            // The localized note is read on the calling thread, before the wait.
            var note = Localizer.Localized("Schedule_lines_left_out");
            Wait(() => {
                if (leftOut > 0) { WriteToFile(string.Format(note, leftOut)); }
                foreach (var line in tail) { WriteToFile(line); }
                tail.Clear();
                try { handle?.Dispose(); } catch { }
                handle = null;
            });
        }

        private void Output(string line) {
            foreach (var secret in secrets) {
                if (line.Contains(secret)) { line = line.Replace(secret, "••••"); }
            }
            // The file takes entries directly until MaxBytes - TailBytes bytes, 1.75 MiB, have
            // been written. After that everything goes to the tail, so the file ends up roughly
            // MaxBytes at most.
            if (written < MaxBytes - TailBytes) { WriteToFile(line); }
            else {
                tail.Add(line);
                tailSize += Encoding.UTF8.GetByteCount(line) + 1;
                // Past the threshold the tail keeps only the newest entries within TailBytes,
                // always at least one. Each entry costs its UTF-8 length plus one for the newline.
                // The oldest entries are dropped and counted in leftOut, so Close can report how
                // many are missing.
                while (tailSize > TailBytes && tail.Count > 1) { tailSize -= Encoding.UTF8.GetByteCount(tail[0]) + 1; tail.RemoveAt(0); leftOut++; }
            }
            pending.Add(line);
            // Only one flush is scheduled at a time. Entries written within about 0.1 s reach
            // LinesAppended together as one batch.
            if (!isFlushScheduled) { isFlushScheduled = true; SyncMain.Async(() => SyncMain.After(0.1, Flush)); }
        }

        private void WriteToFile(string line) {
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            // written counts bytes even when there is no handle or the write fails, so the switch
            // to the tail still happens on time.
            written += bytes.Length;
            try { if (handle != null) { handle.Write(bytes, 0, bytes.Length); handle.Flush(); } }
            catch { try { handle?.Dispose(); } catch { } handle = null; }
        }

        private void Flush() {
            var batch = new List<string>();
            // The swap runs on the log's queue, so it cannot interleave with Output adding to the
            // same list. Clearing isFlushScheduled there lets the next Output schedule a fresh
            // flush.
            Wait(() => { batch = pending; pending = new List<string>(); isFlushScheduled = false; });
            if (batch.Count == 0) { return; }
            lines.AddRange(batch);
            // Only the most recent ShownLines entries are kept for display. For example, 5,003
            // entries trim the first 3.
            if (lines.Count > ShownLines) { lines.RemoveRange(0, lines.Count - ShownLines); }
            LinesAppended?.Invoke(RunID, batch);
        }

        /// Work on the log runs one piece at a time, in the order it was handed over.
        private void Enqueue(Action work) {
            // Each piece of work is chained after the previous one, so the pieces run in the order
            // they were enqueued. Exceptions are swallowed so that one failing piece does not stop
            // the chain.
            lock (queueLock) { queueTail = queueTail.ContinueWith(_ => { try { work(); } catch { } }, TaskScheduler.Default); }
        }
        private void Wait(Action work) {
            Task task;
            lock (queueLock) {
                // Unlike Enqueue, this lets the caller wait for the work. The tail is moved to a
                // continuation that ends normally, so an exception here does not fault the work
                // queued after it.
                task = queueTail.ContinueWith(_ => work(), TaskScheduler.Default);
                queueTail = task.ContinueWith(_ => { }, TaskScheduler.Default);
            }
            try { task.Wait(); } catch { }
        }

        private static string UrlEncode(string text) {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++) {
                // A surrogate pair is handled as one unit, so its four UTF-8 bytes are escaped
                // together.
                var length = char.IsSurrogatePair(text, i) ? 2 : 1;
                var c = text[i];
                if (length == 1 && ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_' || c == '~')) { sb.Append(c); }
                else { foreach (byte b in Encoding.UTF8.GetBytes(text.Substring(i, length))) { sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture)); } }
                i += length - 1;
            }
            return sb.ToString();
        }
    }

    /// Runs scheduled backups one at a time, in the order they come in.
    internal sealed class BackupRunQueue {

        public static BackupRunQueue Shared { get; } = new BackupRunQueue();
        public static event Action QueueChanged;

        /// `QueueChanged` is raised from another file: its handlers are only reachable
        /// through this class.
        internal static void PostQueueChanged() {
            QueueChanged?.Invoke();
        }

        /// The run in progress, and the runs waiting for it.
        public IScheduledRun Current { get; private set; }
        public IReadOnlyList<Item> Queued => queued;
        internal sealed record Item(Guid ScheduleID, BackupRunTrigger Trigger, DateTime? ScheduledFor);
        private List<Item> queued = new List<Item>();

        /// Told just before a run starts.
        public Action<IScheduledRun> WillStart { get; set; }

        /// Told when a run has finished.
        public Action<BackupRun, BackupSchedule> DidFinish { get; set; }
        /// Told when the queue has become empty without starting a run.
        public Action DidBecomeIdle { get; set; }

        private bool isQuitting;

        private BackupRunQueue() {
            BackupScheduleStore.SchedulesChanged += SchedulesChanged;
        }

        public bool IsRunning(Guid scheduleID) => Current?.Schedule.Id == scheduleID;
        public bool IsQueued(Guid scheduleID) => queued.Any(item => item.ScheduleID == scheduleID);
        public bool IsBusy => Current != null || queued.Count > 0;

        /// False if a run of the schedule was already in progress or already waited.
        public bool Enqueue(Guid scheduleID, BackupRunTrigger trigger, DateTime? scheduledFor = null) {
            // A schedule that is already running or already queued is not added a second time, and
            // nothing is accepted once InterruptAll has started.
            if (isQuitting || IsRunning(scheduleID) || IsQueued(scheduleID)) { return false; }
            queued.Add(new Item(scheduleID, trigger, scheduledFor));
            QueueChanged?.Invoke();
            StartNext();
            return true;
        }

        public void Cancel(Guid scheduleID) {
            int index = queued.FindIndex(item => item.ScheduleID == scheduleID);
            if (index >= 0) { queued.RemoveAt(index); QueueChanged?.Invoke(); }
            if (IsRunning(scheduleID)) { Current?.Cancel(); }
        }
        /// Drops every waiting run and cancels the current one.
        public void CancelAll() {
            queued = new List<Item>();
            Current?.Cancel();
            QueueChanged?.Invoke();
        }

        public void InterruptAll(Action completion = null) {
            // Setting this first stops StartNext and Enqueue from starting anything new while the
            // current run is interrupted.
            isQuitting = true;
            queued = new List<Item>();
            var current = Current;
            if (current == null) { completion?.Invoke(); return; }
            current.Interrupt(() => completion?.Invoke());
        }

        private void SchedulesChanged() {
            // While a run is in progress, queued items whose schedule was deleted or disabled are
            // pruned right away.
            if (Current == null) { return; }
            int count = queued.Count;
            queued.RemoveAll(item => Schedule(item) == null);
            if (queued.Count != count) { QueueChanged?.Invoke(); }
        }

        private void StartNext() {
            if (isQuitting || Current != null || queued.Count == 0) { return; }
            var item = queued[0];
            queued.RemoveAt(0);
            // The store is reloaded before the lookup, so a schedule deleted or disabled while it
            // was waiting is skipped.
            BackupScheduleStore.Shared.ReloadIfChanged();
            var schedule = Schedule(item);
            if (schedule == null) {
                if (!IsBusy) { DidBecomeIdle?.Invoke(); }
                QueueChanged?.Invoke();
                // A skipped item does not stop the queue. The next waiting item is tried right
                // away.
                StartNext();
                return;
            }
            IScheduledRun runner = schedule.IsSync
                ? new SyncScheduleRunner(schedule, item.Trigger, item.ScheduledFor)
                : (IScheduledRun)new BackupRunner(schedule, item.Trigger, item.ScheduledFor);
            Current = runner;
            runner.OnFinish = run => {
                // Current is cleared only if it still refers to this runner.
                if (Current == runner) { Current = null; }
                BackupScheduleStore.Shared.ReloadIfChanged();
                // A schedule deleted mid-run is not run afterwards.
                queued.RemoveAll(waiting => Schedule(waiting) == null);
                DidFinish?.Invoke(run, schedule);
                QueueChanged?.Invoke();
                // The next run is started asynchronously rather than from inside the finishing
                // runner's callback.
                SyncMain.Async(StartNext);
            };
            WillStart?.Invoke(runner);
            QueueChanged?.Invoke();
            runner.Start();
        }

        private static BackupSchedule Schedule(Item item) {
            var schedule = BackupScheduleStore.Shared.Schedule(item.ScheduleID);
            // A disabled schedule still runs when it was triggered manually. Any other trigger on
            // a disabled schedule is treated like a deleted schedule.
            return schedule == null || (!schedule.IsEnabled && item.Trigger != BackupRunTrigger.Manual) ? null : schedule;
        }
    }
}
