/*
 * Tests the updater end to end and checks its rules step by step. UpdaterJobTests builds a temp
 * install holding a copy of the host and an "old" version.txt. It zips a package whose payload
 * also carries a new version.txt, a docs file and an updater, runs the updater DLL through dotnet,
 * then checks the exit code, the combined output and what is left in the install folder.
 * UpdaterRuleTests calls Program's parsing, validation, extraction, planning and apply steps
 * directly, reusing Zip to build packages. Each test instance gets its own temp directory, which
 * Dispose deletes.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

// Each test here starts the built updater as the host does; the class keeps them one at a time,
// so that the lock test never refuses another test's update.
public class UpdaterJobTests : IDisposable
{
    /// <summary>
    /// Text of the real host file. It is used both as payload content and as the expected content
    /// of the installed host after a rollback, since the constructor copies the same file into the
    /// install.
    /// </summary>
    internal static readonly string Host = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ColdGuard.exe"));
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private string Install => Path.Combine(dir, "install");
    private string Package => Path.Combine(dir, "update.zip");
    public void Dispose() => Directory.Delete(dir, recursive: true);

    public UpdaterJobTests()
    {
        Directory.CreateDirectory(Install);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ColdGuard.exe"), Path.Combine(Install, "ColdGuard.exe"));
        File.WriteAllText(Path.Combine(Install, "version.txt"), "old");
    }

    internal static string Zip(string path, params (string Name, string Content)[] entries)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            var entry = archive.CreateEntry(name);
            // Entries whose content starts with "#!" get Unix mode 755 in the upper 16 bits of the
            // external attributes, so a script can stand in for the host executable.
            if (content.StartsWith("#!")) entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
            // Names ending in '/' are directory entries and get no content.
            if (!name.EndsWith('/')) using (var writer = new StreamWriter(entry.Open())) writer.Write(content);
        }
        return path;
    }

    private (int Code, string Output) Update(string executable, params (string, string)[] entries)
    {
        // Starts and waits for a short process, so the updater is handed a process ID whose
        // process has already ended.
        using var exited = Process.Start("true")!;
        exited.WaitForExit();
        // The caller's entries come first, followed by the updater, the new version.txt and
        // docs/changes.txt that every package carries.
        Zip(Package, [.. entries, ("payload/ColdGuard.Updater.exe", "new updater"), ("payload/version.txt", "new"), ("payload/docs/changes.txt", "added")]);
        return Run("--pid", exited.Id.ToString(), "--package", Package, "--target", Install, "--exe", executable);
    }

    private (int Code, string Output) Update(params (string, string)[] entries) => Update(Path.Combine(Install, "ColdGuard.exe"), entries);

    private static (int Code, string Output) Run(params string[] args)
    {
        // Runs the built updater DLL through dotnet so its exit code and both output streams can
        // be checked.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ColdGuard.Updater.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Stdout is read asynchronously while stderr is read synchronously, so neither pipe can
        // fill up and block the child. The result is stdout followed by trimmed stderr.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error.Trim());
    }

    /// <summary>
    /// "(none)" marks a file that is absent from the install.
    /// </summary>
    private string Installed(string relative) =>
        File.Exists(Path.Combine(Install, relative)) ? File.ReadAllText(Path.Combine(Install, relative)) : "(none)";

    [Fact]
    public void UpdateIsApplied()
    {
        Assert.Equal((0, ""), Update(("payload/ColdGuard.exe", Host)));
        // The updater executable from the payload must not end up in the install folder.
        Assert.Equal(("new", "added", "(none)"), (Installed("version.txt"), Installed("docs/changes.txt"), Installed("ColdGuard.Updater.exe")));
        // A successful update deletes the package.
        Assert.False(File.Exists(Package));
    }

    [Fact]
    public void FailedUpdateIsRolledBack()
    {
        // The new host is a script that exits with 1, so the update is reported as failed and the
        // old files come back.
        var (code, output) = Update(("payload/ColdGuard.exe", "#!/bin/sh\nexit 1\n"));
        Assert.Equal(1, code);
        Assert.StartsWith("Update failed and the previous version was restored: ", output);
        Assert.Equal(("old", "(none)", Host), (Installed("version.txt"), Installed("docs/changes.txt"), Installed("ColdGuard.exe")));
        // With the restored host also replaced by a failing script, the failure message instead
        // names a directory where the previous files were kept.
        File.WriteAllText(Path.Combine(Install, "ColdGuard.exe"), "#!/bin/sh\nexit 2\n");
        (code, output) = Update(("payload/ColdGuard.exe", "#!/bin/sh\nexit 1\n"));
        // The split must give exactly two parts. Otherwise backup is "", and reading version.txt
        // below fails the test.
        var backup = output.Split("; previous files kept in: ") is [_, var kept] ? kept : "";
        Assert.Equal((1, "old"), (code, File.ReadAllText(Path.Combine(backup, "version.txt"))));
        // Also removes the folder that holds the kept backup.
        Directory.Delete(Path.GetDirectoryName(backup)!, recursive: true);
    }

    [Fact]
    public void UpdateIsRefusedWhileABackupHoldsTheLock()
    {
        // Holding this named mutex stands for a running backup. WaitOne(0) must succeed, or the
        // test would not really hold the lock.
        using var backupLock = new Mutex(false, @"Global\ColdGuard_Backup_Update_Lock");
        Assert.True(backupLock.WaitOne(0));
        try { Assert.Equal((2, "Backup active; update not started."), Update(("payload/ColdGuard.exe", Host))); }
        finally { backupLock.ReleaseMutex(); }
        Assert.Equal("old", Installed("version.txt"));
    }

    [Fact]
    public void BadCommandLineOrOptionsAreRefused()
    {
        // A trailing option without a value gives exit code 2 and no output.
        Assert.Equal((2, ""), Run("--pid", "1", "--package"));
        File.WriteAllText(Path.Combine(dir, "ColdGuard.exe"), Host);
        // The executable exists but lies in dir rather than in the install folder, so it is
        // refused.
        var result = Update(Path.Combine(dir, "ColdGuard.exe"), ("payload/ColdGuard.exe", Host));
        Assert.Equal((2, "The target executable is missing or outside the target directory."), result);
    }

    [Fact]
    public void UnsafePackageIsRefused()
    {
        // An entry that climbs out of payload/ through ".." refuses the whole package with code 1.
        Assert.Equal((1, "The payload contains an invalid path."), Update(("payload/../x", "escaped"), ("payload/ColdGuard.exe", Host)));
        // Nothing was added to the install, and the package is still deleted.
        Assert.Equal(["ColdGuard.exe", "version.txt"], Directory.GetFileSystemEntries(Install).Select(Path.GetFileName).Order());
        Assert.Equal("old", Installed("version.txt"));
        Assert.False(File.Exists(Package));
    }
}

public class UpdaterRuleTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    public void Dispose() => Directory.Delete(dir, recursive: true);

    /// <summary>
    /// The cases are split on '|': an unknown option, a repeated --pid, a blank --exe, a word
    /// without "--", and --exe left out.
    /// </summary>
    [Theory]
    [InlineData("--pid|1|--package|p|--target|t|--size|3")]
    [InlineData("--pid|1|--package|p|--target|t|--pid|2")]
    [InlineData("--pid|1|--package|p|--target|t|--exe| ")]
    [InlineData("--pid|1|--package|p|--target|t|exe|e")]
    [InlineData("--pid|1|--package|p|--target|t")]
    public void TryParseOptionsRefusesUnknownRepeatedBlankOrMissingOptions(string args) =>
        Assert.False(Program.TryParseOptions(args.Split('|'), out _));

    [Fact]
    public void TryValidateOptionsNamesEachFault()
    {
        var package = Path.Combine(dir, "update.zip");
        File.WriteAllText(package, "");
        // Builds options that differ from a valid set in one field each, and returns the error
        // that validation reports.
        string Error(string pid, string package, string target)
        {
            var options = new Dictionary<string, string> { ["pid"] = pid, ["package"] = package, ["target"] = target, ["exe"] = package };
            Assert.False(Program.TryValidateOptions(options, out _, out _, out _, out _, out var error));
            return error;
        }
        Assert.Equal("The host process ID is invalid.", Error("0", package, dir));
        // A path containing a NUL character fails as an invalid path. The message continues with
        // further detail, so only its start is compared.
        Assert.StartsWith("The update paths are invalid: ", Error("1", "a\0b", dir));
        Assert.Equal("The update package does not exist.", Error("1", package + ".missing", dir));
        Assert.Equal("The update target directory does not exist.", Error("1", package, Path.Combine(dir, "missing")));
    }

    [Theory]
    [InlineData("other/x", "The package must contain only the canonical payload directory.")]
    [InlineData("payload", "The payload contains an invalid path.")]
    [InlineData("payload/ColdGuard-Setup.exe", "The setup executable is not part of the updater payload.")]
    [InlineData("payload/a|payload/a", "The payload contains duplicate or conflicting paths.")]
    [InlineData("payload/a/|payload/a", "The payload contains duplicate or conflicting paths.")]
    [InlineData("payload/a|payload/a/b", "The payload contains a file/directory path conflict.")]
    [InlineData("payload/ColdGuard.exe", "The payload must contain ColdGuard.exe and ColdGuard.Updater.exe.")]
    public void ExtractPayloadRefusesMalformedPackages(string names, string message)
    {
        // Each entry's name doubles as its content, so "payload/a/" stays a directory entry.
        var package = UpdaterJobTests.Zip(Path.Combine(dir, "update.zip"), names.Split('|').Select(name => (name, name)).ToArray());
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Program.ExtractPayload(package, dir)).Message);
    }

    [Fact]
    public void ExtractPayloadAcceptsThePayloadFolderEntry()
    {
        var package = UpdaterJobTests.Zip(Path.Combine(dir, "update.zip"), ("payload/", ""), ("payload/ColdGuard.exe", "host"), ("payload/ColdGuard.Updater.exe", "updater"));
        // Extracts into a directory that does not exist yet.
        Program.ExtractPayload(package, Path.Combine(dir, "out"));
        Assert.Equal("host", File.ReadAllText(Path.Combine(dir, "out", "ColdGuard.exe")));
    }

    private List<FileChange> Plan()
    {
        // The payload holds the new host, the updater and a new docs file, while the target holds
        // only the old host.
        foreach (var (relative, content) in new[] { ("payload/ColdGuard.exe", "new"), ("payload/ColdGuard.Updater.exe", "updater"), ("payload/docs/a.txt", "added"), ("target/ColdGuard.exe", "old") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, relative))!);
            File.WriteAllText(Path.Combine(dir, relative), content);
        }
        return Program.CreateChangePlan(Path.Combine(dir, "payload"), Path.Combine(dir, "target"), Path.Combine(dir, "backup"));
    }

    [Fact]
    public void CreateChangePlanLeavesTheUpdaterOutAndBacksUpOnlyExistingFiles()
    {
        // Sorted by destination so the host change comes first. The updater is absent from the
        // plan.
        var plan = Plan().OrderBy(change => change.DestinationPath).ToList();
        Assert.Equal([Path.Combine(dir, "target", "ColdGuard.exe"), Path.Combine(dir, "target", "docs", "a.txt")], plan.Select(change => change.DestinationPath));
        // The plan has already copied the existing host into the backup.
        Assert.Equal("old", File.ReadAllText(plan[0].BackupPath!));
        // docs/a.txt did not exist in the target, so it has nothing to back up.
        Assert.Null(plan[1].BackupPath);
    }

    [Fact]
    public void ApplyChangesUndoesWhatItDidWhenACopyFails()
    {
        var plan = Plan();
        // Appends a change whose source file is missing and which has no backup, so the last copy
        // fails.
        plan.Add(new(Path.Combine(dir, "payload", "missing.txt"), Path.Combine(dir, "target", "missing.txt"), null));
        Assert.Throws<FileNotFoundException>(() => Program.ApplyChanges(plan));
        // The host overwrite and the added docs file from the earlier changes are both undone.
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "target", "ColdGuard.exe")));
        Assert.False(File.Exists(Path.Combine(dir, "target", "docs", "a.txt")));
    }
}
