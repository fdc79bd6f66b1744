namespace SensorPulse.Services
{
    /// <summary>The fields of a crash report before it is serialized, formatted or sent.</summary>
    public sealed class ExceptionReportDraft
    {
        public string Message { get; set; }
        public string ExceptionType { get; set; }
        public string StackTrace { get; set; }
        public string AppVersion { get; set; }
        public string OsVersion { get; set; }
        public string LicenseState { get; set; }
        public string UserComment { get; set; }
        public string LogTail { get; set; }
        public string Source { get; set; }
    }
}
