// Plain stand-in for the LibreHardwareMonitor library, which this machine cannot get: only the
// members SensorPulse calls. It reaches no driver, ring0 or WMI; a Computer holds only the hardware
// a caller has given through LibreHardwareMonitor.StandIn.StandInMachine.
using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.StandIn;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// Mirrors the library's hardware interfaces and enums. The Computer here probes no device
    /// itself, unlike the library's: Open takes each device given to StandInMachine whose kind is
    /// enabled and raises HardwareAdded for it. Close removes them with HardwareRemoved, and Reset
    /// runs both.
    /// </summary>
    public delegate void HardwareEventHandler(IHardware hardware);

    public interface IElement
    {
        void Accept(IVisitor visitor);

        void Traverse(IVisitor visitor);
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);

        void VisitHardware(IHardware hardware);

        void VisitSensor(ISensor sensor);

        void VisitParameter(IParameter parameter);
    }

    public interface IComputer : IElement
    {
    }

    public interface IParameter : IElement
    {
    }

    public interface IHardware : IElement
    {
        HardwareType HardwareType { get; }

        Identifier Identifier { get; }

        string Name { get; }

        ISensor[] Sensors { get; }

        IHardware[] SubHardware { get; }

        /// <summary>Reads the device again, so its sensors hold fresh values.</summary>
        void Update();
    }

    public interface ISensor : IElement
    {
        string Name { get; }

        Identifier Identifier { get; }

        float? Value { get; }

        SensorType SensorType { get; }

        /// <summary>Null when the sensor cannot be driven.</summary>
        IControl Control { get; }
    }

    public interface IControl
    {
        ControlMode ControlMode { get; }

        void SetSoftware(float value);

        /// <summary>Hands the device back to its firmware.</summary>
        void SetDefault();
    }

    public enum ControlMode
    {
        Undefined,
        Software,
        Default,
    }

    public enum HardwareType
    {
        Motherboard,
        SuperIO,
        Cpu,
        Memory,
        GpuNvidia,
        GpuAmd,
        GpuIntel,
        GpuQualcomm,
        Npu,
        Storage,
        Network,
        Cooler,
        EmbeddedController,
        Psu,
        Battery,
        PowerMonitor,
    }

    public enum SensorType
    {
        Voltage,
        Current,
        Power,
        Clock,
        Temperature,
        Load,
        Frequency,
        Fan,
        Flow,
        Control,
        Level,
        Factor,
        Data,
        SmallData,
        Throughput,
        TimeSpan,
        Energy,
        Noise,
        Conductivity,
        Humidity,
    }

    /// <summary>A path such as "/lpc/nct6798d/control/1".</summary>
    public class Identifier
    {
        private readonly string _path;

        public Identifier(params string[] parts)
        {
            _path = "/" + string.Join("/", parts.Select(p => p.Trim('/')));
        }

        public override string ToString() => _path;
    }

    /// <summary>
    /// The machine's hardware tree. Open takes the devices of every enabled kind from
    /// StandInMachine; Reset detects them again.
    /// </summary>
    public class Computer : IComputer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();
        private bool _open;

        public event HardwareEventHandler HardwareAdded;

        public event HardwareEventHandler HardwareRemoved;

        public bool IsCpuEnabled { get; set; }

        public bool IsGpuEnabled { get; set; }

        public bool IsMemoryEnabled { get; set; }

        public bool IsMotherboardEnabled { get; set; }

        public bool IsStorageEnabled { get; set; }

        public bool IsNetworkEnabled { get; set; }

        public bool IsControllerEnabled { get; set; }

        public bool IsBatteryEnabled { get; set; }

        public bool IsPsuEnabled { get; set; }

        public bool IsPowerMonitorEnabled { get; set; }

        /// <summary>A copy, so callers may enumerate it while devices come and go.</summary>
        public IList<IHardware> Hardware
        {
            get
            {
                lock (_hardware)
                    return _hardware.ToList();
            }
        }

        public void Open()
        {
            if (_open)
                return;
            _open = true;
            // The list is copied from StandInMachine here, so a device added after Open appears
            // only after Reset, or Close and then Open.
            foreach (var hardware in StandInMachine.Snapshot())
            {
                if (!IsEnabled(hardware.HardwareType))
                    continue;
                lock (_hardware)
                    _hardware.Add(hardware);
                HardwareAdded?.Invoke(hardware);
            }
        }

        public void Close()
        {
            if (!_open)
                return;
            _open = false;
            foreach (var hardware in Hardware)
            {
                lock (_hardware)
                    _hardware.Remove(hardware);
                HardwareRemoved?.Invoke(hardware);
            }
        }

        public void Reset()
        {
            Close();
            Open();
        }

        public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

        public void Traverse(IVisitor visitor)
        {
            foreach (var hardware in Hardware)
                hardware.Accept(visitor);
        }

        private bool IsEnabled(HardwareType type)
        {
            switch (type)
            {
                case HardwareType.Cpu: return IsCpuEnabled;
                case HardwareType.GpuNvidia:
                case HardwareType.GpuAmd:
                case HardwareType.GpuIntel:
                case HardwareType.GpuQualcomm: return IsGpuEnabled;
                case HardwareType.Memory: return IsMemoryEnabled;
                case HardwareType.Storage: return IsStorageEnabled;
                case HardwareType.Network: return IsNetworkEnabled;
                case HardwareType.Cooler: return IsControllerEnabled;
                case HardwareType.Battery: return IsBatteryEnabled;
                case HardwareType.Psu: return IsPsuEnabled;
                case HardwareType.PowerMonitor: return IsPowerMonitorEnabled;
                default: return IsMotherboardEnabled;
            }
        }
    }
}
