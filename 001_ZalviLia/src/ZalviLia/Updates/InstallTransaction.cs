/*
 * Replaces launcher files as a journaled transaction. Apply turns an instruction file into copy
 * and delete operations limited to the install root. It backs up each target, or records that the
 * target did not exist, in a state folder, and saves an XML journal durably. It then runs each
 * operation through temporary copies and finally writes a "committed" marker. A journal without
 * that marker means an interrupted update. Apply and Recover both check for this, and Recover
 * restores every backup before writing the same marker. Each step stops or defers when the game is
 * running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace ZalviLia.Updates
{
    /// <summary>
    /// Stored as journal.xml through XmlSerializer, which reads and writes these public fields.
    /// </summary>
    public sealed class UpdateJournal
    {
        public List<UpdateBackup> Files = new List<UpdateBackup>();
    }

    public sealed class UpdateBackup
    {
        /// <summary>
        /// RelativePath is the path below root.
        /// </summary>
        public string RelativePath;
        /// <summary>
        /// BackupName is a bare file name in the state folder, numbered by position: "0.bak",
        /// "1.bak", and so on.
        /// </summary>
        public string BackupName;
        /// <summary>
        /// When Existed is false, recovery deletes the target instead of restoring it.
        /// </summary>
        public bool Existed;
    }

    public sealed class InstallTransaction
    {
        private sealed class Operation
        {
            public string Source;
            public string Target;
            /// <summary>
            /// When Delete is true, Target is removed and Source is ignored.
            /// </summary>
            public bool Delete;
        }

        readonly string root;
        readonly string state;
        readonly Func<bool> gameRunning;
        readonly Func<DateTime> utcNow;

        public string LastError { get; private set; }

        public InstallTransaction(string root, Func<bool> gameRunning,
            Func<DateTime> utcNow = null)
        {
            // The Substring(root.Length + 1) calls below assume paths start with this normalized
            // root plus one separator.
            this.root = UpdateSafety.DirectoryPath(root);
            state = Path.Combine(this.root, ".rallavik-update", "transaction");
            this.gameRunning = gameRunning;
            // Used only as the timestamp passed to RecoveryStartup.TryBeginAttempt.
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Pending means the journal exists without the committed marker. The journal appears only
        /// after every backup is written, so its presence means the backups are complete.
        /// </summary>
        public static bool NeedsRecovery(string root)
        {
            return File.Exists(Path.Combine(root, ".rallavik-update", "transaction", "journal.xml"))
                && !File.Exists(Path.Combine(root, ".rallavik-update", "transaction", "committed"));
        }
        
        public SwapResult Apply(string instructionsPath, Action<int, int> progress = null)
        {
            // Nothing is touched while the game runs, and an unfinished earlier transaction is
            // recovered before any new update starts.
            if (gameRunning())
            {
                return SwapResult.Deferred;
            }
            if (NeedsRecovery(root))
            {
                return Recover();
            }
            try
            {
                UpdateSafety.RejectReparsePoints(state, root);
                // Leftover temporary copies from the previous journal's targets are swept before
                // the state folder is deleted below.
                CleanupTemporaryCopies();
                List<Operation> instructions = ReadInstructions(instructionsPath);
                foreach (string target in instructions.Select(o => o.Target).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    CleanTemporaryCopies(target);
                }
                // The state folder is deleted only when no recovery is pending. Recreating it
                // empty lets backup numbering restart at 0 and keeps CopyDurably's CreateNew from
                // colliding.
                if (Directory.Exists(state))
                {
                    Directory.Delete(state, true);
                }
                Directory.CreateDirectory(state);
                UpdateJournal journal = new UpdateJournal();
                // There is one backup per distinct target, compared case-insensitively. For
                // example, operations on a.dll, A.DLL and b.txt give two entries, 0.bak and 1.bak,
                // holding the bytes from before the update.
                foreach (string target in instructions.Select(o => o.Target).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    UpdateBackup backup = new UpdateBackup
                    {
                        RelativePath = target.Substring(root.Length + 1),
                        BackupName = journal.Files.Count + ".bak",
                        Existed = File.Exists(target)
                    };
                    // Targets that did not exist still take a journal number, but no backup file
                    // is written for them.
                    if (backup.Existed)
                    {
                        CopyDurably(target, Path.Combine(state, backup.BackupName));
                    }
                    journal.Files.Add(backup);
                }
                // Once the journal is saved, any interruption leaves NeedsRecovery true.
                SaveJournal(journal);
                for (int index = 0; index < instructions.Count; index++)
                {
                    if (gameRunning())
                    {
                        // The throw goes to the catch below, which calls Recover; Recover returns
                        // RecoveryRequired while the game is still running.
                        throw new IOException("Game started during launcher update.");
                    }
                    Operation operation = instructions[index];
                    UpdateSafety.RejectReparsePoints(operation.Target, root);
                    if (operation.Delete)
                    {
                        Retry(() => DeleteIfPresent(operation.Target));
                    }
                    else
                    {
                        Retry(() => AtomicCopy(operation.Source, operation.Target));
                    }
                    if (progress != null)
                    {
                        // Reports the completed count and the total; for example, (3, 10) after
                        // the third of ten operations.
                        progress(index + 1, instructions.Count);
                    }
                }
                // Writing this marker is the commit point; any failure before it rolls the update
                // back.
                WriteDurably(Path.Combine(state, "committed"), new byte[] { 1 });
                return SwapResult.Applied;
            }
            catch (Exception exception)
            {
                LastError = exception.ToString();
                // When the failure happens before the journal is saved, no operation has run, so
                // Failed is returned without restoring anything.
                return NeedsRecovery(root) ? Recover() : SwapResult.Failed;
            }
        }

        public SwapResult Recover()
        {
            // With no pending journal, the result is Restored; the recovery-attempt record is
            // reset only when the game is not running.
            if (!NeedsRecovery(root))
            {
                if (!gameRunning())
                {
                    RecoveryStartup.Reset(root);
                }
                return SwapResult.Restored;
            }
            if (gameRunning())
            {
                return SwapResult.RecoveryRequired;
            }
            try
            {
                UpdateSafety.RejectReparsePoints(state, root);
                // RecoveryStartup decides whether another attempt may begin now; if not, nothing
                // is restored and recovery stays pending.
                if (!RecoveryStartup.TryBeginAttempt(root, utcNow()))
                {
                    return SwapResult.RecoveryRequired;
                }
                UpdateJournal journal;
                using (FileStream file = File.OpenRead(Path.Combine(state, "journal.xml")))
                {
                    journal = (UpdateJournal)new System.Xml.Serialization.XmlSerializer(
                        typeof(UpdateJournal)).Deserialize(file);
                }
                // Restore the launcher executable last so an interrupted
                // recovery still launches this journaled state on next start.
                foreach (UpdateBackup backup in journal.Files
                    .OrderBy(e => e.RelativePath.Equals(
                        "ZalviLia.exe", StringComparison.OrdinalIgnoreCase)))
                {
                    // Journal entries are read from disk, so each path is checked again; a
                    // protected or outside path throws and recovery stays pending.
                    string target = ValidateTarget(Path.Combine(root, backup.RelativePath));
                    // A BackupName with any directory part is rejected, so it can only name a file
                    // in the state folder.
                    if (backup.BackupName != Path.GetFileName(backup.BackupName))
                    {
                        throw new IOException("Invalid backup path.");
                    }
                    if (gameRunning())
                    {
                        return SwapResult.RecoveryRequired;
                    }
                    CleanTemporaryCopies(target);
                    if (backup.Existed)
                    {
                        string backupPath = Path.Combine(state, backup.BackupName);
                        // Files that already match their backup are skipped, so a repeated
                        // recovery does not rewrite them. SameBytes throws when the backup is
                        // missing.
                        if (!SameBytes(backupPath, target))
                        {
                            Retry(() => AtomicCopy(backupPath, target));
                        }
                    }
                    else
                    {
                        Retry(() => DeleteIfPresent(target));
                    }
                }
                // After the marker is written and RecoveryStartup is reset, NeedsRecovery is
                // false.
                WriteDurably(Path.Combine(state, "committed"), new byte[] { 1 });
                RecoveryStartup.Reset(root);
                return SwapResult.Restored;
            }
            catch (Exception exception)
            {
                // The new error is appended after any earlier Apply error instead of replacing it.
                LastError = LastError + Environment.NewLine + exception;
                return SwapResult.RecoveryRequired;
            }
        }
        
        private List<Operation> ReadInstructions(string instructionsPath)
        {
            // The update cache is the folder holding the instruction file, and it must lie inside
            // root.
            string cache = Path.GetDirectoryName(Path.GetFullPath(instructionsPath));
            if (!UpdateSafety.IsInside(cache, root))
            {
                throw new IOException("Update cache is outside installation.");
            }
            UpdateSafety.RejectReparsePoints(instructionsPath, root);
            // The text is split on "><" and the first segment is ignored. For example,
            // "x><_#MOVE#_><C:\i\cache\a.dll><C:\i\a.dll" yields one copy from cache\a.dll to
            // C:\i\a.dll.
            string[] segments = File.ReadAllText(instructionsPath).Split(new string[] { "><" }, StringSplitOptions.None);
            if (segments.Length < 3)
            {
                throw new IOException("Invalid update instructions.");
            }
            List<Operation> operations = new List<Operation>();
            // Parsing starts in delete mode. "_#MOVE#_" switches to reading source/target pairs,
            // and "_#DELETE#_" switches back to single paths to delete.
            bool moving = false;
            for (int index = 1; index < segments.Length; index++)
            {
                string value = segments[index];
                if (value.Length == 0)
                {
                    continue;
                }
                if (value == "_#MOVE#_")
                {
                    moving = true;
                    continue;
                }
                if (value == "_#DELETE#_")
                {
                    moving = false;
                    continue;
                }
                // A segment naming the cache folder itself is skipped, so the cache is never
                // deleted or copied.
                if (UpdateSafety.DirectoryPath(value).Equals(
                    UpdateSafety.DirectoryPath(cache), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!moving)
                {
                    AddDelete(operations, value);
                    continue;
                }
                // The move target is the next segment; if it is missing, empty or a mode marker,
                // the parse fails instead of pairing the wrong paths.
                if (++index >= segments.Length || string.IsNullOrEmpty(segments[index])
                    || segments[index].StartsWith("_#"))
                {
                    throw new IOException("Incomplete update move.");
                }
                string source = Path.GetFullPath(value);
                string target = Path.GetFullPath(segments[index]);
                if (!UpdateSafety.IsInside(source, root))
                {
                    throw new IOException("Update source is outside installation.");
                }
                UpdateSafety.RejectReparsePoints(source, root);
                // A directory source becomes one copy per file, keeping its relative path. For
                // example, cache\pkg\lib\x.dll with target C:\i becomes C:\i\lib\x.dll.
                if (Directory.Exists(source))
                {
                    foreach (string file in EnumerateFiles(source))
                    {
                        AddCopy(operations, file, Path.Combine(target,
                            file.Substring(UpdateSafety.DirectoryPath(source).Length + 1)), cache);
                    }
                }
                else if (File.Exists(source))
                {
                    AddCopy(operations, source, target, cache);
                }
                else
                {
                    throw new IOException("Update source is missing: " + source);
                }
            }
            // Instructions that contain only markers or skipped paths are rejected.
            if (operations.Count == 0)
            {
                throw new IOException("Empty update.");
            }
            return operations;
        }

        /// <summary>
        /// Lazily yields a folder's files before recursing into its subfolders, checking each path
        /// with RejectReparsePoints as it goes.
        /// </summary>
        private IEnumerable<string> EnumerateFiles(string directory)
        {
            UpdateSafety.RejectReparsePoints(directory, root);
            foreach (string file in Directory.GetFiles(directory))
            {
                UpdateSafety.RejectReparsePoints(file, root);
                yield return file;
            }
            foreach (string child in Directory.GetDirectories(directory))
            {
                foreach (string file in EnumerateFiles(child))
                {
                    yield return file;
                }
            }
        }

        private void AddCopy(List<Operation> operations, string source, string target, string cache)
        {
            target = ValidateTarget(target);
            // The copy is added before the matching delete of its source, so the source is removed
            // only after the copy has run; a source equal to its target is never deleted.
            operations.Add(new Operation { Source = source, Target = target });
            // Delete an update's source only when it lies outside the update
            // cache; the cache itself must survive until recovery is no longer needed.
            if (!UpdateSafety.IsInside(source, cache) && !source.Equals(
                target, StringComparison.OrdinalIgnoreCase))
            {
                operations.Add(new Operation { Target = ValidateTarget(source), Delete = true });
            }
        }

        /// <summary>
        /// A folder expands to delete operations for its files only, and the folders themselves
        /// remain. A path that does not exist still becomes a delete, which DeleteIfPresent
        /// tolerates.
        /// </summary>
        private void AddDelete(List<Operation> operations, string path)
        {
            path = ValidateTarget(path);
            if (Directory.Exists(path))
            {
                foreach (string file in EnumerateFiles(path))
                {
                    operations.Add(new Operation { Target = ValidateTarget(file), Delete = true });
                }
            }
            else
            {
                operations.Add(new Operation { Target = path, Delete = true });
            }
        }

        /// <summary>
        /// Returns the full path, or throws if it lies outside root or UpdateSafety.IsPlayerState
        /// matches its root-relative part; the throw stops the whole update.
        /// </summary>
        private string ValidateTarget(string path)
        {
            string fullPath = Path.GetFullPath(path);
            if (!UpdateSafety.IsInside(fullPath, root)
                || UpdateSafety.IsPlayerState(fullPath.Substring(root.Length + 1)))
            {
                throw new IOException("Update attempted to change a protected path: " + fullPath);
            }
            UpdateSafety.RejectReparsePoints(fullPath, root);
            return fullPath;
        }

        /// <summary>
        /// The journal is serialized in memory, written durably to journal.tmp and then renamed, so
        /// journal.xml only appears complete. The Move needs journal.xml to be absent, which the
        /// freshly recreated state folder ensures.
        /// </summary>
        private void SaveJournal(UpdateJournal journal)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                new System.Xml.Serialization.XmlSerializer(typeof(UpdateJournal)).Serialize(memory, journal);
                WriteDurably(Path.Combine(state, "journal.tmp"), memory.ToArray());
            }
            File.Move(Path.Combine(state, "journal.tmp"), Path.Combine(state, "journal.xml"));
        }

        /// <summary>
        /// CreateNew throws if the target already exists; the data is flushed to disk before
        /// returning.
        /// </summary>
        private static void CopyDurably(string source, string target)
        {
            using (FileStream input = File.OpenRead(source))
            using (FileStream output = new FileStream(target, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough))
            {
                input.CopyTo(output);
                output.Flush(true);
            }
        }

        private static void WriteDurably(string path, byte[] bytes)
        {
            using (FileStream output = new FileStream(path, FileMode.Create,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
        }

        /// <summary>
        /// The copy is written to "target.&lt;32 hex&gt;.update" and then swapped in with Replace
        /// or Move. The finally block removes the temporary file if the swap did not consume it.
        /// This naming is exactly what CleanTemporaryCopies recognizes.
        /// </summary>
        public static void AtomicCopy(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string temporary = target + "." + Guid.NewGuid().ToString("N") + ".update";
            try
            {
                CopyDurably(source, temporary);
                if (File.Exists(target))
                {
                    File.Replace(temporary, target, null);
                }
                else
                {
                    File.Move(temporary, target);
                }
            }
            finally
            {
                DeleteIfPresent(temporary);
            }
        }

        /// <summary>
        /// A missing file or folder counts as success; other errors propagate to Retry.
        /// </summary>
        private static void DeleteIfPresent(string path)
        {
            try { File.Delete(path); }
            catch (DirectoryNotFoundException) { }
            catch (FileNotFoundException) { }
        }

        /// <summary>
        /// Errors from reading or validating the journal are swallowed, so this sweep never blocks
        /// Apply.
        /// </summary>
        public void CleanupTemporaryCopies()
        {
            if (gameRunning())
            {
                // The interrupted copy may be the game itself. Never touch it.
                return;
            }
            try
            {
                UpdateSafety.RejectReparsePoints(state, root);
                string journalPath = Path.Combine(state, "journal.xml");
                if (!File.Exists(journalPath))
                {
                    return;
                }
                UpdateJournal journal;
                using (FileStream file = File.OpenRead(journalPath))
                {
                    journal = (UpdateJournal)new System.Xml.Serialization.XmlSerializer(
                        typeof(UpdateJournal)).Deserialize(file);
                }
                foreach (UpdateBackup backup in journal.Files)
                {
                    CleanTemporaryCopies(ValidateTarget(Path.Combine(root, backup.RelativePath)));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Deletes only files named "&lt;target name&gt;.&lt;GUID in N form&gt;.update", which the
        /// length check and the GUID parse enforce. For example, for a.dll, "a.dll.old.update" is
        /// kept.
        /// </summary>
        private void CleanTemporaryCopies(string target)
        {
            if (gameRunning())
            {
                return;
            }
            string directory = Path.GetDirectoryName(target);
            string name = Path.GetFileName(target) + ".";
            try
            {
                if (!Directory.Exists(directory))
                {
                    return;
                }
                foreach (string temporary in Directory.GetFiles(
                    directory, name + "*.update"))
                {
                    string file = Path.GetFileName(temporary);
                    if (file.Length == name.Length + 32 + ".update".Length
                        && Guid.TryParseExact(file.Substring(name.Length, 32),
                        "N", out _))
                    {
                        if (gameRunning())
                        {
                            return;
                        }
                        try
                        {
                            UpdateSafety.RejectReparsePoints(temporary, root);
                            DeleteIfPresent(temporary);
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// A missing backup throws and keeps recovery pending. Files with different sizes are
        /// unequal at once; otherwise the SHA-256 hashes of both files are compared.
        /// </summary>
        private static bool SameBytes(string first, string second)
        {
            if (!File.Exists(first))
            {
                throw new IOException("Recovery backup is missing.");
            }
            if (!File.Exists(second) || new FileInfo(first).Length != new FileInfo(second).Length)
            {
                return false;
            }
            using (SHA256 sha = SHA256.Create())
            using (FileStream left = File.OpenRead(first))
            using (FileStream right = File.OpenRead(second))
            {
                return sha.ComputeHash(left).SequenceEqual(sha.ComputeHash(right));
            }
        }

        /// <summary>
        /// Makes five attempts with waits of 100, 200, 400 and 800 ms (100 &lt;&lt; attempt), then
        /// rethrows the fifth failure. Exceptions other than IO or access errors propagate
        /// immediately.
        /// </summary>
        private static void Retry(Action action)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException)
                {
                    if (attempt == 4)
                    {
                        throw;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    if (attempt == 4)
                    {
                        throw;
                    }
                }
                Thread.Sleep(100 << attempt);
            }
        }
    }
}
