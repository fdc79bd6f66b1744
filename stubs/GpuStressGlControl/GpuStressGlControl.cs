// Stand-in for SensorPulse's own OpenGL control that draws the GPU 3D stress load. The OpenGL
// renderer is not rebuilt (the served OpenTK package carries no GL control): this control renders
// nothing, never reports ready and counts no frames, so the GPU 3D benchmark reports
// "Benchmark.Gpu3D.NoControl" instead of running.
using System.Windows.Forms;

namespace SensorPulse.Controls
{
    public class GpuStressGlControl : Control
    {
        public enum GpuPreviewMode
        {
            Off,
            Idle,
            Stress
        }

        public GpuPreviewMode PreviewMode { get; private set; }

        /// <summary>Frames drawn per second while the stress scene runs; always 0 here.</summary>
        public double FramesPerSecond => 0;

        /// <summary>False: there is no GL context to create.</summary>
        public bool TryEnsureReady() => false;

        public void SetPreviewMode(GpuPreviewMode mode, bool liteMode)
        {
            PreviewMode = mode;
        }

        public void RefreshSurface()
        {
            Invalidate();
        }

        public void StopPreview()
        {
            PreviewMode = GpuPreviewMode.Off;
        }

        public void StopStress()
        {
            if (PreviewMode == GpuPreviewMode.Stress)
                PreviewMode = GpuPreviewMode.Off;
        }
    }
}
