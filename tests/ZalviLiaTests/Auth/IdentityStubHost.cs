/*
 * Starts the identity service from ZalviLia.Stubs inside the test process, so tests reach it over
 * real HTTP on a loopback port. Home and Test are clients for its home/ and test/ routes. Session
 * builds a session over an in-memory credential store that reports no game running unless told
 * otherwise.
 */
using Microsoft.AspNetCore.Builder;
using ZalviLia.Auth;
using ZalviLia.Stubs;

namespace ZalviLiaTests.Auth;

/// <summary>The identity stand-in, started in-process on a free loopback port.</summary>
public sealed class IdentityStubHost : IAsyncDisposable
{
    readonly WebApplication app;
    public readonly StringWriter Console = new();
    public readonly string Url;

    IdentityStubHost(params string[] options)
    {
        // Accounts come from stubs/IdentityService/accounts.txt: rally/rallypass1 and pit/pitstop12.
        app = IdentityStub.Build(new[] { "--urls", "http://127.0.0.1:0" }
            .Concat(options).ToArray(), TextWriter.Synchronized(Console));
        app.StartAsync().GetAwaiter().GetResult();
        // Port 0 lets the system pick a free port, so the real address is known only after start.
        // The trailing slash lets route names be appended directly.
        Url = app.Urls.First() + "/";
    }

    public static IdentityStubHost Start(params string[] options) => new(options);

    public IdentityClient Home => new(Url + "home/");
    public IdentityClient Test => new(Url + "test/");

    public static RallavikSession Session(IIdentityClient identity, IHomeSignIn? bridge = null, Func<bool>? gameRunning = null)
        => new(identity, new MemoryCredentialStore(), gameRunning ?? (() => false), bridge);

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
