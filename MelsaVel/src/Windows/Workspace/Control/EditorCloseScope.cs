using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// One close of editors (a tab, a pane, a workspace) that may have to wait for saves still
    /// running. The close runs inside Enter(owner, retry); the editors it closes ask the scope
    /// (Current) instead of saving or asking on their own: Prepare runs an editor's save and, when
    /// that save or a recent-SQL save is still running, holds the close. When the scope ends with
    /// editors held, it waits for their saves (IsWaiting) and then runs the close again through
    /// retry, with the same scope, so questions already answered (Confirm) and work done once
    /// (OnlyOnce) are not repeated. A failed or refused save cancels the close.
    /// Used on the UI thread only.
    /// </summary>
    internal sealed class EditorCloseScope : IDisposable
    {
        private static EditorCloseScope? current;
        private static readonly Dictionary<object, EditorCloseScope> ByOwner = new Dictionary<object, EditorCloseScope>(ReferenceEqualityComparer.Instance);

        private sealed class HeldEditor
        {
            public Func<Task?> PendingTask = () => null;
            public Func<bool> IsSettled = () => true;
            public Action? Cancel;
            public Func<bool>? Failed;
            public Func<bool>? Recover;
        }

        private readonly object owner;
        private readonly Action retry;
        private readonly HashSet<object> doneOnce = new HashSet<object>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<object, bool> answers = new Dictionary<object, bool>(ReferenceEqualityComparer.Instance);
        private readonly List<HeldEditor> held = new List<HeldEditor>();
        private EditorCloseScope? previous;
        private int depth;
        private bool cancelled;

        /// <summary>The close now running on the UI thread, or null.</summary>
        public static EditorCloseScope? Current => current;

        /// <summary>Whether this close waits for saves; the caller then does nothing now.</summary>
        public bool IsWaiting { get; private set; }

        private EditorCloseScope(object owner, Action retry)
        {
            this.owner = owner;
            this.retry = retry;
        }

        /// <summary>
        /// Starts (or, on its retry, resumes) the close of <paramref name="owner"/>. A close of the
        /// same owner that is still waiting is returned as waiting.
        /// </summary>
        public static EditorCloseScope Enter(object owner, Action retry)
        {
            if (!ByOwner.TryGetValue(owner, out EditorCloseScope? scope))
            {
                scope = new EditorCloseScope(owner, retry);
                ByOwner[owner] = scope;
            }
            if (scope.IsWaiting) return scope;
            if (scope.depth++ == 0)
            {
                scope.previous = current;
                current = scope;
            }
            return scope;
        }

        /// <summary>True the first time it is asked for the editor in this close.</summary>
        public bool OnlyOnce(object editor)
        {
            return doneOnce.Add(editor);
        }

        /// <summary>Asks the editor's question once in this close and keeps the answer for the retry.</summary>
        public bool Confirm(object editor, Func<bool> ask)
        {
            if (answers.TryGetValue(editor, out bool answer)) return answer;
            answer = ask();
            answers[editor] = answer;
            return answer;
        }

        /// <summary>
        /// Runs the editor's save for the close. True when the editor may close now; false when it
        /// refused, or when its save (or its recent-SQL save, given
        /// <paramref name="recentSaveMilliseconds"/> to finish before it is cancelled) still runs:
        /// the close then waits and is tried again.
        /// </summary>
        public bool Prepare(object editor, Func<bool> run, Func<Task?> pendingTask, Func<bool> isSettled, Action? cancel,
            Task? recentTask, Action? cancelRecent, Func<bool>? failed = null, Func<bool>? recover = null, int recentSaveMilliseconds = 0)
        {
            if (cancelled) return false;
            bool ran = run();
            if (recentTask != null && !recentTask.IsCompleted && !recentTask.Wait(Math.Max(0, recentSaveMilliseconds)))
            {
                cancelRecent?.Invoke();
            }
            Task? pending = pendingTask();
            if (pending != null && !pending.IsCompleted)
            {
                held.Add(new HeldEditor { PendingTask = pendingTask, IsSettled = isSettled, Cancel = cancel, Failed = failed, Recover = recover });
                return false;
            }
            if (failed != null && failed())
            {
                return recover != null && recover() && isSettled();
            }
            return ran && isSettled();
        }

        /// <summary>Gives the close up: the held editors' cancel actions run and nothing is retried.</summary>
        public void Cancel()
        {
            if (cancelled) return;
            cancelled = true;
            IsWaiting = false;
            foreach (HeldEditor editor in held.ToList())
            {
                editor.Cancel?.Invoke();
            }
            held.Clear();
            ByOwner.Remove(owner);
        }

        public void Dispose()
        {
            if (IsWaiting || --depth > 0) return;
            current = previous;
            previous = null;
            if (cancelled || held.Count == 0)
            {
                ByOwner.Remove(owner);
                return;
            }
            IsWaiting = true;
            _ = WaitAndRetryAsync();
        }

        private async Task WaitAndRetryAsync()
        {
            List<HeldEditor> waiting = held.ToList();
            held.Clear();
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            try
            {
                await Task.WhenAll(waiting.Select(editor => editor.PendingTask() ?? Task.CompletedTask));
            }
            catch (Exception)
            {
                // A failed save reports through its editor's Failed check below.
            }
            await dispatcher.InvokeAsync(() =>
            {
                if (cancelled) return;
                foreach (HeldEditor editor in waiting)
                {
                    if (editor.Failed != null && editor.Failed() && (editor.Recover == null || !editor.Recover()))
                    {
                        Cancel();
                        return;
                    }
                }
                IsWaiting = false;
                retry();
            });
        }
    }
}
