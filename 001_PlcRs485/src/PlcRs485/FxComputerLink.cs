/*
 * Talks to a PLC over a station-addressed link. It builds ASCII request frames, sends them through
 * an ITransport and turns the replies into bits, words or write acknowledgements. Each public call
 * formats the device with Dev5 and goes through Transact. Reads then go through DataOf; writes go
 * through WriteTransact and Acked. Every request character after ENQ gets an even-parity bit, and
 * bit 7 is cleared on every received byte.
 */
namespace PlcRs485;

/// <summary>Computer link protocol 4 qua cáp adapter FX-422BD/485BD.
/// ENQ 05 + trạm + FF + cmd + thời gian chờ(0) + payload + sum.
/// cmd BR/WR = đọc bit/word, BW/WW = ghi bit/word. Ghi trả reply ACK.</summary>
public sealed class FxComputerLink : IFxDevice
{
    private const byte ENQ = 0x05, STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
    private readonly ITransport _t;
    private readonly int _station;
    public string Link => $"{_t.Name} · RS485 trạm {_station:D2}";
    /// <summary>
    /// Idle gap passed to ITransport.Receive for every reply, so a reply ends after this much
    /// silence or at its expected length.
    /// </summary>
    public int TimeoutMs { get; set; } = 500;

    public FxComputerLink(ITransport t, int station)
    {
        if (station is < 0 or > 15) throw new System.ArgumentOutOfRangeException(nameof(station), "Số trạm 0–15");
        _t = t; _station = station;
    }

    /// <summary>
    /// X and Y numbers are written in octal and all others in decimal, zero-padded so the name and
    /// number make five characters, e.g. X10 gives X0012 and D100 gives D0100.
    /// </summary>
    private static string Dev5(string dev, int num)
    {
        string n = dev is "X" or "Y" ? System.Convert.ToString(num, 8) : num.ToString();
        return dev + n.PadLeft(5 - dev.Length, '0');
    }

    private static string Sum(string s) => $"{System.Linq.Enumerable.Sum(s, c => (int)c) & 0xFF:X2}";

    /// <summary>Đặt bit 8 = parity chẵn của 7 bit thấp.</summary>
    private static byte WithEvenParity(byte b)
    {
        // E.g. 'C' (0x43) has three ones, so bit 7 is set and 0xC3 is sent, while 'A' (0x41) has
        // two and stays 0x41.
        int ones = System.Numerics.BitOperations.PopCount((uint)(b & 0x7F));
        return (byte)((b & 0x7F) | ((ones & 1) << 7));
    }

    private byte[] Transact(string cmd, string payload, int replyLen)
    {
        // Body is the station as two hex digits, FF, the command, a single '0' and the payload;
        // the checksum covers exactly this text and is appended before parity is applied.
        string body = $"{_station:X2}FF{cmd}0{payload}";
        string pkt = body + Sum(body);
        var frame = new byte[pkt.Length + 1];
        frame[0] = ENQ;
        for (int i = 0; i < pkt.Length; i++) frame[i + 1] = WithEvenParity((byte)pkt[i]);
        _t.Send(frame);
        var raw = _t.Receive(replyLen, TimeoutMs);
        for (int i = 0; i < raw.Length; i++) raw[i] &= 0x7F;
        return raw;
    }

    private string DataOf(byte[] raw, string what)
    {
        int iSTX = System.Array.IndexOf(raw, STX), iNAK = System.Array.IndexOf(raw, NAK);
        // A NAK before any STX means the PLC rejected the request; ErrCode reads its code from the
        // two characters after NAK, station and FF.
        if (iNAK >= 0 && (iSTX < 0 || iNAK < iSTX))
            throw new System.IO.IOException($"{what}: PLC báo lỗi NAK {ErrCode(raw, iNAK)}");
        if (iSTX < 0) throw new System.IO.IOException($"{what}: PLC không phản hồi (nhận {raw.Length} byte)");
        int iETX = System.Array.IndexOf(raw, ETX, iSTX);
        // Both checksum characters must follow ETX, so ETX can sit no later than three bytes
        // before the end.
        if (iETX < 0 || iETX + 2 >= raw.Length) throw new System.IO.IOException(what + ": khung trả về thiếu");
        string data  = System.Text.Encoding.ASCII.GetString(raw, iSTX + 1, iETX - iSTX - 1);
        string sum   = System.Text.Encoding.ASCII.GetString(raw, iETX + 1, 2);
        if (Sum(data + (char)ETX) != sum) throw new System.IO.IOException(what + ": sai sum check");
        if (!data.StartsWith($"{_station:X2}FF")) throw new System.IO.IOException(what + ": trả lời từ trạm khác");
        return data[4..];
    }

    private static string ErrCode(byte[] r, int nak) => nak + 6 < r.Length
        ? System.Text.Encoding.ASCII.GetString(r, nak + 5, 2) : "?";

    public bool[] ReadBits(string dev, int start, int count)
    {
        // Expected reply length is count + 8: STX, station (2), FF (2), one '0' or '1' per bit,
        // ETX and sum (2).
        string data = DataOf(Transact("BR", Dev5(dev, start) + count.ToString("X2"), count + 8), "Đọc " + dev);
        if (data.Length < count) throw new System.IO.IOException("Đọc " + dev + ": thiếu dữ liệu");
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(data, count).Select(c => c == '1'));
    }

    public short[] ReadWords(string dev, int start, int count)
    {
        string data = DataOf(Transact("WR", Dev5(dev, start) + count.ToString("X2"), count * 4 + 8), "Đọc " + dev);
        if (data.Length < count * 4) throw new System.IO.IOException("Đọc " + dev + ": thiếu dữ liệu");
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, count),
            i => (short)System.Convert.ToUInt16(data.Substring(i * 4, 4), 16)));
    }

    private bool Acked(byte[] r, string what)
    {
        int iACK = System.Array.IndexOf(r, ACK), iNAK = System.Array.IndexOf(r, NAK);
        if (iNAK >= 0 && (iACK < 0 || iNAK < iACK))
            throw new System.IO.IOException($"{what}: PLC báo lỗi NAK {ErrCode(r, iNAK)}");
        // False when the reply holds neither ACK nor NAK, e.g. when nothing arrived.
        return iACK >= 0;
    }

    private byte[] WriteTransact(string cmd, string payload)
    {
        var r = Transact(cmd, payload, 5);
        // A plain ACK reply is 5 bytes, but a NAK reply also carries a two-character error code,
        // so reading continues up to 7 bytes for ErrCode.
        if (System.Array.IndexOf(r, NAK) >= 0 && r.Length < 7)
            r = r.Concat(_t.Receive(7 - r.Length, TimeoutMs).Select(b => (byte)(b & 0x7F))).ToArray();
        return r;
    }

    public bool WriteBit(string dev, int num, bool on)
    {
        string cmd = "BW";
        var r = WriteTransact(cmd, $"{Dev5(dev, num)}01{(on ? '1' : '0')}");
        return Acked(r, $"Ghi {dev}{num}");
    }

    public bool WriteWord(int dNum, int value)
        => Acked(WriteTransact("WW", $"{Dev5("D", dNum)}01{value & 0xFFFF:X4}"), $"Ghi D{dNum}");

    public void Dispose() => _t.Dispose();
}
