/*
 * Walks the LibreHardwareMonitor hardware tree, calling Update on each hardware node and recursing
 * into its sub-hardware. Sensors and parameters are left untouched.
 */
using LibreHardwareMonitor.Hardware;

namespace SensorPulse.Services;

internal class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer)
    {
        computer.Traverse(this);
    }

    public void VisitHardware(IHardware hardware)
    {
        hardware.Update();
        foreach (var submodule in hardware.SubHardware)
            submodule.Accept(this);
    }

    public void VisitSensor(ISensor sensor) { }
    public void VisitParameter(IParameter parameter) { }
}
