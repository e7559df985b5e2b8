namespace SelfPatcherCore
{
    /// <summary>
    /// What the self-update helper reports while it runs: log lines, progress through the
    /// instruction list, and whether the launcher can be started again.
    /// </summary>
    public interface ISelfPatcherListener
    {
        void OnLogAppeared(string text);

        void OnProgressChanged(int done, int total);

        void OnSuccess();

        void OnFail(string message);
    }
}
