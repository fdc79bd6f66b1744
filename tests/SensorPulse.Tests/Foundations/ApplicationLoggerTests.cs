using System;
using System.IO;
using System.Linq;
using SensorPulse.Helpers;
using Xunit;

namespace SensorPulse.Tests.Foundations
{
    public class ApplicationLoggerTests
    {
        [Fact]
        public void Entries_AreWrittenToTheDailyLogFile()
        {
            var marker = Guid.NewGuid().ToString("N");
            ApplicationLogger.LogInfo("info " + marker, "LoggerTest");
            ApplicationLogger.LogError(new InvalidOperationException("boom"), "error " + marker, "LoggerTest");
            ApplicationLogger.FlushPendingEntries();

            var text = string.Concat(Directory.GetFiles(ApplicationLogger.LogFolder, "SensorPulse-*.log").Select(File.ReadAllText));
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}Z \[INFO\] \[LoggerTest\] info " + marker, text);
            Assert.Contains("[ERROR] [LoggerTest] error " + marker, text);
            Assert.Contains("InvalidOperationException: boom", text);
        }
    }
}
