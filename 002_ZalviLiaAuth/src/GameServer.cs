namespace ZalviLia.Auth;

/// <summary>A server the launcher can sign in on: its identity service, account page and news feeds.</summary>
public sealed class GameServer
{
    public const string HomeId = "public";

    readonly string _newsBaseUrl;

    public GameServer(string id, string displayName, string identityUrl, string registerUrl, string newsBaseUrl)
    {
        Id = id;
        DisplayName = displayName;
        IdentityUrl = identityUrl;
        RegisterUrl = registerUrl;
        _newsBaseUrl = newsBaseUrl;
    }

    public string Id { get; }

    public string DisplayName { get; }

    /// <summary>The base URL of this server's identity service.</summary>
    public string IdentityUrl { get; }

    /// <summary>Where a new account is created, in the browser.</summary>
    public string RegisterUrl { get; }

    public bool IsHome => Id == HomeId;

    /// <summary>The news feed for one language, e.g. ".../News/public/news_en.json".</summary>
    public string NewsUrl(string language) => _newsBaseUrl + "news_" + language + ".json";
}
