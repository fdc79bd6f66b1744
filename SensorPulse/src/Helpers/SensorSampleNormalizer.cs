/*
 * Rewrites hardware and sensor names in place to their display forms, then hands group keys to
 * SensorGroupDisplayHelper. NormalizeAll does this for the whole list before AssignGroupKeys, and
 * Normalize does it for one info through a one-item list.
 */
using System.Collections.Generic;
using SensorPulse.Services;

namespace SensorPulse.Helpers;

internal static class SensorSampleNormalizer
{
    public static void NormalizeAll(IList<SensorSample> samples)
    {
        if (samples == null)
        {
            return;
        }

        for (var i = 0; i < samples.Count; i++)
        {
            // Null samples and samples with a null Info are skipped here but still stay in the
            // list passed to AssignGroupKeys.
            NormalizeDisplayNames(samples[i]?.Info);
        }

        SensorGroupDisplayHelper.AssignGroupKeys(samples);
    }

    public static void Normalize(Models.SensorInfo info)
    {
        if (info == null)
        {
            return;
        }

        NormalizeDisplayNames(info);
        // Any earlier group key is cleared before this single item is reconciled.
        info.GroupKey = null;
        SensorGroupDisplayHelper.ReconcileGroupKeys(new List<Models.SensorInfo> { info });
    }

    private static void NormalizeDisplayNames(Models.SensorInfo info)
    {
        if (info == null)
        {
            return;
        }

        info.HardwareName = SensorNameDisplayHelper.GetFriendlyHardwareName(info);
        info.Name = SensorNameDisplayHelper.GetFriendlySensorName(info);
    }
}
