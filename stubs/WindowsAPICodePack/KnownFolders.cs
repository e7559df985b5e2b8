// Stand-in for KnownFolders.Downloads.Path of Microsoft.WindowsAPICodePack.Shell, which NuGet does not
// serve: asks Windows for the user's Downloads folder (SHGetKnownFolderPath), and falls back to the
// Downloads folder in the user's profile.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public static class KnownFolders
    {
        public static KnownFolder Downloads { get; } = new KnownFolder(new Guid("374DE290-123F-4565-9164-39C4925E467B"), "Downloads");
    }

    public sealed class KnownFolder
    {
        readonly Guid _id;
        readonly string _fallbackName;

        internal KnownFolder(Guid id, string fallbackName)
        {
            _id = id;
            _fallbackName = fallbackName;
        }

        public string Path
        {
            get
            {
                if (OperatingSystem.IsWindows() && SHGetKnownFolderPath(_id, 0, IntPtr.Zero, out var pointer) == 0)
                {
                    try { return Marshal.PtrToStringUni(pointer); }
                    finally { Marshal.FreeCoTaskMem(pointer); }
                }
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), _fallbackName);
            }
        }

        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);
    }
}
