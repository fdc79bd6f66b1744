using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// The keep-alive worker. On every tick it resets the Windows idle timers so the PC neither
    /// locks nor sleeps (PreventLock) and, with the Mouse or Shift method or while Microsoft Teams
    /// runs with KeepTeams on, sends a subtle input signal. Outside Windows the calls fail and are
    /// ignored; the status still follows the settings.
    /// </summary>
    internal sealed class AktivhalterService : IDisposable
    {
        private const uint EsSystemRequired = 0x00000001;
        private const uint EsDisplayRequired = 0x00000002;
        private const uint InputMouse = 0;
        private const uint InputKeyboard = 1;
        private const uint MouseEventMove = 0x0001;
        private const uint KeyEventKeyUp = 0x0002;
        private const ushort VirtualKeyShift = 0x10;
        private static readonly string[] TeamsProcessNames = { "ms-teams", "Teams" };

        private readonly Action _statusChanged;
        private readonly object _sync = new object();
        private Timer _timer;
        private AktivhalterStore.Settings _settings = new AktivhalterStore.Settings();
        private bool _teamsDetected;
        private bool _disposed;

        public AktivhalterService(Action statusChanged)
        {
            _statusChanged = statusChanged;
            StatusText = Loc.Get("Aktivhalter.Status.Off");
        }

        public string StatusText { get; private set; }

        /// <summary>Starts, retimes or stops the worker for the given settings.</summary>
        public void Apply(AktivhalterStore.Settings settings)
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                _settings = settings ?? new AktivhalterStore.Settings();
                if (_settings.Enabled)
                {
                    var period = TimeSpan.FromSeconds(AktivhalterStore.ClampInterval(_settings.IntervalSeconds));
                    if (_timer == null)
                        _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, period);
                    else
                        _timer.Change(TimeSpan.Zero, period);
                }
                else
                {
                    _timer?.Dispose();
                    _timer = null;
                    _teamsDetected = false;
                }
            }

            RefreshLocalizedStatus();
        }

        /// <summary>Rebuilds the status text (after a language switch or a state change).</summary>
        public void RefreshLocalizedStatus()
        {
            string text;
            lock (_sync)
            {
                text = !_settings.Enabled
                    ? Loc.Get("Aktivhalter.Status.Off")
                    : _teamsDetected
                        ? Loc.Get("Aktivhalter.Status.ActiveTeams")
                        : Loc.Get("Aktivhalter.Status.Active");
            }

            if (string.Equals(text, StatusText, StringComparison.Ordinal))
                return;
            StatusText = text;
            _statusChanged?.Invoke();
        }

        private void Tick()
        {
            AktivhalterStore.Settings settings;
            lock (_sync)
            {
                if (_disposed || !_settings.Enabled)
                    return;
                settings = _settings;
            }

            var teamsRunning = settings.KeepTeams && IsTeamsRunning();
            try
            {
                if (settings.PreventLock)
                    SetThreadExecutionState(EsSystemRequired | EsDisplayRequired);

                if (settings.Method != AktivhalterStore.Method.System || teamsRunning)
                    SendKeepAliveInput(settings.Method == AktivhalterStore.Method.Shift);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Not on Windows: nothing to keep awake.
            }

            lock (_sync)
                _teamsDetected = teamsRunning;
            RefreshLocalizedStatus();
        }

        private static bool IsTeamsRunning()
        {
            foreach (var name in TeamsProcessNames)
            {
                if (ProcessPresenceHelper.IsProcessRunning(name))
                    return true;
            }

            return false;
        }

        /// <summary>A one-pixel mouse move there and back, or a Shift key press and release.</summary>
        private static void SendKeepAliveInput(bool shiftKey)
        {
            var inputs = new Input[2];
            for (var i = 0; i < inputs.Length; i++)
            {
                if (shiftKey)
                {
                    inputs[i].Type = InputKeyboard;
                    inputs[i].Data.Keyboard = new KeyboardInput
                    {
                        VirtualKey = VirtualKeyShift,
                        Flags = i == 0 ? 0 : KeyEventKeyUp,
                    };
                }
                else
                {
                    inputs[i].Type = InputMouse;
                    inputs[i].Data.Mouse = new MouseInput { Dx = i == 0 ? 1 : -1, Flags = MouseEventMove };
                }
            }

            SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input)));
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Input[] inputs, int size);

        [StructLayout(LayoutKind.Sequential)]
        private struct Input
        {
            public uint Type;
            public InputUnion Data;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)] public MouseInput Mouse;
            [FieldOffset(0)] public KeyboardInput Keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput
        {
            public int Dx;
            public int Dy;
            public uint MouseData;
            public uint Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardInput
        {
            public ushort VirtualKey;
            public ushort Scan;
            public uint Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }
    }
}
