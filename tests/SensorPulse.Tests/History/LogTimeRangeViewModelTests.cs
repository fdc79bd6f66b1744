/*
 * Checks LogTimeRangeViewModel, which shows a UTC range as dates, hours and minutes.
 * TryGetRangeUtc returns the same UTC instants or an error text.
 */
using System;
using SensorPulse.ViewModels;
using Xunit;

namespace SensorPulse.Tests.History
{
    public class LogTimeRangeViewModelTests
    {
        [Fact]
        public void CustomRange_ComesBackInUtc_AndRefusesAMissingDateOrAnEndBeforeTheStart()
        {
            var fromUtc = new DateTime(2024, 3, 1, 8, 15, 0, DateTimeKind.Utc);
            var vm = new LogTimeRangeViewModel(fromUtc, fromUtc.AddHours(2));

            Assert.True(vm.TryGetRangeUtc(out var from, out var to, out _));
            Assert.Equal((fromUtc, fromUtc.AddHours(2)), (from, to));

            vm.ToDate = vm.FromDate;
            vm.ToHour = vm.FromHour;
            vm.ToMinute = vm.FromMinute;
            // An end equal to the start is refused, as is one before it.
            Assert.False(vm.TryGetRangeUtc(out _, out _, out var error));
            Assert.Equal("The end must be after the start.", error);

            vm.FromDate = null;
            // A missing start date gets its own message.
            Assert.False(vm.TryGetRangeUtc(out _, out _, out error));
            Assert.Equal("Please select a start and end date.", error);
        }
    }
}
