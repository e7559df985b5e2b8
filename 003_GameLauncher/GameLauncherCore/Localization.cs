using System.Globalization;

namespace GameLauncherCore;

public static class Localization
{
    /// <summary>The two-letter language of the user's UI culture, e.g. "en"; it picks the news feed.</summary>
    public static string CurrentLanguageISOCode => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
}
