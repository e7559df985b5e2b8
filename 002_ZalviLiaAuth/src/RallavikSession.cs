namespace ZalviLia.Auth;

/// <summary>
/// One route's session: its identity service, the store that keeps its refresh token (the access token stays
/// in memory), the game-running check and, for the shared route, the bridge to the Home sign-in.
/// </summary>
public sealed class RallavikSession
{
    readonly ISessionCredentialStore _store;
    readonly Func<bool> _gameRunning;
    readonly IHomeSignIn? _home;
    string? _accessToken;
    DateTime _accessExpiresUtc;
    bool? _takesHomePasses;

    public RallavikSession(IIdentityClient identity, ISessionCredentialStore store, Func<bool> gameRunning, IHomeSignIn? home = null)
    {
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _gameRunning = gameRunning ?? throw new ArgumentNullException(nameof(gameRunning));
        _home = home;
    }

    public IIdentityClient Identity { get; }

    /// <summary>The signed-in account, known after a sign-in or a resume.</summary>
    public MeResponse? Account { get; private set; }

    public bool HasStoredCredential => !string.IsNullOrEmpty(_store.Read());

    public bool IsGameRunning => _gameRunning();

    /// <summary>The service's words when it last refused the stored sign-in.</summary>
    public string? RefusalMessage { get; private set; }

    /// <summary>Whether this route's sign-in is the Home account, as last answered.</summary>
    public bool SharesHomeAccount => (_home is null ? _takesHomePasses : _home.LastKnownTakesPasses) == true;

    public Task SignInAsync(string usernameOrEmail, string password, CancellationToken cancellationToken = default)
        => SignInAsync(usernameOrEmail, password, false, cancellationToken);

    /// <summary>
    /// Signs in. A route that shares the Home account signs Home in with the password and enters with that
    /// sign-in, keeping the tokens this route's service returns; otherwise its own service logs in.
    /// </summary>
    public async Task SignInAsync(string usernameOrEmail, string password, bool sharesHomeAccount, CancellationToken cancellationToken = default)
    {
        if (sharesHomeAccount && _home is not null)
        {
            await _home.SignInHomeAsync(usernameOrEmail, password, cancellationToken);
            var entry = await _home.TryEnterAsync(false, cancellationToken);
            if (entry.Tokens is not null)
            {
                await KeepAsync(entry.Tokens, cancellationToken);
                return;
            }
        }
        await KeepAsync(await Identity.LoginAsync(usernameOrEmail, password, cancellationToken), cancellationToken);
    }

    /// <summary>Resumes the stored sign-in with a refresh.</summary>
    public async Task<SessionStatus> ResumeAsync(CancellationToken cancellationToken = default)
    {
        var stored = _store.Read();
        if (string.IsNullOrEmpty(stored))
            return SessionStatus.SignedOut;
        if (IsGameRunning)
            return SessionStatus.GameRunning;
        try
        {
            await KeepAsync(await Identity.RefreshAsync(stored, cancellationToken), cancellationToken);
            return SessionStatus.SignedIn;
        }
        catch (IdentityApiException ex) when (IsRefusal(ex))
        {
            ForgetLocal();
            RefusalMessage = ex.Message;
            return SessionStatus.SignedOut;
        }
        catch (IdentityApiException)
        {
            // Not reached, or not answered: the stored sign-in stays for the next try.
            return SessionStatus.Unverified;
        }
    }

    /// <summary>The held access token while it is valid, else a refreshed one; null when there is none to have.</summary>
    public async Task<string?> GetFreshAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        if (_accessToken is not null && DateTime.UtcNow < _accessExpiresUtc)
            return _accessToken;
        var stored = _store.Read();
        if (string.IsNullOrEmpty(stored) || IsGameRunning)
            return null;
        try
        {
            await KeepAsync(await Identity.RefreshAsync(stored, cancellationToken), cancellationToken);
            return _accessToken;
        }
        catch (IdentityApiException ex)
        {
            if (IsRefusal(ex))
            {
                ForgetLocal();
                RefusalMessage = ex.Message;
            }
            return null;
        }
    }

    /// <summary>Revokes the refresh token at the service and forgets it here, even when the revoke fails.</summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var stored = _store.Read();
        try
        {
            if (!string.IsNullOrEmpty(stored))
                await Identity.LogoutAsync(stored, cancellationToken);
        }
        finally
        {
            ForgetLocal();
        }
    }

    /// <summary>Forgets the sign-in here only.</summary>
    public void ForgetLocal()
    {
        _accessToken = null;
        Account = null;
        _store.Delete();
    }

    /// <summary>Asks whether this route's sign-in is the Home account: the bridge's pass check where there is one, else this route's service.</summary>
    public async Task<bool> CheckSharesHomeAccountAsync(CancellationToken cancellationToken = default)
    {
        if (_home is not null)
            return await _home.TakesPassesAsync(cancellationToken);
        _takesHomePasses = await Identity.TakesHomePassesAsync(cancellationToken);
        return _takesHomePasses.Value;
    }

    /// <summary>The last answer when there is one, else asks.</summary>
    public async Task<bool> KnownOrCheckSharesHomeAccountAsync(CancellationToken cancellationToken = default)
    {
        var known = _home is null ? _takesHomePasses : _home.LastKnownTakesPasses;
        return known ?? await CheckSharesHomeAccountAsync(cancellationToken);
    }

    /// <summary>Takes the game's Home sign-in through the bridge, revokes it on Home, and surfaces a failed removal.</summary>
    public async Task ForgetGameHomeSignInAsync(CancellationToken cancellationToken = default)
    {
        if (_home is null)
            return;
        var refreshToken = _home.TakeGameHomeSignIn(out var removeFailure);
        await _home.RevokeHomeSignInAsync(refreshToken, cancellationToken);
        if (removeFailure is not null)
            throw removeFailure;
    }

    async Task KeepAsync(TokenResponse tokens, CancellationToken cancellationToken)
    {
        _store.Write(tokens.RefreshToken);
        _accessToken = tokens.AccessToken;
        _accessExpiresUtc = DateTime.UtcNow.AddSeconds(tokens.ExpiresIn);
        RefusalMessage = null;
        Account = await Identity.GetMeAsync(tokens.AccessToken, cancellationToken);
    }

    /// <summary>The service answered and said no (4xx); 0 and 5xx mean it could not be asked.</summary>
    static bool IsRefusal(IdentityApiException ex) => ex.StatusCode is >= 400 and < 500;
}
