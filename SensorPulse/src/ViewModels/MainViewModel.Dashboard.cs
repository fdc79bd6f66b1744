/*
 * Builds and maintains the sensor dashboard from poll results. A full startup scan is merged into
 * one update per sensor identifier. Sensors hidden by an active severity or paused filter are
 * parked in _deferredPollSamples, and creating their view models waits until their group is
 * expanded or the filter needs them. Poll values are applied to visible tiles, alerts follow each
 * tile's adjusted severity, and sensors that bypass the filter are refreshed separately. The same
 * part keeps the severity and paused filters, stores the severity filter in settings, and builds
 * the hardware-access hint shown to the user.
 */
using SensorPulse.Controls;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.Services;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace SensorPulse.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
        {
            /// <summary>
            /// Runs only for full scans. It merges keyed updates, raw samples and seen identifiers
            /// into one update per sensor. That update goes either to the dashboard or to
            /// _deferredPollSamples, and then grouping and search state are rebuilt.
            /// </summary>
            private void PopulateStartupDashboard(PollCycleResult result)
            {
                if (result == null || !result.IsFullScan)
                {
                    return;
                }

                // A full scan replaces the whole deferred set, so updates parked by an earlier
                // scan are dropped before the new ones are sorted.
                _deferredPollSamples.Clear();

                // Ordinal keys match the identifier comparisons used elsewhere. If an identifier
                // repeats, the last update in the list wins.
                var updateById = new Dictionary<string, PollSampleUpdate>(StringComparer.Ordinal);
                if (result.Updates != null)
                {
                    for (int i = 0; i < result.Updates.Count; i++)
                    {
                        PollSampleUpdate u = result.Updates[i];
                        if (u?.Info != null && !string.IsNullOrEmpty(u.Info.Identifier))
                        {
                            // The group key is fixed here, before the update is used, so lookups
                            // and grouping below see the same key that later polls will produce.
                            StabilizeSensorInfo(u.Info);
                            updateById[u.Info.Identifier] = u;
                        }
                    }
                }

                // Raw samples are only a fallback, used for identifiers that have no prepared
                // update.
                var sampleById = new Dictionary<string, SensorSample>(StringComparer.Ordinal);
                if (result.RawSamples != null)
                {
                    for (int i = 0; i < result.RawSamples.Count; i++)
                    {
                        SensorSample s = result.RawSamples[i];
                        if (s?.Info != null && !string.IsNullOrEmpty(s.Info.Identifier))
                        {
                            StabilizeSensorInfo(s.Info);
                            sampleById[s.Info.Identifier] = s;
                        }
                    }
                }

                // The union of the explicit seen list and both dictionaries' keys, so a sensor
                // present in any one source is considered once.
                var seenIds = new HashSet<string>(StringComparer.Ordinal);
                if (result.SeenSensorIds != null)
                {
                    foreach (string id in result.SeenSensorIds)
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            seenIds.Add(id);
                        }
                    }
                }

                foreach (string id in updateById.Keys)
                {
                    seenIds.Add(id);
                }

                foreach (string id in sampleById.Keys)
                {
                    seenIds.Add(id);
                }

                var mergedUpdates = new List<PollSampleUpdate>(seenIds.Count);
                foreach (string id in seenIds)
                {
                    PollSampleUpdate update;
                    // A prepared update takes priority over a raw sample for the same identifier.
                    if (updateById.TryGetValue(id, out update))
                    {
                        if (!ShouldIncludeSensorInCatalog(update.Info))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        SensorSample sample;
                        if (!sampleById.TryGetValue(id, out sample) || !ShouldIncludeSensorInCatalog(sample.Info))
                        {
                            continue;
                        }

                        // NaN marks a sample with no reading. Such a sample keeps Unknown severity
                        // and is never passed to ProcessSensorSample.
                        bool hasReading = !double.IsNaN(sample.Value);
                        SensorSeverity severity = SensorSeverity.Unknown;
                        if (hasReading)
                        {
                            ProcessSensorSample(sample.Info, sample.Value, sample.Timestamp, out severity);
                        }

                        update = new PollSampleUpdate
                        {
                            Info = sample.Info,
                            Value = sample.Value,
                            HasReading = hasReading,
                            Severity = severity,
                            Timestamp = sample.Timestamp,
                        };
                    }

                    // With a filter active, a sensor that neither matches the selected summary
                    // tile nor bypasses the filter is parked instead of materialized.
                    // HydrateDeferredSensorsForExpanderKey or HydrateAllDeferredSensors can bring
                    // it back later.
                    if (HasActiveDashboardFilter && !MatchesCurrentSummaryTileFilter(update) && !ShouldBypassDashboardFilter(update))
                    {
                        _deferredPollSamples[id] = update;
                        continue;
                    }

                    mergedUpdates.Add(update);

                    SensorViewModel vm;
                    if (!_sensorMap.TryGetValue(id, out vm))
                    {
                        // A sensor the user disabled is created with monitoring skipped, even if
                        // the update itself does not ask for that.
                        bool skipMonitoringForMaterialize = update.SkipMonitoring || _disabledSensorIds.Contains(id);
                        vm = MaterializeSensorViewModel(update, skipMonitoringForMaterialize);
                        if (vm == null)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // For a sensor that already has a tile, only metadata is refreshed here.
                        // Its value is applied below and again through ApplyPollValueUpdates.
                        vm.SyncMetadataFrom(update.Info);
                    }

                    if (!update.SkipMonitoring && update.HasReading && vm.IsMonitoringEnabled)
                    {
                        // The tile's severity may differ from the poller's severity, because it is
                        // adjusted against the tile's recorded min and max. When it differs, the
                        // alert tracker is told the effective value so alerts follow what the tile
                        // shows.
                        SensorSeverity tileSeverity = ResolveTileSeverity(update, vm);
                        vm.Update(update.Value, tileSeverity, !ShouldBypassDashboardFilter(update));
                        if (tileSeverity != update.Severity)
                        {
                            _alerts.NoteEffectiveSeverity(update.Info.Identifier, tileSeverity);
                        }

                        UpdateActiveAlert(update.Info, update.Value, tileSeverity, update.Timestamp);
                    }
                }

                if (mergedUpdates.Count > 0)
                {
                    bool groupLayoutDirty = false;
                    bool reconcileNeeded = false;
                    bool filterActive = IsDashboardTileLayoutFilterActive;
                    // Only identifiers in this set take the visible pass of ApplyPollValueUpdates.
                    // Other sensors change there only if they bypass the dashboard filter.
                    HashSet<string> materializeIds = BuildStartupMaterializeSensorIds(result);

                    ApplyPollValueUpdates(mergedUpdates, materializeIds, filterActive, ref groupLayoutDirty, ref reconcileNeeded);
                    if (reconcileNeeded)
                    {
                        ReconcileActiveAlerts();
                    }
                }

                RebuildSensorGroups();
                UpdateSearchMatchState();

                // An empty dashboard after a usable catalog, with no filter that could explain it,
                // is logged with the three source counts for diagnosis.
                if (_sensorMap.Count == 0 && HasUsablePollCatalog(result) && !HasActiveDashboardFilter)
                {
                    ApplicationLogger.LogWarning(
                        "Startup dashboard population left the sensor catalog empty (seen="
                        + (result.SeenSensorIds?.Count ?? 0)
                        + ", raw=" + (result.RawSamples?.Count ?? 0)
                        + ", updates=" + (result.Updates?.Count ?? 0) + ").",
                        nameof(MainViewModel));
                }
            }

            /// <summary>
            /// Finishing step after startup population. It makes sure groups exist, pulls deferred
            /// sensors in when a filter is active, and then restores saved expansion state, loading
            /// sensors for groups that are expanded.
            /// </summary>
            private void FinalizeStartupSensorPresentation()
            {
                // Groups are rebuilt only when sensors exist but no group has been built from them
                // yet.
                if (SensorGroups.Count == 0 && Sensors.Count > 0)
                {
                    RebuildSensorGroups();
                }

                if (HasActiveDashboardFilter)
                {
                    HydrateSensorsForDashboardFilter();
                    RebuildSensorGroups();
                }

                ApplyPersistedGroupExpansionState(true);
                UpdateSearchMatchState();
            }

            /// <summary>
            /// The flag makes a nested or repeated call a no-op while one is in progress. The
            /// finally block clears it even if hydration or the behavior call throws.
            /// </summary>
            private void ApplyPersistedGroupExpansionState(bool hydrateExpandedGroups)
            {
                if (SensorGroups.Count == 0 || _applyGroupExpansionStateInProgress)
                {
                    return;
                }

                _applyGroupExpansionStateInProgress = true;
                try
                {
                    // Deferred sensors of groups saved as expanded are materialized first, so an
                    // expanded group opens with its tiles rather than empty.
                    if (hydrateExpandedGroups)
                    {
                        EnsureGroupExpandedCacheLoaded();
                        for (int i = 0; i < SensorGroups.Count; i++)
                        {
                            SensorGroupViewModel group = SensorGroups[i];
                            if (!GetGroupExpanded(group.ExpanderKey))
                            {
                                continue;
                            }

                            HydrateDeferredSensorsForExpanderKey(group.ExpanderKey);
                        }
                    }

                    GroupExpanderBehavior.ApplyPersistedState();
                }
                finally
                {
                    _applyGroupExpansionStateInProgress = false;
                }
            }

            /// <summary>
            /// Coalesces requests: the compare-exchange lets only the first caller queue a
            /// dispatcher callback until that callback has run. Loaded priority lets pending layout
            /// work run first. This path never hydrates deferred sensors.
            /// </summary>
            private void ScheduleApplyPersistedGroupExpansionState()
            {
                if (Interlocked.CompareExchange(ref _applyGroupExpansionScheduled, 1, 0) != 0)
                {
                    return;
                }

                _uiDispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    try
                    {
                        ApplyPersistedGroupExpansionState(false);
                    }
                    finally
                    {
                        // The flag is reset in finally, so a failed apply does not block later
                        // scheduling.
                        Interlocked.Exchange(ref _applyGroupExpansionScheduled, 0);
                    }
                }));
            }

            /// <summary>
            /// Groups the deferred updates by merge key, which is the stored GroupKey or a computed
            /// one. Each call returns new lists, so callers can change _deferredPollSamples while
            /// walking the result.
            /// </summary>
            private Dictionary<string, List<PollSampleUpdate>> BuildDeferredMergeBuckets()
            {
                var buckets = new Dictionary<string, List<PollSampleUpdate>>(StringComparer.Ordinal);
                foreach (PollSampleUpdate update in _deferredPollSamples.Values)
                {
                    if (update?.Info == null)
                    {
                        continue;
                    }

                    string mergeKey = GetSensorMergeKey(update.Info);
                    if (!buckets.TryGetValue(mergeKey, out var bucket))
                    {
                        bucket = new List<PollSampleUpdate>();
                        buckets[mergeKey] = bucket;
                    }

                    bucket.Add(update);
                }

                return buckets;
            }

            /// <summary>
            /// Maps each expander key to its deferred bucket. If two merge buckets resolve to the
            /// same expander key, for example because both hold a favorite, the bucket written last
            /// is kept.
            /// </summary>
            private Dictionary<string, List<PollSampleUpdate>> GroupDeferredSamplesByExpanderKey()
            {
                var result = new Dictionary<string, List<PollSampleUpdate>>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, List<PollSampleUpdate>> pair in BuildDeferredMergeBuckets())
                {
                    List<SensorInfo> infos = pair.Value
                        .Where(u => u?.Info != null)
                        .Select(u => u.Info)
                        .ToList();
                    if (infos.Count == 0)
                    {
                        continue;
                    }

                    string expanderKey = ResolveExpanderKey(infos);
                    result[expanderKey] = pair.Value;
                }

                return result;
            }

            /// <summary>
            /// Returns the stored GroupKey when it is set, otherwise the key computed from the
            /// sensor's info. Null info gives an empty key.
            /// </summary>
            private static string GetSensorMergeKey(SensorInfo info)
            {
                if (info == null)
                {
                    return string.Empty;
                }

                if (!string.IsNullOrEmpty(info.GroupKey))
                {
                    return info.GroupKey;
                }

                return SensorGroupDisplayHelper.ComputeGroupKeyForInfo(info);
            }

            /// <summary>
            /// Resolves keys with the same rules as GetSensorMergeKey: the stored GroupKey if set,
            /// the computed key otherwise, and empty for null.
            /// </summary>
            private static string ResolveStableGroupKey(SensorInfo info)
            {
                if (info == null)
                {
                    return string.Empty;
                }

                if (!string.IsNullOrEmpty(info.GroupKey))
                {
                    return info.GroupKey;
                }

                return SensorGroupDisplayHelper.ComputeGroupKeyForInfo(info);
            }

            /// <summary>
            /// Keeps a sensor's group stable between polls and writes the result into the info
            /// object itself.
            /// </summary>
            private void StabilizeSensorInfo(SensorInfo info)
            {
                if (info == null || string.IsNullOrEmpty(info.Identifier))
                {
                    return;
                }

                // A non-storage sensor that already has a tile keeps that tile's group key and
                // skips normalization. Storage sensors always go through normalization and
                // recomputation, and their keys are settled across all drives by
                // ReconcileStorageGroupKeysFromSensorMap.
                if (!string.Equals(info.HardwareType, "Storage", StringComparison.OrdinalIgnoreCase)
                    && _sensorMap.TryGetValue(info.Identifier, out SensorViewModel existingVm)
                    && !string.IsNullOrEmpty(existingVm.Info?.GroupKey))
                {
                    info.GroupKey = existingVm.Info.GroupKey;
                    return;
                }

                SensorSampleNormalizer.Normalize(info);

                // A key is computed only when normalization left none, so a key set by
                // normalization is kept.
                if (string.IsNullOrEmpty(info.GroupKey))
                {
                    info.GroupKey = SensorGroupDisplayHelper.ComputeGroupKeyForInfo(info);
                }
            }

            /// <summary>
            /// Collects storage infos from both the live tiles and the deferred updates, so visible
            /// and parked drives are reconciled together and get the same group keys.
            /// </summary>
            private void ReconcileStorageGroupKeysFromSensorMap()
            {
                var storage = new List<SensorInfo>();
                foreach (SensorViewModel vm in _sensorMap.Values)
                {
                    SensorInfo info = vm?.Info;
                    if (info != null && string.Equals(info.HardwareType, "Storage", StringComparison.OrdinalIgnoreCase))
                    {
                        storage.Add(info);
                    }
                }

                foreach (PollSampleUpdate update in _deferredPollSamples.Values)
                {
                    SensorInfo info = update?.Info;
                    if (info != null && string.Equals(info.HardwareType, "Storage", StringComparison.OrdinalIgnoreCase))
                    {
                        storage.Add(info);
                    }
                }

                if (storage.Count == 0)
                {
                    return;
                }

                SensorGroupDisplayHelper.ReconcileGroupKeys(storage);
            }

            /// <summary>
            /// A bucket holding any favorite belongs to the localized Favorites group. Otherwise
            /// the first info's merge key is used, since all infos in a bucket share that key.
            /// </summary>
            private string ResolveExpanderKey(IReadOnlyList<SensorInfo> infos)
            {
                if (infos == null || infos.Count == 0)
                {
                    return string.Empty;
                }

                if (infos.Any(info => _favoriteSensorIds.Contains(info.Identifier)))
                {
                    return Loc.Get("Favorites.GroupName");
                }

                return GetSensorMergeKey(infos[0]);
            }

            /// <summary>
            /// Pulls in the deferred sensors whose bucket resolves to the given expander key and
            /// that match the current summary filter. Sensors in that group that fail the filter
            /// stay deferred.
            /// </summary>
            private void HydrateDeferredSensorsForExpanderKey(string expanderKey)
            {
                if (string.IsNullOrEmpty(expanderKey) || _deferredPollSamples.Count == 0)
                {
                    return;
                }

                var pending = new List<PollSampleUpdate>();
                foreach (List<PollSampleUpdate> bucket in BuildDeferredMergeBuckets().Values)
                {
                    List<SensorInfo> infos = bucket
                        .Where(u => u?.Info != null)
                        .Select(u => u.Info)
                        .ToList();
                    if (infos.Count == 0)
                    {
                        continue;
                    }

                    string bucketExpanderKey = ResolveExpanderKey(infos);
                    if (!string.Equals(bucketExpanderKey, expanderKey, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    foreach (PollSampleUpdate update in bucket)
                    {
                        if (update?.Info == null || string.IsNullOrEmpty(update.Info.Identifier))
                        {
                            continue;
                        }

                        if (!MatchesCurrentSummaryTileFilter(update))
                        {
                            continue;
                        }

                        // Each sensor leaves the deferred set before it is materialized, so it
                        // cannot be hydrated twice.
                        _deferredPollSamples.Remove(update.Info.Identifier);
                        pending.Add(update);
                    }
                }

                if (pending.Count == 0)
                {
                    return;
                }

                MaterializeDeferredUpdates(pending);
            }

            /// <summary>
            /// The deferred set is copied and cleared before materializing, so the materializing
            /// calls never work on the live dictionary.
            /// </summary>
            private void HydrateAllDeferredSensors()
            {
                if (_deferredPollSamples.Count == 0)
                {
                    return;
                }

                List<PollSampleUpdate> pending = _deferredPollSamples.Values.ToList();
                _deferredPollSamples.Clear();
                MaterializeDeferredUpdates(pending);
            }

            /// <summary>
            /// Creates view models for new sensors and syncs metadata for existing ones. It then
            /// applies values for the sensors in the visible set and refreshes alerts, groups and
            /// the summary once for the whole batch.
            /// </summary>
            private void MaterializeDeferredUpdates(IReadOnlyList<PollSampleUpdate> updates)
            {
                if (updates == null || updates.Count == 0)
                {
                    return;
                }

                bool groupLayoutDirty = false;
                bool reconcileNeeded = false;
                bool filterActive = IsDashboardTileLayoutFilterActive;
                // A List argument is used as is. Any other list type is copied, because
                // ApplyPollValueUpdates takes a List.
                List<PollSampleUpdate> updateList = updates as List<PollSampleUpdate> ?? updates.ToList();

                for (int i = 0; i < updateList.Count; i++)
                {
                    PollSampleUpdate update = updateList[i];
                    if (update?.Info == null || string.IsNullOrEmpty(update.Info.Identifier))
                    {
                        continue;
                    }

                    if (!_sensorMap.TryGetValue(update.Info.Identifier, out SensorViewModel existingVm))
                    {
                        // Deferred sensors are created without the paused-without-reading
                        // allowance, and their value is set by the pass below.
                        MaterializeSensorViewModel(update, allowPausedWithoutReading: false);
                        continue;
                    }

                    // The layout is marked dirty only when the sync succeeds and reports that the
                    // sensor changed group.
                    if (existingVm.SyncMetadataFrom(update.Info, out bool groupChanged) & groupChanged)
                    {
                        groupLayoutDirty = true;
                    }
                }

                HashSet<string> visibleSensorIds = ResolveVisibleSensorIdsForTileUpdates(updateList);
                ApplyPollValueUpdates(updateList, visibleSensorIds, filterActive, ref groupLayoutDirty, ref reconcileNeeded);
                if (reconcileNeeded)
                {
                    ReconcileActiveAlerts();
                }

                RebuildSensorGroups();
                UpdateSummary();
            }

            /// <summary>
            /// Two passes in order. First, every update whose identifier is in visibleSensorIds
            /// gets the full treatment, including alerts. Second, filter-bypassing sensors get
            /// their value set regardless of visibility. An update outside the visible set that
            /// does not bypass the filter changes nothing here.
            /// </summary>
            private void ApplyPollValueUpdates(
                List<PollSampleUpdate> updates,
                HashSet<string> visibleSensorIds,
                bool filterActive,
                ref bool groupLayoutDirty,
                ref bool reconcileNeeded)
            {
                ApplyPollValueUpdatePass(updates, visibleSensorIds, filterActive, visibleOnly: true, ref groupLayoutDirty, ref reconcileNeeded);
                ApplyBackgroundHealthPollValueUpdates(updates, ref reconcileNeeded);
            }

            /// <summary>
            /// Only updates that bypass the dashboard filter are handled. A missing tile is created
            /// on demand. The value is set without the filter layout, and active alerts are left as
            /// they are here.
            /// </summary>
            private void ApplyBackgroundHealthPollValueUpdates(List<PollSampleUpdate> updates, ref bool reconcileNeeded)
            {
                for (int i = 0; i < updates.Count; i++)
                {
                    PollSampleUpdate update = updates[i];
                    if (update?.Info == null || string.IsNullOrEmpty(update.Info.Identifier) || !ShouldBypassDashboardFilter(update))
                    {
                        continue;
                    }

                    if (!_sensorMap.TryGetValue(update.Info.Identifier, out SensorViewModel vm))
                    {
                        vm = MaterializeSensorViewModel(update, allowPausedWithoutReading: false);
                        if (vm == null)
                        {
                            continue;
                        }
                    }

                    // Paused updates are skipped. A tile paused by the user has its active alert
                    // removed, and reconcileNeeded asks the caller to reconcile alerts once after
                    // the batch.
                    if (update.SkipMonitoring || IsUpdateIndividuallyPaused(update))
                    {
                        continue;
                    }

                    if (IsSensorIndividuallyPaused(vm))
                    {
                        RemoveActiveAlert(update.Info.Identifier);
                        reconcileNeeded = true;
                        continue;
                    }

                    if (!update.HasReading)
                    {
                        continue;
                    }

                    SensorSeverity tileSeverity = ResolveTileSeverity(update, vm);
                    vm.Update(update.Value, tileSeverity, applyDashboardFilterLayout: false);
                }
            }

            /// <summary>
            /// visibleOnly picks which half of the updates is handled: with true, only identifiers
            /// in visibleSensorIds; with false, only those outside it. Updates without an existing
            /// tile are skipped, not created.
            /// </summary>
            private void ApplyPollValueUpdatePass(
                List<PollSampleUpdate> updates,
                HashSet<string> visibleSensorIds,
                bool filterActive,
                bool visibleOnly,
                ref bool groupLayoutDirty,
                ref bool reconcileNeeded)
            {
                for (int i = 0; i < updates.Count; i++)
                {
                    PollSampleUpdate update = updates[i];
                    if (update?.Info == null)
                    {
                        continue;
                    }

                    bool sensorVisible = visibleSensorIds.Contains(update.Info.Identifier);
                    if (visibleOnly != sensorVisible)
                    {
                        continue;
                    }

                    if (!_sensorMap.TryGetValue(update.Info.Identifier, out SensorViewModel vm))
                    {
                        continue;
                    }

                    if (update.SkipMonitoring || IsUpdateIndividuallyPaused(update))
                    {
                        continue;
                    }

                    if (IsSensorIndividuallyPaused(vm))
                    {
                        RemoveActiveAlert(update.Info.Identifier);
                        reconcileNeeded = true;
                        continue;
                    }

                    if (!update.HasReading)
                    {
                        continue;
                    }

                    SensorSeverity tileSeverity = ResolveTileSeverity(update, vm);
                    // The previous severity is captured before Update, because under a
                    // severity-based group layout filter a change in severity can move the tile to
                    // another group.
                    SensorSeverity previousDisplaySeverity = vm.Severity;
                    vm.Update(update.Value, tileSeverity, applyDashboardFilterLayout: sensorVisible);
                    if (tileSeverity != update.Severity)
                    {
                        _alerts.NoteEffectiveSeverity(update.Info.Identifier, tileSeverity);
                    }

                    if (IsDashboardGroupLayoutFilterActive && previousDisplaySeverity != tileSeverity)
                    {
                        groupLayoutDirty = true;
                    }
                    else if (IsSensorIndividuallyPaused(vm) != IsUpdateIndividuallyPaused(update))
                    {
                        groupLayoutDirty = true;
                    }

                    UpdateActiveAlert(update.Info, update.Value, tileSeverity, update.Timestamp);
                }
            }

            /// <summary>
            /// Adjusts the poller's severity using the tile's recorded range. Min still at
            /// double.MaxValue or Max still at double.MinValue means no history yet, so hasHistory
            /// is false. Without a reading, the poller's severity is returned unchanged.
            /// </summary>
            private SensorSeverity ResolveTileSeverity(PollSampleUpdate update, SensorViewModel vm)
            {
                if (update?.Info == null || vm == null || !update.HasReading)
                {
                    return update?.Severity ?? SensorSeverity.Unknown;
                }

                bool hasHistory = vm.HasReading
                    && vm.Min != double.MaxValue
                    && vm.Max != double.MinValue;

                return SensorReadingStateHelper.AdjustSeverity(update.Info, update.Value,
                    vm.Min, vm.Max, hasHistory, update.Severity);
            }

            /// <summary>
            /// Same adjustment for alert use. When no tile exists, the sentinel range and
            /// hasHistory false are passed, so no recorded history is taken into account.
            /// </summary>
            private SensorSeverity ResolveEffectiveAlertSeverity(PollSampleUpdate update)
            {
                if (update?.Info == null || !update.HasReading)
                {
                    return update?.Severity ?? SensorSeverity.Unknown;
                }

                if (_sensorMap.TryGetValue(update.Info.Identifier, out SensorViewModel vm) && vm != null)
                {
                    return ResolveTileSeverity(update, vm);
                }

                return SensorReadingStateHelper.AdjustSeverity(update.Info, update.Value, double.MaxValue, double.MinValue, false, update.Severity);
            }

            /// <summary>
            /// Returns the identifiers of sensors in expanded groups. The set is empty when the
            /// sensors section is hidden.
            /// </summary>
            private HashSet<string> BuildDashboardVisibleSensorIds()
            {
                var visible = new HashSet<string>(StringComparer.Ordinal);
                if (!ShowSensorsSection)
                {
                    return visible;
                }

                for (int i = 0; i < SensorGroups.Count; i++)
                {
                    SensorGroupViewModel group = SensorGroups[i];
                    if (!GetGroupExpanded(group.ExpanderKey))
                    {
                        continue;
                    }

                    IList<SensorViewModel> sensors = group.Sensors;
                    for (int j = 0; j < sensors.Count; j++)
                    {
                        visible.Add(sensors[j].Identifier);
                    }
                }

                return visible;
            }

            /// <summary>
            /// Polls of 2 seconds or more, and non-positive values, update the summary every cycle.
            /// Faster polls are throttled to about one update per second. For example, with 0.5 s
            /// polling, a cycle 0.6 s after the last update skips the summary.
            /// </summary>
            private bool ShouldUpdateSummaryThisCycle()
            {
                double pollSeconds = GetEffectivePollSeconds();
                if (pollSeconds <= 0 || pollSeconds >= 2.0)
                {
                    return true;
                }

                return (DateTime.UtcNow - _lastSummaryUpdateUtc).TotalSeconds >= 1.0;
            }

            private void UpdateSearchMatchState()
            {
                // With no search text, no severity filter and no paused-only filter, the
                // empty-search message is never shown.
                if (string.IsNullOrWhiteSpace(_sensorSearchText)
                    && _selectedSeverityFilter == SensorSeverityFilter.All
                    && !ShowOnlyPausedSensors)
                {
                    ShowSearchEmptyState = false;
                    return;
                }

                bool anyMatch = false;
                foreach (SensorViewModel sensor in Sensors)
                {
                    if (SensorMatchesSearch(sensor))
                    {
                        anyMatch = true;
                        break;
                    }
                }

                ShowSearchEmptyState = !anyMatch;
                // The message text depends on the active filters, so it is refreshed whenever the
                // empty state is recalculated.
                OnPropertyChanged(nameof(SearchEmptyMessage));
            }

            public void ClearSeverityFilter()
            {
                SelectedSeverityFilter = SensorSeverityFilter.All;
            }

            /// <summary>
            /// Accepts either the enum value or its name as a string, as command parameters from
            /// XAML often arrive as strings. Any other parameter is ignored.
            /// </summary>
            private void ApplySeverityFilter(object parameter)
            {
                SensorSeverityFilter requested;
                if (parameter is SensorSeverityFilter filter)
                {
                    requested = filter;
                }
                else if (parameter is string filterText
                    && Enum.TryParse(filterText, out SensorSeverityFilter parsed))
                {
                    requested = parsed;
                }
                else
                {
                    return;
                }

                // Click on the already-active filter tile clears back to "All".
                SensorSeverityFilter next = requested == SelectedSeverityFilter
                    ? SensorSeverityFilter.All
                    : requested;

                // Choosing All, or any real severity, turns the paused-only filter off. The two
                // filters are not combined.
                if (requested == SensorSeverityFilter.All && ShowOnlyPausedSensors)
                {
                    ShowOnlyPausedSensors = false;
                }
                else if (next != SensorSeverityFilter.All && ShowOnlyPausedSensors)
                {
                    ShowOnlyPausedSensors = false;
                }

                SelectedSeverityFilter = next;
            }

            /// <summary>
            /// Turns the paused-only filter on or off, but only when per-sensor monitoring is
            /// available. Turning it on clears the severity filter first, so the two never run
            /// together.
            /// </summary>
            private void ToggleOnlyPausedSensorsFilter()
            {
                if (!IsPerSensorMonitoringAvailable)
                {
                    return;
                }

                if (ShowOnlyPausedSensors)
                {
                    ShowOnlyPausedSensors = false;
                    return;
                }

                ClearSeverityFilter();
                ShowOnlyPausedSensors = true;
            }

            /// <summary>
            /// Raises change events for the active state of all five summary tiles, so their
            /// highlight follows the current filter.
            /// </summary>
            private void NotifySummaryFilterActiveChanged()
            {
                OnPropertyChanged(nameof(IsAllSummaryFilterActive));
                OnPropertyChanged(nameof(IsNormalSummaryFilterActive));
                OnPropertyChanged(nameof(IsWarningSummaryFilterActive));
                OnPropertyChanged(nameof(IsCriticalSummaryFilterActive));
                OnPropertyChanged(nameof(IsPausedSummaryFilterActive));
            }

            /// <summary>
            /// Raises every filter-dependent property in one place and then the tile highlight
            /// states. Call it after changing either filter.
            /// </summary>
            private void NotifyDashboardFilterStateChanged()
            {
                OnPropertyChanged(nameof(SelectedSeverityFilter));
                OnPropertyChanged(nameof(ShowOnlyPausedSensors));
                OnPropertyChanged(nameof(HasSeverityFilter));
                OnPropertyChanged(nameof(HasActiveDashboardFilter));
                OnPropertyChanged(nameof(SeverityFilterHint));
                OnPropertyChanged(nameof(ActiveFilterHint));
                OnPropertyChanged(nameof(SeverityFilterHintSeverity));
                OnPropertyChanged(nameof(ActiveFilterHintSeverity));
                OnPropertyChanged(nameof(SearchEmptyMessage));
                NotifySummaryFilterActiveChanged();
            }

            /// <summary>
            /// Does nothing until settings are ready, so values set during startup are not written
            /// back. All is stored as an empty string, any other filter as its enum name.
            /// </summary>
            private void PersistDashboardSeverityFilter()
            {
                if (!_settingsReady)
                {
                    return;
                }

                try
                {
                    _database.SetSetting(
                        DashboardSeverityFilterSettingKey,
                        _selectedSeverityFilter == SensorSeverityFilter.All
                            ? string.Empty
                            : _selectedSeverityFilter.ToString());
                }
                catch
                {
                    // Best effort; transient filter state should not fail the UI.
                }
            }

            /// <summary>
            /// Clears the dashboard severity and paused filters, in memory and in the stored
            /// settings, before switching between elevated and normal mode.
            /// </summary>
            private void ResetDashboardFilterForElevationModeSwitch()
            {
                // The backing fields are written directly, so no property change or persist logic
                // runs here.
                _selectedSeverityFilter = SensorSeverityFilter.All;
                _showOnlyPausedSensors = false;

                if (_database == null)
                {
                    return;
                }

                try
                {
                    _database.SetSetting(ShowOnlyPausedSettingKey, "0");
                    _database.SetSetting(DashboardSeverityFilterSettingKey, string.Empty);
                    // The WAL checkpoint is flushed so the cleared values are on disk before the
                    // mode switch.
                    _database.FlushWalCheckpoint();
                }
                catch
                {
                    // Best effort; transient filter state should not fail the switch flow.
                }
            }

            private void NotifyStatusLineChanged()
            {
                OnPropertyChanged(nameof(StatusLineText));
            }

            /// <summary>
            /// Recomputes the hardware-access hint from the latest samples and provider states.
            /// Null samples count as having no sparse or restricted readings. When no input has
            /// changed since the last call, it returns early.
            /// </summary>
            private void UpdateAccessLevelHint(IReadOnlyList<SensorSample> samples = null)
            {
                bool sparseTempAccess = samples != null && HardwareSensorPopulationReport.HasSparseTemperatureReadings(samples);
                bool cpuRestricted = samples != null && HardwareSensorPopulationReport.HasUnderpopulatedCpuSensors(samples);
                bool directCpuActive = DirectCpuSensorProvider.LastDirectReadActive;
                bool directGpuActive = DirectGpuSensorProvider.LastDirectReadActive;
                bool pawnIoMissing = !LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled;
                bool pawnIoBundled = PawnIoSetupHelper.IsBundledInstallerAvailable;

                // Each input is compared with the value cached from the previous call, so an
                // unchanged poll skips building the text.
                if (_lastHintElevated == IsRunningElevated
                    && _lastHintSparseTemps == sparseTempAccess
                    && _lastHintCpuRestricted == cpuRestricted
                    && _lastHintDirectCpu == directCpuActive
                    && _lastHintDirectGpu == directGpuActive
                    && _lastHintPawnIoMissing == pawnIoMissing
                    && _lastHintPawnIoBundled == pawnIoBundled)
                {
                    return;
                }

                _lastHintElevated = IsRunningElevated;
                _lastHintSparseTemps = sparseTempAccess;
                _lastHintCpuRestricted = cpuRestricted;
                _lastHintDirectCpu = directCpuActive;
                _lastHintDirectGpu = directGpuActive;
                _lastHintPawnIoMissing = pawnIoMissing;
                _lastHintPawnIoBundled = pawnIoBundled;

                string hint;
                // When elevated with nothing notable, there is no hint at all. Otherwise the hint
                // is a space-joined list: direct-read notices, the driver notices, then the sparse
                // and restricted notices.
                if (IsRunningElevated)
                {
                    if (!sparseTempAccess && !cpuRestricted && !directCpuActive && !directGpuActive && !pawnIoMissing)
                    {
                        hint = null;
                    }
                    else
                    {
                        var parts = new List<string>();
                        if (directCpuActive)
                        {
                            parts.Add(Loc.Get("Main.HardwareAccess.DirectCpuReadActive"));
                        }

                        if (directGpuActive)
                        {
                            parts.Add(Loc.Get("Main.HardwareAccess.DirectGpuReadActive"));
                        }

                        // The driver-required notice appears only when the driver is missing and
                        // readings are actually sparse or restricted. The bundled-installer notice
                        // is added only along with it.
                        if (pawnIoMissing && (sparseTempAccess || cpuRestricted))
                        {
                            parts.Add(Loc.Get("Main.HardwareAccess.PawnIoRequired"));
                            if (pawnIoBundled)
                            {
                                parts.Add(Loc.Get("Main.HardwareAccess.PawnIoBundled"));
                            }
                        }

                        if (sparseTempAccess)
                        {
                            parts.Add(Loc.Get("Main.HardwareAccess.TemperatureSparse"));
                        }

                        if (cpuRestricted)
                        {
                            parts.Add(Loc.Get("Main.HardwareAccess.CpuSensorsRestricted"));
                        }

                        hint = string.Join(" ", parts);
                    }
                }
                else
                {
                    // When not elevated, the hint always starts with the non-admin text.
                    // Temperature sparsity uses its own non-admin wording.
                    hint = Loc.Get("Main.AccessLevel.NonAdmin");
                    if (directCpuActive)
                    {
                        hint += " " + Loc.Get("Main.HardwareAccess.DirectCpuReadActive");
                    }

                    if (directGpuActive)
                    {
                        hint += " " + Loc.Get("Main.HardwareAccess.DirectGpuReadActive");
                    }

                    if (pawnIoMissing && (sparseTempAccess || cpuRestricted))
                    {
                        hint += " " + Loc.Get("Main.HardwareAccess.PawnIoRequired");
                        if (pawnIoBundled)
                        {
                            hint += " " + Loc.Get("Main.HardwareAccess.PawnIoBundled");
                        }
                    }

                    if (sparseTempAccess)
                    {
                        hint += " " + Loc.Get("Main.HardwareAccess.TemperatureSparseNonAdmin");
                    }

                    if (cpuRestricted)
                    {
                        hint += " " + Loc.Get("Main.HardwareAccess.CpuSensorsRestricted");
                    }
                }

                // Change events are raised only when the final text differs, even when an input
                // did change.
                if (string.Equals(_lastAccessLevelHint, hint, StringComparison.Ordinal))
                {
                    return;
                }

                _lastAccessLevelHint = hint;
                AccessLevelHint = hint;
                NotifyHardwareAccessPropertiesChanged();
            }

            /// <summary>
            /// Raises change events for every property tied to elevation, licensing and driver
            /// state.
            /// </summary>
            private void NotifyHardwareAccessPropertiesChanged()
            {
                OnPropertyChanged(nameof(IsRunningElevated));
                OnPropertyChanged(nameof(IsAdminFeatureAvailable));
                NotifyLicensedFeaturePropertiesChanged();
                OnPropertyChanged(nameof(ShowRestartAsAdmin));
                OnPropertyChanged(nameof(ShowRestartAsNormalUser));
                OnPropertyChanged(nameof(IsPawnIoInstalled));
                OnPropertyChanged(nameof(ShowInstallPawnIoButton));
                OnPropertyChanged(nameof(AdminModeStatusText));
                OnPropertyChanged(nameof(AdminModeBannerDetail));
                OnPropertyChanged(nameof(HardwareAccessDetailText));
                OnPropertyChanged(nameof(PawnIoBadgeText));
            }

            /// <summary>
            /// Re-evaluates the hint using the last raw samples, so sample-based checks still apply
            /// outside a poll.
            /// </summary>
            public void RefreshHardwareAccessState()
            {
                NotifyHardwareAccessPropertiesChanged();
                UpdateAccessLevelHint(_lastRawSamples);
            }

            /// <summary>
            /// Refreshes the stored-history cache first. Without access, the user sees an
            /// information box owned by the given window or the main window, and false is returned.
            /// </summary>
            public bool TryEnsureHistoryAccess(Window owner = null)
            {
                RefreshStoredReadingHistoryCache(notifyAlways: false);

                if (HasReadingHistoryAccess)
                {
                    return true;
                }

                Window parent = owner ?? Application.Current?.MainWindow;
                MessageBox.Show(
                    parent,
                    Loc.Get("Main.History.NoStoredData.Message"),
                    Loc.Get("Main.History.NoStoredData.Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return false;
            }
        }
}
