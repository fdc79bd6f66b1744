/*
 * Carries the outcome of a local AI insight request: an availability flag, a status line, the
 * analysis text and a list of recommendations. Both factory methods build a result with
 * IsAvailable left false and differ only in where the status text comes from.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using SensorPulse.Helpers;
using SensorPulse.Models;
using SensorPulse.ViewModels;

namespace SensorPulse.Services
{
    /// <summary>
    /// Result of an optional local AI insight request.
    /// </summary>
    internal sealed class OllamaInsightResult
    {
        public bool IsAvailable { get; set; }
        public string StatusText { get; set; }
        public string Analysis { get; set; }
        /// <summary>
        /// Starts as an empty array, so a default result can be enumerated without a null check.
        /// </summary>
        public IReadOnlyList<string> Recommendations { get; set; } = Array.Empty<string>();

        public static OllamaInsightResult Disabled()
        {
            return new OllamaInsightResult
            {
                StatusText = Loc.Get("History.Detail.Ai.Disabled")
            };
        }

        public static OllamaInsightResult Unavailable(string status)
        {
            return new OllamaInsightResult
            {
                StatusText = status
            };
        }
    }
}
