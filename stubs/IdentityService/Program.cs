// Stand-in for the identity services of Home ("/home/") and of the test server ("/test/"): sign-in
// services are not rebuilt. One small in-memory ASP.NET Core service that answers every call of
// ZalviLia.Auth.IdentityClient for real. Start it with --urls http://127.0.0.1:PORT.
// Options: --accounts FILE (default accounts.txt beside it: "username email password" a line),
// --account user:email:password, --access-lifetime SECONDS (300), --home-issues-passes false,
// --test-takes-home-passes false. Reset codes are written to the console: it has no mail.
using System.Security.Cryptography;
using ZalviLia.Auth;

await IdentityStub.Build(args, Console.Out).RunAsync();

public static class IdentityStub
{
    sealed record Account(Guid Id, string Username, string Email)
    {
        public string Password { get; set; } = "";
    }

    sealed record Grant(Guid AccountId, string Realm, DateTime ExpiresUtc);

    sealed record Pass(Guid AccountId, string Challenge);

    public sealed record LoginBody(string? UsernameOrEmail, string? Password);
    public sealed record RefreshBody(string? RefreshToken);
    public sealed record EmailBody(string? Email);
    public sealed record ResetBody(string? Email, string? Code, string? NewPassword);
    public sealed record ChallengeBody(string? Challenge);
    public sealed record RedeemBody(string? Pass, string? Verifier);

    public static WebApplication Build(string[] args, TextWriter console)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var config = app.Configuration;

        var gate = new object();
        var accounts = new List<Account>();
        var access = new Dictionary<string, Grant>();
        var refresh = new Dictionary<string, Grant>();
        var resetCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var passes = new Dictionary<string, Pass>();
        var lifetime = config.GetValue("access-lifetime", 300);
        var homeIssuesPasses = config.GetValue("home-issues-passes", true);
        var testTakesHomePasses = config.GetValue("test-takes-home-passes", true);

        var seed = config["accounts"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.txt");
        var lines = File.Exists(seed) ? File.ReadAllLines(seed).ToList() : new List<string>();
        if (config["account"] is { } extra) lines.Add(extra.Replace(':', ' '));
        foreach (var line in lines.Where(l => !l.TrimStart().StartsWith('#')))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3)
                accounts.Add(new Account(Guid.NewGuid(), parts[0], parts[1]) { Password = parts[2] });
        }

        static IResult Error(int status, string error, string message, Dictionary<string, string>? fields = null)
            => Results.Json(new { error, message, fields }, statusCode: status);

        static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        object Issue(Guid accountId, string realm)
        {
            var tokens = new { accessToken = Token(), refreshToken = Token(), expiresIn = lifetime };
            access[tokens.accessToken] = new Grant(accountId, realm, DateTime.UtcNow.AddSeconds(lifetime));
            refresh[tokens.refreshToken] = new Grant(accountId, realm, DateTime.MaxValue);
            return tokens;
        }

        Grant? Bearer(HttpContext context, string realm)
        {
            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header[7..] : "";
            return access.TryGetValue(token, out var grant) && grant.Realm == realm && grant.ExpiresUtc > DateTime.UtcNow ? grant : null;
        }

        var realms = app.MapGroup("/{realm:regex(^(home|test)$)}");

        realms.MapPost("/login", (string realm, LoginBody body) =>
        {
            var fields = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(body.UsernameOrEmail)) fields["usernameOrEmail"] = "Enter your username or email.";
            if (string.IsNullOrEmpty(body.Password)) fields["password"] = "Enter your password.";
            if (fields.Count > 0) return Error(400, "invalid_request", "Fill in the highlighted fields.", fields);
            lock (gate)
            {
                var account = accounts.FirstOrDefault(a =>
                    (string.Equals(a.Username, body.UsernameOrEmail, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(a.Email, body.UsernameOrEmail, StringComparison.OrdinalIgnoreCase))
                    && a.Password == body.Password);
                return account is null
                    ? Error(401, "invalid_credentials", "That username or password is wrong.")
                    : Results.Ok(Issue(account.Id, realm));
            }
        });

        realms.MapPost("/refresh", (string realm, RefreshBody body) =>
        {
            lock (gate)
            {
                if (body.RefreshToken is null || !refresh.TryGetValue(body.RefreshToken, out var grant) || grant.Realm != realm)
                    return Error(401, "invalid_grant", "Your sign-in has ended. Sign in again.");
                // Rotation: the old refresh token is spent.
                refresh.Remove(body.RefreshToken);
                return Results.Ok(Issue(grant.AccountId, realm));
            }
        });

        realms.MapPost("/logout", (string realm, RefreshBody body) =>
        {
            lock (gate)
            {
                if (body.RefreshToken is not null && refresh.TryGetValue(body.RefreshToken, out var grant) && grant.Realm == realm)
                    refresh.Remove(body.RefreshToken);
            }
            return Results.NoContent();
        });

        realms.MapPost("/forgot-password", (string realm, EmailBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || !body.Email.Contains('@'))
                return Error(400, "invalid_request", "Enter the email address of your account.",
                    new() { ["email"] = "Enter the email address of your account." });
            lock (gate)
            {
                if (accounts.Any(a => string.Equals(a.Email, body.Email, StringComparison.OrdinalIgnoreCase)))
                {
                    var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                    resetCodes[body.Email] = code;
                    console.WriteLine($"[{realm}] reset code for {body.Email}: {code}");
                }
            }
            return Results.NoContent();
        });

        realms.MapPost("/reset-password", (string realm, ResetBody body) =>
        {
            lock (gate)
            {
                var fields = new Dictionary<string, string>();
                if (body.Email is null || !resetCodes.TryGetValue(body.Email, out var code) || code != body.Code)
                    fields["code"] = "That code is wrong or has expired.";
                if ((body.NewPassword ?? "").Length < 8)
                    fields["newPassword"] = "Passwords need at least 8 characters.";
                if (fields.Count > 0) return Error(400, "invalid_request", "The password was not changed.", fields);
                resetCodes.Remove(body.Email!);
                var account = accounts.First(a => string.Equals(a.Email, body.Email, StringComparison.OrdinalIgnoreCase));
                account.Password = body.NewPassword!;
                return Results.NoContent();
            }
        });

        realms.MapGet("/me", (string realm, HttpContext context) =>
        {
            lock (gate)
            {
                var grant = Bearer(context, realm);
                if (grant is null) return Error(401, "invalid_token", "Your sign-in has ended. Sign in again.");
                var account = accounts.First(a => a.Id == grant.AccountId);
                return Results.Ok(new { accountId = account.Id, username = account.Username, email = account.Email });
            }
        });

        realms.MapPost("/test-server-pass", (string realm, ChallengeBody body, HttpContext context) =>
        {
            if (realm != "home" || !homeIssuesPasses) return Error(404, "not_found", "Home passes are switched off.");
            lock (gate)
            {
                var grant = Bearer(context, realm);
                if (grant is null) return Error(401, "invalid_token", "Your sign-in has ended. Sign in again.");
                if (string.IsNullOrEmpty(body.Challenge))
                    return Error(400, "invalid_request", "A challenge is required.", new() { ["challenge"] = "A challenge is required." });
                var pass = Token();
                passes[pass] = new Pass(grant.AccountId, body.Challenge);
                return Results.Ok(new { pass });
            }
        });

        realms.MapPost("/home-pass", (string realm, RedeemBody body) =>
        {
            if (realm != "test" || !testTakesHomePasses) return Error(404, "not_found", "This server takes no Home passes.");
            lock (gate)
            {
                if (body.Pass is null || body.Verifier is null || !passes.Remove(body.Pass, out var pass)
                    || TestServerPassSecret.ChallengeFor(body.Verifier) != pass.Challenge)
                    return Error(400, "invalid_grant", "That Home pass is not valid.");
                return Results.Ok(Issue(pass.AccountId, realm));
            }
        });

        realms.MapGet("/home-passes", (string realm) => Results.Ok(new { takes = realm == "test" && testTakesHomePasses }));

        return app;
    }
}
