/*
 * Waits for a lock that a previous launcher may still hold. One try is made; when fallback is
 * true, tryTake is retried about every 250 ms (less near the end) for up to 30 s. delay and
 * elapsed can be injected for tests.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ZalviLia.Updates
{
    public static class LauncherInstallationLock
    {
        public static readonly TimeSpan FallbackWait = TimeSpan.FromSeconds(30);
        public const string BusyMessage = "Another launcher is still open. Close it, then try again.";

        public static async Task<bool> AcquireAsync(bool fallback, Func<bool> tryTake,
            Action<string> progress, Func<TimeSpan, Task> delay = null,
            Func<TimeSpan> elapsed = null)
        {
            if (tryTake())
            {
                return true;
            }
            if (!fallback)
            {
                return false;
            }
            Stopwatch timer = Stopwatch.StartNew();
            delay = delay ?? Task.Delay;
            elapsed = elapsed ?? (() => timer.Elapsed);
            progress("Waiting for the previous launcher to close…");
            while (elapsed() < FallbackWait)
            {
                TimeSpan remaining = FallbackWait - elapsed();
                if (remaining <= TimeSpan.Zero)
                {
                    break;
                }
                // The final wait is shortened to the time left; for example, with 100 ms left it
                // waits 100 ms instead of 250.
                await delay(remaining < TimeSpan.FromMilliseconds(250)
                    ? remaining : TimeSpan.FromMilliseconds(250));
                if (tryTake())
                {
                    return true;
                }
            }
            // After the busy message, the 4 s pause delays returning false.
            progress(BusyMessage);
            await delay(TimeSpan.FromSeconds(4));
            return false;
        }
    }
}
