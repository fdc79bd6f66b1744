/*
 * Drives the SQL administration window: the editor text, the run state and result grid, a sidebar
 * of table and view names, and a structure pane for one selected object. ExecuteAsync copies
 * SqlText and hands it to the database on a worker thread. ApplyResult then routes the outcome
 * into StatusText, MessagesText, Results and the result tab index. LoadCatalogAsync fills
 * TableNames and ViewNames; those two lists decide whether SelectedStructureObject counts as a
 * view or a table, and that in turn gates the index and view commands. Schema changes run
 * synchronously through Confirm and ApplySchemaChange, which reloads the structure after a
 * success, and can-execute updates are raised by hand from IsBusy and the structure selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using SensorPulse.Helpers;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    /// <summary>
    /// SQL Admin: the SQL editor and its results (tab 0), the maintenance scheduler (tab 1,
    /// Automation) and the structure of tables and views with guarded index and view changes
    /// (tab 2). Every statement runs through the database's SQL Admin policy.
    /// </summary>
    public sealed class SqlAdminViewModel : ObservableObject, IAsyncWindowInitializer, IDisposable
    {
        /// <summary>
        /// Values for SelectedMainTabIndex; OpenInEditor uses EditorTabIndex to switch back to the
        /// editor after it writes a query.
        /// </summary>
        public const int EditorTabIndex = 0;
        public const int AutomationTabIndex = 1;
        public const int StructureTabIndex = 2;
        /// <summary>
        /// Values for SelectedResultTabIndex: ApplyResult picks Results for a query and Messages
        /// for any other statement, while ShowMessage always picks Messages.
        /// </summary>
        public const int ResultsTabIndex = 0;
        public const int MessagesTabIndex = 1;

        /// <summary>
        /// Each match is either a span copied unchanged or one clause keyword together with the
        /// whitespace before it. A copied span is a single- or double-quoted literal (doubled
        /// quotes count as escapes), a line comment up to the line end, or a block comment. At each
        /// position the keep branch is tried first, so a keyword inside a literal or comment is
        /// consumed as part of keep and never rewritten; in "select 'from x'" the quoted text is
        /// one keep match. Singleline lets a block comment span lines.
        /// </summary>
        private static readonly Regex ClauseKeywords = new Regex(
            @"(?<keep>'(?:[^']|'')*'|""(?:[^""]|"""")*""|--[^\r\n]*|/\*.*?\*/)|\s*\b(?<clause>SELECT|FROM|WHERE|GROUP\s+BY|ORDER\s+BY|HAVING|LIMIT|VALUES|SET|(?:LEFT\s+|INNER\s+|CROSS\s+)?JOIN)\b",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Every read and every schema change goes through this; the constructor rejects null, so
        /// it is never null afterwards.
        /// </summary>
        private readonly ISqlAdminDatabase _database;
        private int _selectedMainTabIndex;
        private int _selectedResultTabIndex;
        private string _selectedTable;
        private string _sqlText;
        private DataTable _results;
        private bool _isBusy;
        private string _statusText;
        private string _messagesText;
        private string _selectedStructureObject;
        /// <summary>
        /// These start as empty arrays rather than null, so bindings and BuildIndexTemplate's
        /// FirstOrDefault always have a list to read.
        /// </summary>
        private IReadOnlyList<SqlColumnInfo> _structureColumns = new SqlColumnInfo[0];
        private IReadOnlyList<SqlIndexInfo> _structureIndexes = new SqlIndexInfo[0];
        private SqlIndexInfo _selectedIndex;
        private string _definitionText;
        private string _indexSqlText;
        private string _structureStatusText;

        public SqlAdminViewModel(ISqlAdminDatabase database, ScheduledTaskService scheduledTasks)
        {
            // A null database throws at once, because every command uses it; a null scheduler is
            // allowed and leaves Scheduler null.
            _database = database ?? throw new ArgumentNullException(nameof(database));
            Scheduler = scheduledTasks == null ? null : new TaskSchedulerViewModel(scheduledTasks);
            _sqlText = HardwareReadingTables.BuildAllSensorReadingsAdminSql();
            _statusText = Loc.Get("SqlAdmin.Status.Initial");
            _structureStatusText = Loc.Get("SqlAdmin.Schema.NoSelection");

            // The returned task is dropped, and failures of the database call are caught inside
            // ExecuteAsync. While a run is in flight, IsBusy disables this command, so a second
            // run cannot start.
            ExecuteCommand = new RelayCommand(_ => { var ignored = ExecuteAsync(); }, _ => !IsBusy);
            // Enabled only while a run is in flight; the outcome comes back as a result whose
            // Cancelled flag ApplyResult checks.
            CancelCommand = new RelayCommand(_ => _database.CancelAdminSql(), _ => IsBusy);
            FormatCommand = new RelayCommand(_ => SqlText = FormatSql(SqlText), _ => !IsBusy);
            ClearCommand = new RelayCommand(_ => Clear(), _ => !IsBusy);
            RefreshTablesCommand = new RelayCommand(_ => { var ignored = LoadCatalogAsync(); }, _ => !IsBusy);
            // These structure commands are re-evaluated by RaiseStructureCommands when the
            // structure selection changes, not by IsBusy.
            OpenInEditorCommand = new RelayCommand(_ => OpenInEditor(SelectedStructureObject), _ => SelectedStructureObject != null);
            NewIndexCommand = new RelayCommand(_ => IndexSqlText = BuildIndexTemplate(), _ => IsStructureTable);
            ApplyIndexCommand = new RelayCommand(_ => ApplyIndex(), _ => IsStructureTable);
            DropIndexCommand = new RelayCommand(_ => DropIndex(), _ => SelectedIndex != null);
            ApplyViewCommand = new RelayCommand(_ => ApplyView(), _ => IsStructureView);
            DropViewCommand = new RelayCommand(_ => DropView(), _ => IsStructureView);
        }

        public LoadingOverlayController LoadingOverlay { get; } = new LoadingOverlayController();

        /// <summary>The Automation tab; null when no scheduler service was given.</summary>
        public TaskSchedulerViewModel Scheduler { get; }

        /// <summary>
        /// Asks the user to confirm a schema change (title, message); the window sets it. Without
        /// it nothing is dropped or applied.
        /// </summary>
        public Func<string, string, bool> ConfirmSchemaChange { get; set; }

        public ObservableCollection<string> TableNames { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> ViewNames { get; } = new ObservableCollection<string>();

        public string DatabaseFileText => Loc.Format("SqlAdmin.Sidebar.DatabaseFile", _database.DatabasePath);

        public int SelectedMainTabIndex
        {
            get => _selectedMainTabIndex;
            set => SetProperty(ref _selectedMainTabIndex, value);
        }

        /// <summary>Results (0) or Messages (1) under the editor.</summary>
        public int SelectedResultTabIndex
        {
            get => _selectedResultTabIndex;
            set => SetProperty(ref _selectedResultTabIndex, value);
        }

        /// <summary>A table or view picked in the sidebar; it puts a query over it into the editor.</summary>
        public string SelectedTable
        {
            get => _selectedTable;
            set
            {
                // A null sent by the list that does not hold the current pick is ignored, so
                // clearing one list does not wipe the pick made in the other.
                if (IsClearedByOtherList(value, _selectedTable))
                    return;
                // Only a real change to a non-blank name rewrites SqlText, and it replaces
                // whatever was typed in the editor; picking the same name again leaves the editor
                // alone.
                if (SetProperty(ref _selectedTable, value) && !string.IsNullOrWhiteSpace(value))
                    SqlText = BuildSelectSql(value);
            }
        }

        public string SqlText
        {
            get => _sqlText;
            set => SetProperty(ref _sqlText, value);
        }

        public DataTable Results
        {
            get => _results;
            private set => SetProperty(ref _results, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Only a real change goes on to raise the command updates; the five commands
                // listed depend on IsBusy, and the structure commands do not.
                if (!SetProperty(ref _isBusy, value))
                    return;

                // The cast relies on each of these commands being a RelayCommand, as the
                // constructor creates them.
                foreach (var command in new[] { ExecuteCommand, CancelCommand, FormatCommand, ClearCommand, RefreshTablesCommand })
                    ((RelayCommand)command).RaiseCanExecuteChanged();
            }
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public string MessagesText
        {
            get => _messagesText;
            private set => SetProperty(ref _messagesText, value);
        }

        public ICommand ExecuteCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand FormatCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand RefreshTablesCommand { get; }
        public ICommand OpenInEditorCommand { get; }
        public ICommand NewIndexCommand { get; }
        public ICommand ApplyIndexCommand { get; }
        public ICommand DropIndexCommand { get; }
        public ICommand ApplyViewCommand { get; }
        public ICommand DropViewCommand { get; }

        public async Task InitializeAsync()
        {
            // The overlay is completed in finally, so it closes even if the load throws.
            LoadingOverlay.Begin("SqlAdmin.Loading.Title", "SqlAdmin.Loading.Step.Tables");
            try
            {
                await LoadCatalogAsync();
            }
            finally
            {
                LoadingOverlay.Complete();
            }
        }

        /// <summary>Reads the tables and views; SQL Server and Oracle are not browsed here.</summary>
        public async Task LoadCatalogAsync()
        {
            // For remote providers both name lists are left as they were, and the only effect is
            // the message in StatusText.
            if (_database.IsRemoteProvider)
            {
                StatusText = Loc.Get("Main.Settings.Database.SqlAdmin.RemoteUnsupported");
                return;
            }

            try
            {
                // The catalog is read on the thread pool; after the await, execution returns to
                // the captured context before the bound collections are replaced.
                var catalog = await Task.Run(() => _database.GetSchemaCatalog());
                Replace(TableNames, catalog.Tables);
                Replace(ViewNames, catalog.Views);
                // An empty table list is reported, but an empty view list is not; in every other
                // case StatusText keeps its previous text.
                if (catalog.Tables.Count == 0)
                    StatusText = Loc.Get("SqlAdmin.Status.NoTables");
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogError(ex, "Reading the SQL Admin table list failed.", nameof(SqlAdminViewModel));
                StatusText = Loc.Format("SqlAdmin.Status.Error", "SQL", ex.Message);
            }
        }

        /// <summary>Runs the editor's SQL on a worker thread and shows its rows or its message.</summary>
        public async Task ExecuteAsync()
        {
            // The text is captured before the worker starts, so edits made to the editor during
            // the run do not change what runs.
            var sql = SqlText;
            if (string.IsNullOrWhiteSpace(sql))
            {
                // Blank SQL never reaches the database and does not toggle IsBusy.
                ShowMessage(Loc.Get("SqlAdmin.Status.EnterSql"));
                return;
            }

            IsBusy = true;
            StatusText = Loc.Get("SqlAdmin.Status.Running");
            LoadingOverlay.Begin("SqlAdmin.Execute.Title", "SqlAdmin.Execute.Step.Prepare");
            try
            {
                // The progress values are fixed steps rather than measured ones: 25 before the run
                // and 75 before the results are displayed.
                LoadingOverlay.Report(25, "SqlAdmin.Execute.Step.Run");
                // ExecuteAdminSql runs on the thread pool; ApplyResult runs after the await, back
                // on the caller's context.
                var result = await Task.Run(() => _database.ExecuteAdminSql(sql));
                LoadingOverlay.Report(75, "SqlAdmin.Execute.Step.Display");
                ApplyResult(result);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the call end up here as a message; failures the database
                // reports come back inside the result and are handled by ApplyResult.
                ShowMessage(Loc.Format("SqlAdmin.Status.Error", "SQL", ex.Message));
            }
            finally
            {
                LoadingOverlay.Complete();
                // IsBusy is cleared last, after the overlay closes, whether the run succeeded,
                // failed or was cancelled.
                IsBusy = false;
            }
        }

        private void ApplyResult(SqlAdminResult result)
        {
            // Cancelled is checked before Success, so a cancelled run shows the cancellation
            // message whatever else the result holds.
            if (result.Cancelled)
            {
                ShowMessage(Loc.Get("SqlAdmin.Status.QueryCancelled"));
                return;
            }

            if (!result.Success)
            {
                ShowMessage(Loc.Format("SqlAdmin.Status.Error", "SQL", result.ErrorMessage));
                return;
            }

            var status = Loc.Format("SqlAdmin.Status.QueryResult", result.StatusMessage, FormatDuration(result.Duration));
            // The limit note is added only when the result is marked as cut and a table came back;
            // it reports the number of rows actually held.
            if (result.Truncated && result.ResultTable != null)
                status += Loc.Format("SqlAdmin.Status.ResultLimited", result.ResultTable.Rows.Count);

            StatusText = status;
            // The Messages tab repeats the status and adds the execution time on a line of its
            // own.
            MessagesText = status + Environment.NewLine + Loc.Format("SqlAdmin.Status.ExecutionTime", FormatDuration(result.Duration));
            // A query replaces the grid and shows the Results tab; any other statement clears the
            // grid, so an old result set is not left beside the new message.
            if (result.IsQuery)
            {
                Results = result.ResultTable;
                SelectedResultTabIndex = ResultsTabIndex;
            }
            else
            {
                Results = null;
                SelectedResultTabIndex = MessagesTabIndex;
            }
        }

        /// <summary>
        /// The status bar and the Messages tab get the same text and the Messages tab comes
        /// forward; Results is left as it was.
        /// </summary>
        private void ShowMessage(string message)
        {
            StatusText = message;
            MessagesText = message;
            SelectedResultTabIndex = MessagesTabIndex;
        }

        /// <summary>
        /// Durations of one second or more show seconds with two decimals, shorter ones whole
        /// milliseconds, both in the current culture. For example, 1.5 s shows 1.50, and 0.4567 s
        /// rounds 456.7 to 457 ms.
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            return duration.TotalSeconds >= 1
                ? Loc.Format("SqlAdmin.Duration.Seconds", duration.TotalSeconds.ToString("0.00", CultureInfo.CurrentCulture))
                : Loc.Format("SqlAdmin.Duration.Milliseconds", Math.Round(duration.TotalMilliseconds).ToString(CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Resets only the editor side; the sidebar lists, the structure pane and the chosen result
        /// tab stay as they are.
        /// </summary>
        private void Clear()
        {
            SqlText = string.Empty;
            Results = null;
            MessagesText = string.Empty;
            StatusText = Loc.Get("SqlAdmin.Status.Initial");
        }

        /// <summary>Reading views are listed newest first.</summary>
        private static string BuildSelectSql(string objectName)
        {
            // Quote doubles any embedded double quote, so the name a"b becomes "a""b".
            var sql = "SELECT * FROM " + Quote(objectName);
            // Only names that IsComponentReadingView accepts get ORDER BY Timestamp DESC; any
            // other name gives a plain SELECT * FROM "name"; with no ordering.
            if (HardwareReadingTables.IsComponentReadingView(objectName))
                sql += " ORDER BY Timestamp DESC";
            return sql + ";";
        }

        /// <summary>Puts each clause keyword on its own line, in upper case; literals and comments stay as typed.</summary>
        internal static string FormatSql(string sql)
        {
            // Blank input is returned unchanged, including null.
            if (string.IsNullOrWhiteSpace(sql))
                return sql;

            // The input is trimmed first, so a match at index 0 is a keyword at the very start of
            // the statement, and it gets no line break.
            var formatted = ClauseKeywords.Replace(sql.Trim(), match =>
            {
                // Literals and comments are returned exactly as typed.
                if (match.Groups["keep"].Success)
                    return match.Value;

                // The keyword is upper-cased and its inner whitespace collapsed, so "group   by"
                // becomes GROUP BY; the whitespace matched before it is dropped and replaced by a
                // newline.
                var keyword = Regex.Replace(match.Groups["clause"].Value.ToUpperInvariant(), @"\s+", " ");
                // Example: "select a from t where x=1" becomes SELECT a, then FROM t on a new
                // line, then WHERE x=1 on another.
                return (match.Index == 0 ? string.Empty : Environment.NewLine) + keyword;
            });
            return formatted.TrimStart();
        }

        /// <summary>
        /// A null identifier becomes an empty quoted name, "".
        /// </summary>
        private static string Quote(string identifier) => "\"" + (identifier ?? string.Empty).Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Clears the collection and then adds one item at a time, so bound lists see a reset
        /// followed by one add per item.
        /// </summary>
        private static void Replace(ObservableCollection<string> target, IEnumerable<string> items)
        {
            target.Clear();
            foreach (var item in items)
                target.Add(item);
        }

        // ---- Structure tab ---------------------------------------------------------------

        public string SelectedStructureObject
        {
            get => _selectedStructureObject;
            set
            {
                // Ignored nulls and unchanged values stop here. Otherwise the structure reloads
                // before the table and view flags and the command states are raised, so all of
                // them read the new selection.
                if (IsClearedByOtherList(value, _selectedStructureObject) || !SetProperty(ref _selectedStructureObject, value))
                    return;

                LoadStructure();
                OnPropertyChanged(nameof(IsStructureTable));
                OnPropertyChanged(nameof(IsStructureView));
                RaiseStructureCommands();
            }
        }

        /// <summary>
        /// Tables and views are two lists bound to one selection: the list that does not hold the
        /// pick clears its own selection, and that null is ignored while the pick is still listed.
        /// </summary>
        private bool IsClearedByOtherList(string value, string current) =>
            value == null && current != null && (TableNames.Contains(current) || ViewNames.Contains(current));

        /// <summary>
        /// A name counts as a view only when ViewNames holds it; any other non-null name, even one
        /// in neither list, counts as a table.
        /// </summary>
        public bool IsStructureView => SelectedStructureObject != null && ViewNames.Contains(SelectedStructureObject);
        public bool IsStructureTable => SelectedStructureObject != null && !IsStructureView;

        public IReadOnlyList<SqlColumnInfo> StructureColumns
        {
            get => _structureColumns;
            private set => SetProperty(ref _structureColumns, value);
        }

        public IReadOnlyList<SqlIndexInfo> StructureIndexes
        {
            get => _structureIndexes;
            private set => SetProperty(ref _structureIndexes, value);
        }

        /// <summary>Selecting an index shows its CREATE statement in the index editor.</summary>
        public SqlIndexInfo SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Only a real change continues; setting null clears the selection without touching
                // IndexSqlText.
                if (!SetProperty(ref _selectedIndex, value))
                    return;

                // An index with no stored SQL leaves the text in the index editor as it was.
                if (!string.IsNullOrWhiteSpace(value?.Sql))
                    IndexSqlText = value.Sql;
                ((RelayCommand)DropIndexCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>The CREATE statement of the selected table or view (editable for views).</summary>
        public string DefinitionText
        {
            get => _definitionText;
            set => SetProperty(ref _definitionText, value);
        }

        public string IndexSqlText
        {
            get => _indexSqlText;
            set => SetProperty(ref _indexSqlText, value);
        }

        public string StructureStatusText
        {
            get => _structureStatusText;
            private set => SetProperty(ref _structureStatusText, value);
        }

        private void LoadStructure()
        {
            // The name is read before the resets below, since those resets raise property changes.
            var name = SelectedStructureObject;
            // Everything shown for the previous object is cleared first, so a blank or failed load
            // never shows stale columns, indexes or definition; clearing SelectedIndex also
            // re-evaluates DropIndexCommand.
            SelectedIndex = null;
            StructureColumns = new SqlColumnInfo[0];
            StructureIndexes = new SqlIndexInfo[0];
            DefinitionText = string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                StructureStatusText = Loc.Get("SqlAdmin.Schema.NoSelection");
                return;
            }

            try
            {
                // For a view only the definition is loaded; its columns and indexes stay empty.
                if (IsStructureView)
                {
                    DefinitionText = _database.GetObjectSql(name, "view");
                    // A null or empty definition is reported as not found.
                    StructureStatusText = Loc.Get(string.IsNullOrEmpty(DefinitionText) ? "SqlAdmin.Schema.NotFound" : "SqlAdmin.Schema.ViewLoaded");
                    return;
                }

                var structure = _database.GetTableStructure(name);
                StructureColumns = structure.Columns;
                StructureIndexes = structure.Indexes;
                DefinitionText = _database.GetObjectSql(name, "table");
                // A table with no columns is reported as not found; otherwise the message carries
                // both counts, for example 5 columns and 2 indexes.
                StructureStatusText = structure.Columns.Count == 0
                    ? Loc.Get("SqlAdmin.Schema.NotFound")
                    : Loc.Format("SqlAdmin.Schema.TableLoaded", structure.Columns.Count, structure.Indexes.Count);
            }
            catch (Exception ex)
            {
                // Errors from any of the database calls land in the structure status, and whatever
                // was loaded before the failure stays shown.
                StructureStatusText = Loc.Format("SqlAdmin.Status.Error", "SQL", ex.Message);
            }
        }

        private string BuildIndexTemplate()
        {
            var table = SelectedStructureObject;
            // Uses the first column, or the literal placeholder column when no columns are shown.
            // Example: table T whose first column is Id gives CREATE INDEX "ix_T_Id" ON "T"
            // ("Id");
            var column = StructureColumns.FirstOrDefault()?.Name ?? "column";
            return "CREATE INDEX " + Quote("ix_" + table + "_" + column) + " ON " + Quote(table) + " (" + Quote(column) + ");";
        }

        private void OpenInEditor(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
                return;

            SqlText = BuildSelectSql(objectName);
            // Switches to the editor tab so the query is visible; it does not run it.
            SelectedMainTabIndex = EditorTabIndex;
        }

        private void ApplyIndex()
        {
            // The confirmation shows the same captured text that is then applied.
            var sql = IndexSqlText;
            // Nothing is applied unless ConfirmSchemaChange returns true.
            if (Confirm("SqlAdmin.Schema.ApplyConfirm.Title", Loc.Format("SqlAdmin.Schema.ApplyConfirm.Index", sql)))
                ApplySchemaChange(() => _database.ApplySchemaIndex(sql));
        }

        private void DropIndex()
        {
            var index = SelectedIndex;
            // The drop passes the index's own table name, not the structure selection.
            if (index != null && Confirm("SqlAdmin.Schema.DropConfirm.Title", Loc.Format("SqlAdmin.Schema.DropConfirm.Index", index.Name)))
                ApplySchemaChange(() => _database.DropSchemaIndex(index.Name, index.TableName));
        }

        private void ApplyView()
        {
            var name = SelectedStructureObject;
            // The edited definition text becomes the view's new SQL, and that raw SQL is also the
            // whole confirmation message.
            var sql = DefinitionText;
            if (Confirm("SqlAdmin.Schema.ApplyConfirm.Title", sql))
                ApplySchemaChange(() => _database.ApplySchemaView(name, sql));
        }

        private void DropView()
        {
            var name = SelectedStructureObject;
            if (!Confirm("SqlAdmin.Schema.DropConfirm.Title", Loc.Format("SqlAdmin.Schema.DropConfirm.View", name)))
                return;

            // Only on success is the view removed from the list and the selection cleared.
            // Removing it first means IsClearedByOtherList no longer finds it, so the null
            // assignment is accepted.
            if (ApplySchemaChange(() => _database.DropSchemaView(name)))
            {
                ViewNames.Remove(name);
                SelectedStructureObject = null;
            }
        }

        /// <summary>
        /// With no callback set, Confirm returns false and no change runs.
        /// </summary>
        private bool Confirm(string titleKey, string message) =>
            ConfirmSchemaChange != null && ConfirmSchemaChange(Loc.Get(titleKey), message);

        private bool ApplySchemaChange(Func<SqlAdminResult> change)
        {
            // The change runs synchronously on the calling thread.
            var result = change();
            var status = result.Success
                ? Loc.Get("SqlAdmin.Schema.Status.Applied")
                : Loc.Format("SqlAdmin.Status.Error", "SQL", result.ErrorMessage);
            // Reloading comes before the status is set because LoadStructure writes its own
            // status; setting the status afterwards keeps the applied or error text visible.
            if (result.Success)
                LoadStructure();
            StructureStatusText = status;
            return result.Success;
        }

        private void RaiseStructureCommands()
        {
            // DropIndexCommand is also raised from the SelectedIndex setter, which LoadStructure
            // triggers by clearing the selection.
            foreach (var command in new[] { OpenInEditorCommand, NewIndexCommand, ApplyIndexCommand, DropIndexCommand, ApplyViewCommand, DropViewCommand })
                ((RelayCommand)command).RaiseCanExecuteChanged();
        }

        public void Dispose()
        {
            // The scheduler is the only member disposed here, and it may be null.
            Scheduler?.Dispose();
        }
    }
}
