using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// The programs share processes named "Telmebex Reborn" and the test process's environment, so
// no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary folder for one test: a home, configuration and temp folder of its own, and a
/// copy of build/ as an installation. Disposing it ends the processes it started and removes
/// everything.
/// </summary>
sealed class Sandbox : IDisposable
{
    readonly List<Process> started = new List<Process>();
    internal static readonly string Build = FindBuild();
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "telmebex-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    internal string Home { get { return Path.Combine(Folder, "home"); } }
    internal string Config { get { return Path.Combine(Folder, "config"); } }
    internal string Temp { get { return Path.Combine(Folder, "tmp"); } }
    internal string Install { get { return Path.Combine(Folder, "install"); } }
    internal string Legacy { get { return Path.Combine(Config, "StandaloneLoaderFT", "Local Store"); } }
    internal string Current { get { return Path.Combine(Config, "Telmebex Reborn Online", "Local Store"); } }
    internal string Client { get { return Path.Combine(Install, "native", "windows-x64", "Telmebex Reborn.exe"); } }
    /// <summary>The update server for the programs: by default a loopback port where nothing listens.</summary>
    internal string Origin = "http://127.0.0.1:" + FreePort();

    internal Sandbox()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(Temp);
        CopyTree(Build, Install);
        // In-process code reads ApplicationData from here (Mono takes it from XDG_CONFIG_HOME).
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
    }

    internal static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string FindBuild()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "build", "GalnoTia.exe"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return Path.Combine(folder, "build");
    }

    static void CopyTree(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (string folder in Directory.GetDirectories(source)) CopyTree(folder, Path.Combine(target, Path.GetFileName(folder)));
    }

    internal void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    /// <summary>Starts a program of the installation under Mono, or a native one, with its input and output redirected.</summary>
    internal Process Start(string program, string arguments = "")
    {
        bool native = program.StartsWith("/");
        var start = new ProcessStartInfo(native ? program : "mono", native ? arguments : "\"" + Path.Combine(Install, program) + "\" " + arguments);
        start.UseShellExecute = false;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.WorkingDirectory = Home;
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Config;
        start.EnvironmentVariables["TMPDIR"] = Temp;
        start.EnvironmentVariables["TELMEBEX_UPDATE_ORIGIN"] = Origin;
        Process process = Process.Start(start);
        started.Add(process);
        return process;
    }

    /// <summary>The next line of a process's output, or null when none comes within a minute.</summary>
    internal static string Line(Process process)
    {
        var line = process.StandardOutput.ReadLineAsync();
        return line.Wait(60000) ? line.Result : null;
    }

    /// <summary>Waits up to a minute for a condition that another process brings about.</summary>
    internal static bool Eventually(Func<bool> condition)
    {
        for (int i = 0; i < 600 && !condition(); i++) System.Threading.Thread.Sleep(100);
        return condition();
    }

    public void Dispose()
    {
        foreach (Process process in started)
        {
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
