/*
 * Exercises the update rules against a private temp folder: the helper handoff and runner cleanup,
 * the per-install mutex lock, the spacing of recovery attempts, and the path checks for folders,
 * lock names and links. Process launching is replaced by delegates that record the start info, and
 * waits are replaced by callbacks, so nothing is actually started or slept on.
 */
using System.Diagnostics;
using ZalviLia.Updates;

namespace ZalviLiaTests.Updates;

public sealed class UpdateRulesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("zalvilia-").FullName;

    /// <summary>
    /// The delete is recursive, so runner copies, marker files and the symbolic link all go with
    /// the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void HandoffStartsAFreshRunnerAndCleanupKeepsOnlyTheMarkedOne()
    {
        Directory.CreateDirectory(Path.Combine(root, "SelfUpdater"));
        foreach (var file in new[] { "SelfPatcher.exe", "SelfPatcherCore.dll" })
            File.WriteAllText(Path.Combine(root, "SelfUpdater", file), file);
        var launcher = Path.Combine(root, "ZalviLia.exe");
        var starts = new List<ProcessStartInfo>();

        // Start runs twice, and the second recorded start is the one inspected. The launch
        // delegate records the start info and reports success.
        Assert.True(HelperHandoff.Start(root, launcher, "list.txt", null, false, () => false, info => { starts.Add(info); return true; }));
        Assert.True(HelperHandoff.Start(root, launcher, "list.txt", null, false, () => false, info => { starts.Add(info); return true; }));

        var runner = Path.GetDirectoryName(starts[1].FileName)!;
        // The runner-path marker holds the current runner's folder name relative to the runners
        // folder.
        Assert.Equal(Path.Combine(root, ".rallavik-update", "runners", File.ReadAllText(Path.Combine(root, ".rallavik-update", "runner-path"))), runner);
        Assert.True(File.Exists(Path.Combine(runner, "SelfPatcherCore.dll")));
        // The arguments are the list file, the install root and the launcher, each quoted,
        // followed by the current process id unquoted.
        Assert.Equal($"\"list.txt\" \"{root}\" \"{launcher}\" {Environment.ProcessId}", starts[1].Arguments);

        // Afterwards the runners folder holds only the runner named by the marker.
        HelperHandoff.CleanupRunners(root, () => false);
        Assert.Equal(new[] { runner }, Directory.GetDirectories(Path.Combine(root, ".rallavik-update", "runners")));
        // When the callback passed before the launch delegate returns true, Start reports false
        // even though launching would succeed.
        Assert.False(HelperHandoff.Start(root, launcher, "list.txt", null, false, () => true, _ => true));
    }

    [Fact]
    public void TheInstallationLockIsHeldByOneLauncherAndWaitedForAfterAnUpdate()
    {
        using var release = new ManualResetEventSlim();
        using var released = new ManualResetEventSlim();
        using var owned = new ManualResetEventSlim();
        // Mutex ownership is per thread, so the other launcher is simulated on its own thread,
        // which must also release the mutex.
        var owner = new Thread(() =>
        {
            // A trailing separator still yields the same lock as the bare root used below.
            using var first = new Mutex(false, UpdateSafety.LockName(root + Path.DirectorySeparatorChar));
            UpdateSafety.TakeLock(first, 0);
            owned.Set();
            release.Wait();
            first.ReleaseMutex();
            released.Set();
        });
        owner.Start();
        owned.Wait();

        using var second = new Mutex(false, UpdateSafety.LockName(root));
        Func<bool> tryTake = () => UpdateSafety.TakeLock(second, 0);
        var messages = new List<string>();
        // Without fallback, a held lock fails at once.
        Assert.False(LauncherInstallationLock.AcquireAsync(false, tryTake, messages.Add).Result);
        // In fallback mode it polls; the first launcher closes during the first wait.
        Assert.True(LauncherInstallationLock.AcquireAsync(true, tryTake, messages.Add,
            _ => { release.Set(); released.Wait(); return Task.CompletedTask; }).Result);
        // Waiting once produces exactly one message.
        Assert.Single(messages);
        // The main thread now owns the mutex and must release it before disposal.
        second.ReleaseMutex();
    }

    [Fact]
    public void RecoveryAttemptsAreSpacedOutUpToADay()
    {
        // A fixed clock makes the spacing checks deterministic.
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal(RecoveryAction.RestartHelper, RecoveryStartup.Next(root, false, false));
        for (int attempt = 0; attempt < RecoveryStartup.FreeAttempts; attempt++)
            Assert.True(RecoveryStartup.TryBeginAttempt(root, now));
        // Once the free attempts are used, the next attempt must wait 15 minutes: 14 is refused
        // and 15 is accepted. At 44 minutes the one after that is still refused.
        Assert.False(RecoveryStartup.TryBeginAttempt(root, now.AddMinutes(14)));
        Assert.True(RecoveryStartup.TryBeginAttempt(root, now.AddMinutes(15)));
        Assert.False(RecoveryStartup.TryBeginAttempt(root, now.AddMinutes(44)));
        // Long waits are capped at one day.
        Assert.Equal(TimeSpan.FromDays(1), RecoveryStartup.WaitAfter(40));

        Assert.Equal(RecoveryAction.ExitForUpdate, RecoveryStartup.Next(root, true, false));
        Assert.Equal(RecoveryAction.RepairLauncher, RecoveryStartup.Next(root, false, true));
        RecoveryStartup.TryBeginAttempt(root, DateTime.UtcNow);
        // With attempts recorded, repair is chosen even though neither flag is set.
        Assert.Equal(RecoveryAction.RepairLauncher, RecoveryStartup.Next(root, false, false));
        RecoveryStartup.Reset(root);
        Assert.Equal(RecoveryAction.RestartHelper, RecoveryStartup.Next(root, false, false));
    }

    [Fact]
    public void PathRulesHandleSeparatorsCaseSiblingsAndLinks()
    {
        var folder = Path.Combine(root, "Game");
        Assert.True(UpdateSafety.IsInside(Path.Combine(folder, "a", "b.txt"), folder + Path.DirectorySeparatorChar));
        Assert.True(UpdateSafety.IsInside(Path.Combine(root, "GAME", "a"), folder));
        // The folder itself does not count as inside it, and neither does a sibling sharing its
        // prefix or a path that leaves through "..".
        Assert.False(UpdateSafety.IsInside(folder + Path.DirectorySeparatorChar, folder));
        Assert.False(UpdateSafety.IsInside(folder + "2" + Path.DirectorySeparatorChar + "a", folder));
        Assert.False(UpdateSafety.IsInside(Path.Combine(folder, "..", "a"), folder));

        // Lock names ignore case and trailing separators, and no separator appears after the
        // "Local\\" prefix.
        Assert.Equal(UpdateSafety.LockName(folder), UpdateSafety.LockName(Path.Combine(root, "GAME") + Path.DirectorySeparatorChar));
        Assert.NotEqual(UpdateSafety.LockName(folder), UpdateSafety.LockName(folder + "2"));
        Assert.DoesNotContain(Path.DirectorySeparatorChar, UpdateSafety.LockName(folder).Substring("Local\\".Length));

        // A folder that is itself on the list is refused, even when an empty entry is present; a
        // subfolder of a listed folder is allowed.
        Assert.False(UpdateSafety.IsInstallFolderAllowed(folder + Path.DirectorySeparatorChar, new[] { "", folder }));
        Assert.True(UpdateSafety.IsInstallFolderAllowed(Path.Combine(folder, "ZalviLia"), new[] { folder }));

        Directory.CreateDirectory(Path.Combine(root, "real"));
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.Combine(root, "real"));
        // A path that passes through a link throws, while missing components under a real folder
        // do not.
        Assert.Throws<IOException>(() => UpdateSafety.RejectReparsePoints(Path.Combine(root, "link", "a.txt"), root));
        UpdateSafety.RejectReparsePoints(Path.Combine(root, "real", "missing", "a.txt"), root);
    }
}
