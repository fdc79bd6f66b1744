/*
 * Applies poll-cycle results to the dashboard's view-model state and keeps the sensor groups in
 * line with it. FlushPendingUiUpdate swaps out the pending result under a lock and passes it to
 * ApplyPollResult. ApplyPollResult then takes one of two paths. It can populate the whole
 * dashboard in one pass, which happens during startup hydration or when no tile exists yet.
 * Otherwise it runs an incremental pass: it creates tiles only for ids in a visible set, parks
 * other updates in _deferredPollSamples, prunes stale entries on full scans and resyncs group
 * membership. _sensorMap and Sensors hold the tiles, and _pollUpdateCache keeps the latest update
 * per id for summary and filter hydration. CompleteStartupSensorHydration ends startup, and it may
 * first request further background polls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using System.Security.Principal;
using System.Windows.Shell;

namespace SensorPulse.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Copies and clears _pendingUiResult inside _pendingUiLock, so a given stored result is
        /// applied at most once. ApplyPollResult runs after the lock is released, so the lock
        /// covers only the swap and not the UI work. Only the result held at the moment of the swap
        /// is applied; a null slot makes the call do nothing.
        /// </summary>
        private void FlushPendingUiUpdate()
        {
            PollCycleResult? result;
            lock (_pendingUiLock)
            {
                result = _pendingUiResult;
                _pendingUiResult = null;
            }

            if (result != null)
            {
                ApplyPollResult(result);
            }
        }

        /// <summary>
        /// Coalesces rebuild requests. CompareExchange lets only the caller that moves
        /// _groupRebuildQueued from 0 to 1 queue work. Every later call returns at once until the
        /// queued work resets the flag. The work runs at ApplicationIdle priority, so it waits
        /// until the dispatcher has no higher-priority work pending.
        /// </summary>
        private void ScheduleSensorGroupRebuild()
        {
            if (Interlocked.CompareExchange(ref _groupRebuildQueued, 1, 0) != 0)
                return;

            _uiDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                try
                {
                    RebuildSensorGroups();
                    UpdateSearchMatchState();
                }
                finally
                {
                    // The flag is reset in finally so that an exception in the rebuild cannot
                    // leave it at 1; a stuck flag would make every later call return without
                    // scheduling anything.
                    Interlocked.Exchange(ref _groupRebuildQueued, 0);
                }
            }));
        }

        private void ApplyPollResult(PollCycleResult result)
        {
            // Once the instance is disposed, results that are still queued are dropped instead of
            // touching torn-down state.
            if (Volatile.Read(ref _disposed) != 0)
                return;

            // A visible-groups-only pass skips the access-level hint, deferral, pruning, the
            // summary refresh and re-arming the poll countdown. It only refreshes the tiles that
            // are currently visible.
            var visibleGroupsOnlyUiUpdate = result.VisibleGroupsOnlyUiUpdate;
            // HardwareError is recomputed before any early return, so every path, including both
            // one-pass branches, refreshes it.
            HardwareError = BuildPersistentHardwareError();

            if (result.RawSamples != null)
            {
                // A result without raw samples keeps the previous _lastRawSamples instead of
                // clearing it.
                _lastRawSamples = result.RawSamples;
                if (!visibleGroupsOnlyUiUpdate)
                    UpdateAccessLevelHint(result.RawSamples);
            }

            // Startup full scan: populate the dashboard in one pass and continue hydration.
            if (_startupSensorHydrationActive
                && !visibleGroupsOnlyUiUpdate
                && result.IsFullScan)
            {
                // This branch returns before the incremental path, so deferral, pruning and group
                // sync below are skipped for this result. CompleteStartupSensorHydration runs
                // after ArmNextPollCountdown, and it may queue yet another poll.
                PopulateStartupDashboard(result);
                if (result.Updates != null)
                    MergePollUpdates(result.Updates);
                UpdateSummary();
                UpdateTrayStatusText(result.RawSamples);
                _lastSummaryUpdateUtc = DateTime.UtcNow;
                RefreshEnergyCostSummary();
                ApplyFullScanUiSideEffects(result);
                if (result.Timestamp != default)
                    LastUpdate = result.Timestamp;
                ArmNextPollCountdown();
                CompleteStartupSensorHydration(result);
                RefreshQuicklookAndExports(result.RawSamples);
                return;
            }

            // A full scan with a usable catalog while nothing is materialized yet populates the dashboard.
            if (!visibleGroupsOnlyUiUpdate
                && result.IsFullScan
                && HasUsablePollCatalog(result)
                && _sensorMap.Count == 0)
            {
                // Runs the same sequence as the startup branch without completing hydration. It is
                // reached only when hydration is no longer active, because any full scan during
                // hydration is caught by the branch above. It also needs a non-empty SeenSensorIds
                // and no tile created yet.
                PopulateStartupDashboard(result);
                if (result.Updates != null)
                    MergePollUpdates(result.Updates);
                UpdateSummary();
                UpdateTrayStatusText(result.RawSamples);
                _lastSummaryUpdateUtc = DateTime.UtcNow;
                RefreshEnergyCostSummary();
                ApplyFullScanUiSideEffects(result);
                if (result.Timestamp != default)
                    LastUpdate = result.Timestamp;
                ArmNextPollCountdown();
                RefreshQuicklookAndExports(result.RawSamples);
                return;
            }

            if (result.Updates != null)
            {
                var structureChanged = false;
                var sensorsChanged = false;
                var shouldReconcileAlerts = false;
                // The filter state is captured before the loop, so tile updates in this pass use
                // the value from its start even if filter hydration later adds sensors.
                var dashboardFilterActive = IsDashboardTileLayoutFilterActive;

                // For a visible-only pass the set is the manual refresh targets, or else the ids
                // currently shown. Otherwise it is built from the result: the whole catalog during
                // startup or while no tile exists, and otherwise visible groups plus favorites.
                var visibleInfoIds = visibleGroupsOnlyUiUpdate
                    ? (result.ManualRefreshTargetIds ?? BuildDashboardVisibleSensorIds())
                    : BuildActiveDashboardSensorIds(result);

                // Health sensor ids are added so their updates are handled like visible ones even
                // when their group is collapsed.
                AppendBackgroundHealthSensorIds(visibleInfoIds);

                var materializedUpdates = new List<PollSampleUpdate>(visibleInfoIds.Count);

                foreach (var update in result.Updates)
                {
                    // Updates without info or identifier are skipped; they can be neither keyed
                    // nor displayed.
                    if (update?.Info == null || string.IsNullOrEmpty(update.Info.Identifier))
                        continue;

                    var id = update.Info.Identifier;
                    // Stabilization runs before the visibility check, so updates stored in
                    // _deferredPollSamples also hold info that has passed through it.
                    StabilizeSensorInfo(update.Info);
                    var bypassFilter = ShouldBypassDashboardFilter(update);
                    // Hidden sensors get no tile, but on a full pass their latest update is stored
                    // under their id, replacing any older one. Their alert state is still updated
                    // when they have a reading and are monitored. A visible-only pass leaves
                    // hidden sensors untouched.
                    if (!visibleInfoIds.Contains(id) && !bypassFilter)
                    {
                        if (!visibleGroupsOnlyUiUpdate)
                        {
                            _deferredPollSamples[id] = update;
                            if (!update.SkipMonitoring && update.HasReading)
                            {
                                var tileSeverity = ResolveEffectiveAlertSeverity(update);
                                UpdateActiveAlert(update.Info, update.Value, tileSeverity, update.Timestamp);
                            }
                        }

                        continue;
                    }

                    // Updates that bypass the dashboard filter are registered as background health
                    // sensors before they are processed as visible.
                    if (bypassFilter)
                        TrackBackgroundHealthSensor(update.Info);

                    // A sensor that is handled as visible leaves the deferred store, so its sample
                    // is not kept there alongside its tile.
                    _deferredPollSamples.Remove(id);
                    materializedUpdates.Add(update);

                    // An unknown id gets a new tile, which marks a structure change. A known tile
                    // only syncs metadata, and sensorsChanged is set only when that sync reports
                    // an alarm change.
                    if (!_sensorMap.TryGetValue(id, out _))
                    {
                        var created = MaterializeSensorViewModel(update, allowPausedWithoutReading: false);
                        if (created != null)
                        {
                            structureChanged = true;
                        }
                    }
                    else if (_sensorMap.TryGetValue(id, out var metaSensor)
                             && metaSensor.SyncMetadataFrom(update.Info, out var alarmChanged)
                             && alarmChanged)
                    {
                        sensorsChanged = true;
                    }
                }

                // On a full pass, tile values go to the ids shown on the dashboard; if none are
                // shown, they go to the materialized ids instead. A visible-only pass reuses its
                // own set.
                var tileUpdateVisibleIds = visibleGroupsOnlyUiUpdate
                    ? visibleInfoIds
                    : ResolveVisibleSensorIdsForTileUpdates(materializedUpdates);

                ApplyPollValueUpdates(materializedUpdates, tileUpdateVisibleIds, dashboardFilterActive,
                    ref sensorsChanged, ref shouldReconcileAlerts);

                // With a summary-tile filter active, sensors that match it are created from the
                // cache or the deferred store even if this poll did not carry them. Any creation
                // counts as a structure change.
                if (!visibleGroupsOnlyUiUpdate
                    && HasActiveDashboardFilter
                    && HydrateSensorsForDashboardFilter())
                {
                    structureChanged = true;
                }

                // Pruning runs only after startup hydration and only on a full scan with a
                // non-empty catalog, so a partial or empty catalog removes nothing. The deferred
                // store and update cache are trimmed first, then samples that deliver nothing,
                // then tiles.
                if (!_startupSensorHydrationActive
                    && !visibleGroupsOnlyUiUpdate
                    && result.IsFullScan
                    && HasUsablePollCatalog(result))
                {
                    PruneDeferredSamples(result.SeenSensorIds);
                    PrunePollUpdateCache(result.SeenSensorIds);
                    PruneUndeliveringDeferredSamples(result.RawSamples, ShowInactiveSensors);
                    if (RemoveUndeliveringSensorsFromUi(result.RawSamples, ShowInactiveSensors))
                    {
                        structureChanged = true;
                        sensorsChanged = true;
                        shouldReconcileAlerts = true;
                    }

                    if (RemoveStaleSensors(result.SeenSensorIds))
                    {
                        structureChanged = true;
                        sensorsChanged = true;
                        shouldReconcileAlerts = true;
                    }
                }

                // Alerts are reconciled once, after all removals, instead of once per removed
                // sensor.
                if (shouldReconcileAlerts)
                    ReconcileActiveAlerts();

                // Any structure or metadata change forces a full group reconcile. Otherwise
                // membership is updated in place when possible.
                SyncSensorGroupCounts(structureChanged || sensorsChanged);
                // Sensors first seen after the start are deferred like hidden ones; an expanded
                // group loads them at once, as expanding it would.
                foreach (var group in SensorGroups.Where(g => g.DeferredCount > 0 && GetGroupExpanded(g.ExpanderKey)).ToList())
                    HydrateDeferredSensorsForExpanderKey(group.ExpanderKey);
                UpdateSearchMatchState();
            }

            // Summary and tray refresh only on cycles selected by ShouldUpdateSummaryThisCycle.
            if (!visibleGroupsOnlyUiUpdate && ShouldUpdateSummaryThisCycle())
            {
                // Within this method the update cache is refreshed only in the one-pass branches,
                // on cycles chosen here, and on visible-only passes. On other cycles it can hold
                // older values than the tiles.
                if (result.Updates != null)
                    MergePollUpdates(result.Updates);
                UpdateSummary();
                UpdateTrayStatusText(result.RawSamples);
                _lastSummaryUpdateUtc = DateTime.UtcNow;
                RefreshEnergyCostSummary();
                ApplyFullScanUiSideEffects(result);
            }

            // A default timestamp leaves LastUpdate at its previous value.
            if (result.Timestamp != default)
                LastUpdate = result.Timestamp;

            if (visibleGroupsOnlyUiUpdate && result.Updates != null)
            {
                // A visible-only pass still merges its updates and refreshes the tray text, but it
                // skips the full summary and energy cost refresh.
                MergePollUpdates(result.Updates);
                UpdateTrayStatusText(result.RawSamples);
                _lastSummaryUpdateUtc = DateTime.UtcNow;
            }

            if (!visibleGroupsOnlyUiUpdate)
            {
                // Sets the poll mode. A non-empty catalog resets the streak to 0 and turns
                // lightweight polls off. A full scan with an empty catalog increments the streak,
                // and because the threshold is 1, one such scan turns them on. Example: streak 0,
                // then an empty full scan makes it 1 with lightweight polls on; a later usable
                // catalog brings it back to 0 and off. Non-full scans without a catalog change
                // neither value.
                if (HasUsablePollCatalog(result))
                {
                    _emptyPollStreak = 0;
                    _preferLightweightPolls = false;
                }
                else if (result.IsFullScan)
                {
                    _emptyPollStreak++;
                    if (_emptyPollStreak >= 1)
                        _preferLightweightPolls = true;
                }

                // The countdown is re-armed only on full passes; a visible-only refresh leaves the
                // poll timing alone.
                ArmNextPollCountdown();
                // Runs last, so hydration ends after this cycle's tiles and counts are in place.
                if (_startupSensorHydrationActive)
                    CompleteStartupSensorHydration(result);
            }

            // Reached by every path that has not already returned, including visible-only passes.
            RefreshQuicklookAndExports(result.RawSamples);
        }

        /// <summary>
        /// Returns the existing tile when the id is already mapped, so repeated calls never add a
        /// duplicate to Sensors. A new tile starts with its favorite, mute and monitoring state. It
        /// may be auto-paused, and it is seeded with history before its first reading is pushed.
        /// Monitoring is checked again after auto-pausing, so a paused tile receives neither the
        /// seed nor the reading.
        /// </summary>
        private SensorViewModel? MaterializeSensorViewModel(PollSampleUpdate update, bool allowPausedWithoutReading = false)
        {
            if (update?.Info == null || string.IsNullOrEmpty(update.Info.Identifier))
                return null;

            if (_sensorMap.TryGetValue(update.Info.Identifier, out var existing))
                return existing;

            var created = new SensorViewModel(update.Info)
            {
                IsFavorite = _favoriteSensorIds.Contains(update.Info.Identifier),
                IsAlertsMuted = _alerts.IsMuted(update.Info.Identifier),
                IsMonitoringEnabled = ResolveInitialMonitoringEnabled(update.Info.Identifier)
            };

            if (created.IsMonitoringEnabled && ShouldAutoPauseZeroSensorOnInit(update))
                AutoPauseZeroSensorOnInit(created);

            if (created.IsMonitoringEnabled && update.HistorySeed != null)
                created.SeedHistory(update.HistorySeed);

            if (update.HasReading && created.IsMonitoringEnabled)
            {
                var initialSeverity = ResolveTileSeverity(update, created);
                created.Update(update.Value, initialSeverity, seedHistory: true);
            }

            // The map and the observable collection are updated together, and the revision is
            // bumped so that readers of the map can detect the new entry.
            _sensorMap[update.Info.Identifier] = created;
            Sensors.Add(created);
            BumpSensorMapRevision();
            return created;
        }

        /// <summary>
        /// After a summary-tile filter is applied, materialize deferred / cached catalog sensors
        /// that match the filter so the grid can populate without waiting for the next poll.
        /// </summary>
        private bool HydrateSensorsForDashboardFilter()
        {
            // Prefers the update cache and falls back to deferred samples only when the cache is
            // empty. Tiles that already exist are only refreshed and do not count as created.
            // Returns true only when at least one new tile was made.
            if (!HasActiveDashboardFilter)
                return false;

            var updates = GetCachedPollUpdates();
            if (updates == null || updates.Count == 0)
                updates = _deferredPollSamples.Values.ToList();

            if (updates == null || updates.Count == 0)
                return false;

            var anyMaterialized = false;
            for (var i = 0; i < updates.Count; i++)
            {
                var update = updates[i];
                if (update?.Info == null || string.IsNullOrEmpty(update.Info.Identifier))
                    continue;
                if (!MatchesCurrentSummaryTileFilter(update))
                    continue;

                if (_sensorMap.TryGetValue(update.Info.Identifier, out var existing))
                {
                    // A matching tile that already exists gets the cached value, but only if it is
                    // monitored and the update carries a reading that is not skipped.
                    if (!update.SkipMonitoring && update.HasReading && existing.IsMonitoringEnabled)
                    {
                        var tileSeverity = ResolveTileSeverity(update, existing);
                        existing.Update(update.Value, tileSeverity, seedHistory: true);
                    }
                    continue;
                }

                // Sensors that are skipped or disabled may be created in a paused state, so the
                // filtered grid can show them.
                var allowPaused = update.SkipMonitoring
                                  || _disabledSensorIds.Contains(update.Info.Identifier);
                if (MaterializeSensorViewModel(update, allowPausedWithoutReading: allowPaused) != null)
                    anyMaterialized = true;
            }

            if (anyMaterialized)
                BumpSensorMapRevision();
            return anyMaterialized;
        }

        /// <summary>
        /// During hydration, or on a full scan while no tile exists, the whole catalog counts as
        /// visible. Otherwise the set comes from the groups on screen. A null result falls through
        /// to the list overload with null updates.
        /// </summary>
        private HashSet<string> BuildActiveDashboardSensorIds(PollCycleResult result)
        {
            if (_startupSensorHydrationActive && result != null)
                return BuildStartupMaterializeSensorIds(result);

            if (result != null && result.IsFullScan && _sensorMap.Count == 0)
                return BuildStartupMaterializeSensorIds(result);

            return BuildActiveDashboardSensorIds(result?.Updates);
        }

        private HashSet<string> BuildActiveDashboardSensorIds(IReadOnlyList<PollSampleUpdate>? updates)
        {
            // Once groups exist, visibility follows them; before that it is derived from the
            // updates and the saved expansion state. Favorites are added in both cases, whether or
            // not their group is expanded.
            var visibleIds = SensorGroups.Count > 0
                ? BuildDashboardVisibleSensorIds()
                : BuildStartupVisibleSensorIds(updates);

            if (_favoriteSensorIds.Count > 0)
            {
                foreach (var favId in _favoriteSensorIds)
                    visibleIds.Add(favId);
            }

            AppendBackgroundHealthSensorIds(visibleIds);

            return visibleIds;
        }

        /// <summary>
        /// Collects every sensor id seen in the poll catalog, plus updates and raw samples
        /// that pass the catalog inclusion rules.
        /// </summary>
        private HashSet<string> BuildStartupMaterializeSensorIds(PollCycleResult result)
        {
            // Ordinal comparison keeps ids that differ only in case apart. Ids from SeenSensorIds
            // are added without the inclusion check, so an inactive sensor listed there is
            // included even when updates and raw samples for it are filtered out.
            var visibleIds = new HashSet<string>(StringComparer.Ordinal);

            if (result?.SeenSensorIds != null)
            {
                foreach (var id in result.SeenSensorIds)
                {
                    if (!string.IsNullOrEmpty(id))
                        visibleIds.Add(id);
                }
            }

            if (result?.Updates != null)
            {
                for (var i = 0; i < result.Updates.Count; i++)
                {
                    var update = result.Updates[i];
                    if (update?.Info != null && !string.IsNullOrEmpty(update.Info.Identifier)
                                             && ShouldIncludeSensorInCatalog(update.Info))
                    {
                        visibleIds.Add(update.Info.Identifier);
                    }
                }
            }

            if (result?.RawSamples != null)
            {
                for (var i = 0; i < result.RawSamples.Count; i++)
                {
                    var sample = result.RawSamples[i];
                    if (sample?.Info != null && !string.IsNullOrEmpty(sample.Info.Identifier)
                                             && ShouldIncludeSensorInCatalog(sample.Info))
                    {
                        visibleIds.Add(sample.Info.Identifier);
                    }
                }
            }

            return visibleIds;
        }

        private bool ShouldIncludeSensorInCatalog(SensorInfo info)
        {
            if (info == null)
                return false;
            // Running elevated or showing inactive sensors admits every sensor. Otherwise only
            // sensors not flagged inactive are included.
            if (_showInactiveSensors || IsRunningElevated)
                return true;
            return !info.IsInactive;
        }

        /// <summary>
        /// Usable means SeenSensorIds is non-null and holds at least one id; a null result is
        /// unusable.
        /// </summary>
        private static bool HasUsablePollCatalog(PollCycleResult? result)
            => result?.SeenSensorIds != null && result.SeenSensorIds.Count > 0;

        /// <summary>
        /// Removes deferred samples whose id is missing from the catalog; a null catalog keeps
        /// everything. The keys are copied with ToArray first, because removing entries while
        /// enumerating Keys would throw InvalidOperationException.
        /// </summary>
        private void PruneDeferredSamples(HashSet<string>? seenSensorIds)
        {
            if (seenSensorIds == null || _deferredPollSamples.Count == 0)
                return;

            foreach (var id in _deferredPollSamples.Keys.Where(id => !seenSensorIds.Contains(id)).ToArray())
                _deferredPollSamples.Remove(id);
        }

        /// <summary>
        /// Later updates for an id overwrite earlier ones, so the cache holds the last update seen
        /// per sensor. Each cached sensor is also registered for background health tracking.
        /// </summary>
        private void MergePollUpdates(IReadOnlyList<PollSampleUpdate>? updates)
        {
            if (updates == null)
                return;

            for (var i = 0; i < updates.Count; i++)
            {
                var update = updates[i];
                if (update?.Info == null || string.IsNullOrEmpty(update.Info.Identifier))
                    continue;

                _pollUpdateCache[update.Info.Identifier] = update;
                TrackBackgroundHealthSensor(update.Info);
            }
        }

        /// <summary>
        /// Returns null instead of an empty list, which lets the filter hydration fall back to
        /// deferred samples. The copy lets callers iterate while the cache changes.
        /// </summary>
        private List<PollSampleUpdate>? GetCachedPollUpdates()
        {
            if (_pollUpdateCache.Count == 0)
                return null;

            return _pollUpdateCache.Values.ToList();
        }

        /// <summary>
        /// Same rule as for the deferred store: ids missing from a non-null catalog are dropped,
        /// and keys are snapshotted before removal.
        /// </summary>
        private void PrunePollUpdateCache(HashSet<string>? seenSensorIds)
        {
            if (seenSensorIds == null || _pollUpdateCache.Count == 0)
                return;

            foreach (var id in _pollUpdateCache.Keys.Where(id => !seenSensorIds.Contains(id)).ToArray())
                _pollUpdateCache.Remove(id);
        }

        /// <summary>
        /// Paused sensors count only as paused. Warning and critical sensors count as both
        /// monitored and their severity. Any other bucket value changes nothing. Example: one
        /// critical, one normal and one paused give monitored 2, critical 1 and paused 1.
        /// </summary>
        private static void AccumulateSummaryBucket(
            SummaryTileBucket bucket,
            ref int warning,
            ref int critical,
            ref int monitored,
            ref int paused)
        {
            switch (bucket)
            {
                case SummaryTileBucket.Paused:
                    paused++;
                    break;
                case SummaryTileBucket.ActiveCritical:
                    monitored++;
                    critical++;
                    break;
                case SummaryTileBucket.ActiveWarning:
                    monitored++;
                    warning++;
                    break;
                case SummaryTileBucket.ActiveNormal:
                    monitored++;
                    break;
            }
        }

        /// <summary>
        /// Example: monitored 10 (2 warning, 1 critical) and paused 3 give total 13 and normal
        /// 13-2-1-3=7. If both inputs are 0 while 5 tiles exist, total falls back to 5 and normal
        /// to 5. A negative result is clamped to 0.
        /// </summary>
        private void ApplySummaryCounts(int warning, int critical, int monitored, int paused)
        {
            var total = monitored + paused;
            if (total == 0 && Sensors.Count > 0)
                total = Sensors.Count;

            // Normal count covers active sensors with no warning or critical severity only.
            var normal = total - warning - critical - paused;
            if (normal < 0)
                normal = 0;

            // The old values come from the backing fields before the setters run, so the derived
            // notifications below fire only when at least one count really changed.
            var oldNormal = _normalCount;
            var oldWarning = _warningCount;
            var oldCritical = _criticalCount;
            var oldSensorCount = _sensorCount;
            var oldPaused = PausedSensorCount;

            NormalCount = normal;
            WarningCount = warning;
            CriticalCount = critical;
            SensorCount = total;
            PausedSensorCount = paused;

            if (oldNormal == normal
                && oldWarning == warning
                && oldCritical == critical
                && oldSensorCount == total
                && oldPaused == paused)
            {
                return;
            }

            // The percentage and status-bar texts are derived from these counts, so they must be
            // notified separately when any count changes.
            OnPropertyChanged(nameof(PausedSensorCount));
            OnPropertyChanged(nameof(NormalPercentDisplay));
            OnPropertyChanged(nameof(WarningPercentDisplay));
            OnPropertyChanged(nameof(CriticalPercentDisplay));
            OnPropertyChanged(nameof(StatusBarSensorText));
        }

        private HashSet<string> BuildStartupVisibleSensorIds(IReadOnlyList<PollSampleUpdate>? updates)
        {
            // Returns an empty set when there are no updates, which leaves every tile deferred on
            // this pass.
            var visibleIds = new HashSet<string>(StringComparer.Ordinal);
            if (updates == null || updates.Count == 0)
                return visibleIds;

            // Expansion state is loaded before any GetGroupExpanded lookup below.
            EnsureGroupExpandedCacheLoaded();

            // Build the set of sensor IDs that should be visible initially: favorites always,
            // other sensors only when their group is expanded.
            var grouped = new Dictionary<string, List<SensorInfo>>(StringComparer.Ordinal);
            foreach (var update in updates)
            {
                // A sensor that is paused on its own passes even when the dashboard would not
                // otherwise show it. Every candidate must still match the summary-tile filter.
                if (!ShouldShowSensorOnDashboard(update, _showInactiveSensors)
                    && !IsUpdateIndividuallyPaused(update))
                    continue;
                if (!MatchesCurrentSummaryTileFilter(update))
                    continue;

                var info = update?.Info;
                if (info == null || string.IsNullOrEmpty(info.Identifier))
                    continue;
                // Favorites are visible whatever their group's expansion, so they skip grouping.
                if (_favoriteSensorIds.Contains(info.Identifier))
                {
                    visibleIds.Add(info.Identifier);
                    continue;
                }

                var groupKey = GetSensorMergeKey(info);
                if (!grouped.TryGetValue(groupKey, out var bucket))
                {
                    bucket = new List<SensorInfo>();
                    grouped[groupKey] = bucket;
                }
                bucket.Add(info);
            }

            foreach (var groupInfos in grouped.Values)
            {
                // The expander key is resolved from the whole group, so all its members share one
                // expanded state and are included or left out together.
                var expanderKey = ResolveExpanderKey(groupInfos);
                if (!GetGroupExpanded(expanderKey))
                    continue;

                foreach (var info in groupInfos)
                    visibleIds.Add(info.Identifier);
            }

            return visibleIds;
        }

        private HashSet<string> ResolveVisibleSensorIdsForTileUpdates(
            IReadOnlyList<PollSampleUpdate>? materializedUpdates)
        {
            // If nothing is shown, for example before any group exists, the materialized ids are
            // used instead, so their tiles still get values.
            var visibleIds = BuildDashboardVisibleSensorIds();
            if (visibleIds.Count > 0)
                return visibleIds;

            if (materializedUpdates == null || materializedUpdates.Count == 0)
                return visibleIds;

            var fallbackIds = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < materializedUpdates.Count; i++)
            {
                var update = materializedUpdates[i];
                if (!string.IsNullOrEmpty(update?.Info?.Identifier))
                    fallbackIds.Add(update.Info.Identifier);
            }

            return fallbackIds;
        }

        private void RefreshDeferredGroupCountsIfNeeded()
        {
            // Updates groups in place and falls back to a full reconcile only if that fails.
            SyncSensorGroupCounts(forceStructureReconcile: false);
        }

        private void RebuildSensorGroups()
        {
            // A forced reconcile can change which groups exist, so the expand-all and collapse-all
            // commands re-evaluate whether they can run.
            SyncSensorGroupCounts(forceStructureReconcile: true);
            ((RelayCommand)ExpandAllGroupsCommand).RaiseCanExecuteChanged();
            ((RelayCommand)CollapseAllGroupsCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        ///     Preferred path for poll handlers. Runs a full group reconcile only when forced or
        ///     when the in-place membership update cannot be applied.
        /// </summary>
        private void SyncSensorGroupCounts(bool forceStructureReconcile)
        {
            // Desired groups are rebuilt from scratch on each call. After a full reconcile, the
            // saved expansion state is scheduled again, because the reconcile may have produced
            // new expanders.
            var desired = BuildDesiredSensorGroups();
            if (forceStructureReconcile || !ApplySensorGroupMembership(desired))
            {
                ReconcileSensorGroups(desired);
                ScheduleApplyPersistedGroupExpansionState();
            }
        }

        /// <summary>
        ///     Apply membership to existing expanders in place. Returns false when the UI tree is out
        ///     of sync and a full reconcile is required.
        /// </summary>
        private bool ApplySensorGroupMembership(IReadOnlyList<SensorGroupViewModel> desired)
        {
            // Desired groups with a zero count are ignored. Existing expanders with a match take
            // its sensors and deferred count. Unmatched ones that are not empty are cleared, and
            // empty expanders are then removed. This method cannot create expanders, so it returns
            // false if any desired group still has none. Membership has already been applied by
            // then, and the caller finishes with a reconcile.
            var desiredByKey = new Dictionary<string, SensorGroupViewModel>(StringComparer.Ordinal);
            for (var i = 0; i < desired.Count; i++)
            {
                var group = desired[i];
                if (group.Count > 0)
                    desiredByKey[group.ExpanderKey] = group;
            }

            for (var i = 0; i < SensorGroups.Count; i++)
            {
                var existing = SensorGroups[i];
                if (desiredByKey.TryGetValue(existing.ExpanderKey, out var match))
                {
                    existing.SyncSensors(match.Sensors);
                    existing.DeferredCount = match.DeferredCount;
                }
                else if (existing.Count > 0)
                {
                    existing.SyncSensors(Array.Empty<SensorViewModel>());
                    existing.DeferredCount = 0;
                }
            }

            // Iterates backwards so that RemoveAt does not shift indices that are still to be
            // visited.
            for (var i = SensorGroups.Count - 1; i >= 0; i--)
            {
                if (SensorGroups[i].Count == 0)
                    SensorGroups.RemoveAt(i);
            }

            for (var i = 0; i < desired.Count; i++)
            {
                var group = desired[i];
                if (group.Count > 0 && FindSensorGroupIndex(group.ExpanderKey) < 0)
                    return false;
            }

            return true;
        }

        private List<SensorGroupViewModel> BuildDesiredSensorGroups()
        {
            // Storage group keys are reconciled before grouping, because ResolveStableGroupKey
            // below depends on them.
            ReconcileStorageGroupKeysFromSensorMap();

            var buckets = new Dictionary<string, GroupBuildState>(StringComparer.Ordinal);

            // Only sensors that match the search are grouped. All favorites share one group keyed
            // by the localized favorites name, and the other sensors are grouped by their stable
            // key.
            foreach (var group in Sensors
                .Where(SensorMatchesSearch)
                .GroupBy(s => s.IsFavorite
                    ? Loc.Get("Favorites.GroupName")
                    : ResolveStableGroupKey(s.Info)))
            {
                var built = BuildSensorGroupViewModel(group);
                buckets[built.ExpanderKey] = new GroupBuildState(
                    built.ExpanderKey,
                    built.DisplayName,
                    built.GroupKey,
                    built.IsFavorites,
                    built.Sensors.ToList(),
                    deferredCount: 0);
            }

            foreach (var deferred in GroupDeferredSamplesByExpanderKey())
            {
                // Deferred samples of sensors that have a tile (a collapsed group) are counted by the tile.
                var existing = FilterDeferredForCurrentView(deferred.Value)
                    .Where(update => !_sensorMap.ContainsKey(update.Info.Identifier))
                    .ToList();
                // A group is skipped when every deferred sample for it already has a tile or is
                // filtered out of the current view.
                if (existing.Count == 0)
                    continue;

                var infos = existing
                    .Where(update => update?.Info != null)
                    .Select(update => update.Info)
                    .ToList();
                if (infos.Count == 0)
                    continue;

                // A group that already has tiles only records how many deferred samples it holds.
                // Otherwise a group without tiles is created, carrying only a deferred count.
                if (buckets.TryGetValue(deferred.Key, out var existingBucket))
                {
                    existingBucket.DeferredCount = existing.Count;
                    continue;
                }

                // Favorites are recognized by comparing the key with the localized name. A
                // favorites group keeps that name as its title and gets no merge key, while other
                // groups take the merge key of their first sensor.
                var isFavorites = string.Equals(
                    deferred.Key,
                    Loc.Get("Favorites.GroupName"),
                    StringComparison.Ordinal);

                var title = isFavorites
                    ? deferred.Key
                    : SensorGroupDisplayHelper.ChooseBestGroupTitle(infos);

                var groupKey = isFavorites
                    ? null
                    : GetSensorMergeKey(infos[0]);

                buckets[deferred.Key] = new GroupBuildState(
                    deferred.Key,
                    title,
                    groupKey,
                    isFavorites,
                    new List<SensorViewModel>(),
                    existing.Count);
            }

            // Groups are ordered by display name, ignoring case under the current culture.
            return buckets.Values
                .Select(state => new SensorGroupViewModel(
                    state.ExpanderKey,
                    state.DisplayName,
                    state.GroupKey,
                    state.IsFavorites,
                    state.Sensors)
                {
                    DeferredCount = state.DeferredCount
                })
                .OrderBy(g => g.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns at once unless hydration is active. On the first call with a usable catalog,
        /// outside engine-only mode, it sets _startupAwaitingFullCatalogPoll, requests one more
        /// poll at Background priority and returns. The next call clears that flag and goes on.
        /// Later calls can defer again until the attempt limit is reached.
        /// </summary>
        private void CompleteStartupSensorHydration(PollCycleResult result)
        {
            if (!_startupSensorHydrationActive)
                return;

            if (_startupAwaitingFullCatalogPoll)
            {
                // The extra background catalog pass has completed.
                _startupAwaitingFullCatalogPoll = false;
            }
            else
            {
                // Schedule one extra background catalog pass.
                if (!SensorPulse.Helpers.SensorReadingOptions.EngineOnlyMode
                    && HasUsablePollCatalog(result))
                {
                    _startupAwaitingFullCatalogPoll = true;
                    _preferLightweightPolls = false;
                    _uiDispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(RequestAutoPoll));
                    return;
                }
            }

            var startupUsableCatalog = HasUsablePollCatalog(result);
            // When the first clause is false the catalog is usable, which makes
            // HasCatalogEntriesWithoutUi true and the inner check reduce to no active filter. So
            // hydration defers when the catalog is empty, or when no tile exists and no summary
            // filter is active.
            var deferUntilUsableCatalog =
                !startupUsableCatalog
                || (_sensorMap.Count == 0
                    && HasCatalogEntriesWithoutUi(result)
                    && !(HasActiveDashboardFilter && startupUsableCatalog));

            if (deferUntilUsableCatalog)
            {
                // The attempt counter only grows here. Once it reaches
                // MaxStartupHydrationAttempts, hydration is finalized even without a usable
                // catalog.
                _startupHydrationAttempts++;
                if (_startupHydrationAttempts < MaxStartupHydrationAttempts)
                {
                    _preferLightweightPolls = false;
                    _uiDispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(RequestAutoPoll));
                    return;
                }
            }

            // From here on, ApplyPollResult takes the incremental path and its pruning step can
            // run.
            _startupSensorHydrationActive = false;
            NotifySensorRefreshReadinessChanged();
            SyncPollingTimer();

            FinalizeStartupSensorPresentation();
            // A Custom profile is left as it is; any other active profile is applied again to the
            // sensors that now exist.
            if (_activeMonitoringProfile != MonitoringProfileId.Custom)
                ApplyMonitoringProfile(_activeMonitoringProfile);

            // Keys saved earlier take precedence over those in the result. The field is cleared
            // before enqueueing, so the same keys are not enqueued again by a later call.
            var seedKeys = _pendingStartupHistorySeedKeys
                           ?? result?.PendingHistorySeedKeys;
            _pendingStartupHistorySeedKeys = null;
            if (seedKeys != null && seedKeys.Count > 0)
                EnqueueStartupHistorySeeds(seedKeys);
        }

        /// <summary>
        /// True when the result lists catalog ids or carries any updates; a null result gives
        /// false.
        /// </summary>
        private static bool HasCatalogEntriesWithoutUi(PollCycleResult? result)
        {
            if (result?.SeenSensorIds != null && result.SeenSensorIds.Count > 0)
                return true;
            return result?.Updates != null && result.Updates.Count > 0;
        }
    }
}
