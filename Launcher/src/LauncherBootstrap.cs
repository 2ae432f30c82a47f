/*
 * Starts the native client that matches the Windows bitness from the launcher's own folder, waits
 * for it, and returns its exit code, or shows a localized error and returns 1 if any startup step
 * throws. Before the client starts, ClientStorage moves per-user data from a legacy AppData folder
 * into the current one, under a session-wide mutex. It skips that move while an unmanaged copy of
 * the client is running. ClientMaintenance.Schedule then runs a post-update cleanup on a
 * background task, gated by a mutex named from a hash of the install root: it checks installed
 * files against managed-files.json by SHA-256, deletes retired files, removes backup folders
 * through a journal, and records completion. ClientProcessPath resolves the image paths of running
 * processes so both parts can tell which install a process belongs to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class LauncherBootstrap
{
    /// <summary>
    /// Builds folder\native\windows-x64 or windows-x86\&lt;client exe&gt;. Main passes
    /// Environment.Is64BitOperatingSystem, which describes the OS and not the process, so 64-bit
    /// Windows gets the x64 build even when the launcher itself runs as 32-bit.
    /// </summary>
    internal static string ClientPath(string folder, bool is64Bit)
    {
        return Path.Combine(folder, "native", is64Bit ? "windows-x64" : "windows-x86", "Telmebex Reborn.exe");
    }

    /// <summary>
    /// The error path shows a WinForms message box, which expects the main thread to be STA.
    /// </summary>
    [STAThread]
    static int Main()
    {
        try
        {
            // Migration finishes, or gives up after its mutex wait, before the client process is
            // created.
            ClientStorage.Prepare();
            // Schedule returns at once. Its task runs on a background pool thread, so it only
            // lives while Main keeps waiting on the client below.
            ClientMaintenance.Schedule(AppDomain.CurrentDomain.BaseDirectory);
            string target = ClientPath(AppDomain.CurrentDomain.BaseDirectory, Environment.Is64BitOperatingSystem);

            ProcessStartInfo startInfo = new ProcessStartInfo(target);
            // Uses the exe's folder as the working directory, so relative paths inside the client
            // resolve next to the exe rather than next to the launcher.
            startInfo.WorkingDirectory = Path.GetDirectoryName(target);
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                // The launcher blocks until the client exits and passes the client's exit code on
                // as its own.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch
        {
            // Any exception from storage preparation, path building or Process.Start lands here.
            // Language tries the current storage folder, then the legacy one, and falls back to
            // "en".
            string language = ClientStorage.Language();
            // Comparisons are exact and case-sensitive. "ru" selects Russian, "pt" or "pt_BR"
            // selects Portuguese, and everything else, including "RU" or the "en" default, selects
            // English.
            string message = language == "ru"
                ? "Не удалось запустить клиент. Распакуйте весь архив игры в одну папку и попробуйте снова."
                : (language == "pt" || language == "pt_BR"
                    ? "Não foi possível iniciar o cliente. Extraia todo o arquivo do jogo em uma pasta e tente novamente."
                    : "The client did not start. Extract the entire game archive into one folder and try again.");
            MessageBox.Show(message, "Telmebex Reborn", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

/// <summary>
/// Locates the per-user storage folders under roaming AppData and moves data from the legacy layout
/// into the current one.
/// </summary>
internal static class ClientStorage
{
    internal const string FolderName = "Telmebex Reborn Online";

    internal static string DirectoryPath
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName, "Local Store"); }
    }

    internal static string LegacyDirectory
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StandaloneLoaderFT", "Local Store"); }
    }

    /// <summary>
    /// The first folder whose language.txt is non-empty after trimming wins, so a blank file in the
    /// current folder falls through to the legacy folder. A missing folder or file raises an
    /// IOException subtype, which is swallowed so the loop continues.
    /// </summary>
    internal static string Language()
    {
        string[] directories = new string[] { DirectoryPath, LegacyDirectory };
        for (int i = 0; i < directories.Length; i++)
        {
            try
            {
                string language = File.ReadAllText(Path.Combine(directories[i], "language.txt")).Trim();
                if (language.Length > 0) return language;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return "en";
    }

    /// <summary>
    /// The named mutex in the Local namespace keeps launchers in the same session from migrating at
    /// once. If it is not acquired within 10 seconds, migration is skipped for this launch. An
    /// abandoned mutex still passes ownership, so it counts as acquired. ReleaseMutex is called
    /// only when owned, because releasing an unowned mutex throws.
    /// </summary>
    internal static void Prepare()
    {
        using (Mutex mutex = new Mutex(false, @"Local\TelmebexRebornOnlineStorageMigration"))
        {
            bool acquired = false;
            try
            {
                try { acquired = mutex.WaitOne(10000); }
                catch (AbandonedMutexException) { acquired = true; }
                // When LegacyClientRunning reports true, nothing is moved on this launch and
                // nothing records the skip, so the next launch tries again.
                if (acquired && !LegacyClientRunning()) Migrate(LegacyDirectory, DirectoryPath);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally { if (acquired) mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// A process with the client's name counts as a legacy run unless managed-files.json sits
    /// beside its exe or, for an exe in native\&lt;arch&gt;, two levels up. For example,
    /// C:\Game\native\windows-x64\client.exe is checked against
    /// C:\Game\native\windows-x64\managed-files.json and then C:\Game\managed-files.json. An
    /// unreadable path (null) or a Win32Exception also counts as running. InvalidOperationException
    /// is ignored and the next process is checked.
    /// </summary>
    private static bool LegacyClientRunning()
    {
        foreach (Process process in Process.GetProcessesByName("Telmebex Reborn"))
        using (process)
        {
            // Skips the launcher's own process in case it carries the same process name.
            if (process.Id == Process.GetCurrentProcess().Id) continue;
            try
            {
                string file = ClientProcessPath.Read(process);
                if (file == null) return true;
                string folder = Path.GetDirectoryName(file);
                bool managed = File.Exists(Path.Combine(folder, "managed-files.json"));
                DirectoryInfo folderInfo = new DirectoryInfo(folder);
                if (!managed && folderInfo.Parent != null && folderInfo.Parent.Name == "native" && folderInfo.Parent.Parent != null)
                    managed = File.Exists(Path.Combine(folderInfo.Parent.Parent.FullName, "managed-files.json"));
                if (!managed) return true;
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Every folder and file is checked with NoLinks first, and the method stops or skips the entry
    /// when any component is a reparse point. The cache is renamed whole when the target has none,
    /// and merged otherwise. A listed file moves only when the current folder lacks it, so existing
    /// current data always wins.
    /// </summary>
    internal static void Migrate(string legacy, string current)
    {
        if (!ClientMaintenance.NoLinks(legacy) || !ClientMaintenance.NoLinks(current)) return;
        Directory.CreateDirectory(current);

        string oldCache = Path.Combine(legacy, "cache");
        string newCache = Path.Combine(current, "cache");
        if (!ClientMaintenance.NoLinks(oldCache) || !ClientMaintenance.NoLinks(newCache)) return;
        if (Directory.Exists(oldCache))
        {
            if (!Directory.Exists(newCache)) Directory.Move(oldCache, newCache);
            else MergeCache(oldCache, newCache);
        }

        string[] files = new string[]
        {
            "language.txt", "connection.log", "connection.previous.log", "startup-errors.log", "sound-loading.log"
        };
        for (int i = 0; i < files.Length; i++)
        {
            string oldFile = Path.Combine(legacy, files[i]);
            if (!File.Exists(oldFile)) continue;
            if (!ClientMaintenance.NoLinks(oldFile)) continue;
            string newFile = Path.Combine(current, files[i]);
            if (!ClientMaintenance.NoLinks(newFile)) continue;
            if (File.Exists(newFile)) continue;

            // A readable language choice is useful; never remove the legacy copy.
            if (files[i] == "language.txt") File.Copy(oldFile, newFile);
            else File.Move(oldFile, newFile);
        }

        // Copies language.txt back in the other direction, so both folders end up holding a
        // language choice. For example, a language set only in the current folder is copied to a
        // legacy folder that lacks one.
        string newLanguage = Path.Combine(current, "language.txt");
        string oldLanguage = Path.Combine(legacy, "language.txt");
        if (File.Exists(newLanguage) && !File.Exists(oldLanguage) && ClientMaintenance.NoLinks(oldLanguage))
            File.Copy(newLanguage, oldLanguage);
    }

    /// <summary>
    /// Recursively folds source into target. A file moves when the target lacks it; otherwise the
    /// source copy is deleted and the target copy kept. IO errors on one file are swallowed so the
    /// rest still merge. A source folder is deleted only once it is empty, so any file that failed
    /// keeps its folder alive.
    /// </summary>
    private static void MergeCache(string source, string target)
    {
        if (!ClientMaintenance.NoLinks(source) || !ClientMaintenance.NoLinks(target)) return;
        Directory.CreateDirectory(target);
        string[] files = Directory.GetFiles(source);
        for (int i = 0; i < files.Length; i++)
        {
            string file = files[i];
            if (!ClientMaintenance.NoLinks(file)) continue;
            string destination = Path.Combine(target, Path.GetFileName(file));
            if (!ClientMaintenance.NoLinks(destination)) continue;
            try
            {
                if (!File.Exists(destination)) File.Move(file, destination);
                else File.Delete(file);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        string[] directories = Directory.GetDirectories(source);
        for (int i = 0; i < directories.Length; i++) MergeCache(directories[i], Path.Combine(target, Path.GetFileName(directories[i])));
        if (Directory.GetFileSystemEntries(source).Length == 0) Directory.Delete(source);
    }
}

internal static class ClientMaintenance
{
    /// <summary>
    /// Walks from the full path up to the drive root and returns false if any existing component
    /// carries the ReparsePoint attribute, which covers symlinks, junctions and mount points.
    /// Components that do not exist are skipped, so a path not yet created passes when its existing
    /// ancestors are plain. The loop ends when GetDirectoryName yields null at the root.
    /// </summary>
    internal static bool NoLinks(string path)
    {
        string full = Path.GetFullPath(path);
        while (!String.IsNullOrEmpty(full))
        {
            if ((File.Exists(full) || Directory.Exists(full)) &&
                (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) return false;
            string parent = Path.GetDirectoryName(full);
            if (parent == full) break;
            full = parent;
        }
        return true;
    }

    /// <summary>
    /// Resolves a manifest-style relative path strictly inside root, or throws IOException. Rooted
    /// paths, colons (drive-relative names or stream syntax) and NUL are rejected first, and
    /// forward slashes are normalized. The prefix test includes the separator, so with root C:\Game
    /// both "..\Game2\a" (C:\Game2\a) and a path equal to the root itself fail. Linked components
    /// also fail.
    /// </summary>
    internal static string Child(string root, string relative)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (String.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Contains(":") || relative.Contains("\0"))
            throw new IOException("Invalid managed path");
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !NoLinks(full))
            throw new IOException("Managed path leaves the installation");
        return full;
    }

    /// <summary>
    /// Lowercasing and trimming the trailing separator make "C:\Game\" and "c:\game" map to the
    /// same 64-hex-character mutex name, while different installs get different gates.
    /// </summary>
    internal static string GateName(string root)
    {
        using (SHA256 sha = SHA256.Create())
            return @"Local\TelmebexRebornUpdate-" +
                BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant()))).Replace("-", "");
    }

    /// <summary>
    /// Returns lowercase hex without dashes; manifest hashes are compared by ordinal equality, so
    /// they must use the same form.
    /// </summary>
    private static string Hash(string file)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Allowlist for manifest paths. Names without a slash must be in the fixed set, compared
    /// case-insensitively. Nested paths must start with one of the listed folders. For example,
    /// "native/windows-x64/a.dll" passes, while "native/other/a.dll" and "update-backups/x" fail.
    /// </summary>
    private static bool Managed(string relative)
    {
        string path = relative.Replace('\\', '/');
        if (path.IndexOf('/') < 0)
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Telmebex Reborn.exe", "GalnoTia.exe", "TelmebexPresence.exe",
                "library.swf", "Loader.swf", "Prelauncher.swf", "StandaloneLoader-2.0.swf",
                "mimetype", "config.xml", "discord-presence.json", "release-version.txt",
                "release-channel.txt", "launcher-layout.txt", "READ ME.txt", "managed-files.json"
            }.Contains(path);
        return path.StartsWith("Adobe AIR/", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("icons/", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("third-party/", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("native/windows-x64/", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("native/windows-x86/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the manifest through Child, so it has to sit directly inside root and not behind a
    /// link. Only schema 1 is accepted.
    /// </summary>
    internal static Dictionary<string, object> ReadManifest(string root)
    {
        string file = Child(root, "managed-files.json");
        if (!File.Exists(file)) throw new IOException("Managed file manifest is missing");
        Dictionary<string, object> manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        if (Convert.ToInt32(manifest["schema"]) != 1) throw new IOException("Unknown managed file manifest");
        return manifest;
    }

    /// <summary>
    /// "files" maps relative paths to hex hashes. It must name the client exe and
    /// release-version.txt. Every entry must be allowlisted, resolve inside root, exist and
    /// hash-match, and the trimmed release-version.txt must equal the manifest's "version". Any
    /// mismatch throws IOException, so callers stop before deleting anything.
    /// </summary>
    internal static void VerifyInstalled(string root)
    {
        Dictionary<string, object> manifest = ReadManifest(root);
        Dictionary<string, object> files = (Dictionary<string, object>)manifest["files"];
        if (!files.ContainsKey("Telmebex Reborn.exe") || !files.ContainsKey("release-version.txt") || files.Count < 2)
            throw new IOException("Incomplete managed file manifest");
        foreach (KeyValuePair<string, object> entry in files)
        {
            if (!Managed(entry.Key)) throw new IOException("Unexpected managed file");
            string file = Child(root, entry.Key);
            if (!File.Exists(file) || Hash(file) != (string)entry.Value)
                throw new IOException("Installed file verification failed: " + entry.Key);
        }
        if (File.ReadAllText(Child(root, "release-version.txt")).Trim() != (string)manifest["version"])
            throw new IOException("Installed version mismatch");
    }

    private static void RemoveTree(string root, string path)
    {
        string full = Child(root, path.Substring(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Length + 1));
        Stack<string> pending = new Stack<string>();
        pending.Push(full);
        while (pending.Count > 0)
        {
            string folder = pending.Pop();
            string[] entries = Directory.GetFileSystemEntries(folder);
            for (int i = 0; i < entries.Length; i++)
            {
                string entry = entries[i];
                if (!NoLinks(entry)) throw new IOException("Linked backup entry");
                if (Directory.Exists(entry)) pending.Push(entry);
            }
        }
        Directory.Delete(full, true);
    }

    /// <summary>
    /// Returns true when any process with one of the three names runs from under directory, or when
    /// its image path cannot be read (null or Win32Exception). An unknown process is therefore
    /// treated as possibly in use. The trailing separator keeps a sibling such as ...\backupX from
    /// matching ...\backup.
    /// </summary>
    private static bool InUse(string directory)
    {
        string prefix = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string[] names = new string[] { "Telmebex Reborn", "TelmebexPresence", "GalnoTia" };
        for (int nameIndex = 0; nameIndex < names.Length; nameIndex++)
        foreach (Process process in Process.GetProcessesByName(names[nameIndex]))
        using (process)
        {
            try
            {
                string image = ClientProcessPath.Read(process);
                if (image == null || image.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Runs only on an installed root that has no update-in-progress marker. It returns the bytes
    /// freed by the folders actually deleted.
    /// </summary>
    internal static long ClearBackups(string root)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (!File.Exists(Child(root, "Telmebex Reborn.exe")) || !File.Exists(Child(root, "release-version.txt")) ||
            File.Exists(Child(root, "update-in-progress"))) return 0L;

        string backups = Child(root, "update-backups");
        long reclaimed = 0L;
        if (!Directory.Exists(backups)) return 0L;
        string journal = Child(root, "update-backups-cleanup.json");
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        HashSet<string> persisted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Journal entries are kept only if they match the folder-name pattern and the folder still
        // exists, so stale or foreign names are dropped.
        if (File.Exists(journal))
        {
            string[] saved = serializer.Deserialize<string[]>(File.ReadAllText(journal));
            for (int i = 0; i < saved.Length; i++)
                if (Regex.IsMatch(saved[i], @"^\d{8}-\d{6}$") && Directory.Exists(Path.Combine(backups, saved[i])))
                    persisted.Add(saved[i]);
        }
        string[] directories = Directory.GetDirectories(backups);
        for (int directoryIndex = 0; directoryIndex < directories.Length; directoryIndex++)
        {
            string folder = directories[directoryIndex];
            // Considers only folders named as eight digits, a dash and six digits. Linked folders
            // and folders still used by a running client are skipped.
            if (!Regex.IsMatch(Path.GetFileName(folder), @"^\d{8}-\d{6}$") || !NoLinks(folder) || InUse(folder)) continue;
            string name = Path.GetFileName(folder);
            // A folder listed in the journal is removable even if an interrupted delete already
            // took its exe or version file. Otherwise both files must be present.
            bool removable =
                persisted.Contains(name) ||
                (File.Exists(Path.Combine(folder, "Telmebex Reborn.exe")) && File.Exists(Path.Combine(folder, "release-version.txt")));
            if (!removable) continue;
            try
            {
                long size = 0L;
                Stack<string> pending = new Stack<string>();
                pending.Push(folder);
                while (pending.Count > 0)
                {
                    string current = pending.Pop();
                    string[] entries = Directory.GetFileSystemEntries(current);
                    for (int entryIndex = 0; entryIndex < entries.Length; entryIndex++)
                    {
                        string entry = entries[entryIndex];
                        if (!NoLinks(entry)) throw new IOException("Linked backup entry");
                        if (Directory.Exists(entry)) pending.Push(entry);
                        else
                        {
                            // Opening each file with FileShare.None fails with IOException while
                            // anything else holds it open. That skips the whole folder before
                            // anything is deleted.
                            using (FileStream backupFile = File.Open(entry, FileMode.Open, FileAccess.Read, FileShare.None))
                                size += backupFile.Length;
                        }
                    }
                }
                // The name is journaled before deletion and unjournaled only after it succeeds. A
                // crash or failure part-way through leaves the name recorded, so the next run can
                // still finish the folder.
                persisted.Add(name);
                File.WriteAllText(journal, serializer.Serialize(new List<string>(persisted)));
                RemoveTree(root, folder);
                reclaimed += size;
                persisted.Remove(name);
                File.WriteAllText(journal, serializer.Serialize(new List<string>(persisted)));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Folders that stayed journaled, for example because they were in use, keep the journal
        // file alive for a later run.
        if (Directory.GetFileSystemEntries(backups).Length == 0) Directory.Delete(backups);
        if (persisted.Count == 0 && File.Exists(journal)) File.Delete(journal);
        return reclaimed;
    }

    /// <summary>
    /// Deletes nothing until VerifyInstalled passes. Retired paths are collected first, so a
    /// disallowed entry aborts before any deletion. Paths still listed in "files", and the manifest
    /// itself, are kept. After deletions and ClearBackups, the manifest hash is written as a
    /// completion marker, so NeedsCleanup stays false until the manifest changes.
    /// </summary>
    internal static void AfterSuccessfulInstall(string root)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        try
        {
            if (!NeedsCleanup(root)) return;
            string lifecycle = Child(root, "update-in-progress");
            if (File.Exists(lifecycle)) return;
            VerifyInstalled(root);

            Dictionary<string, object> manifest = ReadManifest(root);
            Dictionary<string, object> files = (Dictionary<string, object>)manifest["files"];
            List<string> legacyRemovals = new List<string>();
            foreach (object value in (System.Collections.IEnumerable)manifest["legacyFiles"])
            {
                string relative = (string)value;
                if (!Managed(relative)) throw new IOException("Unexpected retired file path");
                string file = Child(root, relative);
                if (files.ContainsKey(relative) || relative == "managed-files.json") continue;
                legacyRemovals.Add(file);
            }

            for (int i = 0; i < legacyRemovals.Count; i++)
            {
                string file = legacyRemovals[i];
                if (File.Exists(file)) File.Delete(file);
                string parent = Path.GetDirectoryName(file);
                // Removes now-empty parent folders upward and stops at root, at the first
                // non-empty folder, or at a linked one. Comparing with root works because both are
                // normalized without a trailing separator.
                while (parent != root && Directory.Exists(parent) && NoLinks(parent) && Directory.GetFileSystemEntries(parent).Length == 0)
                {
                    Directory.Delete(parent);
                    parent = Path.GetDirectoryName(parent);
                }
            }
            ClearBackups(root);
            // The completion marker is written only after ClearBackups returns, even if some
            // backup folders were skipped. The journal or remaining backups still make
            // NeedsCleanup true later.
            File.WriteAllText(Child(root, "update-cleanup-complete.json"), Hash(Child(root, "managed-files.json")));
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged. The log is emptied once it exceeds 100 KiB,
            // so repeated deferrals cannot grow it without bound.
            try
            {
                string log = Path.Combine(root, "update-cleanup.log");
                if (File.Exists(log) && new FileInfo(log).Length > 100 * 1024L) File.WriteAllText(log, "");
                File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " cleanup deferred: " + exception.GetType().Name + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Returns true when a backup folder still holds an install, when the cleanup journal exists,
    /// or when the completion marker is missing or differs from the current manifest hash. With no
    /// manifest, with an update in progress, or on IO errors, it returns false.
    /// </summary>
    internal static bool NeedsCleanup(string root)
    {
        try
        {
            string file = Child(root, "managed-files.json");
            if (!File.Exists(file) || File.Exists(Child(root, "update-in-progress"))) return false;
            string backups = Child(root, "update-backups");
            if (Directory.Exists(backups))
            {
                string[] folders = Directory.GetDirectories(backups);
                for (int i = 0; i < folders.Length; i++)
                    if (Regex.IsMatch(Path.GetFileName(folders[i]), @"^\d{8}-\d{6}$") &&
                        File.Exists(Path.Combine(folders[i], "Telmebex Reborn.exe")) &&
                        File.Exists(Path.Combine(folders[i], "release-version.txt"))) return true;
            }
            if (File.Exists(Child(root, "update-backups-cleanup.json"))) return true;
            string completion = Child(root, "update-cleanup-complete.json");
            return !File.Exists(completion) || File.ReadAllText(completion) != Hash(file);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Deletes leftover runner files in the temp folder only when the name matches exactly (32 hex
    /// characters) and the last write is more than a day old. A file opened elsewhere makes the
    /// exclusive probe throw, so that file is kept.
    /// </summary>
    private static void ClearOldRunners()
    {
        string temp = Path.GetTempPath();
        if (!NoLinks(temp)) return;
        string[] files = Directory.GetFiles(temp, "TelmebexRebornUpdater-*.exe");
        for (int i = 0; i < files.Length; i++)
        {
            string file = files[i];
            if (!Regex.IsMatch(Path.GetFileName(file), @"^TelmebexRebornUpdater-[a-fA-F0-9]{32}\.exe$") ||
                !NoLinks(file) || File.GetLastWriteTimeUtc(file) > DateTime.UtcNow.AddDays(-1)) continue;
            try
            {
                using (FileStream probe = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                File.Delete(file);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Fire-and-forget. Cleanup waits up to 30 seconds for the install's gate, then stale temp
    /// runners are cleared whatever the cleanup outcome.
    /// </summary>
    internal static void Schedule(string root)
    {
        Task.Run(delegate {
            TryCleanup(root, 30000);
            try { ClearOldRunners(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        });
    }

    /// <summary>
    /// The per-install mutex from GateName keeps cleanup runs for the same root from overlapping
    /// across processes. wait is in milliseconds, and an abandoned mutex counts as acquired. The
    /// outer catches cover failures in building the name or creating the mutex.
    /// </summary>
    internal static void TryCleanup(string root, int wait)
    {
        try
        {
            string name = GateName(root);
            using (Mutex cleanup = new Mutex(false, name))
            {
                bool acquired = false;
                try
                {
                    try { acquired = cleanup.WaitOne(wait); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (acquired) AfterSuccessfulInstall(root);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                finally { if (acquired) cleanup.ReleaseMutex(); }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Reads a process's executable path through kernel32, needing only limited query rights.
/// </summary>
internal static class ClientProcessPath
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, System.Text.StringBuilder path, ref int size);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint QueryDosDevice(string device, System.Text.StringBuilder target, int size);

    /// <summary>
    /// Turns an NT device path into a drive-letter path by asking QueryDosDevice for each drive's
    /// target. For example, if "C:" maps to \Device\HarddiskVolume3, then
    /// \Device\HarddiskVolume3\Game\a.exe becomes C:\Game\a.exe. When no drive matches, the device
    /// path is returned unchanged and will match no install prefix.
    /// </summary>
    private static string WindowsPath(string path)
    {
        if (!path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) return path;

        string[] drives = Environment.GetLogicalDrives();
        for (int i = 0; i < drives.Length; i++)
        {
            string drive = drives[i];
            System.Text.StringBuilder target = new System.Text.StringBuilder(32768);
            if (QueryDosDevice(drive.Substring(0, 2), target, target.Capacity) == 0) continue;
            string prefix = target.ToString();
            if (path.StartsWith(prefix + @"\", StringComparison.OrdinalIgnoreCase))
                return drive.Substring(0, 2) + path.Substring(prefix.Length);
        }
        return path;
    }

    /// <summary>
    /// Returns null when the handle cannot be opened or the query fails, and callers treat null as
    /// "cannot tell". 0x1000 is the limited-information access right, flags 0 requests a
    /// Win32-style path, and size is passed in characters. The handle is always closed in finally.
    /// </summary>
    internal static string Read(Process process)
    {
        IntPtr handle = IntPtr.Zero;
        const uint QUERY_LIMITED_INFORMATION = 0x00001000;
        try
        {
            handle = OpenProcess(QUERY_LIMITED_INFORMATION, false, process.Id);
            if (handle == IntPtr.Zero) return null;
            System.Text.StringBuilder path = new System.Text.StringBuilder(32768);
            int size = path.Capacity;
            return QueryFullProcessImageName(handle, 0, path, ref size) ? WindowsPath(path.ToString()) : null;
        }
        catch (InvalidOperationException) { return null; }
        finally { if (handle != IntPtr.Zero) CloseHandle(handle); }
    }
}
