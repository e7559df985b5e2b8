using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GameLauncher.Models.Patcher;
using ZalviLia.Auth;
using ZalviLia.Updates;

namespace GameLauncher.Models.Auth
{
    /// <summary>
    /// The launcher's sessions, one per server, each with its identity client and its own entry in Windows
    /// Credential Manager. The test server's session enters with the Home sign-in through the pass bridge.
    /// The plain environment target is the game's own Home sign-in.
    /// </summary>
    public static class LauncherSession
    {
        static readonly Dictionary<string, RallavikSession> Sessions = new Dictionary<string, RallavikSession>();

        /// <summary>The current server's session.</summary>
        public static RallavikSession Instance => For(LauncherServers.Current);

        /// <summary>The test server when the catalogue offers it, else null.</summary>
        public static GameServer SharedServer => LauncherServers.Catalog.TestServer;

        public static RallavikSession For(GameServer server)
        {
            lock (Sessions)
            {
                if (Sessions.TryGetValue(server.Id, out var session)) return session;
                var identity = new IdentityClient(server.IdentityUrl);
                IHomeSignIn bridge = null;
                if (!server.IsHome)
                {
                    var home = LauncherServers.Catalog.Home;
                    bridge = new TestServerPassBridge(For(home), new IdentityClient(home.IdentityUrl), identity,
                        gameHome: new WindowsCredentialStore(WindowsCredentialStore.TargetFor(LauncherEnvironment.BuildEnvironment)));
                }
                session = new RallavikSession(identity, Store(server), UpdateSafety.IsGameRunning, bridge);
                Sessions[server.Id] = session;
                return session;
            }
        }

        static ISessionCredentialStore Store(GameServer server)
            => new WindowsCredentialStore(WindowsCredentialStore.TargetFor(LauncherEnvironment.BuildEnvironment + "-" + server.Id));

        /// <summary>Home for a server whose session shares the Home account, else the server itself.</summary>
        public static GameServer AccountServerFor(GameServer server)
            => !server.IsHome && For(server).SharesHomeAccount ? LauncherServers.Catalog.Home : server;

        public static Task<SessionStatus> ResumeAsync() => Instance.ResumeAsync();

        /// <summary>
        /// After a sign-in on the Home account, the game's stale Home sign-in is taken and revoked, the way
        /// SharedSignOut does it. Failures are logged.
        /// </summary>
        public static async Task AfterSignInAsync(GameServer server)
        {
            if (SharedServer is null || !AccountServerFor(server).IsHome) return;
            try { await For(SharedServer).ForgetGameHomeSignInAsync(); }
            catch (Exception ex) when (ex is IdentityApiException || ex is CredentialStoreException)
            {
                App.LogError("Forgetting the game's Home sign-in failed: " + ex.Message);
            }
        }
    }
}
