using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Windows.Components
{
    /// <summary>
    /// A window that shows the sources tree and lets ConnectionListMenu act on it: what the menu
    /// targets, what the tree shows, and the steps the menu hands back to the window.
    /// </summary>
    public interface IConnectionListMenuHost
    {
        /// <summary>The item the menu acts on, or null for the background.</summary>
        object ActionTarget { get; }

        /// <summary>The selected items an action covers; empty when only the target counts.</summary>
        IReadOnlyList<object> ActionItems { get; }

        /// <summary>The revision of the list the target was taken from.</summary>
        long ActionRevision { get; }

        IReadOnlyList<object> RootItems { get; }

        IReadOnlyList<object> DisplayedItems { get; }

        /// <summary>The source the tree shows alone, or null when it shows every source.</summary>
        string ShownSourceID { get; }

        void WillAddItemsTo(string sourceID);

        void ReloadConnectionList();

        void CreateConnection();

        void OnConnectionFormReload(object sender, EventArgs e);
    }
}
