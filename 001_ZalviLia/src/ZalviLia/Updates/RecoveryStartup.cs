using System;
using System.Globalization;
using System.IO;

namespace ZalviLia.Updates
{
    /// <summary>What start-up does while an interrupted update is pending.</summary>
    public enum RecoveryAction
    {
        /// <summary>Start the helper again with --recover.</summary>
        RestartHelper,
        /// <summary>The game holds the files: ask the player to close it and exit.</summary>
        ExitForUpdate,
        /// <summary>Open the launcher with the repair notice.</summary>
        RepairLauncher,
    }

    /// <summary>
    /// Counts recovery attempts in .rallavik-update/recovery-attempts. The first attempts run at
    /// once; after that each waits longer than the last, up to a day.
    /// </summary>
    public static class RecoveryStartup
    {
        public const int FreeAttempts = 3;
        public static readonly TimeSpan FirstWait = TimeSpan.FromMinutes(15);
        public static readonly TimeSpan LongestWait = TimeSpan.FromDays(1);

        /// <summary>Records an attempt and says whether it may run now.</summary>
        public static bool TryBeginAttempt(string root, DateTime utcNow)
        {
            int count;
            DateTime last;
            Read(root, out count, out last);
            if (!MayAttempt(count, last, utcNow))
            {
                return false;
            }
            string path = RecordPath(root);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, (count + 1).ToString(CultureInfo.InvariantCulture) + " "
                + utcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        public static void Reset(string root)
        {
            string path = RecordPath(root);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public static RecoveryAction Next(string root, bool gameRunning, bool restartedAfterUpdate)
        {
            if (gameRunning)
            {
                return RecoveryAction.ExitForUpdate;
            }
            if (restartedAfterUpdate)
            {
                return RecoveryAction.RepairLauncher;
            }
            int count;
            DateTime last;
            Read(root, out count, out last);
            return MayAttempt(count, last, DateTime.UtcNow)
                ? RecoveryAction.RestartHelper : RecoveryAction.RepairLauncher;
        }

        /// <summary>The wait after <paramref name="count"/> attempts: doubling from FirstWait.</summary>
        public static TimeSpan WaitAfter(int count)
        {
            if (count < FreeAttempts)
            {
                return TimeSpan.Zero;
            }
            int doublings = Math.Min(count - FreeAttempts, 16);
            long ticks = FirstWait.Ticks << doublings;
            return ticks >= LongestWait.Ticks ? LongestWait : TimeSpan.FromTicks(ticks);
        }

        static bool MayAttempt(int count, DateTime last, DateTime utcNow)
        {
            return utcNow - last >= WaitAfter(count);
        }

        static void Read(string root, out int count, out DateTime last)
        {
            count = 0;
            last = DateTime.MinValue;
            string path = RecordPath(root);
            if (!File.Exists(path))
            {
                return;
            }
            string[] parts = File.ReadAllText(path).Split(' ');
            long ticks;
            if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out count)
                && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out ticks)
                && ticks <= DateTime.MaxValue.Ticks)
            {
                last = new DateTime(ticks, DateTimeKind.Utc);
            }
        }

        static string RecordPath(string root)
        {
            return Path.Combine(root, UpdateSafety.StateFolderName, "recovery-attempts");
        }
    }
}
