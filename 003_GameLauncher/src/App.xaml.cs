/*
 * Starts the launcher only when it runs from an allowed install folder, and lets only one launcher
 * per install folder run at a time through a named mutex. Startup then either finishes an
 * interrupted install through recovery or prepares a launcher self-update check for a normal
 * start. After that it shows the main window. When a credential is stored, it resumes the session
 * without blocking the window and prompts for sign-in only if that resume ends signed out. The
 * self-update runs off the UI thread, and a true result shuts the launcher down. Errors are
 * appended to a log file in the install folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GameLauncher.Models.Auth;
using ZalviLia.Auth;
using ZalviLia.Updates;
using GameLauncher.Models.Patcher;
using GameLauncher.Views;
using GameLauncherCore;
using Microsoft.WindowsAPICodePack.Shell;

namespace GameLauncher
{
    /// <summary>
    /// Lógica de interacción para App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set by the constructor when the location check fails, so that OnStartup returns before
        /// doing any startup work.
        /// </summary>
        private bool _shuttingDown;
        /// <summary>
        /// Named mutex whose name comes from the install directory. It is created in OnStartup and
        /// disposed in OnExit.
        /// </summary>
        private Mutex _installationMutex;
        /// <summary>
        /// True only when the lock was acquired. OnExit releases the mutex only in that case,
        /// because releasing a mutex the thread does not own throws.
        /// </summary>
        private bool _ownsInstallation;

        public App()
        {
            // Makes relative paths, such as the error log file name, resolve inside the install
            // folder however the process was launched.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            if (!IsValidLocation())
            {
                _shuttingDown = true;
                Application.Current.Shutdown();
            }

            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        /// <summary>
        /// Set when pending recovery ends in RepairLauncher, or when startup recovery throws while
        /// recovery was pending.
        /// </summary>
        public bool NeedsLauncherRepair { get; private set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (_shuttingDown)
            {
                return;
            }

            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var startup = new StartupProgressWindow();
            // This restart flag feeds the lock acquisition and the recovery decision, and it
            // suppresses a new self-update check.
            var restartedAfterLauncherUpdate = e.Args.Contains("--rallavik-update-fallback");
            _installationMutex = new Mutex(false, UpdateSafety.LockName(AppContext.BaseDirectory));
            // Tries the mutex with a zero timeout, and shows the progress window only when there
            // is a message to report.
            var acquired = await LauncherInstallationLock.AcquireAsync(
                restartedAfterLauncherUpdate,
                () => UpdateSafety.TakeLock(_installationMutex, 0),
                message => { startup.Show(); startup.Report(message); });
            _ownsInstallation = acquired;
            if (!_ownsInstallation) { startup.Close(); Shutdown(); return; }
            // Read before the cleanup calls below. It decides both whether recovery runs and
            // whether the self-update check is skipped.
            var recoveryWasPending = InstallTransaction.NeedsRecovery(AppContext.BaseDirectory);
            LauncherStartupUpdater updater = null;
            try
            {
                HelperHandoff.CleanupRunners(AppContext.BaseDirectory);
                new InstallTransaction(AppContext.BaseDirectory, UpdateSafety.IsGameRunning).CleanupTemporaryCopies();
                var recovery = RecoveryStartup.Next(AppContext.BaseDirectory, UpdateSafety.IsGameRunning(), restartedAfterLauncherUpdate);
                if (recoveryWasPending)
                {
                    startup.Show();
                    if (recovery == RecoveryAction.RestartHelper)
                    {
                        startup.Report("Restoring launcher…");
                        try
                        {
                            // If the helper starts, this process exits and leaves the restore to
                            // the helper. Otherwise it falls through and recovery is asked again.
                            var recoveryStarted = HelperHandoff.Start(AppContext.BaseDirectory, PatchUtils.GetCurrentExecutablePath(), null, null, true);
                            if (recoveryStarted) { Shutdown(); return; }
                        }
                        catch (Exception recoveryStartException) { LogError("Recovery helper could not start: " + recoveryStartException); }
                        // Asked again with the restart flag forced to true.
                        recovery = RecoveryStartup.Next(AppContext.BaseDirectory, UpdateSafety.IsGameRunning(), true);
                    }
                    if (recovery == RecoveryAction.ExitForUpdate)
                    {
                        startup.Report("Close Rallavik, then open the launcher again to finish recovery.");
                        // The 4-second pause keeps the message visible before the launcher exits.
                        await Task.Delay(4000);
                        Shutdown();
                        return;
                    }
                    NeedsLauncherRepair = recovery == RecoveryAction.RepairLauncher;
                }
                // A self-update is prepared only for a normal start: no pending recovery, no
                // post-update restart, and the game not running.
                if (!recoveryWasPending && !restartedAfterLauncherUpdate && !UpdateSafety.IsGameRunning())
                {
                    updater = new LauncherStartupUpdater(
                        AppContext.BaseDirectory,
                        "https://launcher.example/launcher-staging/Launcher/VersionInfo.info",
                        PatchUtils.GetCurrentExecutablePath());
                    // The gate is shared by the update run and the session resume, which reads its
                    // phase.
                    LauncherStartupGate.Current = new LauncherStartupGate();
                }
            }
            catch (Exception ex)
            {
                LogError("Launcher update deferred: " + ex);
                // Startup recovery failures should not keep the user out of the launcher.
                if (recoveryWasPending) { NeedsLauncherRepair = true; }
            }
            finally { startup.Close(); }

            // hasPriorSession tells the shell whether a stored credential is pending.
            var hasPriorSession = LauncherSession.Instance.HasStoredCredential;

            // The second argument is true when no stored credential exists.
            var window = new MainWindow(false, !hasPriorSession);
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            // The resume is fire-and-forget, so the shown window stays responsive while the
            // session is checked.
            if (hasPriorSession) _ = ResumeBehindMainWindowAsync(window);
            var shouldUpdateLauncher = updater != null;
            if (shouldUpdateLauncher) shouldUpdateLauncher = await UpdateLauncherBehindWindowAsync(updater);
            // A true result from the update run shuts the launcher down. A false result or a
            // logged exception keeps it running.
            if (shouldUpdateLauncher) Shutdown();
        }

        private static async Task<bool> UpdateLauncherBehindWindowAsync(LauncherStartupUpdater updater)
        {
            // Task.Run takes the update off the UI thread. A thrown exception is logged and
            // becomes false, so the update is deferred.
            try { return await Task.Run(() => updater.RunAsync(LauncherStartupGate.Current, CancellationToken.None)); }
            catch (Exception ex) { LogError("Launcher update deferred: " + ex); return false; }
        }

        private static async Task ResumeBehindMainWindowAsync(MainWindow window)
        {
            // Sign-in is prompted only when the stored session no longer holds (the resume ends
            // signed out), and only while the same window is still shown.
            if (await LauncherSession.ResumeAsync() != SessionStatus.SignedOut || !window.IsVisible) return;
            // No sign-in prompt appears while the gate reports the Updating phase.
            if (LauncherStartupGate.Current.Phase == LauncherStartupGate.StartupPhase.Updating) return;
            // The window must also still be the application's main window.
            if (Current?.MainWindow != window) return;
            await window.PromptSignInAsync();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The mutex is disposed whether or not it was owned. The null check covers the early
            // return in OnStartup, which skips creating the mutex.
            if (_ownsInstallation) _installationMutex.ReleaseMutex();
            _installationMutex?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Validate that the launcher runs from its own folder
        /// </summary>
        public bool IsValidLocation()
        {
            // Collects the path of every special folder, where folders absent on this machine give
            // an empty string, and adds Downloads. UpdateSafety decides whether the base directory
            // is allowed against this list.
            var protectedFolders = Enum.GetValues(typeof(Environment.SpecialFolder))
                .Cast<Environment.SpecialFolder>()
                .Select(Environment.GetFolderPath)
                .ToList();
            protectedFolders.Add(KnownFolders.Downloads.Path);
            if (UpdateSafety.IsInstallFolderAllowed(AppContext.BaseDirectory, protectedFolders)) return true;

            MessageBox.Show("Move ZalviLia into its own folder before opening it.", 
                "Application Location Error", 
                MessageBoxButton.OK, 
                MessageBoxImage.Error);

            LogError("Move ZalviLia into its own folder before opening it.");
            return false;
        }

        /// <summary>
        /// Marking the exception handled keeps the dispatcher running, so an unhandled UI exception
        /// becomes a logged message box instead of a crash.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Build an error message string from the exception details
            var errorMessage = $"UNHANDLED EXCEPTION \n{e.Exception.Message}\n{e.Exception.StackTrace}";

            // Mark the exception as handled so the application does not crash immediately
            e.Handled = true;

            // Log the error to a file
            LogError(errorMessage);

            // Display the error message in a message box
            MessageBox.Show(errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void LogError(string errorMessage)
        {
            // The relative name resolves against the current directory, which the constructor set
            // to the base directory.
            var errorLogFile = "zalvilia_error_log.txt";

            // IOException and UnauthorizedAccessException are caught and ignored, so a failed
            // write does not throw into the caller. Other exception types still propagate.
            try
            {
                using (var writer = new StreamWriter(errorLogFile, true))
                {
                    // Write the date and time of the error
                    writer.WriteLine("Date and Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                
                    // Write the error message
                    writer.WriteLine(errorMessage);

                    writer.WriteLine($"Operating System: {Environment.OSVersion}");
                    writer.WriteLine("Current Directory: " + Environment.CurrentDirectory);
                    // WorkingSet is in bytes, so 104857600 bytes divided by 1024 twice gives
                    // 100.00 MB.
                    var memoryUsageMb = Environment.WorkingSet / 1024.0 / 1024.0;
                    writer.WriteLine($"Memory Usage: {memoryUsageMb:F2} MB");

                    // Version lines are written only after the launcher's MainWindow is set.
                    // Errors logged earlier record "Not initialized" instead.
                    if (Current.MainWindow is GameLauncher.Views.MainWindow)
                    {
                        var assetStoreLauncherVersion = PatcherFunctions.currentAssetStoreLauncherVersion;
                        writer.WriteLine("Asset Store Launcher Version: " + assetStoreLauncherVersion);

                        var localLauncherVersion = PatcherFunctions.currentLauncherVersion;
                        writer.WriteLine("Local Launcher Version: " + localLauncherVersion);
                    }
                    else
                    {
                        writer.WriteLine("Launcher Version: Not initialized");
                    }
                    
                    // Write a separator to distinguish errors
                    writer.WriteLine(Environment.NewLine + "-------------------------------------------------------------" + Environment.NewLine);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
