namespace ZalviLia.Auth;

public interface IIdentityClient
{
    Task<TokenResponse> LoginAsync(string usernameOrEmail, string password, CancellationToken cancellationToken);

    /// <summary>
    /// Exchanges a refresh token for a new token set.
    /// </summary>
    Task<TokenResponse> RefreshAsync(string refreshToken, CancellationToken cancellationToken);

    /// <summary>
    /// Revokes the given refresh token at the identity service.
    /// </summary>
    Task LogoutAsync(string refreshToken, CancellationToken cancellationToken);

    Task ForgotPasswordAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>
    /// Completes a reset with the emailed code and the new password.
    /// </summary>
    Task ResetPasswordAsync(string email, string code, string newPassword, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the signed-in account with a bearer access token.
    /// </summary>
    Task<MeResponse> GetMeAsync(string accessToken, CancellationToken cancellationToken);

    /// <summary>
    /// Trades Home's access token for a test-server pass — sessionless, so the bearer token is the only
    /// authentication. 404 when Home is switched off.
    /// </summary>
    Task<TestServerPass> RequestTestServerPassAsync(string accessToken, string challenge, CancellationToken cancellationToken);

    /// <summary>Redeems a test-server pass at the test server for its own tokens.</summary>
    Task<TokenResponse> RedeemHomePassAsync(string pass, string verifier, CancellationToken cancellationToken);

    /// <summary>Asks whether Home passes are taken.</summary>
    Task<bool> TakesHomePassesAsync(CancellationToken cancellationToken);
}
