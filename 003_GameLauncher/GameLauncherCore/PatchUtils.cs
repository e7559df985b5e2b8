namespace GameLauncherCore;

public static class PatchUtils
{
    /// <summary>The running launcher's exe path.</summary>
    public static string GetCurrentExecutablePath()
        => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ZalviLia.exe");
}
