/*
 * Installs an update package into a target directory while the host application is stopped, then
 * proves the new version starts, and rolls back if it does not. Main parses and validates four
 * options, extracts the zip's payload folder into a fresh temp directory, copies existing target
 * files aside as backups, takes a machine-wide lock, waits for the host process to exit, then
 * copies the payload over the target. The started executable must signal a named event carrying a
 * random nonce and stay alive for the rest of a 30-second window; otherwise every change is undone
 * in reverse order and the old version is started and checked the same way. Exit code 0 means
 * updated, 1 a failed or rolled-back update, and 2 rejected input or a held lock.
 */
using System.IO.Compression;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// One planned copy; BackupPath is null when the destination did not exist, so undoing it means
/// deleting the file rather than copying a backup back.
/// </summary>
internal sealed record FileChange(string SourcePath, string DestinationPath, string? BackupPath);

internal static class Program
{
    private static int Main(string[] args)
    {
        if (!TryParseOptions(args, out var options)) return 2;
        var package = string.Empty;
        var tempRoot = string.Empty;
        Mutex? mutex = null;
        bool mutexAcquired = false;
        // GetProcessById throws ArgumentException when no process has that ID, which is treated as
        // the host having already exited; a 30-second timeout instead throws to the outer catch,
        // so nothing is applied.
        void WaitForHostExit(int pid)
        {
            try
            {
                using var host = Process.GetProcessById(pid);
                if (!host.WaitForExit(30_000))
                    throw new TimeoutException("ColdGuard did not exit before the 30-second update timeout.");
            }
            catch (ArgumentException) { }
        }
        try
        {
            if (!TryValidateOptions(options, out var pid, out package, out var target, out var executable, out var error)) return Fail(error);
            // A new GUID per run keeps concurrent or leftover runs from sharing extraction and
            // backup folders.
            tempRoot = Path.Combine(Path.GetTempPath(), $"ColdGuard-install-{Guid.NewGuid():N}");
            var payload = Path.Combine(tempRoot, "payload");
            var backupRoot = Path.Combine(tempRoot, "backup");
            Directory.CreateDirectory(payload);
            Directory.CreateDirectory(backupRoot);
            ExtractPayload(package, payload);
            // Backups are taken here, before the lock and the host wait, and VerifyBackups checks
            // later that they still exist.
            var changes = CreateChangePlan(payload, target, backupRoot);
            mutex = new Mutex(initiallyOwned: false, @"Global\ColdGuard_Backup_Update_Lock");
            // WaitOne(0) does not block: if another holder of this named lock exists, the update
            // is refused at once.
            try { mutexAcquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still granted to the caller, so ownership is recorded to
                // make the finally block release it.
                mutexAcquired = true;
                Console.Error.WriteLine("The updater acquired an abandoned update mutex; continuing with recovered ownership.");
            }
            if (!mutexAcquired) return Fail("Backup active; update not started.");
            WaitForHostExit(pid);
            VerifyBackups(changes);
            try
            {
                ApplyChanges(changes);
                using var _ = StartAndVerify(executable, target);
                CleanupPath(tempRoot);
                CleanupPath(package);
                return 0;
            }
            catch (Exception updateError)
            {
                // Instances running from the target path are stopped before restoring so none
                // keeps the new files open.
                KillExactProcess(executable);
                try
                {
                    RestoreChanges(changes);
                    using var __ = StartAndVerify(executable, target);
                    Console.Error.WriteLine("Update failed and the previous version was restored: " + updateError.Message);
                    CleanupPath(tempRoot);
                    CleanupPath(package);
                    return 1;
                }
                catch (Exception restoreError)
                {
                    Console.Error.WriteLine("Fatal update recovery failure. Restored files were left in place. Update: " + updateError.Message + "; fallback: " + restoreError.Message + "; previous files kept in: " + backupRoot);
                    // Clearing tempRoot stops the finally block from deleting the backup folder
                    // that was just reported.
                    tempRoot = string.Empty;
                    return 1;
                }
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
        finally
        {
            if (mutexAcquired && mutex is not null)
            {
                // ReleaseMutex throws ApplicationException if the calling thread does not own it;
                // that is ignored so cleanup continues.
                try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
            }
            mutex?.Dispose();
            // Clean the exact extraction and package residues on every exit
            // path, including the pre-backup rejections; a failed recovery keeps its backup.
            if (!string.IsNullOrEmpty(tempRoot)) CleanupPath(tempRoot);
            if (!string.IsNullOrEmpty(package)) CleanupPath(package);
        }
    }

    internal static bool TryParseOptions(
        string[] args,
        out Dictionary<string, string> options)
    {
        options = new(StringComparer.OrdinalIgnoreCase);
        // Arguments must come as flag/value pairs, so an odd count cannot be valid.
        if (args.Length == 0 || args.Length % 2 != 0) return false;
        for (var i = 0; i < args.Length; i += 2)
        {
            // The name check is case-sensitive even though the dictionary is not, so "--PID" is
            // rejected. TryAdd refuses a repeated flag, and the count check then requires all
            // four, e.g. --pid 42 --package a.zip --target C:\app --exe C:\app\x.exe.
            if (!args[i].StartsWith("--", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(args[i + 1])
                || args[i][2..] is not ("pid" or "package" or "target" or "exe")
                || !options.TryAdd(args[i][2..], args[i + 1])) return false;
        }
        return options.Count == 4;
    }

    internal static bool TryValidateOptions(
        IReadOnlyDictionary<string, string> options,
        out int pid,
        out string package,
        out string target,
        out string executable,
        out string error)
    {
        pid = 0; package = target = executable = string.Empty; error = string.Empty;
        // The indexers cannot throw here because TryParseOptions only succeeds with exactly these
        // four keys.
        if (!int.TryParse(options["pid"], out pid) || pid <= 0)
        {
            error = "The host process ID is invalid."; return false;
        }
        try
        {
            package = Path.GetFullPath(options["package"]);
            target = Path.GetFullPath(options["target"]);
            executable = Path.GetFullPath(options["exe"]);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            error = "The update paths are invalid: " + ex.Message; return false;
        }
        if (!File.Exists(package)) { error = "The update package does not exist."; return false; }
        if (!Directory.Exists(target)) { error = "The update target directory does not exist."; return false; }
        // The executable must lie under the target so that restarting it runs the freshly replaced
        // files.
        if (!File.Exists(executable) || !IsInside(target, executable))
        {
            error = "The target executable is missing or outside the target directory."; return false;
        }
        return true;
    }

    internal static void ExtractPayload(string package, string payloadRoot)
    {
        using var archive = ZipFile.OpenRead(package);
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            // Backslashes are normalized so entries written with either separator are checked the
            // same way.
            var raw = entry.FullName.Replace('\\', '/');
            var isDirectory = raw.EndsWith("/", StringComparison.Ordinal);
            var segments = raw.TrimEnd('/').Split('/');
            // Every entry must start with a "payload" segment; e.g. "payload/bin/a.dll" yields
            // parts ["bin","a.dll"].
            if (!segments[0].Equals("payload", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The package must contain only the canonical payload directory.");
            }
            var parts = segments[1..];
            // No parts means the entry is "payload/" itself, which is allowed only as a directory.
            if (parts.Length == 0)
            {
                if (!isDirectory) throw new InvalidDataException("The payload contains an invalid path.");
                continue;
            }
            // Empty, "." or ".." segments (e.g. from "payload//x") are rejected before any path is
            // built.
            if (parts.Any(part => string.IsNullOrEmpty(part) || part is "." or ".."))
                throw new InvalidDataException("The payload contains an invalid path.");
            var relative = string.Join(Path.DirectorySeparatorChar, parts);
            if (relative.Equals("ColdGuard-Setup.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The setup executable is not part of the updater payload.");
            if (isDirectory)
            {
                if (!directories.Add(relative) || files.Contains(relative))
                    throw new InvalidDataException("The payload contains duplicate or conflicting paths.");
            }
            else
            {
                if (!files.Add(relative) || directories.Contains(relative))
                    throw new InvalidDataException("The payload contains duplicate or conflicting paths.");
                // Walks each ancestor of the file, e.g. "bin\a.dll" checks "bin", so a file cannot
                // also be used as a folder.
                for (var parent = Path.GetDirectoryName(relative); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
                    if (files.Contains(parent))
                        throw new InvalidDataException("The payload contains a file/directory path conflict.");
            }
            var destination = ResolveUnder(payloadRoot, relative);
            if (isDirectory) Directory.CreateDirectory(destination);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
            }
        }
        // Both executables are required even though the updater itself is later excluded from the
        // copy plan.
        if (!files.Contains("ColdGuard.exe") || !files.Contains("ColdGuard.Updater.exe"))
        {
            throw new InvalidDataException("The payload must contain ColdGuard.exe and ColdGuard.Updater.exe.");
        }
    }

    internal static List<FileChange> CreateChangePlan(string payloadRoot, string target, string backupRoot)
    {
        // The updater executable is skipped by file name at any depth, so it is never copied over
        // the target.
        var sources = Directory.EnumerateFiles(payloadRoot, "*", SearchOption.AllDirectories)
            .Where(path => !Path.GetFileName(path).Equals("ColdGuard.Updater.exe", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (sources.Count == 0) throw new InvalidDataException("The payload contains no replaceable files.");
        var plan = new List<FileChange>();
        foreach (var source in sources)
        {
            var relative = Path.GetRelativePath(payloadRoot, source);
            var destination = ResolveUnder(target, relative);
            // A directory at the destination cannot be overwritten by File.Copy, so the plan is
            // rejected before anything changes.
            if (Directory.Exists(destination)) throw new IOException("The target path is a directory: " + destination);
            string? backup = null;
            if (File.Exists(destination))
            {
                backup = ResolveUnder(backupRoot, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Copy(destination, backup, overwrite: true);
            }
            plan.Add(new(source, destination, backup));
        }
        return plan;
    }

    internal static void VerifyBackups(IEnumerable<FileChange> changes)
    {
        foreach (var change in changes)
            if (change.BackupPath is not null && !File.Exists(change.BackupPath))
                throw new IOException("Could not preserve the existing file: " + change.DestinationPath);
    }

    internal static void ApplyChanges(IEnumerable<FileChange> changes)
    {
        var applied = new List<FileChange>();
        try
        {
            foreach (var change in changes)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(change.DestinationPath)!);
                // The change is recorded before copying, so a copy that fails partway is also
                // rolled back.
                applied.Add(change);
                File.Copy(change.SourcePath, change.DestinationPath, overwrite: true);
            }
        }
        catch
        {
            RestoreChanges(applied);
            throw;
        }
    }

    internal static void RestoreChanges(IReadOnlyList<FileChange> changes)
    {
        // Changes are undone newest first, reversing the order ApplyChanges used.
        for (var i = changes.Count - 1; i >= 0; --i)
        {
            var change = changes[i];
            if (change.BackupPath is not null) File.Copy(change.BackupPath, change.DestinationPath, overwrite: true);
            else if (File.Exists(change.DestinationPath)) File.Delete(change.DestinationPath);
        }
    }

    internal static Process StartAndVerify(string executable, string target)
    {
        // 16 random bytes give a 32-character hex nonce, so the event name is unique to this
        // launch.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var readyEvent = new EventWaitHandle(
            false, EventResetMode.ManualReset, "Global\\ColdGuard_Ready_" + nonce);
        // The nonce reaches the child as "--ready-nonce <hex>"; the child is expected to open and
        // set the event with that name.
        var startInfo = new ProcessStartInfo(executable) { WorkingDirectory = target, UseShellExecute = true };
        startInfo.ArgumentList.Add("--ready-nonce");
        startInfo.ArgumentList.Add(nonce);
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The ColdGuard process could not be started.");
        try
        {
            // Both loops share one deadline: if the child signals after 4 seconds, it must then
            // stay alive for the remaining 26.
            var deadline = DateTime.UtcNow.AddMilliseconds(30000);
            var ready = false;
            while (DateTime.UtcNow < deadline)
            {
                if (process.HasExited) throw new InvalidOperationException("ColdGuard exited before startup readiness.");
                // Waiting 100 ms at a time lets an early exit of the child be detected between
                // event checks.
                if (readyEvent.WaitOne(100)) { ready = true; break; }
            }
            if (!ready) throw new TimeoutException("ColdGuard did not signal startup readiness within 30 seconds.");
            while (DateTime.UtcNow < deadline)
            {
                if (process.HasExited) throw new InvalidOperationException("ColdGuard exited during the startup health window.");
                Thread.Sleep(100);
            }
            // The caller owns the returned process object and disposes it.
            return process;
        }
        catch
        {
            // Any failure kills the child's whole process tree so a half-started version is not
            // left running.
            KillProcess(process);
            process.Dispose();
            throw;
        }
    }

    internal static void KillExactProcess(string executable)
    {
        // Processes are matched by name first, then by full main-module path, so copies of the
        // same program in other folders are left running.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        {
            try
            {
                // Reading MainModule can fail for exited or inaccessible processes; those are
                // skipped.
                if (string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase))
                    KillProcess(process);
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            finally { process.Dispose(); }
        }
    }

    internal static void KillProcess(Process process)
    {
        // InvalidOperationException covers a process that has already gone; the kill waits at most
        // 5 seconds for exit.
        try { if (!process.HasExited) { process.Kill(entireProcessTree: true); process.WaitForExit(5_000); } }
        catch (InvalidOperationException) { }
    }

    internal static string ResolveUnder(string root, string relative)
    {
        var resolvedRoot = Path.GetFullPath(root);
        // A rooted relative path makes Combine return it unchanged, which the containment check
        // then rejects.
        var resolved = Path.GetFullPath(Path.Combine(resolvedRoot, relative));
        if (!IsInside(resolvedRoot, resolved))
            throw new InvalidDataException("The payload contains a path outside its canonical root.");
        return resolved;
    }

    internal static bool IsInside(string root, string path)
    {
        // The trailing separator keeps sibling folders out: for root C:\app the prefix is C:\app\,
        // so C:\app2\x fails. The root itself is not counted as inside.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns 2, the code Main uses for rejected input or a busy lock.
    /// </summary>
    internal static int Fail(string message) { Console.Error.WriteLine(message); return 2; }

    internal static void CleanupPath(string path)
    {
        try
        {
            // Cleanup is best effort; errors are swallowed so they never replace the update
            // result.
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}
