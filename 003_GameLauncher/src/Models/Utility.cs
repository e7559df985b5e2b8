/*
 * Shared helpers for the launcher's WPF code. One static HttpClient with the launcher's user agent
 * downloads text with retries. Links open through the shell. YouTube ids and thumbnail addresses
 * are derived from links, and opacity animations are started on elements.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using GameLauncher.Models.Patcher;

namespace GameLauncher.Models
{
    public static class Utility
    {
        /// <summary>
        /// Created once and reused by every download, with a 20-second timeout and the launcher's
        /// user agent sent on each request.
        /// </summary>
        static readonly HttpClient Http = CreateHttp();

        static HttpClient CreateHttp()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(LauncherVersion.UserAgent);
            return http;
        }

        /// <summary>Opens a link in the default browser; an empty link does nothing.</summary>
        public static void OpenURL(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            // UseShellExecute lets Windows open the link with its registered handler. Any failure
            // is logged instead of being thrown to the caller.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { App.LogError("Opening " + url + " failed: " + ex.Message); }
        }

        public static void CreateOpacityAnimation(UIElement element, double from, double to, double seconds)
        {
            // BeginAnimation replaces any opacity animation already running on the element.
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds)));
        }

        /// <summary>The video id of a youtube.com/watch?v=, youtu.be/ or /embed/ link; empty when none is found.</summary>
        public static string ExtractIDFromYoutubeURL(string url)
        {
            var match = Regex.Match(url ?? "", @"(?:youtu\.be/|[?&]v=|/embed/|/shorts/)([A-Za-z0-9_-]{11})");
            return match.Success ? match.Groups[1].Value : "";
        }

        public static string GetVideoThumbnail(string id) => $"https://img.youtube.com/vi/{id}/hqdefault.jpg";

        /// <summary>The text at <paramref name="url"/>, or null after the last of <paramref name="attempts"/> failed.</summary>
        public static async Task<string> DownloadTextFileAsync(string url, int attempts)
        {
            // With attempts set to 3, the waits are 1 s and then 2 s, and the third failure logs
            // and returns null. With attempts of 0 or less, the loop is skipped and null is
            // returned. Exceptions other than request failures and timeouts propagate.
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try { return await Http.GetStringAsync(url); }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    if (attempt == attempts)
                    {
                        App.LogError("Download of " + url + " failed: " + ex.Message);
                        return null;
                    }
                    await Task.Delay(1000 * attempt);
                }
            }
            return null;
        }
    }
}
