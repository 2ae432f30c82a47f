// Stand-in for the Discord client's local IPC pipe, which is not here. Given a pipe name, it
// serves that pipe, answers the handshake (opcode 0) with a READY dispatch (opcode 1), sends one
// ping (opcode 3), and prints each frame it receives, opcode and body, until the other end
// closes the pipe. Frames are an opcode and a body length, both Int32, then the UTF-8 body.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

static class DiscordIpc
{
    internal static void Write(Stream pipe, int opcode, string body)
    {
        byte[] data = Encoding.UTF8.GetBytes(body);
        pipe.Write(BitConverter.GetBytes(opcode), 0, 4);
        pipe.Write(BitConverter.GetBytes(data.Length), 0, 4);
        pipe.Write(data, 0, data.Length);
        pipe.Flush();
    }

    static byte[] Read(Stream pipe, int length)
    {
        byte[] data = new byte[length];
        for (int offset = 0, read; offset < length; offset += read)
            if ((read = pipe.Read(data, offset, length - offset)) == 0) return null;
        return data;
    }

    /// <summary>The next frame's opcode and body, or null when the pipe has closed.</summary>
    internal static Tuple<int, string> ReadFrame(Stream pipe)
    {
        byte[] head = Read(pipe, 8);
        byte[] body = head == null ? null : Read(pipe, BitConverter.ToInt32(head, 4));
        return body == null ? null : Tuple.Create(BitConverter.ToInt32(head, 0), Encoding.UTF8.GetString(body));
    }

    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono DiscordIpc.exe <pipe name>");
            return 2;
        }
        using (var pipe = new NamedPipeServerStream(args[0], PipeDirection.InOut))
        {
            Console.WriteLine("serving " + args[0]);
            pipe.WaitForConnection();
            Tuple<int, string> frame;
            while ((frame = ReadFrame(pipe)) != null)
            {
                Console.WriteLine(frame.Item1 + " " + frame.Item2);
                if (frame.Item1 != 0) continue;
                Write(pipe, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1}}");
                Write(pipe, 3, "{\"nonce\":\"ping\"}");
            }
        }
        return 0;
    }
}
