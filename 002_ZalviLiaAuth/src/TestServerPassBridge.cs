namespace ZalviLia.Auth;

/// <summary>
/// The bridge from a signed-in Home identity to the test server's login screen, read from the Home desktop
/// route's account state — the browser is not part of it.
/// </summary>
public sealed class TestServerPassBridge : IHomeSignIn
{
    /// <summary>
    /// How long the test-server login screen's own pass check waits before going back alone. It runs while the
    /// screen itself waits, so a host that blackholes — accepts the connection and says nothing — must not
    /// stall the screen: the timeout lands in the same path as any refusal, and the screen falls back to its
    /// remembered answer.
    /// </summary>
    public static readonly TimeSpan DefaultProbeTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// How long the pass check waits before giving up. Read before the check runs, so changing it mid-probe is
    /// ignored.
    /// </summary>
    public TimeSpan ProbeTimeout { get; set; } = DefaultProbeTimeout;

    readonly RallavikSession _home;
    readonly IIdentityClient _homeIdentity;
    readonly IIdentityClient _testIdentity;
    readonly Action<bool>? _remember;
    readonly ISessionCredentialStore? _gameHome;
    public TestServerPassBridge(
        RallavikSession home,
        IIdentityClient homeIdentity,
        IIdentityClient testIdentity,
        bool? rememberedTakesPasses = null,
        Action<bool>? remember = null,
        ISessionCredentialStore? gameHome = null)
    {
        _home = home ?? throw new ArgumentNullException(nameof(home));
        _homeIdentity = homeIdentity ?? throw new ArgumentNullException(nameof(homeIdentity));
        _testIdentity = testIdentity ?? throw new ArgumentNullException(nameof(testIdentity));
        LastKnownTakesPasses = rememberedTakesPasses;
        _remember = remember;
        _gameHome = gameHome;
    }

    /// <summary>The Home desktop route's session — read, never mutated, by the test-server login screen.</summary>
    public RallavikSession Home => _home;

    /// <summary>
    /// The pass check's last answer — remembered from <see cref="TakesPassesAsync"/> or taken from the same probe,
    /// and what the test-server login screen remembers until it asks again. Null until the route has been answered.
    /// </summary>
    public bool? LastKnownTakesPasses { get; private set; }

    public async Task<bool> TakesPassesAsync(CancellationToken cancellationToken)
    {
        // A linked source, so the probe's own bound composes with the caller's cancellation instead of replacing it.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Four seconds by default; the timer starts here, so a later change to ProbeTimeout does
        // not reach this call.
        wait.CancelAfter(ProbeTimeout);
        bool takes;
        try
        {
            takes = await _testIdentity.TakesHomePassesAsync(wait.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The bound fired, not the caller: the host never answered, and no answer is not an answer — the screen
            // reads it as a probe failure and goes back alone.
            throw new IdentityApiException(0, null, "Couldn't reach Rallavik — check your connection and try again.", null, null);
        }

        // Only a real answer is remembered; a timeout or failure leaves the last answer as it was.
        Remember(takes);
        return takes;
    }

    void Remember(bool takes)
    {
        LastKnownTakesPasses = takes;
        _remember?.Invoke(takes);
    }

    public async Task<HomeEntry> TryEnterAsync(bool askFirst, CancellationToken cancellationToken)
    {
        // Nothing to offer without a stored credential, and a running game holds the Home session,
        // so neither case is touched.
        if (!_home.HasStoredCredential || _home.IsGameRunning)
            return HomeEntry.NotNow;

        if (askFirst)
        {
            var takesPasses = false;
            try { takesPasses = await TakesPassesAsync(cancellationToken); }
            catch (IdentityApiException) { return HomeEntry.NotNow; }
            if (!takesPasses)
                return HomeEntry.Off;
        }

        var accessToken = await _home.GetFreshAccessTokenAsync(cancellationToken);
        // An empty token means Home could not be refreshed; the login goes ahead as typed.
        if (string.IsNullOrEmpty(accessToken))
            return HomeEntry.NotNow;

        // A fresh verifier per attempt; only its challenge leaves with the Home request, and the
        // verifier goes only to the test server.
        var secret = TestServerPassSecret.Create();
        TestServerPass pass;
        try { pass = await _homeIdentity.RequestTestServerPassAsync(accessToken, secret.Challenge, cancellationToken); }
        catch (IdentityApiException ex) when (ex.StatusCode == 404) { return HomeEntry.Off; }

        try { return HomeEntry.Entered(await _testIdentity.RedeemHomePassAsync(pass.Pass, secret.Verifier, cancellationToken)); }
        catch (IdentityApiException ex) when (ex.StatusCode == 404)
        {
            // The test server does not take the pass — remembered, so a second pass check is not spent to learn it.
            Remember(false);
            // Off, not NotNow, so the screen keeps the Home sign-in and does not retry.
            return HomeEntry.Off;
        }
    }

    public Guid? HomeAccountId => _home.Account?.AccountId;

    public Task SignInHomeAsync(string usernameOrEmail, string password, CancellationToken cancellationToken)
        => _home.SignInAsync(usernameOrEmail, password, cancellationToken);

    /// <summary>
    /// Whether the game re-saved a newer Home session while the launcher held it. Read failures are treated as
    /// a pending candidate: the old tokens must not resume over a credential the store may have rotated.
    /// </summary>
    public bool HasGameHomeSignIn
    {
        get
        {
            if (_gameHome is null)
                return false;
            try
            {
                return !string.IsNullOrEmpty(_gameHome.Read());
            }
            catch (CredentialStoreException)
            {
                // An unreadable entry counts as present, so the launcher does not resume over it.
                return true;
            }
        }
    }

    /// <summary>
    /// The refresh token the game re-saved for Home, if one can be read, and removes the game's entry. An
    /// unreadable entry yields null; an already-missing entry is not a failure; one that cannot be removed
    /// surfaces as <paramref name="removeFailure"/>.
    /// </summary>
    public string? TakeGameHomeSignIn(out CredentialStoreException? removeFailure)
    {
        removeFailure = null;
        if (_gameHome is null)
            return null;
        string? value = null;
        // An unreadable value is dropped, but removal is still attempted.
        try { value = _gameHome.Read(); } catch (CredentialStoreException) { }
        try { _gameHome.Delete(); }
        catch (CredentialStoreException ex) { removeFailure = ex; }
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Nothing to revoke without a token, so no request is made.
    /// </summary>
    public Task RevokeHomeSignInAsync(string? refreshToken, CancellationToken cancellationToken)
        => string.IsNullOrEmpty(refreshToken) ? Task.CompletedTask : _homeIdentity.LogoutAsync(refreshToken, cancellationToken);
}
