using System;

namespace RISClientInstaller
{
    /// <summary>
    /// Static helper that reads the OS's processor architecture from environment variables.
    /// </summary>
    static class OSInfo
    {
        /// <summary>
        /// Gets the OS's processor architecture as Windows names it: AMD64, x86 or IA64
        /// </summary>
        public static string Architecture
        {
            get
            {
                //a 32 bit process on a 64 bit OS finds the OS's architecture in PROCESSOR_ARCHITEW6432
                string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
                // Null when unset, as in a 64 bit process or on a 32 bit OS; then the process's
                // own variable is the OS's.
                if (architecture == null)
                {
                    architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                }
                return architecture;
            }
        }
    }
}
