/*
 * Tests SelfPatcher and InstallTransaction on a temporary install folder. Instructions writes
 * segments joined by >< after a header line and returns the file's path. Run drives the patcher
 * with a callback that always returns true, and records launcher starts and exit codes instead of
 * acting on them. Cases cover a move-and-delete update, rollback after a failed step, refused
 * targets and sources, and recovery of a swap whose commit mark was removed.
 */
using System.Diagnostics;
using SelfPatcherCore;
using ZalviLia.Updates;

namespace ZalviLiaTests.Updates;

public sealed class SelfPatcherTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("zalvilia-").FullName;
    readonly List<ProcessStartInfo> started = new();
    readonly List<int> exits = new();

    public void Dispose() => Directory.Delete(root, true);

    string At(string relative) => Path.Combine(root, relative);

    void Write(string relative, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(At(relative))!);
        File.WriteAllText(At(relative), text);
    }

    string Instructions(params string[] segments)
    {
        // For example, Instructions("_#MOVE#_", src, dst) writes the header, then
        // ><_#MOVE#_><src><dst.
        Write("UpdateCache/instructions.txt", "ZalviLia update><" + string.Join("><", segments));
        return At("UpdateCache/instructions.txt");
    }

    Listener Run(params string[] args)
    {
        var listener = new Listener();
        var patcher = new SelfPatcher(listener, (_, _) => true, UpdateSafety.TakeLock, started.Add, exits.Add);
        patcher.Run(args);
        // ExecutePostSelfPatcher performs the restart, which is what fills started and exits.
        patcher.ExecutePostSelfPatcher();
        return listener;
    }

    sealed class Listener : ISelfPatcherListener
    {
        public readonly List<string> Failures = new();
        public int Done;
        public void OnLogAppeared(string text) { }
        public void OnProgressChanged(int done, int total) => Done = done;
        public void OnSuccess() { }
        public void OnFail(string message) => Failures.Add(message);
    }

    [Fact]
    public void ApplySwapsTheFilesInAndRestartsTheLauncher()
    {
        Write("ZalviLia.exe", "launcher");
        Write("data/a.txt", "old");
        Write("obsolete.txt", "gone");
        Write("UpdateCache/files/data/a.txt", "new");
        Write("UpdateCache/files/data/b.txt", "added");
        // Moving the files folder onto root merges its tree into the install, replacing a.txt and
        // adding b.txt. The delete step removes obsolete.txt.
        var instructions = Instructions("_#MOVE#_", At("UpdateCache/files"), root, "_#DELETE#_", At("obsolete.txt"));

        var listener = Run(instructions, root, At("ZalviLia.exe"));

        Assert.Equal("new", File.ReadAllText(At("data/a.txt")));
        Assert.Equal("added", File.ReadAllText(At("data/b.txt")));
        Assert.False(File.Exists(At("obsolete.txt")));
        Assert.True(File.Exists(At(".rallavik-update/transaction/committed")));
        Assert.Equal(3, listener.Done);
        Assert.Empty(listener.Failures);
        // A clean update restarts the launcher with no arguments and exits with code 0.
        Assert.Equal("", Assert.Single(started).Arguments);
        Assert.Equal(0, Assert.Single(exits));
    }

    [Fact]
    public void AFailingStepRollsBackAndRestartsInFallback()
    {
        Write("ZalviLia.exe", "launcher");
        Write("a.txt", "old");
        Write("UpdateCache/files/a.txt", "new");
        // The second target lies below a file, so its copy fails after the first one landed.
        var instructions = Instructions("_#MOVE#_", At("UpdateCache/files/a.txt"), At("a.txt"),
            At("UpdateCache/files/a.txt"), At("a.txt/x"));

        Run(instructions, root, At("ZalviLia.exe"));

        // Rollback restores a.txt even though its copy had already landed. It leaves nothing to
        // recover and restarts with the fallback flag.
        Assert.Equal("old", File.ReadAllText(At("a.txt")));
        Assert.False(InstallTransaction.NeedsRecovery(root));
        Assert.Equal("--rallavik-update-fallback", Assert.Single(started).Arguments);
    }

    /// <summary>
    /// Each target is either a file the launcher keeps or a path that leaves the install. The whole
    /// list fails before its first, valid move runs.
    /// </summary>
    [Theory]
    [InlineData("zalvilia_error_log.txt")]
    [InlineData("zalvilia_settings.json")]
    [InlineData("news-cache/feed.json")]
    [InlineData(".rallavik-update/runner-path")]
    [InlineData("../outside.txt")]
    public void ProtectedAndOutsideTargetsAreRefusedBeforeAnythingChanges(string target)
    {
        Write("a.txt", "old");
        Write("UpdateCache/files/a.txt", "new");
        var instructions = Instructions("_#MOVE#_", At("UpdateCache/files/a.txt"), At("a.txt"),
            At("UpdateCache/files/a.txt"), At(target));

        Assert.Equal(SwapResult.Failed, new InstallTransaction(root, () => false).Apply(instructions));
        Assert.Equal("old", File.ReadAllText(At("a.txt")));
        // Path.GetFullPath resolves ../, so the check looks where the file would really land.
        Assert.False(File.Exists(Path.GetFullPath(At(target))));
    }

    [Fact]
    public void SourcesAndInstructionsOutsideTheInstallationAreRefused()
    {
        // A folder outside the install serves both as a move source and as the home of an
        // instruction file. Both are refused, and a.txt is never created.
        var outside = Directory.CreateTempSubdirectory("zalvilia-outside-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(outside, "a.txt"), "new");
            var transaction = new InstallTransaction(root, () => false);
            Assert.Equal(SwapResult.Failed, transaction.Apply(
                Instructions("_#MOVE#_", Path.Combine(outside, "a.txt"), At("a.txt"))));
            File.WriteAllText(Path.Combine(outside, "list.txt"), "x><_#DELETE#_><" + At("a.txt"));
            Assert.Equal(SwapResult.Failed, transaction.Apply(Path.Combine(outside, "list.txt")));
            Assert.False(File.Exists(At("a.txt")));
        }
        finally { Directory.Delete(outside, true); }
    }

    /// <summary>An applied update whose commit mark is gone is what a crash mid-swap leaves.</summary>
    void Interrupt()
    {
        Write("ZalviLia.exe", "launcher");
        Write("a.txt", "old");
        Write("UpdateCache/files/a.txt", "new");
        Write("UpdateCache/files/added.txt", "added");
        new InstallTransaction(root, () => false).Apply(Instructions("_#MOVE#_", At("UpdateCache/files"), root));
        File.Delete(At(".rallavik-update/transaction/committed"));
    }

    [Fact]
    public void RecoverRestoresTheJournalAndRestartsInFallback()
    {
        Interrupt();

        // --recover rolls back from the journal: a.txt is old again and the added file is gone.
        Run("--recover", root, At("ZalviLia.exe"));

        Assert.Equal("old", File.ReadAllText(At("a.txt")));
        Assert.False(File.Exists(At("added.txt")));
        Assert.False(InstallTransaction.NeedsRecovery(root));
        Assert.Equal("--rallavik-update-fallback", Assert.Single(started).Arguments);
    }

    [Fact]
    public void RecoverTouchesNothingWhileTheGameRunsOrAttemptsAreOnHold()
    {
        Interrupt();
        // While the game runs, Recover changes nothing and Apply is deferred.
        Assert.Equal(SwapResult.RecoveryRequired, new InstallTransaction(root, () => true).Recover());
        Assert.Equal(SwapResult.Deferred, new InstallTransaction(root, () => true).Apply(At("UpdateCache/instructions.txt")));

        var now = DateTime.UtcNow;
        // Using up the free attempts at the same instant puts recovery on hold. Recover then
        // refuses even with the game closed, and the new file stays.
        for (int attempt = 0; attempt < RecoveryStartup.FreeAttempts; attempt++)
            Assert.True(RecoveryStartup.TryBeginAttempt(root, now));
        Assert.Equal(SwapResult.RecoveryRequired, new InstallTransaction(root, () => false, () => now).Recover());
        Assert.Equal("new", File.ReadAllText(At("a.txt")));
        Assert.True(InstallTransaction.NeedsRecovery(root));
    }
}
