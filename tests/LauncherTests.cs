/*
 * Runs the launcher, the client and ClientStorage against a fresh Sandbox and checks what they
 * report and leave on disk. Each launcher run goes through RunLauncher: the launcher's first
 * output line must be the client's folder, and a number written to its input comes back as its
 * exit code. While the client stays open, a condition is polled. Updated lays out a post-update
 * installation whose manifest is built from Hash values, which the cleanup tests then verify or
 * tamper with. The storage tests move files between the Legacy and Current folders under the
 * sandbox's configuration folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void LauncherStartsTheClientAndReturnsItsExitCode()
    {
        using (var sandbox = new Sandbox())
        {
            var launcher = sandbox.Start("Telmebex Reborn.exe");
            // The number written here is the exit code the launcher must report, so 3 is expected
            // from its ExitCode.
            launcher.StandardInput.WriteLine("3");
            launcher.StandardInput.Close();
            Assert.True(launcher.WaitForExit(60000));
            // The output is read after exit because it stays buffered in the redirected stream; a
            // line equal to the client's folder shows which installation's client ran.
            Assert.Equal(Path.GetDirectoryName(sandbox.Client), Sandbox.Line(launcher));
            Assert.Equal(3, launcher.ExitCode);
        }
    }

    [Fact]
    public void ErrorBoxLanguageComesFromCurrentThenLegacyStorage()
    {
        using (var sandbox = new Sandbox())
        {
            // ClientStorage runs in this process and finds its folders through XDG_CONFIG_HOME,
            // which the Sandbox constructor points at the sandbox. With no language file in either
            // folder, the answer is "en".
            Assert.Equal("en", ClientStorage.Language());
            sandbox.Write(Path.Combine(sandbox.Legacy, "language.txt"), "ru\n");
            // The trailing newline is trimmed, so a legacy "ru\n" reads as "ru".
            Assert.Equal("ru", ClientStorage.Language());
            sandbox.Write(Path.Combine(sandbox.Current, "language.txt"), " ");
            // A current file holding only a space counts as empty, so it falls back to the legacy
            // "ru" instead of winning.
            Assert.Equal("ru", ClientStorage.Language());
            sandbox.Write(Path.Combine(sandbox.Current, "language.txt"), "pt_BR");
            // Once the current file has text, it takes precedence over the legacy one.
            Assert.Equal("pt_BR", ClientStorage.Language());
        }
    }

    /// <summary>Runs the launcher; its client stays open until the condition holds, then exits with 5.</summary>
    static void RunLauncher(Sandbox sandbox, Func<bool> until)
    {
        var launcher = sandbox.Start("Telmebex Reborn.exe");
        // Waiting for the client's first line makes sure it is running before the condition is
        // polled.
        Assert.Equal(Path.GetDirectoryName(sandbox.Client), Sandbox.Line(launcher));
        // The result is asserted only after the launcher has been told to exit, so a condition
        // that never holds still lets the client and launcher finish before the test fails.
        bool reached = Sandbox.Eventually(until);
        launcher.StandardInput.WriteLine("5");
        launcher.StandardInput.Close();
        Assert.True(launcher.WaitForExit(60000));
        Assert.Equal(5, launcher.ExitCode);
        Assert.True(reached);
    }

    static string Hash(string file)
    {
        // Produces lowercase hex of the file's SHA-256 with BitConverter's dashes removed, the
        // form written into managed-files.json and expected in update-cleanup-complete.json.
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void StorageMoveMergesTheCacheMovesLogsAndCopiesTheLanguage()
    {
        using (var sandbox = new Sandbox())
        {
            // a.bin exists in both cache folders with different content, and the current copy
            // ("new") must win the merge.
            sandbox.Write(Path.Combine(sandbox.Legacy, "cache", "a.bin"), "old");
            sandbox.Write(Path.Combine(sandbox.Legacy, "cache", "sub", "b.bin"), "b");
            sandbox.Write(Path.Combine(sandbox.Current, "cache", "a.bin"), "new");
            sandbox.Write(Path.Combine(sandbox.Legacy, "language.txt"), "ru");
            sandbox.Write(Path.Combine(sandbox.Legacy, "connection.log"), "log");
            // The checks below follow the launcher's exit, so the move must be finished by then;
            // the condition itself holds at once.
            RunLauncher(sandbox, () => true);
            Assert.Equal("new", File.ReadAllText(Path.Combine(sandbox.Current, "cache", "a.bin")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(sandbox.Current, "cache", "sub", "b.bin")));
            // The merged legacy cache folder is removed entirely, subfolder included.
            Assert.False(Directory.Exists(Path.Combine(sandbox.Legacy, "cache")));
            Assert.Equal("log", File.ReadAllText(Path.Combine(sandbox.Current, "connection.log")));
            Assert.False(File.Exists(Path.Combine(sandbox.Legacy, "connection.log")));
            Assert.Equal("ru", File.ReadAllText(Path.Combine(sandbox.Current, "language.txt")));
            // The language is copied, not moved, so the legacy folder keeps its file.
            Assert.Equal("ru", File.ReadAllText(Path.Combine(sandbox.Legacy, "language.txt")));

            // Only the new folder has the language: it is copied back.
            File.Delete(Path.Combine(sandbox.Legacy, "language.txt"));
            RunLauncher(sandbox, () => true);
            Assert.Equal("ru", File.ReadAllText(Path.Combine(sandbox.Legacy, "language.txt")));
        }
    }

    [Fact]
    public void StorageMoveWaitsWhileAClientWithNoManifestRuns()
    {
        using (var sandbox = new Sandbox())
        {
            string log = Path.Combine(sandbox.Legacy, "startup-errors.log");
            sandbox.Write(log, "log");
            // The client is started directly, not through the launcher, and its input is never
            // closed, so it keeps running through both launcher runs below. While it runs without
            // a manifest, the move is held back and the log stays where it is.
            Assert.NotNull(Sandbox.Line(sandbox.Start(sandbox.Client)));
            RunLauncher(sandbox, () => true);
            Assert.True(File.Exists(log));
            // A client whose installation root, two folders up, holds managed-files.json is a
            // current one.
            File.WriteAllText(Path.Combine(sandbox.Install, "managed-files.json"), "{}");
            // The same client is still running; with the manifest present, the move goes ahead.
            RunLauncher(sandbox, () => true);
            Assert.False(File.Exists(log));
        }
    }

    /// <summary>
    /// Lays the installation out as after an update to 2.0, with a backup of 1.0, the retired
    /// files listed as given, and a manifest of the client, release-version.txt and these files.
    /// </summary>
    static string Updated(Sandbox sandbox, string legacyFiles, params string[] files)
    {
        // The backup folder sits under update-backups, which the cleanup test expects to be
        // removed as a whole.
        string root = sandbox.Install, backup = Path.Combine(root, "update-backups", "20250101-120000");
        sandbox.Write(Path.Combine(root, "release-version.txt"), "2.0\n");
        // icons/old.png is created for callers to list in legacyFiles as a retired file.
        sandbox.Write(Path.Combine(root, "icons", "old.png"), "x");
        sandbox.Write(Path.Combine(backup, "release-version.txt"), "1.0");
        File.Copy(Path.Combine(root, "Telmebex Reborn.exe"), Path.Combine(backup, "Telmebex Reborn.exe"));
        var hashes = new List<string>();
        // Keys are installation-relative paths with forward slashes as given. They are hashed
        // after release-version.txt is written, so any later change to a listed file makes its
        // hash stale.
        foreach (string file in new[] { "Telmebex Reborn.exe", "release-version.txt" }.Concat(files))
            hashes.Add("\"" + file + "\": \"" + Hash(Path.Combine(root, file)) + "\"");
        // legacyFiles is pasted in as raw JSON array items: passing "\"icons/old.png\"" yields
        // "legacyFiles": ["icons/old.png"].
        sandbox.Write(Path.Combine(root, "managed-files.json"), "{\"schema\": 1, \"version\": \"2.0\", \"files\": {" +
            string.Join(", ", hashes) + "}, \"legacyFiles\": [" + legacyFiles + "]}");
        return backup;
    }

    [Fact]
    public void CleanupVerifiesTheManifestRetiresFilesAndClearsBackups()
    {
        using (var sandbox = new Sandbox())
        {
            string root = sandbox.Install;
            sandbox.Write(Path.Combine(root, "icons", "kept.png"), "x");
            sandbox.Write(Path.Combine(root, "third-party", "old", "a.dll"), "x");
            // icons/kept.png is both retired in legacyFiles and listed among the managed files.
            // Being managed keeps it on disk, while old.png and a.dll are removed.
            Updated(sandbox, "\"icons/old.png\", \"icons/kept.png\", \"third-party/old/a.dll\"", "icons/kept.png");
            string complete = Path.Combine(root, "update-cleanup-complete.json");
            // Cleanup runs while the client is open; the complete marker appearing is the signal
            // that it has finished.
            RunLauncher(sandbox, () => File.Exists(complete));
            // The marker's content is the manifest's hash, in Hash's lowercase hex form.
            Assert.Equal(Hash(Path.Combine(root, "managed-files.json")), File.ReadAllText(complete));
            Assert.False(File.Exists(Path.Combine(root, "icons", "old.png")));
            Assert.True(File.Exists(Path.Combine(root, "icons", "kept.png")));
            // Removing a.dll leaves third-party/old empty, and the empty folders are removed up to
            // and including third-party.
            Assert.False(Directory.Exists(Path.Combine(root, "third-party")));
            Assert.False(Directory.Exists(Path.Combine(root, "update-backups")));
            Assert.False(File.Exists(Path.Combine(root, "update-backups-cleanup.json")));
        }
    }

    [Fact]
    public void CleanupDefersOnAHashMismatchAndDeletesNothing()
    {
        using (var sandbox = new Sandbox())
        {
            string root = sandbox.Install, backup = Updated(sandbox, "\"icons/old.png\"");
            // One appended space changes release-version.txt after its hash went into the
            // manifest, so verification fails.
            File.AppendAllText(Path.Combine(root, "release-version.txt"), " ");
            string log = Path.Combine(root, "update-cleanup.log");
            // The cleanup log appears when cleanup gives up. In that case nothing retired or
            // backed up may be deleted, and no complete marker is written.
            RunLauncher(sandbox, () => File.Exists(log));
            Assert.Contains("cleanup deferred", File.ReadAllText(log));
            Assert.True(File.Exists(Path.Combine(root, "icons", "old.png")));
            Assert.True(File.Exists(Path.Combine(backup, "Telmebex Reborn.exe")));
            Assert.False(File.Exists(Path.Combine(root, "update-cleanup-complete.json")));
        }
    }

    [Fact]
    public void OldUpdaterCopiesInTheTempFolderAreDeletedAfterADay()
    {
        using (var sandbox = new Sandbox())
        {
            // This name is the prefix plus 32 hex digits in mixed case. Made two days old below,
            // it must be removed.
            string old = Path.Combine(sandbox.Temp, "TelmebexRebornUpdater-0123456789abcdef0123456789ABCDEF.exe");
            string recent = Path.Combine(sandbox.Temp, "TelmebexRebornUpdater-fedcba9876543210fedcba9876543210.exe");
            // other is just as old, but its suffix is not 32 hex digits, so it must stay; recent
            // matches the pattern but is too new.
            string other = Path.Combine(sandbox.Temp, "TelmebexRebornUpdater-copy.exe");
            foreach (string file in new[] { old, recent, other }) File.WriteAllText(file, "");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
            File.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddDays(-2));
            // Polling stops as soon as old is gone.
            RunLauncher(sandbox, () => !File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(other));
        }
    }
}
