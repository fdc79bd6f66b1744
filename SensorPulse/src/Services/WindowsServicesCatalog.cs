/*
 * Builds a list of Windows service entries and runs start, stop and restart requests by service
 * name. ListAll reads every Win32_Service row through WmiQueryCache and maps the WMI state and
 * start-mode strings onto the model. It falls back to ServiceController enumeration only when that
 * query yields no rows. The three Try methods share Control, which opens a controller, refreshes
 * it and runs a delegate that returns null on success or a localization key. Control also turns
 * exceptions into keys, so callers get a bool and a key rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>
    /// Lists Windows services (WMI Win32_Service, ServiceController as fallback) and starts, stops
    /// and restarts them. Failures come back as localization keys.
    /// </summary>
    public static class WindowsServicesCatalog
    {
        private const string ServiceWql = "SELECT Name, DisplayName, State, StartMode, StartName, Description, PathName, ProcessId, DelayedAutoStart FROM Win32_Service";
        private const int ErrorAccessDenied = 5;
        private const int ErrorServiceDoesNotExist = 1060;
        /// <summary>
        /// Bound for each WaitForStatus call. A restart waits twice, once for the stop and once for
        /// the start, so it can take up to 40 seconds.
        /// </summary>
        private static readonly TimeSpan ControlTimeout = TimeSpan.FromSeconds(20);

        public static IReadOnlyList<WindowsServiceEntry> ListAll()
        {
            // Each listing is a refresh, so the cached rows of an earlier listing are dropped.
            WmiQueryCache.Invalidate(ServiceWql);
            var entries = new List<WindowsServiceEntry>();
            foreach (var row in WmiQueryCache.Query(ServiceWql))
            {
                var startMode = row.GetString("StartMode");
                // When DelayedAutoStart is missing or not a bool, the pattern fails and the mode
                // stays Auto. Example: Auto with true becomes Automatic (Delayed Start), and Auto
                // with false stays Auto.
                if (startMode == "Auto" && row["DelayedAutoStart"] is bool delayed && delayed)
                    startMode = "Automatic (Delayed Start)";

                entries.Add(new WindowsServiceEntry
                {
                    ServiceName = row.GetString("Name"),
                    DisplayName = row.GetString("DisplayName"),
                    Status = MapState(row.GetString("State")),
                    StartMode = startMode,
                    Account = row.GetString("StartName"),
                    Description = row.GetString("Description"),
                    Path = row.GetString("PathName"),
                    ProcessId = row.GetInt32("ProcessId")
                });
            }

            // Only zero rows, not an exception, leads to the fallback, which fills in no
            // description, account, path or process id.
            if (entries.Count > 0)
                return entries;

            try
            {
                return ListFromServiceControllers();
            }
            catch (Exception ex)
            {
                // If the fallback also fails, the empty WMI list is returned and the failure is
                // only logged.
                ApplicationLogger.LogWarning("Services could not be listed: " + ex.Message, nameof(WindowsServicesCatalog));
                return entries;
            }
        }

        public static bool TryStart(string serviceName, out string error)
        {
            // StartAndWait always returns null, so a start fails only by throwing, which Control
            // maps to StartFailed, AccessDenied or NotFound.
            return Control(serviceName, "TaskManager.Services.Error.StartFailed", service => StartAndWait(service), out error);
        }

        public static bool TryStop(string serviceName, out string error)
        {
            return Control(serviceName, "TaskManager.Services.Error.StopFailed", service => StopAndWait(service), out error);
        }

        public static bool TryRestart(string serviceName, out string error)
        {
            // The stop runs first. A CannotStop key from it short-circuits the ?? and the service
            // is not started. A null result lets the start run on the same controller.
            return Control(serviceName, "TaskManager.Services.Error.RestartFailed", service => StopAndWait(service) ?? StartAndWait(service), out error);
        }

        /// <summary>Null when the service does not exist or cannot be queried.</summary>
        public static ServiceControllerStatus? TryGetStatus(string serviceName)
        {
            try
            {
                // Reading Status is what touches the service, so a missing service ends up in the
                // catch and yields null.
                using (var service = new ServiceController(serviceName))
                    return service.Status;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string StartAndWait(ServiceController service)
        {
            // A running service counts as success without any action. Otherwise a timeout in the
            // wait throws, and Control turns that into the general failure key.
            if (service.Status != ServiceControllerStatus.Running)
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, ControlTimeout);
            }

            return null;
        }

        private static string StopAndWait(ServiceController service)
        {
            if (service.Status == ServiceControllerStatus.Stopped)
                return null;

            // This returns a key without throwing, so the caller sees CannotStop rather than
            // StopFailed.
            if (!service.CanStop)
                return "TaskManager.Services.Error.CannotStop";

            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, ControlTimeout);
            return null;
        }

        /// <summary>
        /// Runs one control action; the action returns a failure key or null. Access denied and a
        /// missing service get their own keys, any other failure the action's general key.
        /// </summary>
        private static bool Control(string serviceName, string failureKey, Func<ServiceController, string> action, out string error)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    // Refresh makes Status current before StartAndWait or StopAndWait decide
                    // whether to act.
                    service.Refresh();
                    error = action(service);
                    return error == null;
                }
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception win32)
            {
                // The native code picks the key: 5 gives AccessDenied, 1060 gives NotFound, and
                // any other code gives the caller's failureKey.
                error = win32.NativeErrorCode == ErrorAccessDenied
                    ? "TaskManager.Services.Error.AccessDenied"
                    : win32.NativeErrorCode == ErrorServiceDoesNotExist
                        ? "TaskManager.Services.Error.NotFound"
                        : failureKey;
                return false;
            }
            catch (Exception)
            {
                error = failureKey;
                return false;
            }
        }

        /// <summary>Fallback when WMI gives no rows; description, account and path stay empty.</summary>
        private static IReadOnlyList<WindowsServiceEntry> ListFromServiceControllers()
        {
            var entries = new List<WindowsServiceEntry>();
            foreach (var service in ServiceController.GetServices())
            {
                using (service)
                {
                    entries.Add(new WindowsServiceEntry
                    {
                        ServiceName = service.ServiceName,
                        DisplayName = service.DisplayName,
                        Status = service.Status,
                        StartMode = MapStartType(service.StartType)
                    });
                }
            }

            return entries;
        }

        private static ServiceControllerStatus MapState(string state)
        {
            switch (state)
            {
                case "Running": return ServiceControllerStatus.Running;
                case "Paused": return ServiceControllerStatus.Paused;
                case "Start Pending": return ServiceControllerStatus.StartPending;
                case "Stop Pending": return ServiceControllerStatus.StopPending;
                case "Pause Pending": return ServiceControllerStatus.PausePending;
                case "Continue Pending": return ServiceControllerStatus.ContinuePending;
                // Stopped, any unlisted state string and null all map to Stopped.
                default: return ServiceControllerStatus.Stopped;
            }
        }

        private static string MapStartType(ServiceStartMode mode)
        {
            switch (mode)
            {
                case ServiceStartMode.Automatic: return "Auto";
                case ServiceStartMode.Manual: return "Manual";
                case ServiceStartMode.Disabled: return "Disabled";
                // Other modes, such as Boot or System, keep the enum's name.
                default: return mode.ToString();
            }
        }
    }
}
