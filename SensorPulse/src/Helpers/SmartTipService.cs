/*
 * Turns an AnalysisContext filled by the caller into an ordered list of SmartTip. Health items at
 * Warning or Critical come first, one warning tip each. Then come the not-elevated hint, the
 * engine-only hint and the database hint, each when its condition holds. The local API hint is
 * added only when nothing else was. The Action delegates in the context become RelayCommand
 * buttons through CreateTip, and a null delegate leaves its tip without a label or a command.
 */
using System;
using System.Collections.Generic;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Builds the dashboard's smart tips from the state after a full scan: hardware health
    /// warnings first, then configuration hints with a one-click action where one exists.
    /// </summary>
    public static class SmartTipService
    {
        /// <summary>Engine coverage from which engine-only mode is suggested.</summary>
        private const int EngineOnlyCoveragePercent = 90;

        /// <summary>
        /// Any Action may be null; its tip then appears without a button.
        /// </summary>
        public sealed class AnalysisContext
        {
            /// <summary>
            /// Compared against EngineOnlyCoveragePercent in Analyze.
            /// </summary>
            public int EngineCoveragePercent { get; set; }
            public bool EngineOnlyMode { get; set; }
            public bool SaveReadingsToDatabase { get; set; }
            public int FavoriteSensorCount { get; set; }
            /// <summary>
            /// Null means no health tips at all.
            /// </summary>
            public IReadOnlyList<HardwareHealthItem> HealthItems { get; set; }
            public Action ApplyQuietProfile { get; set; }
            public Action EnableEngineOnly { get; set; }
            public Action EnableDatabaseSave { get; set; }
        }

        public static IEnumerable<SmartTip> Analyze(AnalysisContext context)
        {
            var tips = new List<SmartTip>();
            // A null context gives an empty list, without even the fallback API hint.
            if (context == null)
                return tips;

            if (context.HealthItems != null)
            {
                foreach (var item in context.HealthItems)
                {
                    // Null items and any severity other than Warning or Critical are skipped.
                    if (item == null || (item.Severity != SensorSeverity.Warning && item.Severity != SensorSeverity.Critical))
                        continue;

                    // A blank Detail gives the headline alone; otherwise "Headline – Detail".
                    var message = string.IsNullOrWhiteSpace(item.Detail)
                        ? item.Headline
                        : item.Headline + " – " + item.Detail;
                    // A weak battery is the one health finding a profile helps with: Quiet lowers
                    // the background load.
                    var quiet = item.Category == HardwareSensorHealthHelper.HealthCategory.BatteryCharge
                        ? context.ApplyQuietProfile
                        : null;
                    // The id reads like "Health.BatteryCharge.<DeviceName>", so two items with the
                    // same category and device name get the same id. The Quiet label is passed
                    // only when there is an action to run.
                    tips.Add(CreateTip("Health." + item.Category + "." + item.DeviceName, message,
                        quiet != null ? Loc.Get("Profile.Quiet.Name") : null, quiet, isWarning: true));
                }
            }

            // Checked again on every call rather than taken from the context, and added whether or
            // not health tips exist.
            if (!ProcessElevationHelper.IsElevated())
                tips.Add(CreateTip("AdminMissingSensors", Loc.Get("SmartTip.AdminMissingSensors"), null, null, false));

            // Coverage 92 with engine-only off gives the tip, with 92 filled into its text; 89
            // gives none, and neither does 92 when engine-only is already on.
            if (context.EngineCoveragePercent >= EngineOnlyCoveragePercent && !context.EngineOnlyMode)
            {
                tips.Add(CreateTip("EngineOnlyRecommended",
                    Loc.Format("SmartTip.EngineOnlyRecommended", context.EngineCoveragePercent),
                    Loc.Get("SmartTip.Action.EnableEngineOnly"), context.EnableEngineOnly, false));
            }

            // Suggested only when favourites exist and readings are not yet saved.
            if (context.FavoriteSensorCount > 0 && !context.SaveReadingsToDatabase)
            {
                tips.Add(CreateTip("EnableDatabaseForHistory", Loc.Get("SmartTip.EnableDatabaseForHistory"),
                    Loc.Get("SmartTip.Action.EnableDatabase"), context.EnableDatabaseSave, false));
            }

            // The API hint is the lowest-priority tip and only fills an otherwise empty list.
            if (tips.Count == 0)
                tips.Add(CreateTip("LocalApiHint", Loc.Get("SmartTip.LocalApiHint"), null, null, false));

            // The list is built in full before it is returned, not produced lazily.
            return tips;
        }

        /// <summary>
        /// When action is null the label is dropped too, so a button text never shows without a
        /// command. isWarning is true only for the health tips.
        /// </summary>
        private static SmartTip CreateTip(string id, string message, string actionLabel, Action action, bool isWarning)
        {
            return new SmartTip
            {
                Id = id,
                Message = message,
                ActionLabel = action != null ? actionLabel : null,
                ActionCommand = action != null ? new RelayCommand(_ => action()) : null,
                IsWarning = isWarning,
            };
        }
    }
}
