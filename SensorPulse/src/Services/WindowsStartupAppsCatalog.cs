/*
 * Gathers startup programs from the Run keys, both Startup folders and the Task Scheduler into one
 * list, and switches registry and folder entries on or off. Each source appends to a shared list
 * through CreateEntry, which derives the executable with ExtractExecutablePath and reads the
 * publisher from its version info. Registry and folder entries store the StartupApproved subkey
 * and value name that TrySetEnabled later writes to, so an entry from ListAll is what it expects.
 * Scheduled tasks carry no such names and are marked as not toggleable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;
using SensorPulse.Helpers;
using SensorPulse.Models;

namespace SensorPulse.Services
{
    /// <summary>
    /// Programs that start with Windows: the Run keys (HKCU, HKLM, HKLM 32-bit), the user and common
    /// Startup folders and scheduled tasks with a logon trigger. The on/off state is the one
    /// Windows keeps under Explorer\StartupApproved (first byte even = enabled, odd = disabled,
    /// no value = enabled).
    /// </summary>
    public static class WindowsStartupAppsCatalog
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
        private const int TaskTriggerLogon = 9;
        private const int TaskActionExec = 0;

        public static IEnumerable<WindowsStartupAppEntry> ListAll()
        {
            var entries = new List<WindowsStartupAppEntry>();
            // Sources are appended in a fixed order with no de-duplication. The 32-bit machine Run
            // key is read only on a 64-bit OS.
            AddRunEntries(entries, RegistryHive.CurrentUser, RegistryView.Default, "Run");
            AddRunEntries(entries, RegistryHive.LocalMachine, RegistryView.Registry64, "Run");
            if (Environment.Is64BitOperatingSystem)
                AddRunEntries(entries, RegistryHive.LocalMachine, RegistryView.Registry32, "Run32");

            AddFolderEntries(entries, Environment.GetFolderPath(Environment.SpecialFolder.Startup), false);
            AddFolderEntries(entries, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), true);
            AddScheduledTasks(entries);
            return entries;
        }

        /// <summary>
        /// Writes the StartupApproved value (0x02 enabled / 0x03 disabled, then the FILETIME of the
        /// change) and updates the entry. Machine-wide entries need elevation.
        /// </summary>
        public static bool TrySetEnabled(WindowsStartupAppEntry entry, bool enabled, out string failureKey)
        {
            // Scheduled-task entries always stop here, since their CanToggle is false.
            if (entry == null || !entry.CanToggle)
            {
                failureKey = "TaskManager.Startup.Error.CannotToggle";
                return false;
            }

            // Elevation is checked before any registry access, so a non-elevated process gets
            // AdminRequired rather than AccessDenied.
            if (entry.IsMachineWide && !ProcessElevationHelper.IsElevated())
            {
                failureKey = "TaskManager.Startup.Error.AdminRequired";
                return false;
            }

            // Byte 0 holds the flag, bytes 1 to 3 stay zero and bytes 4 to 11 hold the 8-byte
            // FILETIME. IsApproved reads only the low bit of byte 0.
            var data = new byte[12];
            data[0] = enabled ? (byte)0x02 : (byte)0x03;
            BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
            try
            {
                // Writes go to the 64-bit view, where AddRunEntries and AddFolderEntries read the
                // states, Run32 included. CreateSubKey creates the approved subkey if it is
                // missing.
                using (var root = RegistryKey.OpenBaseKey(entry.IsMachineWide ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
                using (var key = root.CreateSubKey(ApprovedKey + entry.ApprovedSubKey))
                {
                    key.SetValue(entry.ApprovedValueName, data, RegistryValueKind.Binary);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException)
            {
                failureKey = "TaskManager.Startup.Error.AccessDenied";
                return false;
            }

            entry.IsEnabled = enabled;
            failureKey = null;
            return true;
        }

        private static void AddRunEntries(List<WindowsStartupAppEntry> entries, RegistryHive hive, RegistryView view, string approvedSubKey)
        {
            var machineWide = hive == RegistryHive.LocalMachine;
            try
            {
                // StartupApproved is not redirected: Run32 states live in the 64-bit view too.
                using (var root = RegistryKey.OpenBaseKey(hive, view))
                using (var nativeRoot = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var run = root.OpenSubKey(RunKey))
                using (var approved = nativeRoot.OpenSubKey(ApprovedKey + approvedSubKey))
                {
                    if (run == null)
                        return;

                    // For the 32-bit view the location shows the WOW6432Node path, while the state
                    // is still looked up under Run32 in the 64-bit view.
                    var location = (machineWide ? "HKLM\\" : "HKCU\\") + (approvedSubKey == "Run32" ? @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run" : RunKey);
                    foreach (var name in run.GetValueNames())
                    {
                        var command = Convert.ToString(run.GetValue(name));
                        // Blank names, such as the key's default value, and values with no command
                        // are skipped.
                        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(command))
                            continue;

                        entries.Add(CreateEntry(name, command, location, StartupAppSourceKind.RegistryRun, machineWide,
                            approvedSubKey, name, IsApproved(approved, name)));
                    }
                }
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            {
                // An unreadable hive is left out.
            }
        }

        private static void AddFolderEntries(List<WindowsStartupAppEntry> entries, string folder, bool machineWide)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return;

            // Folder states are keyed by the file name with its extension, while the entry shows
            // the name without it. Example: App.lnk is shown as App, and its state is read from
            // the value App.lnk.
            using (var root = RegistryKey.OpenBaseKey(machineWide ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var approved = root.OpenSubKey(ApprovedKey + "StartupFolder"))
            {
                foreach (var file in Directory.GetFiles(folder))
                {
                    var fileName = Path.GetFileName(file);
                    if (string.Equals(fileName, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A shortcut runs its target; any other file is opened as it is.
                    var command = file;
                    // Example: a shortcut to C:\Program Files\App\app.exe with arguments /min
                    // gives "C:\Program Files\App\app.exe" /min. A shortcut that cannot be read or
                    // has no target keeps the file path as the command.
                    if (StartMenuShortcutHelper.TryReadShortcut(file, out var shortcut) && !string.IsNullOrWhiteSpace(shortcut.TargetPath))
                        command = Quote(shortcut.TargetPath) + (string.IsNullOrWhiteSpace(shortcut.Arguments) ? string.Empty : " " + shortcut.Arguments);

                    entries.Add(CreateEntry(Path.GetFileNameWithoutExtension(file), command, folder, StartupAppSourceKind.StartupFolder,
                        machineWide, "StartupFolder", fileName, IsApproved(approved, fileName)));
                }
            }
        }

        /// <summary>
        /// Tasks outside \Microsoft that run at logon, read through the Task Scheduler COM service.
        /// They are shown, not toggled.
        /// </summary>
        private static void AddScheduledTasks(List<WindowsStartupAppEntry> entries)
        {
            try
            {
                var serviceType = Type.GetTypeFromProgID("Schedule.Service");
                if (serviceType == null)
                    return;

                dynamic service = Activator.CreateInstance(serviceType);
                service.Connect();
                AddScheduledTasks(entries, service.GetFolder("\\"));
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogWarning("Scheduled startup tasks could not be read: " + ex.Message, nameof(WindowsStartupAppsCatalog));
            }
        }

        private static void AddScheduledTasks(List<WindowsStartupAppEntry> entries, dynamic folder)
        {
            // A task is kept only if at least one trigger is a logon trigger and it has an exec
            // action. Only the first exec action becomes the command.
            foreach (dynamic task in folder.GetTasks(1))
            {
                dynamic definition = task.Definition;
                var atLogon = false;
                foreach (dynamic trigger in definition.Triggers)
                    atLogon |= (int)trigger.Type == TaskTriggerLogon;

                string command = null;
                foreach (dynamic action in definition.Actions)
                {
                    if ((int)action.Type != TaskActionExec)
                        continue;

                    string arguments = action.Arguments;
                    command = Quote(Environment.ExpandEnvironmentVariables((string)action.Path ?? string.Empty))
                        + (string.IsNullOrWhiteSpace(arguments) ? string.Empty : " " + arguments);
                    break;
                }

                if (!atLogon || command == null)
                    continue;

                string path = task.Path;
                var location = string.IsNullOrWhiteSpace(path)
                    ? Loc.Get("TaskManager.Startup.ScheduledTask.Unknown")
                    : Loc.Format("TaskManager.Startup.Location.ScheduledTask", path);
                // Tasks are recorded as per-user with no approved names, and their state comes
                // from the scheduler. CanToggle is reset here because CreateEntry sets it to true.
                var entry = CreateEntry((string)task.Name, command, location, StartupAppSourceKind.ScheduledTask, false, null, null, (bool)task.Enabled);
                entry.CanToggle = false;
                entries.Add(entry);
            }

            foreach (dynamic subFolder in folder.GetFolders(0))
            {
                // Only the folder whose path is exactly \Microsoft is skipped, along with
                // everything beneath it; every other subfolder is searched recursively.
                if (!string.Equals((string)subFolder.Path, "\\Microsoft", StringComparison.OrdinalIgnoreCase))
                    AddScheduledTasks(entries, subFolder);
            }
        }

        private static WindowsStartupAppEntry CreateEntry(string name, string command, string location, StartupAppSourceKind kind,
            bool machineWide, string approvedSubKey, string approvedValueName, bool enabled)
        {
            var executable = ExtractExecutablePath(command);
            string publisher = null;
            try
            {
                // The publisher is read only when the extracted path is an existing file. A blank
                // company name becomes null, and any other name is trimmed.
                if (!string.IsNullOrEmpty(executable) && File.Exists(executable))
                    publisher = FileVersionInfo.GetVersionInfo(executable).CompanyName;
            }
            catch (Exception)
            {
                // Unreadable version resources leave the publisher unknown.
            }

            return new WindowsStartupAppEntry
            {
                Name = name,
                Publisher = string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim(),
                Command = command,
                LocationDisplay = location,
                IsEnabled = enabled,
                CanToggle = true,
                Impact = StartupAppImpactLevel.NotMeasured,
                ExecutablePath = executable,
                SourceKind = kind,
                IsMachineWide = machineWide,
                ApprovedSubKey = approvedSubKey,
                ApprovedValueName = approvedValueName
            };
        }

        private static bool IsApproved(RegistryKey approved, string valueName)
        {
            // A missing key, a missing value, a non-binary value and an empty array all count as
            // enabled. Otherwise the low bit of byte 0 decides: 0x02 means enabled and 0x03 means
            // disabled.
            return !(approved?.GetValue(valueName) is byte[] data) || data.Length == 0 || (data[0] & 1) == 0;
        }

        /// <summary>
        /// The program of a command line: the quoted part, else everything up to ".exe", else the
        /// first token; environment variables are expanded.
        /// </summary>
        internal static string ExtractExecutablePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return null;

            var text = Environment.ExpandEnvironmentVariables(command.Trim());
            if (text.StartsWith("\"", StringComparison.Ordinal))
            {
                // Example: "C:\Program Files\A\a.exe" -x gives C:\Program Files\A\a.exe. With no
                // closing quote, the quotes are trimmed from the whole text instead.
                var closingQuote = text.IndexOf('"', 1);
                return closingQuote > 1 ? text.Substring(1, closingQuote - 1) : text.Trim('"');
            }

            // Unquoted text is cut after the first .exe, matched without regard to case, so spaces
            // inside the path survive. A .exe at position 0 is not used.
            var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > 0)
                return text.Substring(0, exe + 4);

            // Without .exe, the first space ends the program: rundll32 x,y gives rundll32.
            var space = text.IndexOf(' ');
            return space > 0 ? text.Substring(0, space) : text;
        }

        private static string Quote(string path)
        {
            // Only paths with a space are wrapped, which lets ExtractExecutablePath recover them
            // from the quotes.
            return path.IndexOf(' ') >= 0 ? "\"" + path + "\"" : path;
        }
    }
}
