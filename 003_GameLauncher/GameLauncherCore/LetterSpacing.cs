namespace GameLauncherCore;

public static class LetterSpacing
{
    public const char HairSpace = '\u200A';

    /// <summary>The text with <paramref name="hairs"/> hair spaces between its letters.</summary>
    public static string Spread(string text, int hairs)
    {
        if (hairs <= 0 || text.Length < 2) return text;
        return string.Join(new string(HairSpace, hairs), text.EnumerateRunes());
    }
}
