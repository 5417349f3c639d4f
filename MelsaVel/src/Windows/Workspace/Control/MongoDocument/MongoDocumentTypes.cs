using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MelsaVel.Source.Windows.Workspace.Control.MongoDocument
{
    /// <summary>How a table tab shows MongoDB documents: the data grid, JSON cards or a tree.</summary>
    internal enum MongoDocumentMode
    {
        Data,
        Json,
        Tree
    }

    /// <summary>What a node of the document tree holds.</summary>
    internal enum MongoTreeKind
    {
        Root,
        Document,
        Object,
        Array,
        String,
        Number,
        Bool,
        Null,
        Default,
        Invalid
    }

    /// <summary>What preparing an edit of a document view found.</summary>
    internal enum MongoPrepareOutcome
    {
        /// <summary>The edit can be written.</summary>
        Valid,
        /// <summary>Nothing changed, so nothing is written.</summary>
        NoOp,
        /// <summary>The edited text is no document MongoDB can take.</summary>
        Invalid,
        /// <summary>The documents changed underneath the edit.</summary>
        Stale,
        /// <summary>The preparation was cancelled.</summary>
        Cancelled
    }

    /// <summary>Why a document view is asked to write its pending edits.</summary>
    internal enum MongoFlushReason
    {
        LostFocus,
        LeaveMode,
        ProjectionChange,
        Reload,
        SaveAll,
        CloseTab
    }

    /// <summary>A view of a table tab's MongoDB documents (JSON cards or tree) that may hold edits.</summary>
    internal interface IMongoDocumentView
    {
        FrameworkElement Element { get; }
        MongoEditSession Session { get; }
        bool HasDraft { get; }
        bool HasWarmCache { get; }
        Func<bool> CommitInProgress { get; set; }
        Func<long> CommitRevision { get; set; }
        Func<Task> FinishOtherEditors { get; set; }
        event EventHandler Applied;
        event EventHandler DraftChanged;
        Task SetProjectionAsync(MongoDocumentProjection projection, CancellationToken token);
        void BeginCapture();
        void ShowLoading();
        void ShowUnavailable();
        void Reset();
        void ReloadTheme();
        void FocusView();
        Task<MongoPreparedEdit> PrepareAsync();
        Task<bool> FlushAsync(MongoFlushReason reason);
        void Accepted();
        void CleanUp();
    }
}
