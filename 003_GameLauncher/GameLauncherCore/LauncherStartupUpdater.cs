using System.Diagnostics;
using System.Security.Cryptography;
using ZalviLia.Updates;

namespace GameLauncherCore;

/// <summary>
/// The self-update at start. VersionInfo.info on the host lists the launcher's files, one a line as
/// "SHA256  relative/path" (what sha256sum prints; "#" starts a comment); each file is served beside it
/// under the same relative path. Files that differ are downloaded into .rallavik-update/download/,
/// checked, listed as instructions for InstallTransaction, and handed to the helper.
/// </summary>
public sealed class LauncherStartupUpdater
{
    static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    readonly string _root;
    readonly Uri _versionInfoUrl;
    readonly string _launcherExecutable;
    readonly HttpClient _http;
    readonly Func<ProcessStartInfo, bool>? _startProcess;

    public LauncherStartupUpdater(string root, string versionInfoUrl, string launcherExecutable)
        : this(root, versionInfoUrl, launcherExecutable, SharedHttp, null)
    {
    }

    /// <summary><paramref name="startProcess"/> stands in for starting the helper; null starts it for real.</summary>
    internal LauncherStartupUpdater(string root, string versionInfoUrl, string launcherExecutable,
        HttpClient http, Func<ProcessStartInfo, bool>? startProcess)
    {
        _root = UpdateSafety.DirectoryPath(root);
        _versionInfoUrl = new Uri(versionInfoUrl, UriKind.Absolute);
        _launcherExecutable = launcherExecutable;
        _http = http;
        _startProcess = startProcess;
    }

    /// <summary>True when the helper has taken over and the launcher must exit; false with nothing to update.</summary>
    public async Task<bool> RunAsync(LauncherStartupGate gate, CancellationToken cancellationToken)
    {
        var listed = ParseVersionInfo(await _http.GetStringAsync(_versionInfoUrl, cancellationToken));
        var changed = listed.Where(file => !Matches(Path.Combine(_root, file.Path), file.Sha256)).ToList();
        if (changed.Count == 0) return false;

        var cache = Path.Combine(_root, UpdateSafety.StateFolderName, "download");
        UpdateSafety.RejectReparsePoints(cache, _root);
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
        var segments = new List<string> { "ZalviLia update", "_#MOVE#_" };
        foreach (var file in changed)
        {
            var source = Path.Combine(cache, "files", file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(source)!);
            await using (var output = File.Create(source))
            await using (var input = await _http.GetStreamAsync(new Uri(_versionInfoUrl, file.Path), cancellationToken))
                await input.CopyToAsync(output, cancellationToken);
            if (!Matches(source, file.Sha256))
                throw new IOException("Downloaded launcher file does not match VersionInfo.info: " + file.Path);
            segments.Add(source);
            segments.Add(Path.Combine(_root, file.Path));
        }
        var instructions = Path.Combine(cache, "instructions.txt");
        await File.WriteAllTextAsync(instructions, string.Join("><", segments), cancellationToken);

        await gate.BeginRestartAsync(cancellationToken);
        var started = false;
        try
        {
            started = _startProcess is null
                ? HelperHandoff.Start(_root, _launcherExecutable, instructions, null, false)
                : HelperHandoff.Start(_root, _launcherExecutable, instructions, null, false, UpdateSafety.IsGameRunning, _startProcess);
        }
        finally
        {
            if (!started) gate.Reopen();
        }
        return started;
    }

    /// <summary>The listed files; a path outside the install folder or on the player's own files is refused.</summary>
    List<(string Sha256, string Path)> ParseVersionInfo(string text)
    {
        var files = new List<(string, string)>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var space = line.IndexOf(' ');
            if (space != 64) throw new InvalidDataException("Invalid VersionInfo.info line: " + line);
            var path = line[(space + 1)..].TrimStart(' ', '*').Replace('\\', '/');
            var full = Path.GetFullPath(Path.Combine(_root, path));
            if (!UpdateSafety.IsInside(full, _root) || UpdateSafety.IsPlayerState(path))
                throw new InvalidDataException("VersionInfo.info lists a protected path: " + path);
            files.Add((line[..space].ToLowerInvariant(), path));
        }
        return files;
    }

    static bool Matches(string path, string sha256)
    {
        if (!File.Exists(path)) return false;
        using var file = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(file)) == sha256;
    }
}
