/*
 * Picks column counts for the performance widget grid from the number of items and says when the
 * grid should scroll.
 */
namespace SensorPulse.Helpers
{
    /// <summary>
    /// Layout helpers for Task Manager performance widget grids.
    /// </summary>
    internal static class TaskManagerPerformanceGridLayout
    {
        public static int GetUniformGridColumns(int itemCount)
        {
            if (itemCount <= 1)
            {
                return 1;
            }

            if (itemCount == 2)
            {
                return 2;
            }

            if (itemCount == 3)
            {
                return 3;
            }

            // Four items use a 2×2 layout rather than a single row of four.
            if (itemCount == 4)
            {
                return 2;
            }

            if (itemCount <= 6)
            {
                return 3;
            }

            // Seven through twelve items all use four columns; ten items give three rows.
            if (itemCount <= 8)
            {
                return 4;
            }

            if (itemCount <= 12)
            {
                return 4;
            }

            // Above twelve items the grid uses six columns, which is also where
            // PreferScrollableGrid starts returning true.
            return 6;
        }

        public static bool PreferScrollableGrid(int itemCount)
        {
            return itemCount > 12;
        }
    }
}
