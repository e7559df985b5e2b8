namespace ZalviLia.Auth;

/// <summary>
/// What the test server's login screen asks of Home, without depending on Home's session type.
/// <para>
/// Two questions. The pass check asks the test server — best-effort, and remembered after it answers. Entering
/// and identifying the account read only the remembered <b>Home</b> desktop route.
/// </para>
/// </summary>
public interface IHomeSignIn
{
    /// <summary>The pass check's last answer — remembered, and what the test-server login screen remembers until it asks again. Null until the check has answered.</summary>
    bool? LastKnownTakesPasses { get; }

    /// <summary>Asks the pass check, bounded tightly, and remembers the answer.</summary>
    Task<bool> TakesPassesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Offers the stored Home sign-in to the test server and enters with it — Home's access token redeemed for the
    /// test server's own tokens. Read from the Home desktop route alone, never the shared one.
    /// </summary>
    Task<HomeEntry> TryEnterAsync(bool askFirst, CancellationToken cancellationToken);

    /// <summary>The account the Home desktop route remembers — what the test server's login screen pre-fills from. Null when none is remembered.</summary>
    Guid? HomeAccountId { get; }

    /// <summary>Signs Home in from the test server's login screen, which exchanges it for its own tokens.</summary>
    Task SignInHomeAsync(string usernameOrEmail, string password, CancellationToken cancellationToken);

    /// <summary>
    /// True when the game re-saved a newer Home session while the launcher still holds the old copy — it logged in
    /// on the server screen. Always false when the game shares the launcher's credential store.
    /// </summary>
    bool HasGameHomeSignIn { get; }

    /// <summary>
    /// Picks the Home refresh token to revoke for the switch and removes the game's entry (see the bridge).
    /// <paramref name="removeFailure"/> when removal failed.
    /// </summary>
    string? TakeGameHomeSignIn(out CredentialStoreException? removeFailure);

    /// <summary>Revokes Home's refresh token on Home, as the switch leaves it.</summary>
    Task RevokeHomeSignInAsync(string? refreshToken, CancellationToken cancellationToken);
}
