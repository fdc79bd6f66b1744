/*
 * Turns a flat list of process rows into a parent/child tree and flattens it back into display
 * order. BuildStructure links each row to its parent by process id, sorts every sibling list by
 * CPU use and then name, and records which ids have children. FlattenVisible walks from the roots
 * depth-first, setting each row's depth, expander and expanded state and leaving out rows under
 * collapsed nodes. Rows no root leads to, such as those whose parents form a cycle, are appended
 * flat at the end, and the structure holds the row objects themselves, so SetTreePresentation
 * changes them in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SensorPulse.Models;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Result of BuildStructure. ChildrenByParent and RowsWithChildren are keyed by parent process
    /// id, and BuildStructure fills RowsWithChildren with exactly the dictionary's keys.
    /// </summary>
    internal sealed class ProcessTreeStructure
    {
        public List<TaskManagerProcessRow> AllRows { get; } = new List<TaskManagerProcessRow>();
        public Dictionary<int, List<TaskManagerProcessRow>> ChildrenByParent { get; } = new Dictionary<int, List<TaskManagerProcessRow>>();
        public List<TaskManagerProcessRow> Roots { get; } = new List<TaskManagerProcessRow>();
        public HashSet<int> RowsWithChildren { get; } = new HashSet<int>();
    }

    internal static class ProcessTreeDisplayHelper
    {
        private const double IndentPixels = 18d;
        private const double LeafAlignPixels = 24d;
        /// <summary>
        /// One delegate instance, reused by every Sort call in this class.
        /// </summary>
        private static readonly Comparison<TaskManagerProcessRow> RowComparer = CompareRows;

        public static ProcessTreeStructure BuildStructure(IReadOnlyList<TaskManagerProcessRow> rows)
        {
            var structure = new ProcessTreeStructure();
            if (rows == null || rows.Count == 0)
                return structure;

            structure.AllRows.Capacity = rows.Count;
            for (var i = 0; i < rows.Count; i++)
                structure.AllRows.Add(rows[i]);

            // If two rows share a process id, the later one wins in this lookup, but both rows
            // still go into AllRows and are placed as children or roots.
            var rowsById = new Dictionary<int, TaskManagerProcessRow>(rows.Count);
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                rowsById[row.ProcessId] = row;
            }

            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var parentId = row.ParentProcessId;
                // A row becomes a root when its parent id is zero or negative, or when that parent
                // is not in this row set. Rows whose parents form a cycle never become roots.
                if (parentId <= 0 || !rowsById.ContainsKey(parentId))
                {
                    structure.Roots.Add(row);
                    continue;
                }

                List<TaskManagerProcessRow> children;
                if (!structure.ChildrenByParent.TryGetValue(parentId, out children))
                {
                    children = new List<TaskManagerProcessRow>();
                    structure.ChildrenByParent[parentId] = children;
                }

                children.Add(row);
            }

            // Sorting happens after all rows are linked, so the order of the input does not decide
            // the display order.
            structure.Roots.Sort(RowComparer);
            foreach (var children in structure.ChildrenByParent.Values)
                children.Sort(RowComparer);

            foreach (var parentId in structure.ChildrenByParent.Keys)
                structure.RowsWithChildren.Add(parentId);

            return structure;
        }

        /// <summary>
        /// Re-sorts the roots and sibling lists in place after CPU values change, without
        /// relinking; parent links and RowsWithChildren stay as they were built.
        /// </summary>
        public static void ResortStructure(ProcessTreeStructure structure)
        {
            if (structure == null)
                return;

            structure.Roots.Sort(RowComparer);
            foreach (var children in structure.ChildrenByParent.Values)
                children.Sort(RowComparer);
        }

        /// <summary>
        /// A null collapsed set means every node is expanded. The output holds each root and its
        /// visible descendants depth-first, followed by unreached rows at depth 0 with no expander.
        /// </summary>
        public static List<TaskManagerProcessRow> FlattenVisible(
            ProcessTreeStructure structure,
            ISet<int> collapsedProcessIds)
        {
            collapsedProcessIds = collapsedProcessIds ?? new HashSet<int>();
            var result = new List<TaskManagerProcessRow>();
            if (structure == null)
                return result;

            // Collects every id the walk reaches, including rows hidden under collapsed nodes, so
            // the second loop picks up only rows that no root leads to.
            var included = new HashSet<int>();
            for (var i = 0; i < structure.Roots.Count; i++)
                WalkVisible(structure.Roots[i], 0, structure, collapsedProcessIds, result, included);

            for (var i = 0; i < structure.AllRows.Count; i++)
            {
                var row = structure.AllRows[i];
                if (included.Contains(row.ProcessId))
                    continue;

                row.SetTreePresentation(false, 0, true);
                result.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the structure from the given rows on each call and flattens it. A null or empty
        /// input returns an empty list.
        /// </summary>
        public static List<TaskManagerProcessRow> OrderTree(
            IEnumerable<TaskManagerProcessRow> filtered,
            ISet<int> collapsedProcessIds = null)
        {
            var list = filtered != null ? filtered.ToList() : new List<TaskManagerProcessRow>();
            if (list.Count == 0)
                return list;

            var structure = BuildStructure(list);
            return FlattenVisible(structure, collapsedProcessIds);
        }

        /// <summary>
        /// Appends only the visible subtree under one parent, starting at parentDepth + 1, and
        /// skips the unreached-row pass. Does nothing when the parent has no children.
        /// collapsedProcessIds must not be null here, because WalkVisible calls Contains on it
        /// directly.
        /// </summary>
        public static void AppendVisibleDescendants(
            ProcessTreeStructure structure,
            int parentProcessId,
            int parentDepth,
            ISet<int> collapsedProcessIds,
            IList<TaskManagerProcessRow> target)
        {
            List<TaskManagerProcessRow> children;
            if (structure == null || !structure.ChildrenByParent.TryGetValue(parentProcessId, out children))
                return;

            for (var i = 0; i < children.Count; i++)
                WalkVisible(children[i], parentDepth + 1, structure, collapsedProcessIds, target, null);
        }

        /// <summary>
        /// The left margin is 18 px per depth level, plus 24 px for rows without children. Example:
        /// at depth 2, a parent gets 36 px and a leaf gets 60 px.
        /// </summary>
        internal static Thickness BuildNameCellMargin(int treeDepth, bool hasTreeChildren)
        {
            return new Thickness(
                treeDepth * IndentPixels + (hasTreeChildren ? 0d : LeafAlignPixels),
                0d,
                0d,
                0d);
        }

        private static void WalkVisible(
            TaskManagerProcessRow node,
            int depth,
            ProcessTreeStructure structure,
            ISet<int> collapsedProcessIds,
            IList<TaskManagerProcessRow> result,
            ISet<int> included)
        {
            // Every reached row gets its presentation set, even when it lands in a hidden scratch
            // list.
            var hasChildren = structure.RowsWithChildren.Contains(node.ProcessId);
            var isExpanded = !collapsedProcessIds.Contains(node.ProcessId);
            node.SetTreePresentation(hasChildren, depth, isExpanded);
            result.Add(node);
            if (included != null)
                included.Add(node.ProcessId);

            if (!hasChildren)
                return;

            List<TaskManagerProcessRow> children;
            if (!structure.ChildrenByParent.TryGetValue(node.ProcessId, out children))
                return;

            // Under a collapsed node the rows go to a scratch list: they count as reached, so
            // FlattenVisible does not append them flat at the end, but they are not shown.
            var target = isExpanded ? result : new List<TaskManagerProcessRow>();
            for (var i = 0; i < children.Count; i++)
                WalkVisible(children[i], depth + 1, structure, collapsedProcessIds, target, included);
        }

        /// <summary>
        /// Higher CpuPercent comes first, so 12.5 sorts before 3.0. Ties are ordered by name,
        /// case-insensitive, in the current culture. List.Sort is unstable, so rows equal on both
        /// keys may swap places between sorts.
        /// </summary>
        private static int CompareRows(TaskManagerProcessRow left, TaskManagerProcessRow right)
        {
            var cpuCompare = right.CpuPercent.CompareTo(left.CpuPercent);
            if (cpuCompare != 0)
                return cpuCompare;

            return string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
