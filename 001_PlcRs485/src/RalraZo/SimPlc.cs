/*
 * ListPlc splits instruction-list text into token arrays, rejects unknown opcodes when it is
 * built, and runs one pass over the program per Scan call. It keeps bit and word devices in
 * dictionaries keyed by device name. SimFxDevice loads the list from an embedded resource and
 * scans it on a timer. Before each scan it writes clock words and simulated inputs, and after each
 * scan it clears the momentary inputs. Caller reads and writes take the same lock as the timer, so
 * they never interleave with a scan.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using PlcRs485;

namespace RalraZo;

/// <summary>
/// Thông dịch danh-sách lệnh PLC (CyleLia_List.txt, đồng bộ với chương trình FX3U)
/// để kiểm tra HMI offline trong phần mềm giám sát.
/// </summary>
public sealed partial class ListPlc
{
    /// <summary>
    /// Opcodes that Scan handles by name; comparison contacts such as LD&gt;= are accepted
    /// separately through CmpOp.
    /// </summary>
    private static readonly HashSet<string> Ops = new()
    {
        "LD", "LDI", "AND", "ANI", "OR", "ORI", "ORB", "ANB", "OUT",
        "SET", "RST", "PLS", "MOV", "FMOV", "INC", "MUL", "DIV",
        "DECO", "FOR", "NEXT", "END",
    };

    /// <summary>
    /// Group 1 says how the comparison joins the rung (load, and, or); group 2 is the relation.
    /// </summary>
    [GeneratedRegex("^(LD|AND|OR)(=|<>|>=|<=|>|<)$")]
    private static partial Regex CmpOp();

    /// <summary>
    /// Letters, then a decimal number, then an optional Z index register whose word value Parse
    /// adds to the number, e.g. D300Z0 with Z0 = 5 resolves to D305.
    /// </summary>
    [GeneratedRegex(@"^([A-Z]+)(\d+)(Z\d)?$")]
    private static partial Regex Dev();

    [GeneratedRegex(@"^K(\d)([MXYS])(\d+)$")]
    private static partial Regex Kn();

    private readonly string[][] _prog;
    private readonly Dictionary<string, bool> _bit = new();
    private readonly Dictionary<string, int> _word = new();
    /// <summary>
    /// Last rung result of each PLS, keyed by program counter, so edge detection belongs to the
    /// instruction and not to the device.
    /// </summary>
    private readonly Dictionary<int, bool> _pls = new();
    private long _scans;
    private bool _first = true;

    public ListPlc(string source)
    {
        // Trimming removes the '\r' of CRLF lines, and blank lines are dropped, so token 0 is
        // always an opcode.
        _prog = source.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToArray();
        // Validating here means Scan never meets an opcode outside its switch.
        foreach (var c in _prog)
            if (!Known(c[0]))
                throw new NotSupportedException("Mô phỏng chưa hỗ trợ lệnh " + c[0]);
    }

    private static bool Known(string op) => Ops.Contains(op) || CmpOp().IsMatch(op);

    /// <summary>
    /// Special relays are computed and never read from storage: M8000 is always on, M8002 only
    /// during the first scan, and M8013 is off for scans 0–4 and on for 5–9.
    /// </summary>
    public bool Bit(string name) => name switch
    {
        "M8000" => true,
        "M8002" => _first,
        "M8013" => _scans / 5 % 2 == 1,     // xung 1 s khi quét 100 ms
        _ => _bit.GetValueOrDefault(name)
    };

    public void SetBit(string name, bool v) => _bit[name] = v;
    public int Word(string name) => _word.GetValueOrDefault(name);
    public void SetWord(string name, int v) => _word[name] = v;

    private (string Dev, int Num) Parse(string s)
    {
        var m = Dev().Match(s);
        if (!m.Success) throw new FormatException(s);
        int num = int.Parse(m.Groups[2].Value);
        if (m.Groups[3].Success) num += Word(m.Groups[3].Value);
        return (m.Groups[1].Value, num);
    }

    /// <summary>
    /// Gives the resolved device name with any index folded in, e.g. "D305".
    /// </summary>
    private string Name(string s)
    {
        var (d, n) = Parse(s);
        return d + n;
    }

    /// <summary>Giá trị nguồn: literal K, cụm bit Kn.., hoặc thanh ghi.</summary>
    private int Val(string s)
    {
        var kn = Kn().Match(s);
        if (kn.Success)
        {
            // Kn selects n groups of four bits, e.g. K4M20 reads M20..M35 as a 16-bit value with
            // M20 as bit 0. X and Y count in octal, so K4Y0 reads Y0..Y17.
            int count = int.Parse(kn.Groups[1].Value) * 4, radix = kn.Groups[2].Value is "X" or "Y" ? 8 : 10;
            int start = Convert.ToInt32(kn.Groups[3].Value, radix);
            int result = 0;
            for (int i = 0; i < count; i++)
                if (Bit(kn.Groups[2].Value + Convert.ToString(start + i, radix)))
                    result |= 1 << i;
            return result;
        }
        // A K literal is parsed as decimal; any other operand reads a register, and a register
        // never written reads 0.
        return s[0] is 'K' ? int.Parse(s[1..]) : Word(Name(s));
    }

    /// <summary>Ghi kích thước theo số bit của đích (K4M… = 16 bit, còn lại bit thấp).</summary>
    private void SetDest(string s, int v)
    {
        // Only the low n×4 bits of v are written, e.g. K2M0 with v = 0x1FF sets M0..M7 and leaves
        // M8 untouched.
        var kn = Kn().Match(s);
        if (kn.Success)
        {
            int count = int.Parse(kn.Groups[1].Value) * 4, radix = kn.Groups[2].Value is "X" or "Y" ? 8 : 10;
            int start = Convert.ToInt32(kn.Groups[3].Value, radix);
            for (int i = 0; i < count; i++)
                SetBit(kn.Groups[2].Value + Convert.ToString(start + i, radix), (v >> i & 1) != 0);
        }
        else
        {
            SetWord(Name(s), v);
        }
    }

    public void Scan()
    {
        // result is the rung accumulator; every load pushes the previous accumulator so ORB and
        // ANB can combine blocks, e.g. LD X0, LD X1, ORB gives X0 | X1.
        bool result = false;
        var logic = new Stack<bool>();
        // Each entry holds the FOR position and how many more times the body repeats.
        var loops = new Stack<(int Pc, int Left)>();

        for (int pc = 0; pc < _prog.Length; pc++)
        {
            var I = _prog[pc];
            string op = I[0];

            var cmp = CmpOp().Match(op);
            if (cmp.Success)
            {
                int l = Val(I[1]), r = Val(I[2]);
                bool ok = cmp.Groups[2].Value switch
                {
                    "=" => l == r, "<>" => l != r, ">" => l > r,
                    "<" => l < r, ">=" => l >= r, _ => l <= r
                };
                switch (cmp.Groups[1].Value)
                {
                    case "LD": logic.Push(result); result = ok; break;
                    case "AND": result &= ok; break;
                    default: result |= ok; break;
                }
                continue;
            }

            switch (op)
            {
                case "LD": logic.Push(result); result = Bit(I[1]); break;
                case "LDI": logic.Push(result); result = !Bit(I[1]); break;
                case "AND": result &= Bit(I[1]); break;
                case "ANI": result &= !Bit(I[1]); break;
                case "OR": result |= Bit(I[1]); break;
                case "ORI": result |= !Bit(I[1]); break;
                case "ORB": result |= logic.Pop(); break;
                case "ANB": result &= logic.Pop(); break;
                case "OUT":
                    // Timers count scans in word TNn, saturating at 32767; contact Tn turns on
                    // once the count reaches the preset. With preset K10 and one scan per 100 ms
                    // that takes 1 s, and a false rung clears both the count and the contact.
                    if (I[1][0] == 'T')
                    {
                        string tn = "TN" + I[1][1..];
                        if (result)
                        {
                            int c = Math.Min(Word(tn) + 1, 32767);
                            SetWord(tn, c);
                            if (c >= Val(I[2])) SetBit(I[1], true);
                        }
                        else
                        {
                            SetWord(tn, 0);
                            SetBit(I[1], false);
                        }
                    }
                    else SetBit(I[1], result);
                    break;
                // SET and RST latch: they act only on a true rung and otherwise leave the device
                // as it is.
                case "SET": if (result) SetBit(I[1], true); break;
                case "RST":
                    if (result)
                    {
                        SetBit(I[1], false);
                        // Resetting a timer also clears its count, so it times again from zero.
                        if (I[1][0] == 'T') SetWord("TN" + I[1][1..], 0);
                    }
                    break;
                case "PLS":
                    // On for exactly one scan: only when the rung is true now and was false at
                    // this same instruction on the previous scan.
                    SetBit(I[1], result && !_pls.GetValueOrDefault(pc));
                    _pls[pc] = result;
                    break;
                case "MOV": if (result) SetDest(I[2], Val(I[1])); break;
                case "FMOV":
                    if (result)
                    {
                        var (d, n) = Parse(I[2]);
                        // Fills consecutive words from the destination, e.g. FMOV K0 D300 K16
                        // zeroes D300..D315.
                        for (int i = 0; i < Val(I[3]); i++)
                            SetWord(d + (n + i), Val(I[1]));
                    }
                    break;
                case "INC": if (result) SetWord(Name(I[1]), Val(I[1]) + 1); break;
                case "MUL": if (result) SetWord(Name(I[3]), Val(I[1]) * Val(I[2])); break;
                case "DIV":
                    // A zero divisor skips the instruction and leaves the destination unchanged.
                    // The quotient goes to the destination and the remainder to the next word; C#
                    // division truncates toward zero, so -7 / 2 gives -3 with remainder -1.
                    if (result && Val(I[2]) != 0)
                    {
                        int q = Val(I[1]), d2 = Val(I[2]), quot = q / d2;
                        var (dv, nq) = Parse(I[3]);
                        SetWord(dv + nq, quot);
                        SetWord(dv + (nq + 1), q - quot * d2);
                    }
                    break;
                case "DECO":
                    if (result)
                    {
                        var (dv, nq) = Parse(I[2]);
                        // Writes 2^n bits, with only the one at the selected index on, e.g. DECO
                        // D0 M100 K4 with D0 = 3 turns M103 on and the rest of M100..M115 off.
                        int bits = 1 << Val(I[3]), sel = Val(I[1]);
                        for (int i = 0; i < bits; i++)
                            SetBit(dv + (nq + i), i == sel);
                    }
                    break;
                // With FOR K3 the stored count is 2 and the body runs three times; a count of 0 or
                // less still runs the body once.
                case "FOR": loops.Push((pc, Val(I[1]) - 1)); break;
                case "NEXT":
                {
                    var (tp, left) = loops.Pop();
                    if (left > 0)
                    {
                        loops.Push((tp, left - 1));
                        // Jumping to the FOR position lets the loop's pc++ resume on the first
                        // body instruction.
                        pc = tp;
                    }
                    break;
                }
                case "END": pc = _prog.Length; break;
            }
        }

        // Only after a full pass does M8002 drop and the M8013 phase advance.
        _first = false;
        _scans++;
    }
}

/// <summary>Mô phỏng PLC bằng thông dịch danh sách lệnh + giả lập ngoại vi.</summary>
public sealed class SimFxDevice : IFxDevice
{
    private const int ScanMs = 100;

    private readonly ListPlc _plc;
    private readonly object _lk = new();
    private readonly System.Threading.Timer _timer;

    /// <summary>
    /// Number of scans per timer tick; values below 1 still give one scan.
    /// </summary>
    public volatile int Speed = 1;
    public volatile bool StopPressed, PumpFault;
    public volatile bool TankLow, TankFull;
    public volatile int Pressure10 = 30;       // kPa ×10

    public SimFxDevice()
    {
        // The resource name must match exactly; the stream is disposed once the list has been
        // read.
        using var s = typeof(SimFxDevice).Assembly.GetManifestResourceStream("CyleLia_List.txt")
            ?? throw new FileNotFoundException("Thiếu CyleLia_List.txt trong chương trình");
        _plc = new ListPlc(new StreamReader(s).ReadToEnd());
        _timer = new System.Threading.Timer(_ => Tick(), null, 0, ScanMs);
    }

    public string Link => "PLC mô phỏng (thông dịch CyleLia_List.txt)";

    private void Tick()
    {
        lock (_lk)
        {
            for (int k = 0; k < Math.Max(1, Speed); k++)
            {
                // Giờ hệ thống (D8013–D8015, FX3U) — đồng hồ PLC lập lịch chạy theo
                var now = DateTime.Now;
                _plc.SetWord("D8013", now.Second);
                _plc.SetWord("D8014", now.Minute);
                _plc.SetWord("D8015", now.Hour);

                // Normally closed inputs are inverted: X0 is on while stop is not pressed, X3
                // while the tank is not full, and X5 while the pump is healthy.
                _plc.SetBit("X0", !StopPressed);     // dừng NC
                _plc.SetBit("X2", TankLow);
                _plc.SetBit("X3", !TankFull);
                _plc.SetBit("X5", !PumpFault);
                // The range from D340 is held to at least 1 to avoid dividing by zero. D8260
                // follows pressure only while Y23 is on, e.g. Pressure10 = 30 with range 100 gives
                // 480; otherwise it reads 0.
                int range = Math.Max(1, _plc.Word("D340"));
                _plc.SetWord("D8260", _plc.Bit("Y23") || Pressure10 == 0
                    ? Pressure10 * 1600 / range : 0);

                _plc.Scan();
                // Clearing X1 and X4 after each scan makes Press a one-scan pulse; a press made
                // between ticks is seen on the next scan.
                _plc.SetBit("X1", false);
                _plc.SetBit("X4", false);
            }
        }
    }

    public void Press(int x)
    {
        // The name is built in decimal, which matches the octal names only for 0..7.
        lock (_lk) _plc.SetBit("X" + x, true);
    }

    /// <summary>
    /// X and Y numbers become octal names (19 → Y23), TS maps to timer contacts T, and other
    /// devices stay decimal.
    /// </summary>
    private static string BitName(string dev, int n) =>
        dev is "X" or "Y" ? dev + Convert.ToString(n, 8)
        : dev == "TS" ? "T" + n
        : dev + n;

    public bool[] ReadBits(string dev, int start, int count)
    {
        lock (_lk)
            return Enumerable.Range(start, count).Select(n => _plc.Bit(BitName(dev, n))).ToArray();
    }

    public short[] ReadWords(string dev, int start, int count)
    {
        // Each value is truncated to its low 16 bits, e.g. 40000 reads as -25536.
        lock (_lk)
            return Enumerable.Range(start, count).Select(n => (short)_plc.Word(dev + n)).ToArray();
    }

    /// <summary>
    /// Always reports success; the lock makes the write wait for any running scan.
    /// </summary>
    public bool WriteBit(string dev, int num, bool on)
    {
        lock (_lk) _plc.SetBit(BitName(dev, num), on);
        return true;
    }

    public bool WriteWord(int dNum, int value)
    {
        lock (_lk) _plc.SetWord("D" + dNum, value);
        return true;
    }

    /// <summary>
    /// Stops further ticks; a callback that is already running can still finish.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
