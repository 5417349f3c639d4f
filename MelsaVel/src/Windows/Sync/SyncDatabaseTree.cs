using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Windows.Sync
{
	/// <summary>State shared by the source and target trees of the widget.</summary>
	internal class SyncDatabaseTree
	{
		/* ----- Injected callbacks ----- */

		public Action<string> Log { get; set; }       // (text) => transcript
		public Action Changed { get; set; }           // the shown content changed, so re-read it
		public Action Loaded { get; set; }

		/* ----- State ----- */

		public ObservableCollection<SyncTreeRow> Rows { get; } = new ObservableCollection<SyncTreeRow>();   // the shown rows
		private bool isEnabled = true;

		public bool IsEnabled
		{
			get
			{
				return isEnabled;
			}
			set
			{
				if (isEnabled != value)
				{
					isEnabled = value;
					RefreshCells();
				}
			}
		}

		public Connection Model { get; private set; }         // the connection this tree shows
		public SyncEngine? Engine { get; private set; }       // the engine that reads it
		public string Folder { get; private set; }            // the folder this tree shows, alternative to a model
		public bool IsListed { get; private set; }            // the databases or files were listed

		public List<SyncDatabaseNode> Databases { get; private set; } = new List<SyncDatabaseNode>();    // the databases the widget knows of, shown or not
		public List<SyncDatabaseNode> Shown { get; private set; } = new List<SyncDatabaseNode>();

		private Dictionary<string, long> sizes = new Dictionary<string, long>();
		private string filterKey = "";

		/// <summary>
		/// Every reset and Close advances this; an asynchronous read captures it at its start and
		/// drops its result when the number has moved on.
		/// </summary>
		public int Generation { get; private set; }           // advanced on a change of connection, so an earlier read is ignored
		private SyncMessageNode notice;                        // a message shown instead of databases
		private bool noticeGivesWay;                           // the message is hidden while databases are shown

		protected bool IsUpdatingRows { get; private set; }

		/// <summary>The label of a database, as the table plan keeps it.</summary>
		public string Label(SyncDatabaseNode database)
		{
			return SyncLabel.Database(database.Name, Model?.Name ?? "");
		}

		/* ----- Content ----- */

		/// <summary>Shows a database.</summary>
		public void Reset(Connection model, SyncEngine? engine)
		{
			Generation += 1;

			CloseConnections();
			Model = model;
			Engine = engine;
			Folder = null;
			Databases = new List<SyncDatabaseNode>();
			IsListed = false;
			sizes = new Dictionary<string, long>();
			notice = null;

			if (model != null && !engine.HasValue)
			{
				notice = new SyncMessageNode(Localizer.Localized("Sync_works_with_engines"));
			}

			DidReset();
			Refilter();
			Changed?.Invoke();
		}

		/// <summary>Shows the dump files of a folder.</summary>
		public void Reset(string folder)
		{
			Generation += 1;

			CloseConnections();
			Model = null;
			Engine = null;
			Folder = folder;
			Databases = new List<SyncDatabaseNode>();
			IsListed = false;
			sizes = new Dictionary<string, long>();
			notice = null;
			DidReset();

			ListFiles();
			Refilter();
			Changed?.Invoke();
		}

		/// <summary>
		/// Reads the folder again, to pick up the files written while the widget is open.
		/// </summary>
		/// <returns>whether anything changed</returns>
		public bool ReloadFiles()
		{
			if (Folder == null)
			{
				return false;
			}

			// The size stands for the dump's content; a node with no file counts as -1, so a file
			// that is replaced by one of the same name and another size is seen as a change.
			var previous = Databases.Select(node => (node.Name, node.File?.Size ?? -1L)).ToList();
			string noticeText = notice?.Text;

			ListFiles();

			var now = Databases.Select(node => (node.Name, node.File?.Size ?? -1L)).ToList();
			// The message text is compared as well, so a folder that becomes unreadable, or empty,
			// or readable again, reloads even when the list of names is unchanged.
			if (previous.SequenceEqual(now)
				&& noticeText == notice?.Text)
			{
				return false;
			}

			// The rows are refiltered on any difference, but Changed is raised only when the
			// subclass reports that the change matters to it.
			bool changed = FilesDidChange();
			Refilter();
			if (changed)
			{
				Changed?.Invoke();
			}
			return true;
		}

		/* ----- Listing files ----- */

		private void ListFiles()
		{
			string folder = Folder;
			if (folder == null)
			{
				return;
			}

			IsListed = true;

			List<SyncFolderFile> files = SyncDumpFile.Files(folder);
			if (files == null)
			{
				Databases = new List<SyncDatabaseNode>();
				notice = new SyncMessageNode(Localizer.Localized("Sync_folder_cant_be_read"));
				noticeGivesWay = false;
				return;
			}

			// An empty folder shows its message only when the tree shows folder files; an
			// unreadable folder shows its message whatever the tree shows.
			notice = files.Count == 0 && ShowsFolderFiles() ? new SyncMessageNode(Localizer.Localized("Sync_no_files")) : null;
			// The empty-folder message gives way to databases, while the unreadable-folder message
			// stays shown even when planned databases are listed.
			noticeGivesWay = true;

			// Databases already known, by name.
			var nodes = new Dictionary<string, SyncDatabaseNode>();
			foreach (SyncDatabaseNode node in Databases)
			{
				nodes[node.Name] = node;
			}

			// Nodes are kept by name, so their expansion, sizes and read relations survive a
			// reread; a name that appears twice in the known list keeps only the last node.
			Databases = files.Select(file =>
			{
				if (!nodes.TryGetValue(file.Name, out SyncDatabaseNode node))
				{
					return new SyncDatabaseNode(file.Name, false, file);
				}
				// A node whose dump changed is read again.
				if (node.File != file)
				{
					node.File = file;
					node.State = SyncLoadState.Idle;
					node.Relations = null;
					node.Note = null;
				}
				return node;
			}).ToList();
		}

		/// <summary>Shows the databases of the connection, in the order given.</summary>
		public void ShowDatabases(IEnumerable<string> names)
		{
			// Databases already known, by name.
			var nodes = new Dictionary<string, SyncDatabaseNode>();
			foreach (SyncDatabaseNode node in Databases)
			{
				nodes[node.Name] = node;
			}

			// The order of names given is kept; names that are no longer given drop their nodes.
			Databases = names.Select(name => nodes.TryGetValue(name, out SyncDatabaseNode node) ? node : new SyncDatabaseNode(name, false, null)).ToList();
			// A size that is already set is kept; only nodes that have none take one from the last
			// sizes read.
			foreach (SyncDatabaseNode node in Databases.Where(node => !node.EstimatedSize.HasValue))
			{
				node.EstimatedSize = sizes.TryGetValue(node.Name, out long size) ? size : (long?)null;
			}
			IsListed = true;
			Refilter();
		}

		/// <summary>Gives each database its size in the read, once it has one.</summary>
		public void ShowSizes(Dictionary<string, long> read)
		{
			sizes = read;
			// Dump-file nodes are left alone, since their size comes from the file and not from
			// the connection.
			foreach (SyncDatabaseNode node in Databases.Where(node => node.File == null))
			{
				node.EstimatedSize = read.TryGetValue(node.Name, out long size) ? size : (long?)null;
			}
			RefreshCells();
		}

		/// <summary>Forgets the sizes read of the databases named, in any case.</summary>
		public void ForgetSizes(IEnumerable<string> names)
		{
			// Names are matched ignoring case, so forgetting "Sales" also clears the sizes kept
			// for "SALES".
			var forgotten = new HashSet<string>(names.Select(name => name.ToLowerInvariant()));

			sizes = sizes
				.Where(pair => !forgotten.Contains(pair.Key.ToLowerInvariant()))
				.ToDictionary(pair => pair.Key, pair => pair.Value);
			foreach (SyncDatabaseNode node in Databases.Where(node => node.File == null && forgotten.Contains(node.Name.ToLowerInvariant())))
			{
				node.EstimatedSize = null;
				// Table sizes are emptied as well as the total size, so the tables of a forgotten
				// database show no stale numbers.
				node.TableSizes = new Dictionary<SyncObjectName, long>();
			}
			RefreshCells();
		}

		/// <summary>Shows the databases that contain the name typed.</summary>
		public void Filter(string key)
		{
			filterKey = key;
			Refilter();
		}

		/// <summary>Whether the target shows a database of this name.</summary>
		public bool Shows(string name)
		{
			// A planned node of the same name does not count, so only a database that really
			// exists in the target is reported.
			return Shown.Any(node => node.Name == name && !node.IsPlanned);
		}

		public void Close()
		{
			Generation += 1;
			CloseConnections();
		}

		/// <summary>Configures every row again.</summary>
		public void RefreshCells()
		{
			foreach (SyncTreeRow row in AllRows())
			{
				Configure(row, row.Item);
			}
		}

		/// <summary>The rows of the tree.</summary>
		protected IEnumerable<SyncTreeRow> AllRows()
		{
			// The stack is filled in reverse order, so rows come out depth first in the order they
			// are shown: the first root, then its children, then the next root.
			var stack = new Stack<SyncTreeRow>(Rows.Reverse());

			while (stack.Count > 0)
			{
				SyncTreeRow row = stack.Pop();
				yield return row;
				foreach (SyncTreeRow child in row.Children.Reverse())
				{
					stack.Push(child);
				}
			}
		}

		protected SyncTreeRow RowOf(object item)
		{
			return AllRows().FirstOrDefault(row => row.Item == item);
		}

		/* ----- Connecting ----- */

		/// <summary>Connects to a database, for the steps of a plan over the folder.</summary>
		public void Connect(string name, Action<SyncDatabase, string> completion)
		{
			Connection model = Model;
			if (model == null)
			{
				return;
			}

			int generation = Generation;
			// The cancel check handed to the connector compares the captured generation, so a
			// connect begun before a reset or Close can stop early.
			SyncMain.Then<(SyncDatabase, string)>(SyncConnector.ConnectAsync(model, name, false, false, () => Generation == generation),
			(result, error) =>
			{
				var (database, databaseError) = result;
				// A database that connects after a reset or Close belongs to nothing shown, so it
				// is shut down here and the completion never runs.
				if (generation != Generation)
				{
					database?.ShutDown();
					return;
				}
				completion(database, databaseError ?? "");
			});
		}

		/// <summary>
		/// Updates rows without turning the widget's own selection into a selection
		/// made with the pointer.
		/// </summary>
		public void UpdateRows(Action body)
		{
			// The earlier value is restored rather than false, so nested calls leave the flag set
			// until the outermost call ends.
			bool wasUpdating = IsUpdatingRows;
			IsUpdatingRows = true;
			try
			{
				body();
			}
			finally
			{
				IsUpdatingRows = wasUpdating;
			}
		}

		/* ----- Filters ----- */

		public void Refilter()
		{
			string key = filterKey.ToLowerInvariant();
			// A folder tree whose subclass does not show files lists only its planned databases.
			List<SyncDatabaseNode> listed = Folder == null || ShowsFolderFiles() ? Databases : new List<SyncDatabaseNode>();
			// Planned databases come first, then those already in sync, then the rest; within each
			// group the order of Databases is kept.
			List<SyncDatabaseNode> all = PlannedDatabases()
				.Concat(listed.Where(IsInSync))
				.Concat(listed.Where(node => !IsInSync(node)))
				.ToList();
			// The filter is a substring match that ignores case; an empty key shows everything.
			Shown = key.Length == 0 ? all : all.Where(node => node.Name.ToLowerInvariant().Contains(key)).ToList();

			// Rows are rebuilt inside UpdateRows, so selections that WPF raises while rows are
			// cleared and added are not taken for clicks.
			UpdateRows(ReloadData);
			DidReload();
		}

		/// <summary>Fills the ordered view with the rows.</summary>
		private void ReloadData()
		{
			Rows.Clear();
			// The message row always comes before the database rows.
			SyncMessageNode shownNotice = ShownNotice;
			if (shownNotice != null)
			{
				Rows.Add(MakeRow(shownNotice));
			}
			foreach (SyncDatabaseNode node in Shown)
			{
				Rows.Add(MakeRow(node));
			}
		}

		/* ----- Trees of databases ----- */

		/// <summary>Makes the tree of a database and of the objects it contains.</summary>
		protected SyncTreeRow MakeRow(object item)
		{
			var row = new SyncTreeRow(item, this);
			Configure(row, item);
			FillChildren(row);
			return row;
		}

		/// <summary>
		/// Fills a row with the rows of what it contains, that are filled in turn
		/// when they are expanded.
		/// </summary>
		protected void FillChildren(SyncTreeRow row)
		{
			row.Children.Clear();

			IEnumerable<object> children;
			if (row.Item is SyncDatabaseNode database)
			{
				children = database.Children;
			}
			else if (row.Item is SyncSchemaNode schema)
			{
				children = schema.Tables;
			}
			else
			{
				children = Array.Empty<object>();
			}

			foreach (object child in children)
			{
				row.Children.Add(MakeRow(child));
			}

			// A node that can expand gets a placeholder row, so it shows as expandable before it is filled.
			if (row.Children.Count == 0 && CanExpand(row.Item))
			{
				// The placeholder is an empty message row; it is replaced when FillChildren runs
				// again after the node is read.
				row.Children.Add(new SyncTreeRow(new SyncMessageNode(""), this));
			}
		}

		/// <summary>Shows a node that changed.</summary>
		public void ReloadItem(object item)
		{
			SyncTreeRow row = RowOf(item);
			if (row != null)
			{
				Configure(row, item);
				UpdateRows(() =>
				{
					FillChildren(row);
				});
			}
		}

		/// <summary>Expands a node.</summary>
		public void ExpandItem(object item)
		{
			SyncTreeRow row = RowOf(item);
			if (row != null && !row.IsExpanded)
			{
				row.IsExpanded = true;
			}
		}

		/// <summary>Collapses a node.</summary>
		public void CollapseItem(object item)
		{
			RowOf(item)?.SetExpanded(false);
		}

		public bool IsItemExpanded(object item)
		{
			return RowOf(item)?.IsExpanded ?? false;
		}

		public void RowExpansionChanged(SyncTreeRow row, bool expanded)
		{
			if (!expanded)
			{
				return;
			}

			// A row that cannot expand is collapsed again at once, so the expansion a click makes
			// does not stick.
			if (!CanExpand(row.Item))
			{
				row.SetExpanded(false);
				return;
			}

			WillExpand(row.Item);
			DidExpand(row.Item);
		}

		public void RowSelectionChanged(SyncTreeRow row, bool selected)
		{
			// Deselection is never passed on; only the row that becomes selected reaches
			// SelectionDidChange.
			if (IsUpdatingRows || !selected)
			{
				return;
			}

			if (selected)
			{
				// A disabled tree, or a node that cannot be picked, refuses the selection.
				if (!IsEnabled || !CanSelect(row.Item))
				{
					// The row is deselected before SelectionRefused runs, so the hook sees the
					// refusal already in place.
					row.SetSelected(false);
					SelectionRefused();
					return;
				}
			}

			SelectionDidChange(selected ? row.Item : null);
		}

		/* ----- Subclass hooks ----- */

		/// <summary>Reset, something is shown again.</summary>
		protected virtual void DidReset()
		{
		}

		/// <summary>Close the connections, the tree goes away or another connection is shown.</summary>
		public virtual void CloseConnections()
		{
		}

		/// <summary>The rows were filled again.</summary>
		protected virtual void DidReload()
		{
		}

		/// <summary>The databases of a plan, shown before the others.</summary>
		protected virtual List<SyncDatabaseNode> PlannedDatabases()
		{
			return new List<SyncDatabaseNode>();
		}

		/// <summary>Whether a database is already in order in the target it names.</summary>
		protected virtual bool IsInSync(SyncDatabaseNode database)
		{
			return false;
		}

		/// <summary>The tree shows the dump files of a folder.</summary>
		protected virtual bool ShowsFolderFiles()
		{
			return true;
		}

		/// <summary>The files of a folder read.</summary>
		protected virtual bool FilesDidChange()
		{
			return false;
		}

		/// <summary>The current look of a row.</summary>
		public virtual void Configure(SyncTreeRow row, object item)
		{
			if (item is SyncMessageNode message)
			{
				row.Show(message.Text, null, false, false, true, null, "", null, true, null, null, null);
			}
		}

		/// <summary>Which nodes expand on a click.</summary>
		public virtual bool CanExpand(object item)
		{
			return false;
		}

		/// <summary>Fill what is expanded, before it is shown.</summary>
		protected virtual void WillExpand(object item)
		{
		}

		/// <summary>React to a node expanding.</summary>
		protected virtual void DidExpand(object item)
		{
		}

		/// <summary>Which nodes can be selected.</summary>
		public virtual bool CanSelect(object item)
		{
			return false;
		}

		/// <summary>A node that cannot be picked was clicked.</summary>
		protected virtual void SelectionRefused()
		{
		}

		/// <summary>React to the selection changing.</summary>
		protected virtual void SelectionDidChange(object item)
		{
		}

		/* ----- The message ----- */

		/// <summary>The message, unless there are databases for it to give way to.</summary>
		private SyncMessageNode ShownNotice
		{
			get
			{
				if (notice == null)
				{
					return null;
				}
				// The message hides only when rows are actually shown after filtering; a filter
				// that matches nothing brings it back.
				if (Shown.Count > 0 && noticeGivesWay)
				{
					return null;
				}
				return notice;
			}
		}
	}
}
