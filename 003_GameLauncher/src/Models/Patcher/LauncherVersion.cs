using System;
using System.Reflection;

namespace GameLauncher.Models.Patcher
{
    /// <summary>
    /// Single source of truth for the launcher's public-facing version string.
    /// </summary>
    public static class LauncherVersion
    {
        /// <summary>
        /// Cache for Display; null means not yet computed. Concurrent first reads may compute it
        /// twice, but every computation yields the same string.
        /// </summary>
        private static string _display;

        /// <summary>
        /// Human-readable version, e.g. "2.3.1". Pulled from the assembly's
        /// AssemblyFileVersion, falling back to the assembly version. A
        /// trailing ".0" revision is trimmed.
        /// </summary>
        public static string Display
        {
            get
            {
                // The assembly's attributes cannot change at runtime, so the first computed value
                // is reused.
                if (_display != null) return _display;
                var asm = typeof(LauncherVersion).Assembly;
                var fileVer = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
                // A missing or blank file version falls back to the assembly version, and to
                // "0.0.0" when that is absent too.
                if (string.IsNullOrWhiteSpace(fileVer))
                    fileVer = asm.GetName().Version?.ToString() ?? "0.0.0";
                var parts = fileVer.Split('.');
                _display = (parts.Length == 4 && parts[3] == "0")
                    ? string.Join(".", parts, 0, 3)
                    : fileVer;
                return _display;
            }
        }

        /// <summary>
        /// User-Agent sent on HTTP requests to the patcher / file host.
        /// </summary>
        public static string UserAgent
        {
            get
            {
                return "ZalviLia/" + Display;
            }
        }
    }
}
