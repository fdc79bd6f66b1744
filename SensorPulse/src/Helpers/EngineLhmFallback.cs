using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Decides whether the LibreHardwareMonitor tree still has to be updated after the engine read:
    /// only when some sensor in it is not already covered by an engine sample.
    /// </summary>
    internal static class EngineLhmFallback
    {
        public static bool AnyHardwareNeedsLhmUpdate(IEnumerable<IHardware> hardware, HashSet<string> engineSensorIds)
        {
            if (hardware == null)
                return false;

            foreach (var node in hardware)
            {
                foreach (var sensor in node.Sensors)
                {
                    if (engineSensorIds == null || !engineSensorIds.Contains(sensor.Identifier.ToString()))
                        return true;
                }

                if (AnyHardwareNeedsLhmUpdate(node.SubHardware, engineSensorIds))
                    return true;
            }

            return false;
        }
    }
}
