using System.Globalization;

namespace GameLauncherCore;

/// <summary>How a news item's header line, subtitle and card date are put together.</summary>
public static class NewsArt
{
    /// <summary>"CATEGORY · 3 MARCH 2026", either part may be absent; empty when both are.</summary>
    public static string Eyebrow(string? category, DateTime? date, CultureInfo culture)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(category)) parts.Add(category.Trim());
        if (date is { } day) parts.Add(day.ToString("d MMMM yyyy", culture));
        return string.Join(" · ", parts).ToUpper(culture);
    }

    /// <summary>Whether a subtitle adds anything to its title.</summary>
    public static bool ShowSubtitle(string? title, string? subtitle)
        => !string.IsNullOrWhiteSpace(subtitle)
           && !string.Equals(title?.Trim(), subtitle.Trim(), StringComparison.CurrentCultureIgnoreCase);

    /// <summary>A card's date in the user's culture; empty without one.</summary>
    public static string CardDate(DateTime? date, CultureInfo culture)
        => date?.ToString("d MMM yyyy", culture) ?? "";
}
