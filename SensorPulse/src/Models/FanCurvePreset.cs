namespace SensorPulse.Models
{
    /// <summary>Fan-curve preset chosen per fan ("Fan.Curve.*"); stored by name.</summary>
    public enum FanCurvePreset
    {
        Manual,
        Silent,
        Balanced,
        Performance,
    }
}
