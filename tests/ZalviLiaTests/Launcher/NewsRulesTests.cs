/*
 * Checks the launcher's news helpers: the on-disk feed cache keyed by server and language, the
 * rule for when a download calls for a redraw, and the text formatting used on news cards and
 * labels.
 */
using System.Globalization;
using GameLauncherCore;

namespace ZalviLiaTests.Launcher;

public sealed class NewsRulesTests
{
    [Fact]
    public async Task AFeedIsCachedPerServerAndLanguage()
    {
        var folder = Directory.CreateTempSubdirectory("zalvilia-").FullName;
        try
        {
            var publicEn = NewsFeedCache.FileFor(folder, "Rallavik", "public", "en");
            await NewsFeedCache.WriteAsync(publicEn, "{\"News\":[]}");

            Assert.Equal("{\"News\":[]}", await NewsFeedCache.ReadAsync(publicEn));
            // A different server or language value finds nothing, and one write leaves exactly one
            // file, so each pair maps to its own file.
            Assert.Null(await NewsFeedCache.ReadAsync(NewsFeedCache.FileFor(folder, "Rallavik", "test", "en")));
            Assert.Null(await NewsFeedCache.ReadAsync(NewsFeedCache.FileFor(folder, "Rallavik", "public", "de")));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(publicEn)!));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task OnlyAChangedDownloadNeedsARedraw()
    {
        // A redraw is needed only when a download differs from what is shown. A failed download
        // (null) keeps the current view, and DownloadAsync turns a thrown HttpRequestException
        // into null.
        Assert.True(NewsFeedCache.NeedsRedraw("a", "b"));
        Assert.True(NewsFeedCache.NeedsRedraw(null, "b"));
        Assert.False(NewsFeedCache.NeedsRedraw("a", "a"));
        Assert.False(NewsFeedCache.NeedsRedraw("a", null));
        var failing = new NewsFeedCache(_ => throw new HttpRequestException("down"));
        Assert.Null(await failing.DownloadAsync("http://127.0.0.1:9/feed.json"));
    }

    [Fact]
    public void LabelsSpreadAndEyebrowsJoinTheirParts()
    {
        var culture = CultureInfo.GetCultureInfo("en-GB");
        var day = new DateTime(2026, 3, 3);
        // Spread puts the given count of hair spaces (U+200A) between letters. A count of 0 leaves
        // the text unchanged.
        Assert.Equal("P\u200A\u200AL\u200A\u200AA\u200A\u200AY", LetterSpacing.Spread("PLAY", 2));
        Assert.Equal("PLAY", LetterSpacing.Spread("PLAY", 0));

        // The eyebrow upper-cases the category and the long date and joins them with a middle dot.
        // A blank or missing part is dropped, so both missing gives an empty string.
        Assert.Equal("PATCH · 3 MARCH 2026", NewsArt.Eyebrow("Patch", day, culture));
        Assert.Equal("PATCH", NewsArt.Eyebrow("Patch", null, culture));
        Assert.Equal("3 MARCH 2026", NewsArt.Eyebrow(" ", day, culture));
        Assert.Equal("", NewsArt.Eyebrow(null, null, culture));

        // The subtitle is hidden when it is empty, or when it equals the title once case and
        // trailing spaces are ignored.
        Assert.False(NewsArt.ShowSubtitle("Season two", "season two "));
        Assert.False(NewsArt.ShowSubtitle("Season two", ""));
        Assert.True(NewsArt.ShowSubtitle("Season two", "New tracks"));
        Assert.Equal("3 Mar 2026", NewsArt.CardDate(day, culture));
    }
}
