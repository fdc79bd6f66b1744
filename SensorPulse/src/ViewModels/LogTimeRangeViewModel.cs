/*
 * Holds a from/to range as a local date plus hour and minute fields, and hands it back as UTC. The
 * constructor fills the fields from two instants, and the setters clamp hours to 0–23 and minutes
 * to 0–59. TryGetRangeUtc rebuilds both local instants, refuses a missing date or an end not after
 * the start with a localized message, and converts the accepted range to UTC.
 */
using System;
using System.Linq;
using SensorPulse.Helpers;

namespace SensorPulse.ViewModels
{
    /// <summary>
    /// The custom time range of the Windows-log filter: dates, hours and minutes in local time,
    /// handed back in UTC.
    /// </summary>
    public sealed class LogTimeRangeViewModel : ObservableObject
    {
        private DateTime? _fromDate;
        private DateTime? _toDate;
        private int _fromHour;
        private int _fromMinute;
        private int _toHour;
        private int _toMinute;

        /// <summary>
        /// Each instant is cut down to date, hour and minute, so seconds are lost: a range of
        /// 10:15:40 to 10:15:59 comes back from TryGetRangeUtc as 10:15 to 10:15 and is refused as
        /// end before start.
        /// </summary>
        public LogTimeRangeViewModel(DateTime fromUtc, DateTime toUtc)
        {
            var from = ToLocal(fromUtc);
            var to = ToLocal(toUtc);
            _fromDate = from.Date;
            _fromHour = from.Hour;
            _fromMinute = from.Minute;
            _toDate = to.Date;
            _toHour = to.Hour;
            _toMinute = to.Minute;
        }

        /// <summary>
        /// The selectable values: 0 to 23 for hours and 0 to 59 for minutes, the same ranges the
        /// setters clamp to.
        /// </summary>
        public int[] HourOptions { get; } = Enumerable.Range(0, 24).ToArray();
        public int[] MinuteOptions { get; } = Enumerable.Range(0, 60).ToArray();

        public DateTime? FromDate
        {
            get => _fromDate;
            set => SetProperty(ref _fromDate, value);
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set => SetProperty(ref _toDate, value);
        }

        public int FromHour
        {
            get => _fromHour;
            // Out-of-range input is clamped rather than rejected: 25 becomes 23 and -3 becomes 0.
            // The same holds for the other three time setters.
            set => SetProperty(ref _fromHour, Math.Max(0, Math.Min(23, value)));
        }

        public int FromMinute
        {
            get => _fromMinute;
            set => SetProperty(ref _fromMinute, Math.Max(0, Math.Min(59, value)));
        }

        public int ToHour
        {
            get => _toHour;
            set => SetProperty(ref _toHour, Math.Max(0, Math.Min(23, value)));
        }

        public int ToMinute
        {
            get => _toMinute;
            set => SetProperty(ref _toMinute, Math.Max(0, Math.Min(59, value)));
        }

        public bool TryGetRangeUtc(out DateTime fromUtc, out DateTime toUtc, out string error)
        {
            fromUtc = default;
            toUtc = default;
            if (!FromDate.HasValue || !ToDate.HasValue)
            {
                error = Loc.Get("Logs.Windows.Time.Custom.Error.MissingDate");
                return false;
            }

            // The date is taken at midnight before the hours and minutes are added. The kind is
            // set to Local so that ToUniversalTime reads the composed value as local wall-clock
            // time, whatever kind the picked date carried.
            var fromLocal = DateTime.SpecifyKind(FromDate.Value.Date.AddHours(FromHour).AddMinutes(FromMinute), DateTimeKind.Local);
            var toLocal = DateTime.SpecifyKind(ToDate.Value.Date.AddHours(ToHour).AddMinutes(ToMinute), DateTimeKind.Local);
            // Equal instants are refused too, so an accepted range spans at least one minute.
            if (toLocal <= fromLocal)
            {
                error = Loc.Get("Logs.Windows.Time.Custom.Error.EndBeforeStart");
                return false;
            }

            fromUtc = fromLocal.ToUniversalTime();
            toUtc = toLocal.ToUniversalTime();
            error = null;
            return true;
        }

        /// <summary>
        /// Local values pass through unchanged. Utc and Unspecified values are both read as UTC
        /// before conversion, so an Unspecified 08:00 is shown as 08:00 UTC converted to local
        /// time.
        /// </summary>
        private static DateTime ToLocal(DateTime value) =>
            value.Kind == DateTimeKind.Local ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
    }
}
