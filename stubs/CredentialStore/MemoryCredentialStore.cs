// Stand-in for Windows Credential Manager (WindowsCredentialStore), which runs only on Windows:
// keeps the refresh token in memory for runs and tests on this machine.
using ZalviLia.Auth;

namespace ZalviLia.Stubs;

public sealed class MemoryCredentialStore : ISessionCredentialStore
{
    string? _value;

    public string? Read() => _value;

    public void Write(string refreshToken) => _value = refreshToken;

    public void Delete() => _value = null;
}
