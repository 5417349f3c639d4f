using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using Newtonsoft.Json;
using MelsaVel.Source.Tokenizers;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Controller class for Custom Query Tab
    /// </summary>
    public class CustomQueryTab : TabItem
    {
        public event EventHandler OnOpenSplitRight;
        private int RemovalCleanupState;

        /// <summary>
        /// Binding to workspace to:<br />
        ///    - execute query editor<br />
        ///    - Fetch databases and tables list<br />
        /// </summary>
        public CustomQueryController Controller { get; }

        /// <summary>
        /// Negative sizes are clamped to zero before measuring. When the available width is finite,
        /// the returned width is the available width, so the tab fills the space it is given.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var safeSize = availableSize;
            if (safeSize.Width < 0)
                safeSize.Width = 0;
            if (safeSize.Height < 0)
                safeSize.Height = 0;

            var measured = base.MeasureOverride(safeSize);
            if (!double.IsInfinity(safeSize.Width))
                measured.Width = safeSize.Width;
            return new Size(Math.Max(measured.Width, 0), Math.Max(measured.Height, 0));
        }
        public string ID = Guid.NewGuid().ToString().ToUpper();
        public CustomQueryTab(DatabaseService database, int index)
        {
            SetResourceReference(StyleProperty, typeof(TabItem));
            Controller = new CustomQueryController(database, index);
            Controller.TitleUpdatedEvent += TitleUpdateHandler;
            Controller.OnOpenSplitRight += (o, e) =>
            {
                OnOpenSplitRight?.Invoke(this, e);
            };
            this.Content = Controller;

            RefreshHeader();
        }

        private void TitleUpdateHandler(object sender, EventArgs e)
        {
            RefreshHeader();
        }

        private void RefreshHeader()
        {
            var title = Controller.BuildSQLTabHeader();
            // An asterisk marks unsaved edits in the header, while the tooltip keeps the plain
            // title.
            this.Header = new TabHeader(Controller.IsQueryEdited() ? title + "*" : title)
            {
                ToolTip = title
            };
        }

        /// <summary>Sets the header text while keeping the current tooltip.</summary>
        public void SetEditedHeader(string header)
        {
            object tooltip = header;
            if (Header is TabHeader th)
                tooltip = th.ToolTip;

            this.Header = new TabHeader(header)
            {
                ToolTip = tooltip
            };
        }

        public string BuildTitle()
        {
            return Controller.BuildSQLTabTitle();
        }

        /// <summary>
        /// Release anything the controller or this tab holds that would otherwise keep the tab
        /// database alive after the tab is closed. Runs only once.
        /// </summary>
        internal void CleanUpForRemoval()
        {
            // Interlocked.Exchange makes sure only the first caller goes past this point, even
            // when calls run at the same time.
            if (Interlocked.Exchange(ref RemovalCleanupState, 1) != 0)
                return;

            Controller.TitleUpdatedEvent -= TitleUpdateHandler;
            Controller.CleanUpForRemoval();
            // Dropping the handlers and the content removes references that would otherwise keep
            // the controller and its database reachable.
            OnOpenSplitRight = null;
            Content = null;
        }
    }
}
