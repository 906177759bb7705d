/*
 * Reads and writes PLC memory by byte address. A request is STX, an ASCII body ending in ETX and a
 * two-digit checksum. ReadBytes scans the reply for a valid STX..ETX..sum frame, and the bit and
 * word reads convert device numbers to byte addresses before calling it. Forced bit writes and
 * word writes send their own bodies and report success from ACK/NAK. No parity bit is set on sent
 * characters here, but bit 7 is cleared on every received byte.
 */
namespace PlcRs485;

/// <summary>Raw FX protocol (D8120=0). STX 7-bit even + ETX + sum.</summary>
public sealed class FxPlc : IDisposable
{
    private const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
    private readonly ITransport _t;
    public string Link => _t.Name;
    public FxPlc(ITransport transport) => _t = transport;

    /// <summary>base byte word cho M/S/X/Y.</summary>
    private static ushort BitByteBase(char code, int start) => code switch
    {
        'X' => (ushort)(0x0080 + start / 8),
        'Y' => (ushort)(0x00a0 + start / 8),
        'M' => (ushort)(start >= 8000 ? 0x01e0 + (start - 8000) / 8 : 0x0100 + start / 8),
        'S' => (ushort)(start / 8),
        _   => throw new System.ArgumentException("Không đọc được bit " + code + " qua cổng lập trình"),
    };

    /// <summary>base word force (1-bit write).</summary>
    private static ushort ForceBase(char code, int num) => code switch
    {
        'X' => 0x0400, 'Y' => 0x0500, 'S' => 0x0000,
        'M' => (ushort)(num >= 8000 ? 0x0F00 : 0x0800),
        _   => throw new System.ArgumentException("Không ghi được bit " + code + " qua cổng lập trình"),
    };

    /// <summary>Sum = tổng các byte của body (sau STX tới ETX), lấy byte thấp.</summary>
    private static byte Checksum(string body)
    {
        int s = 0;
        foreach (char c in body) s += (byte)c;
        return (byte)(s & 0xFF);
    }

    private byte[] Frame(string body)
    {
        // Because bodies end with ETX, the checksum includes ETX.
        string withChecksum = body + Checksum(body).ToString("X2");
        var frame = new byte[withChecksum.Length + 1];
        frame[0] = STX;
        System.Text.Encoding.ASCII.GetBytes(withChecksum, 0, withChecksum.Length, frame, 1);
        return frame;
    }

    private byte[] Transact(string body, int maxLen, int idleMs = 300, int slack = 4)
    {
        _t.Send(Frame(body));
        // slack lets the receive run a few bytes past the expected reply length, so extra bytes
        // ahead of the frame do not cut it short.
        var raw = _t.Receive(maxLen + slack, idleMs);
        for (int i = 0; i < raw.Length; i++) raw[i] &= 0x7F;   // bit8 parity
        return raw;
    }

    /// <summary>Đọc bytes PLC memory. Tìm khung STX..ETX..sum.</summary>
    public byte[] ReadBytes(ushort addr, byte len, int slack = 4)
    {
        // Command '0', four hex digits of address and two of byte count, e.g. address 0x1000 with
        // length 4 gives 0100004 followed by ETX.
        var body = $"0{addr:X4}{len:X2}\u0003";
        // A good reply is STX, two hex characters per byte, ETX and two checksum characters: len *
        // 2 + 4 bytes.
        var raw = Transact(body, len * 2 + 4, slack: slack);
        // Candidates are tried from the last STX backwards, so the latest valid frame in the
        // buffer is the one returned.
        int stx = System.Array.LastIndexOf(raw, STX);
        while (stx >= 0)
        {
            int etx = stx + 1 + len * 2;
            // ETX must sit exactly where len bytes of data end, with both checksum characters
            // after it; the sum runs from after STX through ETX.
            if (etx + 2 < raw.Length && raw[etx] == ETX)
            {
                int sum = 0;
                for (int i = stx + 1; i <= etx; i++) sum += raw[i];
                string hex = $"{(char)raw[etx + 1]}{(char)raw[etx + 2]}";
                if (int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int csum) && csum == (sum & 0xFF))
                {
                    var data = new byte[len];
                    for (int k = 0; k < len; k++)
                        data[k] = System.Convert.ToByte(
                            $"{(char)raw[stx + 1 + k * 2]}{(char)raw[stx + 2 + k * 2]}", 16);
                    return data;
                }
            }
            stx = stx > 0 ? System.Array.LastIndexOf(raw, STX, stx - 1) : -1;
        }
        // Tells apart a reply that held an STX but no valid frame from one with no STX at all.
        string detail = System.Array.IndexOf(raw, STX) >= 0
            ? "Khung trả về sai độ dài hoặc checksum (bỏ qua)"
            : $"PLC không phản hồi đúng (nhận {raw.Length} byte)";
        throw new System.IO.IOException(detail);
    }

    public bool[] ReadBits(char code, int start, int count)
    {
        // Counts whole bytes from the bit offset within the first byte, e.g. start 13, count 5
        // covers bits 5..9, which needs 2 bytes.
        int bitOfs = start % 8, bytes = (bitOfs + count + 7) / 8;
        // BitByteBase already adds start / 8, so the read starts at the byte holding the first
        // bit, and bits are taken LSB first.
        var d = ReadBytes(BitByteBase(code, start), (byte)bytes, slack: 4);
        var bits = new bool[count];
        for (int i = 0; i < count; i++) bits[i] = ((d[(bitOfs + i) / 8] >> ((bitOfs + i) % 8)) & 1) != 0;
        return bits;
    }

    public short[] ReadWords(int start, int count)
    {
        // D words start at 0x1000, two bytes each, low byte first, e.g. bytes 34 12 give 0x1234.
        var d = ReadBytes((ushort)(0x1000 + start * 2), (byte)(count * 2), slack: 4);
        var w = new short[count];
        for (int i = 0; i < count; i++) w[i] = (short)(d[i * 2] | (d[i * 2 + 1] << 8));
        return w;
    }

    /// <summary>Force bật ('7') / tắt ('8'). Trả true nếu PLC ACK.</summary>
    public bool WriteBit(char code, int num, bool on)
    {
        // M numbers from 8000 count from their own base, so M8002 becomes coil 2 under 0x0F00.
        int coil = code == 'M' && num >= 8000 ? num - 8000 : num;
        ushort addrLE = (ushort)(ForceBase(code, num) + coil);
        // Address bytes are swapped before sending, e.g. M100 is 0x0800 + 100 = 0x0864 and is sent
        // as 6408.
        ushort le = (ushort)(((addrLE & 0xFF) << 8) | ((addrLE >> 8) & 0xFF));
        var body = $"{(on ? '7' : '8')}{le:X4}\u0003";
        var resp = Transact(body, 8, slack: 4);
        return System.Array.IndexOf(resp, ACK) >= 0 && System.Array.IndexOf(resp, NAK) < 0;
    }

    /// <summary>Ghi 1 word D. Trả true nếu PLC ACK.</summary>
    public bool WriteWord(int num, int value)
    {
        ushort addrLE = (ushort)(0x1000 + num * 2);
        // Command '1' writes 02 bytes, low byte first, e.g. 0x1234 is sent as 3412; the address is
        // not swapped here.
        var body = $"1{addrLE:X4}02{value & 0xFF:X2}{(value >> 8) & 0xFF:X2}\u0003";
        var resp = Transact(body, 8, slack: 4);
        return System.Array.IndexOf(resp, ACK) >= 0 && System.Array.IndexOf(resp, NAK) < 0;
    }

    public void Dispose() => _t.Dispose();
}
