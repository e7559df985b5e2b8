using ZalviLia.Auth;

namespace GameLauncher.Models.Patcher
{
    /// <summary>
    /// Compile-time environment knobs for the launcher: which host it fetches
    /// files from, which servers it passes to the game, and whether the test
    /// server is offered.
    /// </summary>
    public static class LauncherEnvironment
    {
        /// <summary>
        /// Display label for this build's environment.
        /// </summary>
        public const string Name = "Staging";

        /// <summary>
        /// Build environment name of this launcher build.
        /// </summary>
        public const string BuildEnvironment = "staging";

        /// <summary>
        /// The base url of the current host (should end with "/" unless you
        /// plan to have a sub directory).
        /// </summary>
        public const string HostUrl = "https://launcher.example/launcher-staging/";

        /// <summary>
        /// Whether this build should offer the test server.
        /// </summary>
        public const bool PublicBuildOffersTestServer = false;

        /// <summary>
        /// The process name of the actual game binary, matching the exe name
        /// on disk without the .exe extension.
        /// </summary>
        public const string GameProcessName = "Rallavik";

        /// <summary>
        /// Command-line argument that marks a game session as started by the
        /// launcher.
        /// </summary>
        public const string LaunchedByArgument = "--launched-by=zalvilia";

        /// <summary>
        /// True when <see cref="HostUrl"/> is a local file:// path, false
        /// everywhere else.
        /// </summary>
        public static bool IsLocalHost
        {
            get { return HostUrl.StartsWith("file:///", System.StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Server catalog for this launcher build, derived from the build
        /// environment and the launcher's own host url.
        /// </summary>
        public static readonly GameServerCatalog Servers =
            GameServerCatalog.ForBuild(BuildEnvironment, false, HostUrl);
    }
}
