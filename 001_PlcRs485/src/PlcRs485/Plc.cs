using System.Buffers.Binary;
using System.IO.Ports;
using System.Net.Sockets;

namespace PlcRs485;

/// <summary>Đường truyền sạch cho khung FX2N (SerialPort / socket).</summary>
public interface ITransport : IDisposable
{
    void Send(byte[] data);
    /// <summary>Nhận tới khi idleMs không có byte mới (tôn trọng maxLen) hoặc hết timeout.</summary>
    byte[] Receive(int maxLen, int idleMs);
    string Name { get; }
}

public interface IFxDevice : IDisposable
{
    string Link { get; }
    bool[] ReadBits(string dev, int start, int count);
    short[] ReadWords(string dev, int start, int count);
    bool WriteBit(string dev, int num, bool on);
    /// <summary>
    /// Returns false when the device does not accept the write.
    /// </summary>
    bool WriteWord(int dNum, int value);
}
