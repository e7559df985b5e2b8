namespace ZalviLia.Auth;

/// <summary>
/// A call to an identity service that failed. <see cref="StatusCode"/> is the HTTP status, or 0 when the
/// service could not be reached; <see cref="Exception.Message"/> is shown to the user as it stands. The
/// service's error code (<c>error</c>) is accepted for the callers' call form; nothing reads it.
/// </summary>
public sealed class IdentityApiException : Exception
{
    readonly IReadOnlyDictionary<string, string>? _fields;

    public IdentityApiException(int statusCode, string? error, string message,
        IReadOnlyDictionary<string, string>? fields, Exception? innerException)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        _fields = fields;
    }

    public int StatusCode { get; }

    /// <summary>The service's message for one form field, null when it named none.</summary>
    public string? FieldMessage(string field)
    {
        if (_fields is null) return null;
        foreach (var pair in _fields)
            if (string.Equals(pair.Key, field, StringComparison.OrdinalIgnoreCase))
                return pair.Value;
        return null;
    }
}
