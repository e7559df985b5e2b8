/*
 * Runs in the helper process. It checks the command-line arguments, waits for the launcher to
 * exit, takes a named mutex for the launcher's folder, and then applies or recovers an
 * InstallTransaction while holding that mutex. Run stores whether the launcher file still exists
 * and whether fallback mode is needed, and ExecutePostSelfPatcher reads those fields, so it must
 * be called after Run. Results and errors reach the caller only through the listener and a log
 * file appended beside the launcher. The internal constructor lets the waiting, locking, process
 * start and exit steps be replaced.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using ZalviLia.Updates;

namespace SelfPatcherCore
{
    public class SelfPatcher
    {
        /// <summary>
        /// Receives log, progress, success and failure messages; this is the only dependency the
        /// constructor checks for null.
        /// </summary>
        readonly ISelfPatcherListener listener;
        readonly Func<string[], string, bool> waitForExit;
        readonly Func<Mutex, int, bool> takeLock;
        readonly Action<ProcessStartInfo> startProcess;
        readonly Action<int> exit;
        /// <summary>
        /// Assigned early in Run and used again for logging and restarting; it stays null when the
        /// argument count is rejected.
        /// </summary>
        string launcherPath;
        /// <summary>
        /// canRestart is true only when the launcher file exists after the attempt; fallback is
        /// true when the result was not Applied or an exception was caught, and it selects the
        /// restart argument.
        /// </summary>
        bool canRestart, fallback;

        /// <summary>
        /// Uses the real wait, the UpdateSafety lock and Environment.Exit, and a start delegate
        /// that turns a null Process into an IOException, so ExecutePostSelfPatcher's catch handles
        /// both cases the same way.
        /// </summary>
        public SelfPatcher(ISelfPatcherListener listener)
            : this(listener, WaitForLauncherExit, UpdateSafety.TakeLock,
                (info) => {
                using (Process process = Process.Start(info))
                {
                    if (process == null)
                    {
                        throw new IOException("Launcher did not start.");
                    }
                }
                }, Environment.Exit)
        {}

        internal SelfPatcher(ISelfPatcherListener listener, Func<string[], string, bool> waitForExit,
            Func<Mutex, int, bool> takeLock, Action<ProcessStartInfo> startProcess, Action<int> exit)
        {
            this.listener = listener ?? throw new ArgumentNullException(nameof(listener));
            this.waitForExit = waitForExit;
            this.takeLock = takeLock;
            this.startProcess = startProcess;
            this.exit = exit;
        }

        /// <param name="args">Parameters from main method</param>
        public void Run(String[] args)
        {
            try
            {
                // args[0] is an instructions path or "--recover", args[2] is the launcher
                // executable, and an optional fourth argument is the launcher's process id.
                if (args.Length < 3 || args.Length > 4)
                {
                    throw new ArgumentException("Invalid self-update arguments.");
                }
                launcherPath = Path.GetFullPath(args[2]);
                // The launcher's folder is the transaction root and names the mutex, so every
                // launcher copy in one folder competes for the same lock.
                string intendedRoot = Path.GetDirectoryName(launcherPath);
                // If the launcher is still running when the wait ends, the update is abandoned
                // through the catch, which logs the error and sets fallback.
                if (!waitForExit(args, intendedRoot))
                {
                    throw new IOException("Launcher has not exited; update deferred.");
                }
                SwapResult result;
                using (Mutex singleton = new Mutex(false,
                    UpdateSafety.LockName(intendedRoot)))
                {
                    // Waits up to 30000 ms for the mutex; a timeout goes to the catch path.
                    if (!takeLock(singleton, 30000))
                    {
                        throw new IOException("Another launcher owns this installation.");
                    }
                    try
                    {
                        listener.OnLogAppeared("Updating launcher…");
                        var transaction = new InstallTransaction(intendedRoot, UpdateSafety.IsGameRunning);
                        // Any first argument other than "--recover" is treated as an instructions
                        // file; Apply can still switch to Recover itself when a journal is
                        // pending.
                        result = args[0] == "--recover"
                            ? transaction.Recover()
                            : transaction.Apply(args[0], listener.OnProgressChanged);
                        // Apply and Recover report failures through LastError instead of throwing,
                        // so their details reach the log only here.
                        if (transaction.LastError != null)
                        {
                            Log(intendedRoot, transaction.LastError);
                        }
                    }
                    finally
                    {
                        singleton.ReleaseMutex();
                    }
                }
                // Restarting depends only on the launcher file existing. For example, a Deferred
                // result with the launcher present still calls OnSuccess, but with fallback true.
                canRestart = File.Exists(launcherPath);
                fallback = result != SwapResult.Applied;
                if (canRestart)
                    listener.OnSuccess();
                else
                    listener.OnFail("Launcher recovery will resume on next start. Close Rallavik before trying again.");
            }
            catch (Exception exception)
            {
                if (launcherPath != null)
                {
                    Log(Path.GetDirectoryName(launcherPath), exception.ToString());
                }
                // An exception does not block a restart: if the launcher file exists, it is
                // reopened in fallback mode.
                canRestart = launcherPath != null && File.Exists(launcherPath);
                fallback = true;
                if (canRestart)
                    listener.OnSuccess();
                else
                    listener.OnFail("Launcher update could not finish. Your current files and recovery backup were kept.");
            }
        }

        /// <summary>
        /// With a fourth argument, it waits up to 30 s on that process id; a non-numeric or
        /// non-positive id returns false, and an id with no process (ArgumentException) counts as
        /// already exited. Without that argument, it polls by executable name.
        /// </summary>
        static bool WaitForLauncherExit(string[] args, string root)
        {
            if (args.Length == 4)
            {
                if (!int.TryParse(args[3], out int parent) || parent <= 0)
                {
                    return false;
                }
                try
                {
                    using (Process process = Process.GetProcessById(parent))
                    {
                        return process.WaitForExit(30000);
                    }
                }
                catch (ArgumentException)
                {
                    return true;
                }
            }
            // 120 polls with a 250 ms sleep give about 30 s. A process counts only if its main
            // module lies in the same folder as root, compared case-insensitively.
            for (int attempt = 0; attempt < 120; attempt++)
            {
                bool stillRunning = false;
                foreach (Process process in
                    Process.GetProcessesByName(Path.GetFileNameWithoutExtension(args[2])))
                {
                    using (process)
                    {
                        try
                        {
                            stillRunning |= UpdateSafety.DirectoryPath(
                                Path.GetDirectoryName(process.MainModule.FileName))
                                .Equals(UpdateSafety.DirectoryPath(root),
                                    StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            // If reading a process's module path throws, the process is treated as
                            // still running, so the wait leans toward deferring.
                            stillRunning = true;
                        }
                    }
                }
                if (!stillRunning)
                {
                    return true;
                }
                Thread.Sleep(250);
            }
            return false;
        }
        
        /// <summary>
        /// Does nothing unless Run found the launcher file. If the start throws, exit is skipped
        /// and the failure is logged and reported instead.
        /// </summary>
        public void ExecutePostSelfPatcher()
        {
            if (!canRestart)
            {
                return;
            }
            try
            {
                startProcess(new ProcessStartInfo(launcherPath)
                {
                    WorkingDirectory = Path.GetDirectoryName(launcherPath),
                    UseShellExecute = false,
                    Arguments = fallback ? "--rallavik-update-fallback" : ""
                });
                exit(0);
            }
            catch (Exception exception)
            {
                Log(Path.GetDirectoryName(launcherPath), exception.ToString());
                listener.OnFail("Launcher files are safe. Open Rallavik Launcher again to continue.");
            }
        }

        /// <summary>
        /// Appends a UTC-timestamped line to the error log in root; write failures are swallowed so
        /// that logging never replaces the original error.
        /// </summary>
        static void Log(string root, string text)
        {
            try { File.AppendAllText(Path.Combine(root, "zalvilia_error_log.txt"), DateTime.UtcNow + " self-update: " + text + Environment.NewLine); }
            catch { }
        }
    }
}
