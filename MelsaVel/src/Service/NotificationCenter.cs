/*
 * Keeps the app's notification list for a WPF view: running transfers with progress, finished
 * messages and one update notice. Report, ReportTransferSpeed and Finish move to the UI thread
 * through NotificationCenter.OnUI. Finish then calls the shared center's DidComplete, which
 * refreshes the unread badge, saves the entry and raises transfer events. The center loads saved
 * entries from NotificationStore on first use and writes finished, stored entries back as
 * NotificationRecord values.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace MelsaVel.Source.Service;

/// <summary>
/// One notification entry whose changing methods raise PropertyChanged so bindings refresh.
/// </summary>
public sealed class AppNotification : INotifyPropertyChanged
{
    private Func<bool> canOpen;
    /// <summary>
    /// Cancel runs only while the entry is running; Finish drops it, which also collapses the
    /// cancel button.
    /// </summary>
    private Action cancel;
    /// <summary>
    /// Open runs this delegate. An entry restored from the store gets one back only if it is a
    /// finished export with an output path.
    /// </summary>
    private Action action;

    public string Id { get; }
    public string Title { get; private set; }
    public string Context { get; internal set; } = "";
    public string Message { get; private set; } = "";
    public string ActionTitle { get; private set; } = "";
    public AppNotificationState State { get; private set; }
    public double Progress { get; private set; }
    public bool IsIndeterminate { get; private set; } = true;
    public bool IsUnread { get; private set; } = true;
    internal DateTime CompletedAt { get; private set; } = DateTime.UtcNow;
    internal DateTime UpdatedAt { get; private set; } = DateTime.UtcNow;
    public bool IsTransfer { get; internal set; }
    public bool IsImport { get; internal set; }
    public bool IsFolderOutput { get; internal set; }
    public string TransferSpeed { get; private set; } = "";
    public bool IsUpdate { get; internal set; }
    /// <summary>
    /// Marks entries the store should hold. A hidden transfer stays false until ShowTransfer, and
    /// the update notice is never stored.
    /// </summary>
    internal bool IsStored { get; set; }
    internal string OutputPath { get; set; } = "";
    public bool IsRunning => State == AppNotificationState.Running;
    public Visibility ProgressVisibility => IsRunning ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CancelVisibility => IsRunning && cancel != null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ActionVisibility => !IsRunning && ActionTitle.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TransferSpeedVisibility => IsRunning && TransferSpeed.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Not live: the label changes only when RefreshTime raises it, and values are truncated.
    /// Example: 0.3 s gives Max(1, 0) = "1 sec ago", 90 s gives 1.5 minutes and "1 min ago", and 26
    /// h gives "1 d ago".
    /// </summary>
    public string RelativeTime
    {
        get
        {
            if (IsRunning) return "";
            var age = DateTime.UtcNow - CompletedAt;
            if (age.TotalMinutes < 1) return $"{Math.Max(1, (int)age.TotalSeconds)} sec ago";
            if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} min ago";
            if (age.TotalDays < 1) return $"{(int)age.TotalHours} hr ago";
            return $"{(int)age.TotalDays} d ago";
        }
    }
    public bool CanOpen => action != null && (canOpen?.Invoke() ?? true);

    internal AppNotification(string title, bool running, Action cancel = null)
    {
        // The "N" format gives 32 hex digits with no hyphens; ClearFinished removes store entries
        // by this id.
        Id = Guid.NewGuid().ToString("N");
        Title = title;
        State = running ? AppNotificationState.Running : AppNotificationState.Completed;
        this.cancel = cancel;
    }

    /// <summary>
    /// Null strings become empty, so the Length checks in the visibility properties never meet
    /// null. No cancel delegate or canOpen check is rebuilt.
    /// </summary>
    internal AppNotification(NotificationRecord record)
    {
        Id = record.Id;
        Title = record.Title ?? "";
        Context = record.Context ?? "";
        Message = record.Message ?? "";
        ActionTitle = record.ActionTitle ?? "";
        State = record.State;
        CompletedAt = record.CompletedAt;
        UpdatedAt = record.UpdatedAt;
        IsUnread = record.IsUnread;
        IsTransfer = record.IsTransfer;
        IsImport = record.IsImport;
        IsFolderOutput = record.IsFolderOutput;
        OutputPath = record.OutputPath ?? "";
        IsStored = true;
        // Copying the path into a local fixes which folder the lambda opens, even if OutputPath
        // changes later.
        if (IsTransfer && !IsImport && State == AppNotificationState.Completed && OutputPath.Length > 0)
        {
            var folder = OutputPath;
            action = () => TransferOperation.OpenFolder(folder);
        }
    }

    /// <summary>
    /// Delegates, transfer speed and the update flag are not in the record, so they don't survive a
    /// restart.
    /// </summary>
    internal NotificationRecord ToRecord() => new()
    {
        Id = Id,
        Title = Title,
        Context = Context,
        Message = Message,
        ActionTitle = ActionTitle,
        State = State,
        CompletedAt = CompletedAt,
        UpdatedAt = UpdatedAt,
        IsUnread = IsUnread,
        IsTransfer = IsTransfer,
        IsImport = IsImport,
        IsFolderOutput = IsFolderOutput,
        OutputPath = OutputPath
    };

    /// <summary>
    /// Ignored once the entry has finished, so a late report can't overwrite the final message. A
    /// total of 0 or less means indeterminate progress with percent 0. Otherwise the percent is
    /// clamped to 0..100: 30 of 120 gives 25, and 150 of 120 gives 100. A report with the same
    /// message and progress returns early and raises no event.
    /// </summary>
    public void Report(string message, double value = 0, double total = 0)
    {
        NotificationCenter.OnUI(() =>
        {
            if (!IsRunning) return;
            var indeterminate = total <= 0;
            var percent = indeterminate ? 0 : Math.Max(0, Math.Min(100, value / total * 100));
            if (Message == message && IsIndeterminate == indeterminate && Progress == percent) return;
            Message = message;
            IsIndeterminate = indeterminate;
            Progress = percent;
            Notify(nameof(Message), nameof(IsIndeterminate), nameof(Progress));
            NotificationCenter.Shared.ReportTransferProgress(this);
        });
    }

    internal void ReportTransferSpeed(long bytesPerSecond)
    {
        NotificationCenter.OnUI(() =>
        {
            if (!IsRunning) return;
            // Uses decimal units: 2,500,000 gives "2.50 MB/s", 2,500 gives "2 KB/s" by integer
            // division, and 999 gives "999 B/s".
            TransferSpeed = bytesPerSecond >= 1000000
                ? $"{bytesPerSecond / 1000000.0:0.00} MB/s"
                : bytesPerSecond >= 1000
                    ? $"{bytesPerSecond / 1000} KB/s"
                    : $"{bytesPerSecond} B/s";
            Notify(nameof(TransferSpeed), nameof(TransferSpeedVisibility));
        });
    }

    /// <summary>
    /// Only the first Finish on a running entry takes effect. All fields are set before DidComplete
    /// runs, so the stored record holds the final state.
    /// </summary>
    public void Finish(AppNotificationState state, string message, string actionTitle = "",
        Action action = null, Func<bool> canOpen = null)
    {
        NotificationCenter.OnUI(() =>
        {
            if (!IsRunning) return;
            State = state;
            CompletedAt = UpdatedAt = DateTime.UtcNow;
            Message = message;
            TransferSpeed = "";
            cancel = null;
            ActionTitle = actionTitle;
            this.action = action;
            this.canOpen = canOpen;
            IsUnread = true;
            // The cast makes a one-element array holding null, which WPF reads as every property
            // changed. A bare null would bind to the params array itself, and the foreach would
            // throw.
            Notify((string)null);
            NotificationCenter.Shared.DidComplete(this);
        });
    }
    internal void Update(string title, string message, string actionTitle, Action action,
        Func<bool> canOpen = null)
    {
        // The |= can only set the flag, so republishing the same title and message leaves a read
        // entry read.
        IsUnread |= Title != title || Message != message;
        Title = title;
        Message = message;
        ActionTitle = actionTitle;
        this.action = action;
        this.canOpen = canOpen;
        UpdatedAt = DateTime.UtcNow;
        Notify((string)null);
    }

    /// <summary>
    /// Returns true only when the flag really changed, so BeginViewing rewrites just those records.
    /// </summary>
    internal bool MarkRead()
    {
        if (!IsUnread) return false;
        IsUnread = false;
        UpdatedAt = DateTime.UtcNow;
        Notify(nameof(IsUnread));
        return true;
    }

    public void Cancel()
    {
        if (!IsRunning) return;
        cancel?.Invoke();
    }
    public void Open()
    {
        if (!CanOpen) return;
        action?.Invoke();
    }
    /// <summary>
    /// RelativeTime and CanOpen depend on the clock and on the canOpen check, and neither raises an
    /// event, so views refresh them through this call.
    /// </summary>
    internal void RefreshTime() => Notify(nameof(RelativeTime), nameof(CanOpen));

    private void Notify(params string[] names)
    {
        foreach (var name in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    public event PropertyChangedEventHandler PropertyChanged;
}

/// <summary>
/// A single shared list. Every insert here goes to index 0, so new entries come first, while loaded
/// records keep the store's order.
/// </summary>
public sealed class NotificationCenter : INotifyPropertyChanged
{
    public static NotificationCenter Shared { get; } = new();
    public ObservableCollection<AppNotification> Items { get; } = [];
    private readonly NotificationStore store = new();

    /// <summary>
    /// Runs on first use of Shared and reads the store synchronously. hasUnread is seeded before
    /// subscribing, so RefreshBadge raises only on a real change.
    /// </summary>
    private NotificationCenter()
    {
        foreach (var record in store.Load())
            Items.Add(new AppNotification(record));
        hasUnread = Items.Any(item => item.IsUnread);
        Items.CollectionChanged += (_, _) =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EmptyVisibility)));
            RefreshBadge();
            TransferProgressChanged?.Invoke();
        };
    }
    /// <summary>
    /// Only stored entries are written. Transfer events fire only for entries in Items, so a hidden
    /// transfer doesn't move overall progress. Completed or Failed also raises TransferFinished.
    /// </summary>
    internal void DidComplete(AppNotification item)
    {
        RefreshBadge();
        if (item.IsStored) store.Put(item.ToRecord());
        if (item.IsTransfer && Items.Contains(item))
        {
            TransferProgressChanged?.Invoke();
            if (item.State is AppNotificationState.Completed or AppNotificationState.Failed)
                TransferFinished?.Invoke();
        }
    }
    internal void ReportTransferProgress(AppNotification item)
    {
        if (item.IsTransfer && Items.Contains(item))
            TransferProgressChanged?.Invoke();
    }

    /// <summary>
    /// Runs the action inline on the dispatcher thread and queues it otherwise, so a caller on
    /// another thread returns before it runs. After shutdown has begun, the action is dropped.
    /// </summary>
    internal static void OnUI(Action action)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher.HasShutdownStarted) return;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// The insert is queued, so early reports may not find the entry in Items yet. With visible
    /// false, the entry is neither listed nor stored until ShowTransfer.
    /// </summary>
    public AppNotification Start(string title, Action cancel, string context = "", bool import = false,
        bool folderOutput = false, bool visible = true)
    {
        var item = new AppNotification(title, true, cancel)
        {
            Context = context,
            IsTransfer = true,
            IsImport = import,
            IsFolderOutput = folderOutput,
            IsStored = visible
        };
        if (visible) OnUI(() => Items.Insert(0, item));
        return item;
    }
    internal void ShowTransfer(AppNotification item)
    {
        if (!item.IsRunning || Items.Contains(item)) return;
        item.IsStored = true;
        Items.Insert(0, item);
    }
    /// <summary>
    /// running false makes the entry Completed at once. Update fills in its text and action, and
    /// DidComplete stores it.
    /// </summary>
    public void Publish(string title, string message, string actionTitle, Action action,
        Func<bool> canOpen = null)
    {
        OnUI(() =>
        {
            var item = new AppNotification(title, false) { IsStored = true };
            item.Update(title, message, actionTitle, action, canOpen);
            Items.Insert(0, item);
            DidComplete(item);
        });
    }

    /// <summary>
    /// The one update notice. Repeated SetUpdate calls edit it instead of adding copies.
    /// </summary>
    private AppNotification update;
    public void SetUpdate(bool available, string title, Action open)
    {
        OnUI(() =>
        {
            if (!available)
            {
                if (update != null) Items.Remove(update);
                update = null;
            }
            else
            {
                var message = Localizer.Localized("New_MelsaVel_update_available");
                if (update == null)
                {
                    update = new AppNotification(message, false) { IsUpdate = true };
                    Items.Insert(0, update);
                }
                // The localized heading becomes the title, and the caller's title becomes the
                // message.
                update.Update(message, title, Localizer.Localized("View_update"), open);
            }
            RefreshBadge();
        });
    }

    /// <summary>
    /// Only stored, finished entries whose flag changed are written here; running transfers are
    /// saved later by Finish.
    /// </summary>
    internal void BeginViewing()
    {
        foreach (var item in Items)
        {
            item.RefreshTime();
            if (item.MarkRead() && item.IsStored && !item.IsRunning)
                store.Put(item.ToRecord());
        }
        RefreshBadge();
    }

    public void ClearFinished()
    {
        var finished = Items.Where(item => !item.IsRunning).ToArray();
        foreach (var item in finished)
            Items.Remove(item);
        // The store gets the ids of stored entries in one call. The update field is cleared once
        // that entry is gone, so SetUpdate creates a new one.
        store.Remove(finished.Where(item => item.IsStored).Select(item => item.Id));
        if (update != null && !Items.Contains(update))
            update = null;
    }

    internal void FlushOnShutdown(TimeSpan timeout) => store.FlushOnShutdown(timeout);

    private bool hasUnread;
    private void RefreshBadge()
    {
        var unread = Items.Any(item => item.IsUnread);
        if (unread == hasUnread) return;
        hasUnread = unread;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BadgeVisibility)));
    }
    public Visibility BadgeVisibility => hasUnread ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EmptyVisibility => Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public event PropertyChangedEventHandler PropertyChanged;
    
    internal bool HasRunningTransfers => Items.Any(item => item.IsTransfer && item.IsRunning);
    /// <summary>
    /// Mean progress of running, determinate transfers, from 0 to 1, or null if there are none.
    /// Example: 25 and 75 give 0.5.
    /// </summary>
    internal double? TransferFraction
    {
        get
        {
            var items = Items.Where(item => item.IsTransfer && item.IsRunning && !item.IsIndeterminate).ToArray();
            return items.Length == 0 ? null : items.Average(item => item.Progress) / 100;
        }
    }
    internal event Action TransferProgressChanged;
    internal event Action TransferFinished;
}

/// <summary>
/// The stored JSON shape. Strings read back as null are mapped to empty by the restoring
/// constructor.
/// </summary>
internal sealed class NotificationRecord
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("context")]
    public string Context { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("action_title")]
    public string ActionTitle { get; set; }

    [JsonPropertyName("state")]
    public AppNotificationState State { get; set; }

    [JsonPropertyName("completed_at")]
    public DateTime CompletedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTime UpdatedAt { get; set; }

    [JsonPropertyName("unread")]
    public bool IsUnread { get; set; }

    [JsonPropertyName("transfer")]
    public bool IsTransfer { get; set; }

    [JsonPropertyName("import")]
    public bool IsImport { get; set; }

    [JsonPropertyName("folder_output")]
    public bool IsFolderOutput { get; set; }

    [JsonPropertyName("output_path")]
    public string OutputPath { get; set; }
}
