/*
 * Version information of a driver assembly, as shown in the debug switch's messages.
 */
namespace SOLNOTEC.Support {
    using System;
    using System.Reflection;

    public static class SOLNOTECLicenseFiles {
        // The assembly's version, or empty when it has none (no version, or 0.0.0.0)
        public static string driverVersion( Assembly assembly ) {
            Version version = assembly?.GetName().Version;
            if ( version == null || version == new Version( 0, 0, 0, 0 ) ) return String.Empty;
            return version.ToString();
        }
    }
}
