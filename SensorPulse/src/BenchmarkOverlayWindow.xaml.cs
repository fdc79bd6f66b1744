/*
 * Hosts a GPU stress rendering control in a maximized window and manages its lifetime. The control
 * is created lazily by TryEnsureGlControl, either when the window loads or earlier if a caller
 * asks for it. A construction failure is remembered, so later calls return false without retrying.
 * ShowOverlay and HideOverlay toggle visibility, and hiding also stops any running stress load.
 * Closing stops the control, detaches it from the host and disposes it.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using SensorPulse.Controls;
using SensorPulse.Helpers;

namespace SensorPulse
{
    /// <summary>Window hosting GpuStressGlControl, shown maximized.</summary>
    public partial class BenchmarkOverlayWindow : Window
    {
        /// <summary>
        /// Null until TryEnsureGlControl succeeds and null again after the window closes, so anyone
        /// reading GlControl must handle null.
        /// </summary>
        private GpuStressGlControl _glControl;
        /// <summary>
        /// Set on the first construction failure and never reset, so the window does not retry for
        /// the rest of its life.
        /// </summary>
        private bool _glInitFailed;

        public BenchmarkOverlayWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        public GpuStressGlControl GlControl
        {
            get { return _glControl; }
        }

        /// <summary>Creates the GL control on demand.</summary>
        public bool TryEnsureGlControl()
        {
            if (_glInitFailed)
            {
                return false;
            }

            if (_glControl != null)
            {
                return true;
            }

            try
            {
                _glControl = new GpuStressGlControl();
                GlHost.Child = _glControl;
                return true;
            }
            catch (Exception ex)
            {
                _glInitFailed = true;
                ApplicationLogger.LogError(ex, "Failed to initialize GPU stress OpenGL control.", "BenchmarkOverlayWindow");
                return false;
            }
        }

        public void ShowOverlay()
        {
            WindowState = WindowState.Maximized;
            if (!IsVisible)
            {
                Show();
            }
            else
            {
                Activate();
            }
        }

        public void HideOverlay()
        {
            try
            {
                if (_glControl != null)
                {
                    _glControl.StopStress();
                }
            }
            catch
            {
            }

            Hide();
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                if (_glControl != null)
                {
                    _glControl.StopStress();
                }
                if (GlHost != null)
                {
                    // Detached from the host before disposal so the host no longer holds a control
                    // that is being disposed.
                    GlHost.Child = null;
                }
                if (_glControl != null)
                {
                    _glControl.Dispose();
                }
            }
            catch
            {
            }
            _glControl = null;
            base.OnClosed(e);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            TryEnsureGlControl();
        }
    }
}
