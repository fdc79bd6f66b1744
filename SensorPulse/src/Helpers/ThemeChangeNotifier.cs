using System;

namespace SensorPulse.Helpers
{
    /// <summary>Tells charts, editors and windows that the theme resources were swapped.</summary>
    public static class ThemeChangeNotifier
    {
        public static event EventHandler Changed;

        public static void Raise()
        {
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }
}
