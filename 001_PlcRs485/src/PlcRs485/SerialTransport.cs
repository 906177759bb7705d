/*
 * Wraps a serial port as an ITransport. The port is opened in the constructor, Send clears pending
 * input before writing, and Receive polls for bytes until a length cap or an idle gap.
 */
using System.Diagnostics;
using System.IO.Ports;

namespace PlcRs485;

public sealed class SerialTransport : ITransport
{
    private readonly SerialPort _sp;

    public string Name { get; }

    public SerialTransport(string port, int baud = 9600,
                           int dataBits = 8,
                           Parity parity = Parity.None,
                           StopBits stop = StopBits.One)
    {
        _sp = new SerialPort(port, baud, parity, dataBits, stop)
        {
            ReadTimeout = 300,
            WriteTimeout = 300,
        };
        _sp.Open();
        // vi dụ: "SIM_PLC 19200 7E1" hoặc "SIM_HMI 9600 8O1"
        Name = $"{port} {baud} {dataBits}{parity.ToString()[0]}{(int)stop}";
    }

    public void Send(byte[] data)
    {
        // Drops stale input so the next Receive sees only the reply to this request.
        _sp.DiscardInBuffer();
        _sp.Write(data, 0, data.Length);
    }

    /// <summary>Đọc tới khi đủ maxLen hoặc im lặng quá idleMs (PLC trả lời liền không ngắt nên lặng=xong khung).</summary>
    public byte[] Receive(int maxLen, int idleMs)
    {
        var buf = new List<byte>(maxLen);
        var sw = Stopwatch.StartNew();
        while (buf.Count < maxLen && sw.ElapsedMilliseconds < idleMs)
        {
            if (_sp.BytesToRead > 0)
            {
                buf.Add((byte)_sp.ReadByte());
                // Restarting on each byte makes idleMs a silence gap rather than a total limit; an
                // empty array means nothing arrived.
                sw.Restart();
            }
            else
            {
                Thread.Sleep(1);
            }
        }
        return buf.ToArray();
    }

    public void Dispose() => _sp.Dispose();
}
