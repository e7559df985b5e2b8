using System;
using SelfPatcherCore;

namespace SelfPatcher
{
    /// <summary>
    /// SelfPatcher.exe, started by HelperHandoff: applies an update (or recovers one with
    /// --recover), then starts the launcher again.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            ConsoleListener listener = new ConsoleListener();
            SelfPatcherCore.SelfPatcher patcher = new SelfPatcherCore.SelfPatcher(listener);
            patcher.Run(args);
            // Exits the process with code 0 once the launcher has started.
            patcher.ExecutePostSelfPatcher();
            return listener.Failed ? 1 : 0;
        }

        sealed class ConsoleListener : ISelfPatcherListener
        {
            public bool Failed { get; private set; }

            public void OnLogAppeared(string text) => Console.WriteLine(text);

            public void OnProgressChanged(int done, int total) => Console.WriteLine(done + "/" + total);

            public void OnSuccess() => Console.WriteLine("Update finished; starting the launcher.");

            public void OnFail(string message)
            {
                Failed = true;
                Console.Error.WriteLine(message);
            }
        }
    }
}
