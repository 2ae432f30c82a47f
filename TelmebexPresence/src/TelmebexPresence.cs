/*
 * Reads presence text from standard input and publishes it as a rich-presence activity over a
 * local IPC named pipe, in frames of an 8-byte header plus a UTF-8 JSON body. Main exits unless
 * discord-presence.json beside the executable has enabled set and a nonzero numeric applicationId.
 * It then starts one task that feeds stdin lines into Update and another that watches the owner
 * process, while the main thread connects, handshakes and sends. Update and the send loop share
 * details, state and version under stateLock, and Frame serializes writes with writeLock so
 * Receive's replies cannot interleave with activity frames.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

class TelmebexPresence
{
    /// <summary>
    /// Clearing running stops every loop. Receive sets ready on the handshake reply and clears it
    /// whenever it stops reading.
    /// </summary>
    volatile static bool running = true, ready;
    static Process owner;
    static string details = "In lobby", state = "Telmebex Reborn";
    /// <summary>
    /// version counts accepted presence changes. The send loop compares it with the last version it
    /// sent.
    /// </summary>
    static int version, ownerPid;
    static readonly object stateLock = new object(), writeLock = new object();
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Start time in Unix seconds, taken once at type initialization, so the elapsed timer shown
    /// does not restart on reconnect.
    /// </summary>
    static long started = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
    [DllImport("kernel32.dll")]
    static extern IntPtr GetStdHandle(int kind);
    /// <summary>
    /// Line breaks become spaces before trimming and truncation, so "a\r\nb " with max 2 becomes "a
    /// b" and then "a ".
    /// </summary>
    static string Clean(object value, int max)
    {
        string v = Convert.ToString(value).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return v.Length > max ? v.Substring(0, max) : v;
    }
    /// <summary>
    /// Layout is a 4-byte opcode and a 4-byte body length, both in the machine's byte order, then
    /// the body. A payload of "{}" gives 10 bytes with length 2.
    /// </summary>
    static void Frame(NamedPipeClientStream pipe, int opcode, string payload)
    {
        byte[] body = Encoding.UTF8.GetBytes(payload);
        byte[] data = new byte[8 + body.Length];
        Buffer.BlockCopy(BitConverter.GetBytes(opcode), 0, data, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(body.Length), 0, data, 4, 4);
        Buffer.BlockCopy(body, 0, data, 8, body.Length);
        lock (writeLock) { pipe.Write(data, 0, data.Length); pipe.Flush(); }
    }
    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than asked. A zero-byte read means the pipe
    /// closed and is raised as EndOfStreamException, an IOException, which ends Receive quietly.
    /// </summary>
    async static Task<byte[]> Read(NamedPipeClientStream pipe, int length)
    {
        byte[] data = new byte[length]; int offset = 0;
        while (offset < length)
        {
            int read = await pipe.ReadAsync(data, offset, length - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
        return data;
    }
    async static Task Receive(NamedPipeClientStream pipe)
    {
        try { while (running)
        {
            byte[] head = await Read(pipe, 8); int opcode = BitConverter.ToInt32(head, 0), length = BitConverter.ToInt32(head, 4);
            // Rejects negative or over-1 MiB lengths before the body buffer is allocated.
            if (length < 0 || length > 1048576) throw new IOException("Invalid RPC frame");
            string message = Encoding.UTF8.GetString(await Read(pipe, length));
            // Opcode 2 ends the loop, opcode 3 is echoed back as opcode 4 with the same payload,
            // and an opcode 1 frame containing READY sets ready.
            if (opcode == 2) break;
            if (opcode == 3) Frame(pipe, 4, message);
            if (opcode == 1 && message.Contains("READY")) ready = true;
        } } catch (IOException) { } catch (ObjectDisposedException) { }
        finally { ready = false; }
    }
    /// <summary>
    /// Queries WMI for the current process's parent. Any failure gives 0, and owner is then watched
    /// only if --parent-pid supplies one.
    /// </summary>
    static int ParentPid()
    {
        try { using (var process = new ManagementObject("win32_process.handle='" + Process.GetCurrentProcess().Id + "'")) { process.Get(); return Convert.ToInt32(process["ParentProcessId"]); } }
        catch { return 0; }
    }
    /// <summary>
    /// With no owner the process counts as alive. A failing HasExited check counts as dead and
    /// stops the program.
    /// </summary>
    static bool OwnerAlive()
    {
        try { return owner == null || !owner.HasExited; } catch { return false; }
    }
    /// <summary>
    /// A line that does not start with "{" becomes the state text, and details reverts to "Telmebex
    /// Reborn"; a JSON line sets both from its keys, and a missing key gives "Telmebex Reborn". Bad
    /// JSON leaves the shown presence as it was. version only moves on a real change, so a repeated
    /// line triggers no extra send.
    /// </summary>
    static void Update(string line)
    { if (line == "__QUIT__") { running = false; return; } string nextDetails = "Telmebex Reborn", nextState = line.StartsWith("{") ? "Telmebex Reborn" : Clean(line, 128); if (line.StartsWith("{")) try { var value = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(line); object item; if (value.TryGetValue("details", out item)) nextDetails = Clean(item, 128); if (value.TryGetValue("state", out item)) nextState = Clean(item, 128); } catch (ArgumentException) { return; } catch (InvalidOperationException) { return; } bool lockTaken = false; try { Monitor.Enter(stateLock, ref lockTaken); if (details != nextDetails || state != nextState) { details = nextDetails; state = nextState; version++; } } finally { if (lockTaken) Monitor.Exit(stateLock); } }
    static void Main(string[] args)
    {
        try
        {
            // -10 is the standard input handle; the false argument leaves ownership of the handle
            // with the process, and text is read as UTF-8.
            var input = new StreamReader(new FileStream(new SafeFileHandle(GetStdHandle(-10), false), FileAccess.Read), new UTF8Encoding(false));
            var values = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "discord-presence.json")));
            // A missing or malformed file, or a missing applicationId key, throws and is swallowed
            // by the outer catch, so the program just exits.
            if (!values.ContainsKey("enabled") || !Convert.ToBoolean(values["enabled"])) return;
            string app = Convert.ToString(values["applicationId"]); ulong id; if (!ulong.TryParse(app, out id) || id == 0) return;
            string testPipe = null; ownerPid = ParentPid();
            // Options are read in pairs, so a flag given as the last argument is ignored. A test
            // pipe name is only accepted with the "telmebex-test-" prefix.
            for (int i = 0; i + 1 < args.Length; i++) { if (args[i] == "--parent-pid") int.TryParse(args[i + 1], out ownerPid); if (args[i] == "--test-pipe" && args[i + 1].StartsWith("telmebex-test-")) testPipe = args[i + 1]; }
            if (ownerPid > 0) {
                // An owner pid that names no running process ends the program at once.
                try { owner = Process.GetProcessById(ownerPid); } catch { return; }
            }
            Task.Run(delegate()
            {
                try
                {
                    string line;
                    while (running && (line = input.ReadLine()) != null)
                    {
 // Lines over 2048 characters are skipped. End of input clears running, so closing stdin shuts
 // everything down.
 if (line.Length <= 2048) Update(line); }
                }
                finally { running = false; }
            });
            // Polls the owner every 250 ms.
            Task.Run(delegate() { while (running) { if (!OwnerAlive()) { running = false; return; } Thread.Sleep(250); } });
            while (running)
            {
                NamedPipeClientStream pipe = null;
                // Tries discord-ipc-0 through discord-ipc-9, or only the test pipe, with a 100 ms
                // connect timeout each.
                for (int i = 0; i < (testPipe == null ? 10 : 1) && running; i++)
                {
                    var candidate = new NamedPipeClientStream(".", testPipe ?? "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.Asynchronous);
                    try { candidate.Connect(100); pipe = candidate; break; } catch (IOException) { candidate.Dispose(); } catch (TimeoutException) { candidate.Dispose(); }
                }
                // With no pipe found, waits about 5 s in 250 ms steps, still honoring running,
                // then scans again.
                if (pipe == null) { for (int i = 0; i < 20 && running; i++) Thread.Sleep(250); continue; }
                using (pipe)
                {
                    try
                    {
                        // Sends the opcode 0 handshake with the application id, then starts
                        // Receive concurrently.
                        ready = false; Frame(pipe, 0, json.Serialize(new { v = 1, client_id = app })); var read = Receive(pipe);
                        // Waits up to 10 s for READY. If it never arrives, the send loop is
                        // skipped and the session ends.
                        var start = DateTime.UtcNow; while (running && !ready && !read.IsCompleted && (DateTime.UtcNow - start).TotalSeconds < 10) Thread.Sleep(50);
                        // MinValue and -1 make the first pass send immediately.
                        var sent = DateTime.MinValue; int sentVersion = -1;
                        try
                        {
                            while (running && ready && !read.IsCompleted)
                            {
                                string nextDetails, nextState; int current;
                                lock (stateLock) { nextDetails = details; nextState = state; current = version; }
                                double elapsed = (DateTime.UtcNow - sent).TotalSeconds;
                                // Refreshes at least every 15 s and sends a change no sooner than
                                // 3 s after the previous send. A change 1 s after a send goes out
                                // at 3 s, and changes in between collapse into the latest.
                                if (elapsed >= 15 || (current != sentVersion && elapsed >= 3))
                                {
                                    // Reports the owner's pid when known, else this process's own.
                                    Frame(pipe, 1, json.Serialize(new { cmd = "SET_ACTIVITY", args = new { pid = ownerPid > 0 ? ownerPid : Process.GetCurrentProcess().Id,
                                        activity = new { details = nextDetails, state = nextState, timestamps = new { start = started }, instance = false } }, nonce = Guid.NewGuid().ToString() }));
                                    sent = DateTime.UtcNow; sentVersion = current;
                                }
                                Thread.Sleep(100);
                            }
                        }
                        finally
                        {
                            // Clears the activity with a null value while the pipe is still open;
                            // write errors at this point are ignored.
                            if (pipe.IsConnected)
                            {
                                try { Frame(pipe, 1, json.Serialize(new { cmd = "SET_ACTIVITY", args = new { pid = ownerPid > 0 ? ownerPid : Process.GetCurrentProcess().Id,
                                    activity = (object)null }, nonce = Guid.NewGuid().ToString() })); } catch (IOException) { } catch (ObjectDisposedException) { }
                            }
                        }
                    }
                    catch (IOException) { } catch (ObjectDisposedException) { }
                }
                // After a session ends, waits about 5 s before reconnecting unless shutting down.
                if (running) for (int i = 0; i < 20 && running; i++) Thread.Sleep(250);
            }
        }
        catch (Exception) { }
        finally { if (owner != null) owner.Dispose(); }
    }
}
