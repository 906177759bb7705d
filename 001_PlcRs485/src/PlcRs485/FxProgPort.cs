/*
 * Adapts FxPlc to IFxDevice by mapping device names such as X, M, TS, D and TN to programming-port
 * byte addresses, while writes are handed straight to FxPlc.
 */
namespace PlcRs485;

/// <summary>Nối TCP/COM đang có (FxPlc) thành IFxDevice — dùng khi đã kết nối cổng lập trình của PLC.</summary>
public sealed class FxProgPort : IFxDevice
{
    private readonly FxPlc _plc;
    public FxProgPort(ITransport t) => _plc = new FxPlc(t);
    public string Link => _plc.Link + " · cổng lập trình";

    /// <summary>
    /// ReadBits adds start / 8 to this base; for M8000 and up the base subtracts 8000 / 8, so M8002
    /// gives 0x01E0 - 1000 + 1000 = 0x01E0, bit 2.
    /// </summary>
    private static int BitBase(string dev, int start) => dev switch
    {
        "X"  => 0x0080,
        "Y"  => 0x00a0,
        "TS" => 0x00c0,
        "S"  => 0x0000,
        "M"  => start >= 8000 ? 0x01E0 - 8000 / 8 : 0x0100,
        _    => throw new System.ArgumentException("Không đọc được bit " + dev + " qua cổng lập trình"),
    };

    public bool[] ReadBits(string dev, int start, int count)
    {
        int byteIdx = start / 8, bitOfs = start % 8;
        int bytes = (bitOfs + count + 7) / 8;
        // slack 0 caps the receive at exactly the expected frame length.
        var d = _plc.ReadBytes((ushort)(BitBase(dev, start) + byteIdx), (byte)bytes, slack: 0);
        var bits = new bool[count];
        for (int i = 0; i < count; i++)
        {
            int b = bitOfs + i;
            bits[i] = ((d[b / 8] >> (b % 8)) & 1) != 0;
        }
        return bits;
    }

    public short[] ReadWords(string dev, int start, int count)
    {
        int addr = dev switch
        {
            "D"  when start >= 8000 => 0x0E00 + (start - 8000) * 2,          // D8000+2k ≡ 0x0E00+k*2
            "D"  => 0x1000 + start * 2,
            "TN" => 0x0800 + start * 2,                                     // TN(t) current ≡ 0x0800+t*2
            _    => throw new System.ArgumentException("Không đọc được word " + dev + " qua cổng lập trình"),
        };
        var d = _plc.ReadBytes((ushort)addr, (byte)(count * 2), slack: 0);
        var w = new short[count];
        for (int i = 0; i < count; i++) w[i] = (short)(d[i * 2] | (d[i * 2 + 1] << 8));
        return w;
    }

    /// <summary>
    /// Only the first character of the device name is passed to FxPlc.
    /// </summary>
    public bool WriteBit(string dev, int num, bool on) => _plc.WriteBit(dev[0], num, on);
    public bool WriteWord(int dNum, int value) => _plc.WriteWord(dNum, value);
    public void Dispose() => _plc.Dispose();
}
