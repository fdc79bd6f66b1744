/*
 * Assigns each sensor a group key naming the physical device it belongs to, then reconciles those
 * keys across the whole list so rows that several sources report for one CPU, GPU, drive or
 * network adapter can share a group. ComputeGroupKey builds a key from one sensor alone.
 * FinalizeGroupKeys then folds shared placeholder keys into the most populous specific key,
 * renames storage groups after a chosen drive name, merges GPU keys whose representative names
 * slug alike, and re-keys network rows by interface index, MAC address and traffic fingerprint.
 * Pruning passes drop duplicate network and storage rows, and a last pass replaces network
 * hardware names with adapter names read through WMI. Network lookups share one static interface
 * map, rebuilt under a lock once it is older than 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using SensorPulse.Models;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
  /// <summary>
  /// Assigns stable group keys and display names for sensor hardware categories.
  /// Keys are derived from the sensor source (LHM hardware ID, NVML index, network interface, …),
  /// not from marketing names alone.
  /// </summary>
  internal static class SensorGroupDisplayHelper
  {
    /// <summary>
    /// Recomputes GroupKey for every sensor, retags network/storage rows to canonical adapter/drive
    /// keys, and collapses shared performance placeholders into the matching hardware group.
    /// </summary>
    public static void ReconcileGroupKeys(IList<SensorInfo> infos)
    {
      if (infos == null || infos.Count == 0)
        return;

      // Each SensorInfo is wrapped in a new SensorSample so the list-based passes can run. Those
      // passes change GroupKey and HardwareName on the shared SensorInfo objects, but rows they
      // prune leave only this local list, so infos itself keeps every entry.
      var samples = new List<SensorSample>(infos.Count);
      for (int i = 0; i < infos.Count; i++)
      {
        var info = infos[i];
        // Null entries get no key and no sample, so the later passes never see them.
        if (info == null)
          continue;

        info.GroupKey = ComputeGroupKey(info);
        samples.Add(new SensorSample { Info = info });
      }

      // Order matters: keys must be final before the pruning passes group rows by key, and
      // canonical names go last because the earlier slug comparisons read the original
      // HardwareName.
      FinalizeGroupKeys(samples);
      PruneDuplicateNetworkInterfaceSamples(samples);
      PruneDuplicateNetworkMetricsByGroupKey(samples);
      PruneDuplicateStorageMetricsByGroupKey(samples);
      ApplyCanonicalNetworkHardwareNames(samples);
    }

    /// <summary>
    /// Runs the same pipeline as ReconcileGroupKeys on the caller's own list, which the pruning
    /// passes shrink in place through RemoveAt and null assignment. The list must therefore be
    /// writable, and positions taken before the call may point elsewhere afterwards.
    /// </summary>
    public static void AssignGroupKeys(IList<SensorSample> samples)
    {
      if (samples == null || samples.Count == 0)
        return;

      for (int i = 0; i < samples.Count; i++)
      {
        // A null sample is skipped here, but the compaction loops at the end of the pruning passes
        // remove every null entry from the list.
        var info = samples[i]?.Info;
        if (info == null)
          continue;

        info.GroupKey = ComputeGroupKey(info);
      }

      FinalizeGroupKeys(samples);
      PruneDuplicateNetworkInterfaceSamples(samples);
      PruneDuplicateNetworkMetricsByGroupKey(samples);
      PruneDuplicateStorageMetricsByGroupKey(samples);
      ApplyCanonicalNetworkHardwareNames(samples);
    }

    /// <summary>
    /// Computes the grouping key for a single sensor.
    /// Matches the keys assigned during live assignment for supported hardware categories.
    /// </summary>
    public static string ComputeGroupKeyForInfo(SensorInfo info)
    {
      // Null gets an empty string rather than a key. Only the single-sensor key is computed; the
      // remapping and merging in FinalizeGroupKeys need the whole list and are not applied here.
      if (info == null)
        return string.Empty;

      return ComputeGroupKey(info);
    }

    internal static void RemoveDuplicateNetworkMetrics(IList<SensorSample> samples)
    {
      // Runs only the network duplicate pass. Rows with an empty GroupKey are left out of
      // grouping, so keys must already be assigned for this to remove anything.
      PruneDuplicateNetworkMetricsByGroupKey(samples);
    }

    internal static void RemoveDuplicateStorageMetrics(IList<SensorSample> samples)
    {
      // Runs only the storage duplicate pass; as with the network pass, rows without a GroupKey
      // are ignored.
      PruneDuplicateStorageMetricsByGroupKey(samples);
    }

    private static string ComputeGroupKey(SensorInfo info)
    {
      // NormalizeCategory maps every type starting with "Gpu", such as "GpuIntel", to "gpu", so
      // all GPU variants take the GPU branch.
      string category = NormalizeCategory(info.HardwareType);

      switch (category)
      {
        case "cpu":
          return "cpu";

        case "memory":
          return "memory";

        case "gpu":
          return ComputeGpuGroupKey(info);

        case "network":
          return ComputeNetworkGroupKey(info);

        case "storage":
          return ComputeStorageGroupKey(info);

        case "thermal":
          return "thermal";

        // Super I/O and motherboard rows share the "board:" prefix, so both types with the name
        // "Board X" land in "board:board-x".
        case "superio":
        case "motherboard":
          return "board:" + NormalizeSlug(info.HardwareName);

        default:
          // Any other category gets category plus name slug, e.g. type "Psu" with name "Main PSU"
          // gives "psu:main-psu".
          return category + ":" + NormalizeSlug(info.HardwareName);
      }
    }

    private static string ComputeGpuGroupKey(SensorInfo info)
    {
      // An identifier containing "/nvml/N/" decides the key regardless of the name, e.g.
      // "/nvml/1/temp" gives "gpu:nvml:1".
      Match nvmlMatch = NvmlIdentifier.Match(info.Identifier ?? string.Empty);
      if (nvmlMatch.Success)
        return "gpu:nvml:" + nvmlMatch.Groups[1].Value;

      // Placeholder names become "gpu:shared", which RemapSharedGpuPerformanceKeys later folds
      // into the dominant discrete GPU key.
      if (IsGenericPerformanceHardwareName(info.HardwareName, info.HardwareType))
        return "gpu:shared";

      // NormalizeHardwareSlug drops a trailing " #n", so "Card X #2" and "Card X" get the same key
      // "gpu:card-x".
      return "gpu:" + NormalizeHardwareSlug(info.HardwareName);
    }

    private static string ComputeNetworkGroupKey(SensorInfo info)
    {
      uint index;
      // A resolved interface index is preferred; TryResolveNetworkInterfaceIndex tries identifier,
      // alias name, cached adapter names, live adapters and the parenthesized instance, in that
      // order.
      if (TryResolveNetworkInterfaceIndex(info, out index))
        return "net:if:" + index;

      if (IsGenericPerformanceHardwareName(info.HardwareName, info.HardwareType))
        return "net:shared";

      // Name keys are provisional: ConsolidateNetworkGroups tries again to move them onto an
      // interface key.
      return "net:name:" + NormalizeHardwareSlug(info.HardwareName);
    }

    private static string ComputeStorageGroupKey(SensorInfo info)
    {
      // Placeholder rows go first so they never claim a drive name or index.
      if (IsGenericPerformanceHardwareName(info.HardwareName, info.HardwareType))
        return "storage:shared";
      // Every non-blank name other than a bare drive letter or the "Festplatte X:" form counts as
      // mergeable, so the index-based branches below are reached only for those names and for
      // blank names.
      if (IsMergeableStorageHardwareName(info.HardwareName))
        return BuildStorageNameGroupKey(info.HardwareName);

      int nvmeIndex;
      // An NVMe index beats a disk index, e.g. name "C:" with identifier "/nvme/1/load" gives
      // "storage:nvme:1".
      if (TryResolveStorageNvmeIndex(info, out nvmeIndex))
        return "storage:nvme:" + nvmeIndex.ToString(CultureInfo.InvariantCulture);

      int diskIndex;
      if (TryResolveStorageDiskIndex(info, out diskIndex))
        return BuildStorageDiskGroupKey(diskIndex);

      // The instance id is the last source that can tell drives apart.
      if (!string.IsNullOrWhiteSpace(info.HardwareInstanceId))
        return BuildStorageInstanceGroupKey(info.HardwareInstanceId);

      // With a blank name this yields "storage:other:unknown", so all unidentifiable blank-named
      // rows share one group.
      return "storage:other:" + NormalizeStorageNameSlug(info.HardwareName);
    }

    private static string BuildStorageNameGroupKey(string hardwareName)
    {
      return "storage:name:" + NormalizeStorageNameSlug(hardwareName);
    }

    private static string BuildStorageDiskGroupKey(int diskIndex)
    {
      return "storage:disk:" + diskIndex.ToString(CultureInfo.InvariantCulture);
    }

    private static string BuildStorageInstanceGroupKey(string hardwareInstanceId)
    {
      // The id is trimmed before slugging, so ids differing only in surrounding spaces give the
      // same key.
      return "storage:inst:" + NormalizeSlug(hardwareInstanceId.Trim());
    }

    internal static bool TryResolveStorageNvmeIndex(SensorInfo info, out int nvmeIndex)
    {
      // Callers must check the return value: a failed int.TryParse below resets nvmeIndex to 0,
      // not -1.
      nvmeIndex = -1;
      if (info == null)
        return false;

      string identifier = info.Identifier ?? string.Empty;
      // First source: an identifier containing "/nvme/N/".
      Match m = NvmeIndexRegex.Match(identifier);
      if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out nvmeIndex))
        return true;

      if (!string.IsNullOrWhiteSpace(info.HardwareInstanceId) &&
          info.HardwareInstanceId.StartsWith("/nvme/", StringComparison.OrdinalIgnoreCase))
      {
        // A slash is appended because the pattern needs one after the digits; "/nvme/3" becomes
        // "/nvme/3/" and yields 3.
        Match hwm = NvmeIndexRegex.Match(info.HardwareInstanceId + "/");
        if (hwm.Success && int.TryParse(hwm.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out nvmeIndex))
          return true;
      }

      // Last source: an instance id of the form "nvme:3" yields 3; trailing non-digit text makes
      // the parse fail.
      if (!string.IsNullOrWhiteSpace(info.HardwareInstanceId) &&
          info.HardwareInstanceId.StartsWith("nvme:", StringComparison.OrdinalIgnoreCase) &&
          int.TryParse(info.HardwareInstanceId.Substring("nvme:".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out nvmeIndex))
      {
        return true;
      }

      return false;
    }

    private static bool IsMergeableStorageHardwareName(string hardwareName)
    {
      if (string.IsNullOrWhiteSpace(hardwareName))
        return false;

      string trimmed = hardwareName.Trim();
      // DriveLetterOnly is case-sensitive, so "C:" is rejected here while "c:" counts as a
      // mergeable name.
      if (DriveLetterOnly.IsMatch(trimmed))
        return false;
      // "Festplatte " is 11 characters, so the letter sits at index 11 and the colon at 12:
      // "Festplatte C:" is rejected while "Festplatte Extern" is accepted.
      if (trimmed.StartsWith("Festplatte ", StringComparison.OrdinalIgnoreCase) &&
          trimmed.Length >= 13 &&
          trimmed[12] == ':')
        return false;

      return true;
    }

    internal static bool TryResolveStorageDiskIndex(SensorInfo info, out int diskIndex)
    {
      diskIndex = -1;
      if (info == null)
        return false;

      string identifier = info.Identifier ?? string.Empty;

      // Sources are tried in order: "/storage/N/", "/lhm/disk/N/", the leading number of a
      // PhysicalDisk instance, and finally a drive letter passed to DriveLetterDiskIndexMapper.
      Match engineDisk = StorageEngineIndexRegex.Match(identifier);
      if (engineDisk.Success && int.TryParse(engineDisk.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out diskIndex))
        return true;

      Match lhmDisk = LhmStorageIndexRegex.Match(identifier);
      if (lhmDisk.Success && int.TryParse(lhmDisk.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out diskIndex))
        return true;

      Match diskInstance = PhysicalDiskInstance.Match(identifier);
      // E.g. identifier "PhysicalDisk(1 D:)\Disk Reads/sec" yields disk 1.
      if (diskInstance.Success && TryParsePhysicalDiskLeadingIndex(diskInstance.Groups[1].Value, out diskIndex))
        return true;

      string driveLetter;
      // The letter may come from the name or from the disk instance; only the mapper's answer
      // decides the index.
      if (TryExtractDriveLetter(info, out driveLetter) &&
          DriveLetterDiskIndexMapper.TryGetDiskIndex(driveLetter, out diskIndex))
      {
        return true;
      }

      return false;
    }

    private static string NormalizeStorageNameSlug(string hardwareName)
    {
      // Blank names slug to "unknown" rather than to an empty string, so keys always carry a
      // suffix.
      if (string.IsNullOrWhiteSpace(hardwareName))
        return "unknown";

      return NormalizeSlug(hardwareName.Trim());
    }

    private static bool TryParsePhysicalDiskLeadingIndex(string instance, out int diskIndex)
    {
      diskIndex = -1;
      if (string.IsNullOrWhiteSpace(instance))
        return false;

      string trimmed = instance.Trim();
      // The "_Total" aggregate instance is rejected so it never gets a disk index.
      if (trimmed.StartsWith("_Total", StringComparison.OrdinalIgnoreCase))
        return false;

      // Only the token before the first space is parsed: "0 C: D:" gives 0, and "C:" alone fails.
      int space = trimmed.IndexOf(' ');
      string numberPart = space >= 0 ? trimmed.Substring(0, space) : trimmed;
      return int.TryParse(numberPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out diskIndex);
    }

    private static void FinalizeGroupKeys(IList<SensorSample> samples)
    {
      // Shared placeholders are remapped first so they count toward their target group when
      // MergeGpuGroups and ConsolidateNetworkGroups later compare sensor counts.
      RemapSharedGpuPerformanceKeys(samples);
      // "net:shared" rows move to whichever other net: key has the most rows at this point; if no
      // such key exists they keep "net:shared".
      RemapSharedKeys(samples, "net:shared", key => key.StartsWith("net:", StringComparison.Ordinal) && !key.Equals("net:shared", StringComparison.Ordinal));
      ConsolidateStorageGroups(samples);
      MergeGpuGroups(samples);
      ConsolidateNetworkGroups(samples);
    }

    private static void ConsolidateStorageGroups(IList<SensorSample> samples)
    {
      // Two passes: the first records the best real drive name per NVMe index and per disk index,
      // and the second re-keys every non-placeholder storage row to "storage:name:" plus the name
      // found for its index.
      var nvmeCanonicals = new Dictionary<int, string>();
      var diskCanonicals = new Dictionary<int, string>();

      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || NormalizeCategory(info.HardwareType) != "storage")
          continue;
        // Drive-letter names such as "C:" can receive a canonical name but never supply one.
        if (!IsMergeableStorageHardwareName(info.HardwareName))
          continue;

        string hardwareName = info.HardwareName.Trim();
        int nvmeIndex;
        // One row may register its name under both an NVMe index and a disk index.
        if (TryResolveStorageNvmeIndex(info, out nvmeIndex))
          RegisterStorageCanonicalName(nvmeCanonicals, nvmeIndex, hardwareName);

        int diskIndex;
        if (TryResolveStorageDiskIndex(info, out diskIndex))
          RegisterStorageCanonicalName(diskCanonicals, diskIndex, hardwareName);
      }

      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || NormalizeCategory(info.HardwareType) != "storage")
          continue;
        // Placeholder rows keep "storage:shared".
        if (IsGenericPerformanceHardwareName(info.HardwareName, info.HardwareType))
          continue;

        string displayName = null;
        int nvmeIndex;
        // On a miss TryGetValue sets displayName to null, so the else branch starts clean.
        // Example: "C:" with identifier "/storage/0/x" finds disk 0's name "Fast Disk", registered
        // by an "/lhm/disk/0/" row, and becomes "storage:name:fast-disk".
        if (TryResolveStorageNvmeIndex(info, out nvmeIndex) &&
            nvmeCanonicals.TryGetValue(nvmeIndex, out displayName))
        {
        }
        else
        {
          int diskIndex;
          if (TryResolveStorageDiskIndex(info, out diskIndex) &&
              diskCanonicals.TryGetValue(diskIndex, out displayName))
          {
          }
          else if (IsMergeableStorageHardwareName(info.HardwareName))
          {
            displayName = info.HardwareName.Trim();
          }
        }

        // Rows with no indexed name and a drive-letter name keep the index or instance key from
        // ComputeStorageGroupKey.
        if (!string.IsNullOrWhiteSpace(displayName))
          info.GroupKey = BuildStorageNameGroupKey(displayName);
      }

      // Re-keying can bring several sources' copies of one metric under a single key, so
      // duplicates are pruned at once.
      PruneDuplicateStorageMetricsByGroupKey(samples);
    }

    private static void RegisterStorageCanonicalName(Dictionary<int, string> map, int index, string hardwareName)
    {
      if (string.IsNullOrWhiteSpace(hardwareName))
        return;

      string existing;
      if (!map.TryGetValue(index, out existing))
      {
        map[index] = hardwareName;
        return;
      }

      // A repeat index keeps whichever of the two names ChooseBetterStorageHardwareName prefers,
      // so the result does not depend on sample order except on ties.
      map[index] = ChooseBetterStorageHardwareName(existing, hardwareName);
    }

    private static string ChooseBetterStorageHardwareName(string left, string right)
    {
      // A name containing " #" loses to one without; otherwise the longer wins and a tie keeps
      // left. "Fast Disk #1" vs "Fast Disk" gives "Fast Disk"; "Fast Disk" vs "Fast Disk 1TB"
      // gives "Fast Disk 1TB".
      bool leftSuffixed = left.LastIndexOf(" #", StringComparison.Ordinal) >= 0;
      bool rightSuffixed = right.LastIndexOf(" #", StringComparison.Ordinal) >= 0;
      if (leftSuffixed != rightSuffixed)
        return leftSuffixed ? right : left;
      return left.Length >= right.Length ? left : right;
    }

    private static void MergeGpuGroups(IList<SensorSample> samples)
    {
      var gpuKeys = new HashSet<string>(StringComparer.Ordinal);
      for (int i = 0; i < samples.Count; i++)
      {
        string key = samples[i]?.Info?.GroupKey;
        if (!string.IsNullOrEmpty(key) && key.StartsWith("gpu:", StringComparison.Ordinal))
          gpuKeys.Add(key);
      }

      // With zero or one GPU key there is nothing to merge.
      if (gpuKeys.Count <= 1)
        return;

      // Merge NVML entries with the sysfs entry for the same card (nvml:0 vs amd-navi-44).
      var slugToKeys = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
      foreach (string key in gpuKeys)
      {
        // The merge slug is "igpu:" or "dgpu:" plus the representative name slug, e.g.
        // "gpu:nvml:0" and "gpu:card-x" whose best names both slug to "card-x" share
        // "dgpu:card-x".
        string mergeSlug = GetGpuMergeSlug(samples, key);
        List<string> list;
        if (!slugToKeys.TryGetValue(mergeSlug, out list))
        {
          list = new List<string>();
          slugToKeys[mergeSlug] = list;
        }

        list.Add(key);
      }

      foreach (KeyValuePair<string, List<string>> pair in slugToKeys)
      {
        // Keys alone under their slug are left as they are.
        if (pair.Value.Count <= 1)
          continue;

        // The target is picked by ScoreGroupKey first, so a name-based "gpu:card-x" (100) absorbs
        // "gpu:nvml:0" (10); sensor count breaks ties.
        string targetKey = ChoosePreferredKey(pair.Value, samples);
        RemapGroupKey(samples, targetKey, pair.Value);
      }
    }

    private static void ConsolidateNetworkGroups(IList<SensorSample> samples)
    {
      // The interface map is refreshed before any index resolution in the passes below.
      EnsureNetworkInterfaceCache();

      // PDH-backed keys (net:name:pdh:...) can disagree with LHM/engine interface indices.
      // Re-key every sample with a canonical index we can resolve, then pick one representative
      // group per logical adapter. Remap only the losers — never the whole adapter into one bucket.
      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || NormalizeCategory(info.HardwareType) != "network")
          continue;

        uint index;
        if (TryResolveNetworkInterfaceIndex(info, out index))
          info.GroupKey = "net:if:" + index;
      }

      // Maps a representative name slug to an interface key; the first key seen for a slug keeps
      // it.
      var nameToInterfaceKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      var netKeys = new HashSet<string>(StringComparer.Ordinal);
      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || string.IsNullOrEmpty(info.GroupKey) ||
            !info.GroupKey.StartsWith("net:", StringComparison.Ordinal))
          continue;

        netKeys.Add(info.GroupKey);
        if (info.GroupKey.StartsWith("net:if:", StringComparison.Ordinal))
        {
          string slug = GetRepresentativeHardwareSlug(samples, info.GroupKey);
          if (!string.IsNullOrEmpty(slug) && !nameToInterfaceKey.ContainsKey(slug))
            nameToInterfaceKey[slug] = info.GroupKey;
        }
      }

      // Name-keyed rows are moved by exact slug match, then by a resolvable index, then by a
      // substring match against the known slugs.
      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || string.IsNullOrEmpty(info.GroupKey) ||
            !info.GroupKey.StartsWith("net:name:", StringComparison.Ordinal))
          continue;

        string nameSlug = NormalizeHardwareSlug(info.HardwareName);
        string interfaceKey;
        if (nameToInterfaceKey.TryGetValue(nameSlug, out interfaceKey))
        {
          info.GroupKey = interfaceKey;
          continue;
        }

        uint index;
        if (TryResolveNetworkInterfaceIndex(info, out index))
        {
          info.GroupKey = "net:if:" + index;
          continue;
        }

        // Substring matching lets "ethernet" join the key of "ethernet-2"; the first mapping that
        // matches wins.
        foreach (KeyValuePair<string, string> mapping in nameToInterfaceKey)
        {
          if (NetworkNamesMatch(nameSlug, mapping.Key))
          {
            info.GroupKey = mapping.Value;
            break;
          }
        }
      }

      var bySlug = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      // The set is rebuilt because the pass above changed keys.
      netKeys.Clear();
      for (int i = 0; i < samples.Count; i++)
      {
        string key = samples[i]?.Info?.GroupKey;
        if (!string.IsNullOrEmpty(key) && key.StartsWith("net:", StringComparison.Ordinal))
          netKeys.Add(key);
      }

      foreach (string key in netKeys)
      {
        string slug = GetRepresentativeHardwareSlug(samples, key);
        if (string.IsNullOrEmpty(slug))
          continue;

        string canonical;
        if (!bySlug.TryGetValue(slug, out canonical))
        {
          bySlug[slug] = key;
          continue;
        }

        // A later key replaces the current representative only with strictly more sensors, e.g. 3
        // rows against 5 picks the 5-row key.
        int existingSensors = CountSensorsForKey(samples, canonical);
        int candidateSensors = CountSensorsForKey(samples, key);
        if (candidateSensors > existingSensors)
          bySlug[slug] = key;
      }

      foreach (KeyValuePair<string, string> pair in bySlug)
      {
        // Aliases are every remaining key whose representative name slugs the same as this
        // adapter. Only those keys are remapped. Another interface key is another adapter (the
        // slug drops the " #2" of a second port with the same model name), so it is no alias.
        List<string> aliases = netKeys.Where(key => string.Equals(
            GetRepresentativeHardwareSlug(samples, key),
            pair.Key,
            StringComparison.OrdinalIgnoreCase)
            && (key == pair.Value || !key.StartsWith("net:if:", StringComparison.Ordinal)
                || !pair.Value.StartsWith("net:if:", StringComparison.Ordinal))).ToList();

        // A list holding only the representative itself needs no remap.
        if (aliases.Count <= 1)
          continue;

        RemapGroupKey(samples, pair.Value, aliases);
      }

      // The index-based merges run last because they read "net:if:" keys; they re-key rows but
      // remove none, which PruneDuplicateNetworkInterfaceSamples does afterwards.
      MergeDuplicateNetworkInterfacesByMac(samples);
      MergeDuplicateNetworkInterfacesByCounterSignature(samples);

    }

    private static void MergeDuplicateNetworkInterfacesByMac(IList<SensorSample> samples)
    {
      EnsureNetworkInterfaceCache();
      if (_networkInterfaces == null || _networkInterfaces.Count == 0)
        return;

      // Each MAC maps to its lowest interface index, e.g. indices 7 and 12 sharing one MAC both
      // map to 7.
      var macToCanonical = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
      foreach (NetworkInterfaceRecord record in _networkInterfaces.Values)
      {
        if (string.IsNullOrWhiteSpace(record.MacAddress))
          continue;

        uint existing;
        if (!macToCanonical.TryGetValue(record.MacAddress, out existing) || record.Index < existing)
          macToCanonical[record.MacAddress] = record.Index;
      }

      if (macToCanonical.Count == 0)
        return;

      // The remap includes identity entries such as 7 to 7; interfaces without a MAC are absent
      // and keep their keys.
      var indexRemap = new Dictionary<uint, uint>();
      foreach (NetworkInterfaceRecord record in _networkInterfaces.Values)
      {
        if (string.IsNullOrWhiteSpace(record.MacAddress))
          continue;

        uint canonical;
        if (macToCanonical.TryGetValue(record.MacAddress, out canonical))
          indexRemap[record.Index] = canonical;
      }

      ApplyNetworkInterfaceIndexRemap(samples, indexRemap);
    }

    private static void MergeDuplicateNetworkInterfacesByCounterSignature(IList<SensorSample> samples)
    {
      // Loopback-like adapters may share MAC 00:00:00:00:00:00; compare live traffic fingerprints.
      HashSet<uint> indices = CollectNetworkInterfaceIndices(samples);
      if (indices.Count <= 1)
        return;

      var bySignature = new Dictionary<string, uint>(StringComparer.Ordinal);
      // Each traffic signature maps to its lowest index; indices without a signature take no part.
      foreach (uint index in indices)
      {
        string signature = BuildNetworkTrafficSignature(samples, index);
        if (string.IsNullOrEmpty(signature))
          continue;

        uint existing;
        if (!bySignature.TryGetValue(signature, out existing) || index < existing)
          bySignature[signature] = index;
      }

      if (bySignature.Count == 0)
        return;

      var indexRemap = new Dictionary<uint, uint>();
      // Signatures are rebuilt from the same samples, so each index with a signature maps to the
      // lowest index sharing it.
      foreach (uint index in indices)
      {
        string signature = BuildNetworkTrafficSignature(samples, index);
        if (string.IsNullOrEmpty(signature))
          continue;

        uint canonical;
        if (bySignature.TryGetValue(signature, out canonical))
          indexRemap[index] = canonical;
      }

      ApplyNetworkInterfaceIndexRemap(samples, indexRemap);
    }

    /// <summary>
    /// TryGetNetworkInterfaceIndex reads the identifier's index before the group key, so a row is
    /// still matched by its source interface even after earlier passes moved its key. Only GroupKey
    /// is overwritten.
    /// </summary>
    private static void ApplyNetworkInterfaceIndexRemap(IList<SensorSample> samples, Dictionary<uint, uint> indexRemap)
    {
      if (indexRemap == null || indexRemap.Count == 0)
        return;

      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || NormalizeCategory(info.HardwareType) != "network")
          continue;

        uint sampleIndex;
        uint mergedIndex;
        if (TryGetNetworkInterfaceIndex(info, out sampleIndex) &&
            indexRemap.TryGetValue(sampleIndex, out mergedIndex))
        {
          info.GroupKey = "net:if:" + mergedIndex;
        }
      }
    }

    private static void ApplyCanonicalNetworkHardwareNames(IList<SensorSample> samples)
    {
      // Last step in SensorGroupDisplayHelper — after all dedup/merge passes in this file.
      EnsureNetworkInterfaceCache();
      if (_networkInterfaces == null)
        return;

      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || NormalizeCategory(info.HardwareType) != "network")
          continue;
        if (string.IsNullOrEmpty(info.GroupKey) || !info.GroupKey.StartsWith("net:if:", StringComparison.Ordinal))
          continue;

        uint ifIndex;
        // The text after "net:if:" must parse as an unsigned number; other keys are skipped.
        string suffix = info.GroupKey.Substring("net:if:".Length);
        if (!uint.TryParse(suffix, out ifIndex))
          continue;

        NetworkInterfaceRecord record;
        if (!_networkInterfaces.TryGetValue(ifIndex, out record))
          continue;

        // Rows whose index has no cached record keep their own name.
        if (!string.IsNullOrWhiteSpace(record.DisplayName))
          info.HardwareName = record.DisplayName;
      }
    }

    /// <summary>
    /// Removes rows whose identifier names one interface while their key now points to another,
    /// which is how rows folded into a canonical index by the MAC and signature merges are dropped.
    /// Identifier "/network/if12/x" with key "net:if:7" is removed; rows without a "/network/ifN/"
    /// identifier stay.
    /// </summary>
    private static void PruneDuplicateNetworkInterfaceSamples(IList<SensorSample> samples)
    {
      // Iterating backwards keeps RemoveAt from shifting entries not yet visited.
      for (int i = samples.Count - 1; i >= 0; i--)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || NormalizeCategory(info.HardwareType) != "network")
          continue;

        uint identifierIndex;
        if (!TryParseInterfaceIndexFromIdentifier(info, out identifierIndex))
          continue;

        if (string.IsNullOrEmpty(info.GroupKey) || !info.GroupKey.StartsWith("net:if:", StringComparison.Ordinal))
          continue;

        uint resolvedIndex;
        string suffix = info.GroupKey.Substring("net:if:".Length);
        if (!uint.TryParse(suffix, out resolvedIndex))
          continue;

        if (identifierIndex != resolvedIndex)
          samples.RemoveAt(i);
      }
    }

    private static void PruneDuplicateNetworkMetricsByGroupKey(IList<SensorSample> samples)
    {
      var metricGroups = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || NormalizeCategory(info.HardwareType) != "network")
          continue;
        if (string.IsNullOrEmpty(info.GroupKey))
          continue;

        // The metric key reduces counter names to shared forms such as "bytes-received", so
        // different sources of one reading group together.
        string metricKey = NormalizeNetworkMetricKey(info);
        if (string.IsNullOrEmpty(metricKey))
          continue;

        // Rows group by adapter identity plus metric, e.g. "net:if:7|bytes-received".
        string mergeKey = GetNetworkAdapterMergeKey(info) + "|" + metricKey;
        List<int> indices;
        if (!metricGroups.TryGetValue(mergeKey, out indices))
        {
          indices = new List<int>();
          metricGroups[mergeKey] = indices;
        }

        indices.Add(i);
      }

      foreach (KeyValuePair<string, List<int>> pair in metricGroups)
      {
        if (pair.Value.Count <= 1)
          continue;

        // The survivor is the highest-scoring source; ties keep the earliest row.
        int preferredIndex = ChoosePreferredNetworkSampleIndex(samples, pair.Value);
        bool preferredIsEngine = IsEngineNetworkSample(samples[preferredIndex]?.Info);

        for (int j = 0; j < pair.Value.Count; j++)
        {
          int sampleIndex = pair.Value[j];
          if (sampleIndex == preferredIndex)
            continue;

          SensorInfo sampleInfo = samples[sampleIndex]?.Info;
          // When the survivor comes from "/network/", "/pdh" siblings go whatever their value;
          // other siblings go only when ValuesAreNearDuplicate holds, so genuinely different
          // readings both stay.
          if (preferredIsEngine && IsPdhNetworkSample(sampleInfo))
          {
            // Losers are nulled rather than removed so the stored positions stay valid until the
            // compaction loop.
            samples[sampleIndex] = null;
            continue;
          }

          if (ValuesAreNearDuplicate(samples[preferredIndex].Value, samples[sampleIndex].Value))
            samples[sampleIndex] = null;
        }
      }

      // Compaction removes every null entry, including any that were in the list before this call.
      for (int i = samples.Count - 1; i >= 0; i--)
      {
        if (samples[i] == null)
          samples.RemoveAt(i);
      }
    }

    /// <summary>
    /// Unlike the network pass, every loser in a group is dropped regardless of its value.
    /// </summary>
    private static void PruneDuplicateStorageMetricsByGroupKey(IList<SensorSample> samples)
    {
      var metricGroups = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || NormalizeCategory(info.HardwareType) != "storage")
          continue;
        if (string.IsNullOrEmpty(info.GroupKey))
          continue;

        string metricKey = NormalizeStorageMetricKey(info);
        if (string.IsNullOrEmpty(metricKey))
          continue;

        // Storage rows group by their full GroupKey, so the consolidated "storage:name:" keys
        // decide which rows compete.
        string mergeKey = info.GroupKey + "|" + metricKey;
        List<int> indices;
        if (!metricGroups.TryGetValue(mergeKey, out indices))
        {
          indices = new List<int>();
          metricGroups[mergeKey] = indices;
        }

        indices.Add(i);
      }

      foreach (KeyValuePair<string, List<int>> pair in metricGroups)
      {
        if (pair.Value.Count <= 1)
          continue;

        int preferredIndex = ChoosePreferredStorageSampleIndex(samples, pair.Value);
        for (int j = 0; j < pair.Value.Count; j++)
        {
          int sampleIndex = pair.Value[j];
          if (sampleIndex == preferredIndex)
            continue;

          samples[sampleIndex] = null;
        }
      }

      for (int i = samples.Count - 1; i >= 0; i--)
      {
        if (samples[i] == null)
          samples.RemoveAt(i);
      }
    }

    private static int ChoosePreferredStorageSampleIndex(IList<SensorSample> samples, List<int> indices)
    {
      // Only a strictly higher score replaces the candidate, so ties keep the earliest position in
      // the list.
      int preferredIndex = indices[0];
      int bestScore = ScoreStorageSampleSource(samples[preferredIndex]?.Info);

      for (int k = 1; k < indices.Count; k++)
      {
        int candidateIndex = indices[k];
        int score = ScoreStorageSampleSource(samples[candidateIndex]?.Info);
        if (score > bestScore)
        {
          preferredIndex = candidateIndex;
          bestScore = score;
        }
      }

      return preferredIndex;
    }

    private static int ScoreStorageSampleSource(SensorInfo info)
    {
      // Scores: "/lhm/", "/lhm/disk/N/" or "/nvme/N/" identifiers 100, "/storage/N/" 80, "/pdh" or
      // PhysicalDisk instances 20, anything else 50.
      string identifier = info?.Identifier ?? string.Empty;
      if (identifier.IndexOf("/lhm/", StringComparison.OrdinalIgnoreCase) >= 0 ||
          LhmStorageIndexRegex.IsMatch(identifier) ||
          NvmeIndexRegex.IsMatch(identifier))
        return 100;

      if (StorageEngineIndexRegex.IsMatch(identifier))
        return 80;

      if (identifier.StartsWith("/pdh", StringComparison.OrdinalIgnoreCase) ||
          PhysicalDiskInstance.IsMatch(identifier))
        return 20;

      return 50;
    }

    private static string NormalizeStorageMetricKey(SensorInfo info)
    {
      // Example: SensorType "Temperature" and Name "Temperature #2" give
      // "temperature-temperature", the same as "Temperature #1"; suffixIndex must be above 0, so a
      // name starting with " #" stays whole.
      string name = info?.Name ?? string.Empty;
      int suffixIndex = name.LastIndexOf(" #", StringComparison.Ordinal);
      if (suffixIndex > 0)
        name = name.Substring(0, suffixIndex).TrimEnd();

      return NormalizeSlug((info?.SensorType ?? string.Empty) + "-" + name);
    }

    private static bool IsEngineNetworkSample(SensorInfo info)
    {
      string identifier = info?.Identifier ?? string.Empty;
      return identifier.StartsWith("/network/", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPdhNetworkSample(SensorInfo info)
    {
      string identifier = info?.Identifier ?? string.Empty;
      return identifier.StartsWith("/pdh", StringComparison.OrdinalIgnoreCase);
    }

    private static int ChoosePreferredNetworkSampleIndex(IList<SensorSample> samples, List<int> indices)
    {
      // Same rule as the storage choice: strictly higher score wins, ties keep the first position.
      int preferredIndex = indices[0];
      int bestScore = ScoreNetworkSampleSource(samples[preferredIndex]?.Info);

      for (int k = 1; k < indices.Count; k++)
      {
        int candidateIndex = indices[k];
        int score = ScoreNetworkSampleSource(samples[candidateIndex]?.Info);
        if (score > bestScore)
        {
          preferredIndex = candidateIndex;
          bestScore = score;
        }
      }

      return preferredIndex;
    }

    private static int ScoreNetworkSampleSource(SensorInfo info)
    {
      string identifier = info?.Identifier ?? string.Empty;
      // "/network/" rows score 100, "/pdh" rows 20, others 50.
      if (identifier.StartsWith("/network/", StringComparison.OrdinalIgnoreCase))
        return 100;
      if (identifier.StartsWith("/pdh", StringComparison.OrdinalIgnoreCase))
        return 20;
      return 50;
    }

    private static string NormalizeNetworkMetricKey(SensorInfo info)
    {
      string identifier = info.Identifier ?? string.Empty;
      // The counter name after the last backslash is tried first; only if it maps to nothing is
      // the free-text check below used.
      string counterSuffix = MapNetworkCounterSuffix(ExtractPdhCounterSuffix(identifier));
      if (!string.IsNullOrEmpty(counterSuffix))
        return counterSuffix;

      // Checks run in order and the first hit wins, covering English and German counter names;
      // e.g. an identifier containing "in-octets" gives "bytes-received".
      string text = (identifier + " " + (info.Name ?? string.Empty)).ToLowerInvariant();
      if (text.Contains("in-octets") || text.Contains("received") || text.Contains("empfangene bytes"))
        return "bytes-received";
      if (text.Contains("out-octets") || text.Contains("sent") || text.Contains("gesendete bytes"))
        return "bytes-sent";
      if (text.Contains("bytes total") || text.Contains("bytes gesamt"))
        return "bytes-total";
      if (text.Contains("packets received") || text.Contains("empfangene pakete"))
        return "packets-received";
      if (text.Contains("packets sent") || text.Contains("gesendete pakete"))
        return "packets-sent";
      if (text.Contains("speed") || text.Contains("bandwidth") || text.Contains("aktuelle bandbreite") ||
          text.Contains("current bandwidth") || text.Contains("bandbreite"))
        return "link-speed";

      // Nothing matched, so the plain name slug serves as the metric key.
      return NormalizeSlug(info.Name);
    }

    private static string GetNetworkAdapterMergeKey(SensorInfo info)
    {
      if (!string.IsNullOrEmpty(info.GroupKey))
      {
        // Interface keys are already adapter-specific and are used as they are.
        if (info.GroupKey.StartsWith("net:if:", StringComparison.Ordinal))
          return info.GroupKey;

        if (info.GroupKey.StartsWith("net:name:", StringComparison.Ordinal))
        {
          // Name-keyed rows whose identifier holds a parenthesized instance group by that instance
          // family instead of by their name.
          string pdhFamily = ExtractPdhAdapterFamily(info.Identifier);
          if (!string.IsNullOrEmpty(pdhFamily))
            return "net:family:" + pdhFamily;
        }
      }

      // Other keys, such as "net:shared", also try the instance family before falling back to the
      // name slug.
      string fromIdentifier = ExtractPdhAdapterFamily(info.Identifier);
      if (!string.IsNullOrEmpty(fromIdentifier))
        return "net:family:" + fromIdentifier;

      return "net:name:" + NormalizeHardwareSlug(info.HardwareName);
    }

    private static string ExtractPdhAdapterFamily(string identifier)
    {
      if (string.IsNullOrEmpty(identifier))
        return null;

      // Uses the first "(" and the last ")". Example: "x(Ethernet Adapter _2)\y" gives "Ethernet
      // Adapter _2"; cutting at the last " _" leaves "Ethernet Adapter", slug "ethernet-adapter".
      int open = identifier.IndexOf('(');
      int close = identifier.LastIndexOf(')');
      if (open < 0 || close <= open)
        return null;

      string instance = identifier.Substring(open + 1, close - open - 1).Trim();
      int separator = instance.LastIndexOf(" _", StringComparison.Ordinal);
      if (separator > 0)
        instance = instance.Substring(0, separator).TrimEnd();

      return NormalizeHardwareSlug(instance);
    }

    private static string ExtractPdhCounterSuffix(string identifier)
    {
      if (string.IsNullOrEmpty(identifier))
        return string.Empty;

      // E.g. "\Network Interface(x)\Bytes Received/sec" gives "Bytes Received/sec"; a trailing
      // backslash gives an empty string.
      int separator = identifier.LastIndexOf('\\');
      if (separator < 0 || separator + 1 >= identifier.Length)
        return string.Empty;

      return identifier.Substring(separator + 1).Trim();
    }

    private static string MapNetworkCounterSuffix(string counterSuffix)
    {
      // Returns null when nothing maps, so NormalizeNetworkMetricKey falls back to its free-text
      // checks.
      if (string.IsNullOrEmpty(counterSuffix))
        return null;

      string lower = counterSuffix.ToLowerInvariant();
      if (lower.Contains("bytes received") || lower.Contains("empfangene bytes"))
        return "bytes-received";
      if (lower.Contains("bytes sent") || lower.Contains("gesendete bytes"))
        return "bytes-sent";
      if (lower.Contains("bytes total") || lower.Contains("bytes gesamt"))
        return "bytes-total";
      if (lower.Contains("packets received") || lower.Contains("empfangene pakete"))
        return "packets-received";
      if (lower.Contains("packets sent") || lower.Contains("gesendete pakete"))
        return "packets-sent";
      if (lower.Contains("bandwidth") || lower.Contains("bandbreite"))
        return "link-speed";

      return null;
    }

    private static bool ValuesAreNearDuplicate(double a, double b)
    {
      // NaN never counts as a duplicate. Examples: 0.2 and 0.6 differ by 0.4, within 0.5, so true;
      // 1000 and 1004 differ by 4, and 4 / 1004 ≈ 0.004 is within 0.005, so true; 100 and 110 give
      // 10 / 110 ≈ 0.09, so false.
      if (double.IsNaN(a) || double.IsNaN(b))
        return false;

      double abs = Math.Abs(a - b);
      if (abs <= 0.5)
        return true;

      double scale = Math.Max(Math.Abs(a), Math.Abs(b));
      if (scale <= 0.001)
        return abs <= 0.001;

      return (abs / scale) <= 0.005;
    }

    private static HashSet<uint> CollectNetworkInterfaceIndices(IList<SensorSample> samples)
    {
      // Distinct interface indices found on any sample, by identifier, group key or "ifN" name.
      var indices = new HashSet<uint>();
      for (int i = 0; i < samples.Count; i++)
      {
        uint index;
        if (TryGetNetworkInterfaceIndex(samples[i]?.Info, out index))
          indices.Add(index);
      }

      return indices;
    }

    private static bool TryGetNetworkInterfaceIndex(SensorInfo info, out uint index)
    {
      // Sources in order: identifier "/network/ifN/", group key "net:if:N", then a hardware name
      // that is exactly "ifN".
      if (TryParseInterfaceIndexFromIdentifier(info, out index))
        return true;
      if (TryParseInterfaceIndexFromGroupKey(info, out index))
        return true;

      Match aliasMatch = NetworkInterfaceAlias.Match(info?.HardwareName ?? string.Empty);
      if (aliasMatch.Success && uint.TryParse(aliasMatch.Groups[1].Value, out index))
        return true;

      return false;
    }

    private static bool TryParseInterfaceIndexFromIdentifier(SensorInfo info, out uint index)
    {
      // index is 0 on every failure path, so callers must check the return value.
      index = 0u;
      if (info == null)
        return false;

      Match match = NetworkIfIdentifier.Match(info.Identifier ?? string.Empty);
      return match.Success && uint.TryParse(match.Groups[1].Value, out index);
    }

    private static bool TryParseInterfaceIndexFromGroupKey(SensorInfo info, out uint index)
    {
      index = 0u;
      if (info == null || string.IsNullOrEmpty(info.GroupKey))
        return false;
      if (!info.GroupKey.StartsWith("net:if:", StringComparison.Ordinal))
        return false;

      // Non-numeric text after "net:if:" fails the parse.
      return uint.TryParse(info.GroupKey.Substring("net:if:".Length), out index);
    }

    private static bool TryParseNetworkInterfaceIndex(SensorInfo info, out uint index)
    {
      // Delegates to TryGetNetworkInterfaceIndex with the same lookup order.
      return TryGetNetworkInterfaceIndex(info, out index);
    }

    private static string BuildNetworkTrafficSignature(IList<SensorSample> samples, uint index)
    {
      double inBytes = double.NaN;
      double outBytes = double.NaN;
      double speed = double.NaN;

      for (int i = 0; i < samples.Count; i++)
      {
        SensorSample sample = samples[i];
        SensorInfo info = sample?.Info;
        if (info == null || NormalizeCategory(info.HardwareType) != "network")
          continue;

        uint sampleIndex;
        if (!TryGetNetworkInterfaceIndex(info, out sampleIndex) || sampleIndex != index)
          continue;

        string identifier = info.Identifier ?? string.Empty;
        // Values are picked by identifier text; when several rows of one index match, the last one
        // in the list wins.
        if (identifier.IndexOf("in-octets", StringComparison.OrdinalIgnoreCase) >= 0)
          inBytes = sample.Value;
        else if (identifier.IndexOf("out-octets", StringComparison.OrdinalIgnoreCase) >= 0)
          outBytes = sample.Value;
        else if (identifier.IndexOf("speed", StringComparison.OrdinalIgnoreCase) >= 0)
          speed = sample.Value;
      }

      // Without any byte traffic there is no fingerprint. Speed alone would equate every idle
      // adapter with the same link rate.
      if ((double.IsNaN(inBytes) || Math.Abs(inBytes) < 0.5) && (double.IsNaN(outBytes) || Math.Abs(outBytes) < 0.5))
        return null;

      // Values are rounded to whole numbers, e.g. in 1234.4, out 0 and speed 1000 give
      // "in=1234|out=0|speed=1000".
      return string.Format(CultureInfo.InvariantCulture, "in={0:0}|out={1:0}|speed={2:0}",
          double.IsNaN(inBytes) ? 0d : inBytes,
          double.IsNaN(outBytes) ? 0d : outBytes,
          double.IsNaN(speed) ? 0d : speed);
    }

    private static string GetRepresentativeHardwareSlug(IList<SensorSample> samples, string groupKey)
    {
      // The member with the highest ScoreGroupTitle supplies the name; a key with no members
      // yields the slug "unknown".
      string bestName = null;
      int bestScore = int.MinValue;

      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || !string.Equals(info.GroupKey, groupKey, StringComparison.Ordinal))
          continue;

        int score = ScoreGroupTitle(info.HardwareName, info.HardwareType);
        if (score > bestScore)
        {
          bestScore = score;
          bestName = info.HardwareName;
        }
      }

      return NormalizeHardwareSlug(bestName);
    }

    /// <summary>
    /// NVML GPUs get gpu:nvml:N keys; each Linux display stack can expose one dGPU as gpu:slug.
    /// Merge NVML + sysfs entries when they are the same card. When Optimus/hybrid exposes two
    /// dGPUs with different slugs, gpu:shared is remapped to the group with more sensors.
    /// </summary>
    private static string GetGpuMergeSlug(IList<SensorSample> samples, string groupKey)
    {
      string representativeName = GetRepresentativeHardwareSlug(samples, groupKey);
      string hardwareType = GetRepresentativeHardwareType(samples, groupKey);
      // E.g. type "GpuIntel" with best name "Graphics X" gives "igpu:graphics-x".
      return GetGpuCategoryPrefix(hardwareType) + ":" + representativeName;
    }

    private static string GetRepresentativeHardwareType(IList<SensorSample> samples, string groupKey)
    {
      // The first member in list order decides the type for the whole key.
      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info != null && string.Equals(info.GroupKey, groupKey, StringComparison.Ordinal))
          return info.HardwareType ?? string.Empty;
      }

      return string.Empty;
    }

    private static string GetGpuCategoryPrefix(string hardwareType)
    {
      // iGPU and dGPU stay in separate groups even when Linux reports the same marketing name.
      if (IsIntegratedGpuHardwareType(hardwareType))
        return "igpu";

      return "dgpu";
    }

    private static bool IsIntegratedGpuHardwareType(string hardwareType)
    {
      // Only the exact type "GpuIntel", ignoring case, counts as integrated.
      return string.Equals(hardwareType, "GpuIntel", StringComparison.OrdinalIgnoreCase);
    }

    private static void RemapSharedGpuPerformanceKeys(IList<SensorSample> samples)
    {
      // Integrated GPUs are left out of the vote. On equal counts the key appearing first in the
      // list wins, because GroupBy keeps first-occurrence order and OrderByDescending is stable.
      string dominantKey = samples
          .Select(s => s?.Info)
          .Where(info => info != null && !string.IsNullOrEmpty(info.GroupKey))
          .Where(info => info.GroupKey.StartsWith("gpu:", StringComparison.Ordinal) &&
                         !info.GroupKey.Equals("gpu:shared", StringComparison.Ordinal) &&
                         !IsIntegratedGpuHardwareType(info.HardwareType))
          .GroupBy(info => info.GroupKey, StringComparer.Ordinal)
          .OrderByDescending(g => g.Count())
          .Select(g => g.Key)
          .FirstOrDefault();

      if (string.IsNullOrEmpty(dominantKey))
        return;

      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || !string.Equals(info.GroupKey, "gpu:shared", StringComparison.Ordinal))
          continue;

        // Integrated-type shared rows keep "gpu:shared".
        if (IsIntegratedGpuHardwareType(info.HardwareType))
          continue;

        info.GroupKey = dominantKey;
      }
    }

    private static string ChoosePreferredKey(IList<string> keys, IList<SensorSample> samples)
    {
      // Ties on both score and count keep the order of keys.
      return keys
          .OrderByDescending(key => ScoreGroupKey(key))
          .ThenByDescending(key => CountSensorsForKey(samples, key))
          .First();
    }

    private static int ScoreGroupKey(string key)
    {
      // A name-based GPU key scores 100, "gpu:nvml:N" 10, and everything else, including
      // "gpu:shared", 1.
      if (string.IsNullOrEmpty(key))
        return 0;
      if (key.StartsWith("gpu:nvml:", StringComparison.Ordinal))
        return 10;
      if (key.StartsWith("gpu:", StringComparison.Ordinal) && !key.Equals("gpu:shared", StringComparison.Ordinal))
        return 100;
      return 1;
    }

    private static int CountSensorsForKey(IList<SensorSample> samples, string groupKey)
    {
      // Counts exact ordinal matches, so keys differing only in case count apart.
      int count = 0;
      for (int i = 0; i < samples.Count; i++)
      {
        if (string.Equals(samples[i]?.Info?.GroupKey, groupKey, StringComparison.Ordinal))
          count++;
      }

      return count;
    }

    private static void RemapGroupKey(IList<SensorSample> samples, string targetKey, IEnumerable<string> sourceKeys)
    {
      // Keys are matched by exact ordinal comparison; rows with a null GroupKey are not matched.
      var sourceSet = new HashSet<string>(sourceKeys, StringComparer.Ordinal);
      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || !sourceSet.Contains(info.GroupKey))
          continue;

        info.GroupKey = targetKey;
      }
    }

    private static bool NetworkNamesMatch(string leftSlug, string rightSlug)
    {
      // Empty slugs never match. Otherwise equal slugs, or one contained in the other, match:
      // "ethernet" matches "ethernet-2".
      if (string.IsNullOrEmpty(leftSlug) || string.IsNullOrEmpty(rightSlug))
        return false;

      if (leftSlug.Equals(rightSlug, StringComparison.OrdinalIgnoreCase))
        return true;

      return leftSlug.IndexOf(rightSlug, StringComparison.OrdinalIgnoreCase) >= 0 ||
             rightSlug.IndexOf(leftSlug, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static void RemapSharedKeys(IList<SensorSample> samples, string sharedKey, Func<string, bool> isSpecificKey)
    {
      // The most frequent key passing isSpecificKey becomes the target; with none, shared rows
      // keep sharedKey.
      string dominantKey = samples
          .Select(s => s?.Info?.GroupKey)
          .Where(key => !string.IsNullOrEmpty(key) && isSpecificKey(key))
          .GroupBy(key => key, StringComparer.Ordinal)
          .OrderByDescending(g => g.Count())
          .Select(g => g.Key)
          .FirstOrDefault();

      if (string.IsNullOrEmpty(dominantKey))
        return;

      for (int i = 0; i < samples.Count; i++)
      {
        SensorInfo info = samples[i]?.Info;
        if (info == null || !string.Equals(info.GroupKey, sharedKey, StringComparison.Ordinal))
          continue;

        info.GroupKey = dominantKey;
      }
    }

    private static string NormalizeHardwareSlug(string value)
    {
      // Example: "Wi-Fi Adapter #2" loses " #2", slugs to "wi-fi-adapter"; "Adapter (2)" slugs to
      // "adapter--2" and collapses to "adapter-2".
      if (string.IsNullOrWhiteSpace(value))
        return "unknown";

      string trimmed = value.Trim();
      int suffixIndex = trimmed.LastIndexOf(" #", StringComparison.Ordinal);
      if (suffixIndex >= 0)
        trimmed = trimmed.Substring(0, suffixIndex).TrimEnd();

      string slug = NormalizeSlug(trimmed);
      while (slug.IndexOf("--", StringComparison.Ordinal) >= 0)
        slug = slug.Replace("--", "-");

      return slug.Trim('-');
    }

    private static bool TryResolveNetworkInterfaceIndex(SensorInfo info, out uint index)
    {
      index = 0u;
      // A null identifier or name is treated as empty, so all the matches below simply fail.
      string identifier = info.Identifier ?? string.Empty;
      string hardwareName = info.HardwareName ?? string.Empty;

      Match identifierMatch = NetworkIfIdentifier.Match(identifier);
      if (identifierMatch.Success && uint.TryParse(identifierMatch.Groups[1].Value, out index))
        return true;

      Match aliasMatch = NetworkInterfaceAlias.Match(hardwareName);
      if (aliasMatch.Success && uint.TryParse(aliasMatch.Groups[1].Value, out index))
        return true;

      EnsureNetworkInterfaceCache();

      if (_networkInterfaces != null)
      {
        foreach (NetworkInterfaceRecord record in _networkInterfaces.Values)
        {
          // A match on connection id, driver name or display name is enough; when several records
          // match, dictionary enumeration order picks one.
          if (NamesReferToSameNetworkAdapter(hardwareName, record.ConnectionId) ||
              NamesReferToSameNetworkAdapter(hardwareName, record.DriverName) ||
              NamesReferToSameNetworkAdapter(hardwareName, record.DisplayName))
          {
            index = record.Index;
            return true;
          }
        }
      }

      // Second route: find a live non-loopback adapter whose name or description matches, then map
      // it to a cached record. Any exception here is swallowed and the next route is tried.
      try
      {
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
          if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            continue;

          if (!NamesReferToSameNetworkAdapter(hardwareName, adapter.Name) &&
              !NamesReferToSameNetworkAdapter(hardwareName, adapter.Description))
            continue;

          // Without the cached map a matching adapter cannot be turned into an index.
          if (_networkInterfaces == null)
            continue;

          foreach (NetworkInterfaceRecord record in _networkInterfaces.Values)
          {
            if (NamesReferToSameNetworkAdapter(adapter.Name, record.DriverName) ||
                NamesReferToSameNetworkAdapter(adapter.Description, record.DriverName) ||
                NamesReferToSameNetworkAdapter(adapter.Name, record.ConnectionId) ||
                NamesReferToSameNetworkAdapter(adapter.Description, record.ConnectionId))
            {
              index = record.Index;
              return true;
            }
          }
        }
      }
      catch
      {
      }

      string pdhInstance;
      // Last route: the parenthesized instance name in the identifier, matched against the cached
      // names.
      if (TryExtractPdhInstanceName(identifier, out pdhInstance) && _networkInterfaces != null)
      {
        foreach (NetworkInterfaceRecord record in _networkInterfaces.Values)
        {
          if (NamesReferToSameNetworkAdapter(pdhInstance, record.ConnectionId) ||
              NamesReferToSameNetworkAdapter(pdhInstance, record.DriverName) ||
              NamesReferToSameNetworkAdapter(pdhInstance, record.DisplayName))
          {
            index = record.Index;
            return true;
          }
        }
      }

      return false;
    }

    private static bool TryExtractDriveLetter(SensorInfo info, out string driveLetter)
    {
      driveLetter = null;
      // Sources in order: a bare "C:" name, a "Festplatte C:" name, then a PhysicalDisk instance
      // in the identifier or, failing that, in the name.
      string hardwareName = info.HardwareName ?? string.Empty;

      if (DriveLetterOnly.IsMatch(hardwareName))
      {
        driveLetter = hardwareName;
        return true;
      }

      if (hardwareName.StartsWith("Festplatte ", StringComparison.OrdinalIgnoreCase) &&
          hardwareName.Length >= 13 &&
          hardwareName[12] == ':')
      {
        // Substring(11, 2) takes the letter and colon, e.g. "C:" from "Festplatte C:".
        driveLetter = hardwareName.Substring(11, 2);
        return true;
      }

      Match diskInstance = PhysicalDiskInstance.Match(info.Identifier ?? string.Empty);
      if (!diskInstance.Success)
        diskInstance = PhysicalDiskInstance.Match(hardwareName);
      if (!diskInstance.Success)
        return false;

      string instance = diskInstance.Groups[1].Value.Trim();
      int space = instance.IndexOf(' ');
      // The text after the first space must be exactly a letter and colon: "0 C:" gives "C:",
      // while "0 C: D:" leaves "C: D:" and fails.
      if (space >= 0 && space + 1 < instance.Length)
      {
        string letterPart = instance.Substring(space + 1).Trim();
        if (letterPart.Length == 2 && letterPart[1] == ':')
        {
          driveLetter = letterPart;
          return true;
        }
      }

      return false;
    }

    private static bool TryExtractPdhInstanceName(string identifier, out string instance)
    {
      instance = null;
      // Unlike ExtractPdhAdapterFamily this stops at the first ")" after the first "("; when "("
      // is missing the search runs from position 0, and the open < 0 check rejects it.
      int open = identifier.IndexOf('(');
      int close = identifier.IndexOf(')', open + 1);
      if (open < 0 || close <= open)
        return false;

      instance = identifier.Substring(open + 1, close - open - 1).Trim();
      return instance.Length > 0;
    }

    private static bool NamesReferToSameNetworkAdapter(string left, string right)
    {
      // Blank names never match; otherwise exact case-insensitive equality, equal slugs or slug
      // containment all count as the same adapter.
      if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        return false;

      if (left.Equals(right, StringComparison.OrdinalIgnoreCase))
        return true;

      string leftSlug = NormalizeHardwareSlug(left);
      string rightSlug = NormalizeHardwareSlug(right);
      return leftSlug == rightSlug || NetworkNamesMatch(leftSlug, rightSlug);
    }

    public static string GetFriendlyHardwareName(SensorInfo info)
    {
      // Rules in order: blank or null gives the Unknown text, an "ifN" name gives the adapter
      // name, placeholder pairs and "Operating System" or "ACPI Thermal" get localized text, and
      // anything else returns the trimmed name.
      if (info == null)
        return Loc.Get("Main.Sensors.Group.Unknown");

      string rawName = string.IsNullOrWhiteSpace(info.HardwareName)
          ? string.Empty
          : info.HardwareName.Trim();

      if (rawName.Length == 0)
        return Loc.Get("Main.Sensors.Group.Unknown");

      string interfaceName;
      // TryResolveNetworkInterfaceName succeeds for every "ifN" name, so this returns for all of
      // them.
      if (TryResolveNetworkInterfaceName(rawName, out interfaceName))
        return interfaceName;

      string genericPerformanceName;
      if (TryGetGenericPerformanceName(info.HardwareType, rawName, out genericPerformanceName))
        return genericPerformanceName;

      if (rawName.Equals("Operating System", StringComparison.OrdinalIgnoreCase))
        return Loc.Get("Main.Sensors.Group.OperatingSystem");

      if (rawName.IndexOf("ACPI Thermal", StringComparison.OrdinalIgnoreCase) >= 0)
        return Loc.Get("Main.Sensors.Group.AcpiThermal");

      return rawName;
    }
    public static string ChooseBestGroupTitle(IEnumerable<SensorInfo> members)
    {
      if (members == null)
        return Loc.Get("Main.Sensors.Group.Unknown");

      // Members with blank names are skipped; only a strictly higher score replaces the choice, so
      // ties keep the first member.
      string best = null;
      int bestScore = int.MinValue;

      foreach (SensorInfo info in members)
      {
        if (info == null || string.IsNullOrWhiteSpace(info.HardwareName))
          continue;

        int score = ScoreGroupTitle(info.HardwareName, info.HardwareType);
        if (score > bestScore)
        {
          bestScore = score;
          best = info.HardwareName.Trim();
        }
      }

      // With no usable member, or a null sequence, the Unknown text is returned.
      return string.IsNullOrWhiteSpace(best) ? Loc.Get("Main.Sensors.Group.Unknown") : best;
    }

    public static int GetHardwareGroupSortOrder(string hardwareType)
    {
      // Lower numbers sort first; any category not listed, including "other" for a blank type,
      // sorts last at 100.
      switch (NormalizeCategory(hardwareType))
      {
        case "cpu": return 10;
        case "gpu": return 20;
        case "motherboard": return 30;
        case "superio": return 35;
        case "memory": return 40;
        case "storage": return 50;
        case "snmp": return 55;
        case "network": return 60;
        case "controller": return 70;
        case "psu": return 80;
        case "battery": return 90;
        case "thermal": return 95;
        default: return 100;
      }
    }

    private static bool IsGenericPerformanceHardwareName(string hardwareName, string hardwareType)
    {
      // A name counts as a placeholder if it is in the five-name set whatever its type, or if its
      // type and name pair maps to localized text equal to the name.
      if (string.IsNullOrWhiteSpace(hardwareName))
        return false;

      string trimmed = hardwareName.Trim();
      if (GenericPerformanceNames.Contains(trimmed))
        return true;

      string displayName;
      if (TryGetGenericPerformanceName(hardwareType, trimmed, out displayName) &&
          trimmed.Equals(displayName, StringComparison.OrdinalIgnoreCase))
        return true;

      return false;
    }

    private static int ScoreGroupTitle(string hardwareName, string hardwareType)
    {
      // Placeholders score 0 and other names score their length, plus 100 if one of the four
      // listed vendor words appears, e.g. "Board X" scores 7.
      if (IsGenericPerformanceHardwareName(hardwareName, hardwareType))
        return 0;

      int score = hardwareName.Length;

      if (hardwareName.IndexOf("Ryzen", StringComparison.OrdinalIgnoreCase) >= 0 ||
          hardwareName.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ||
          hardwareName.IndexOf("GeForce", StringComparison.OrdinalIgnoreCase) >= 0 ||
          hardwareName.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0)
      {
        score += 100;
      }

      return score;
    }

    private static string NormalizeCategory(string hardwareType)
    {
      // Example: "GpuAmd" gives "gpu", " Storage " gives "storage", blank gives "other".
      if (string.IsNullOrWhiteSpace(hardwareType))
        return "other";

      if (hardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase))
        return "gpu";

      return hardwareType.Trim().ToLowerInvariant();
    }
    private static string NormalizeSlug(string value)
    {
      // Each character that is not a letter or digit becomes "-" and edge dashes are trimmed, e.g.
      // " Ethernet Adapter (2) " gives "ethernet-adapter--2"; inner double dashes remain.
      if (string.IsNullOrWhiteSpace(value))
        return "unknown";

      char[] chars = value.Trim().ToLowerInvariant().ToCharArray();
      for (int i = 0; i < chars.Length; i++)
      {
        if (!char.IsLetterOrDigit(chars[i]))
          chars[i] = '-';
      }

      return new string(chars).Trim('-');
    }

    private static bool TryGetGenericPerformanceName(string hardwareType, string hardwareName, out string displayName)
    {
      displayName = null;
      if (string.IsNullOrEmpty(hardwareType) || string.IsNullOrEmpty(hardwareName))
        return false;

      // The lookup key is type and name joined by "|", matched ignoring case, e.g. "Gpu|GPU";
      // "GpuIntel|GPU" is not in the table.
      string key = hardwareType + "|" + hardwareName;
      string localeKey;
      if (!GenericPerformanceGroupKeys.TryGetValue(key, out localeKey))
        return false;

      displayName = Loc.Get(localeKey);
      return true;
    }

    private static bool TryResolveNetworkInterfaceName(string hardwareName, out string displayName)
    {
      displayName = null;

      // Only a whole name of the form "ifN" qualifies, e.g. "if12".
      Match aliasMatch = NetworkInterfaceAlias.Match(hardwareName);
      if (!aliasMatch.Success)
        return false;

      uint index;
      if (!uint.TryParse(aliasMatch.Groups[1].Value, out index))
        return false;

      EnsureNetworkInterfaceCache();

      NetworkInterfaceRecord record;
      if (_networkInterfaces != null && _networkInterfaces.TryGetValue(index, out record) &&
          !string.IsNullOrWhiteSpace(record.DisplayName))
      {
        displayName = record.DisplayName;
        return true;
      }

      // An index without a cached record still succeeds, with text formatted from the number
      // alone.
      displayName = Loc.Format("Main.Sensors.Group.Network.Interface", index);
      return true;
    }

    private static void EnsureNetworkInterfaceCache()
    {
      // The map is rebuilt wholesale under the lock once it is missing or older than
      // NetworkCacheTtlSeconds.
      lock (NetworkCacheLock)
      {
        if (_networkInterfaces != null &&
            (DateTime.UtcNow - _networkInterfaceCacheUtc).TotalSeconds < NetworkCacheTtlSeconds)
        {
          return;
        }

        _networkInterfaces = ReadNetworkInterfaceRecords();
        _networkInterfaceCacheUtc = DateTime.UtcNow;
      }
    }

    private static Dictionary<uint, NetworkInterfaceRecord> ReadNetworkInterfaceRecords()
    {
      var map = new Dictionary<uint, NetworkInterfaceRecord>();
      // Failures during the query are swallowed, leaving an empty or partial map instead of an
      // exception.
      try
      {
        foreach (WmiQueryCache.WmiRow obj in WmiQueryCache.Query(
            "SELECT InterfaceIndex, NetConnectionID, Name, MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True",
            WmiQueryCache.TaskManagerTtl))
        {
          object rawIndex = obj["InterfaceIndex"];
          if (rawIndex == null)
            continue;

          uint index = Convert.ToUInt32(rawIndex);
          string connectionId = obj.GetString("NetConnectionID");
          string driverName = obj.GetString("Name");
          string macAddress = NormalizeMacAddress(obj.GetString("MACAddress"));
          // The display name is the connection id, or the driver name when the id is blank;
          // records where both are blank are dropped.
          string displayName = !string.IsNullOrWhiteSpace(connectionId) ? connectionId : driverName;

          if (!string.IsNullOrWhiteSpace(displayName))
          {
            map[index] = new NetworkInterfaceRecord
            {
              Index = index,
              ConnectionId = connectionId,
              DriverName = driverName,
              DisplayName = displayName,
              MacAddress = macAddress
            };
          }
        }
      }
      catch
      {
      }

      return map;
    }

    private static string NormalizeMacAddress(string mac)
    {
      if (string.IsNullOrWhiteSpace(mac))
        return string.Empty;

      // E.g. " 00-1a-2b-3c-4d-5e " becomes "00:1A:2B:3C:4D:5E", so dash and colon forms compare
      // equal.
      return mac.Trim().Replace('-', ':').ToUpperInvariant();
    }

    /// <summary>
    /// One physical adapter row from the WMI query, keyed in the cache by Index.
    /// </summary>
    private sealed class NetworkInterfaceRecord
    {
      public uint Index;
      public string ConnectionId;
      public string DriverName;
      public string DisplayName;
      public string MacAddress;
    }
    /// <summary>
    /// Matches a whole name "ifN", ignoring case, capturing N.
    /// </summary>
    private static readonly Regex NetworkInterfaceAlias = new Regex(@"^if(\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "/network/ifN/" anywhere in an identifier, capturing N.
    /// </summary>
    private static readonly Regex NetworkIfIdentifier = new Regex(@"/network/if(\d+)/", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex NvmlIdentifier = new Regex(@"/nvml/(\d+)/", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Uppercase letter and colon only, with no IgnoreCase option.
    /// </summary>
    private static readonly Regex DriveLetterOnly = new Regex(@"^[A-Z]:$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the text inside the parentheses after "PhysicalDisk" or its German form, with or
    /// without the umlaut, e.g. "0 C:".
    /// </summary>
    private static readonly Regex PhysicalDiskInstance = new Regex(@"(?:PhysicalDisk|Physikalischer Datentr(?:ä|a)ger)\(([^)]+)\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex StorageEngineIndexRegex = new Regex(@"/storage/(\d+)/", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex LhmStorageIndexRegex = new Regex(@"/lhm/disk/(\d+)/", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex NvmeIndexRegex = new Regex(@"/nvme/(\d+)/", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Placeholder hardware names, matched ignoring case whatever the hardware type.
    /// </summary>
    private static readonly HashSet<string> GenericPerformanceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "CPU",
      "GPU",
      "Memory",
      "Storage",
      "Network"
    };
        /// <summary>
        /// Maps "HardwareType|HardwareName" pairs, ignoring case, to localization keys for the
        /// placeholder groups.
        /// </summary>
        private static readonly Dictionary<string, string> GenericPerformanceGroupKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      { "Cpu|CPU", "Main.Sensors.Group.Performance.Cpu" },
      { "Storage|Storage", "Main.Sensors.Group.Performance.Storage" },
      { "Memory|Memory", "Main.Sensors.Group.Performance.Memory" },
      { "Gpu|GPU", "Main.Sensors.Group.Performance.Gpu" },
      { "Network|Network", "Main.Sensors.Group.Performance.Network" }
    };
    /// <summary>
    /// Interface index to adapter record; shared by every network lookup and replaced only by
    /// EnsureNetworkInterfaceCache.
    /// </summary>
    private static Dictionary<uint, NetworkInterfaceRecord> _networkInterfaces;
    /// <summary>
    /// Starting at MinValue makes the cache count as expired.
    /// </summary>
    private static DateTime _networkInterfaceCacheUtc = DateTime.MinValue;
    private static readonly object NetworkCacheLock = new object();
    /// <summary>
    /// Age in seconds after which EnsureNetworkInterfaceCache reads the adapters again.
    /// </summary>
    private const int NetworkCacheTtlSeconds = 30;
  }
}
