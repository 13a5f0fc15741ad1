/*
 * Where a driver's licence and debug files live and what its version is: the folder of the debug
 * flag files (one named after a module's assembly, and cGlobalDriver for all modules) and the
 * version text an assembly carries.
 */
using System.IO;
using System.Reflection;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public const string cDriverVersionDefault = "0.0.0";
        public const string cGlobalDriver = "SOLNOTEC.Debug";
        public static readonly string cGlobalDebugDir = Path.Combine(Path.GetTempPath(), "SOLNOTEC", "Debug");

        /// <summary>
        /// The assembly's own version text, empty when it has none.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            return assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;
        }
    }
}
