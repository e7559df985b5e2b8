namespace ZalviLia.Auth;

/// <summary>The credential store could not read, keep or remove the session credential.</summary>
public sealed class CredentialStoreException : Exception
{
    public CredentialStoreException(string message) : base(message)
    {
    }
}
