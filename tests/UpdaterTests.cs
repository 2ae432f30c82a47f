/*
 * Exercises the GalnoTia updater in two ways: as a separate process through Run or Sandbox.Start,
 * and in this process by calling its non-public methods through Invoke. UpdateServer serves a
 * local folder over HTTP with python3, giving the updater a reachable server whose release it
 * refuses, while the default origin points at a port where nothing listens. Results are read from
 * the status JSON file and compared as exact text built by Status, or taken from exceptions via
 * Refused or from a message box via BoxFromMain. Running finds processes the sandbox did not
 * start, such as the updater's temp copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class UpdaterTests
{
    // The updater's methods that run in this process read the server's address once: a loopback
    // port where nothing listens, whatever the test run's environment says.
    static UpdaterTests()
    {
        // FreePort only shows that the port was free when probed; its listener is stopped before
        // it returns, so nothing answers there.
        Environment.SetEnvironmentVariable("TELMEBEX_UPDATE_ORIGIN", "http://127.0.0.1:" + Sandbox.FreePort());
    }

    /// <summary>The stand-in update server, stubs/update-server served on a free loopback port.</summary>
    sealed class UpdateServer : IDisposable
    {
        internal readonly string Origin;
        readonly Process process;

        internal UpdateServer()
        {
            int port = Sandbox.FreePort();
            string folder = Path.Combine(Path.GetDirectoryName(Sandbox.Build), "stubs", "update-server");
            // python3's http.server serves the folder's files as they are, on loopback only.
            var start = new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + folder + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            process = Process.Start(start);
            // http.server logs each request to its error output; draining that in the background
            // keeps the server from stalling on a full pipe.
            process.BeginErrorReadLine();
            Origin = "http://127.0.0.1:" + port;
            // The constructor returns only once a TCP connection succeeds, polling for up to a
            // minute.
            Assert.True(Sandbox.Eventually(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return false; }
            }));
        }

        public void Dispose()
        {
            // http.server runs until stopped, so it is killed here.
            process.Kill();
            process.Dispose();
        }
    }

    static object Invoke(object target, string method, params object[] arguments)
    {
        // Methods are found by name among GalnoTia's non-public static and instance members. The
        // TargetInvocationException wrapper is removed so callers see the updater's own exception
        // and message.
        try { return typeof(GalnoTia).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, arguments); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    static string Refused(string method, params object[] arguments)
    {
        // Assert.Throws<Exception> accepts only the exact type Exception, not a subclass, so these
        // refusals must be thrown as plain Exception.
        return Assert.Throws<Exception>(() => Invoke(null, method, arguments)).Message;
    }

    static int Run(Sandbox sandbox, params string[] arguments)
    {
        // Each argument is wrapped in double quotes so paths with spaces stay single arguments;
        // the run may take up to a minute.
        var updater = sandbox.Start("GalnoTia.exe", "\"" + string.Join("\" \"", arguments) + "\"");
        Assert.True(updater.WaitForExit(60000));
        return updater.ExitCode;
    }

    static string Status(string phase, string message)
    {
        // The status file is compared as whole text, so key order, spacing and the percent of 0
        // must match the updater's output exactly.
        return "{\"phase\":\"" + phase + "\",\"message\":\"" + message + "\",\"percent\":0}";
    }

    /// <summary>The ids of the processes whose command line holds this text.</summary>
    static int[] Running(string text)
    {
        var found = new List<int>();
        // Each numeric folder under /proc is a process id. Its cmdline holds the arguments
        // separated by NUL bytes, so a substring test finds a path anywhere among them.
        foreach (string folder in Directory.GetDirectories("/proc"))
        {
            int id;
            if (!int.TryParse(Path.GetFileName(folder), out id)) continue;
            // A process can exit between listing and reading, and that failed read is skipped.
            try { if (File.ReadAllText(Path.Combine(folder, "cmdline")).Contains(text)) found.Add(id); }
            catch (IOException) { }
        }
        return found.ToArray();
    }

    [Fact]
    public void CheckWritesTheErrorForTheStandInManifestAnUnreachableServerAndInRussian()
    {
        using (var sandbox = new Sandbox())
        using (var server = new UpdateServer())
        {
            string status = Path.Combine(sandbox.Folder, "status.json");
            // The sandbox's default Origin has nothing listening, which gives the
            // unreachable-server error and exit code 1.
            Assert.Equal(1, Run(sandbox, "--check", sandbox.Install, status));
            Assert.Equal(Status("error", "Cannot check for updates: Cannot reach the update server. Retry or download the latest client from the website."), File.ReadAllText(status));
            sandbox.Origin = server.Origin;
            // With the local server, the release manifest is fetched, but its signature does not
            // verify.
            Assert.Equal(1, Run(sandbox, "--check", sandbox.Install, status));
            Assert.Equal(Status("error", "Cannot check for updates: The release signature is invalid."), File.ReadAllText(status));
            // A legacy language file holding "ru" switches the same error to Russian.
            sandbox.Write(Path.Combine(sandbox.Legacy, "language.txt"), "ru");
            Assert.Equal(1, Run(sandbox, "--check", sandbox.Install, status));
            Assert.Equal(Status("error", "Не удалось проверить обновления: Недействительная подпись версии."), File.ReadAllText(status));
        }
    }

    [Fact]
    public void LauncherModeRunsAHiddenCopyThatReportsTheFailureAndExits()
    {
        using (var sandbox = new Sandbox())
        using (var server = new UpdateServer())
        {
            string status = Path.Combine(sandbox.Folder, "status.json");
            sandbox.Origin = server.Origin;
            // Launcher mode returns 0 at once; the work continues in a copy of the updater placed
            // in the temp folder.
            Assert.Equal(0, Run(sandbox, "--launcher", sandbox.Install, status));
            string copy = Assert.Single(Directory.GetFiles(sandbox.Temp, "TelmebexRebornUpdater-*.exe"));
            try
            {
                Assert.Matches("^TelmebexRebornUpdater-[0-9a-f]{32}\\.exe$", Path.GetFileName(copy));
                // The copy writes its status after Run has returned, so the file is polled until
                // the error phase appears.
                Assert.True(Sandbox.Eventually(() => File.ReadAllText(status).Contains("\"error\"")));
                Assert.Equal(Status("error", "Update failed: The release signature is invalid."), File.ReadAllText(status));
                // The copy must exit by itself after reporting.
                Assert.True(Sandbox.Eventually(() => Running(copy).Length == 0));
            }
            finally
            {
                // The copy was not started by the sandbox, so Sandbox.Dispose would not end it;
                // any survivor is killed here by process id.
                foreach (int id in Running(copy)) Process.GetProcessById(id).Kill();
            }
        }
    }

    [Fact]
    public void RestartStartsThisInstallationsClientAndLeavesAnotherInstallationsGame()
    {
        using (var sandbox = new Sandbox())
        using (var other = new Sandbox())
        {
            // A client of another installation is running during the restart.
            Assert.NotNull(Sandbox.Line(other.Start(other.Client)));
            var restart = sandbox.Start("GalnoTia.exe", "--restart \"" + sandbox.Install + "\"");
            // Restart still starts this installation's client and prints its folder, so another
            // installation's running game does not block it.
            Assert.Equal(Path.GetDirectoryName(sandbox.Client), Sandbox.Line(restart));
            // Closing the redirected input lets the restart and the client it started finish.
            restart.StandardInput.Close();
            Assert.True(restart.WaitForExit(60000));
        }
    }

    /// <summary>Runs the updater's Main in this process and returns the text of the message box it shows.</summary>
    static string BoxFromMain(params string[] arguments)
    {
        // Main runs on its own thread because the message box blocks until it is closed.
        var main = new Thread(() => Invoke(null, "Main", new object[] { arguments }));
        main.Start();
        Form box = null;
        // The first open form is taken as the box; polling covers the time Main needs to show it.
        Assert.True(Sandbox.Eventually(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null));
        Assert.Equal("Telmebex Reborn Update", box.Text);
        // Mono's message box keeps its text in this field.
        object text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        // Close is run on the box's own thread through Invoke, which ends the box and lets Main
        // return.
        box.Invoke(new Action(box.Close));
        Assert.True(main.Join(10000));
        return (string)text;
    }

    [Fact]
    public void RestartRefusesWhileThisInstallationsGameRunsAndWithoutTheExecutable()
    {
        using (var sandbox = new Sandbox())
        {
            // This installation's client is running, so restart refuses with the first message.
            Assert.NotNull(Sandbox.Line(sandbox.Start(sandbox.Client)));
            Assert.Equal("The game did not close. Please reopen it manually.", BoxFromMain("--restart", sandbox.Install));
            // Only the root Telmebex Reborn.exe is deleted, and the client from native/windows-x64
            // is still running. The missing-executable message still wins, so that check comes
            // before the running-game check.
            File.Delete(Path.Combine(sandbox.Install, "Telmebex Reborn.exe"));
            Assert.Equal("Game client executable missing.", BoxFromMain("--restart", sandbox.Install));
        }
    }

    [Fact]
    public void ExtractReleaseUnpacksTheClientFolderAndRefusesEntriesOutsideIt()
    {
        using (var sandbox = new Sandbox())
        {
            string zip = Path.Combine(sandbox.Folder, "release.zip"), unpack = Path.Combine(sandbox.Folder, "unpacked");
            // pack rebuilds the zip with one entry per name, each holding its own name as text;
            // names ending in "/" become folder entries.
            Func<string[], string> pack = names =>
            {
                // ZipFile.Open in Create mode fails when the file already exists, hence the delete
                // before each rebuild.
                File.Delete(zip);
                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    foreach (string name in names)
                        using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
                return zip;
            };
            Directory.CreateDirectory(unpack);
            // The top folder "Telmebex Reborn/" is stripped, so its release-version.txt lands
            // directly in unpack.
            Invoke(null, "ExtractRelease", pack(new[] { "Telmebex Reborn/", "Telmebex Reborn/release-version.txt", "Telmebex Reborn/native/windows-x64/Telmebex Reborn.exe" }), unpack);
            Assert.Equal("Telmebex Reborn/release-version.txt", File.ReadAllText(Path.Combine(unpack, "release-version.txt")));
            Assert.True(File.Exists(Path.Combine(unpack, "native", "windows-x64", "Telmebex Reborn.exe")));
            // An entry outside the top folder is refused as a layout error.
            Assert.Equal("Unexpected archive layout.", Refused("ExtractRelease", pack(new[] { "Telmebex Reborn/a.txt", "Other/b.txt" }), unpack));
            // A path that climbs out with ".." is refused, and the next line checks that no b.txt
            // appeared in the sandbox folder.
            Assert.Equal("Invalid archive path.", Refused("ExtractRelease", pack(new[] { "Telmebex Reborn/../../b.txt" }), unpack));
            Assert.False(File.Exists(Path.Combine(sandbox.Folder, "b.txt")));
        }
    }

    [Fact]
    public void InstallBacksUpReplacedFilesWritesTheVersionLastAndIsCurrentOnlyWhenComplete()
    {
        // The updater form is built through its non-public constructor with the install folder and
        // null, because InstallFiles is called as an instance method.
        using (var sandbox = new Sandbox())
        using (var updater = (Form)Activator.CreateInstance(typeof(GalnoTia), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { sandbox.Install, null }, null))
        {
            string root = sandbox.Install, unpack = Path.Combine(sandbox.Folder, "unpacked"), backup = Path.Combine(root, "update-backups", "20250101-120000");
            // release-version.txt is third in this list, yet it must be the last file replaced.
            var names = new[] { "1.txt", "2.txt", "release-version.txt", "3.txt", "4.txt", "5.txt" };
            foreach (string name in names)
            {
                sandbox.Write(Path.Combine(root, name), "old");
                // Every name exists in both trees, so all six are replacements, while
                // icons/new.png exists only in unpack and counts as installed.
                sandbox.Write(Path.Combine(unpack, name), "2.0");
            }
            sandbox.Write(Path.Combine(unpack, "icons", "new.png"), "2.0");
            var installed = new List<string>();
            var replaced = new List<string>();
            // installed collects relative paths of files new to the installation; replaced
            // collects those that overwrote a file after it was backed up.
            Invoke(updater, "InstallFiles", unpack, backup, installed, replaced);
            Assert.Equal(new[] { Path.Combine("icons", "new.png") }, installed);
            Assert.Equal(names.OrderBy(name => name), replaced.OrderBy(name => name));
            // Writing the version last means an interrupted install never claims the new version.
            Assert.Equal("release-version.txt", replaced.Last());
            foreach (string name in names)
            {
                Assert.Equal("old", File.ReadAllText(Path.Combine(backup, name)));
                Assert.Equal("2.0", File.ReadAllText(Path.Combine(root, name)));
            }
            var release = new Dictionary<string, object> { { "version", "2.0" } };
            // The installed release-version.txt now holds "2.0", matching the release's version.
            Assert.True((bool)Invoke(null, "IsCurrent", root, release));
            File.WriteAllText(Path.Combine(root, "update-in-progress"), "2.0");
            // An update-in-progress file makes the installation not current even when the version
            // matches.
            Assert.False((bool)Invoke(null, "IsCurrent", root, release));
        }
    }

    [Fact]
    public void VerifyReleaseRefusesAnotherKeysSignatureAndAnOversizedBody()
    {
        // The signature check rejects this payload, so its fields are never acted on.
        byte[] payload = Encoding.UTF8.GetBytes("{\"path\": \"/assets/Telmebex-Reborn-Online.zip\", \"version\": \"2.0\", \"sha256\": \"00\"}");
        using (var key = new RSACryptoServiceProvider(2048))
        {
            // Signed with a freshly generated key, the envelope is well formed but not signed with
            // the updater's own key.
            string envelope = "{\"payload\": \"" + Convert.ToBase64String(payload) + "\", \"signature\": \"" + Convert.ToBase64String(key.SignData(payload, "SHA256")) + "\"}";
            Assert.Equal("The release signature is invalid.", Refused("VerifyRelease", Encoding.UTF8.GetBytes(envelope), "/assets/Telmebex-Reborn-Online.zip"));
        }
        // A body of 65537 bytes, one past 64 KiB, is refused for its size rather than for failing
        // to parse.
        Assert.Equal("Release manifest is too large.", Refused("VerifyRelease", new byte[65537], "/assets/Telmebex-Reborn-Online.zip"));
    }

    [Fact]
    public void OnlyOneUpdaterRunsPerInstallation()
    {
        using (var sandbox = new Sandbox())
        using (var held = new ManualResetEventSlim())
        using (var done = new ManualResetEventSlim())
        {
            string status = Path.Combine(sandbox.Folder, "status.json");
            // The mutex is held on a separate thread because a Mutex is owned per thread and is
            // reentrant: if the test thread held it, RunForm on that thread would take it again
            // and go ahead. ReleaseMutex must also be called by the owning thread.
            var holder = new Thread(() =>
            {
                using (var mutex = new Mutex(false, ClientMaintenance.GateName(sandbox.Install)))
                {
                    mutex.WaitOne();
                    held.Set();
                    done.Wait();
                    mutex.ReleaseMutex();
                }
            });
            holder.Start();
            // RunForm starts only after the gate is held.
            held.Wait();
            // done is set even if RunForm throws, so the holder releases the mutex and Join
            // returns.
            try { Invoke(null, "RunForm", sandbox.Install, status); }
            finally { done.Set(); }
            holder.Join();
            Assert.Equal(Status("error", "Another updater is already running. Wait for it to finish."), File.ReadAllText(status));
        }
    }
}
