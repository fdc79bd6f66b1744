/*
 * Tests ending a process tree from a given parent map using real sleep processes, and the display
 * helpers that nest rows, order siblings and hide collapsed subtrees.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SensorPulse.Helpers;
using SensorPulse.Models;
using Xunit;

namespace SensorPulse.Tests.TaskManager
{
    public class ProcessTreeTests
    {
        [Fact]
        public void TryEndProcessTree_EndsTheRootAndItsDescendantsFromTheParentMap()
        {
            // Real processes are started so the kill can be observed; their true parents do not
            // matter, since only parentMap defines the tree.
            using (var root = Process.Start("sleep", "60"))
            using (var child = Process.Start("sleep", "60"))
            using (var bystander = Process.Start("sleep", "60"))
            {
                // A cycle (root and child name each other) and a self-parent must not loop.
                var parentMap = new Dictionary<int, int>
                {
                    [root.Id] = child.Id,
                    [child.Id] = root.Id,
                    [bystander.Id] = bystander.Id
                };

                // error is passed as the assertion message, so a failure shows why the kill
                // failed.
                Assert.True(ProcessTreeHelper.TryEndProcessTree(root.Id, parentMap, out var error), error);
                Assert.Null(error);
                Assert.True(root.WaitForExit(5000) && child.WaitForExit(5000));
                // The bystander is its own parent and outside root's tree, so it must survive; it
                // is killed by hand afterwards.
                Assert.False(bystander.HasExited);
                bystander.Kill();
            }
        }

        [Fact]
        public void TreeDisplay_NestsRowsUnderTheirParentsAndHidesCollapsedSubtrees()
        {
            var rows = new[]
            {
                Row(10, 0, "init", 1),
                Row(20, 10, "shell", 5),
                Row(30, 20, "tool", 2),
                Row(40, 10, "daemon", 9),
                Row(50, 999, "orphan", 0)
            };

            var structure = ProcessTreeDisplayHelper.BuildStructure(rows);
            var expanded = ProcessTreeDisplayHelper.FlattenVisible(structure, null);
            // 40 comes before its sibling 20 although it is listed after it, so siblings are
            // reordered; 50's parent 999 is missing, so it sits at the top level.
            Assert.Equal(new[] { 10, 40, 20, 30, 50 }, expanded.Select(r => r.ProcessId));
            Assert.Equal(new[] { 0, 1, 1, 2, 0 }, expanded.Select(r => r.TreeDepth));
            // BuildStructure marks the row objects themselves, so the input array shows the flags.
            Assert.True(rows[1].HasTreeChildren);

            var collapsed = ProcessTreeDisplayHelper.FlattenVisible(structure, new HashSet<int> { 20 });
            // Collapsing 20 hides its child 30 but keeps 20 itself in the list.
            Assert.Equal(new[] { 10, 40, 20, 50 }, collapsed.Select(r => r.ProcessId));
            Assert.False(rows[1].IsTreeExpanded);
        }

        private static TaskManagerProcessRow Row(int pid, int parent, string name, double cpu)
        {
            return new TaskManagerProcessRow { ProcessId = pid, ParentProcessId = parent, Name = name, CpuPercent = cpu };
        }
    }
}
