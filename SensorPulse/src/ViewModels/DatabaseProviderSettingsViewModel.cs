/*
 * Backs the database settings page: the bound fields form a draft DatabaseProviderConfig, which is
 * compared against an active baseline loaded from DatabaseProviderConfigStore and kept in
 * _activeConfig. Test Connection probes the draft on a worker task and records a fingerprint of
 * what it tested. The draft counts as verified only while its current fingerprint matches that
 * record, so editing a fingerprinted field afterwards withdraws the verification. Apply with
 * Conversion checks that the target differs, checks the license and the verification, and asks for
 * confirmation. It then transfers data through DatabaseTransferService and saves the target as the
 * new configuration, while state changes report the provider and schema-verified flag to an
 * optional save-gate callback.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using SensorPulse.Helpers;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    /// <summary>
    /// Settings → Database: provider selection, SQLite/SQL Server/Oracle fields,
    /// Test Connection, Apply with Conversion. Cutover is explicit;
    /// the app is expected to restart after a conversion commit.
    /// </summary>
    public sealed class DatabaseProviderSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Draft fields bound to the form. The string setters turn null into an empty string, and
        /// BuildDraftConfig reads all of them to build the config being edited.
        /// </summary>
        private DatabaseProviderKind _provider;
        private string _sqlitePath;
        private string _sqlServerHost;
        private string _sqlServerInstance;
        private int _sqlServerPort;
        private string _sqlServerDatabase;
        private bool _sqlServerIntegratedSecurity;
        private string _sqlServerUser;
        private string _sqlServerPassword;
        private bool _sqlServerEncrypt;
        private bool _sqlServerTrustServerCertificate;
        private string _oracleDataSource;
        private string _oracleUser;
        private string _oraclePassword;
        private string _statusText;
        private bool _isBusy;

        /// <summary>
        /// Baseline the draft is compared against. It is set from the store in ReloadFromStore and
        /// replaced only after a successful conversion.
        /// </summary>
        private DatabaseProviderKind _activeProvider;
        private DatabaseProviderConfig _activeConfig;
        /// <summary>
        /// Fingerprints of the draft as it stood at the last successful probe; null means not
        /// verified. The schema one is set only when the schema was also ready, so it can be null
        /// while the connection one is set.
        /// </summary>
        private string _verifiedConnectionFingerprint;
        private string _verifiedSchemaFingerprint;
        /// <summary>
        /// Receives (Provider, IsDraftSchemaVerified) on each NotifySaveGate call. It may be null,
        /// in which case nothing is reported.
        /// </summary>
        private readonly Action<DatabaseProviderKind, bool> _saveGateCallback;

        /// <summary>Binding-facing selection helper. Blocks remote providers without a remote database license.</summary>
        public bool TrySelectProvider(DatabaseProviderKind kind)
        {
            // SQLite is always allowed, while any other kind needs the remote license. On refusal
            // Provider stays unchanged and false is returned.
            if (kind != DatabaseProviderKind.Sqlite && !LicenseCapabilities.CanUseRemoteDatabase)
            {
                StatusText = Loc.Get("Main.Settings.Database.Remote.LicenseRequired");
                MessageBox.Show(
                    Loc.Get("Main.Settings.Database.Remote.LicenseRequired.Message"),
                    Loc.Get("License.Feature.Required.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            // The Provider setter does not clear the fingerprints itself, so this path clears them
            // and reports the new gate state.
            Provider = kind;
            ClearVerification();
            NotifySaveGate();
            return true;
        }

        /// <summary>Compatibility wrapper for older callers; the selection result is ignored.</summary>
        public void SelectProvider(DatabaseProviderKind kind)
        {
            TrySelectProvider(kind);
        }

        public DatabaseProviderSettingsViewModel(Action<DatabaseProviderKind, bool> saveGateCallback = null)
        {
            // Stored before ReloadFromStore so the save-gate reports made during the reload
            // already reach the caller.
            _saveGateCallback = saveGateCallback;
            ReloadFromStore();

            // Each command's CanExecute reads IsBusy, so work started by TestConnection or
            // ApplyWithConversion disables the buttons until its continuation resets IsBusy.
            // Browse additionally needs SQLite selected.
            TestConnectionCommand = new RelayCommand(_ => TestConnection(), _ => !IsBusy);
            ApplyWithConversionCommand = new RelayCommand(_ => ApplyWithConversion(), _ => CanApplyWithConversion());
            ReloadCommand = new RelayCommand(_ => ReloadFromStore(), _ => !IsBusy);
            BrowseSqlitePathCommand = new RelayCommand(_ => BrowseSqlitePath(), _ => !IsBusy && IsSqliteSelected);
            NotifySaveGate();
        }

        public ICommand TestConnectionCommand { get; }
        public ICommand ApplyWithConversionCommand { get; }
        public ICommand ReloadCommand { get; }
        public ICommand BrowseSqlitePathCommand { get; }

        public bool IsSqliteSelected => Provider == DatabaseProviderKind.Sqlite;
        public bool IsSqlServerSelected => Provider == DatabaseProviderKind.SqlServer;
        public bool IsOracleSelected => Provider == DatabaseProviderKind.Oracle;
        /// <summary>
        /// Inverse of integrated security, for enabling the user and password fields.
        /// </summary>
        public bool SqlServerUseSqlAuth => !SqlServerIntegratedSecurity;

        /// <summary>
        /// True when there is no baseline or when TargetsSameDatabase reports that the draft points
        /// elsewhere; CanApplyWithConversion requires it.
        /// </summary>
        public bool HasDatabaseTargetChanged =>
            _activeConfig == null || !_activeConfig.TargetsSameDatabase(BuildDraftConfig());

        public bool CanUseRemoteDatabase => LicenseCapabilities.CanUseRemoteDatabase;

        public bool ShowRemoteDatabaseUi => CanUseRemoteDatabase;

        /// <summary>True for SQLite, or when draft fingerprint matches the last successful Test Connection.</summary>
        public bool IsDraftConnectionVerified =>
            Provider == DatabaseProviderKind.Sqlite
            || string.Equals(_verifiedConnectionFingerprint, BuildDraftFingerprint(), StringComparison.Ordinal);

        /// <summary>
        /// Same rule as the connection flag, but checked against the schema fingerprint. A null
        /// fingerprint never equals a built one, so a cleared state reads false for remote
        /// providers. Example: test an Oracle draft, then change OraclePassword; the new
        /// fingerprint differs and both flags read false.
        /// </summary>
        public bool IsDraftSchemaVerified =>
            Provider == DatabaseProviderKind.Sqlite
            || string.Equals(_verifiedSchemaFingerprint, BuildDraftFingerprint(), StringComparison.Ordinal);

        /// <summary>
        /// Called when the license changes. The verified flags are re-raised so bindings re-read
        /// them, and the Apply predicate reads the license, so the commands are refreshed.
        /// </summary>
        public void NotifyLicenseChanged()
        {
            OnPropertyChanged(nameof(CanUseRemoteDatabase));
            OnPropertyChanged(nameof(ShowRemoteDatabaseUi));
            OnPropertyChanged(nameof(IsDraftConnectionVerified));
            OnPropertyChanged(nameof(IsDraftSchemaVerified));
            (ApplyWithConversionCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (TestConnectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>Reload draft and active configuration from the store (e.g. dialog reopened).</summary>
        public void ReloadFromStore()
        {
            // The loaded config seeds both the baseline, kept as loaded.Clone(), and every draft
            // field below.
            var loaded = DatabaseProviderConfigStore.Load();
            _activeConfig = loaded.Clone();
            _activeProvider = loaded.Provider;

            Provider = loaded.Provider;
            // Prefer the path ResolveSqlitePath produces when that file exists; otherwise show the
            // stored value as written, or empty if there is none.
            var resolvedSqlitePath = DatabaseConnectionFactory.ResolveSqlitePath(loaded);
            SqlitePath = File.Exists(resolvedSqlitePath)
                ? resolvedSqlitePath
                : loaded.SqlitePath ?? string.Empty;
            // Defaults mirror BuildDraftConfig: a port of 0 or below becomes 1433, a blank
            // database becomes SensorPulse, and a blank Oracle data source becomes
            // localhost/XEPDB1. A null host becomes localhost, but an empty host stays empty. Each
            // setter may fire the save-gate callback during the reload.
            SqlServerHost = loaded.SqlServerHost ?? "localhost";
            SqlServerInstance = loaded.SqlServerInstance ?? string.Empty;
            SqlServerPort = loaded.SqlServerPort <= 0 ? 1433 : loaded.SqlServerPort;
            SqlServerDatabase = string.IsNullOrWhiteSpace(loaded.SqlServerDatabase) ? "SensorPulse" : loaded.SqlServerDatabase;
            SqlServerIntegratedSecurity = loaded.SqlServerIntegratedSecurity;
            SqlServerUser = loaded.SqlServerUser ?? string.Empty;
            SqlServerPassword = loaded.SqlServerPassword ?? string.Empty;
            SqlServerEncrypt = loaded.SqlServerEncrypt;
            SqlServerTrustServerCertificate = loaded.SqlServerTrustServerCertificate;
            OracleDataSource = string.IsNullOrWhiteSpace(loaded.OracleDataSource) ? "localhost/XEPDB1" : loaded.OracleDataSource;
            OracleUser = loaded.OracleUser ?? string.Empty;
            OraclePassword = loaded.OraclePassword ?? string.Empty;

            StatusText = string.Empty;
            // Clearing first drops any fingerprint left from a previous draft. The auto-verify
            // that follows may restore it, and it needs all the fields above filled because it
            // builds the draft from them.
            ClearVerification();
            TryAutoVerifyActiveRemoteSchema();
            // ActiveProviderSummary reads _activeProvider, which has no notifying setter, so its
            // change is raised here by hand.
            OnPropertyChanged(nameof(ActiveProviderSummary));
            OnPropertyChanged(nameof(HasDatabaseTargetChanged));
            InvalidateCommands();
            NotifySaveGate();
        }

        /// <summary>Active remote target that probes fine with a ready schema counts as verified, so Save is not blocked.</summary>
        private void TryAutoVerifyActiveRemoteSchema()
        {
            // Only a remote draft that still targets the active database is probed. SQLite needs
            // no verification, and a changed target must go through Test Connection.
            if (Provider == DatabaseProviderKind.Sqlite || _activeConfig == null)
            {
                return;
            }
            var draft = BuildDraftConfig();
            if (!_activeConfig.TargetsSameDatabase(draft))
            {
                return;
            }
            // Runs synchronously on the calling thread, passing the same true flag that
            // TestConnection passes as ensureSchema for remote providers. A failed connection or
            // an unready schema leaves the draft unverified.
            var probe = DatabaseConnectionFactory.Probe(draft, true);
            if (!probe.ConnectionOk || !probe.SchemaReady)
            {
                return;
            }
            // Both fingerprints are set together because the schema was confirmed ready.
            var fp = BuildFingerprint(draft);
            _verifiedConnectionFingerprint = fp;
            _verifiedSchemaFingerprint = fp;
            OnPropertyChanged(nameof(IsDraftConnectionVerified));
            OnPropertyChanged(nameof(IsDraftSchemaVerified));
        }

        public DatabaseProviderKind Provider
        {
            get => _provider;
            set
            {
                // Only a real change continues. Verification is not cleared here; the fingerprint
                // includes the provider, so a stored one stops matching on its own.
                if (!SetProperty(ref _provider, value)) return;
                OnPropertyChanged(nameof(IsSqliteSelected));
                OnPropertyChanged(nameof(IsSqlServerSelected));
                OnPropertyChanged(nameof(IsOracleSelected));
                OnPropertyChanged(nameof(HasDatabaseTargetChanged));
                InvalidateCommands();
            }
        }

        public string SqlitePath
        {
            get => _sqlitePath;
            // Setters for fields that identify the target go through OnTargetChanged, which clears
            // both fingerprints.
            set { if (SetProperty(ref _sqlitePath, value ?? string.Empty)) OnTargetChanged(); }
        }

        public string SqlServerHost
        {
            get => _sqlServerHost;
            set { if (SetProperty(ref _sqlServerHost, value ?? string.Empty)) OnTargetChanged(); }
        }

        public string SqlServerInstance
        {
            get => _sqlServerInstance;
            set { if (SetProperty(ref _sqlServerInstance, value ?? string.Empty)) OnTargetChanged(); }
        }

        public int SqlServerPort
        {
            get => _sqlServerPort;
            set { if (SetProperty(ref _sqlServerPort, value)) OnTargetChanged(); }
        }

        public string SqlServerDatabase
        {
            get => _sqlServerDatabase;
            set { if (SetProperty(ref _sqlServerDatabase, value ?? string.Empty)) OnTargetChanged(); }
        }

        public bool SqlServerIntegratedSecurity
        {
            get => _sqlServerIntegratedSecurity;
            set
            {
                // Integrated security, the SQL Server user and password, and the encrypt and trust
                // flags only report the save gate and do not clear the fingerprints. They are
                // still part of BuildFingerprint, so changing one makes the stored fingerprint
                // stop matching until the value is changed back.
                if (!SetProperty(ref _sqlServerIntegratedSecurity, value)) return;
                OnPropertyChanged(nameof(SqlServerUseSqlAuth));
                InvalidateCommands();
                NotifySaveGate();
            }
        }

        public string SqlServerUser
        {
            get => _sqlServerUser;
            set { if (SetProperty(ref _sqlServerUser, value ?? string.Empty)) NotifySaveGate(); }
        }

        public string SqlServerPassword
        {
            get => _sqlServerPassword;
            set { if (SetProperty(ref _sqlServerPassword, value ?? string.Empty)) NotifySaveGate(); }
        }

        public bool SqlServerEncrypt
        {
            get => _sqlServerEncrypt;
            set { if (SetProperty(ref _sqlServerEncrypt, value)) NotifySaveGate(); }
        }

        public bool SqlServerTrustServerCertificate
        {
            get => _sqlServerTrustServerCertificate;
            set { if (SetProperty(ref _sqlServerTrustServerCertificate, value)) NotifySaveGate(); }
        }

        public string OracleDataSource
        {
            get => _oracleDataSource;
            set { if (SetProperty(ref _oracleDataSource, value ?? string.Empty)) OnTargetChanged(); }
        }

        public string OracleUser
        {
            get => _oracleUser;
            // OracleUser counts as a target field and clears verification, unlike OraclePassword
            // below.
            set { if (SetProperty(ref _oracleUser, value ?? string.Empty)) OnTargetChanged(); }
        }

        public string OraclePassword
        {
            get => _oraclePassword;
            set { if (SetProperty(ref _oraclePassword, value ?? string.Empty)) NotifySaveGate(); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (!SetProperty(ref _isBusy, value)) return;
                // Command predicates read IsBusy, so they are re-queried after each change.
                InvalidateCommands();
            }
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        /// <summary>
        /// Describes the provider actually in use, not the draft selection.
        /// </summary>
        public string ActiveProviderSummary =>
            Loc.Format("Main.Settings.Database.ActiveSummary", DescribeKind(_activeProvider));

        /// <summary>
        /// Builds a fresh config from the draft fields, trimming everything except passwords and
        /// applying the same port, database and Oracle defaults as ReloadFromStore. The null
        /// fallbacks cannot trigger once ReloadFromStore has run, because the setters store empty
        /// strings instead of null.
        /// </summary>
        private DatabaseProviderConfig BuildDraftConfig()
        {
            return new DatabaseProviderConfig
            {
                Provider = Provider,
                SqlitePath = SqlitePath?.Trim() ?? string.Empty,
                SqlServerHost = SqlServerHost?.Trim() ?? "localhost",
                SqlServerInstance = SqlServerInstance?.Trim() ?? string.Empty,
                SqlServerPort = SqlServerPort <= 0 ? 1433 : SqlServerPort,
                SqlServerDatabase = string.IsNullOrWhiteSpace(SqlServerDatabase) ? "SensorPulse" : SqlServerDatabase.Trim(),
                SqlServerIntegratedSecurity = SqlServerIntegratedSecurity,
                SqlServerUser = SqlServerUser?.Trim() ?? string.Empty,
                SqlServerPassword = SqlServerPassword ?? string.Empty,
                SqlServerEncrypt = SqlServerEncrypt,
                SqlServerTrustServerCertificate = SqlServerTrustServerCertificate,
                OracleDataSource = OracleDataSource?.Trim() ?? "localhost/XEPDB1",
                OracleUser = OracleUser?.Trim() ?? string.Empty,
                OraclePassword = OraclePassword ?? string.Empty
            };
        }

        private void BrowseSqlitePath()
        {
            // CheckFileExists is false so a new database file name can be chosen, and AddExtension
            // with DefaultExt appends .db when the name has no extension. Without a current path
            // the suggested name is sensordata.db.
            var dialog = new OpenFileDialog
            {
                Title = Loc.Get("Main.Settings.Database.Sqlite.Browse.Title"),
                Filter = Loc.Get("Main.Settings.Database.Sqlite.Browse.Filter"),
                CheckFileExists = false,
                AddExtension = true,
                DefaultExt = ".db",
                FileName = string.IsNullOrWhiteSpace(SqlitePath) ? "sensordata.db" : Path.GetFileName(SqlitePath)
            };

            if (!string.IsNullOrWhiteSpace(SqlitePath))
            {
                // Path.GetDirectoryName throws on some malformed paths; any exception just leaves
                // the dialog at its default folder.
                try
                {
                    var dir = Path.GetDirectoryName(SqlitePath);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        dialog.InitialDirectory = dir;
                    }
                }
                catch { }
            }

            if (dialog.ShowDialog() == true)
            {
                // Assigning through the setter runs OnTargetChanged, which clears verification.
                SqlitePath = dialog.FileName;
            }
        }

        private void TestConnection()
        {
            // The draft and fingerprint are captured on the UI thread before the worker starts, so
            // the result is recorded for the draft as it was tested. Edits made during the probe
            // produce a different fingerprint and stay unverified.
            var draft = BuildDraftConfig();
            var fingerprint = BuildFingerprint(draft);
            IsBusy = true;
            StatusText = Loc.Get("Main.Settings.Database.Status.Testing");
            Task.Run(() =>
            {
                // Schema work is requested only for remote providers.
                var ensureSchema = draft.Provider != DatabaseProviderKind.Sqlite;
                var probe = DatabaseConnectionFactory.Probe(draft, ensureSchema);
                return (probe, fingerprint, draft.Provider);
            }).ContinueWith(t =>
            {
                // This continuation runs on the captured UI context, so properties and
                // notifications can be updated directly.
                IsBusy = false;
                var (probe, fp, kind) = t.Result;
                if (!probe.ConnectionOk)
                {
                    // A failed probe drops both fingerprints, even if an earlier test of the same
                    // draft had succeeded.
                    ClearVerification();
                    StatusText = Loc.Format(
                        "Main.Settings.Database.Status.TestFailed",
                        probe.Error ?? string.Empty);
                    NotifySaveGate();
                    return;
                }

                // The connection counts as verified even when the schema is not. Apply with
                // Conversion needs only this one, while the save gate uses the schema one.
                _verifiedConnectionFingerprint = fp;
                if (kind == DatabaseProviderKind.Sqlite || probe.SchemaReady)
                {
                    _verifiedSchemaFingerprint = fp;
                    StatusText = Loc.Get("Main.Settings.Database.Status.TestOkSchema");
                }
                else
                {
                    // Missing tables, if reported, are listed in the status, joined by commas.
                    _verifiedSchemaFingerprint = null;
                    StatusText = Loc.Format(
                        "Main.Settings.Database.Status.TestOkSchemaMissing",
                        string.Join(", ", probe.MissingTables ?? Array.Empty<string>()));
                }

                OnPropertyChanged(nameof(IsDraftConnectionVerified));
                OnPropertyChanged(nameof(IsDraftSchemaVerified));
                InvalidateCommands();
                NotifySaveGate();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ApplyWithConversion()
        {
            var target = BuildDraftConfig();
            // The source is the baseline, or the stored config when there is no baseline.
            var source = _activeConfig?.Clone() ?? DatabaseProviderConfigStore.Load();

            if (source.TargetsSameDatabase(target))
            {
                StatusText = Loc.Get("Main.Settings.Database.Status.SameTarget");
                return;
            }

            // The license is needed if either side is remote, so leaving SQL Server or Oracle for
            // SQLite is also blocked without it.
            if (RequiresRemoteLicense(source, target) && !LicenseCapabilities.CanUseRemoteDatabase)
            {
                StatusText = Loc.Get("Main.Settings.Database.Remote.LicenseRequired");
                MessageBox.Show(
                    Loc.Get("Main.Settings.Database.Remote.LicenseRequired.Message"),
                    Loc.Get("License.Feature.Required.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Remote targets need a matching connection fingerprint; a missing schema does not
            // block conversion here.
            if (target.Provider != DatabaseProviderKind.Sqlite && !IsDraftConnectionVerified)
            {
                StatusText = Loc.Get("Main.Settings.Database.Status.TestRequiredBeforeConvert");
                MessageBox.Show(
                    Loc.Get("Main.Settings.Database.Status.TestRequiredBeforeConvert"),
                    Loc.Get("Main.Settings.Database.Convert.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show(
                Loc.Format(
                    "Main.Settings.Database.Convert.Confirm",
                    DescribeKind(source.Provider),
                    DescribeKind(target.Provider)),
                Loc.Get("Main.Settings.Database.Convert.Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Only an explicit Yes proceeds; any other answer leaves everything unchanged.
            if (confirm != MessageBoxResult.Yes) return;

            IsBusy = true;
            StatusText = Loc.Get("Main.Settings.Database.Status.Converting");
            Task.Run<(bool Ok, string Message, DatabaseProviderConfig Config)>(() =>
            {
                try
                {
                    // Runs on a worker task. Any exception from the transfer or the save becomes a
                    // failed result carrying ex.Message instead of reaching the continuation.
                    var transfer = new DatabaseTransferService();
                    var rows = transfer.Transfer(
                        source,
                        target,
                        update =>
                        {
                            // Progress callback runs off-UI; marshal back to UI thread.
                            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                            {
                                // Updates with blank messages are ignored so the last useful
                                // status stays visible.
                                if (!string.IsNullOrWhiteSpace(update.Message))
                                {
                                    StatusText = update.Message;
                                }
                            }));
                        },
                        true);
                    // Save is reached only after Transfer returns, so a throwing transfer leaves
                    // the stored configuration as it was.
                    DatabaseProviderConfigStore.Save(target);
                    return (true, Loc.Format("Main.Settings.Database.Status.ConvertOk", rows), target);
                }
                catch (Exception ex)
                {
                    return (false, Loc.Format("Main.Settings.Database.Status.ConvertFailed", ex.Message), null);
                }
            }).ContinueWith(t =>
            {
                IsBusy = false;
                // The status shows either the success message with the row count or the failure
                // message.
                StatusText = t.Result.Message;
                if (t.Result.Ok)
                {
                    // On success the target becomes the baseline and is marked verified with its
                    // own fingerprint, which matches the draft as long as the draft is left
                    // unedited.
                    _activeProvider = t.Result.Config.Provider;
                    _activeConfig = t.Result.Config.Clone();
                    var convertedFp = BuildFingerprint(t.Result.Config);
                    _verifiedConnectionFingerprint = convertedFp;
                    _verifiedSchemaFingerprint = convertedFp;
                    OnPropertyChanged(nameof(ActiveProviderSummary));
                    OnPropertyChanged(nameof(HasDatabaseTargetChanged));
                    OnPropertyChanged(nameof(IsDraftConnectionVerified));
                    OnPropertyChanged(nameof(IsDraftSchemaVerified));
                    InvalidateCommands();
                    NotifySaveGate();

                    // Shown only on success; failures are reported through StatusText alone.
                    MessageBox.Show(
                        Loc.Get("Main.Settings.Database.RestartRequired"),
                        Loc.Get("Main.Settings.Database.Convert.Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Same checks as ApplyWithConversion minus the confirmation, with HasDatabaseTargetChanged
        /// standing in for the same-target test. WPF re-queries this often, so every call builds a
        /// draft, and it loads the store each time if there is no baseline.
        /// </summary>
        private bool CanApplyWithConversion()
        {
            if (IsBusy) return false;
            if (!HasDatabaseTargetChanged) return false;

            var target = BuildDraftConfig();
            var source = _activeConfig ?? DatabaseProviderConfigStore.Load();
            if (RequiresRemoteLicense(source, target) && !LicenseCapabilities.CanUseRemoteDatabase)
            {
                return false;
            }

            if (target.Provider != DatabaseProviderKind.Sqlite && !IsDraftConnectionVerified)
            {
                return false;
            }
            return true;
        }

        private static bool RequiresRemoteLicense(DatabaseProviderConfig source, DatabaseProviderConfig target)
        {
            // Null configs count as local. Example: SqlServer to Sqlite gives true from the source
            // side, while Sqlite to Sqlite gives false.
            return (source != null && source.Provider != DatabaseProviderKind.Sqlite) ||
                   (target != null && target.Provider != DatabaseProviderKind.Sqlite);
        }

        private void OnTargetChanged()
        {
            // Any change to a target field invalidates both tests.
            ClearVerification();
            OnPropertyChanged(nameof(HasDatabaseTargetChanged));
            InvalidateCommands();
            NotifySaveGate();
        }

        private void ClearVerification()
        {
            _verifiedConnectionFingerprint = null;
            _verifiedSchemaFingerprint = null;
            OnPropertyChanged(nameof(IsDraftConnectionVerified));
            OnPropertyChanged(nameof(IsDraftSchemaVerified));
        }

        private void NotifySaveGate()
        {
            // SQLite always reports true here, because IsDraftSchemaVerified returns true for it
            // without checking a fingerprint.
            _saveGateCallback?.Invoke(Provider, IsDraftSchemaVerified);
        }

        private string BuildDraftFingerprint() => BuildFingerprint(BuildDraftConfig());

        private static string BuildFingerprint(DatabaseProviderConfig config)
        {
            // Builds an identity string that is compared ordinally. Host, instance, database, user
            // and data source are trimmed and lowercased, passwords are kept exact, and a port of
            // 0 or below counts as 1433. Example: host DB01, empty instance, port 0, database
            // SensorPulse, integrated security, empty credentials, no encrypt or trust gives
            // sql|db01||1433|sensorpulse|1|||0|0.
            if (config == null) return string.Empty;
            switch (config.Provider)
            {
                case DatabaseProviderKind.SqlServer:
                    return string.Join("|",
                        "sql",
                        (config.SqlServerHost ?? string.Empty).Trim().ToLowerInvariant(),
                        (config.SqlServerInstance ?? string.Empty).Trim().ToLowerInvariant(),
                        config.SqlServerPort <= 0 ? 1433 : config.SqlServerPort,
                        (config.SqlServerDatabase ?? string.Empty).Trim().ToLowerInvariant(),
                        config.SqlServerIntegratedSecurity ? "1" : "0",
                        (config.SqlServerUser ?? string.Empty).Trim().ToLowerInvariant(),
                        config.SqlServerPassword ?? string.Empty,
                        config.SqlServerEncrypt ? "1" : "0",
                        config.SqlServerTrustServerCertificate ? "1" : "0");
                case DatabaseProviderKind.Oracle:
                    return string.Join("|",
                        "ora",
                        (config.OracleDataSource ?? string.Empty).Trim().ToLowerInvariant(),
                        (config.OracleUser ?? string.Empty).Trim().ToLowerInvariant(),
                        config.OraclePassword ?? string.Empty);
                // Any kind other than SqlServer or Oracle is fingerprinted as SQLite, using its
                // resolved, lowercased path.
                default:
                    return "sqlite|" + DatabaseConnectionFactory.ResolveSqlitePath(config).ToLowerInvariant();
            }
        }

        /// <summary>
        /// CommandManager.InvalidateRequerySuggested asks WPF to raise RequerySuggested, so
        /// commands listening to it re-run their CanExecute predicates.
        /// </summary>
        private static void InvalidateCommands() => CommandManager.InvalidateRequerySuggested();

        private static string DescribeKind(DatabaseProviderKind kind)
        {
            // Any kind other than SqlServer or Oracle gets the SQLite label.
            switch (kind)
            {
                case DatabaseProviderKind.SqlServer:
                    return Loc.Get("Main.Settings.Database.Provider.SqlServer");
                case DatabaseProviderKind.Oracle:
                    return Loc.Get("Main.Settings.Database.Provider.Oracle");
                default:
                    return Loc.Get("Main.Settings.Database.Provider.Sqlite");
            }
        }
    }
}
