using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PlcRs485;
using System.Text;

namespace SaoTamGiacHmi;

/// <summary>
/// PLC GIẢ LẬP nằm ở tầng truyền (ITransport): nhận frame như thiết bị thật, kiểm tra checksum,
/// trả ACK/NAK hoặc dữ liệu, và chạy logic khởi động sao - tam giác trong một vòng quét 10ms.
/// </summary>
public sealed class SimTransport : ITransport
{
    private const byte STX = 0x02, ETX = 0x03, ENQ = 0x05, ACK = 0x06, NAK = 0x15;

    // Vùng nhớ giả lập (offset byte): X=128, Y=160, T=192, M=256, giá trị timer TV=2048 (0x800, WORD).
    private const int X = 128, Y = 160, T = 192, M = 256, TV = 2048;
    private readonly byte[] _mem = new byte[8192];
    private readonly object _lk = new();
    private readonly Queue<byte> _rx = new();
    private readonly System.Threading.Timer _scan;
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private long _last;
    private int _t0, _t1, _t2;            // bộ đếm thời gian trong scan PLC (ms)
    public volatile bool Overload;        // mô phỏng: quá tải → mở tiếp điểm X3
    public volatile bool StopHeld;        // mô phỏng: giữ nút dừng khẩn cấp X0 → đứt

    public string Name => "PLC mô phỏng";

    /// <summary>Trạm của PLC giả lập: frame gửi tới trạm khác phải IM LẶNG.</summary>
    public int Station { get; init; }

    public SimTransport()
    {
        // Seeds D8001 (model and version) in the register area; it is read back through the D8000
        // mapping in Resolve.
        SetWord(0xE02, 24600);
        // The first scan fires immediately and then every 10 ms; timers add the real elapsed dt,
        // so late ticks do not slow them.
        _scan = new System.Threading.Timer(_ => Scan(), null, 0, 10);
    }

    // ── bộ nhớ ──
    private bool Get(int b, int n) => (_mem[b + n / 8] >> (n % 8) & 1) != 0;
    private void Set(int b, int n, bool v)
    {
        if (v) _mem[b + n / 8] |= (byte)(1 << n % 8); else _mem[b + n / 8] &= (byte)~(1 << n % 8);
    }
    private int Word(int a) => _mem[a] | _mem[a + 1] << 8;       // LSB trước
    private void SetWord(int a, int v) { _mem[a] = (byte)v; _mem[a + 1] = (byte)(v >> 8); }

    /// <summary>Logic ladder của Star-Delta (M8000 luôn ON): chạy M0/M1, đếm T0 theo thời gian đặt ở D200
    /// (mặc định 50 x 100ms), T1 3s sau đó, T2 3s sau khi dừng.</summary>
    private void Scan()
    {
        lock (_lk)
        {
            long now = _clock.ElapsedMilliseconds;
            // The first scan measures from the stopwatch start, so dt is the time since
            // construction.
            int dt = (int)(now - _last); _last = now;

            Set(0x1E0, 0, true);                 // M8000
            Set(X, 0, !StopHeld);                // X0 — giữ nút dừng khẩn cấp = đứt (NC)
            Set(X, 3, !Overload);                // X3 OL
            bool pStartOk = Get(X, 1), pOlOk = Get(X, 2), pF20 = Get(M, 10), pF22 = Get(M, 11), pF23 = Get(M, 12);
            bool incommand = Get(X, 0) || Get(M, 20);
            bool noholdover = (Get(X, 3) || Get(M, 23)) && !Get(M, 24);
            bool colok = Get(T, 2);
            bool okhold = ((Get(M, 13) || Get(M, 30)) && !Get(M, 14)) && incommand && noholdover;
            bool m0 = Get(M, 0), m1 = Get(M, 1);
            // Each run latch holds itself once set and blocks the other, so forward and reverse
            // can never both be on.
            m0 = ((((pStartOk || pF20) && colok || m0) && incommand && !pF23) && noholdover)
                 && !m1 && okhold;
            m1 = ((((pOlOk || pF22) && colok || m1) && incommand && !pF23) && noholdover)
                 && !m0 && okhold;
            // Y0 yields to Y1 and Y1 yields to Y0, keeping the two contactors interlocked inside
            // one scan.
            bool y0 = m0 && !Get(Y, 1), y1 = m1 && !y0;
            // The restart permit needs 3 s of full stop: 30 tenths of 100 ms.
            _t2 = (!m0 && !m1) ? _t2 + dt : 0; colok = _t2 / 100 >= 30;   // 3s kể từ khi dừng
            // A D200 of zero is treated as unset and rewritten to 50, which is 5 s; the star time
            // can never be zero.
            int rst = Word(0x1190); if (rst == 0) { rst = 50; SetWord(0x1190, rst); }   // D200 mặc định 50
            _t0 = (m0 || m1) ? _t0 + dt : 0;
            // With D200 = 50, the run timer reaches its limit after 5000 ms of running.
            bool fault = _t0 / 100 >= rst;
            _t1 = fault ? _t1 + dt : 0;
            bool rstExc = _t1 / 100 >= 3;
            bool pRst = (m0 || m1) && !fault && !Get(Y, 3);
            bool rstOut = rstExc && !pRst;
            Set(M, 0, m0); Set(M, 1, m1); Set(M, 21, incommand); Set(M, 22, noholdover);
            Set(M, 30, okhold); Set(Y, 0, y0); Set(Y, 1, y1); Set(Y, 2, pRst);
            Set(Y, 3, rstOut); Set(Y, 4, !noholdover); Set(Y, 5, okhold); Set(T, 0, fault);
            Set(T, 1, rstExc); Set(T, 2, colok);
            // Timer values are reported in 100 ms units and clamped at their preset, so a read
            // never goes past the limit.
            SetWord(0x800, Math.Min(_t0 / 100, rst));
            SetWord(0x802, Math.Min(_t1 / 100, 3));
            SetWord(0x804, Math.Min(_t2 / 100, 30));
            // Command pulses must be cleared after the latches have read them, or a single write
            // would act on every scan.
            Set(M, 10, false); Set(M, 11, false); Set(M, 12, false);
            Set(M, 13, false); Set(M, 14, false);     // M10…M14 là xung lệnh, xoá sau mỗi vòng quét
        }
    }

    // ── chuyển ──
    public void Send(byte[] data)
    {
        lock (_lk)
        {
            // Any unread reply is dropped on each send; only the response to the latest frame can
            // be received.
            _rx.Clear();
            // Bit 7 is masked off, so parity bits added by the sender do not affect parsing or
            // checksums.
            data = data.Select(b => (byte)(b & 0x7F)).ToArray();          // bỏ bit7
            if (data.Length > 0 && data[0] == ENQ)
            {
                HandleLink(Encoding.ASCII.GetString(data, 1, data.Length - 1));   // ENQ + trạm + lệnh chữ
                return;
            }
            int s = Array.IndexOf(data, STX), e = Array.IndexOf(data, ETX);
            // A frame needs two checksum characters after ETX; a short frame gets NAK.
            if (s < 0 || e < 0 || e + 2 >= data.Length) { Reply(NAK); return; }
            string body = Encoding.ASCII.GetString(data, s + 1, e - s - 1);
            string cs = Encoding.ASCII.GetString(data, e + 1, 2);
            // Example: body "0" gives 0x30 + 0x03 = 0x33; the sum wraps at 0xFF.
            int sum = body.Sum(c => (int)c) + ETX & 0xFF;
            if (!int.TryParse(cs, System.Globalization.NumberStyles.HexNumber, null, out int got) || got != sum) { Reply(NAK); return; }
            // thân đã kiểm tra
            char typeChar = body[0];
            int addr = Convert.ToInt32(body.Substring(1, 4), 16);
            switch (typeChar)
            {
                case '0':           // đọc byte
                {
                    int n = Convert.ToInt32(body.Substring(5, 2), 16);
                    var sbData = new System.Text.StringBuilder();
                    for (int i = 0; i < n; i++) sbData.Append(_mem[addr + i].ToString("X2"));
                    sbData.Append((char)ETX); int sum2 = sbData.ToString().Sum(c => (int)c) & 0xFF;
                    sbData.Append(sum2.ToString("X2"));
                    _rx.Enqueue(STX); foreach (char c in sbData.ToString()) _rx.Enqueue((byte)c);
                    break;
                }
                case '1':           // ghi byte
                {
                    int n = Convert.ToInt32(body.Substring(5, 2), 16);
                    for (int i = 0; i < n; i++) _mem[addr + i] = Convert.ToByte(body.Substring(7 + i * 2, 2), 16);
                    Reply(ACK);
                    break;
                }
                case '7':           // bật bit (1 điểm)
                case '8':           // tắt bit
                {
                    // Bit addresses arrive low byte first, so 0x0005 becomes device address
                    // 0x0500, the first Y bit.
                    int a = (addr & 0xFF) << 8 | addr >> 8;        // địa chỉ gửi byte thấp trước
                    bool on = typeChar == '7';
                    // These are address checks, not bit limits: a device offset of n writes into
                    // the byte at base + n/8.
                    if (a >= TV && a < 0xE00) Set(M, a - TV, on);
                    else if (a >= 0x500 && a < 0x600) Set(Y, a - 0x500, on);
                    else if (a >= 0x400 && a < 0x500) Set(X, a - 0x400, on);
                    else { Reply(NAK); break; }
                    Reply(ACK); break;
                }
                default: Reply(NAK); break;
            }
        }
    }
    private void Reply(byte b) => _rx.Enqueue(b);

    // ── giao thức nối tiếp (ENQ + dãy chữ ASCII) ──
    private static string Sum(string s) => ((s.Sum(c => (int)c)) & 0xFF).ToString("X2");
    private void ReplyText(byte head, string text)
    {
        _rx.Enqueue(head);
        foreach (char c in text) _rx.Enqueue((byte)c);
    }
    private static (int bit, int word, int num) Resolve(string dev5)      // 5 ký tự: loại + số hiệu
    {
        // TS and TN are two-letter types, and every other type is one letter; "TN005" gives the
        // word for timer 5.
        string k = dev5.StartsWith("TS") || dev5.StartsWith("TN") ? dev5[..2] : dev5[..1];
        string rest = dev5[k.Length..];                                    // X/Y là BÁT phân
        // X and Y numbers are octal, so "X0010" is input bit 8.
        int n = k is "X" or "Y" ? Convert.ToInt32(rest, 8) : int.Parse(rest);
        return k switch
        {
            "X" => (X, -1, n), "Y" => (Y, -1, n), "TS" => (T, -1, n), "TN" => (-1, TV + n * 2, 0),
            "M" when n >= 8000 => (480, -1, n - 8000),                     // M8000…: cụm bit riêng
            "M" => (M, -1, n),
            "D" when n >= 8000 => (-1, 0xE00 + (n - 8000) * 2, 0),         // D8000…: vùng thanh ghi riêng
            "D" => (-1, 0x1000 + n * 2, 0),
            _ => throw new FormatException(k),
        };
    }
    private void HandleLink(string s)                                     // trạm + lệnh BR/WR/BW/WW + thiết bị + số lượng + dữ liệu + checksum
    {
        if (s.Length < 9) return;
        string st = s[..2];
        int bitBase, wordBase, num;
        // A frame for another station gets no answer at all, so its master times out instead of
        // seeing a NAK.
        if (st != $"{Station:X2}") return;                                 // trạm khác: IM LẶNG
        // The checksum covers station through data, excluding the last two characters.
        string body = s[..^2], chk = Sum(body);
        if (chk != s[^2..]) { ReplyText(NAK, st + "FF02"); return; }       // mã lỗi 02 = checksum
        string cmd = s[4..6];
        // Skips the one-character field after the command, which is not read.
        string rest = body[7..];
        try
        {
            (bitBase, wordBase, num) = Resolve(rest[..5]);
            int n = Convert.ToInt32(rest[5..7], 16);
            string data = rest[7..];
            switch (cmd)
            {
                case "BR" when bitBase >= 0:
                {
                    string d = string.Concat(Enumerable.Range(0, n).Select(i => Get(bitBase, num + i) ? '1' : '0'));
                    string r = st + "FF" + d + (char)ETX; ReplyText(STX, r + Sum(r));
                    break;
                }
                case "WR" when wordBase >= 0:
                {
                    string d = string.Concat(Enumerable.Range(0, n).Select(i => Word(wordBase + i * 2).ToString("X4")));
                    string r = st + "FF" + d + (char)ETX; ReplyText(STX, r + Sum(r));
                    break;
                }
                case "BW" when bitBase >= 0:
                {
                    for (int i = 0; i < n; i++) Set(bitBase, num + i, data[i] == '1');
                    ReplyText(ACK, st + "FF");
                    break;
                }
                case "WW" when wordBase >= 0:
                {
                    for (int i = 0; i < n; i++) SetWord(wordBase + i * 2, Convert.ToInt32(data.Substring(i * 4, 4), 16));
                    ReplyText(ACK, st + "FF");
                    break;
                }
                default: ReplyText(NAK, st + "FF06"); break;               // mã lỗi 06 = lệnh/địa chỉ không hợp lệ
            }
        }
        catch (Exception) { ReplyText(NAK, st + "FF06"); }
    }

    public void PressButton(int x)          // nhấn nút: giữ 200ms rồi nhả
    {
        lock (_lk) Set(X, x, true);
        // Release happens on a pool thread 200 ms later, which spans many 10 ms scans, so the
        // ladder always sees the press.
        Task.Delay(200).ContinueWith(_ => { lock (_lk) Set(X, x, false); });
    }

    /// <summary>Gửi là tức thì; phần hồi đã nằm sẵn trong _rx.</summary>
    public byte[] Receive(int maxLen, int idleMs)
    {
        lock (_lk)
        {
            var o = new List<byte>(maxLen);
            while (o.Count < maxLen && _rx.Count > 0) o.Add(_rx.Dequeue());
            return o.ToArray();
        }
    }
    public void Dispose() => _scan.Dispose();
}
