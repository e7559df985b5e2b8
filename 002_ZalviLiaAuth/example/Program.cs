// The sign-in library's example: against the identity stand-in (stubs/IdentityService), signs in on
// Home, resumes, enters the test server with the Home sign-in, and signs out of both.
// Usage: dotnet run --project 002_ZalviLiaAuth/example -- http://127.0.0.1:PORT USERNAME PASSWORD
using ZalviLia.Auth;
using ZalviLia.Stubs;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: AuthExample <stand-in url> <username> <password>");
    return 2;
}
var baseUrl = args[0].TrimEnd('/');
var homeIdentity = new IdentityClient(baseUrl + "/home/");
var testIdentity = new IdentityClient(baseUrl + "/test/");
var home = new RallavikSession(homeIdentity, new MemoryCredentialStore(), () => false);
var bridge = new TestServerPassBridge(home, homeIdentity, testIdentity);
var test = new RallavikSession(testIdentity, new MemoryCredentialStore(), () => false, bridge);

try
{
    await home.SignInAsync(args[1], args[2]);
    Console.WriteLine($"Home sign-in: {home.Account?.Username} ({home.Account?.AccountId})");
    Console.WriteLine($"Home resume: {await home.ResumeAsync()}");

    var entry = await bridge.TryEnterAsync(askFirst: true, CancellationToken.None);
    Console.WriteLine($"Test server entry: {(entry.Tokens is not null ? "entered" : entry.SwitchedOff ? "off" : "not now")}");
    if (entry.Tokens is not null)
    {
        await test.SignInAsync(args[1], args[2], sharesHomeAccount: true);
        Console.WriteLine($"Test server sign-in with Home: {test.Account?.Username}, shares Home: {test.SharesHomeAccount}");
    }

    await SharedSignOut.SignOutAsync(test, test, home, Console.Error.WriteLine, CancellationToken.None);
    Console.WriteLine($"Signed out: Home stored {home.HasStoredCredential}, test server stored {test.HasStoredCredential}");
    return 0;
}
catch (IdentityApiException ex)
{
    Console.Error.WriteLine($"Failed ({ex.StatusCode}): {ex.Message}");
    return 1;
}
