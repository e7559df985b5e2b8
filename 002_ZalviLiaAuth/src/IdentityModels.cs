namespace ZalviLia.Auth;

/// <summary>The tokens an identity service issues at login, refresh or pass redemption.</summary>
public sealed class TokenResponse
{
    public string AccessToken { get; set; } = "";

    public string RefreshToken { get; set; } = "";

    /// <summary>The access token's lifetime in seconds.</summary>
    public int ExpiresIn { get; set; }
}

/// <summary>The signed-in account.</summary>
public sealed class MeResponse
{
    public Guid AccountId { get; set; }

    public string Username { get; set; } = "";

    public string Email { get; set; } = "";
}

/// <summary>A pass Home issues for a challenge, redeemed at the test server.</summary>
public sealed class TestServerPass
{
    public string Pass { get; set; } = "";
}
