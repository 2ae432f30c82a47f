/*
 * Checks the TelmebexPresence.exe helper against a pipe server of the test's own. Server collects
 * frames with DiscordIpc.ReadFrame on a background task, Saw polls them, and the test answers with
 * DiscordIpc.Write on the same pipe. Status lines reach the helper through its redirected input
 * via Send. Further tests cover exiting when the owner process ends and when the settings disable
 * the helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

public class PresenceTests
{
    /// <summary>
    /// The test's own pipe server, where the helper's --test-pipe name leads under Mono: the
    /// socket CoreFxPipe_&lt;name&gt; in the helper's temp folder. It records every frame it reads.
    /// </summary>
    sealed class Server : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a new GUID keep each server's socket name distinct.
        /// </summary>
        internal readonly string Name = "telmebex-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        internal readonly NamedPipeServerStream Pipe;
        /// <summary>
        /// Set by the reading task and read by the test thread, hence volatile; it stays false if
        /// the helper never connects.
        /// </summary>
        internal volatile bool Connected;
        readonly List<Tuple<int, string>> frames = new List<Tuple<int, string>>();

        internal Server(Sandbox sandbox)
        {
            // Sandbox.Start sets the helper's TMPDIR to sandbox.Temp, which is why the socket is
            // created there.
            Pipe = new NamedPipeServerStream(Path.Combine(sandbox.Temp, "CoreFxPipe_" + Name), PipeDirection.InOut);
            Task.Run(() =>
            {
                Pipe.WaitForConnection();
                Connected = true;
                // frames is shared with Saw on the test thread, so both sides lock it; the loop
                // ends once ReadFrame reports the pipe closed.
                Tuple<int, string> frame;
                while ((frame = DiscordIpc.ReadFrame(Pipe)) != null) lock (frames) frames.Add(frame);
            });
        }

        /// <summary>Whether a frame with this opcode and text in its body arrives.</summary>
        internal bool Saw(int opcode, string text)
        {
            // Frames match by opcode and a substring of the body, retried every 100 ms for up to a
            // minute through Eventually.
            return Sandbox.Eventually(() => { lock (frames) return frames.Exists(f => f.Item1 == opcode && f.Item2.Contains(text)); });
        }

        public void Dispose()
        {
            // Only the pipe is closed; the reading task is not awaited.
            Pipe.Dispose();
        }
    }

    static void Send(System.Diagnostics.Process helper, string line)
    {
        helper.StandardInput.WriteLine(line);
        // Flushing sends the line at once, while the helper's input stays open for later lines.
        helper.StandardInput.Flush();
    }

    [Fact]
    public void HelperShowsTheGamesStatusAnswersPingsAndClearsItOnQuit()
    {
        using (var sandbox = new Sandbox())
        using (var server = new Server(sandbox))
        {
            // The applicationId that the handshake must carry is read from the installation's
            // discord-presence.json.
            var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(sandbox.Install, "discord-presence.json")));
            var helper = sandbox.Start("TelmebexPresence.exe", "--test-pipe " + server.Name);
            Send(helper, "In a match");
            // The handshake is opcode 0 with version 1 and the configured client id.
            Assert.True(server.Saw(0, "{\"v\":1,\"client_id\":\"" + settings["applicationId"] + "\"}"));
            // READY is written only after the handshake. The activity for "In a match", sent
            // earlier, is then expected as a SET_ACTIVITY frame carrying the helper's process id.
            DiscordIpc.Write(server.Pipe, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\"}");
            DiscordIpc.Write(server.Pipe, 3, "{\"nonce\":\"ping-1\"}");
            Assert.True(server.Saw(1, "\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + helper.Id + ",\"activity\":{\"details\":\"Telmebex Reborn\",\"state\":\"In a match\""));
            // The ping's nonce must come back in an opcode 4 frame.
            Assert.True(server.Saw(4, "{\"nonce\":\"ping-1\"}"));
            // A JSON line gives both texts, each cut at 128 characters.
            Send(helper, "{\"details\": \"Ranked\", \"state\": \"" + new string('r', 200) + "\"}");
            Assert.True(server.Saw(1, "\"details\":\"Ranked\",\"state\":\"" + new string('r', 128) + "\""));
            // A JSON line without a state key gives the game's name, not the line itself.
            Send(helper, "{\"details\": \"Lobby\"}");
            Assert.True(server.Saw(1, "\"details\":\"Lobby\",\"state\":\"Telmebex Reborn\""));
            Send(helper, "__QUIT__");
            // On quitting, the helper first clears the activity with null and then exits.
            Assert.True(server.Saw(1, "\"activity\":null"));
            Assert.True(helper.WaitForExit(10000));
        }
    }

    [Fact]
    public void HelperExitsWhenItsOwnerProcessEnds()
    {
        using (var sandbox = new Sandbox())
        {
            var owner = sandbox.Start(sandbox.Client);
            // No server listens on telmebex-test-none, so only the owner decides how long the
            // helper lives.
            var helper = sandbox.Start("TelmebexPresence.exe", "--parent-pid " + owner.Id + " --test-pipe telmebex-test-none");
            // Still running after two seconds shows that it does not exit on its own.
            Assert.False(helper.WaitForExit(2000));
            // Closing the client's input ends it, and the helper must follow.
            owner.StandardInput.Close();
            Assert.True(owner.WaitForExit(10000));
            Assert.True(helper.WaitForExit(10000));
        }
    }

    [Fact]
    public void HelperExitsWithoutConnectingWhenTheSettingsDisableIt()
    {
        // Either a false enabled flag or an applicationId of "0" disables the helper; each case
        // gets its own sandbox and server.
        foreach (string settings in new[] { "{\"enabled\": false, \"applicationId\": \"1\"}", "{\"enabled\": true, \"applicationId\": \"0\"}" })
        using (var sandbox = new Sandbox())
        using (var server = new Server(sandbox))
        {
            File.WriteAllText(Path.Combine(sandbox.Install, "discord-presence.json"), settings);
            var helper = sandbox.Start("TelmebexPresence.exe", "--test-pipe " + server.Name);
            Assert.True(helper.WaitForExit(10000));
            // The helper exited without ever opening the pipe.
            Assert.False(server.Connected);
        }
    }
}
