/*
 * Keeps one refresh token per target string as a generic Windows credential, calling Advapi32
 * directly through P/Invoke. Read copies the credential blob out of the buffer the system
 * allocates, decodes it as UTF-8 and frees the buffer; a missing target, empty blob or whitespace
 * value all come back as null. Write copies the token into a temporary unmanaged buffer, saves it,
 * then reads it back and deletes the target and throws when the stored value differs. Delete
 * treats not-found as success, so removing an already-missing entry is not an error.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZalviLia.Auth;

/// <summary>
/// Windows Credential Manager storage, one target per environment.
/// </summary>
public sealed class WindowsCredentialStore : ISessionCredentialStore
{
    public const string ApplicationIdentifier = "com.galvoza.rallavik";

    const uint GenericCredential = 1;
    const uint PersistLocalMachine = 2;
    const int ErrorNotFound = 1168;

    readonly string _target;

    public WindowsCredentialStore(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
            throw new ArgumentException("A credential target is required.", nameof(target));
        _target = target;
    }

    public static string TargetFor(string environment)
    {
        // Trimming and lower-casing map variants to one target: " Staging " gives
        // "com.galvoza.rallavik:staging:refresh-token", and null or blank gives the "unknown"
        // segment.
        var value = string.IsNullOrWhiteSpace(environment) ? "unknown" : environment.Trim().ToLowerInvariant();
        return ApplicationIdentifier + ":" + value + ":refresh-token";
    }

    public string Target => _target;

    public string? Read()
    {
        // On success the system allocates the structure behind pointer, which must be released
        // with CredFree; the finally below does that on every path.
        if (!CredRead(_target, GenericCredential, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            // Not-found is the normal empty state, so it becomes null rather than an exception.
            if (error == ErrorNotFound)
                return null;
            throw new CredentialStoreException($"Windows Credential Manager read failed ({error}).");
        }

        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
                return null;
            var bytes = new byte[(int)credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            var value = Encoding.UTF8.GetString(bytes);
            // Clears the byte copy; the decoded string still holds the token.
            Array.Clear(bytes, 0, bytes.Length);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        finally
        {
            CredFree(pointer);
        }
    }

    public void Write(string refreshToken)
    {
        // Blank tokens are refused because Read reports a blank value as null, so one could never
        // be read back.
        if (string.IsNullOrWhiteSpace(refreshToken))
            throw new ArgumentException("A refresh token is required.", nameof(refreshToken));

        var bytes = Encoding.UTF8.GetBytes(refreshToken);
        // The native structure takes the blob as a raw pointer, so the bytes go into unmanaged
        // memory, freed in the finally whether or not the write succeeds.
        var blob = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new Credential
            {
                Type = GenericCredential,
                TargetName = _target,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = PersistLocalMachine,
                UserName = Environment.UserName,
            };
            if (!CredWrite(ref credential, 0))
                throw new CredentialStoreException($"Windows Credential Manager write failed ({Marshal.GetLastWin32Error()}).");
        }
        finally
        {
            Marshal.FreeCoTaskMem(blob);
            Array.Clear(bytes, 0, bytes.Length);
        }

        // If another writer changed or removed the value in the meantime, do not claim the token as the session.
        if (!string.Equals(Read(), refreshToken, StringComparison.Ordinal))
        {
            // Deletes whatever the target now holds; any failure is swallowed so the exception
            // below is the one the caller sees.
            try { Delete(); }
            catch { }
            throw new CredentialStoreException("Windows Credential Manager did not keep the session credential.");
        }
    }

    public void Delete()
    {
        // Treating not-found as success makes repeated deletes harmless.
        if (!CredDelete(_target, GenericCredential, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound)
                throw new CredentialStoreException($"Windows Credential Manager delete failed ({error}).");
        }
    }

    /// <summary>
    /// Sequential Unicode layout so field order and string marshalling match the native
    /// wide-character credential structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report this call's error code.
    /// </summary>
    [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredWrite([In] ref Credential credential, uint flags);

    [DllImport("Advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("Advapi32.dll", EntryPoint = "CredFree")]
    static extern void CredFree(IntPtr buffer);
}
