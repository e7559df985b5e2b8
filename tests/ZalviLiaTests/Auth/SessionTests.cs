/*
 * Exercises RallavikSession, TestServerPassBridge and SharedSignOut against an identity service
 * running in-process. Each test starts its own service, so accounts, tokens and reset codes never
 * carry over between tests. Sessions keep their tokens in a MemoryCredentialStore, which lets a
 * test read, replace or clear the stored token directly to set up resume cases. A port that
 * nothing listens on models a service that cannot be reached.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ZalviLia.Auth;
using ZalviLia.Stubs;
using static ZalviLiaTests.Auth.IdentityStubHost;

namespace ZalviLiaTests.Auth;

public sealed class SessionTests
{
    [Fact]
    public async Task SignInResumeAndSignOutAgainstTheService()
    {
        await using var stub = Start();
        var store = new MemoryCredentialStore();
        var session = new RallavikSession(stub.Home, store, () => false);

        // A wrong password surfaces as IdentityApiException carrying both the HTTP status and the
        // service's message, which are compared together as a tuple.
        var wrong = await Assert.ThrowsAsync<IdentityApiException>(() => session.SignInAsync("rally", "nope"));
        Assert.Equal((401, "That username or password is wrong."), (wrong.StatusCode, wrong.Message));

        // Signing in by e-mail address still yields the account's username, so the service accepts
        // either identifier.
        await session.SignInAsync("rally@example.com", "rallypass1");
        Assert.Equal("rally", session.Account!.Username);
        var first = store.Read()!;

        // A fresh session over the same store resumes it, and the refresh rotates the token.
        var resumed = new RallavikSession(stub.Home, store, () => false);
        Assert.Equal(SessionStatus.SignedIn, await resumed.ResumeAsync());
        Assert.Equal(session.Account.AccountId, resumed.Account!.AccountId);
        Assert.NotEqual(first, store.Read());
        Assert.False(string.IsNullOrEmpty(await resumed.GetFreshAccessTokenAsync()));

        // The token saved before sign-out is written back and must now be refused. This shows that
        // sign-out revoked the token on the service and did not just clear the store.
        var kept = store.Read()!;
        await resumed.SignOutAsync();
        Assert.Null(store.Read());
        store.Write(kept);
        Assert.Equal(SessionStatus.SignedOut, await resumed.ResumeAsync());
    }

    [Fact]
    public async Task ResumeTellsARefusalFromAServiceThatCannotBeReached()
    {
        await using var stub = Start();
        var store = new MemoryCredentialStore();
        // An empty store resumes as SignedOut.
        Assert.Equal(SessionStatus.SignedOut, await new RallavikSession(stub.Home, store, () => false).ResumeAsync());

        // When the service rejects a stored token, the session ends: status SignedOut, a refusal
        // message, and a cleared store.
        store.Write("not-a-token");
        var refused = new RallavikSession(stub.Home, store, () => false);
        Assert.Equal(SessionStatus.SignedOut, await refused.ResumeAsync());
        Assert.Equal("Your sign-in has ended. Sign in again.", refused.RefusalMessage);
        Assert.Null(store.Read());

        store.Write("kept-token");
        // While the game runs, resume reports GameRunning. With no service listening it reports
        // Unverified, keeps the stored token, and hands out no access token.
        Assert.Equal(SessionStatus.GameRunning, await new RallavikSession(stub.Home, store, () => true).ResumeAsync());
        var down = new RallavikSession(new IdentityClient("http://127.0.0.1:" + FreePort() + "/home/"), store, () => false);
        Assert.Equal(SessionStatus.Unverified, await down.ResumeAsync());
        Assert.Equal("kept-token", store.Read());
        Assert.Null(await down.GetFreshAccessTokenAsync());
    }

    [Fact]
    public async Task ForgotAndResetChangeThePasswordWithTheMailedCode()
    {
        await using var stub = Start();
        var session = Session(stub.Home);
        await session.Identity.ForgotPasswordAsync("rally@example.com");
        // The service prints the reset code to its console output. The regex takes the six digits
        // that follow the account's address.
        var code = Regex.Match(stub.Console.ToString(), @"rally@example.com: (\d{6})").Groups[1].Value;

        // The wrong code is chosen so it always differs from the real one. The short password
        // makes the same request fail on a second field as well.
        var wrong = await Assert.ThrowsAsync<IdentityApiException>(() =>
            session.Identity.ResetPasswordAsync("rally@example.com", code == "000000" ? "111111" : "000000", "short"));
        Assert.Equal("That code is wrong or has expired.", wrong.FieldMessage("code"));
        // Upper-case NEWPASSWORD still finds the new-password error, so field names match
        // regardless of case. A field without an error gives null.
        Assert.Equal("Passwords need at least 8 characters.", wrong.FieldMessage("NEWPASSWORD"));
        Assert.Null(wrong.FieldMessage("password"));

        await session.Identity.ResetPasswordAsync("rally@example.com", code, "newpass123");
        // After the reset, the old password fails and the new one works.
        await Assert.ThrowsAsync<IdentityApiException>(() => session.SignInAsync("rally", "rallypass1"));
        await session.SignInAsync("rally", "newpass123");
    }

    [Fact]
    public async Task TheTestServerRouteSignsInWithHomeAndKeepsItsOwnTokens()
    {
        await using var stub = Start();
        var home = Session(stub.Home);
        var testStore = new MemoryCredentialStore();
        // The test-route session gets a bridge that holds the Home session and both clients, which
        // lets it sign in through Home's account.
        var test = new RallavikSession(stub.Test, testStore, () => false, new TestServerPassBridge(home, stub.Home, stub.Test));

        Assert.True(await test.CheckSharesHomeAccountAsync());
        // Signing in with sharesHomeAccount also stores a Home credential, and both sessions end
        // up with the same account id.
        await test.SignInAsync("rally", "rallypass1", sharesHomeAccount: true);

        Assert.True(home.HasStoredCredential);
        Assert.Equal(home.Account!.AccountId, test.Account!.AccountId);
        // The kept token is the test server's: it refreshes there and not at Home.
        await Assert.ThrowsAsync<IdentityApiException>(() => stub.Home.RefreshAsync(testStore.Read()!, default));
        Assert.Equal(SessionStatus.SignedIn, await test.ResumeAsync());
    }

    [Fact]
    public async Task TheBridgeEntersOnlyWhenThePassIsTaken()
    {
        await using var stub = Start();
        var home = Session(stub.Home);
        var bridge = new TestServerPassBridge(home, stub.Home, stub.Test);
        // Before Home holds a credential, the bridge answers NotNow rather than Off.
        Assert.Same(HomeEntry.NotNow, await bridge.TryEnterAsync(true, default));

        await home.SignInAsync("rally", "rallypass1");
        // Once Home is signed in, entry yields tokens with either value of the first argument.
        Assert.NotNull((await bridge.TryEnterAsync(false, default)).Tokens);
        Assert.NotNull((await bridge.TryEnterAsync(true, default)).Tokens);
        Assert.True(bridge.LastKnownTakesPasses);

        // A service started with --test-takes-home-passes false refuses passes, so the bridge
        // reports Off.
        await using var closed = Start("--test-takes-home-passes", "false");
        var closedHome = Session(closed.Home);
        await closedHome.SignInAsync("rally", "rallypass1");
        Assert.Same(HomeEntry.Off, await new TestServerPassBridge(closedHome, closed.Home, closed.Test).TryEnterAsync(true, default));
        // Without asking first, the refused redemption is remembered as "no passes".
        var unasked = new TestServerPassBridge(closedHome, closed.Home, closed.Test, rememberedTakesPasses: true);
        Assert.Same(HomeEntry.Off, await unasked.TryEnterAsync(false, default));
        Assert.False(unasked.LastKnownTakesPasses);
    }

    [Fact]
    public async Task APassCheckThatHangsTimesOutAsUnreachableAndEntersNotNow()
    {
        await using var stub = Start();
        // This listener accepts connections but never answers, so the pass check hangs until
        // ProbeTimeout ends it.
        using var blackhole = new TcpListener(IPAddress.Loopback, 0);
        blackhole.Start();
        var silent = new IdentityClient($"http://127.0.0.1:{((IPEndPoint)blackhole.LocalEndpoint).Port}/test/");
        var home = Session(stub.Home);
        await home.SignInAsync("rally", "rallypass1");
        var bridge = new TestServerPassBridge(home, stub.Home, silent, rememberedTakesPasses: true)
        {
            ProbeTimeout = TimeSpan.FromMilliseconds(300),
        };

        var timeout = await Assert.ThrowsAsync<IdentityApiException>(() => bridge.TakesPassesAsync(default));
        // A timeout is reported with StatusCode 0. The remembered answer stays true, so entry
        // gives NotNow instead of Off.
        Assert.Equal(0, timeout.StatusCode);
        Assert.True(bridge.LastKnownTakesPasses);
        Assert.Same(HomeEntry.NotNow, await bridge.TryEnterAsync(true, default));
    }

    [Fact]
    public async Task SharedSignOutCoversHomeOnlyForTheHomeAccount()
    {
        await using var stub = Start();
        var home = Session(stub.Home);
        var shared = Session(stub.Test, new TestServerPassBridge(home, stub.Home, stub.Test));
        await home.SignInAsync("rally", "rallypass1");
        await shared.SignInAsync("rally", "rallypass1", sharesHomeAccount: true);

        // Both sessions hold the Home account, so a single sign-out clears both stored
        // credentials.
        await SharedSignOut.SignOutAsync(shared, shared, home, null, default);
        Assert.False(home.HasStoredCredential);
        Assert.False(shared.HasStoredCredential);

        await using var closed = Start("--test-takes-home-passes", "false");
        var otherHome = Session(closed.Home);
        var otherShared = Session(closed.Test, new TestServerPassBridge(otherHome, closed.Home, closed.Test));
        await otherHome.SignInAsync("rally", "rallypass1");
        // Here the test route signs in a different account. With passes refused, the two are not
        // covered together, so sign-out leaves Home signed in.
        await otherShared.SignInAsync("pit", "pitstop12", await otherShared.CheckSharesHomeAccountAsync());
        Assert.False(await SharedSignOut.CoversBothAsync(otherShared, otherHome, default));

        await SharedSignOut.SignOutAsync(otherShared, otherShared, otherHome, null, default);
        Assert.True(otherHome.HasStoredCredential);
        Assert.False(otherShared.HasStoredCredential);
    }

    /// <summary>
    /// Binds port 0 to learn a free port, then releases it on return, so a client pointed there
    /// finds no service.
    /// </summary>
    static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
