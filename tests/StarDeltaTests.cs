/*
 * Tests the star-delta motor control through the PlcRs485 device interface against SimTransport, a
 * simulated PLC. The PLC is reached either by computer link at station 3 or by the programming
 * port. Commands are given by writing M bits from StdAddr, and results are polled from Y outputs,
 * TS contacts and TN values with a blocking wall-clock wait, so time checks use ranges. The
 * simulator's Overload and StopHeld flags inject field faults, and a transport wrapper alters
 * outgoing frames to check NAK replies. The last test drives the SaoTamGiacHmi form over the same
 * simulator.
 */
using System.Diagnostics;
using PlcRs485;
using SaoTamGiacHmi;
using Xunit;

namespace Tests;

/// <summary>Khởi động sao - tam giác qua thư viện PlcRs485 (như MainForm nối) trên PLC giả lập SimTransport.</summary>
public class StarDeltaTests
{
    private const int Station = 3;

    /// <summary>
    /// With link true, FxComputerLink addresses frames to Station; with link false, FxProgPort
    /// talks to the same simulator with no station number.
    /// </summary>
    private static (SimTransport Sim, IFxDevice Dev) Open(bool link)
    {
        var sim = new SimTransport { Station = Station };
        return (sim, link ? new FxComputerLink(sim, Station) : new FxProgPort(sim));
    }

    private static bool Y(IFxDevice d, int n) => d.ReadBits("Y", n, 1)[0];

    /// <summary>
    /// Writes only true, and fails the test if the write is not acknowledged.
    /// </summary>
    private static void Pulse(IFxDevice d, int m) => Assert.True(d.WriteBit("M", m, true));

    /// <summary>
    /// Blocks the test thread with 5 ms sleeps, unlike Ui.Until, and returns the seconds waited so
    /// callers can bound how long a step took.
    /// </summary>
    private static double Until(Func<bool> ok, string what, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!ok())
        {
            if (sw.ElapsedMilliseconds > ms) Assert.Fail("Hết giờ chờ: " + what);
            Thread.Sleep(5);
        }
        return sw.Elapsed.TotalSeconds;
    }

    /// <summary>K-MAIN đóng, rồi đợi hết 3 s chờ khởi động lại (TS2).</summary>
    private static void Ready(IFxDevice d)
    {
        Pulse(d, StdAddr.CmdMainOn);
        // Y5 alone is not enough here; the test also waits for TS2, which marks the end of the
        // restart wait.
        Until(() => Y(d, 5) && d.ReadBits("TS", 2, 1)[0], "K-MAIN và TS2");
    }

    [Theory, InlineData(false), InlineData(true)]
    public void ForwardRunsStarForD200ThenDelta(bool link)
    {
        var (_, d) = Open(link);
        using var _d = d;
        // The test expects D8001 to read 24600, the value the form logs on connect.
        Assert.Equal(24600, d.ReadWords("D", 8001, 1)[0]);
        // A star time of 20 gives 2.0 s. TN0 then reads 20, so the star timer counts tenths of a
        // second up to this register's value.
        Assert.True(d.WriteWord(StdAddr.StarTimeReg, 20));
        Assert.Equal(20, d.ReadWords("D", StdAddr.StarTimeReg, 1)[0]);
        Ready(d);
        Pulse(d, StdAddr.CmdFwd);
        // Star is Y0 together with Y2, with Y3 (delta) still off. After the switch, Y0 and Y3 stay
        // on while Y2 and Y1 (reverse) are off.
        Until(() => Y(d, 0) && Y(d, 2), "KM1 + KM3 (sao)");
        Assert.False(Y(d, 3));
        double star = Until(() => Y(d, 3), "KM4 (tam giác)");
        Assert.InRange(star, 1.8, 3.2);              // 2.0 s sao + 0.3 s chuyển
        Assert.True(Y(d, 0) && !Y(d, 2) && !Y(d, 1));
        Assert.Equal(20, d.ReadWords("TN", 0, 1)[0]);
    }

    [Fact]
    public void StopHoldsRestartForThreeSecondsAndDirectionsInterlock()
    {
        var (_, d) = Open(false);
        using var _d = d;
        Ready(d);
        Pulse(d, StdAddr.CmdFwd);
        Until(() => Y(d, 0), "chạy thuận");
        // While running forward, a reverse command is ignored, so Y1 stays off and Y0 stays on.
        Pulse(d, StdAddr.CmdRev);
        Thread.Sleep(100);
        Assert.True(Y(d, 0) && !Y(d, 1));            // đang thuận: lệnh nghịch bị khoá

        Pulse(d, StdAddr.CmdStop);
        Until(() => !Y(d, 0) && !Y(d, 2) && !Y(d, 3), "dừng");
        Assert.True(Y(d, 5));                        // K-MAIN vẫn đóng
        Pulse(d, StdAddr.CmdRev);
        // Reverse given 300 ms after the stop does not start, because TS2 is still open. The full
        // wait takes between 2.0 and 3.5 s by wall clock.
        Thread.Sleep(300);
        Assert.False(Y(d, 1));                       // chưa đủ 3 s chờ
        Assert.False(d.ReadBits("TS", 2, 1)[0]);
        double wait = Until(() => d.ReadBits("TS", 2, 1)[0], "hết 3 s chờ");
        Assert.InRange(wait, 2.0, 3.5);
        // Both directions are commanded at once. After one starts, 20 samples 10 ms apart check
        // that Y0 and Y1 are never on together.
        Assert.True(d.WriteBit("M", StdAddr.CmdFwd, true) && d.WriteBit("M", StdAddr.CmdRev, true));
        Until(() => Y(d, 0) || Y(d, 1), "chạy lại");
        for (int i = 0; i < 20; i++, Thread.Sleep(10)) Assert.False(Y(d, 0) && Y(d, 1));
    }

    [Fact]
    public void OverloadAndHeldStopTripUnlessBypassed()
    {
        var (sim, d) = Open(true);
        using var _d = d;
        Ready(d);
        Pulse(d, StdAddr.CmdFwd);
        Until(() => Y(d, 0), "chạy thuận");
        // Overload turns on Y4 and drops Y0, Y5 and OlOk. ForceOl lets K-MAIN close again with Y4
        // off, while TripOl trips it even while bypassed.
        sim.Overload = true;
        Until(() => Y(d, 4), "OL tác động");
        Assert.False(Y(d, 0) || Y(d, 5) || d.ReadBits("M", StdAddr.OlOk, 1)[0]);
        Assert.True(d.WriteBit("M", StdAddr.ForceOl, true));
        Ready(d);                                    // M23 bỏ qua X3
        Assert.False(Y(d, 4));
        Assert.True(d.WriteBit("M", StdAddr.TripOl, true));
        Until(() => Y(d, 4) && !Y(d, 5), "M24 cắt quá tải");
        Assert.True(d.WriteBit("M", StdAddr.TripOl, false));
        sim.Overload = false;

        Ready(d);
        // A held stop drops K-MAIN and StopOk, and a further main-on pulse is ignored until
        // ForceStop is set. ForceOl is still set from the overload half of the test.
        sim.StopHeld = true;
        Until(() => !Y(d, 5), "giữ nút dừng cắt K-MAIN");
        Assert.False(d.ReadBits("M", StdAddr.StopOk, 1)[0]);
        Pulse(d, StdAddr.CmdMainOn);
        Thread.Sleep(100);
        Assert.False(Y(d, 5));
        Assert.True(d.WriteBit("M", StdAddr.ForceStop, true));
        Ready(d);                                    // M20 bỏ qua X0
        Pulse(d, StdAddr.CmdFwd);
        Until(() => Y(d, 0), "chạy khi bỏ qua X0");
    }

    /// <summary>Làm hỏng hai ký tự sum của mỗi khung gửi đi.</summary>
    private sealed class BadSum(ITransport inner) : ITransport
    {
        public string Name => inner.Name;
        public void Send(byte[] data)
        {
            var copy = (byte[])data.Clone();
            copy[copy.Length - 1] ^= 0x01;
            inner.Send(copy);
        }
        public byte[] Receive(int maxLen, int idleMs) => inner.Receive(maxLen, idleMs);
        public void Dispose() => inner.Dispose();
    }

    [Fact]
    public void ComputerLinkOtherStationIsSilentAndBadSumGetsNak()
    {
        using var sim = new SimTransport { Station = Station };
        // Frames for station 4 get no reply from the station-3 simulator, so the 50 ms timeout
        // ends the read with an IOException.
        var other = new FxComputerLink(sim, 4) { TimeoutMs = 50 };
        var ex = Assert.Throws<IOException>(() => other.ReadBits("X", 0, 4));
        Assert.Contains("không phản hồi", ex.Message);

        var bad = new FxComputerLink(new BadSum(sim), Station);
        // Both a read and a write are answered with NAK 02.
        ex = Assert.Throws<IOException>(() => bad.ReadWords("D", 200, 1));
        Assert.Contains("NAK 02", ex.Message);
        ex = Assert.Throws<IOException>(() => bad.WriteWord(200, 5));
        Assert.Contains("NAK 02", ex.Message);
    }

    [Fact]
    public void ProgrammingPortReadsFromAnyBitAndRefusesBitsItCannotForce()
    {
        using var sim = new SimTransport();
        var plc = new FxPlc(sim);
        // The loop waits until X0 reads true before reading X1–X3. It expects X3 to read true,
        // which the inline note gives as the normally closed overload contact.
        Until(() => plc.ReadBits('X', 0, 1)[0], "vòng quét đầu");
        Assert.Equal(new[] { false, false, true }, plc.ReadBits('X', 1, 3));   // X1, X2, X3 (OL thường đóng)

        var d = new FxProgPort(sim);
        // Writing a TS bit through the programming port is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => d.WriteBit("TS", 2, true));
        Assert.False(d.ReadBits("M", 2, 1)[0]);
    }

    [Fact]
    public void FormOpensAndConnectsToTheSimulator()
    {
        Ui.Run(() => new SaoTamGiacHmi.MainForm(), async f =>
        {
            Ui.All(f).OfType<ComboBox>().First(c => c.Items.Contains("Computer link")).SelectedItem = "Computer link";
            // Station 3 is typed into the box with maximum 15. The log line then confirms the
            // connection at station 03 together with the D8001 value.
            Ui.Type(Ui.All(f).OfType<NumericUpDown>().First(n => n.Maximum == 15), "3");
            Ui.Find<Button>(f, "Kết nối").PerformClick();
            await Ui.Until(() => Ui.Log(f).Contains("RS485 trạm 03 · D8001 = 24600"), "kết nối mô phỏng ở trạm đã gõ");
            await Ui.Until(() => Ui.All(f).OfType<Label>().Any(l => l.Text.StartsWith("X0 dừng (NC): ON")), "trạng thái từ PLC");
            // The K-MAIN button is checked as enabled only after status labels have arrived from
            // the PLC.
            Assert.True(Ui.Find<Button>(f, "K-MAIN BẬT").Enabled);
            Ui.Find<Button>(f, "K-MAIN BẬT").PerformClick();
            await Ui.Until(() => Ui.All(f).OfType<Label>().Any(l => l.Text.Contains("M30 K-MAIN: ĐÓNG")), "K-MAIN đóng");
        });
    }
}
