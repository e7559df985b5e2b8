/*
 * Path and process rules shared by the updater. DirectoryPath turns every path into one full form
 * without a trailing separator, so LockName, IsInside and IsInstallFolderAllowed all compare paths
 * the same way. RejectReparsePoints walks up from a path with IsInside and stops at the install
 * root. IsPlayerState recognises player-owned entries by their first relative path segment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZalviLia.Updates
{
    /// <summary>
    /// The path and process rules that the launcher, the install transaction and the helper share.
    /// </summary>
    public static class UpdateSafety
    {
        public const string ErrorLogFileName = "zalvilia_error_log.txt";
        public const string SettingsFileName = "zalvilia_settings.json";
        public const string NewsCacheFolderName = "news-cache";
        public const string StateFolderName = ".rallavik-update";
        public const string GameProcessName = "Rallavik";

        /// <summary>
        /// The installation mutex's name: a hash of the normalised, case-folded install folder,
        /// so a folder given with or without its trailing separator names the same lock.
        /// </summary>
        public static string LockName(string root)
        {
            // Upper-casing after normalising makes "C:\Games\X\" and "c:\games\x" hash to the same
            // bytes, so both name one mutex.
            byte[] bytes = Encoding.UTF8.GetBytes(DirectoryPath(root).ToUpperInvariant());
            using (SHA256 sha = SHA256.Create())
            {
                // The 32-byte SHA-256 digest becomes 64 hex characters once BitConverter's dashes
                // are removed; the "Local\" prefix puts the mutex in the session namespace.
                return "Local\\ZalviLia-" + BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            }
        }

        public static bool TakeLock(Mutex mutex, int timeoutMs)
        {
            try
            {
                // False means the wait timed out without taking the mutex.
                return mutex.WaitOne(timeoutMs);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner died holding it; the wait still took it.
                return true;
            }
        }

        public static bool IsGameRunning()
        {
            // The name is matched without an extension; each Process is disposed at once because
            // only the count is used.
            Process[] processes = Process.GetProcessesByName(GameProcessName);
            foreach (Process process in processes)
            {
                process.Dispose();
            }
            return processes.Length > 0;
        }

        public static string DirectoryPath(string path)
        {
            // Example: "C:\Games\X\" trims to "C:\Games\X", but "C:\" trims to "C:" and "/" trims
            // to "", so both of those keep their full form.
            string full = Path.GetFullPath(path);
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A drive or file-system root keeps its separator.
            return trimmed.Length == 0 || trimmed.EndsWith(":") ? full : trimmed;
        }

        public static bool IsInside(string path, string folder)
        {
            string parent = DirectoryPath(folder);
            string child = DirectoryPath(path);
            // Appending the separator stops "C:\GamesX" from counting as inside "C:\Games".
            string prefix = parent.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? parent : parent + Path.DirectorySeparatorChar;
            // A path must be strictly longer than the prefix, so a folder is not inside itself.
            return child.Length > prefix.Length
                && child.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        public static void RejectReparsePoints(string path, string root)
        {
            string current = DirectoryPath(path);
            // The loop ends at the root itself, which IsInside rejects, or when GetDirectoryName
            // returns null; the root is never checked, and entries that don't exist are skipped.
            while (current != null && IsInside(current, root))
            {
                if ((File.Exists(current) || Directory.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Update path crosses a link: " + current);
                }
                current = Path.GetDirectoryName(current);
            }
        }

        public static bool IsPlayerState(string relativePath)
        {
            // Both separators are accepted and empty segments dropped, so "\news-cache\a" starts
            // with "news-cache" and "" is not player state.
            string[] parts = relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return false;
            }
            string first = parts[0];
            // The log and settings files count only at the top level; "sub/zalvilia_settings.json"
            // does not.
            if (parts.Length == 1 && (Same(first, ErrorLogFileName) || Same(first, SettingsFileName)))
            {
                return true;
            }
            return Same(first, NewsCacheFolderName) || Same(first, StateFolderName);
        }

        public static bool IsInstallFolderAllowed(string baseDirectory, IEnumerable<string> protectedFolders)
        {
            string here = DirectoryPath(baseDirectory);
            foreach (string folder in protectedFolders)
            {
                // Null or empty entries are skipped; only an exact match after normalisation,
                // ignoring case, is refused, not a folder nested inside one.
                if (!string.IsNullOrEmpty(folder) && Same(DirectoryPath(folder), here))
                {
                    return false;
                }
            }
            return true;
        }

        static bool Same(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
