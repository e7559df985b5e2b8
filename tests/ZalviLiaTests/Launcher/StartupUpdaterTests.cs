/*
 * Runs LauncherStartupUpdater in a temporary install folder that holds a launcher, a helper folder
 * and one data file. A local HttpListener serves files from a dictionary. Host adds a file and
 * appends its SHA-256 line to VersionInfo.info. RunHelper takes the place of starting
 * SelfPatcher.exe: it runs the patcher in-process with the parsed arguments and records them, so
 * tests can check whether a handoff happened. Other tests check how LauncherStartupGate lets a
 * sign-in hold a restart off.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using GameLauncherCore;
using SelfPatcherCore;
using ZalviLia.Updates;

namespace ZalviLiaTests.Launcher;

public sealed class StartupUpdaterTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("zalvilia-").FullName;
    readonly Dictionary<string, byte[]> hosted = new();
    readonly HttpListener host = new();
    readonly string url;
    readonly List<string[]> handedOff = new();

    public StartupUpdaterTests()
    {
        // The port comes from a probe listener that is closed before HttpListener claims it.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/Launcher/";
        }
        host.Prefixes.Add(url);
        host.Start();
        _ = Task.Run(async () =>
        {
            while (host.IsListening)
            {
                var context = await host.GetContextAsync();
                // The path after /Launcher/ is the dictionary key. An unknown key gets a 404 with
                // an empty body.
                var found = hosted.TryGetValue(context.Request.Url!.AbsolutePath["/Launcher/".Length..], out var body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        File.WriteAllText(Path.Combine(root, "ZalviLia.exe"), "launcher");
        Directory.CreateDirectory(Path.Combine(root, "SelfUpdater"));
        File.WriteAllText(Path.Combine(root, "SelfUpdater", "SelfPatcher.exe"), "helper");
        File.WriteAllText(Path.Combine(root, "SelfUpdater", "SelfPatcherCore.dll"), "core");
        Directory.CreateDirectory(Path.Combine(root, "data"));
        File.WriteAllText(Path.Combine(root, "data", "notes.txt"), "old notes");
    }

    public void Dispose()
    {
        host.Close();
        Directory.Delete(root, true);
    }

    void Host(string path, string text, string? listedText = null)
    {
        hosted[path] = Encoding.UTF8.GetBytes(text);
        // The listed hash can be computed from different text than the served bytes, which lets a
        // test serve a file that fails its check.
        var listed = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(listedText ?? text)));
        // The manifest starts with a header line and grows by one line per hosted file: the hash,
        // two spaces, then the path.
        var info = hosted.TryGetValue("VersionInfo.info", out var old) ? Encoding.UTF8.GetString(old) : "# ZalviLia\n";
        hosted["VersionInfo.info"] = Encoding.UTF8.GetBytes(info + listed + "  " + path + "\n");
    }

    /// <summary>The helper runs in-process through its internal constructor, as SelfPatcher.exe would with these arguments.</summary>
    bool RunHelper(ProcessStartInfo info)
    {
        // Each argument is quoted, so splitting on quotes leaves the arguments at odd indices. For
        // example, "a" "b" splits into empty, a, space, b, empty, which gives a and b.
        var args = info.Arguments.Split('"').Where((_, index) => index % 2 == 1).ToArray();
        handedOff.Add(args);
        // The listener throws on failure, so any failure inside the helper fails the test.
        var patcher = new SelfPatcher(new Listener(), (_, _) => true, UpdateSafety.TakeLock, _ => { }, _ => { });
        patcher.Run(args);
        return true;
    }

    sealed class Listener : ISelfPatcherListener
    {
        public void OnLogAppeared(string text) { }
        public void OnProgressChanged(int done, int total) { }
        public void OnSuccess() { }
        public void OnFail(string message) => throw new Xunit.Sdk.XunitException(message);
    }

    Task<bool> RunAsync(LauncherStartupGate gate, string? hostUrl = null) => new LauncherStartupUpdater(root,
        (hostUrl ?? url) + "VersionInfo.info", Path.Combine(root, "ZalviLia.exe"), new HttpClient(), RunHelper).RunAsync(gate, default);

    [Fact]
    public async Task AChangedFileIsDownloadedAndSwappedInByTheHelper()
    {
        // ZalviLia.exe matches the local file, so only notes.txt differs and gets fetched.
        Host("ZalviLia.exe", "launcher");
        Host("data/notes.txt", "new notes");
        var gate = new LauncherStartupGate();

        Assert.True(await RunAsync(gate));

        Assert.Equal("new notes", File.ReadAllText(Path.Combine(root, "data", "notes.txt")));
        // A handoff leaves the gate in the Updating phase.
        Assert.Equal(LauncherStartupGate.StartupPhase.Updating, gate.Phase);
        Assert.Single(handedOff);
        // With the same files there is nothing to fetch.
        Assert.False(await RunAsync(new LauncherStartupGate()));
        Assert.Single(handedOff);
    }

    [Fact]
    public async Task NothingIsTouchedWhenTheHostIsDownOrADownloadDoesNotMatch()
    {
        using (var closed = new TcpListener(IPAddress.Loopback, 0))
        {
            closed.Start();
            var down = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/Launcher/";
            closed.Stop();
            // The port was released, so the host is unreachable. The HTTP error propagates and no
            // update folder is created.
            await Assert.ThrowsAsync<HttpRequestException>(() => RunAsync(new LauncherStartupGate(), down));
        }
        Assert.False(Directory.Exists(Path.Combine(root, ".rallavik-update")));

        // The served bytes do not match the listed hash. The download is rejected with IOException
        // before any handoff, so the old file stays.
        Host("data/notes.txt", "tampered notes", listedText: "new notes");
        await Assert.ThrowsAsync<IOException>(() => RunAsync(new LauncherStartupGate()));
        Assert.Empty(handedOff);
        Assert.Equal("old notes", File.ReadAllText(Path.Combine(root, "data", "notes.txt")));
    }

    [Fact]
    public async Task ASignInHoldsTheRestartOffAndIsRefusedOnceItBegan()
    {
        var gate = new LauncherStartupGate();
        IDisposable hold = null!;
        // A held sign-in makes BeginRestartAsync wait. Once the restart has begun, new holds are
        // refused, and disposing the first hold lets the restart finish.
        Assert.True(gate.TryHoldRestart(ref hold));

        var restart = gate.BeginRestartAsync(default);
        IDisposable late = null!;
        Assert.False(gate.TryHoldRestart(ref late));
        await Task.Delay(50);
        Assert.False(restart.IsCompleted);

        hold.Dispose();
        await restart.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task AHandoffThatThrowsReopensTheGateForSignIn()
    {
        Host("data/notes.txt", "new notes");
        // Without the helper folder, the handoff throws FileNotFoundException. Afterwards the gate
        // accepts holds again, and nothing was handed off.
        Directory.Delete(Path.Combine(root, "SelfUpdater"), true);
        var gate = new LauncherStartupGate();

        await Assert.ThrowsAsync<FileNotFoundException>(() => RunAsync(gate));

        IDisposable hold = null!;
        Assert.True(gate.TryHoldRestart(ref hold));
        Assert.Empty(handedOff);
    }
}
