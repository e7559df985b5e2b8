namespace ZalviLia.Auth;

/// <summary>
/// Durable storage for the refresh token only — the access token stays in memory.
/// </summary>
public interface ISessionCredentialStore
{
    /// <summary>
    /// Null when nothing is stored.
    /// </summary>
    string? Read();

    void Write(string refreshToken);

    /// <summary>
    /// Deleting a missing entry is not a failure.
    /// </summary>
    void Delete();
}
