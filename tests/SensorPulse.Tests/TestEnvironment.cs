using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace SensorPulse.Tests
{
    /// <summary>
    /// Points the program's per-user data folder (LocalApplicationData, which Mono takes from
    /// XDG_DATA_HOME) at a fresh temporary folder before any test runs.
    /// </summary>
    internal static class TestEnvironment
    {
        public static string DataRoot { get; private set; }

        [ModuleInitializer]
        internal static void Initialize()
        {
            DataRoot = Path.Combine(Path.GetTempPath(), "SensorPulse.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataRoot);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
        }
    }
}
