namespace SensorPulse.Helpers
{
    /// <summary>Full-text engine behind alerts_fts, as probed by SqliteFtsHelper.</summary>
    internal enum AlertFtsEngine
    {
        None,
        Fts4,
        Fts5
    }
}
