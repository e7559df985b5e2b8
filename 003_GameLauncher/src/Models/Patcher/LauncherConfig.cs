namespace GameLauncher.Models.Patcher
{
    /// <summary>
    /// Static launcher configuration, kept in one place so the downloader
    /// and the patch worker can reference a single canonical home.
    /// </summary>
    public static class LauncherConfig
    {
        /// <summary>
        /// The base url of the current host (should end with
        /// "/" unless you plan to have a sub directory).
        /// </summary>
        public static string HOST_URL = "https://launcher.example/launcher-staging/";

        /// <summary>
        /// The sub directory where the game main files are hosted.
        /// </summary>
        public static string MAINAPP_SUBDIRECTORY = "App";

        /// <summary>
        /// Define the original app executable name.
        /// </summary>
        public static string CURRENT_MAINAPP_EXECUTABLE = "Rallavik.exe";

        /// <summary>
        /// Extra command-line arguments the launcher passes to the game on every
        /// launch. Empty by default so no args are passed.
        /// </summary>
        public static string GlobalCustomLaunchArguments = "";

        /// <summary>
        /// Admin-driven flag. When true, the launcher targets the game's beta
        /// environment instead of production.
        /// </summary>
        public static bool EnableBetaEnvironment = false;

        /// <summary>
        /// Admin-driven flag. When true, the launcher shows a server status
        /// indicator.
        /// </summary>
        public static bool ShowServerStatus = true;

        /// <summary>
        /// Admin-driven flag. When true, installed files are verified against
        /// the manifests when the launcher starts.
        /// </summary>
        public static bool VerifyFilesAtLauncherStart = true;

        /// <summary>
        /// Admin-driven flag. When true, files are verified right before the
        /// game is started.
        /// </summary>
        public static bool VerifyFilesAtAppStart = false;

        /// <summary>
        /// Admin-driven flag. Allows multiple launcher instances to coexist.
        /// </summary>
        public static bool AllowMultiplesInstances = false;

        /// <summary>
        /// Admin-driven minutes between background update polls.
        /// </summary>
        public static int CheckForUpdatesInterval = 60;

        /// <summary>
        /// Admin-driven master toggle for the slideshow played on
        /// launcher start.
        /// </summary>
        public static bool PlaySlideShowOnStart = true;

        /// <summary>
        /// Admin-driven seconds-per-slide for the start-of-launcher slideshow.
        /// </summary>
        public static int SlideShowInterval = 12;
    }
}
