// STAND-IN for the FX PLC: these machines have no PLC, so this small TCP server answers the frames
// the two programs send, by handing them to the project's own simulators (no canned answers).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PlcRs485;
using RalraZo;
using SaoTamGiacHmi;

namespace PlcStandIn;

internal static class Program
{
    /// <summary>Silence that ends a frame: the clients send a frame in one write and wait for the answer.</summary>
    private const int FrameGapMs = 20;

    private static int Main(string[] args)
    {
        if (args.Length < 1 || args[0] is not ("ralrazo" or "saotamgiac"))
        {
            Console.Error.WriteLine("mono PlcStandIn.exe ralrazo|saotamgiac [port] [station]");
            return 2;
        }
        int port = args.Length > 1 ? int.Parse(args[1]) : 8899;
        int station = args.Length > 2 ? int.Parse(args[2]) : 0;
        Func<byte[], byte[]> answer;
        if (args[0] == "saotamgiac")
        {
            var sim = new SimTransport { Station = station };
            answer = frame => { sim.Send(frame); return sim.Receive(4096, 0); };
        }
        else
        {
            var sim = new SimFxDevice();
            sim.WriteWord(8001, 24600);                 // D8001: mã FX3U như PLC thật
            answer = new FxFrames(sim, station).Answer;
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"PLC thay thế ({args[0]}, trạm {station}) nghe 127.0.0.1:{port}");
        while (true)
        {
            using var client = listener.AcceptSocket();
            Console.WriteLine("Client nối: " + client.RemoteEndPoint);
            try { Serve(client, answer); }
            catch (SocketException ex) { Console.WriteLine("Client lỗi: " + ex.Message); }
            Console.WriteLine("Client ngắt");
        }
    }

    private static void Serve(Socket client, Func<byte[], byte[]> answer)
    {
        var frame = new List<byte>();
        var buf = new byte[1024];
        while (true)
        {
            if (client.Poll(FrameGapMs * 1000, SelectMode.SelectRead))
            {
                int n = client.Receive(buf);
                if (n == 0) return;
                frame.AddRange(buf.Take(n));
            }
            else if (frame.Count > 0)
            {
                var reply = answer(frame.ToArray());
                frame.Clear();
                if (reply.Length > 0) client.Send(reply);
            }
        }
    }
}
