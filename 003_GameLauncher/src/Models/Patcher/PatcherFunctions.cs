using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace GameLauncher.Models.Patcher
{
    /// <summary>
    /// The main window's helpers for the UI thread and its labels, and the links the news feed sets.
    /// </summary>
    public class PatcherFunctions
    {
        public static string NEWS_FEED_URL;
        public static string NEWS_CURRENT_URL;
        public static string MY_ACCOUNT_URL;
        public static string WEBPAGE_URL;
        public static string PATCH_NOTES_URL;
        public static string TERMS_OF_SERVICE_URL;
        public static string PRIVACY_POLICY_URL;
        public static string REPORT_BUG_URL;

        /// <summary>The running launcher's version; set when the main window opens.</summary>
        public static string currentLauncherVersion;

        /// <summary>The version this build was published as (its informational version); set when the main window opens.</summary>
        public static string currentAssetStoreLauncherVersion;

        public static void ReadVersions()
        {
            currentLauncherVersion = LauncherVersion.Display;
            currentAssetStoreLauncherVersion = typeof(PatcherFunctions).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? currentLauncherVersion;
        }

        public void RunOnMainThread(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>Sets a label's text; <paramref name="spaced"/> letter-spaces it as a small all-caps label.</summary>
        public void UpdateLabel(TextBlock label, string text, bool spaced)
        {
            RunOnMainThread(() =>
            {
                if (spaced) Spaced.Set(label, text ?? "");
                else label.Text = text ?? "";
            });
        }
    }
}
