/*
 * Runs "execute all" for very large editor documents, and asks the close question for a saved
 * query whose file changed on disk. ExecuteLargeAll snapshots the document and builds the
 * execution input on a worker thread while reporting progress. It then re-checks that the editor
 * is unchanged, applies variables, scans for writes without WHERE and asks for safe-mode
 * confirmation before ExecuteLargeInput builds the queries and result tabs. A generation counter,
 * the shared LargeExecuteAllCancellation source and RemovalCleanupState let a newer run, an edit
 * or removal cleanup make an older run's progress and result be dropped. The close path repeats
 * its question while the file keeps changing, and a shared count of open questions defers other
 * editors' disk-change prompts until the last one closes.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Snowflake.Data.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using MelsaVel.Source.Chart;
using MelsaVel.Source.Drivers.MySQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.Workspace.Control;
using static MelsaVel.Source.Windows.Workspace.WorkspaceWindow;
using static MelsaVel.Source.Windows.Workspace.WorkspaceWindow.CustomQueryDataHandler;
namespace MelsaVel.Source.Windows.Workspace.Control;
#pragma warning disable CA1416, CS8618
public partial class CustomQuery : UserControl
{
	/// <summary>
	/// Starts on the UI thread and moves the heavy build to a worker with Task.Run. After each
	/// await it checks again that this run is still current and that the editor still shows the
	/// same unedited document.
	/// </summary>
	private async void ExecuteLargeAll()
	{
		// Checked before any preparation starts, and again after the build, because the connection
		// can drop while the document is being prepared.
		if (!EnsureConnectedForLargeExecution())
		{
			return;
		}
		TextEditor largeEditor = EditorController!.QueryEditor;
		TextDocument document = largeEditor.Document;
		// The snapshot is read off the UI thread, while expectedVersion lets the later checks
		// detect any edit made during preparation.
		ITextSourceVersion expectedVersion = document.Version;
		ITextSource snapshot = document.CreateSnapshot();
		SQLDriver? driver = DatabaseSv!.database?.Driver();
		LargeExecutionInputMode mode = LargeDocumentExecutionSource.ResolveMode(snapshot, driver, IsMongoShell);
		Connection connection = DatabaseSv.connection;
        // Read-only detection is requested only for the case where ValidateLargeSafeMode can skip
        // confirmation: safe mode on and AdvancedSafeMode equal to 1.
        bool computeReadOnly = connection.SafeMode != 0 && connection.AdvancedSafeMode == 1;
		// Bumping the generation makes the progress callbacks and currency checks of any earlier
		// run stop matching.
		long generation = Interlocked.Increment(ref LargeExecuteAllGeneration);
		CancellationTokenSource cancellation = new CancellationTokenSource();
		// Installs this run's source and cancels whatever source the previous run left in the
		// shared field, if any.
		CancelLargeExecuteAll(Interlocked.Exchange(ref LargeExecuteAllCancellation, cancellation));
		// Any edit, or a swap of the editor's document, cancels preparation, since the snapshot
		// would no longer match what the user sees.
		EventHandler<DocumentChangeEventArgs> contentChanged = delegate
		{
			CancelLargePreparation();
		};
		EventHandler documentChanged = delegate
		{
			CancelLargePreparation();
		};
		document.Changed += contentChanged;
		largeEditor.DocumentChanged += documentChanged;
		// The lease object identifies this run to the memory reclaimer; the same object turns the
		// active state off in the finally block.
		object memoryLease = new object();
		LargeDocumentMemoryReclaimer.SetLargeDocumentActive(memoryLease, isActive: true);
		string status = Localizer.Localized("Preparing_document_dots");
		LargeExecutionInput input;
		bool isCurrent;
		try
		{
			// Passing the token to Task.Run as well means a cancellation made before the worker
			// starts also ends the await with OperationCanceledException.
			input = await Task.Run(() => LargeDocumentExecutionSource.Build(snapshot, mode, driver, computeReadOnly, cancellation.Token, delegate(int percent)
			{
				ReportLargePreparationProgress(generation, cancellation, status, percent);
			}), cancellation.Token);
			isCurrent = IsCurrentLargeExecuteAll(generation, cancellation);
		}
		catch (OperationCanceledException)
		{
			// Cancellation comes from a newer run, an edit or removal, each of which handles the
			// status text itself, so nothing is shown here.
			return;
		}
		catch (Exception e)
		{
			// Only the current run reports failures; the one known oversize key is localized and
			// any other message is shown as thrown.
			if (IsCurrentLargeExecuteAll(generation, cancellation))
			{
				Alert.ShowInMain(e.Message == "Run_all_content_too_large_for_single_batch" ? Localizer.Localized(e.Message) : e.Message, Localizer.Localized("Error"), new AlertOption(Window.GetWindow(this)));
			}
			return;
		}
		finally
		{
			// Unsubscribing in finally stops a later edit from cancelling some other run through
			// this closure.
			document.Changed -= contentChanged;
			largeEditor.DocumentChanged -= documentChanged;
			// Clears the shared field only if it still holds this run's source, so a newer run's
			// source stays in place; the result also decides whether this run may reset the status
			// text.
			bool isCurrentPreparation = Interlocked.CompareExchange(ref LargeExecuteAllCancellation, null, cancellation) == cancellation;
			// Disposal takes the same lock as CancelLargeExecuteAll, so a Cancel from another
			// thread never runs at the same time as Dispose.
			lock (cancellation)
			{
				cancellation.Dispose();
			}
			LargeDocumentMemoryReclaimer.TransitionLargeDocument(memoryLease, isActive: false, 0);
			// Replaces the progress text with the normal editor status unless the control is being
			// removed.
			if (isCurrentPreparation && Volatile.Read(ref RemovalCleanupState) == 0)
			{
				UpdateEditorStatusText();
			}
		}
		// A successful build is still dropped if it was superseded, the editor is blocked, or the
		// document was swapped or edited.
		if (!isCurrent || IsEditorInteractionBlocked || !ReferenceEquals(largeEditor.Document, document) || !ReferenceEquals(document.Version, expectedVersion))
		{
			largeEditor.Focus();
			return;
		}
		// ErrorKey is a localization key produced by the build.
		if (input.ErrorKey != null)
		{
			Alert.ShowInMain(Localizer.Localized(input.ErrorKey), Localizer.Localized("Error"), new AlertOption(Window.GetWindow(this)));
			largeEditor.Focus();
		}
		else if (!EnsureConnectedForLargeExecution() || !ApplyLargeVariables(input) || (input.Mode == LargeExecutionInputMode.Whole && string.IsNullOrWhiteSpace(input.WholeText)) || (input.Mode != LargeExecutionInputMode.Whole && input.Statements.All(statement => string.IsNullOrWhiteSpace(statement.Text))))
		{
			// Nothing runs when the connection dropped, the variables dialog was cancelled, or all
			// text is blank; focus simply returns to the editor.
			largeEditor.Focus();
		}
		else
		{
			// The scan for writes without WHERE is awaited before the safe-mode dialog, which
			// lists what it flagged.
			if (ValidateLargeSafeMode(input, await FindLargeWritesWithoutWhere(input)))
			{
				// The await above yields to the UI, so removal, the generation and the document
				// are checked once more before anything executes.
				if (Volatile.Read(ref RemovalCleanupState) != 0 || generation != Volatile.Read(ref LargeExecuteAllGeneration) || IsEditorInteractionBlocked || !ReferenceEquals(largeEditor.Document, document) || !ReferenceEquals(document.Version, expectedVersion))
				{
					return;
				}
				ExecuteLargeInput(input);
			}
			largeEditor.Focus();
		}
	}
	/// <summary>
	/// Called from the worker thread; the update is posted at Background priority and skipped
	/// entirely once the dispatcher is shutting down.
	/// </summary>
	private void ReportLargePreparationProgress(long generation, CancellationTokenSource cancellation, string status, int percent)
	{
		if (!Dispatcher.HasShutdownStarted)
		{
			Dispatcher.BeginInvoke((Action)delegate
			{
				// A queued update from a stale run is dropped so it cannot overwrite the status of
				// a newer run.
				if (generation != Volatile.Read(ref LargeExecuteAllGeneration) || !ReferenceEquals(Volatile.Read(ref LargeExecuteAllCancellation), cancellation) || Volatile.Read(ref RemovalCleanupState) != 0)
				{
					return;
				}
				// The percent is clamped to 0–100, so 130 shows as 100% and -5 as 0%.
				CaretPostionTb.Text = $"{status} {Math.Max(0, Math.Min(100, percent))}%";
			}, DispatcherPriority.Background);
		}
	}

	/// <summary>
	/// Current means no removal cleanup, the same generation, the same source still in the shared
	/// field, and no cancellation requested on it.
	/// </summary>
	private bool IsCurrentLargeExecuteAll(long generation, CancellationTokenSource cancellation)
	{
		if (Volatile.Read(ref RemovalCleanupState) == 0 && generation == Volatile.Read(ref LargeExecuteAllGeneration) && ReferenceEquals(Volatile.Read(ref LargeExecuteAllCancellation), cancellation))
		{
			return !cancellation.IsCancellationRequested;
		}
		return false;
	}

	/// <summary>
	/// Locks on the source itself to pair with the disposal lock; a source that was already
	/// disposed throws ObjectDisposedException on Cancel, which is ignored.
	/// </summary>
	private static void CancelLargeExecuteAll(CancellationTokenSource? cancellation)
	{
		if (cancellation == null)
		{
			return;
		}
		lock (cancellation)
		{
			try
			{
				cancellation.Cancel();
			}
			catch (ObjectDisposedException)
			{
			}
		}
	}

	/// <summary>
	/// Raised by document edits. Exchanging the field with null means only one caller takes and
	/// cancels the source. The generation bump makes later checks by the running preparation fail,
	/// and the status text is reset because progress text was showing.
	/// </summary>
	private void CancelLargePreparation()
	{
		CancellationTokenSource? cancellation = Interlocked.Exchange(ref LargeExecuteAllCancellation, null);
		if (cancellation != null)
		{
			Interlocked.Increment(ref LargeExecuteAllGeneration);
			CancelLargeExecuteAll(cancellation);
			if (Volatile.Read(ref RemovalCleanupState) == 0)
			{
				UpdateEditorStatusText();
			}
		}
	}

	/// <summary>
	/// Returns false after requesting the disconnected warning and the reconnect dialog on the
	/// owning WorkspaceWindow, if the control sits in one.
	/// </summary>
	private bool EnsureConnectedForLargeExecution()
	{
		if (!DatabaseSv!.IsDisconnected)
		{
			return true;
		}
		AppDelegate.ShouldShowDisconnectedWarning = true;
		(Window.GetWindow(this) as WorkspaceWindow)?.ShowReconnectDialog();
		return false;
	}

	/// <summary>
	/// Returns false when variable replacement is abandoned, so the caller runs nothing; it returns
	/// true with the input unchanged when query parameters are disabled or no variables are found.
	/// </summary>
	private bool ApplyLargeVariables(LargeExecutionInput input)
	{
		if (!AppDelegate.AppSetting.EnableQueryParams)
		{
			return true;
		}
		if (input.Mode == LargeExecutionInputMode.Whole)
		{
			string query = input.WholeText ?? string.Empty;
			// A null result means replacement was abandoned, which stops the run.
			string? replacedQuery = CheckAndReplaceVariables(query);
			if (replacedQuery == null)
			{
				return false;
			}
			input.WholeText = replacedQuery;
			// The exact source map is kept only if replacement changed nothing, so positions in
			// the text still line up with the editor.
			input.WholeTextHasExactSourceMap = ReferenceEquals(query, replacedQuery) || string.Equals(query, replacedQuery, StringComparison.Ordinal);
			return true;
		}
		// Variables from all statements are gathered into one list for a single dialog, while each
		// statement keeps its own list for replacement.
		List<SQLVariable> sqlVariables = new List<SQLVariable>();
		List<(LargeSourceStatement Statement, List<SQLVariable> Variables)> statements = new List<(LargeSourceStatement, List<SQLVariable>)>();
		bool searchVariableInString = AppDelegate.AppSetting.EnableSearchVariableInString;
		foreach (LargeSourceStatement statement in input.Statements)
		{
			List<SQLVariable> statementVariables = new MelsaVel.Source.Tokenizers.QueryParamsTokenizer(statement.Text, searchVariableInString).GetVariables();
			if (statementVariables.Count != 0)
			{
				statements.Add((statement, statementVariables));
				sqlVariables.AddRange(statementVariables);
			}
		}
		if (sqlVariables.Count == 0)
		{
			return true;
		}
		VariablesWindow variablesWindow = new VariablesWindow(sqlVariables)
		{
			Owner = Window.GetWindow(this),
			WindowStartupLocation = WindowStartupLocation.CenterOwner
		};
		if (!variablesWindow.GetVariableValues())
		{
			return false;
		}
		foreach (var (statement, statementVariables) in statements)
		{
			string source = statement.Text;
			// Replaces from the last variable to the first so earlier Start offsets stay valid:
			// with variables at 5 (length 3) and 20 (length 4), replacing at 20 first leaves
			// offset 5 untouched.
			for (int i = statementVariables.Count - 1; i >= 0; i--)
			{
				SQLVariable variable = statementVariables[i];
				source = MelsaVel.Source.Utils.StringUtils.Replace(source, variable.Start, variable.Length, variable.Value);
			}
			statement.Text = source;
			// The replaced text no longer matches the editor, so the source map is marked inexact.
			statement.HasExactSourceMap = false;
		}
		return true;
	}

	/// <summary>
	/// Returns an empty list when the check does not apply or throws, so a failing scan never
	/// blocks execution; in Whole mode the full text is scanned as one entry.
	/// </summary>
	private async Task<List<NoWhereWarning.Flagged>> FindLargeWritesWithoutWhere(LargeExecutionInput input)
	{
		if (!NoWhereWarning.Applies(DatabaseSv))
		{
			return new List<NoWhereWarning.Flagged>();
		}
		SQLDriver? driver = DatabaseSv!.database?.Driver();
		List<string> statements = ((input.Mode == LargeExecutionInputMode.Whole) ? new List<string> { input.WholeText ?? string.Empty } : input.Statements.Select((LargeSourceStatement statement) => statement.Text).ToList());
		try
		{
			return await Task.Run(() => NoWhereWarning.Check(statements, driver));
		}
		catch (Exception)
		{
			return new List<NoWhereWarning.Flagged>();
		}
	}

	/// <summary>
	/// SafeMode 0 asks only when writes without WHERE were flagged. Modes 1 and 2 show the
	/// confirmation window unless AdvancedSafeMode is 1, every statement reads and nothing was
	/// flagged. Mode 2 also requires the database password. Any other value shows an error and
	/// returns false.
	/// </summary>
	private bool ValidateLargeSafeMode(LargeExecutionInput input, List<NoWhereWarning.Flagged> flagged)
	{
		Connection connection = DatabaseSv!.connection;
		Window window = Window.GetWindow(this);
		switch (connection.SafeMode)
		{
		case 0:
			if (flagged.Count != 0)
			{
				return NoWhereWarning.Ask(flagged, input.Preview, "Run", connection, window);
			}
			return true;
		case 1:
		case 2:
		{
			if (connection.AdvancedSafeMode == 1 && input.AllStatementsRead && flagged.Count == 0)
			{
				return true;
			}
			SafeModeConfirmWindow safeModeConfirmWindow = new SafeModeConfirmWindow(connection, input.Preview)
			{
				Owner = window
			};
			NoWhereWarning.PointOut(flagged, safeModeConfirmWindow);
			if (safeModeConfirmWindow.ShowValidation())
			{
				// In mode 2 the typed password must equal the connection's database password; a
				// mismatch shows an error and blocks the run.
				if (connection.SafeMode == 2 && connection.DatabasePassword != safeModeConfirmWindow.DatabasePasswordBox.Password)
				{
					if (connection.SafeMode == 2)
					{
						Alert.ShowInMain(Localizer.Localized("Incorrect_password"), Localizer.Localized("Error"), new AlertOption(window));
					}
					return false;
				}
				return true;
			}
			return false;
		}
		default:
			Alert.ShowInMain(Localizer.Localized("Invalid_safe_mode"), Localizer.Localized("Error"), new AlertOption(window));
			return false;
		}
	}

	/// <summary>
	/// Each run gets a new executor. In Whole mode the text is split here with source offset 0,
	/// because the whole text starts at the document start.
	/// </summary>
	private void ExecuteLargeInput(LargeExecutionInput input)
	{
		Executor = new QueryExecutor();
		EditorController!.SqlFolding?.ClearErrorHighlight();
		List<AutoLimitQuery> queries;
		if (input.Mode == LargeExecutionInputMode.Whole)
		{
			string query = input.WholeText ?? string.Empty;
			List<string> statements = SplitQueriesForExecuting(query);
			queries = UpdateQueries(statements, query, 0, input.WholeTextHasExactSourceMap);
		}
		else
		{
			queries = UpdateQueriesForLargeDocument(input.Statements);
		}
		// After the queries are built, the input no longer holds the statement list or the whole
		// text.
		input.Statements.Clear();
		input.WholeText = null;
		MySqlCallRun = PrepareSingleMySqlCall(queries, DatabaseSv!.database?.Driver());
		string firstFinalQuery = ((queries.Count > 0) ? queries[0].FinalQuery : string.Empty);
		// The chart probe is at most the first 4096 characters of the first query; an empty query
		// list gives an empty probe.
		string chartProbe = ((firstFinalQuery.Length > 4096) ? firstFinalQuery.Substring(0, 4096) : firstFinalQuery);
		PresentLargeQueryExecution(queries, chartProbe);
	}
	/// <summary>
	/// Returns an empty list when no database service is set. Mongo shell statements get no row
	/// limit, and SourceSnapshot is set only when the statement text still maps exactly to the
	/// editor.
	/// </summary>
	private List<AutoLimitQuery> UpdateQueriesForLargeDocument(List<LargeSourceStatement> statements)
	{
		List<AutoLimitQuery> autoLimitQueries = new List<AutoLimitQuery>();
		if (DatabaseSv != null)
		{
			int limitQueryRowsReturned = DatabaseSv.connection.LimitQueryRowsReturned;
			foreach (LargeSourceStatement statement in statements)
			{
				AutoLimitQuery query = (IsMongoShell ? new AutoLimitQuery(statement.Text) : DatabaseHelper.GetQueryWithLimit(statement.Text, limitQueryRowsReturned, DatabaseSv));
				query.SourceOffset = statement.Offset;
				query.SourceSnapshot = (statement.HasExactSourceMap ? statement.Text : null);
				query.Syntax = CurrentQuerySyntax;
				autoLimitQueries.Add(query);
			}
		}
		return autoLimitQueries;
	}

	/// <summary>
	/// Options from the selected tab, such as cached column layout, carry over when that tab has
	/// columns. More than 100 queries share one streaming tab, several queries with
	/// DisableSplitQueryResult go to one list tab, and otherwise each query gets its own tab.
	/// </summary>
	private void PresentLargeQueryExecution(List<AutoLimitQuery> autoLimitQueries, string chartProbe)
	{
		object? selectedTab = tabControl.SelectedItem;
		Dictionary<string, object> resultOfCurrentTab = new Dictionary<string, object>();
		if (selectedTab != null && selectedTab is QueryResultTab queryResultTab && queryResultTab.ResultController.TableData.ColumnCount > 0)
		{
			resultOfCurrentTab = queryResultTab.ResultController.BuildOptions();
		}
		RemoveResultTabs(false);
		NumberOfExecutingQueries = autoLimitQueries.Count;
		TrackQueryRun(autoLimitQueries.Count);
		NumberOfExecutedQueries = 0;
		ApplyExecuteButtonMode();
		int index = 0;
		if (autoLimitQueries.Count > 100)
		{
			// The combined tab gets index 1.
			index++;
			QueryResultTab largeResultTab = new QueryResultTab(DatabaseSv!, Executor);
			tabControl.Items.Add(largeResultTab);
			// The combined tab is selected but its header starts collapsed; the visibility pass
			// below reveals it only when other items remain.
			largeResultTab.Visibility = Visibility.Collapsed;
			largeResultTab.IsSelected = true;
			SetupLargeResultController(largeResultTab.ResultController, index, resultOfCurrentTab, autoLimitQueries, chartProbe);
		}
		else if (autoLimitQueries.Count > 1 && AppDelegate.AppSetting.DisableSplitQueryResult)
		{
			QueryResultListTab queryResultListTab = new QueryResultListTab();
			foreach (AutoLimitQuery autoLimitQuery in autoLimitQueries)
			{
				index++;
				QueryResultTreeItem queryResultTreeItem = new QueryResultTreeItem(DatabaseSv!);
				queryResultListTab.ResultList.ResultSource.Add(queryResultTreeItem);
				queryResultTreeItem.EditorController.SetText(MelsaVel.Source.Utils.StringExtension.ReplaceLineBreak(DatabaseHelper.RemoveComment(autoLimitQuery.FinalQuery), " ").Trim());
				queryResultTreeItem.ResultController.QueryIndex = index;
				queryResultTreeItem.ResultController.PinButton.Visibility = Visibility.Collapsed;
				SetupResultController(queryResultTreeItem.ResultController, index, resultOfCurrentTab, new List<AutoLimitQuery> { autoLimitQuery }, true);
			}
			queryResultListTab.ResultList.ResultCount.Content = $"{autoLimitQueries.Count} Results";
			queryResultListTab.IsSelected = true;
			queryResultListTab.ItemHeader.Title.Text = "Query 1";
			queryResultListTab.ResultList.ResultTreeView.Items.Refresh();
			queryResultListTab.ResultList.ExportAllButton.Click += ExportAllResults;
			tabControl.Items.Add(queryResultListTab);
		}
		else
		{
			foreach (AutoLimitQuery singleQuery in autoLimitQueries)
			{
				index++;
				QueryResultTab resultTab = new QueryResultTab(DatabaseSv!, Executor);
				tabControl.Items.Add(resultTab);
				resultTab.IsSelected = true;
				resultTab.ItemHeader.Title.Text = $"Query {index}";
				SetupResultController(resultTab.ResultController, index, resultOfCurrentTab, new List<AutoLimitQuery> { singleQuery }, true);
			}
		}
		// Headers are shown only when the control holds more than one item, so a single result tab
		// appears without a tab strip.
		Visibility visibility = ((tabControl.Items.Count > 1) ? Visibility.Visible : Visibility.Collapsed);
		foreach (object item in tabControl.Items)
		{
			if (item is TabItem tabItem)
			{
				tabItem.Visibility = visibility;
			}
		}
		SaveQueryToHistory();
		this.CustomQueryEvent?.Invoke(chartProbe.Trim(), null);
		UpdateTabStyle();
	}

	/// <summary>
	/// Restores the cached column sizes and positions when the options carry them. QueryIndex is
	/// the query count above 200 and the given index otherwise, so 150 queries give 1 and 250 give
	/// 250.
	/// </summary>
	private void SetupLargeResultController(ResultController controller, int index, Dictionary<string, object> options, List<AutoLimitQuery> queries, string chartProbe)
	{
		Dictionary<string, DataGridLength> columnSizes = new Dictionary<string, DataGridLength>();
		Dictionary<string, int> columnPositions = new Dictionary<string, int>();
		if (options.ContainsKey("columnSize") && options["columnSize"] is Dictionary<string, DataGridLength> cachedSizes)
		{
			columnSizes = cachedSizes;
		}
		if (options.ContainsKey("columnPosition") && options["columnPosition"] is Dictionary<string, int> cachedPositions)
		{
			columnPositions = cachedPositions;
		}
		if (queries.Count > 200)
		{
			controller.QueryIndex = queries.Count;
		}
		else
		{
			controller.QueryIndex = index;
		}
		string queryText = chartProbe;
		Dictionary<string, object> chartInfo = new Dictionary<string, object>();
		string commentPrefix = (IsMongoShell ? "//" : "--");
		// Longer prefixes come first, so a "melsavel" chart comment is not taken for the plain
		// form. The first prefix that yields chart info wins and switches to result view 2.
		foreach (string chartPrefix in new List<string>
		{
			commentPrefix + " melsavel barchart",
			commentPrefix + " melsavel linechart",
			commentPrefix + " melsavel piechart",
			commentPrefix + " melsavel chart",
			commentPrefix + " barchart",
			commentPrefix + " linechart",
			commentPrefix + " piechart",
			commentPrefix + " chart"
		})
		{
			// The probe is trimmed and lower-cased, so prefix matching ignores case and leading
			// whitespace.
			if (!queryText.Trim().ToLower().StartsWith(chartPrefix))
			{
				continue;
			}
			// An empty result lets the loop go on to the next, shorter prefix instead of stopping.
			chartInfo = DatabaseHelper.GetChartInfo(queryText, chartPrefix);
			if (chartInfo.Count > 0)
			{
				if (chartInfo.ContainsKey("ChartStyle"))
				{
					object chartStyleValue = chartInfo["ChartStyle"];
					if (chartStyleValue is TPChartStyle chartStyle)
					{
						if (options.ContainsKey("ChartStyle"))
						{
							options["ChartStyle"] = chartStyle;
						}
						else
						{
							options.Add("ChartStyle", chartStyle);
						}
					}
				}
				if (chartInfo.ContainsKey("ChartYColumns") && chartInfo["ChartYColumns"] is List<string> yColumns)
				{
					if (options.ContainsKey("ChartYColumns"))
					{
						options["ChartYColumns"] = yColumns;
					}
					else
					{
						options.Add("ChartYColumns", yColumns);
					}
				}
				if (chartInfo.ContainsKey("ChartXColumn") && chartInfo["ChartXColumn"] is string xColumn)
				{
					if (options.ContainsKey("ChartXColumn"))
					{
						options["ChartXColumn"] = xColumn;
					}
					else
					{
						options.Add("ChartXColumn", xColumn);
					}
				}
				if (options.ContainsKey("ResultTab"))
				{
					options["ResultTab"] = 2;
					break;
				}
				options.Add("ResultTab", 2);
				break;
			}
		}
		// All handlers are attached and options applied before the queries are set and streaming
		// starts.
		controller.OnResultError += OnQueryResultError;
		controller.Executor = Executor;
		controller.IsExecutorLoaded = true;
		controller.TableData.CachedColumnSize = columnSizes;
		controller.TableData.CachedColumnPosition = columnPositions;
		controller.Queried += QueriedHandler;
		TableContentV4 resultTable = controller.TableData;
		resultTable.RowChanged += delegate(List<RowInterface> rows, List<ColumnInterface> columns, RowType type, SQLItem item)
		{
			ResultRowsChanged(resultTable, rows, columns, type, item);
		};
		controller.TableData.RowDataChanged += RowDataChanged;
		controller.TableData.OpenForeignKeyEvent += OpenForeignKeyEvent;
		controller.TableData.SelectedItemClosed += SelectedItemClosed;
		controller.TableData.ContentRowsChanged += ContentRowsChanged;
		controller.TableData.ValidateActionControls += ValidateActionControls;
		controller.TableData.BuildTitle += BuildTitle;
		controller.TableData.CustomQuerySave += CustomQuerySave;
		controller.TableData.OpenRowDetailHandler += OpenRowDetailHandler;
		controller.ApplyOptions(options);
		controller.SetQueries(queries);
		controller.StartStreamingData();
		controller.GetQueryResultCount = GetQueryResultCount;
		controller.ExportAllResultsRequested += ExportAllResults;
	}

	/// <summary>
	/// Returns true, allowing the close, unless the question is asked and cancelled. It asks only
	/// when auto-save of favorites is on, the query is saved, not history, and edited, the control
	/// is not being removed, and the file changed on disk or another editor is saving it. Inside a
	/// close scope, the scope decides through Confirm.
	/// </summary>
	private bool ConfirmSavedQueryCloseSave()
	{
		if (!AppDelegate.AppSetting.DisableAutoSaveFavorites)
		{
			Query query = EditedQuery;
			if (query != null && !query.IsHistory && IsQueryEdited() && Volatile.Read(ref RemovalCleanupState) == 0 && (IsChangedOnDiskSinceLoad(query.FilePath) || OtherEditorsSavingFile(query.FilePath).Count > 0))
			{
				if (EditorCloseScope.Current != null)
				{
					return EditorCloseScope.Current.Confirm(this, () => AskSavedQueryCloseQuestion(query));
				}
				return AskSavedQueryCloseQuestion(query);
			}
		}
		return true;
	}

	/// <summary>
	/// Returns false when no version was recorded, the file is missing, or reading its info fails;
	/// otherwise compares the recorded stamp with the file.
	/// </summary>
	private bool IsChangedOnDiskSinceLoad(string path)
	{
		if (!LastKnownDiskVersion.HasValue)
		{
			return false;
		}
		FileVersionStamp value = LastKnownDiskVersion.GetValueOrDefault();
		try
		{
			FileInfo fileInfo = new FileInfo(path);
			fileInfo.Refresh();
			if (!fileInfo.Exists)
			{
				return false;
			}
		}
		catch (IOException)
		{
			return false;
		}
		catch (UnauthorizedAccessException)
		{
			return false;
		}
		return !IsCurrentDiskVersion(path, value);
	}

	/// <summary>
	/// While any close question is open, queues this editor once for a later disk-change prompt and
	/// returns true; ShowSavedQueryCloseQuestion flushes the queue when the last question closes.
	/// </summary>
	private bool WaitForSavedQueryCloseQuestion()
	{
		if (savedQueryCloseQuestionsOpen == 0)
		{
			return false;
		}
		List<CustomQuery> list = diskChangePromptsWaiting ?? (diskChangePromptsWaiting = new List<CustomQuery>());
		if (!list.Contains(this))
		{
			list.Add(this);
		}
		return true;
	}

	/// <summary>
	/// Repeats the question while a Yes answer came after the file changed again. Yes allows the
	/// close as is, No discards the edits and allows it, and any other answer cancels the close.
	/// </summary>
	private bool AskSavedQueryCloseQuestion(Query query)
	{
		bool changedWhileOpen;
		MessageBoxResult messageBoxResult;
		do
		{
			messageBoxResult = ShowSavedQueryCloseQuestion(query, out changedWhileOpen);
		}
		while (changedWhileOpen);
		switch (messageBoxResult)
		{
		case MessageBoxResult.Yes:
			return true;
		case MessageBoxResult.No:
			DiscardQueryChangesForClose();
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// The disk stamp and the editors saving at the start are captured before the dialog, so a
	/// change made while it is open can be detected.
	/// </summary>
	private MessageBoxResult ShowSavedQueryCloseQuestion(Query query, out bool changedWhileOpen)
	{
		FileVersionStamp? shownVersion = TryCaptureDiskVersion(query.FilePath);
		List<CustomQuery> savingAtStart = OtherEditorsSavingFile(query.FilePath);
		MessageBoxResult messageBoxResult = MessageBoxResult.Cancel;
		changedWhileOpen = false;
		savedQueryCloseQuestionsOpen++;
		try
		{
			messageBoxResult = Alert.Show(string.Format(Localizer.Localized("Saved_query_changed_on_disk_on_close"), Path.GetFileNameWithoutExtension(query.FilePath)) + "\n\n" + Localizer.Localized("Saved_query_changed_on_disk_on_close_detail"), Localizer.Localized("Unsaved_changes"), new AlertOption(Window.GetWindow(this), null, MessageBoxButton.YesNoCancel, Localizer.Localized("Cancel"), 0.0, Localizer.Localized("Override"), 130.0, Localizer.Localized("Discard_and_Close"), 190.0, new Thickness(0.0, 0.0, 145.0, 0.0), null, true, false, 600.0, true));
		}
		finally
		{
			// Only a Yes answer is checked for changes; a No or an unchanged Yes also clears the
			// pending disk-change flag and this editor's queued prompt.
			changedWhileOpen = messageBoxResult == MessageBoxResult.Yes && ChangedWhileQuestionOpen(query.FilePath, shownVersion, savingAtStart);
			if (messageBoxResult == MessageBoxResult.No || (messageBoxResult == MessageBoxResult.Yes && !changedWhileOpen))
			{
				DiskChangePending = false;
				diskChangePromptsWaiting?.Remove(this);
			}
			// The counter drops even if the dialog throws; when the last question closes, every
			// queued editor schedules its disk-change prompt.
			savedQueryCloseQuestionsOpen--;
			if (savedQueryCloseQuestionsOpen == 0 && diskChangePromptsWaiting is var list && list != null)
			{
				diskChangePromptsWaiting = null;
				foreach (CustomQuery item in list)
				{
					item.ScheduleDiskChangePrompt();
				}
			}
		}
		return messageBoxResult;
	}

	/// <summary>
	/// True if another editor is saving now; false if no stamp was taken at the start or the disk
	/// still matches it; true if the file can no longer be stamped. Otherwise the change counts
	/// only when its stamp matches no editor that was saving at the start, so a save already under
	/// way is not reported.
	/// </summary>
	private bool ChangedWhileQuestionOpen(string path, FileVersionStamp? shownVersion, List<CustomQuery> savingAtStart)
	{
		if (OtherEditorsSavingFile(path).Count > 0)
		{
			return true;
		}
		if (!shownVersion.HasValue)
		{
			return false;
		}
		FileVersionStamp value = shownVersion.GetValueOrDefault();
		if (IsCurrentDiskVersion(path, value))
		{
			return false;
		}
		FileVersionStamp? fileVersionStamp = TryCaptureDiskVersion(path);
		if (!fileVersionStamp.HasValue)
		{
			return true;
		}
		FileVersionStamp current = fileVersionStamp.GetValueOrDefault();
		return !savingAtStart.Exists((CustomQuery editor) => editor.LastKnownDiskVersion.HasValue && editor.LastKnownDiskVersion.GetValueOrDefault().Equals(current));
	}
}
