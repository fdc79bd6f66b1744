/*
 * Copies the bound monitoring service's cached SNMP samples into a caller's sample list. It does
 * nothing until Bind has stored a service, when the list is null, or when the licence flag is off.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Services;

namespace SensorPulse.Helpers
{
    internal static class SnmpSensorProvider
    {
        private static SnmpMonitorService _service;

        public static void Bind(SnmpMonitorService service)
        {
            _service = service;
        }

        public static void AppendSamples(List<SensorSample> samples, DateTime timestamp)
        {
            if (samples == null || _service == null || !LicenseCapabilities.CanUseSnmpMonitoring)
            {
                return;
            }

            // Exceptions from the service are discarded and never reach the caller.
            try
            {
                _service.AppendCachedSamples(samples, timestamp);
            }
            catch
            {
            }
        }
    }
}
