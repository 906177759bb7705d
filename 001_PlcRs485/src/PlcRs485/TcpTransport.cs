/*
 * Sends and receives raw bytes over a TCP connection opened in the constructor, using the same
 * drain-then-write Send and idle-gap Receive as the serial transport.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace PlcRs485;

/// <summary>TCP (RS-422/485→Ethernet converter, socket server).</summary>
public sealed class TcpTransport : ITransport
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _ns;
    public string Name { get; }

    public TcpTransport(string host, int port = 8899)
    {
        _tcp = new TcpClient();
        _tcp.Connect(host, port);
        _ns = _tcp.GetStream();
        Name = $"{host}:{port}";
    }

    public void Send(byte[] data)
    {
        while (_ns.DataAvailable) _ns.ReadByte();
        _ns.Write(data, 0, data.Length);
    }

    public byte[] Receive(int maxLen, int idleMs)
    {
        var buf = new List<byte>(maxLen);
        var sw = Stopwatch.StartNew();
        while (buf.Count < maxLen && sw.ElapsedMilliseconds < idleMs)
        {
            // Timer restarts on each byte, so reading stops after idleMs of silence or at maxLen.
            if (_ns.DataAvailable) { buf.Add((byte)_ns.ReadByte()); sw.Restart(); }
            else Thread.Sleep(1);
        }
        return buf.ToArray();
    }

    public void Dispose() { _ns.Dispose(); _tcp.Dispose(); }
}
