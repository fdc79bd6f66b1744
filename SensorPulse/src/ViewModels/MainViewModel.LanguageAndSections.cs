/*
 * Keeps the main view model's derived UI state in step with changes underneath it. It caches
 * whether stored readings exist and raises change notifications and command re-queries for
 * licensing, history and navigation. It also formats hardware-access errors, switches the
 * language, rebuilds localized option lists and moves between main content sections. Installed
 * programs are scanned on a background task, then on the UI thread saved, grouped by category and
 * copied into a filtered view whose disk bars scale to the largest shown entry. Restarts into
 * another elevation mode use an interlocked flag so only one switch runs at a time, and they roll
 * back the stored preference when the relaunch fails. Sensor pruning builds the set of identifiers
 * to keep from the latest samples and drops view models or deferred samples outside it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using SensorPulse.Models;
using SensorPulse.Services;
using SensorPulse.Helpers;
using SensorPulse.Localization;

namespace SensorPulse.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Asks the database again whether any reading is stored and caches the answer in
    /// _hasStoredReadingHistory. Notifications go out only when availability flips, unless
    /// notifyAlways forces them. A null cache counts as false, so the first call that finds rows
    /// also notifies.
    /// </summary>
    private void RefreshStoredReadingHistoryCache(bool notifyAlways = false)
    {
        bool wasAvailable = _hasStoredReadingHistory ?? false;
        bool hasRows = false;
        try
        {
            // A missing database and a query that throws both resolve to no rows, so history
            // features show as unavailable instead of the refresh failing.
            hasRows = _database?.HasAnyStoredReadings() ?? false;
        }
        catch
        {
            hasRows = false;
        }

        _hasStoredReadingHistory = hasRows;
        if (notifyAlways || wasAvailable != hasRows)
            NotifyHistoryAccessPropertiesChanged();
    }

    private void NotifyHistoryAccessPropertiesChanged()
    {
        // The computed access flag goes into the shared ReadingHistoryAccess object before any
        // notification is raised, so that object and the bindings agree.
        ReadingHistoryAccess.IsAvailable = HasReadingHistoryAccess;
        OnPropertyChanged(nameof(HasStoredReadingHistory));
        OnPropertyChanged(nameof(HasReadingHistoryAccess));
        OnPropertyChanged(nameof(IsHistoryAvailable));
        OnPropertyChanged(nameof(IsSensorHistoryAvailable));
        OnPropertyChanged(nameof(HistoryButtonToolTip));
        // Sensor detail tooltips depend on history availability, so every sensor in every group is
        // told to re-evaluate its tooltip.
        RefreshSensorDetailToolTips();
    }

    private void RefreshSensorDetailToolTips()
    {
        foreach (var group in SensorGroups)
        {
            foreach (var sensor in group.Sensors)
                sensor.NotifyDetailToolTipChanged();
        }
    }

    /// <summary>
    /// Raises every property and command whose value or CanExecute depends on licensing, including
    /// history access through NotifyHistoryAccessPropertiesChanged. A newly gated feature needs its
    /// property and command added here, or bound controls keep showing the old state.
    /// </summary>
    private void NotifyLicensedFeaturePropertiesChanged()
    {
        OnPropertyChanged(nameof(IsLicensedFeatureAvailable));
        OnPropertyChanged(nameof(IsToolsHubAvailable));
        OnPropertyChanged(nameof(IsTaskManagerAvailable));
        NotifyHistoryAccessPropertiesChanged();
        OnPropertyChanged(nameof(IsSystemReportAvailable));
        OnPropertyChanged(nameof(IsDiagnosticExportAvailable));
        OnPropertyChanged(nameof(IsSqlAdminAvailable));
        OnPropertyChanged(nameof(IsAktivhalterAvailable));
        OnPropertyChanged(nameof(IsAutomationAvailable));
        OnPropertyChanged(nameof(IsGroupMonitoringAvailable));
        OnPropertyChanged(nameof(SqlAdminButtonToolTip));
        OnPropertyChanged(nameof(AktivhalterSectionToolTip));
        OnPropertyChanged(nameof(AutomationSectionToolTip));
        OnPropertyChanged(nameof(ToolsButtonToolTip));
        OnPropertyChanged(nameof(TaskManagerButtonToolTip));
        OnPropertyChanged(nameof(HistoryButtonToolTip));
        OnPropertyChanged(nameof(SystemReportButtonToolTip));
        OnPropertyChanged(nameof(GroupMonitoringMenuToolTip));
        OnPropertyChanged(nameof(AktivhalterEnabled));
        OnPropertyChanged(nameof(LocalApiEnabled));
        OnPropertyChanged(nameof(MetricsCsvExportEnabled));
        OnPropertyChanged(nameof(AlertSoundOnCritical));
        OnPropertyChanged(nameof(AlertSwitchProfileOnCritical));
        OnPropertyChanged(nameof(AutoQuietOnHighTemperature));
        OnPropertyChanged(nameof(AktivhalterStatusText));
        // The two export commands are held in fields that may not be assigned yet, hence the
        // null-conditional calls.
        _exportHtmlReportCommand?.RaiseCanExecuteChanged();
        _exportDiagnosticCommand?.RaiseCanExecuteChanged();

        (ShowToolsSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ShowTaskManagerSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ShowSystemReportSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ShowSensorsSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ShowProgramsSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (FilterBySeverityCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ToggleMonitoringCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Stores the detail and whether it came from a sensor read, logs it only when it is not blank,
    /// then rebuilds the shown message. A null or empty detail clears the displayed error.
    /// </summary>
    private void SetHardwareError(string? detail, bool readFailure)
    {
        _hardwareErrorDetail = detail;
        _hardwareErrorFromRead = readFailure;
        if (!string.IsNullOrWhiteSpace(detail))
        {
            ApplicationLogger.LogWarning(
                (readFailure ? "Sensor read failed: " : "Hardware monitoring issue: ") + detail,
                nameof(MainViewModel));
        }
        RefreshHardwareErrorDisplay();
    }

    private void RefreshHardwareErrorDisplay()
    {
        // Kept apart from SetHardwareError so a language change can render the stored detail again
        // in the new language without logging it a second time.
        HardwareError = BuildPersistentHardwareError();
    }

    private string? BuildPersistentHardwareError()
    {
        if (string.IsNullOrEmpty(_hardwareErrorDetail))
            return null;

        // Read failures are wrapped in the localized read-failed template, while other issues use
        // the detail text as it is. Both then pass through the restricted-access template.
        var baseMessage = _hardwareErrorFromRead
            ? Loc.Format("Main.HardwareAccess.ReadFailed", _hardwareErrorDetail)
            : _hardwareErrorDetail;
        return BuildHardwareAccessMessage(baseMessage);
    }

    private static string BuildHardwareAccessMessage(string details)
    {
        var message = Loc.Format("Main.HardwareAccess.Restricted", details);
        // The run-as-administrator hint is appended only when the current process is not elevated.
        if (!ProcessElevationHelper.IsElevated())
            message += Loc.Get("Main.HardwareAccess.UseAdmin");
        return message;
    }

    /// <summary>
    /// Returns at once when the language is already current, so choosing the same option neither
    /// rewrites the setting nor prompts again.
    /// </summary>
    private void ApplyLanguage(AppLanguage language)
    {
        if (LocalizationService.CurrentLanguage == language)
            return;

        LocalizationService.Apply(language);
        // The setting is written only once settings are ready. A failed write is swallowed, so the
        // language still changes for this session.
        if (_settingsReady)
        {
            try
            {
                _database.SetSetting(
                    LanguageSettingKey,
                    LocalizationService.ToSettingValue(language));
            }
            catch
            {
            }
        }

        // The task is discarded without awaiting. This loses nothing, because
        // PromptLanguagePackDownloadAsync shows its dialog synchronously and returns a completed
        // task on every path.
        if (LanguagePackService.CurrentLanguageNeedsLanguagePack())
            _ = PromptLanguagePackDownloadAsync();
    }

    /// <summary>
    /// Asks whether to get the missing language pack. On yes, it opens the settings window on its
    /// "appearance" page, but only when the application's main window is a MainWindow.
    /// </summary>
    private Task PromptLanguagePackDownloadAsync()
    {
        if (!ThemedDialogHelper.ShowYesNo(
                null,
                Loc.Get("Main.LanguagePack.Missing.Title"),
                Loc.Get("Main.LanguagePack.Missing.Message")))
        {
            return Task.CompletedTask;
        }

        if (System.Windows.Application.Current?.MainWindow is MainWindow w)
            w.ShowSettingsWindow("appearance");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lists only the languages whose UI resources are available, in a fixed order. If none are
    /// available, English is added and applied anyway. If the current language dropped out, German
    /// is chosen when listed, otherwise the first entry. Example: English and Polish available and
    /// French current, so German is absent and English is applied.
    /// </summary>
    public void RebuildLanguageOptions()
    {
        var previous = LocalizationService.CurrentLanguage;
        LanguageOptions.Clear();
        AddLanguageOptionIfAvailable(AppLanguage.German, "Main.Button.Language.ToGerman");
        AddLanguageOptionIfAvailable(AppLanguage.English, "Main.Button.Language.ToEnglish");
        AddLanguageOptionIfAvailable(AppLanguage.French, "Main.Button.Language.ToFrench");
        AddLanguageOptionIfAvailable(AppLanguage.Spanish, "Main.Button.Language.ToSpanish");
        AddLanguageOptionIfAvailable(AppLanguage.Italian, "Main.Button.Language.ToItalian");
        AddLanguageOptionIfAvailable(AppLanguage.Polish, "Main.Button.Language.ToPolish");

        if (LanguageOptions.Count == 0)
        {
            LanguageOptions.Add(new LanguageOption(AppLanguage.English, "Main.Button.Language.ToEnglish"));
            ApplyLanguage(AppLanguage.English);
            previous = AppLanguage.English;
        }
        else if (!LanguageOptions.Any(option => option.Language == previous))
        {
            var fallback = LanguageOptions.Any(option => option.Language == AppLanguage.German)
                ? AppLanguage.German
                : LanguageOptions[0].Language;
            ApplyLanguage(fallback);
            previous = fallback;
        }

        // After the branches above, previous is always one of the listed languages, so the first
        // lookup always matches and the second lookup is only a guard.
        _selectedLanguageOption = LanguageOptions.FirstOrDefault(o => o.Language == previous)
                                  ?? LanguageOptions.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedLanguageOption));
    }

    private void AddLanguageOptionIfAvailable(AppLanguage language, string labelKey)
    {
        if (!LanguagePackService.IsUiLanguageAvailable(language))
            return;
        LanguageOptions.Add(new LanguageOption(language, labelKey));
    }

    /// <summary>
    /// Recreates the three method entries (modes 0, 1 and 2) so their labels follow the current
    /// language. It then selects the entry whose mode equals the stored method cast to int, falling
    /// back to mode 0 when the stored value lies outside that range.
    /// </summary>
    public void RebuildAktivhalterMethodOptions()
    {
        var previous = _aktivhalterSettings.Method;
        AktivhalterMethodOptions.Clear();
        AktivhalterMethodOptions.Add(new AktivhalterMethodOption(
            0,
            "Aktivhalter.Method.System"));
        AktivhalterMethodOptions.Add(new AktivhalterMethodOption(
            1,
            "Aktivhalter.Method.Mouse"));
        AktivhalterMethodOptions.Add(new AktivhalterMethodOption(
            2,
            "Aktivhalter.Method.Shift"));

        _selectedAktivhalterMethod = AktivhalterMethodOptions.FirstOrDefault(o => o.Mode == (int)previous)
                                     ?? AktivhalterMethodOptions.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedAktivhalterMethod));
    }
    /// <summary>
    /// Sections that are not available are refused without feedback. Choosing the section already
    /// shown changes nothing, except for System Report, where it raises
    /// SystemReportRefreshRequested so a second click reloads the report.
    /// </summary>
    private void SetMainSection(MainContentSection section)
    {
        if (!CanActivateMainSection(section))
            return;

        if (_mainSection == section)
        {
            if (section == MainContentSection.SystemReport)
                SystemReportRefreshRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        _mainSection = section;
        OnPropertyChanged(nameof(ShowSensorsSection));
        OnPropertyChanged(nameof(ShowProgramsSection));
        OnPropertyChanged(nameof(ShowToolsSection));
        OnPropertyChanged(nameof(ShowTaskManagerSection));
        OnPropertyChanged(nameof(ShowSystemReportSection));
        (ToggleMonitoringCommand as RelayCommand)?.RaiseCanExecuteChanged();
        // Installed programs are scanned lazily on the first visit and not again while a scan runs
        // or after one has succeeded. After a failed scan _programsLoaded stays false, so the next
        // visit tries again.
        if (section == MainContentSection.Programs && !_programsLoaded && !_programsLoading)
            RefreshPrograms();
        // Hardware monitoring also starts lazily, the first time the Sensors section is shown.
        if (section == MainContentSection.Sensors)
            EnsureSensorsMonitoringStarted();
    }

    /// <summary>
    /// Runs once: the flag is set before StartMonitoring and is not reset anywhere in this code, so
    /// later calls return immediately.
    /// </summary>
    private void EnsureSensorsMonitoringStarted()
    {
        if (_sensorsMonitoringStarted)
            return;

        _sensorsMonitoringStarted = true;
        StartMonitoring();
        ApplicationLogger.LogInfo("Hardware monitoring started.", nameof(MainViewModel));
    }

    private void NotifyMainNavigationLockChanged()
    {
        OnPropertyChanged(nameof(IsMainNavigationLocked));
        (ShowSensorsSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ShowProgramsSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ShowToolsSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ShowTaskManagerSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ShowSystemReportSectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (FilterBySeverityCommand as RelayCommand)?.RaiseCanExecuteChanged();
        _exportHtmlReportCommand?.RaiseCanExecuteChanged();
        (ToggleMonitoringCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Only the three licensed sections are gated. Sensors, Programs and any other value are always
    /// allowed.
    /// </summary>
    private bool CanActivateMainSection(MainContentSection section) =>
        section switch
        {
            MainContentSection.Tools => IsToolsHubAvailable,
            MainContentSection.TaskManager => IsTaskManagerAvailable,
            MainContentSection.SystemReport => IsSystemReportAvailable,
            _ => true
        };

    /// <summary>
    /// The scan runs on the thread pool, and its continuation runs on the synchronization context
    /// captured at this call. It must therefore be started from the UI thread, so that collection
    /// and status updates land there. The _programsLoading flag blocks overlapping scans and is
    /// cleared in finally together with ProgramsLoading.Complete, whether the scan succeeded or
    /// not.
    /// </summary>
    private void RefreshPrograms()
    {
        if (_programsLoading)
            return;
        _programsLoading = true;
        ProgramsLoading.Begin("Main.Programs.Loading.Title", "Main.Programs.Status.Loading");
        ProgramsLoading.Report(15, "Main.Programs.Status.Loading");
        ProgramsStatusText = Loc.Get("Main.Programs.Status.Loading");
        Task.Run(() => InstalledAppsScanner.Scan())
            .ContinueWith(task =>
            {
                try
                {
                    // A faulted scan leaves the previous program list untouched and only shows the
                    // error status.
                    if (task.IsFaulted)
                    {
                        ProgramsStatusText = Loc.Get("Main.Programs.Status.Error");
                        return;
                    }

                    ProgramsLoading.Report(70, "Main.Programs.Status.Loading");
                    try
                    {
                        // The snapshot save is best effort. A failure is logged, and the scan
                        // results are shown anyway.
                        _database.SaveInstalledApps(task.Result);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogger.LogWarning("Program snapshot save failed: " + ex.Message, nameof(MainViewModel));
                    }

                    ApplyProgramScanResults(task.Result);
                    _programsLoaded = true;
                    ProgramsLoading.Report(100, "Window.Loading.Step.Ready");
                }
                finally
                {
                    _programsLoading = false;
                    ProgramsLoading.Complete();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Entries are sorted by name, then grouped by CategoryKey without regard to case, so "Games"
    /// and "games" share one category. Categories enter ProgramCategories in the order of their
    /// alphabetically first entry. The filtered view is then rebuilt and the status reports the
    /// total count.
    /// </summary>
    private void ApplyProgramScanResults(IReadOnlyList<InstalledAppEntry> entries)
    {
        ProgramCategories.Clear();
        var categories = new Dictionary<string, InstalledAppCategoryViewModel>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            if (!categories.TryGetValue(entry.CategoryKey, out var category))
            {
                category = new InstalledAppCategoryViewModel(entry.CategoryKey);
                categories[entry.CategoryKey] = category;
                ProgramCategories.Add(category);
            }

            category.Apps.Add(new InstalledAppViewModel(entry, category.DisplayName));
        }

        RebuildFilteredProgramCategories();
        ProgramsStatusText = Loc.Format("Main.Programs.Status.Ready", CountPrograms(ProgramCategories));
    }

    private static int CountPrograms(IEnumerable<InstalledAppCategoryViewModel> categories)
    {
        var count = 0;
        foreach (var category in categories)
            count += category.Apps.Count;
        return count;
    }

    /// <summary>
    /// Builds the shown view. Categories are sorted by display name. Within each, apps match when
    /// the trimmed search text occurs in their name or source label, ignoring case, and they are
    /// sorted by name. Categories with no match are dropped. New category objects keep
    /// ProgramCategories untouched, while app view models are shared by both. FilteredPrograms gets
    /// the same apps as one flat list in the same order.
    /// </summary>
    private void RebuildFilteredProgramCategories()
    {
        FilteredProgramCategories.Clear();
        FilteredPrograms.Clear();
        var query = (_programSearchText ?? string.Empty).Trim();

        foreach (var category in ProgramCategories.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            IEnumerable<InstalledAppViewModel> apps = string.IsNullOrEmpty(query)
                ? category.Apps
                : category.Apps.Where(app =>
                    app.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    || app.SourceKindLabel.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

            var ordered = apps.OrderBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (ordered.Count == 0)
                continue;

            var clone = new InstalledAppCategoryViewModel(category.CategoryKey);
            foreach (var app in ordered)
            {
                clone.Apps.Add(app);
                FilteredPrograms.Add(app);
            }
            FilteredProgramCategories.Add(clone);
        }

        UpdateProgramDiskBarPercents();

        // Before the first successful load, the status keeps its loading or initial text.
        if (_programsLoaded)
        {
            var shown = CountPrograms(FilteredProgramCategories);
            ProgramsStatusText = string.IsNullOrEmpty(query)
                ? Loc.Format("Main.Programs.Status.Ready", shown)
                : Loc.Format("Main.Programs.Status.Filtered", shown, query);
        }
    }

    /// <summary>
    /// Scales each bar to the largest known size in the list. Example: sizes of 200 MB, 50 MB and
    /// unknown give 100, 25 and null. Zero or missing sizes give null, and when no entry has a
    /// positive size every bar is null, so there is no division by zero.
    /// </summary>
    private static void UpdateProgramDiskBarPercents(IReadOnlyList<InstalledAppViewModel> programs)
    {
        long maxDiskBytes = 0L;
        foreach (var program in programs)
        {
            if (program.DiskBytes.HasValue && program.DiskBytes.Value > maxDiskBytes)
                maxDiskBytes = program.DiskBytes.Value;
        }

        foreach (var program in programs)
        {
            double? percent = null;
            if (maxDiskBytes > 0L && program.DiskBytes.HasValue && program.DiskBytes.Value > 0L)
                percent = program.DiskBytes.Value * 100.0 / maxDiskBytes;
            program.SetDiskSizeBarPercent(percent);
        }
    }

    /// <summary>
    /// Uses the filtered list, so bars are relative to the largest program currently shown and
    /// change as the search text changes.
    /// </summary>
    private void UpdateProgramDiskBarPercents() =>
        UpdateProgramDiskBarPercents(FilteredPrograms);

    /// <summary>
    /// Parameters that are not app view models are ignored. Games get the overlay prepared before
    /// launch. A launch error goes into the programs status text instead of propagating.
    /// </summary>
    private void LaunchProgram(object? parameter)
    {
        if (parameter is not InstalledAppViewModel app)
            return;
        if (app.IsGame)
            EnsureGameOverlayForLaunch();
        try
        {
            InstalledAppsLauncher.Launch(app.LaunchPath);
        }
        catch (Exception ex)
        {
            ProgramsStatusText = Loc.Format("Main.Programs.Status.LaunchFailed", ex.Message);
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e) => RefreshLocalizedText();

    private void OnLanguagePacksChanged(object? sender, EventArgs e) => RebuildLanguageOptions();

    /// <summary>
    /// Renders all language-dependent state again after a language change. Option lists are rebuilt
    /// so labels and selections follow the new language. The access-level hint cache is cleared
    /// before the hint is recomputed. Computed text properties are notified so bindings read them
    /// again.
    /// </summary>
    private void RefreshLocalizedText()
    {
        RebuildRefreshOptions();
        RebuildAktivhalterMethodOptions();
        InvalidateAccessLevelHintCache();
        UpdateAccessLevelHint(null);
        RefreshHardwareErrorDisplay();
        OnPropertyChanged(nameof(MonitoringButtonText));
        UpdateSummary();
        OnPropertyChanged(nameof(SearchEmptyMessage));
        OnPropertyChanged(nameof(SeverityFilterHint));
        OnPropertyChanged(nameof(ActiveFilterHint));
        OnPropertyChanged(nameof(RefreshIntervalText));
        OnPropertyChanged(nameof(RetentionText));
        RebuildRetentionPresets();
        OnPropertyChanged(nameof(ActiveAlertsTitle));
        OnPropertyChanged(nameof(MonitoringStatusText));
        OnPropertyChanged(nameof(StatusBarSensorText));
        OnPropertyChanged(nameof(NextUpdateStatusText));
        OnPropertyChanged(nameof(ShowNextUpdateStatusInFooter));
        OnPropertyChanged(nameof(NextUpdateDisplay));
        OnPropertyChanged(nameof(ShowManualRefreshButton));
        OnPropertyChanged(nameof(ShowRefreshNowButton));
        OnPropertyChanged(nameof(IsAutoRefreshEnabled));
        OnPropertyChanged(nameof(StatusLineText));
        SyncSelectedLanguageOption();
        OnPropertyChanged(nameof(ApplicationVersionDisplay));
        OnPropertyChanged(nameof(InitializationProgressText));
        _aktivhalter.RefreshLocalizedStatus();
        OnPropertyChanged(nameof(AktivhalterStatusText));
        RefreshLicenseState();

        foreach (var alert in Alerts)
            alert.NotifySeverityTextChanged();

        RefreshSensorGroupLocalizedNames();
        RefreshSmartTips(0);
        // When a UI dispatcher is known, the per-sensor refresh is queued at background priority
        // so it runs after more urgent work. Otherwise it runs inline.
        var dispatcher = _uiDispatcher;
        if (dispatcher is null)
            RefreshSensorLocalizedPresentation();
        else
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RefreshSensorLocalizedPresentation));
        // Programs that were never loaded have no localized data to refresh, so only the initial
        // status text is set.
        if (_programsLoaded)
            RefreshProgramLocalizedText();
        else
            ProgramsStatusText = Loc.Get("Main.Programs.Status.Initial");

        RefreshLocalApiActivityStatus();
    }

    /// <summary>
    /// Notifies only when the selection moves to a different option instance. If the current
    /// language is not listed, the selection is left as it is.
    /// </summary>
    private void SyncSelectedLanguageOption()
    {
        var current = LocalizationService.CurrentLanguage;
        var match = LanguageOptions.FirstOrDefault(o => o.Language == current);
        if (match == null || ReferenceEquals(_selectedLanguageOption, match))
            return;

        _selectedLanguageOption = match;
        OnPropertyChanged(nameof(SelectedLanguageOption));
    }

    private void RefreshSensorGroupLocalizedNames()
    {
        foreach (var group in SensorGroups)
        {
            // The favorites group gets a fixed localized name. Other groups derive a title from
            // their sensors' info, which the group uses as its fallback name.
            var fallback = group.IsFavorites
                ? Loc.Get("Favorites.GroupName")
                : SensorGroupDisplayHelper.ChooseBestGroupTitle(group.Sensors.Select(s => s.Info));

            group.RefreshLocalizedDisplayName(fallback);
        }
    }

    private void RefreshSensorLocalizedPresentation()
    {
        foreach (var sensor in Sensors)
            sensor.NotifyLocalizedPresentationChanged();
    }

    /// <summary>
    /// Category names are refreshed before their apps, since each app receives its category's new
    /// display name. The filtered view is then rebuilt from the refreshed categories.
    /// </summary>
    private void RefreshProgramLocalizedText()
    {
        foreach (var category in ProgramCategories)
        {
            category.RefreshLocalizedDisplayName();
            foreach (var app in category.Apps)
                app.RefreshLocalizedText(category.DisplayName);
        }

        RebuildFilteredProgramCategories();
        ProgramsStatusText = Loc.Format("Main.Programs.Status.Ready", CountPrograms(ProgramCategories));
    }

    /// <summary>
    /// Keeps the chosen interval across the rebuild. The current seconds, or 3 when nothing is
    /// selected, are normalized and matched first. If no option has that value, 3 seconds is tried,
    /// then the first option.
    /// </summary>
    private void RebuildRefreshOptions()
    {
        var previousSeconds = NormalizeAutoRefreshSeconds(_selectedRefreshOption?.Seconds ?? 3);
        RefreshOptions.Clear();
        foreach (var (key, seconds) in RefreshOptionDefinitions)
            RefreshOptions.Add(new RefreshOption(key, seconds));

        _selectedRefreshOption = RefreshOptions.FirstOrDefault(o => o.Seconds == previousSeconds)
                                 ?? RefreshOptions.FirstOrDefault(o => o.Seconds == 3)
                                 ?? RefreshOptions.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedRefreshOption));
        OnPropertyChanged(nameof(RefreshIntervalText));
    }

    /// <summary>
    /// The compare-exchange of _modeSwitchInProgress from 0 to 1 lets one mode switch through; a
    /// call made while one is pending returns. The elevated preference is saved before the relaunch
    /// and restored, together with the flag, if the relaunch fails. On success the dashboard filter
    /// is reset, shutdown is prepared and the single-instance mutex is released before the
    /// application shuts down.
    /// </summary>
    private void RestartAsAdministrator()
    {
        if (Interlocked.CompareExchange(ref _modeSwitchInProgress, 1, 0) != 0)
            return;

        var previousPreference = PreferElevatedMode;
        PersistPreferElevatedMode(true);

        var currentProcessId = Process.GetCurrentProcess().Id;
        if (!ProcessElevationHelper.TryRestartAsAdministrator(currentProcessId))
        {
            Interlocked.Exchange(ref _modeSwitchInProgress, 0);
            PersistPreferElevatedMode(previousPreference);
            return;
        }

        ResetDashboardFilterForElevationModeSwitch();
        PrepareForShutdown();
        if (Application.Current is App app)
            app.ReleaseSingleInstanceMutexForHandoff();
        ApplicationLogger.LogInfo($"Elevated restart accepted; shutting down non-elevated instance {currentProcessId}.", nameof(MainViewModel));
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Mirrors RestartAsAdministrator with the preference set to false. The flag is not reset on
    /// success, because this instance is shutting down.
    /// </summary>
    private void RestartAsNormalUser()
    {
        if (Interlocked.CompareExchange(ref _modeSwitchInProgress, 1, 0) != 0)
            return;

        var previousPreference = PreferElevatedMode;
        PersistPreferElevatedMode(false);

        var currentProcessId = Process.GetCurrentProcess().Id;
        if (!ProcessElevationHelper.TryRestartAsNormalUser(currentProcessId))
        {
            Interlocked.Exchange(ref _modeSwitchInProgress, 0);
            PersistPreferElevatedMode(previousPreference);
            return;
        }

        ResetDashboardFilterForElevationModeSwitch();
        PrepareForShutdown();
        if (Application.Current is App app)
            app.ReleaseSingleInstanceMutexForHandoff();
        ApplicationLogger.LogInfo($"Normal-user restart launched; shutting down elevated instance {currentProcessId}.", nameof(MainViewModel));
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Writes the preference to the store first, then updates the bound property.
    /// </summary>
    private void PersistPreferElevatedMode(bool preferElevated)
    {
        ElevationPreferenceStore.Save(preferElevated);
        PreferElevatedMode = preferElevated;
    }

    /// <summary>
    /// The bundled install may block on an elevation prompt, so it runs on the thread pool. The UI
    /// refresh is marshalled through the application dispatcher at background priority and is
    /// skipped when no application is current. A poll is requested only when the install reports
    /// success.
    /// </summary>
    private void InstallPawnIo()
    {
        _ = Task.Run(() =>
        {
            var installed = PawnIoSetupHelper.TryInstallBundled(allowElevation: true);
            Application.Current?.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    NotifyHardwareAccessPropertiesChanged();
                    UpdateAccessLevelHint(_lastRawSamples);
                    if (installed)
                        RequestAutoPoll();
                }),
                DispatcherPriority.Background);
        });
    }

    /// <summary>
    /// Inactive sensors are collected first and removed afterwards, so Sensors is not changed while
    /// it is being enumerated.
    /// </summary>
    private void RemoveInactiveSensorsFromUi()
    {
        var inactive = new List<SensorViewModel>();
        foreach (var sensor in Sensors)
        {
            if (sensor.IsInactive)
                inactive.Add(sensor);
        }

        if (inactive.Count > 0)
            RemoveSensorsFromUi(inactive);
    }

    /// <summary>
    /// Removes every mapped sensor whose identifier is not kept for these samples, and returns true
    /// only when something was removed. Null samples or an empty map change nothing.
    /// </summary>
    private bool RemoveUndeliveringSensorsFromUi(
        IReadOnlyList<SensorSample> samples,
        bool showInactive)
    {
        if (samples is null || _sensorMap.Count == 0)
            return false;

        var retainedIds = BuildRetainedSensorIds(samples, showInactive);
        var stale = new List<SensorViewModel>();
        // Stale sensors are only collected here, and removal happens after the loop, so _sensorMap
        // is not altered while its keys are enumerated.
        foreach (var id in _sensorMap.Keys)
        {
            if (!retainedIds.Contains(id))
                stale.Add(_sensorMap[id]);
        }

        if (stale.Count == 0)
            return false;

        RemoveSensorsFromUi(stale);
        return true;
    }

    /// <summary>
    /// Drops deferred samples for sensors that the latest samples would not keep. ToArray snapshots
    /// the keys before any removal from the dictionary.
    /// </summary>
    private void PruneUndeliveringDeferredSamples(
        IReadOnlyList<SensorSample> samples,
        bool showInactive)
    {
        if (_deferredPollSamples.Count == 0 || samples is null)
            return;

        var retainedIds = BuildRetainedSensorIds(samples, showInactive);
        foreach (var key in _deferredPollSamples.Keys.Where(id => !retainedIds.Contains(id)).ToArray())
            _deferredPollSamples.Remove(key);
    }

    /// <summary>
    /// Identifiers are compared ordinally, so matching is exact and case-sensitive. Samples with no
    /// info or an empty identifier are skipped. Disabled sensors are kept even when they would not
    /// be shown, and background health sensor identifiers are always appended.
    /// </summary>
    private HashSet<string> BuildRetainedSensorIds(
        IReadOnlyList<SensorSample> samples,
        bool showInactive)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sample in samples)
        {
            if (sample?.Info is null)
                continue;
            var id = sample.Info.Identifier;
            if (string.IsNullOrEmpty(id))
                continue;

            if (_disabledSensorIds.Contains(id) || ShouldShowSensorOnDashboard(sample, showInactive))
                ids.Add(id);
        }

        AppendBackgroundHealthSensorIds(ids);
        return ids;
    }
}
