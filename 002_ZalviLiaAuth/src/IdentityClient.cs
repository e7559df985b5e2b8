/*
 * Each public method maps to one GET or POST on a path relative to the base URL and goes through
 * SendAsync. SendAsync adds the JSON body and bearer header, sends on one static HttpClient, and
 * reads the answer as the requested type. A non-success status goes to FailureAsync, which builds
 * the exception from the service's error body.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalviLia.Auth;

/// <summary>
/// <see cref="IIdentityClient"/> over HTTP with JSON, one per identity service. A failed answer becomes an
/// <see cref="IdentityApiException"/> with the service's message and field messages; no connection or a
/// timeout becomes one with status 0. A cancellation by the caller stays an OperationCanceledException.
/// </summary>
public sealed class IdentityClient : IIdentityClient
{
    /// <summary>
    /// Used as the exception message, so the user sees this text unchanged.
    /// </summary>
    public const string UnreachableMessage = "Couldn't reach Rallavik — check your connection and try again.";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so anonymous bodies
    /// serialise as {"usernameOrEmail":...} and "expiresIn" binds to ExpiresIn.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client for every instance and service; when the 15-second timeout runs out, HttpClient
    /// raises OperationCanceledException, which SendAsync maps to status 0.
    /// </summary>
    static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    readonly Uri _baseUrl;

    /// <param name="baseUrl">The service's base URL; a missing trailing "/" is added.</param>
    public IdentityClient(string baseUrl)
    {
        _baseUrl = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/", UriKind.Absolute);
    }

    public Task<TokenResponse> LoginAsync(string usernameOrEmail, string password, CancellationToken cancellationToken)
        => SendAsync<TokenResponse>(HttpMethod.Post, "login", new { usernameOrEmail, password }, null, cancellationToken);

    public Task<TokenResponse> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
        => SendAsync<TokenResponse>(HttpMethod.Post, "refresh", new { refreshToken }, null, cancellationToken);

    /// <summary>
    /// Asking for object makes SendAsync skip the response body and return null.
    /// </summary>
    public Task LogoutAsync(string refreshToken, CancellationToken cancellationToken)
        => SendAsync<object>(HttpMethod.Post, "logout", new { refreshToken }, null, cancellationToken);

    public Task ForgotPasswordAsync(string email, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Post, "forgot-password", new { email }, null, cancellationToken);

    public Task ResetPasswordAsync(string email, string code, string newPassword, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Post, "reset-password", new { email, code, newPassword }, null, cancellationToken);

    public Task<MeResponse> GetMeAsync(string accessToken, CancellationToken cancellationToken)
        => SendAsync<MeResponse>(HttpMethod.Get, "me", null, accessToken, cancellationToken);

    public Task<TestServerPass> RequestTestServerPassAsync(string accessToken, string challenge, CancellationToken cancellationToken)
        => SendAsync<TestServerPass>(HttpMethod.Post, "test-server-pass", new { challenge }, accessToken, cancellationToken);

    public Task<TokenResponse> RedeemHomePassAsync(string pass, string verifier, CancellationToken cancellationToken)
        => SendAsync<TokenResponse>(HttpMethod.Post, "home-pass", new { pass, verifier }, null, cancellationToken);

    /// <summary>
    /// Reads the answer {"takes":true|false}.
    /// </summary>
    public async Task<bool> TakesHomePassesAsync(CancellationToken cancellationToken)
        => (await SendAsync<HomePasses>(HttpMethod.Get, "home-passes", null, null, cancellationToken)).Takes;

    sealed class HomePasses
    {
        public bool Takes { get; set; }
    }

    /// <summary>
    /// The error body shape {error, message, fields} that FailureAsync tries to read.
    /// </summary>
    sealed class ErrorBody
    {
        public string? Error { get; set; }
        public string? Message { get; set; }
        public Dictionary<string, string>? Fields { get; set; }
    }

    async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? bearer, CancellationToken cancellationToken)
    {
        // The using disposes the request and any JSON content built for it.
        using var request = new HttpRequestMessage(method, new Uri(_baseUrl, path));
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);
        if (bearer is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        try
        {
            using var response = await SharedHttp.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw await FailureAsync(response, cancellationToken);
            // Logout, forgot-password and reset-password ignore whatever body comes back.
            if (typeof(T) == typeof(object))
                return default!;
            // A literal JSON null deserialises to null; it becomes an exception carrying the
            // success status code.
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
                ?? throw new IdentityApiException((int)response.StatusCode, null, "Rallavik sent an empty answer.", null, null);
        }
        catch (HttpRequestException ex)
        {
            // Covers DNS failures and refused or dropped connections.
            throw new IdentityApiException(0, null, UnreachableMessage, null, ex);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout, not the caller's cancellation.
            throw new IdentityApiException(0, null, UnreachableMessage, null, ex);
        }
        catch (JsonException ex)
        {
            // Unreadable success bodies also get status 0, which RallavikSession.IsRefusal treats
            // as not a refusal.
            throw new IdentityApiException(0, null, "Rallavik sent an answer the launcher can't read.", null, ex);
        }
    }

    static async Task<IdentityApiException> FailureAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        ErrorBody? error = null;
        // Either failure leaves error null, so a non-JSON body such as an HTML error page falls
        // back to the generic message.
        try { error = await response.Content.ReadFromJsonAsync<ErrorBody>(Json, cancellationToken); }
        catch (JsonException) { }
        catch (NotSupportedException) { }
        // Example: a 503 with no message gives "Rallavik couldn't do that right now (503)."
        var message = string.IsNullOrWhiteSpace(error?.Message)
            ? $"Rallavik couldn't do that right now ({(int)response.StatusCode})."
            : error!.Message!;
        // Field messages are kept for FieldMessage lookups.
        return new IdentityApiException((int)response.StatusCode, error?.Error, message, error?.Fields, null);
    }
}
