using System;
using System.IO;
using Newtonsoft.Json;
using ZalviLia.Updates;

namespace GameLauncher.Models
{
    /// <summary>The launcher's settings, kept in zalvilia_settings.json in the install folder.</summary>
    public class LauncherSettings
    {
        public string LastUsername { get; set; }

        /// <summary>The window size preset (see WindowResolution); 1 is 1280x720.</summary>
        public int CurrentResolution { get; set; } = 1;
    }

    public static class SettingsManager
    {
        static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, UpdateSafety.SettingsFileName);

        /// <summary>Read on first use; defaults when the file is missing or unreadable.</summary>
        public static LauncherSettings Settings { get; } = Load();

        static LauncherSettings Load()
        {
            try
            {
                return JsonConvert.DeserializeObject<LauncherSettings>(File.ReadAllText(SettingsPath)) ?? new LauncherSettings();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                return new LauncherSettings();
            }
        }

        public static void SaveSettings()
        {
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(Settings, Formatting.Indented));
        }
    }
}
