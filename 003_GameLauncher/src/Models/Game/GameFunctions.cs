namespace GameLauncher.Models.Game
{
    /// <summary>A game the launcher serves; its title keys the news cache.</summary>
    public class GameInfo
    {
        public string Title { get; set; }
    }

    public static class GameFunctions
    {
        /// <summary>The game shown in the main window; null until the window opens.</summary>
        public static GameInfo CurrentGame { get; set; }

        /// <summary>Rallavik, the game this launcher serves.</summary>
        public static GameInfo Rallavik { get; } = new GameInfo { Title = Patcher.LauncherEnvironment.GameProcessName };
    }
}
