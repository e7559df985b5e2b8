/*
 * Launches the self-update helper from a private copy rather than from its installed folder. Start
 * checks that the game is not running both before and after PrepareRunner. PrepareRunner copies
 * the helper files into a new GUID-named folder and records that name in a marker file. Start then
 * passes a quoted argument line that ends with this process's id, so the helper can wait for it to
 * exit. In recovery, the marked copy or an older fixed-name copy is reused when it is complete.
 * CleanupRunners later deletes runner folders other than the marked one, and only folders that
 * hold nothing but helper files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ZalviLia.Updates
{
    public static class HelperHandoff
    {
        /// <summary>
        /// Files that make up a runner copy; every check here treats the config file as optional.
        /// </summary>
        static readonly string[] RunnerFiles = { "SelfPatcher.exe", "SelfPatcherCore.dll",
            "SelfPatcher.exe.config" };

        /// <summary>
        /// Uses the real game check and a Process.Start wrapper that returns false when no process
        /// object comes back.
        /// </summary>
        public static bool Start(string root, string launcherExecutable, string instructions,
            string completedInstructions, bool recovery)
        {
            return Start(root, launcherExecutable, instructions, completedInstructions,
                recovery, UpdateSafety.IsGameRunning, (info) =>
                {
                    using (Process process = Process.Start(info))
                    {
                        return process != null;
                    }
                });
        }

        internal static bool Start(string root, string launcherExecutable,
            string instructions, string completedInstructions, bool recovery,
            Func<bool> gameRunning, Func<ProcessStartInfo, bool> startProcess)
        {
            // The check is repeated after PrepareRunner because copying takes time; if either
            // check finds the game running, nothing is launched.
            if (gameRunning())
            {
                return false;
            }
            string runnerDir = PrepareRunner(root, recovery);
            if (gameRunning())
            {
                return false;
            }
            // Argument order matches what SelfPatcher.Run reads: instructions or --recover, then
            // completedInstructions (or root when null), then the launcher path, each passed
            // through Quote, then the unquoted numeric process id.
            ProcessStartInfo info = new ProcessStartInfo(
                Path.Combine(runnerDir, "SelfPatcher.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = runnerDir,
                Arguments = Quote(recovery ? "--recover" : instructions) + " "
                    + Quote(completedInstructions ?? root) + " " + Quote(launcherExecutable)
                    + " " + Process.GetCurrentProcess().Id
            };
            return startProcess(info);
        }

        /// <summary>
        /// Copies the helper into a fresh directory under .rallavik-update/runners so the helper
        /// never runs from files the update replaces. The runner-path marker names the copy that
        /// recovery must reuse.
        /// </summary>
        internal static string PrepareRunner(string root, bool recovery)
        {
            // The marker file stores the folder name of the runner copy to reuse, not a full path.
            string transactionDir = Path.Combine(root, ".rallavik-update");
            string marker = Path.Combine(transactionDir, "runner-path");
            UpdateSafety.RejectReparsePoints(marker, root);
            // The marker must hold a GUID in "N" form (32 hex digits); anything else throws
            // instead of falling through. If the marked copy is incomplete, the fixed "runner"
            // folder is tried, and if that fails too, a fresh copy is made.
            if (recovery)
            {
                if (File.Exists(marker))
                {
                    string name = File.ReadAllText(marker).Trim();
                    if (!Guid.TryParseExact(name, "N", out _))
                    {
                        throw new IOException("Invalid recovery helper path.");
                    }
                    string saved = Path.Combine(transactionDir, "runners", name);
                    if (IsCompleteRunner(saved, root))
                    {
                        return saved;
                    }
                }
                string legacy = Path.Combine(transactionDir, "runner");
                if (IsCompleteRunner(legacy, root))
                {
                    return legacy;
                }
            }
            else if (InstallTransaction.NeedsRecovery(root))
            {
                // A normal update must not rewrite the marker while a journal awaits recovery,
                // because the marker tells recovery which copy to reuse.
                throw new IOException("Preserve the saved helper while recovery is pending.");
            }
            // Each prepared runner gets a new GUID-named folder, so File.Copy without overwrite
            // never meets an existing file.
            string runnerName = Guid.NewGuid().ToString("N");
            string runnerDir = Path.Combine(transactionDir, "runners", runnerName);
            UpdateSafety.RejectReparsePoints(runnerDir, root);
            Directory.CreateDirectory(runnerDir);
            foreach (string file in RunnerFiles)
            {
                string path = Path.Combine(root, "SelfUpdater", file);
                UpdateSafety.RejectReparsePoints(path, root);
                if (File.Exists(path))
                {
                    File.Copy(path, Path.Combine(runnerDir, file));
                }
                else if (file != "SelfPatcher.exe.config")
                {
                    // A missing helper executable or core library stops the handoff; only the
                    // config file may be missing.
                    throw new FileNotFoundException("Self-updater is missing.", path);
                }
            }
            // The new name is written and flushed to a .next file with write-through, and only
            // then swapped in with Replace or Move, so the marker changes only after the full name
            // is on disk.
            string next = marker + ".next";
            UpdateSafety.RejectReparsePoints(next, root);
            using (FileStream file = new FileStream(next, FileMode.Create,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(runnerName);
                file.Write(bytes, 0, bytes.Length);
                file.Flush(true);
            }
            if (File.Exists(marker))
            {
                File.Replace(next, marker, null);
            }
            else
            {
                File.Move(next, marker);
            }
            return runnerDir;
        }

        /// <summary>
        /// A runner is complete when the executable and the core library exist. Every path still
        /// goes through RejectReparsePoints, which can throw.
        /// </summary>
        static bool IsCompleteRunner(string runner, string root)
        {
            foreach (string file in RunnerFiles)
            {
                string path = Path.Combine(runner, file);
                UpdateSafety.RejectReparsePoints(path, root);
                if (file != "SelfPatcher.exe.config" && !File.Exists(path))
                {
                    return false;
                }
            }
            return true;
        }

        public static void CleanupRunners(string root)
        {
            CleanupRunners(root, UpdateSafety.IsGameRunning);
        }

        /// <summary>
        /// Best effort: IO and access errors are swallowed, and a running game ends the sweep at
        /// any point.
        /// </summary>
        internal static void CleanupRunners(string root, Func<bool> gameRunning)
        {
            if (gameRunning())
            {
                return;
            }
            try
            {
                string runners = Path.GetFullPath(Path.Combine(root, ".rallavik-update", "runners"));
                string marker = Path.Combine(root, ".rallavik-update", "runner-path");
                UpdateSafety.RejectReparsePoints(runners, root);
                UpdateSafety.RejectReparsePoints(marker, root);
                if (!Directory.Exists(runners))
                {
                    return;
                }
                // Without a marker, keep is null and every GUID-named folder is a candidate; if
                // the marker content is not a GUID, nothing is deleted, because the folder to keep
                // is unknown.
                string keep = File.Exists(marker) ? File.ReadAllText(marker).Trim() : null;
                if (keep != null && !Guid.TryParseExact(keep, "N", out _))
                {
                    return;
                }
                foreach (string directory in Directory.GetDirectories(runners))
                {
                    if (gameRunning())
                    {
                        return;
                    }
                    string name = Path.GetFileName(directory);
                    // Folders whose names are not GUIDs are skipped, as is the marked folder,
                    // matched case-insensitively.
                    if (!Guid.TryParseExact(name, "N", out _)
                        || string.Equals(name, keep, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        if (!UpdateSafety.IsInside(directory, runners))
                        {
                            continue;
                        }
                        UpdateSafety.RejectReparsePoints(directory, root);
                        // A folder is left alone if it has subfolders or any file whose name is
                        // not one of RunnerFiles.
                        if (Directory.GetDirectories(directory).Length != 0)
                        {
                            continue;
                        }
                        string[] files = Directory.GetFiles(directory);
                        if (Array.Exists(files,
                            file => Array.IndexOf(RunnerFiles, Path.GetFileName(file)) < 0))
                        {
                            continue;
                        }
                        // Each file is opened read/write with only delete sharing, so a file in
                        // use by another process fails here and the folder is skipped. The
                        // FileShare.Delete handles still allow File.Delete; the files go away when
                        // the handles close in the finally block.
                        List<FileStream> claims = new List<FileStream>();
                        try
                        {
                            foreach (string file in files)
                            {
                                UpdateSafety.RejectReparsePoints(file, root);
                                claims.Add(File.Open(file, FileMode.Open,
                                    FileAccess.ReadWrite, FileShare.Delete));
                            }
                            foreach (string file in files)
                            {
                                // Returning here can leave a folder partly emptied; the finally
                                // block still closes every handle.
                                if (gameRunning())
                                {
                                    return;
                                }
                                File.Delete(file);
                            }
                        }
                        finally
                        {
                            foreach (FileStream claim in claims)
                            {
                                claim.Dispose();
                            }
                        }
                        // A non-recursive delete fails if anything remains, and that error is
                        // swallowed.
                        Directory.Delete(directory, false);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Values containing a double quote are rejected. Trailing backslashes are trimmed because
        /// a backslash before a closing quote would escape it in Windows argument parsing; for
        /// example, C:\Game\ becomes "C:\Game".
        /// </summary>
        static string Quote(string value)
        {
            if (value.IndexOf('"') >= 0)
            {
                throw new ArgumentException("Invalid update argument.");
            }
            return "\"" + value.TrimEnd('\\') + "\"";
        }
    }
}
