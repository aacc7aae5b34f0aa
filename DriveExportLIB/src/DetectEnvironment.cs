/*
 * Reports whether the code runs on Mono, and whether the installed .NET Framework 4.x reaches
 * 4.5.2. The version check reads the framework's Release value from the 32-bit view of the local
 * machine registry and maps it to a version through fixed thresholds.
 */
using System;
using Microsoft.Win32;

namespace DriveExportLIB
{
    public static class DetectEnvironment
    {
        public static bool IsMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }

        public static bool VerifyMinimumDotNetVersion()
        {
            // Microsoft.NET	4.5.2	V4.5.50932
            // Microsoft.NET	4.6.1	V4.6.00068

            var net45Version = GetNet45Version();

            return (net45Version >= new Version(4, 5, 2, 0));
        }

        private static Version GetNet45Version()
        {
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    return CheckFor45DotVersion((int)ndpKey.GetValue("Release"));
                }
                else
                {
                    return new Version(0, 0, 0, 0);
                }
            }
        }

        /// <summary>
        /// Thresholds are checked from the highest down, so 379893 maps to 4.5.2 and passes, while
        /// 378675 maps to 4.5.1 and fails.
        /// </summary>
        private static Version CheckFor45DotVersion(int releaseKey)
        {
            if (releaseKey >= 393295)
                return new Version(4, 6, 0, 0);
            if ((releaseKey >= 379893))
                return new Version(4, 5, 2, 0);
            if ((releaseKey >= 378675))
                return new Version(4, 5, 1, 0);
            if ((releaseKey >= 378389))
                return new Version(4, 5, 0, 0);
            
            return new Version(0, 0, 0, 0); // No 4.5 or later version detected.
        }
    }
}
