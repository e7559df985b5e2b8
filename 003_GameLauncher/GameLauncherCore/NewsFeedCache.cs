using ZalviLia.Updates;

namespace GameLauncherCore;

/// <summary>
/// Downloads news feeds and keeps the last shown copy of each, one file per game, server and language
/// under news-cache/ in the install folder.
/// </summary>
public sealed class NewsFeedCache
{
    readonly Func<string, Task<string?>> _download;

    /// <param name="download">Gives a URL's text, or null when the download failed.</param>
    public NewsFeedCache(Func<string, Task<string?>> download) => _download = download;

    /// <summary>The feed's text, or null when the download failed.</summary>
    public async Task<string?> DownloadAsync(string url)
    {
        try { return await _download(url); }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }
    }

    public static string FileFor(string directory, string gameTitle, string serverId, string language)
        => Path.Combine(directory, UpdateSafety.NewsCacheFolderName,
            Safe(gameTitle) + "_" + Safe(serverId) + "_" + Safe(language) + ".json");

    /// <summary>The cached text, or null when it is missing or unreadable.</summary>
    public static async Task<string?> ReadAsync(string path)
    {
        try { return await File.ReadAllTextAsync(path); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Writes the whole file or nothing: the text lands beside it first and is then moved in.</summary>
    public static async Task WriteAsync(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, text);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>Only a downloaded feed that differs from what is shown is drawn; a failed download is nothing new.</summary>
    public static bool NeedsRedraw(string? shown, string? fresh)
        => fresh is not null && !string.Equals(shown, fresh, StringComparison.Ordinal);

    static string Safe(string part)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = part.Select(c => invalid.Contains(c) || c == '_' || char.IsWhiteSpace(c) ? '-' : c).ToArray();
        return new string(chars).ToLowerInvariant();
    }
}
