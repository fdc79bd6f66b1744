/*
 * Drives the compression and Windows-health parts of the tools view model. The compression browser
 * resolves a typed, clicked or drive path to a folder and stores it in CompressionCurrentPath.
 * Selected rows or a chosen large file become a zip archive through a save dialog, and extraction
 * writes into the current folder. Each archive run goes to a background task and reports progress
 * back to the UI thread. _compressionCancellation marks the live run, so a newer run supersedes an
 * older one. Health scans run off the UI thread, and a generation counter keeps only the newest
 * result. Screenshot mode swaps in fixed demo data for both tabs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.ViewModels
{
    public sealed partial class ToolsViewModel : ObservableObject, IAsyncWindowInitializer, IDisposable
    {
        /// <summary>
        /// Accepts either a folder or a file path and shows the folder it resolves to. Blank input
        /// is ignored without a status change. Path errors such as illegal characters are caught
        /// and shown as an error status instead of escaping to the command.
        /// </summary>
        private void NavigateCompressionTo(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                // An existing directory is used as is. Anything else is treated as a file and its
                // parent folder is used, so "C:\Docs\a.txt" opens "C:\Docs". A mistyped
                // "C:\Missing\x" resolves to "C:\Missing".
                var fullPath = Directory.Exists(path)
                    ? Path.GetFullPath(path)
                    : Path.GetDirectoryName(Path.GetFullPath(path));

                // GetDirectoryName returns null for a root, and a typed file's folder may not
                // exist either. Both cases end with the invalid-path status, and the current path
                // stays unchanged.
                if (string.IsNullOrWhiteSpace(fullPath) || !Directory.Exists(fullPath))
                {
                    CompressionStatus = Loc.Get("Compression.Status.InvalidPath");
                    return;
                }

                // The path is stored first. The drive selection is then synced from the same
                // resolved path, and the listing is refreshed last.
                CompressionCurrentPath = fullPath;
                SyncSelectedCompressionDrive(fullPath);
                RefreshCompressionBrowser();
            }
            catch (Exception ex)
            {
                CompressionStatus = Loc.Format("Compression.Status.Error", ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when no known drive prefixes the path, so the previous drive selection
        /// stays. The suppress flag is set only while SelectedCompressionDrive is assigned and is
        /// cleared right after.
        /// </summary>
        private void SyncSelectedCompressionDrive(string path)
        {
            var matchingDrive = FindCompressionDriveForPath(path);
            if (string.IsNullOrWhiteSpace(matchingDrive))
            {
                return;
            }

            _compressionSuppressDriveNavigation = true;
            SelectedCompressionDrive = matchingDrive;
            _compressionSuppressDriveNavigation = false;
        }

        /// <summary>
        /// Picks the longest drive string that prefixes the path, ignoring case. With drives "C:\"
        /// and "C:\Mount\" and path "c:\mount\data", the sort by length tries "C:\Mount\" first and
        /// returns it. Returns null when nothing matches.
        /// </summary>
        private string FindCompressionDriveForPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            return CompressionDrives
                .OrderByDescending(drive => drive.Length)
                .FirstOrDefault(drive => path.StartsWith(drive, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Directory.GetParent returns null at a root, so going up is disabled at "C:\" and
        /// whenever no path has been set.
        /// </summary>
        private bool CanCompressionGoUp()
        {
            if (string.IsNullOrWhiteSpace(CompressionCurrentPath))
            {
                return false;
            }

            var parent = Directory.GetParent(CompressionCurrentPath)?.FullName;
            return !string.IsNullOrWhiteSpace(parent);
        }

        private void CompressionGoUp()
        {
            // The parent is looked up again here, so running the command at a root does nothing.
            var parent = Directory.GetParent(CompressionCurrentPath)?.FullName;
            if (!string.IsNullOrWhiteSpace(parent))
            {
                NavigateCompressionTo(parent);
            }
        }

        private void CompressionGoToPath()
        {
            NavigateCompressionTo(CompressionPathInput);
        }

        private void CompressionNavigateDrive(object parameter)
        {
            // Only a non-blank string parameter navigates. Any other parameter type is ignored.
            if (parameter is string path && !string.IsNullOrWhiteSpace(path))
            {
                NavigateCompressionTo(path);
            }
        }

        /// <summary>
        /// Uses the row passed as the parameter, or else the selected row. Only the
        /// parent-navigator row and directories can be opened, and nothing can be opened while
        /// CanUseCompressionBrowser is false.
        /// </summary>
        private bool CanCompressionOpenEntry(object parameter)
        {
            if (!CanUseCompressionBrowser)
            {
                return false;
            }

            var entry = parameter as CompressionBrowserEntry ?? SelectedCompressionEntry;
            return entry != null && (entry.IsParentNavigator || entry.IsDirectory);
        }

        /// <summary>
        /// Mirrors CanCompressionOpenEntry at execution time. The navigator row goes up a level,
        /// directories are entered, and files are ignored.
        /// </summary>
        private void CompressionOpenEntry(object parameter)
        {
            var entry = parameter as CompressionBrowserEntry ?? SelectedCompressionEntry;
            if (entry == null)
            {
                return;
            }

            if (entry.IsParentNavigator)
            {
                CompressionGoUp();
                return;
            }

            if (!entry.IsDirectory)
            {
                return;
            }

            NavigateCompressionTo(entry.FullPath);
        }

        /// <summary>
        /// Skips the navigator row, so select-all can never put the ".." entry into an archive. The
        /// command states are raised once after the loop, so bound buttons update after the bulk
        /// change.
        /// </summary>
        private void SetCompressionSelection(bool selected)
        {
            foreach (var entry in CompressionEntries)
            {
                if (entry.IsParentNavigator)
                {
                    continue;
                }

                entry.IsSelected = selected;
            }

            RaiseCompressionCommandStates();
        }

        private void StartCompressionCreateArchive()
        {
            // Paths are compared ignoring case, so the same item listed twice in different casing
            // is archived once.
            var selectedPaths = CompressionEntries
                .Where(entry => entry.IsSelected && !entry.IsParentNavigator)
                .Select(entry => entry.FullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (selectedPaths.Count == 0)
            {
                CompressionStatus = Loc.Get("Compression.Status.NothingSelected");
                return;
            }

            // Uses Optimal when no compression level is selected. The save dialog starts in the
            // folder being browsed.
            StartCompressionCreateArchiveFromPaths(
                selectedPaths,
                SelectedCompressionLevel?.Level ?? CompressionLevel.Optimal,
                CompressionCurrentPath);
        }

        /// <summary>
        /// Shared by the browser selection and the large-file command. It suggests a name, asks for
        /// a target file and only then starts the background run.
        /// </summary>
        private void StartCompressionCreateArchiveFromPaths(
            IReadOnlyList<string> selectedPaths,
            CompressionLevel level,
            string initialDirectory)
        {
            if (selectedPaths == null || selectedPaths.Count == 0)
            {
                CompressionStatus = Loc.Get("Compression.Status.NothingSelected");
                return;
            }

            var defaultName = BuildDefaultArchiveFileName(selectedPaths);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Loc.Get("Compression.Dialog.ZipFilter"),
                FileName = defaultName,
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = string.IsNullOrWhiteSpace(initialDirectory) ? CompressionCurrentPath : initialDirectory
            };

            // ShowDialog returns a nullable bool. Only an explicit true continues; a cancelled or
            // closed dialog leaves the status unchanged.
            if (dialog.ShowDialog(_ownerWindow) != true)
            {
                return;
            }

            // The Progress<T> instance captures the synchronization context current at
            // construction. Reports from the worker therefore reach the handler on the thread that
            // called this method.
            var progress = CreateCompressionProgressReporter();
            RunCompressionOperation(
                Loc.Get("Compression.Status.Creating"),
                token => _archiveCompression.CreateZipArchive(
                    dialog.FileName,
                    selectedPaths,
                    level,
                    progress,
                    token),
                Loc.Format("Compression.Status.Created", dialog.FileName));
        }

        /// <summary>
        /// Disabled while an archive run is active. It is also disabled unless a large file is
        /// selected and still exists on disk when the command state is queried.
        /// </summary>
        private bool CanCompressLargeFile(object parameter)
        {
            if (IsCompressionBusy)
            {
                return false;
            }

            return SelectedLargeFile != null
                && !string.IsNullOrWhiteSpace(SelectedLargeFile.Path)
                && File.Exists(SelectedLargeFile.Path);
        }

        private void CompressLargeFile(object parameter)
        {
            // Repeats the existence check at execution time, because the file may have been
            // removed after the button was enabled.
            var selected = SelectedLargeFile;
            if (selected == null
                || string.IsNullOrWhiteSpace(selected.Path)
                || !File.Exists(selected.Path))
            {
                return;
            }

            var level = ResolveCompressionLevelFromKey(parameter);
            // The save dialog opens next to the file being compressed rather than in the browsed
            // folder.
            var initialDirectory = Path.GetDirectoryName(selected.Path);
            StartCompressionCreateArchiveFromPaths(
                new[] { selected.Path },
                level,
                initialDirectory);
        }

        /// <summary>
        /// Maps the command parameter's text to a level. "Store" gives NoCompression and "Fast"
        /// gives Fastest. "Maximum", null and any other text all give Optimal.
        /// </summary>
        private static CompressionLevel ResolveCompressionLevelFromKey(object parameter)
        {
            var key = parameter?.ToString();
            switch (key)
            {
                case "Store":
                    return CompressionLevel.NoCompression;
                case "Fast":
                    return CompressionLevel.Fastest;
                case "Maximum":
                    return CompressionLevel.Optimal;
                default:
                    return CompressionLevel.Optimal;
            }
        }

        private void StartCompressionExtractArchive()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Loc.Get("Compression.Dialog.ZipFilter"),
                CheckFileExists = true,
                InitialDirectory = CompressionCurrentPath
            };

            if (dialog.ShowDialog(_ownerWindow) != true)
            {
                return;
            }

            // The destination is copied into a local before the run starts. Navigating the browser
            // during extraction therefore does not change where the archive is unpacked.
            var destination = CompressionCurrentPath;
            var progress = CreateCompressionProgressReporter();
            RunCompressionOperation(
                Loc.Get("Compression.Status.Extracting"),
                token => _archiveCompression.ExtractZipArchive(
                    dialog.FileName,
                    destination,
                    progress,
                    token),
                Loc.Format("Compression.Status.Extracted", destination));
        }

        private IProgress<ArchiveCompressionProgress> CreateCompressionProgressReporter()
        {
            return new Progress<ArchiveCompressionProgress>(report =>
            {
                // A total of zero or less shows 0 and avoids a division by zero. Otherwise 3 of 12
                // items gives 25, and the result is capped at 100 in case processed exceeds total.
                CompressionProgress = report.TotalItems <= 0
                    ? 0
                    : Math.Min(100d, (report.ProcessedItems * 100d) / report.TotalItems);

                CompressionStatus = Loc.Format(
                    "Compression.Status.Progress",
                    report.ProcessedItems,
                    report.TotalItems,
                    report.CurrentItem);
            });
        }

        /// <summary>
        /// Any earlier run is cancelled first and then superseded by the new source below. The
        /// continuation is scheduled on the synchronization context current at the call. This
        /// method must therefore be called from the UI thread for the property updates to land
        /// there.
        /// </summary>
        private void RunCompressionOperation(string startStatus, Action<CancellationToken> work, string successStatus)
        {
            CancelCompressionOperation();
            // Each run keeps its own source, so a superseded run never reads or clears the newer
            // run's token, busy flag or status.
            var cancellation = new CancellationTokenSource();
            _compressionCancellation = cancellation;
            IsCompressionBusy = true;
            CompressionProgress = 0;
            CompressionStatus = startStatus;

            // Every exception is turned into a result tuple inside the task. Cancellation maps to
            // the cancelled message and any other failure to the error message with its text.
            Task.Run(() =>
            {
                try
                {
                    work(cancellation.Token);
                    return (Success: true, Message: null);
                }
                catch (OperationCanceledException)
                {
                    return (Success: false, Message: Loc.Get("Compression.Status.Cancelled"));
                }
                catch (Exception ex)
                {
                    return (Success: false, Message: Loc.Format("Compression.Status.Error", ex.Message));
                }
            }).ContinueWith(task =>
            {
                // Reading Result cannot rethrow, because the worker lambda catches every exception
                // itself.
                var result = task.Result;
                // A newer run has replaced the field. This run disposes only its own source and
                // leaves busy, progress and status to the newer run.
                if (!ReferenceEquals(_compressionCancellation, cancellation))
                {
                    cancellation.Dispose();
                    return;
                }

                IsCompressionBusy = false;
                // Failure and cancellation reset the bar to 0 instead of leaving a partial
                // percentage.
                CompressionProgress = result.Success ? 100 : 0;
                CompressionStatus = result.Success ? successStatus : result.Message;

                // The listing is reloaded only after success, so a new archive or extracted files
                // appear in the current folder.
                if (result.Success && !string.IsNullOrWhiteSpace(CompressionCurrentPath))
                {
                    RefreshCompressionBrowser();
                }

                cancellation.Dispose();
                // Clearing the field makes CancelCompressionOperation a no-op until the next run
                // starts.
                _compressionCancellation = null;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Only signals the token. The busy flag and status are reset later by the run's
        /// continuation, once the work returns or throws.
        /// </summary>
        private void CancelCompressionOperation()
        {
            _compressionCancellation?.Cancel();
        }

        /// <summary>
        /// Builds the suggested archive name from the first path. Trailing separators are trimmed
        /// first, so "C:\Data\" yields "Data". When no name remains, as for a drive root, the fixed
        /// base name is used. Characters invalid in file names become '_'. With several paths the
        /// count is appended, so ["C:\Data\", "C:\x.txt"] gives "Data_2.zip".
        /// </summary>
        private static string BuildDefaultArchiveFileName(IReadOnlyList<string> selectedPaths)
        {
            if (selectedPaths == null || selectedPaths.Count == 0)
            {
                return "Archiv.zip";
            }

            var first = Path.GetFileName(selectedPaths[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(first))
            {
                first = "Archiv";
            }

            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                first = first.Replace(invalid, '_');
            }

            if (selectedPaths.Count > 1)
            {
                first = first + "_" + selectedPaths.Count;
            }

            return first + ".zip";
        }

        private void RaiseCompressionCommandStates()
        {
            // The two computed properties have no backing field of their own, so their change
            // notifications are raised here explicitly.
            OnPropertyChanged(nameof(CanCreateCompressionArchive));
            OnPropertyChanged(nameof(CanExtractCompressionArchive));
            (CompressionRefreshBrowserCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CompressionGoUpCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CompressionGoToPathCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CompressionNavigateDriveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CompressionOpenEntryCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CompressionSelectAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CompressionDeselectAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CompressionCreateArchiveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CompressionExtractArchiveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CompressionCancelCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CompressLargeFileCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Fills the browser with a fixed folder listing for screenshots. The suppress flag is held
        /// for the whole seeding, and the finally block clears it even if a step throws.
        /// </summary>
        internal void ApplyScreenshotDemoCompression()
        {
            _compressionSuppressDriveNavigation = true;
            try
            {
                CompressionDrives.Clear();
                CompressionDrives.Add("C:\\");
                CompressionDrives.Add("D:\\");
                SelectedCompressionDrive = "C:\\";

                CompressionCurrentPath = "C:\\Users\\Demo\\Documents";
                CompressionPathInput = "C:\\Users\\Demo\\Documents";

                CompressionEntries.Clear();
                CompressionEntries.Add(CompressionBrowserEntry.CreateParentNavigator());
                CompressionEntries.Add(CreateScreenshotDemoEntry("Projects", "C:\\Users\\Demo\\Documents\\Projects", true, 0));
                CompressionEntries.Add(CreateScreenshotDemoEntry("Reports", "C:\\Users\\Demo\\Documents\\Reports", true, 0));
                CompressionEntries.Add(CreateScreenshotDemoEntry("SensorPulse-Export.zip", "C:\\Users\\Demo\\Documents\\SensorPulse-Export.zip", false, 482000));
                CompressionEntries.Add(CreateScreenshotDemoEntry("System-Report.html", "C:\\Users\\Demo\\Documents\\System-Report.html", false, 128400));
                CompressionEntries.Add(CreateScreenshotDemoEntry("Benchmark-Results.csv", "C:\\Users\\Demo\\Documents\\Benchmark-Results.csv", false, 24800));

                // The 5 passed to the Ready status matches the five demo rows added above, not
                // counting the navigator row.
                CompressionStatus = Loc.Format("Compression.Status.Ready", 5);
                RaiseCompressionCommandStates();
            }
            finally
            {
                _compressionSuppressDriveNavigation = false;
            }
        }

        private static CompressionBrowserEntry CreateScreenshotDemoEntry(
            string name,
            string fullPath,
            bool isDirectory,
            long sizeBytes)
        {
            // ModifiedUtc is set three days before the current time, so the demo dates stay recent
            // whenever the screenshot is taken.
            return new CompressionBrowserEntry
            {
                Name = name,
                FullPath = fullPath,
                IsDirectory = isDirectory,
                SizeBytes = sizeBytes,
                ModifiedUtc = DateTime.UtcNow.AddDays(-3)
            };
        }
        /// <summary>
        /// Assigned in InitializeWindowsHealthTab and null before that call.
        /// </summary>
        public ICommand RefreshWindowsHealthCommand
        {
            get;
            private set;
        }

        public bool IsWindowsHealthBusy
        {
            get { return _isWindowsHealthBusy; }
            private set
            {
                // SetProperty returns true only on an actual change. The refresh command
                // re-queries its state only then, which disables it for the length of a scan.
                if (SetProperty(ref _isWindowsHealthBusy, value))
                {
                    (RefreshWindowsHealthCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public string WindowsHealthStatus
        {
            get { return _windowsHealthStatus; }
            private set { SetProperty(ref _windowsHealthStatus, value); }
        }

        public SensorSeverity WindowsHealthOverallSeverity
        {
            get { return _windowsHealthOverallSeverity; }
            private set { SetProperty(ref _windowsHealthOverallSeverity, value); }
        }

        public string WindowsHealthOverallHeadline
        {
            get { return _windowsHealthOverallHeadline; }
            private set { SetProperty(ref _windowsHealthOverallHeadline, value); }
        }

        public string WindowsHealthOverallDetail
        {
            get { return _windowsHealthOverallDetail; }
            private set { SetProperty(ref _windowsHealthOverallDetail, value); }
        }

        public string WindowsHealthOverallStatusLabel
        {
            get { return _windowsHealthOverallStatusLabel; }
            private set { SetProperty(ref _windowsHealthOverallStatusLabel, value); }
        }

        /// <summary>
        /// Computed from the list and not raised on its own; ApplyWindowsHealthReport notifies it
        /// after rebuilding the findings.
        /// </summary>
        public bool HasWindowsHealthFindings
        {
            get { return WindowsHealthFindings.Count > 0; }
        }

        /// <summary>
        /// These three counts are plain auto-properties. Their change notifications are raised
        /// manually after each report is applied.
        /// </summary>
        public int WindowsHealthNormalCount
        {
            get;
            private set;
        }

        public int WindowsHealthWarningCount
        {
            get;
            private set;
        }

        public int WindowsHealthCriticalCount
        {
            get;
            private set;
        }

        public WindowsHealthFinding SelectedWindowsHealthFinding
        {
            get { return _selectedWindowsHealthFinding; }
            set { SetProperty(ref _selectedWindowsHealthFinding, value); }
        }

        /// <summary>
        /// A manual refresh passes true and can run whenever no scan is in progress.
        /// </summary>
        private void InitializeWindowsHealthTab()
        {
            RefreshWindowsHealthCommand = new RelayCommand(
                _ => RefreshWindowsHealth(true),
                _ => !IsWindowsHealthBusy);
        }

        /// <summary>
        /// Loads the tab lazily. A scan starts only when no findings are shown and none is running,
        /// so revisiting the tab does not rescan.
        /// </summary>
        private void EnsureWindowsHealthTabLoaded()
        {
            if (WindowsHealthFindings.Count == 0 && !IsWindowsHealthBusy)
            {
                RefreshWindowsHealth(false);
            }
        }

        /// <summary>
        /// Screenshot mode applies the demo report synchronously and never sets the busy flag.
        /// Otherwise the scan runs on a worker thread and its result is marshalled back to the
        /// dispatcher.
        /// </summary>
        private void RefreshWindowsHealth(bool forceRefresh = false)
        {
            if (ScreenshotMode.IsActive)
            {
                ApplyWindowsHealthReport(WindowsHealthMonitorService.CreateScreenshotDemoReport());
                WindowsHealthStatus = Loc.Get("WindowsHealth.Status.Ready");
                return;
            }

            // Each call takes a new generation number. If a second refresh starts while the first
            // is still scanning, only the second one's report is applied, and the first is dropped
            // when it finishes.
            var generation = Interlocked.Increment(ref _windowsHealthRefreshGeneration);
            IsWindowsHealthBusy = true;
            WindowsHealthStatus = Loc.Get("WindowsHealth.Status.Scanning");

            // The sensor collection is read on the calling thread before the worker starts.
            var sensors = _main.Sensors;
            Task.Run(() =>
            {
                WindowsHealthReport report;
                try
                {
                    report = WindowsHealthMonitorService.Analyze(sensors);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogWarning("Windows health scan failed: " + ex.Message, "WindowsHealth");
                    // A failed scan still produces a report with Unknown severity and no findings.
                    // The busy flag is then cleared and the tab shows an unavailable message
                    // instead of staying in the scanning state.
                    report = new WindowsHealthReport
                    {
                        OverallSeverity = SensorSeverity.Unknown,
                        OverallHeadline = Loc.Get("WindowsHealth.Overall.Unavailable"),
                        OverallDetail = Loc.Get("WindowsHealth.Overall.Unavailable.Detail"),
                        OverallStatusLabel = Loc.Get("Health.Status.Unknown"),
                        GeneratedUtc = DateTime.UtcNow,
                        Findings = Array.Empty<WindowsHealthFinding>()
                    };
                }

                // With no application dispatcher, the report is applied directly on the worker
                // thread and without the generation check.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    ApplyWindowsHealthReport(report);
                    IsWindowsHealthBusy = false;
                    WindowsHealthStatus = Loc.Get("WindowsHealth.Status.Ready");
                    return;
                }

                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // Stale generations and a disposed view model skip the update. A dropped stale
                    // result leaves the busy flag to the newer scan.
                    if (generation != _windowsHealthRefreshGeneration || _disposed)
                    {
                        return;
                    }

                    ApplyWindowsHealthReport(report);
                    IsWindowsHealthBusy = false;
                    WindowsHealthStatus = Loc.Get("WindowsHealth.Status.Ready");
                }));
            });
        }

        /// <summary>
        /// Replaces the whole tab state with one report and ignores a null report. Null text fields
        /// become empty strings, and null findings are skipped.
        /// </summary>
        private void ApplyWindowsHealthReport(WindowsHealthReport report)
        {
            if (report == null)
            {
                return;
            }

            WindowsHealthOverallSeverity = report.OverallSeverity;
            WindowsHealthOverallHeadline = report.OverallHeadline ?? string.Empty;
            WindowsHealthOverallDetail = report.OverallDetail ?? string.Empty;
            WindowsHealthOverallStatusLabel = report.OverallStatusLabel ?? string.Empty;

            WindowsHealthFindings.Clear();

            int normalCount = 0;
            int warningCount = 0;
            int criticalCount = 0;

            if (report.Findings != null)
            {
                foreach (var finding in report.Findings)
                {
                    if (finding == null)
                    {
                        continue;
                    }

                    WindowsHealthFindings.Add(finding);
                    // Only Critical, Warning and Normal are tallied; any other severity is listed
                    // but counted in none. For findings [Critical, Normal, Unknown, null] the list
                    // shows three rows, and the counts are 1 normal, 0 warning and 1 critical.
                    switch (finding.Severity)
                    {
                        case SensorSeverity.Critical:
                            criticalCount++;
                            break;
                        case SensorSeverity.Warning:
                            warningCount++;
                            break;
                        case SensorSeverity.Normal:
                            normalCount++;
                            break;
                    }
                }
            }

            WindowsHealthNormalCount = normalCount;
            WindowsHealthWarningCount = warningCount;
            WindowsHealthCriticalCount = criticalCount;
            OnPropertyChanged(nameof(WindowsHealthNormalCount));
            OnPropertyChanged(nameof(WindowsHealthWarningCount));
            OnPropertyChanged(nameof(WindowsHealthCriticalCount));

            // The first finding is preselected so the detail pane has content. An empty report
            // clears the selection.
            SelectedWindowsHealthFinding = WindowsHealthFindings.Count > 0 ? WindowsHealthFindings[0] : null;
            OnPropertyChanged(nameof(HasWindowsHealthFindings));
        }

        /// <summary>
        /// Does nothing outside screenshot mode. Inside it, the demo report is shown without
        /// starting a scan.
        /// </summary>
        internal void SeedScreenshotWindowsHealthIfNeeded()
        {
            if (!ScreenshotMode.IsActive)
            {
                return;
            }

            ApplyWindowsHealthReport(WindowsHealthMonitorService.CreateScreenshotDemoReport());
            WindowsHealthStatus = Loc.Get("WindowsHealth.Status.Ready");
        }
        /// <summary>
        /// Immutable capture of the five benchmark scores. The constructor is private, so instances
        /// come from FromCurrent or from default, where all scores are zero. Matches is true only
        /// when every score equals the given value.
        /// </summary>
        private readonly struct BenchmarkScoreboardSnapshot
        {
            public int Cpu { get; }
            public int Memory { get; }
            public int Disk { get; }
            public int Network { get; }
            public int Gpu { get; }

            private BenchmarkScoreboardSnapshot(int cpu, int memory, int disk, int network, int gpu)
            {
                Cpu = cpu;
                Memory = memory;
                Disk = disk;
                Network = network;
                Gpu = gpu;
            }

            public static BenchmarkScoreboardSnapshot FromCurrent(ToolsViewModel vm)
            {
                return new BenchmarkScoreboardSnapshot(
                    vm.BenchmarkCpuScore,
                    vm.BenchmarkMemoryScore,
                    vm.BenchmarkDiskScore,
                    vm.BenchmarkNetworkScore,
                    vm.BenchmarkGpuScore);
            }

            public bool Matches(int cpu, int memory, int disk, int network, int gpu)
            {
                return Cpu == cpu
                    && Memory == memory
                    && Disk == disk
                    && Network == network
                    && Gpu == gpu;
            }
        }
    }
}
