// Plain stand-in for the LibreHardwareMonitor library's PawnIO access, which this machine cannot
// get: no PawnIO driver is reachable through it, so it reports the driver as not installed and
// reads nothing.
namespace LibreHardwareMonitor.PawnIo
{
    public class PawnIo
    {
        public static bool IsInstalled => false;
    }

    /// <summary>AMD family 17h+ SMN register access; without the driver every read gives 0.</summary>
    public class AmdFamily17
    {
        public uint ReadSmn(uint offset) => 0;

        public void Close()
        {
        }
    }

    /// <summary>Intel MSR access; without the driver no register can be read.</summary>
    public class IntelMsr
    {
        public bool ReadMsr(uint index, out uint eax, out uint edx)
        {
            eax = 0;
            edx = 0;
            return false;
        }

        public void Close()
        {
        }
    }
}
