using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Acts on a process and all its descendants, found by inverting a pid → parent pid map.
    /// </summary>
    public static class ProcessTreeHelper
    {
        /// <summary>Ends the descendants before their parents, the root last.</summary>
        public static bool TryEndProcessTree(int rootPid, IReadOnlyDictionary<int, int> parentMap, out string error)
        {
            var tree = CollectTree(rootPid, parentMap);
            tree.Reverse();
            return Apply(tree, rootPid, process =>
            {
                process.Kill();
                return true;
            }, out error);
        }

        public static bool TrySuspendProcessTree(int rootPid, IReadOnlyDictionary<int, int> parentMap, out string error)
        {
            return Apply(CollectTree(rootPid, parentMap), rootPid, ProcessSuspendHelper.TrySuspend, out error);
        }

        public static bool TryResumeProcessTree(int rootPid, IReadOnlyDictionary<int, int> parentMap, out string error)
        {
            return Apply(CollectTree(rootPid, parentMap), rootPid, ProcessSuspendHelper.TryResume, out error);
        }

        /// <summary>
        /// The root first, then its descendants level by level. Each pid is taken once, so a cycle
        /// in the map or a process listed as its own parent cannot loop.
        /// </summary>
        internal static List<int> CollectTree(int rootPid, IReadOnlyDictionary<int, int> parentMap)
        {
            var childrenByParent = new Dictionary<int, List<int>>();
            if (parentMap != null)
            {
                foreach (var pair in parentMap)
                {
                    if (pair.Key == pair.Value)
                        continue;

                    if (!childrenByParent.TryGetValue(pair.Value, out var children))
                    {
                        children = new List<int>();
                        childrenByParent[pair.Value] = children;
                    }

                    children.Add(pair.Key);
                }
            }

            var seen = new HashSet<int> { rootPid };
            var order = new List<int> { rootPid };
            for (var index = 0; index < order.Count; index++)
            {
                if (!childrenByParent.TryGetValue(order[index], out var children))
                    continue;

                foreach (var child in children)
                {
                    if (seen.Add(child))
                        order.Add(child);
                }
            }

            return order;
        }

        /// <summary>
        /// Succeeds when the root was handled (or had already exited); failures on the other
        /// processes are collected into the error text.
        /// </summary>
        private static bool Apply(List<int> pids, int rootPid, Func<Process, bool> action, out string error)
        {
            var failures = new List<string>();
            var rootHandled = false;
            foreach (var pid in pids)
            {
                try
                {
                    using (var process = Process.GetProcessById(pid))
                    {
                        if (!action(process))
                        {
                            failures.Add(pid + ": " + process.ProcessName);
                            continue;
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // The process has already exited.
                }
                catch (Exception ex)
                {
                    failures.Add(pid + ": " + ex.Message);
                    continue;
                }

                if (pid == rootPid)
                    rootHandled = true;
            }

            error = failures.Count > 0 ? string.Join("; ", failures) : null;
            return rootHandled;
        }
    }
}
