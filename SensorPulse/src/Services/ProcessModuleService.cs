/*
 * Returns the file paths of the modules loaded in a process, with duplicates removed
 * case-insensitively, sorted, and capped in count; a non-positive id or any failure, such as an
 * exited process or denied access, gives an empty list.
 */
using System.Diagnostics;

namespace SensorPulse.Services;

internal static class ProcessModuleService
{
    private const int DefaultMaxModules = 250;

    public static IReadOnlyList<string> ListModulePaths(int processId, int maxModules = DefaultMaxModules)
    {
        if (processId <= 0)
        {
            return Array.Empty<string>();
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            var modules = process.Modules;
            if (modules is null || modules.Count == 0)
            {
                return Array.Empty<string>();
            }

            // A maxModules below 1 is treated as 1, so a non-empty module list always yields at
            // least one path.
            return modules
                .Cast<ProcessModule>()
                .Select(module => module.FileName)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(1, maxModules))
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
