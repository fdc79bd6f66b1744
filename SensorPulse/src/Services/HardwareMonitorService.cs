/*
 * Reads hardware sensors from LibreHardwareMonitor and the SensorPulse sensor engine, and runs
 * every read on one dedicated background reader thread. ReadAll and ReadSensors add a work item to
 * a high- or normal-priority queue and block the caller until it finishes or times out. The reader
 * thread takes high-priority items first and runs the matching core read under _sync, which also
 * guards the Computer, the sample buffers and the name and group-key caches. Normal full reads are
 * shared: a caller joins a full read already in flight, and older queued full reads are collapsed.
 * Start (or Restart) must open the service before reads return data, and PrepareForShutdown or
 * Dispose ends the reader and completes any waiting callers with empty lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>
    /// Owns one Computer for its whole lifetime; Restart closes and reopens that same instance
    /// rather than creating a new one.
    /// </summary>
    public class HardwareMonitorService : IDisposable
    {
        private readonly Computer _computer;
        /// <summary>
        /// Volatile because callers, the reader thread and the warm-up worker all read it without
        /// taking a lock.
        /// </summary>
        private volatile bool _disposed;
        private bool _opened;
        /// <summary>
        /// Counts the full reads that ran an LHM update since the last open; the first three
        /// non-lightweight ones get a second update pass.
        /// </summary>
        private int _readPassCount;
        /// <summary>Total warm-up passes reported during startup.</summary>
        public const int StartupWarmupPasses = 2;
        /// <summary>Warm-up passes run synchronously before startup returns; the rest run in the background.</summary>
        private const int StartupWarmupSyncPasses = 1;
        /// <summary>
        /// 0/1 flag changed only through Interlocked, so at most one deferred warm-up worker runs
        /// at a time.
        /// </summary>
        private volatile int _deferredWarmupRunning;
        /// <summary>
        /// Holds the SensorType names indexed by their numeric value, built once for the whole
        /// process.
        /// </summary>
        private static readonly string[] SensorTypeNames = BuildSensorTypeNames();

        /// <summary>
        /// Sizes the array to the largest enum value plus one, so each value can be its own index.
        /// Any gaps in the numbering stay null, and GetSensorTypeName handles those.
        /// </summary>
        private static string[] BuildSensorTypeNames()
        {
            var allTypes = (SensorType[])Enum.GetValues(typeof(SensorType));
            var max = 0;
            foreach (var t in allTypes)
            {
                var idx = (int)t;
                if (idx > max) max = idx;
            }
            var names = new string[max + 1];
            foreach (var t in allTypes)
                names[(int)t] = t.ToString();
            return names;
        }

        /// <summary>
        /// Returns the cached name, so repeated reads reuse one string per type instead of calling
        /// ToString each time. It falls back to ToString for values outside the table or in a null
        /// slot.
        /// </summary>
        private static string GetSensorTypeName(SensorType type)
        {
            var idx = (int)type;
            if (idx >= 0 && idx < SensorTypeNames.Length && SensorTypeNames[idx] != null)
                return SensorTypeNames[idx];
            return type.ToString();
        }

        /// <summary>
        /// Raised with the timeout in milliseconds on the thread that gave up waiting; the read
        /// itself keeps running on the reader thread.
        /// </summary>
        public static event Action<int>? ReadTimedOut;

        /// <summary>
        /// Passed to Computer.Accept for each full LHM update pass: warm-up, full reads, Refresh
        /// and EnsureSensorsUpdated.
        /// </summary>
        private readonly UpdateVisitor _updateVisitor = new();
        /// <summary>
        /// Guards _computer, _opened, _readPassCount, the sample buffers, the display-name cache
        /// and the sensor maps.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// DateTime.MinValue means no update has happened yet, and EnsureSensorsUpdated then always
        /// updates.
        /// </summary>
        private DateTime _lastSensorUpdateUtc = DateTime.MinValue;
        /// <summary>
        /// Default wait for a non-lightweight ReadAll when the caller passes zero or a negative
        /// timeout.
        /// </summary>
        private const int DefaultFullReadTimeoutMs = 45000;
        /// <summary>Bounded wait for lightweight full reads.</summary>
        private const int LightweightFullReadTimeoutMs = 15000;
        /// <summary>Lightweight diagnostics read with enough engine coverage to skip LHM Update() on the reader critical path.</summary>
        private const int LightweightEngineOnlyMinSensors = 8;

        /// <summary>
        /// -1 never matches a real node count, so it forces GetUniqueHardwareNames to rebuild.
        /// </summary>
        private int _cachedHardwareCount = -1;
        /// <summary>
        /// Counts each type and name pair within one hardware node; it is cleared at the start of
        /// every node so the suffixes restart per node.
        /// </summary>
        private Dictionary<string, int> _sensorNameCountBuffer = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps sensor identifier to hardware identifier, filled on every collection. Filtered
        /// reads use it to update only the nodes they need.
        /// </summary>
        private readonly Dictionary<string, string> _sensorHardwareMap = new(StringComparer.Ordinal);
        /// <summary>
        /// Group keys by sensor identifier, recorded from full reads and reused by filtered reads.
        /// </summary>
        private readonly Dictionary<string, string> _sensorGroupKeyCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Collects one node's rows, so the network-empty check can look at just that node before
        /// the rows are appended to the output.
        /// </summary>
        private readonly List<SensorSample> _localSamplesBuffer = new(32);
        /// <summary>
        /// Becomes the list handed to the caller, so each core read replaces it with a fresh list
        /// instead of clearing it later.
        /// </summary>
        private List<SensorSample> _reusableSamplesBuffer = new(256);

        /// <summary>
        /// One queued request: either a full read (FullRead and Lightweight) or a filtered read of
        /// SensorIds, completed through Completion by the reader thread.
        /// </summary>
        private sealed class HardwareReadWorkItem
        {
            public bool FullRead;
            public bool Lightweight;
            public HashSet<string>? SensorIds;
            public TaskCompletionSource<List<SensorSample>> Completion = null!;
        }

        /// <summary>
        /// Guards both queues. The reader and EnqueueRead nest _sharedReadLock inside it, never the
        /// other way round.
        /// </summary>
        private readonly object _queueLock = new();
        private readonly List<HardwareReadWorkItem> _highPriorityQueue = new(4);
        private readonly List<HardwareReadWorkItem> _normalPriorityQueue = new(8);
        /// <summary>
        /// Auto-reset, so one Set wakes the reader once; the reader still drains the queues one
        /// item per loop turn.
        /// </summary>
        private readonly AutoResetEvent _workAvailable = new(false);
        private readonly CancellationTokenSource _readerShutdownCts = new();
        private Thread? _readerThread;
        private volatile bool _readerRunning;
        /// <summary>
        /// Guards only _sharedNormalFullReadTask, so a caller can check the in-flight full read
        /// without taking the queue lock.
        /// </summary>
        private readonly object _sharedReadLock = new();
        /// <summary>
        /// Task of the most recently queued normal full read. It is cleared by the reader when that
        /// item finishes, or by FailPendingWorkItems.
        /// </summary>
        private Task<List<SensorSample>>? _sharedNormalFullReadTask;

        /// <summary>
        /// Enables every LHM hardware category but does not open the Computer; Start does that.
        /// </summary>
        public HardwareMonitorService()
        {

            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = true,
                IsStorageEnabled = true,
                IsNetworkEnabled = true,
                IsControllerEnabled = true,
                IsBatteryEnabled = true,
                IsPsuEnabled = true,
                IsPowerMonitorEnabled = true
            };

            // Any hardware add or remove resets the display-name cache, so unique names are
            // rebuilt on the next read.
            _computer.HardwareAdded += OnComputerHardwareChanged;
            _computer.HardwareRemoved += OnComputerHardwareChanged;
        }

        /// <summary>
        /// Holds _sync across both the close and the call to Start; Start's own lock on _sync
        /// re-enters on the same thread. No progress callback is passed, so the restart warm-up
        /// reports nothing.
        /// </summary>
        public void Restart()
        {
            lock (_sync)
            {
                if (_opened)
                {
                    try { _computer.Close(); } catch { }
                    _opened = false;
                    // Resetting the pass count gives the first three full reads after the reopen
                    // the extra update pass again.
                    _readPassCount = 0;
                    _cachedDisplayNames = null;
                    _cachedHardwareCount = -1;
                }

                Start();
            }
        }

        /// <summary>
        /// The progress callback receives the number of passes done and the total
        /// (StartupWarmupPasses). It may be called on a thread-pool thread for the deferred passes.
        /// </summary>
        public void Start(Action<int, int>? reportWarmupProgress = null)
        {
            lock (_sync)
            {
                // An already opened service returns here without checking the reader thread.
                if (_opened)
                    return;

                // Engine-only mode marks the service open without opening the Computer, and
                // reports warm-up as already complete (2 of 2).
                if (SensorReadingOptions.EngineOnlyMode)
                {
                    _opened = true;
                    reportWarmupProgress?.Invoke(StartupWarmupPasses, StartupWarmupPasses);
                    EnsureReaderThreadStarted();
                    return;
                }

                _computer.Open();
                // Reset failures are ignored, so startup goes on to the warm-up passes.
                try { _computer.Reset(); } catch { }

                // With the current constants this gives 1 sync pass and 1 deferred pass; Math.Min
                // keeps the loop within the total if the sync count is ever larger.
                var syncPasses = Math.Min(StartupWarmupSyncPasses, StartupWarmupPasses);
                for (var i = 0; i < syncPasses; i++)
                {
                    _computer.Accept(_updateVisitor);
                    reportWarmupProgress?.Invoke(i + 1, StartupWarmupPasses);
                }

                // Set only after the sync passes, so a read queued meanwhile waits on _sync and
                // then sees an opened Computer.
                _opened = true;

                var deferredPasses = StartupWarmupPasses - syncPasses;
                if (deferredPasses > 0)
                    QueueDeferredWarmup(deferredPasses, syncPasses, reportWarmupProgress);
            }

            // Started after _sync is released; the reader's core reads take _sync themselves.
            EnsureReaderThreadStarted();
        }

        /// <summary>
        /// completedBase offsets the reported progress. With one sync pass and one deferred pass,
        /// the worker reports 2 of 2.
        /// </summary>
        private void QueueDeferredWarmup(int remainingPasses, int completedBase,
            Action<int, int>? reportWarmupProgress)
        {
            // If a warm-up worker is already running, the new request is dropped rather than
            // queued.
            if (Interlocked.CompareExchange(ref _deferredWarmupRunning, 1, 0) != 0)
                return;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    for (var i = 0; i < remainingPasses; i++)
                    {
                        // The first check avoids waiting on _sync after shutdown; the second,
                        // under the lock, also stops the loop if a Restart has closed the
                        // Computer.
                        if (_disposed)
                            break;

                        lock (_sync)
                        {
                            if (_disposed || !_opened)
                                break;
                            _computer.Accept(_updateVisitor);
                        }

                        // Progress is reported outside the lock, so a slow callback does not hold
                        // up reads.
                        reportWarmupProgress?.Invoke(completedBase + i + 1, StartupWarmupPasses);
                    }
                }
                finally
                {
                    // Cleared in finally so a later Start can queue warm-up again even if an
                    // Accept pass threw.
                    Interlocked.Exchange(ref _deferredWarmupRunning, 0);
                }
            });
        }

        /// <summary>Sensor tree loaded — sensor-to-hardware mapping is available.</summary>
        public bool IsSensorCatalogReady => _sensorHardwareMap.Count > 0;

        /// <summary>
        /// A zero or negative timeout picks 15 s for lightweight reads and 45 s otherwise. Full
        /// reads always use the normal queue, so concurrent callers can share one read.
        /// </summary>
        public List<SensorSample> ReadAll(int timeoutMs = 0, bool lightweight = false)
        {
            if (timeoutMs <= 0)
                timeoutMs = lightweight ? LightweightFullReadTimeoutMs : DefaultFullReadTimeoutMs;
            return EnqueueRead(fullRead: true, sensorIds: null, highPriority: false, timeoutMs, lightweight);
        }

        /// <summary>
        /// Returns an empty list without queuing for a disposed service or for a null or empty id
        /// collection.
        /// </summary>
        public List<SensorSample> ReadSensors(IReadOnlyCollection<string> sensorIdentifiers,
            bool highPriority = false, int timeoutMs = 0)
        {
            if (_disposed || sensorIdentifiers == null || sensorIdentifiers.Count == 0)
                return new List<SensorSample>();

            // A HashSet passed in is used as is, with its own comparer; any other collection is
            // copied into an ordinal set.
            var ids = sensorIdentifiers as HashSet<string>
                ?? new HashSet<string>(sensorIdentifiers, StringComparer.Ordinal);
            if (ids.Count == 0)
                return new List<SensorSample>();

            // Default waits are 8 s for high-priority reads and 20 s for normal ones.
            if (timeoutMs <= 0)
                timeoutMs = highPriority ? 8000 : 20000;

            return EnqueueRead(fullRead: false, sensorIds: ids, highPriority, timeoutMs,
                lightweight: false);
        }

        /// <summary>
        /// Blocks the calling thread until the reader completes the item or timeoutMs runs out.
        /// </summary>
        private List<SensorSample> EnqueueRead(bool fullRead, HashSet<string>? sensorIds,
            bool highPriority, int timeoutMs, bool lightweight)
        {
            if (_disposed)
                return new List<SensorSample>();

            EnsureReaderThreadStarted();

            // Fast path: if a normal full read is still in flight, this caller waits on its task
            // instead of queuing another full read.
            if (fullRead && !highPriority)
            {
                Task<List<SensorSample>>? sharedTask;
                lock (_sharedReadLock)
                    sharedTask = _sharedNormalFullReadTask;
                if (sharedTask != null && !sharedTask.IsCompleted)
                    return WaitForReadTask(sharedTask, timeoutMs);
            }

            // Continuations run asynchronously, so completing the task on the reader thread does
            // not run waiters' code inline.
            var tcs = new TaskCompletionSource<List<SensorSample>>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var item = new HardwareReadWorkItem
            {
                FullRead = fullRead,
                Lightweight = lightweight,
                SensorIds = sensorIds,
                Completion = tcs
            };

            lock (_queueLock)
            {
                // Re-checked under the queue lock. PrepareForShutdown sets _disposed before
                // FailPendingWorkItems drains the queues under this lock, so an item is either
                // drained there or never added.
                if (_disposed)
                    return new List<SensorSample>();

                if (fullRead && !highPriority)
                {
                    // Keeps only the newest full read already queued, then publishes the new task
                    // as the shared one, so later callers join it.
                    CollapseDuplicateFullReads(_normalPriorityQueue);
                    lock (_sharedReadLock)
                        _sharedNormalFullReadTask = tcs.Task;
                }

                if (highPriority)
                    _highPriorityQueue.Add(item);
                else
                    _normalPriorityQueue.Add(item);
            }

            // Wakes the reader if it is blocked in its idle wait.
            _workAvailable.Set();
            return WaitForReadTask(tcs.Task, timeoutMs);
        }

        /// <summary>
        /// Returns an empty list on timeout or fault, and the task's result otherwise; a null
        /// result also becomes an empty list.
        /// </summary>
        private static List<SensorSample> WaitForReadTask(Task<List<SensorSample>> task, int timeoutMs)
        {
            // WaitAny, unlike Wait, does not rethrow a reader fault, so the check below handles it.
            if (Task.WaitAny(new Task[] { task }, timeoutMs) < 0)
            {
                // On timeout the work item is left in place, and the reader still runs it later;
                // only this caller stops waiting.
                ApplicationLogger.LogWarning(
                    $"Hardware sensor read timed out after {timeoutMs} ms.",
                    nameof(HardwareMonitorService));
                ReadTimedOut?.Invoke(timeoutMs);
                return new List<SensorSample>();
            }

            return task.IsFaulted
                ? new List<SensorSample>()
                : task.Result ?? new List<SensorSample>();
        }

        /// <summary>
        /// Walks from the end, so the first full read met is the newest and every older one is
        /// removed. Example: [F1, S, F2] becomes [S, F2].
        /// </summary>
        private static void CollapseDuplicateFullReads(List<HardwareReadWorkItem> queue)
        {
            var keptFullRead = false;
            for (var i = queue.Count - 1; i >= 0; i--)
            {
                if (!queue[i].FullRead)
                    continue;
                if (keptFullRead)
                    queue.RemoveAt(i);
                else
                    keptFullRead = true;
            }
        }

        /// <summary>
        /// Starts the reader on first use. It is a background thread, so it does not keep the
        /// process alive at exit.
        /// </summary>
        private void EnsureReaderThreadStarted()
        {
            if (_readerThread != null)
                return;

            _readerRunning = true;
            _readerThread = new Thread(ReaderThreadLoop)
            {
                IsBackground = true,
                Name = "SensorPulse.HardwareReader"
            };
            _readerThread.Start();
        }

        /// <summary>
        /// Processes one work item per loop turn until shutdown is requested.
        /// </summary>
        private void ReaderThreadLoop()
        {
            while (_readerRunning && !_readerShutdownCts.IsCancellationRequested)
            {
                var item = DequeueNextWorkItem();
                if (item == null)
                {
                    // Waits on either the work event or cancellation, and at most 250 ms, before
                    // looking at the flags and queues again.
                    WaitHandle.WaitAny(new WaitHandle[] { _workAvailable, _readerShutdownCts.Token.WaitHandle }, 250);
                    continue;
                }

                // Items dequeued after shutdown began are completed with an empty list instead of
                // being read.
                if (!_readerRunning || _readerShutdownCts.IsCancellationRequested)
                {
                    item.Completion.TrySetResult(new List<SensorSample>());
                    continue;
                }

                try
                {
                    List<SensorSample> result = item.FullRead
                        ? ExecuteReadAllCore(item.Lightweight)
                        : ExecuteReadSensorsCore(item.SensorIds!);
                    item.Completion.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    item.Completion.TrySetException(ex);
                }
                finally
                {
                    // Clears the shared task only if it still belongs to this item; a newer full
                    // read may already have replaced it.
                    if (item.FullRead)
                    {
                        lock (_sharedReadLock)
                        {
                            if (ReferenceEquals(_sharedNormalFullReadTask, item.Completion.Task))
                                _sharedNormalFullReadTask = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// FIFO within each queue, and the high-priority queue is always drained before any normal
        /// item is taken.
        /// </summary>
        private HardwareReadWorkItem? DequeueNextWorkItem()
        {
            lock (_queueLock)
            {
                if (_highPriorityQueue.Count > 0)
                {
                    var item = _highPriorityQueue[0];
                    _highPriorityQueue.RemoveAt(0);
                    return item;
                }

                if (_normalPriorityQueue.Count > 0)
                {
                    var item = _normalPriorityQueue[0];
                    _normalPriorityQueue.RemoveAt(0);
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Snapshots and clears the queues under the lock, then completes the items outside it.
        /// Waiters get empty lists rather than exceptions.
        /// </summary>
        private void FailPendingWorkItems()
        {
            var pending = new List<HardwareReadWorkItem>();
            lock (_queueLock)
            {
                pending.AddRange(_highPriorityQueue);
                pending.AddRange(_normalPriorityQueue);
                _highPriorityQueue.Clear();
                _normalPriorityQueue.Clear();
            }

            foreach (var item in pending)
                item.Completion.TrySetResult(new List<SensorSample>());

            // Dropping the shared task stops EnqueueRead from joining a read that was just
            // completed with an empty result.
            lock (_sharedReadLock)
                _sharedNormalFullReadTask = null;
        }

        /// <summary>
        /// Reads engine rows first, then adds LHM rows only for hardware the engine did not cover,
        /// and in non-lightweight reads it also adds the supplemental providers.
        /// </summary>
        private List<SensorSample> ExecuteReadAllCore(bool lightweight)
        {
            lock (_sync)
            {
                // A read that starts after shutdown, or before Start, returns an empty list
                // without touching the Computer.
                if (_disposed || !_readerRunning || !_opened)
                    return new List<SensorSample>();

                var timestamp = DateTime.Now;
                _reusableSamplesBuffer.Clear();

                LoadEngineSamplesPrimary(_reusableSamplesBuffer, timestamp);
                // These ids are later passed as skip ids, so LHM rows are not added for sensors
                // the engine already supplied.
                var engineSensorIds = CollectSensorIdentifiers(_reusableSamplesBuffer);

                // Example: a lightweight read with 12 engine rows (at least 8) skips the LHM
                // update; with 5 rows it goes on to LHM if any hardware needs it.
                var engineOnlyLightweight =
                    lightweight && _reusableSamplesBuffer.Count >= LightweightEngineOnlyMinSensors;

                if (!SensorReadingOptions.EngineOnlyMode && !engineOnlyLightweight
                    && AnyLhmHardwareNeedsUpdate(engineSensorIds))
                {
                    _computer.Accept(_updateVisitor);
                    // The first three non-lightweight passes after opening run two updates in a
                    // row; _readPassCount only grows on this branch.
                    if (!lightweight && _readPassCount < 3)
                        _computer.Accept(_updateVisitor);
                    _readPassCount++;
                    _lastSensorUpdateUtc = DateTime.UtcNow;

                    var displayNames = GetUniqueHardwareNames();
                    foreach (var hardware in _computer.Hardware)
                    {
                        // Stops collecting part-way if shutdown begins during a long read.
                        if (_disposed || !_readerRunning)
                            break;
                        CollectFromHardware(hardware, _reusableSamplesBuffer, timestamp, displayNames,
                            engineSensorIds);
                    }
                }
                else
                {
                    // The update time is stamped even when LHM was skipped, so
                    // EnsureSensorsUpdated treats engine data as fresh.
                    _lastSensorUpdateUtc = DateTime.UtcNow;
                }

                if (!lightweight)
                {
                    // Despite its name, this check looks at every row so far, engine and LHM. WMI
                    // thermal rows are added only if no row carries a temperature value.
                    if (!HasLiveEngineTemperatures(_reusableSamplesBuffer))
                        _reusableSamplesBuffer.AddRange(WmiThermalProvider.ReadAll(timestamp));
                    WmiExtendedSensorProvider.Apply(_reusableSamplesBuffer, timestamp);
                    DirectCpuSensorProvider.Apply(_reusableSamplesBuffer, timestamp);
                    CpuTemperatureSupplement.Apply(_reusableSamplesBuffer, timestamp);
                    DirectGpuSensorProvider.Apply(_reusableSamplesBuffer, timestamp);
                    // Pruning runs after all providers, so duplicates across the engine, LHM and
                    // the supplemental sources are all considered.
                    SensorDuplicatePruner.Prune(_reusableSamplesBuffer);
                }

                SensorSampleNormalizer.NormalizeAll(_reusableSamplesBuffer);

                // The filled buffer becomes the caller's list. A new buffer is made with at least
                // the same capacity (64 or 256 at minimum), so later reads never clear a returned
                // list.
                var result = _reusableSamplesBuffer;
                _reusableSamplesBuffer = new List<SensorSample>(
                    Math.Max(result.Count, lightweight ? 64 : 256));
                FinalizeSamples(result, fullList: true);
                return result;
            }
        }

        /// <summary>
        /// Looks up targets in the engine first, then reads only the still-missing ids from LHM,
        /// updating only the hardware those ids are known to belong to.
        /// </summary>
        private List<SensorSample> ExecuteReadSensorsCore(HashSet<string> targetIds)
        {
            if (targetIds == null || targetIds.Count == 0)
                return new List<SensorSample>();

            lock (_sync)
            {
                if (_disposed || !_readerRunning || !_opened)
                    return new List<SensorSample>();

                var timestamp = DateTime.Now;
                _reusableSamplesBuffer.Clear();
                LoadEngineSamplesPrimaryFiltered(_reusableSamplesBuffer, timestamp, targetIds);
                var engineFound = CollectSensorIdentifiers(_reusableSamplesBuffer);

                var missing = new HashSet<string>(targetIds, StringComparer.Ordinal);
                // Example: targets {a, b, c} where the engine returns a leave missing = {b, c}.
                missing.ExceptWith(engineFound);

                if (missing.Count > 0)
                {
                    // Only ids already recorded by an earlier collection resolve; ids not in the
                    // map add no hardware.
                    var hardwareIds = ResolveHardwareIds(missing);
                    if (hardwareIds.Count == 0)
                    {
                        // ReadAllLight clears and swaps the shared buffer, so the engine rows are
                        // kept aside first.
                        var engineRows = _reusableSamplesBuffer.ToList();
                        // No known hardware, for example before any collection has filled the map:
                        // this does a full LHM update and collects only the missing ids from every
                        // node.
                        var fb = ReadAllLight(missing);
                        _reusableSamplesBuffer.AddRange(engineRows);
                        _reusableSamplesBuffer.AddRange(fb);
                    }
                    else
                    {
                        // Only the resolved nodes are updated, and collection is limited to those
                        // nodes, so a missing id whose hardware was not resolved gets no row from
                        // this branch.
                        UpdateHardwareSubset(hardwareIds);
                        _lastSensorUpdateUtc = DateTime.UtcNow;
                        var displayNames = GetUniqueHardwareNames();
                        foreach (var hardware in _computer.Hardware)
                            CollectFromHardwareFiltered(hardware, _reusableSamplesBuffer, timestamp, displayNames,
                                missing, hardwareIds);
                    }
                }

                var result = _reusableSamplesBuffer;
                // Same buffer swap as in the full read, with a minimum capacity of 16.
                _reusableSamplesBuffer = new List<SensorSample>(Math.Max(result.Count, 16));
                FinalizeSamples(result, fullList: false);
                return result;
            }
        }

        /// <summary>
        /// Any engine exception is swallowed; the targets it would have supplied then count as
        /// missing and are read from LHM.
        /// </summary>
        private static void LoadEngineSamplesPrimaryFiltered(List<SensorSample> samples, DateTime timestamp,
            HashSet<string> targetIds)
        {
            if (samples == null || targetIds == null || targetIds.Count == 0)
                return;

            try
            {
                EngineSensorProvider.ReadFilteredInto(samples, timestamp, targetIds);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Caller must hold _sync; it clears and replaces _reusableSamplesBuffer, which is why
        /// ExecuteReadSensorsCore copies its engine rows first.
        /// </summary>
        private List<SensorSample> ReadAllLight(HashSet<string>? filterToSensorIds = null)
        {
            _computer.Accept(_updateVisitor);
            _lastSensorUpdateUtc = DateTime.UtcNow;

            var timestamp = DateTime.Now;
            var displayNames = GetUniqueHardwareNames();
            _reusableSamplesBuffer.Clear();

            foreach (var hardware in _computer.Hardware)
            {
                if (filterToSensorIds == null)
                    CollectFromHardware(hardware, _reusableSamplesBuffer, timestamp, displayNames);
                else
                    CollectFromHardwareFiltered(hardware, _reusableSamplesBuffer, timestamp,
                        displayNames, filterToSensorIds);
            }

            var result = _reusableSamplesBuffer;
            _reusableSamplesBuffer = new List<SensorSample>(Math.Max(result.Count, 16));
            return result;
        }

        /// <summary>
        /// Full lists record each row's group key in the cache. Partial lists reuse a cached key,
        /// so a filtered row groups the same way as in the last full read.
        /// </summary>
        private void FinalizeSamples(List<SensorSample> samples, bool fullList)
        {
            if (samples == null || samples.Count == 0)
                return;

            if (fullList)
            {
                // Normalizing before caching means the cached keys are those of normalized rows.
                SensorSampleNormalizer.NormalizeAll(samples);
                for (var i = 0; i < samples.Count; i++)
                {
                    var inf = samples[i]?.Info;
                    if (inf != null && !string.IsNullOrEmpty(inf.Identifier)
                        && !string.IsNullOrEmpty(inf.GroupKey))
                        _sensorGroupKeyCache[inf.Identifier!] = inf.GroupKey;
                }
                return;
            }

            for (var i = 0; i < samples.Count; i++)
            {
                var inf = samples[i]?.Info;
                if (inf == null || string.IsNullOrEmpty(inf.Identifier))
                    continue;

                // The cached key is applied before Normalize, so normalization runs on the same
                // key a full read would have had.
                if (_sensorGroupKeyCache.TryGetValue(inf.Identifier!, out var cachedKey))
                    inf.GroupKey = cachedKey;

                SensorSampleNormalizer.Normalize(inf);
                // Computed only when neither the cache nor normalization gave a key, and cached
                // right after, so the next partial read uses the cache.
                if (string.IsNullOrEmpty(inf.GroupKey))
                    inf.GroupKey = SensorGroupDisplayHelper.ComputeGroupKeyForInfo(inf);
                if (!string.IsNullOrEmpty(inf.GroupKey))
                    _sensorGroupKeyCache[inf.Identifier!] = inf.GroupKey;
            }
        }

        /// <summary>
        /// Translates sensor ids into the set of distinct hardware ids that own them.
        /// </summary>
        private HashSet<string> ResolveHardwareIds(HashSet<string> sensorIds)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var sensorId in sensorIds)
            {
                if (_sensorHardwareMap.TryGetValue(sensorId, out var hwId))
                    ids.Add(hwId);
            }

            return ids;
        }

        private void UpdateHardwareSubset(HashSet<string> hardwareIds)
        {
            foreach (var hardware in _computer.Hardware)
                UpdateMatchingHardware(hardware, hardwareIds);
        }

        /// <summary>
        /// Matching is per node: a matched parent does not update its sub-hardware unless their ids
        /// are in the set too, and an unmatched parent is still searched.
        /// </summary>
        private static void UpdateMatchingHardware(IHardware hardware, HashSet<string> hardwareIds)
        {
            if (hardwareIds.Contains(hardware.Identifier.ToString()))
                hardware.Update();

            foreach (var sub in hardware.SubHardware)
                UpdateMatchingHardware(sub, hardwareIds);
        }

        /// <summary>
        /// Like CollectFromHardware but only emits target sensors. A null hardwareIds means every
        /// node is searched; the recursion into sub-hardware happens whether or not this node
        /// matched.
        /// </summary>
        private void CollectFromHardwareFiltered(IHardware hardware, List<SensorSample> samples,
            DateTime timestamp, Dictionary<string, string> displayNames, HashSet<string> targetSensorIds,
            HashSet<string>? hardwareIds = null)
        {
            var hwKey = hardware.Identifier.ToString();
            // Storage parents with storage children are skipped here too, so their sensors come
            // only from the child nodes.
            if ((hardwareIds == null || hardwareIds.Contains(hwKey))
                && !ShouldSkipStorageParentSensorCollection(hardware))
            {
                if (!displayNames.TryGetValue(hwKey, out var hwName))
                    hwName = hardware.Name;

                var hwInstanceId = ResolveStorageHardwareInstanceId(hardware, hwName, hwKey);

                _sensorNameCountBuffer.Clear();
                _localSamplesBuffer.Clear();

                foreach (var sensor in hardware.Sensors)
                {
                    if (StorageSensorFilter.ShouldHide(hardware, sensor))
                        continue;
                    if (MisleadingSensorFilter.ShouldHide(hardware, sensor))
                        continue;

                    var sensorId = sensor.Identifier.ToString();
                    var sensorType = GetSensorTypeName(sensor.SensorType);
                    var baseName = string.IsNullOrEmpty(sensor.Name) ? sensorType : sensor.Name;
                    // Counting by type and name means two sensors named "Core" get "Core" and
                    // "Core #2" only within the same type on this node. Every sensor is counted,
                    // so a target gets the same name as in a full read.
                    var countKey = sensorType + "|" + baseName;
                    var count = _sensorNameCountBuffer.TryGetValue(countKey, out var prev) ? prev + 1 : 1;
                    _sensorNameCountBuffer[countKey] = count;
                    var displayName = count > 1 ? baseName + " #" + count : baseName;
                    if (!targetSensorIds.Contains(sensorId))
                        continue;

                    if (!TryReadSensorValue(sensor, out var value))
                        value = double.NaN;

                    // Recording the owner here lets later filtered reads for this sensor go
                    // through ResolveHardwareIds.
                    _sensorHardwareMap[sensorId] = hwKey;
                    _localSamplesBuffer.Add(new SensorSample
                    {
                        Info = new SensorInfo
                        {
                            Identifier = sensorId,
                            Name = displayName,
                            HardwareName = hwName,
                            HardwareType = hardware.HardwareType.ToString(),
                            SensorType = sensorType,
                            Unit = GetUnit(sensor.SensorType),
                            HardwareInstanceId = hwInstanceId
                        },
                        Value = value,
                        Timestamp = timestamp
                    });
                }

                // In a filtered read only the target rows of this node take part in the check.
                if (IsEmptyNetworkNode(hardware.HardwareType, _localSamplesBuffer))
                {
                    for (var i = 0; i < _localSamplesBuffer.Count; i++)
                        _localSamplesBuffer[i].Info.IsInactive = true;
                }

                samples.AddRange(_localSamplesBuffer);
            }

            foreach (var sub in hardware.SubHardware)
                CollectFromHardwareFiltered(sub, samples, timestamp, displayNames, targetSensorIds,
                    hardwareIds);
        }

        /// <summary>
        /// Hardware identifier to unique display name; reset by Restart and by hardware add or
        /// remove events.
        /// </summary>
        private Dictionary<string, string>? _cachedDisplayNames;

        /// <summary>
        /// The cache is reused while the total node count (subtrees included) is unchanged; changes
        /// with the same count rely on the hardware events to reset it.
        /// </summary>
        private Dictionary<string, string> GetUniqueHardwareNames()
        {
            var count = CountHardwareNodes();
            if (_cachedDisplayNames != null && count == _cachedHardwareCount)
                return _cachedDisplayNames;

            _cachedDisplayNames = BuildUniqueHardwareNames();
            _cachedHardwareCount = count;
            return _cachedDisplayNames;
        }

        private int CountHardwareNodes()
        {
            var count = 0;
            foreach (var hardware in _computer.Hardware)
                CountHardwareRecursive(hardware, ref count);
            return count;
        }

        private static void CountHardwareRecursive(IHardware hardware, ref int count)
        {
            count++;
            foreach (var sub in hardware.SubHardware)
                CountHardwareRecursive(sub, ref count);
        }

        /// <summary>
        /// Makes two passes: the first counts each name, and the second numbers only names that
        /// occur more than once, in depth-first order. Example: two "NVMe" nodes become "NVMe #1"
        /// and "NVMe #2", while a unique name stays unsuffixed. An empty name counts as "Unknown".
        /// </summary>
        private Dictionary<string, string> BuildUniqueHardwareNames()
        {
            var flat = new List<IHardware>();
            foreach (var hardware in _computer.Hardware)
                FlattenHardware(hardware, flat);

            var nameCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var hw in flat)
            {
                var baseName = string.IsNullOrEmpty(hw.Name) ? "Unknown" : hw.Name;
                nameCounts[baseName] = nameCounts.TryGetValue(baseName, out var c) ? c + 1 : 1;
            }

            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var hw in flat)
            {
                var baseName = string.IsNullOrEmpty(hw.Name) ? "Unknown" : hw.Name;
                var unique = baseName;
                if (nameCounts[baseName] > 1)
                {
                    var count = seen.TryGetValue(baseName, out var idx) ? idx + 1 : 1;
                    seen[baseName] = count;
                    unique = baseName + " #" + count;
                }

                result[hw.Identifier.ToString()] = unique;
            }

            return result;
        }

        /// <summary>
        /// Parent before children, so numbering follows the tree order.
        /// </summary>
        private static void FlattenHardware(IHardware hardware, List<IHardware> list)
        {
            list.Add(hardware);
            foreach (var sub in hardware.SubHardware)
                FlattenHardware(sub, list);
        }

        /// <summary>
        /// Emits one row per visible sensor on this node and its sub-hardware, leaving out
        /// skipSensorIds. Unreadable values become NaN rows rather than being dropped.
        /// </summary>
        private void CollectFromHardware(IHardware hardware, List<SensorSample> samples,
            DateTime timestamp, Dictionary<string, string> displayNames,
            HashSet<string>? skipSensorIds = null)
        {
            // A storage node with storage children contributes no rows of its own, but its
            // children are still collected below.
            if (!ShouldSkipStorageParentSensorCollection(hardware))
            {
                if (!displayNames.TryGetValue(hardware.Identifier.ToString(), out var hwName))
                    hwName = hardware.Name;

                var hwInstanceId = ResolveStorageHardwareInstanceId(
                    hardware,
                    hwName,
                    hardware.Identifier.ToString());

                _sensorNameCountBuffer.Clear();
                _localSamplesBuffer.Clear();

                foreach (var sensor in hardware.Sensors)
                {
                    if (StorageSensorFilter.ShouldHide(hardware, sensor))
                        continue;
                    if (MisleadingSensorFilter.ShouldHide(hardware, sensor))
                        continue;

                    var sensorId = sensor.Identifier.ToString();
                    // The skip check comes before the name count, so skipped sensors take no
                    // number in the " #n" sequence.
                    if (skipSensorIds != null && skipSensorIds.Contains(sensorId))
                        continue;

                    var sensorType = GetSensorTypeName(sensor.SensorType);
                    var baseName = string.IsNullOrEmpty(sensor.Name) ? sensorType : sensor.Name;
                    // Example: two Temperature sensors named "Core" become "Core" and "Core #2",
                    // while a Load sensor named "Core" on the same node stays "Core".
                    var countKey = sensorType + "|" + baseName;
                    var count = _sensorNameCountBuffer.TryGetValue(countKey, out var prev) ? prev + 1 : 1;
                    _sensorNameCountBuffer[countKey] = count;
                    var displayName = count > 1 ? baseName + " #" + count : baseName;

                    if (!TryReadSensorValue(sensor, out var value))
                        value = double.NaN;

                    _sensorHardwareMap[sensorId] = hardware.Identifier.ToString();
                    _localSamplesBuffer.Add(new SensorSample
                    {
                        Info = new SensorInfo
                        {
                            Identifier = sensorId,
                            Name = displayName,
                            HardwareName = hwName,
                            HardwareType = hardware.HardwareType.ToString(),
                            SensorType = sensorType,
                            Unit = GetUnit(sensor.SensorType),
                            HardwareInstanceId = hwInstanceId
                        },
                        Value = value,
                        Timestamp = timestamp
                    });
                }

                // A network node whose rows are all NaN or zero has every row marked inactive; an
                // empty node has nothing to mark.
                if (IsEmptyNetworkNode(hardware.HardwareType, _localSamplesBuffer))
                {
                    for (var i = 0; i < _localSamplesBuffer.Count; i++)
                        _localSamplesBuffer[i].Info.IsInactive = true;
                }

                samples.AddRange(_localSamplesBuffer);
            }

            foreach (var sub in hardware.SubHardware)
                CollectFromHardware(sub, samples, timestamp, displayNames, skipSensorIds);
        }

        /// <summary>
        /// True only for a storage node that has at least one storage sub-hardware.
        /// </summary>
        private static bool ShouldSkipStorageParentSensorCollection(IHardware hardware)
        {
            if (hardware == null || hardware.HardwareType != HardwareType.Storage)
                return false;

            foreach (var sub in hardware.SubHardware)
            {
                if (sub.HardwareType == HardwareType.Storage)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Storage nodes get a stable id of "nvme:N" or "disk:N" from the first sensor the helpers
        /// can resolve; NVMe is tried before disk for each sensor. Other hardware, or storage that
        /// resolves nothing, keeps fallbackId.
        /// </summary>
        private static string ResolveStorageHardwareInstanceId(IHardware hardware, string hardwareName,
            string fallbackId)
        {
            if (hardware == null || hardware.HardwareType != HardwareType.Storage)
                return fallbackId;

            foreach (var sensor in hardware.Sensors)
            {
                var probe = new SensorInfo
                {
                    Identifier = sensor.Identifier.ToString(),
                    HardwareName = hardwareName,
                    HardwareType = hardware.HardwareType.ToString()
                };
                if (SensorGroupDisplayHelper.TryResolveStorageNvmeIndex(probe, out var nvmeIdx))
                    return "nvme:" + nvmeIdx.ToString(CultureInfo.InvariantCulture);
                if (SensorGroupDisplayHelper.TryResolveStorageDiskIndex(probe, out var diskIdx))
                    return "disk:" + diskIdx.ToString(CultureInfo.InvariantCulture);
            }

            return fallbackId;
        }

        /// <summary>
        /// Rows with NaN or exactly zero values count as empty, so a single non-zero value keeps
        /// the node active.
        /// </summary>
        private static bool IsEmptyNetworkNode(HardwareType type, IList<SensorSample> samples)
        {
            if (type != HardwareType.Network)
                return false;

            foreach (var sample in samples)
            {
                if (!double.IsNaN(sample.Value) && sample.Value != 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Rejects a null sensor, a missing value, NaN and infinity. Temperatures of zero or below
        /// are also rejected, so a reading of 0 °C becomes a NaN row.
        /// </summary>
        private static bool TryReadSensorValue(ISensor? sensor, out double value)
        {
            value = double.NaN;
            if (sensor == null || !sensor.Value.HasValue)
                return false;

            var raw = sensor.Value.Value;
            if (float.IsNaN(raw) || float.IsInfinity(raw))
                return false;

            if (sensor.SensorType == SensorType.Temperature && raw <= 0f)
                return false;

            value = raw;
            return true;
        }

        /// <summary>
        /// Resetting both fields makes GetUniqueHardwareNames rebuild on its next call.
        /// </summary>
        private void OnComputerHardwareChanged(IHardware hardware)
        {
            _cachedDisplayNames = null;
            _cachedHardwareCount = -1;
        }

        /// <summary>
        /// Maps each sensor type to its unit string. Factor and any unlisted type get an empty
        /// string.
        /// </summary>
        public static string GetUnit(SensorType type) => type switch
        {
            SensorType.Voltage => "V",
            SensorType.Current => "A",
            SensorType.Power => "W",
            SensorType.Clock => "MHz",
            SensorType.Temperature => "°C",
            SensorType.Load => "%",
            SensorType.Frequency => "Hz",
            SensorType.Fan => "RPM",
            SensorType.Flow => "L/h",
            SensorType.Control => "%",
            SensorType.Level => "%",
            SensorType.Factor => "",
            SensorType.Data => "GB",
            SensorType.SmallData => "MB",
            SensorType.Throughput => "MB/s",
            SensorType.TimeSpan => "s",
            SensorType.Energy => "mWh",
            SensorType.Noise => "dBA",
            SensorType.Humidity => "%",
            _ => ""
        };

        /// <summary>
        /// Runs a full LHM update directly on the calling thread, outside the reader queue. Holding
        /// _sync serializes it with reader reads.
        /// </summary>
        public void Refresh()
        {
            lock (_sync)
            {
                if (!_opened)
                    return;
                _computer.Accept(_updateVisitor);
                _lastSensorUpdateUtc = DateTime.UtcNow;
            }
        }

        /// <summary>Re-read LHM sensor values when the last update is older than <paramref name="maxAge"/>.</summary>
        internal void EnsureSensorsUpdated(TimeSpan maxAge)
        {
            lock (_sync)
            {
                if (!_opened)
                    return;
                // Example: with maxAge of 2 s and a last update 1.5 s ago, nothing happens; 2.5 s
                // ago triggers a full update.
                if (_lastSensorUpdateUtc != DateTime.MinValue
                    && DateTime.UtcNow - _lastSensorUpdateUtc < maxAge)
                    return;
                _computer.Accept(_updateVisitor);
                _lastSensorUpdateUtc = DateTime.UtcNow;
            }
        }

        /// <summary>Re-read GPU LHM hardware only.</summary>
        internal void RefreshGpuHardwareOnly()
        {
            // Updates each GPU node and its direct sub-hardware only, one level deep.
            lock (_sync)
            {
                if (!_opened)
                    return;
                foreach (var hw in _computer.Hardware)
                {
                    if (!IsGpuHardware(hw.HardwareType))
                        continue;
                    hw.Update();
                    foreach (var sub in hw.SubHardware)
                        sub.Update();
                }

                // The stamp covers only GPU data, yet a following EnsureSensorsUpdated within
                // maxAge will skip its full update.
                _lastSensorUpdateUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Matches only the NVIDIA, AMD and Intel GPU hardware types.
        /// </summary>
        private static bool IsGpuHardware(HardwareType hardwareType)
            => hardwareType == HardwareType.GpuNvidia
               || hardwareType == HardwareType.GpuAmd
               || hardwareType == HardwareType.GpuIntel;

        /// <summary>
        /// Runs work while holding _sync, so it cannot overlap a reader read. work receives null
        /// when the service is not open and must handle that.
        /// </summary>
        internal T ExecuteUnderLock<T>(Func<Computer?, T> work)
        {
            if (work == null)
                throw new ArgumentNullException(nameof(work));

            lock (_sync)
            {
                if (!_opened)
                    return work(null);
                return work(_computer);
            }
        }

        /// <summary>
        /// The lock covers only reading the field, not later use of the returned object;
        /// ExecuteUnderLock holds _sync for the whole callback.
        /// </summary>
        internal Computer Computer
        {
            get
            {
                lock (_sync)
                    return _computer;
            }
        }

        internal bool IsOpened
        {
            get
            {
                lock (_sync)
                    return _opened;
            }
        }

        /// <summary>
        /// Order matters: _disposed makes new reads return at once, the flag and cancellation stop
        /// the loop, Set wakes an idle reader, and then every queued caller is released with an
        /// empty list.
        /// </summary>
        public void PrepareForShutdown()
        {
            if (_disposed)
                return;

            _disposed = true;
            _readerRunning = false;
            _readerShutdownCts.Cancel();
            _workAvailable.Set();
            FailPendingWorkItems();
        }

        /// <summary>
        /// Makes Dispose run its release steps only once, separate from _disposed, which
        /// PrepareForShutdown may already have set.
        /// </summary>
        private bool _releaseCompleted;

        public void Dispose()
        {
            if (_releaseCompleted)
                return;

            PrepareForShutdown();
            _releaseCompleted = true;
            // Waits at most 400 ms for the reader; a read still running then finds the Computer
            // closed or blocks on _sync until the close finishes.
            try { _readerThread?.Join(400); } catch { }

            // Unsubscribing and closing happen under _sync, so they cannot interleave with a read
            // in progress.
            lock (_sync)
            {
                _computer.HardwareAdded -= OnComputerHardwareChanged;
                _computer.HardwareRemoved -= OnComputerHardwareChanged;
                if (_opened)
                {
                    try { _computer.Close(); } catch { }
                    _opened = false;
                }
            }

            // GPU and engine resources are released last, after the Computer is closed, and
            // failures in either are ignored.
            try { DirectGpuSensorProvider.ReleaseNvml(); }
            catch { }

            try { EngineSensorProvider.Shutdown(); }
            catch { }
        }

        /// <summary>
        /// Loads samples from the SensorPulse sensor engine.
        /// </summary>
        private static void LoadEngineSamplesPrimary(List<SensorSample> samples, DateTime timestamp)
        {
            // Engine failures are swallowed; rows it added before failing stay, and the read goes
            // on with LHM and the other providers.
            try
            {
                EngineSensorProvider.ReadAllInto(samples, timestamp);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns an empty set for a null list, and skips rows whose Info or identifier is null or
        /// empty.
        /// </summary>
        private static HashSet<string> CollectSensorIdentifiers(IReadOnlyList<SensorSample>? samples)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (samples == null)
                return ids;
            for (var i = 0; i < samples.Count; i++)
            {
                var id = samples[i]?.Info?.Identifier;
                if (!string.IsNullOrEmpty(id))
                    ids.Add(id!);
            }
            return ids;
        }

        /// <summary>
        /// The decision is delegated; a true result makes the full read run the LHM update and
        /// collection.
        /// </summary>
        private bool AnyLhmHardwareNeedsUpdate(HashSet<string> engineSensorIds)
        {
            return EngineLhmFallback.AnyHardwareNeedsLhmUpdate(_computer.Hardware, engineSensorIds);
        }

        /// <summary>
        /// True as soon as one row of type "Temperature" (case-insensitive) has a non-NaN value; an
        /// empty or null list gives false.
        /// </summary>
        private static bool HasLiveEngineTemperatures(IReadOnlyList<SensorSample> samples)
        {
            if (samples == null || samples.Count == 0)
                return false;
            for (var i = 0; i < samples.Count; i++)
            {
                var row = samples[i];
                if (row?.Info == null || double.IsNaN(row.Value))
                    continue;
                if (!string.Equals(row.Info.SensorType, "Temperature", StringComparison.OrdinalIgnoreCase))
                    continue;
                return true;
            }
            return false;
        }
    }
}
