namespace ZalviLia.Auth;

/// <summary>The servers a launcher build offers, Home first.</summary>
public sealed class GameServerCatalog
{
    public const string PublicBuild = "public";

    GameServerCatalog(IReadOnlyList<GameServer> offered) => Offered = offered;

    public IReadOnlyList<GameServer> Offered { get; }

    public bool HasChoice => Offered.Count > 1;

    public GameServer Home => Offered[0];

    /// <summary>The test server, when this build offers it.</summary>
    public GameServer? TestServer => HasChoice ? Offered[1] : null;

    /// <summary>
    /// A public build offers the test server only when <paramref name="publicBuildOffersTestServer"/> is true;
    /// every other build environment offers both. News feeds live under <paramref name="hostUrl"/>.
    /// </summary>
    public static GameServerCatalog ForBuild(string buildEnvironment, bool publicBuildOffersTestServer, string hostUrl)
    {
        var news = (hostUrl.EndsWith('/') ? hostUrl : hostUrl + "/") + "News/";
        var home = new GameServer(GameServer.HomeId, "Rallavik", "https://accounts.example/",
            "https://accounts.example/account/create", news + GameServer.HomeId + "/");
        var test = new GameServer("test", "Test server", "https://test-accounts.example/",
            "https://test-accounts.example/account/create", news + "test/");
        var offersTest = !string.Equals(buildEnvironment, PublicBuild, StringComparison.OrdinalIgnoreCase)
            || publicBuildOffersTestServer;
        return new GameServerCatalog(offersTest ? new[] { home, test } : new[] { home });
    }
}
