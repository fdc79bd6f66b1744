/*
 * Picks a frames-per-second figure for an overlay from up to three sources, in this order: a GPU
 * sensor reading whose name looks like a frame rate, the desktop compositor's frame counter
 * measured between calls, and the primary display's refresh rate. The first source that yields a
 * positive value is blended into one running smoothed value, and its unblended value is kept for
 * LastRawFps. State carries between calls: the compositor baseline (frame count and timestamp) and
 * a refresh rate cached for five minutes. If every source fails, the last smoothed value is
 * returned, or null before any success; Dispose clears the smoothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SensorPulse.Services;

namespace SensorPulse.Helpers;

internal sealed class OverlayFpsSampler : IDisposable
{
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetCompositionTimingInfo")]
    private static extern int DwmGetCompositionTimingInfo(IntPtr hwnd, ref DwmTimingInfo info);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DevMode devMode);

    /// <summary>
    /// Compositor frame count and Stopwatch timestamp from the previous query; the difference to
    /// the next query gives frames per second.
    /// </summary>
    private ulong _lastDwmFrame;
    private long _lastDwmQpc;
    /// <summary>
    /// Set after the first successful compositor query; until then no delta exists and the nominal
    /// refresh ratio is reported instead.
    /// </summary>
    private bool _dwmHasBaseline;
    /// <summary>
    /// NaN marks "nothing smoothed yet"; Smooth and the final fallback in Sample both test for it.
    /// </summary>
    private double _smoothedFps = double.NaN;
    private double? _lastRawFps;
    /// <summary>
    /// A failed lookup stores null, which the HasValue check treats as a miss, so only a positive
    /// rate is served from the cache.
    /// </summary>
    private double? _cachedRefreshHz;
    private DateTime _refreshCacheUtc = DateTime.MinValue;

    /// <summary>
    /// Unsmoothed value from whichever source won the most recent successful Sample call; kept when
    /// every source fails.
    /// </summary>
    public double? LastRawFps => _lastRawFps;

    /// <summary>
    /// Call once per overlay refresh: the compositor path measures the interval between successive
    /// calls, so call spacing affects its result.
    /// </summary>
    public double? Sample(IReadOnlyList<SensorSample> samples)
    {
        var sensorFps = TryPickSensorFps(samples);
        if (sensorFps.HasValue && sensorFps.Value > 0)
        {
            _lastRawFps = sensorFps.Value;
            _smoothedFps = Smooth(sensorFps.Value);
            return _smoothedFps;
        }

        if (TrySampleDwmFps(out var dwmFps))
        {
            _lastRawFps = dwmFps;
            _smoothedFps = Smooth(dwmFps);
            return _smoothedFps;
        }

        // Last resort: the display refresh rate is a ceiling rather than a measured frame rate.
        var refresh = GetPrimaryRefreshRateHz();
        if (refresh.HasValue && refresh.Value > 0)
        {
            _lastRawFps = refresh.Value;
            _smoothedFps = Smooth(refresh.Value);
            return _smoothedFps;
        }

        // All sources failed: repeat the previous smoothed value rather than dropping to zero.
        return double.IsNaN(_smoothedFps) ? null : _smoothedFps;
    }

    /// <summary>
    /// Returns the best-scoring positive value among GPU sensors whose name contains "fps", "frame
    /// rate" or "framerate"; null when there are none.
    /// </summary>
    private static double? TryPickSensorFps(IReadOnlyList<SensorSample>? samples)
    {
        if (samples == null || samples.Count == 0)
            return null;

        double? bestValue = null;
        var bestScore = int.MinValue;
        foreach (var sample in samples)
        {
            // NaN, zero and negative readings are skipped so a stalled sensor never wins.
            if (sample?.Info == null || double.IsNaN(sample.Value) || sample.Value <= 0)
                continue;

            var nameText = sample.Info.Name ?? string.Empty;
            if (nameText.IndexOf("fps", StringComparison.OrdinalIgnoreCase) < 0
                && nameText.IndexOf("frame rate", StringComparison.OrdinalIgnoreCase) < 0
                && nameText.IndexOf("framerate", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            if (!OverlayMetricsPicker.IsGpuHardwareTypePublic(sample.Info.HardwareType))
                continue;

            // Example: "D3D Present FPS" scores 20+10+5 = 35 and beats plain "FPS" at 20; a name
            // matching only "frame rate" scores 0 but still qualifies.
            var score = 0;
            if (nameText.IndexOf("fps", StringComparison.OrdinalIgnoreCase) >= 0)
                score += 20;
            if (nameText.IndexOf("present", StringComparison.OrdinalIgnoreCase) >= 0)
                score += 10;
            if (nameText.IndexOf("d3d", StringComparison.OrdinalIgnoreCase) >= 0)
                score += 5;

            // On equal scores the higher reading wins; bestValue is still null only at the first
            // qualifying sample, when score always exceeds int.MinValue anyway.
            if (score > bestScore || (score == bestScore && sample.Value > (bestValue ?? 0)))
            {
                bestScore = score;
                bestValue = sample.Value;
            }
        }

        return bestValue;
    }

    private bool TrySampleDwmFps(out double fps)
    {
        fps = double.NaN;
        // The native call needs cbSize set to the struct size before it fills the rest.
        var info = new DwmTimingInfo { cbSize = (uint)Marshal.SizeOf(typeof(DwmTimingInfo)) };
        // A zero window handle asks for the timing of the desktop composition as a whole; any
        // non-zero HRESULT counts as failure.
        var hr = DwmGetCompositionTimingInfo(IntPtr.Zero, ref info);
        if (hr != 0)
            return false;

        var now = Stopwatch.GetTimestamp();
        // The frame count must have advanced; an unchanged or lower count falls through and resets
        // the baseline.
        if (_dwmHasBaseline && info.cFrame > _lastDwmFrame && _lastDwmQpc > 0)
        {
            var elapsedSeconds = (double)(now - _lastDwmQpc) / Stopwatch.Frequency;
            // When less than 0.25 s has passed, control falls through: the baseline moves to now
            // and the nominal refresh ratio is returned.
            if (elapsedSeconds >= 0.25)
            {
                // Example: 30 new frames over 0.5 s gives 60 fps.
                fps = (info.cFrame - _lastDwmFrame) / elapsedSeconds;
                _lastDwmFrame = info.cFrame;
                _lastDwmQpc = now;
                return fps > 0;
            }
        }

        _lastDwmFrame = info.cFrame;
        _lastDwmQpc = now;
        _dwmHasBaseline = true;

        // Nominal refresh as a ratio, e.g. 60000/1001 gives about 59.94; a zero denominator yields
        // no value.
        if (info.rateRefresh.uiDenominator > 0)
        {
            fps = info.rateRefresh.uiNumerator / (double)info.rateRefresh.uiDenominator;
            return fps > 0;
        }

        return false;
    }

    private double? GetPrimaryRefreshRateHz()
    {
        // Serves the cached rate for up to five minutes so the display query does not run on every
        // sample.
        if (_cachedRefreshHz.HasValue && (DateTime.UtcNow - _refreshCacheUtc) < TimeSpan.FromMinutes(5))
            return _cachedRefreshHz;

        var mode = new DevMode { dmSize = (short)Marshal.SizeOf(typeof(DevMode)) };
        // Asks for the current mode of the default display; a failed call or a frequency of 0 or 1
        // is treated as no usable rate.
        if (!EnumDisplaySettings(null, EnumCurrentSettings, ref mode) || mode.dmDisplayFrequency <= 1)
        {
            _cachedRefreshHz = null;
            _refreshCacheUtc = DateTime.UtcNow;
            return null;
        }

        _cachedRefreshHz = mode.dmDisplayFrequency;
        _refreshCacheUtc = DateTime.UtcNow;
        return _cachedRefreshHz;
    }

    /// <summary>
    /// Exponential blend weighting the new value 0.65; e.g. previous 60, new 100 gives 60*0.35 +
    /// 100*0.65 = 86.
    /// </summary>
    private double Smooth(double value)
    {
        if (double.IsNaN(_smoothedFps) || _smoothedFps <= 0)
            return value;

        return _smoothedFps * 0.35 + value * 0.65;
    }

    /// <summary>
    /// Resets smoothing and the raw value so the next compositor query starts a fresh baseline.
    /// </summary>
    public void Dispose()
    {
        _dwmHasBaseline = false;
        _smoothedFps = double.NaN;
        _lastRawFps = null;
    }

    private const int EnumCurrentSettings = -1;

    /// <summary>
    /// Numerator/denominator pair as returned inside the compositor timing struct.
    /// </summary>
    private struct UnsignedRatio
    {
        public uint uiNumerator;
        public uint uiDenominator;
    }

    /// <summary>
    /// Field order and widths must match the native timing struct, because its size is passed in
    /// cbSize and the call writes into it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct DwmTimingInfo
    {
        public uint cbSize;
        public UnsignedRatio rateRefresh;
        public ulong qpcRefreshPeriod;
        public UnsignedRatio rateCompose;
        public ulong qpcVBlank;
        public ulong cRefresh;
        public uint cDXRefresh;
        public ulong qpcCompose;
        public ulong cFrame;
        public uint cDXPresent;
        public ulong cRefreshFrame;
        public ulong cFrameSubmitted;
        public uint cDXPresentSubmitted;
        public ulong cFrameConfirmed;
        public uint cDXPresentConfirmed;
        public ulong cRefreshConfirmed;
        public uint cDXRefreshConfirmed;
        public ulong cFramesLate;
        public uint cFramesOutstanding;
        public ulong cFrameDisplayed;
        public ulong qpcFrameDisplayed;
        public ulong cRefreshFrameDisplayed;
        public ulong cFrameComplete;
        public ulong qpcFrameComplete;
        public ulong cFramePending;
        public ulong qpcFramePending;
        public ulong cFramesDisplayed;
        public ulong cFramesComplete;
        public ulong cFramesPending;
        public ulong cFramesAvailable;
        public ulong cFramesDropped;
        public ulong cFramesMissed;
        public ulong cRefreshNextDisplayed;
        public ulong cRefreshNextPresented;
        public ulong cRefreshesDisplayed;
        public ulong cRefreshesPresented;
        public ulong cRefreshStarted;
        public ulong cPixelsReceived;
        public ulong cPixelsDrawn;
        public ulong cBuffersEmpty;
    }

    /// <summary>
    /// Sequential layout with fixed-length name buffers so dmSize matches what the display-settings
    /// call expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct DevMode
    {
        private const int CchDeviceName = 32;
        private const int CchFormName = 32;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchDeviceName)]
        public string dmDeviceName;

        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchFormName)]
        public string dmFormName;

        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }
}
