// STAND-IN for the FX PLC: answers programming-port and computer-link frames for RalraZo by turning
// them into reads and writes of SimFxDevice, which runs the irrigation program CyleLia_List.txt.
using System.Text;
using PlcRs485;

namespace PlcStandIn;

/// <summary>
/// Turns one received frame into a reply by reading and writing the given device. A frame
/// containing ENQ is handled as computer link, one containing STX as the programming port, and
/// anything else gets NAK. Programming-port reads and writes map byte addresses onto devices
/// through Area, eight bits or half a word per byte. Computer-link frames for another station get
/// an empty reply, which Program.Serve leaves unsent.
/// </summary>
internal sealed class FxFrames(IFxDevice plc, int station)
{
    private const byte STX = 0x02, ETX = 0x03, ENQ = 0x05, ACK = 0x06, NAK = 0x15;

    private static string Sum(string s) => (s.Sum(c => (int)c) & 0xFF).ToString("X2");
    private static byte[] Bytes(string s) => Encoding.ASCII.GetBytes(s);

    public byte[] Answer(byte[] frame)
    {
        string text = Encoding.ASCII.GetString(frame.Select(b => (byte)(b & 0x7F)).ToArray());
        int enq = text.IndexOf((char)ENQ), stx = text.IndexOf((char)STX);
        if (enq >= 0) return Link(text.Substring(enq + 1));
        if (stx >= 0) return ProgPort(text.Substring(stx + 1));
        return [NAK];
    }

    // ── cổng lập trình: lệnh + địa chỉ 4 hex + ... + ETX + sum ──
    private byte[] ProgPort(string s)
    {
        int etx = s.IndexOf((char)ETX);
        if (etx < 1 || etx + 3 > s.Length || Sum(s.Substring(0, etx + 1)) != s.Substring(etx + 1, 2)) return [NAK];
        string body = s.Substring(0, etx);
        try
        {
            int addr = Convert.ToInt32(body.Substring(1, 4), 16);
            switch (body[0])
            {
                case '0':
                {
                    int len = Convert.ToInt32(body.Substring(5, 2), 16);
                    string data = string.Concat(Enumerable.Range(addr, len).Select(a => ByteAt(a).ToString("X2"))) + (char)ETX;
                    return Bytes((char)STX + data + Sum(data));
                }
                case '1':
                {
                    int len = Convert.ToInt32(body.Substring(5, 2), 16);
                    for (int i = 0; i < len; i++) SetByte(addr + i, Convert.ToByte(body.Substring(7 + i * 2, 2), 16));
                    return [ACK];
                }
                case '7' or '8':
                {
                    int a = (addr & 0xFF) << 8 | addr >> 8;     // byte thấp gửi trước
                    var (dev, num) = a switch
                    {
                        < 0x0400 => ("S", a),
                        < 0x0500 => ("X", a - 0x0400),
                        < 0x0600 => ("Y", a - 0x0500),
                        >= 0x0800 and < 0x0E00 => ("M", a - 0x0800),
                        >= 0x0F00 and < 0x1000 => ("M", 8000 + a - 0x0F00),
                        _ => throw new FormatException("force " + a.ToString("X4")),
                    };
                    return plc.WriteBit(dev, num, body[0] == '7') ? [ACK] : [NAK];
                }
            }
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { }
        return [NAK];
    }

    /// <summary>Vùng nhớ theo địa chỉ byte: (thiết bị bit, bit đầu) hoặc (thiết bị word, số word).</summary>
    private static (string Dev, int Num, bool Word) Area(int a) => a switch
    {
        < 0x0080 => ("S", a * 8, false),
        < 0x00A0 => ("X", (a - 0x0080) * 8, false),
        < 0x00C0 => ("Y", (a - 0x00A0) * 8, false),
        < 0x00E0 => ("TS", (a - 0x00C0) * 8, false),
        >= 0x0100 and < 0x01E0 => ("M", (a - 0x0100) * 8, false),
        >= 0x01E0 and < 0x0200 => ("M", 8000 + (a - 0x01E0) * 8, false),
        >= 0x0800 and < 0x0A00 => ("TN", (a - 0x0800) / 2, true),
        >= 0x0E00 and < 0x1000 => ("D", 8000 + (a - 0x0E00) / 2, true),
        >= 0x1000 and < 0x4E80 => ("D", (a - 0x1000) / 2, true),
        _ => throw new FormatException("địa chỉ " + a.ToString("X4")),
    };

    private byte ByteAt(int a)
    {
        var (dev, num, word) = Area(a);
        if (word) return (byte)(plc.ReadWords(dev, num, 1)[0] >> (a % 2 * 8));
        var bits = plc.ReadBits(dev, num, 8);
        return (byte)Enumerable.Range(0, 8).Sum(i => bits[i] ? 1 << i : 0);
    }

    private void SetByte(int a, byte v)
    {
        var (dev, num, word) = Area(a);
        if (word && dev == "D")
        {
            int old = (ushort)plc.ReadWords(dev, num, 1)[0];
            plc.WriteWord(num, a % 2 == 0 ? old & 0xFF00 | v : old & 0x00FF | v << 8);
        }
        else if (!word && dev != "TS")
            for (int i = 0; i < 8; i++) plc.WriteBit(dev, num + i, (v >> i & 1) != 0);
        else throw new FormatException("không ghi được " + dev);
    }

    // ── computer link: trạm + FF + lệnh + chờ + thiết bị 5 ký tự + số lượng + dữ liệu + sum ──
    private byte[] Link(string s)
    {
        if (s.Length < 9) return [];
        string st = s.Substring(0, 2);
        if (st != station.ToString("X2")) return [];            // trạm khác: im lặng
        string body = s.Substring(0, s.Length - 2);
        if (Sum(body) != s.Substring(s.Length - 2)) return Bytes((char)NAK + st + "FF02");
        try
        {
            string cmd = body.Substring(4, 2), dev5 = body.Substring(7, 5);
            string dev = dev5.StartsWith("TS") || dev5.StartsWith("TN") ? dev5.Substring(0, 2) : dev5.Substring(0, 1);
            string digits = dev5.Substring(dev.Length);
            int num = dev is "X" or "Y" ? Convert.ToInt32(digits, 8) : int.Parse(digits);
            int n = Convert.ToInt32(body.Substring(12, 2), 16);
            string data = body.Substring(14);
            string? reply = (cmd, dev) switch
            {
                ("BR", not ("D" or "TN")) => string.Concat(plc.ReadBits(dev, num, n).Select(b => b ? '1' : '0')),
                ("WR", "D" or "TN") => string.Concat(plc.ReadWords(dev, num, n).Select(w => ((ushort)w).ToString("X4"))),
                ("BW", not ("D" or "TN" or "TS")) => Enumerable.Range(0, n).All(i => plc.WriteBit(dev, num + i, data[i] == '1')) ? "" : null,
                ("WW", "D") => Enumerable.Range(0, n).All(i => plc.WriteWord(num + i, Convert.ToInt32(data.Substring(i * 4, 4), 16))) ? "" : null,
                _ => null,
            };
            if (reply == null) return Bytes((char)NAK + st + "FF06");
            if (cmd is "BW" or "WW") return Bytes((char)ACK + st + "FF");
            string r = st + "FF" + reply + (char)ETX;
            return Bytes((char)STX + r + Sum(r));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException) { }
        return Bytes((char)NAK + st + "FF06");
    }
}
