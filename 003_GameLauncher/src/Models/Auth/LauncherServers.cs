/*
 * Holds the chosen server as static state, starting at the catalogue's Home. Asks LauncherSession
 * which server's account signs in there to build the note for the form, and reads and saves the
 * last username through the launcher settings.
 */
using GameLauncher.Models.Patcher;
using ZalviLia.Auth;

namespace GameLauncher.Models.Auth
{
    /// <summary>The servers this build offers, the one chosen now, and the username the form puts forward.</summary>
    public static class LauncherServers
    {
        public static GameServerCatalog Catalog => LauncherEnvironment.Servers;

        /// <summary>
        /// Set from Catalog.Home when the class is first used. Select replaces it without any
        /// check.
        /// </summary>
        public static GameServer Current { get; private set; } = Catalog.Home;

        public static void Select(GameServer server) => Current = server;

        public static bool IsHome(GameServer server) => server.IsHome;

        public static string LastUsername => SettingsManager.Settings.LastUsername ?? "";

        public static void RememberUsername(string username)
        {
            SettingsManager.Settings.LastUsername = username;
            // Any failure to save is logged and swallowed, and the username stays set in the
            // in-memory settings.
            try { SettingsManager.SaveSettings(); }
            catch (System.Exception ex) { App.LogError("Saving the username failed: " + ex.Message); }
        }

        /// <summary>Which account signs in on the current server.</summary>
        public static string AccountsNote
        {
            get
            {
                var accounts = LauncherSession.AccountServerFor(Current);
                if (IsHome(Current)) return "Sign in with your " + accounts.DisplayName + " account.";
                // On a non-Home server that shares the Home account, AccountServerFor returns
                // Home, whose Id differs, so the note says the Home account is used. Otherwise the
                // server answers for itself and has its own accounts.
                return accounts.Id != Current.Id
                    ? "The " + Current.DisplayName + " uses your " + accounts.DisplayName + " account."
                    : "The " + Current.DisplayName + " has accounts of its own.";
            }
        }
    }
}
