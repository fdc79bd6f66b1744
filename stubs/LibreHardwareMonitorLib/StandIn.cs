// Plain stand-in for the LibreHardwareMonitor library, which this machine cannot get. These are the
// stand-in's own types (not the library's): through them a caller gives the machine its devices,
// sensors and fan controls, and sets what each sensor reports.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace LibreHardwareMonitor.StandIn
{
    /// <summary>The devices of this machine: none until a caller adds some.</summary>
    public static class StandInMachine
    {
        private static readonly List<IHardware> Devices = new List<IHardware>();

        public static void Add(IHardware hardware)
        {
            lock (Devices)
                Devices.Add(hardware);
        }

        public static void Clear()
        {
            lock (Devices)
                Devices.Clear();
        }

        internal static List<IHardware> Snapshot()
        {
            lock (Devices)
                return Devices.ToList();
        }
    }

    public sealed class StandInHardware : IHardware
    {
        private readonly List<ISensor> _sensors = new List<ISensor>();
        private readonly List<IHardware> _subHardware = new List<IHardware>();

        public StandInHardware(HardwareType type, string name, params string[] identifier)
        {
            HardwareType = type;
            Name = name;
            Identifier = new Identifier(identifier);
        }

        public HardwareType HardwareType { get; }

        public Identifier Identifier { get; }

        public string Name { get; }

        public ISensor[] Sensors
        {
            get
            {
                lock (_sensors)
                    return _sensors.ToArray();
            }
        }

        public IHardware[] SubHardware => _subHardware.ToArray();

        /// <summary>Runs at the start of every Update, so a caller can make a read slow or fail.</summary>
        public Action Updating { get; set; }

        public int UpdateCount { get; private set; }

        /// <summary>Adds a sensor "{hardware}/{type}/{index}" whose device reports <paramref name="reading"/>.</summary>
        public StandInSensor AddSensor(SensorType type, string name, int index, float? reading,
            StandInControl control = null)
        {
            var id = new Identifier(Identifier.ToString(), type.ToString().ToLowerInvariant(),
                index.ToString(CultureInfo.InvariantCulture));
            var sensor = new StandInSensor(type, name, id, control) { Reading = reading };
            lock (_sensors)
                _sensors.Add(sensor);
            return sensor;
        }

        public StandInHardware AddSubHardware(StandInHardware hardware)
        {
            _subHardware.Add(hardware);
            return hardware;
        }

        /// <summary>Copies what each device reports into its sensor's Value.</summary>
        public void Update()
        {
            Updating?.Invoke();
            UpdateCount++;
            foreach (StandInSensor sensor in Sensors)
                sensor.Value = sensor.Control?.SoftwareValue ?? sensor.Reading;
        }

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

        public void Traverse(IVisitor visitor)
        {
            foreach (var sensor in Sensors)
                sensor.Accept(visitor);
            foreach (var hardware in SubHardware)
                hardware.Accept(visitor);
        }
    }

    public sealed class StandInSensor : ISensor
    {
        internal StandInSensor(SensorType type, string name, Identifier identifier, StandInControl control)
        {
            SensorType = type;
            Name = name;
            Identifier = identifier;
            Control = control;
        }

        public string Name { get; }

        public Identifier Identifier { get; }

        public SensorType SensorType { get; }

        public StandInControl Control { get; }

        IControl ISensor.Control => Control;

        /// <summary>What the device reports now; the next Update of its hardware reads it.</summary>
        public float? Reading { get; set; }

        /// <summary>The value read by the last Update; a driven control reads back its own setting.</summary>
        public float? Value { get; internal set; }

        public void Accept(IVisitor visitor) => visitor.VisitSensor(this);

        public void Traverse(IVisitor visitor)
        {
        }
    }

    /// <summary>A fan control that starts under firmware control.</summary>
    public sealed class StandInControl : IControl
    {
        public ControlMode ControlMode { get; private set; } = ControlMode.Default;

        /// <summary>The percent set by software, null under firmware control.</summary>
        public float? SoftwareValue { get; private set; }

        public void SetSoftware(float value)
        {
            ControlMode = ControlMode.Software;
            SoftwareValue = value;
        }

        public void SetDefault()
        {
            ControlMode = ControlMode.Default;
            SoftwareValue = null;
        }
    }
}
