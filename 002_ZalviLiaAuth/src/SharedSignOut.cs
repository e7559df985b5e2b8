namespace ZalviLia.Auth;

/// <summary>
/// Sign-out on the shared desktop route also describes the fixed Home identity: acting there reaches both games,
/// so the switch leaves nothing to come back to. It is resolved before the shared credentials are discarded —
/// once the route is empty there is nothing left to match against.
/// </summary>
public static class SharedSignOut
{
    /// <summary>
    /// True when signing out of <paramref name="shared"/> also describes <paramref name="home"/>: its remembered
    /// account is the Home account, or it held a Home grant — learned now, or resolved from the account when it
    /// was never probed. Decided before the shared credentials go away, because after that there are none left
    /// to match against.
    /// </summary>
    public static async Task<bool> CoversBothAsync(RallavikSession? shared, RallavikSession? home, CancellationToken cancellationToken)
    {
        // Without both sessions there is no Home identity to match, so the shared sign-out stays
        // alone.
        if (shared is null || home is null)
            return false;
        var sharedAccount = shared.Account?.AccountId;
        // A matching remembered account settles it without a network call; a null account on
        // either side falls through to the grant check.
        if (sharedAccount is { } sharedId && sharedId == home.Account?.AccountId)
            return true;

        return await shared.KnownOrCheckSharesHomeAccountAsync(cancellationToken);
    }

    /// <summary>
    /// Signs the server out. When the shared route also describes the Home identity, the other two sessions
    /// follow best-effort alongside it, jointly discarding Home's remembered sign-in too: separately they can
    /// race — a forced Home access refresh rereads the refresh token the sign-out just removed, and writes it
    /// back, leaving password sign-in offering an account just switched off.
    ///
    /// Only IdentityApiException and CredentialStoreException are swallowed by the others: anything else is a
    /// programming error, and turning it into log noise would hide it.
    /// </summary>
    public static async Task SignOutAsync(
        RallavikSession? server,
        RallavikSession? shared,
        RallavikSession? home,
        Action<string>? logError,
        CancellationToken cancellationToken)
    {
        if (server is null)
            throw new ArgumentNullException(nameof(server));
        // Resolved before any sign-out starts, because the shared credentials are what the match
        // reads.
        var includeHome = await CoversBothAsync(shared, home, cancellationToken);
        var others = new List<Task>();
        if (includeHome)
        {
            foreach (var session in new[] { shared, home })
            {
                // The server may itself be the shared or Home session; it is signed out once,
                // below, not twice.
                if (!ReferenceEquals(session, server))
                    others.Add(SignOutLoggedAsync(session!, logError, cancellationToken));
            }

            // Forgetting the game's Home sign-in runs in the same batch as the sign-outs, so a
            // Home refresh cannot rewrite it afterwards.
            others.Add(LoggedAsync(shared!.ForgetGameHomeSignInAsync, logError, cancellationToken));
        }

        // The others are already running; the server's sign-out starts alongside them rather than
        // after.
        var serverOut = server.SignOutAsync(cancellationToken);
        try
        {
            await serverOut;
        }
        finally
        {
            // Awaited even when the server's sign-out throws, so no best-effort step is left
            // running unobserved; the server's exception still propagates.
            await Task.WhenAll(others);
        }
    }

    static Task SignOutLoggedAsync(RallavikSession session, Action<string>? logError, CancellationToken cancellationToken)
        => LoggedAsync(session.SignOutAsync, logError, cancellationToken);

    static async Task LoggedAsync(Func<CancellationToken, Task> step, Action<string>? logError, CancellationToken cancellationToken)
    {
        try
        {
            await step(cancellationToken);
        }
        catch (Exception ex) when (ex is IdentityApiException or CredentialStoreException)
        {
            logError?.Invoke(ex.Message);
        }
    }
}
