/*
 * Runs the irrigation program inside SimFxDevice, changing its inputs and device words and polling
 * with Until for each expected state. Every test gets a simulator whose first scan has already
 * written the defaults. Until also records the most valves ever seen open, so overlap limits can
 * be checked. The schedule test runs the program text directly in ListPlc and scans by hand, so it
 * can set the clock words itself.
 */
using System.Diagnostics;
using RalraZo;
using Xunit;

namespace Tests;

/// <summary>Chương trình tưới CyleLia_List.txt chạy trong PLC mô phỏng của RalraZo (SimFxDevice).</summary>
public class IrrigationProgramTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with a fresh simulator,
    /// which Dispose releases.
    /// </summary>
    private readonly SimFxDevice _sim = new();
    /// <summary>
    /// The highest count of open Y0–Y15 seen by any Until poll in the current test.
    /// </summary>
    private int _maxValves;

    /// <summary>
    /// Waits until D320 = 2, so no test begins before the first scan has written the defaults.
    /// </summary>
    public IrrigationProgramTests() => Until(() => D(320) == 2, "D320 = 2 sau lần quét đầu");
    public void Dispose() => _sim.Dispose();

    private bool M(int n) => _sim.ReadBits("M", n, 1)[0];
    private bool Y(int linear) => _sim.ReadBits("Y", linear, 1)[0];
    private int D(int n) => _sim.ReadWords("D", n, 1)[0];
    private int Valves() => _sim.ReadBits("Y", 0, 16).Count(v => v);

    /// <summary>Đợi tới khi điều kiện đúng (hạn rộng), ghi lại số van mở nhiều nhất thấy được.</summary>
    private void Until(Func<bool> ok, string what, int ms = 20000)
    {
        // The limit is wide because the program advances in the background while this thread only
        // polls every 5 ms.
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            // Sampled before the check, so the state that meets the condition is counted too.
            _maxValves = Math.Max(_maxValves, Valves());
            if (ok()) return;
            Thread.Sleep(5);
        }
        Assert.Fail("Hết giờ chờ: " + what);
    }

    private void Zones(params int[] seconds)
    {
        // Writes a time for every zone starting at D300; zones without an argument get 0. A 0 zone
        // is skipped, and Zones() with no arguments leaves no zone with time.
        for (int z = 0; z < Addr.Zones; z++) _sim.WriteWord(300 + z, z < seconds.Length ? seconds[z] : 0);
    }

    private void Start()
    {
        // The start command is a pulse; Start then waits for the running bit.
        _sim.WriteBit("M", Addr.CmdStart, true);
        Until(() => M(Addr.Running), "M20 sau lệnh bắt đầu");
    }

    [Fact]
    public void FirstScanWritesDefaultsOnceAndKeepsWhatTheScreenWrites()
    {
        // Checks the first-scan defaults: 900 in all 16 zone times and fixed values in the listed
        // setting registers, with D332 at 0.
        Assert.All(_sim.ReadWords("D", 300, 16), w => Assert.Equal(900, w));
        Assert.Equal(new short[] { 100, 0, 10, 5, 10, 60, 0 },
            new[] { 340, 341, 350, 351, 352, 353, 354 }.Select(n => _sim.ReadWords("D", n, 1)[0]));
        Assert.Equal(0, D(332));
        // A value the screen writes after the first scan must survive later scans, which shows the
        // defaults are written only once.
        _sim.WriteWord(300, 45);
        _sim.Speed = 20;
        Until(() => D(13) == 0 && M(53) && M(52), "vài vòng quét");
        Thread.Sleep(300);
        Assert.Equal(45, D(300));
    }

    [Fact]
    public void StartNeedsSafeCircuitsNoFaultAndSomeZoneTime()
    {
        // With no zone time, the start button does nothing.
        Zones();
        _sim.Press(Addr.XStart);
        Thread.Sleep(400);
        Assert.False(M(Addr.Running));

        Zones(0, 0, 40);
        // With the stop button held, a start command is refused and the stop-circuit bit StopOk
        // stays off.
        _sim.StopPressed = true;
        _sim.WriteBit("M", Addr.CmdStart, true);
        Thread.Sleep(400);
        Assert.False(M(Addr.Running));
        Assert.False(M(Addr.StopOk));

        _sim.StopPressed = false;
        // A latched low fault also blocks start until the reset command clears it.
        _sim.WriteBit("M", Addr.LowFault, true);
        _sim.WriteBit("M", Addr.CmdStart, true);
        Thread.Sleep(400);
        Assert.False(M(Addr.Running));
        _sim.WriteBit("M", Addr.CmdResetTank, true);
        Until(() => !M(Addr.LowFault), "M13 xoá M44");

        // An automatic start clears a manual zone bit set while idle, and begins at the first zone
        // with time: zone 3 with 40 s, no previous zone, valve Y2.
        _sim.WriteBit("M", Addr.ManualBase + 5, true);
        _sim.Press(Addr.XStart);
        Until(() => M(Addr.Running), "X1 bắt đầu");
        Assert.Equal((3, 0, 40), (D(0), D(1), D(12)));
        Assert.True(Y(2));
        Assert.False(M(Addr.ManualBase + 5));
    }

    [Fact]
    public void ZonesAdvanceAfterTheLockWithFiveSecondOverlapAndEndSoftly()
    {
        // Zone 1 gets 100 s, zone 2 is skipped, zone 3 gets 30 s; Speed 10 shortens the real
        // waiting time.
        Zones(100, 0, 30);
        _sim.Speed = 10;
        Start();
        Assert.Equal((1, 100), (D(0), D(12)));
        _sim.WriteBit("M", Addr.CmdNext, true);
        Thread.Sleep(300);
        Assert.Equal(1, D(0));                       // khoá 30 s: lệnh chuyển khu bị bỏ qua

        Until(() => D(13) >= 30, "D13 tới 30 s");
        _sim.WriteBit("M", Addr.CmdNext, true);
        // Once the lock is over, Next goes to zone 3 and skips the 0 s zone 2. Zone 1 stays open
        // as the previous zone (D1 = 1) while Overlap is set, and D13 restarts for the new zone.
        Until(() => D(0) == 3, "sang khu 3 (bỏ khu 2 = 0)");
        Assert.True(M(Addr.Overlap));
        Assert.Equal(1, D(1));
        Assert.True(Y(0) && Y(2) && !Y(1));
        Assert.True(D(13) < 5);
        // The overlap ends when zone 1 closes, about 5 s into the new zone, so D13 is at least 4
        // by then.
        Until(() => !Y(0), "van khu 1 đóng");
        Assert.False(M(Addr.Overlap));
        Assert.Equal(0, D(1));
        Assert.True(D(13) >= 4);

        // Khu 3 hết 30 s: không còn khu nào → dừng mềm như lệnh DỪNG.
        Until(() => M(Addr.Stopping), "hết khu cuối");
        // A soft stop turns the pump off first and leaves the last valve open.
        Assert.False(Y(Addr.YPump));
        Assert.True(Y(2));
        Until(() => !M(Addr.Running), "kết thúc chu trình");
        Assert.Equal((0, 0, 0), (D(0), D(1), Valves()));
        Assert.False(M(Addr.Stopping));
        // No more than two valves were ever open at once, counting the overlap.
        Assert.True(_maxValves <= 2);
    }

    [Fact]
    public void PumpFollowsTheValvesAndEveryStopSourceEndsTheRun()
    {
        // A single long zone, so only the stop sources tried below end each run.
        Zones(900);
        _sim.Speed = 5;
        // Each stop source is tried from a fresh start; undo restores the input so the next round
        // can start.
        foreach (var (what, trip, undo) in new (string, Action, Action)[]
        {
            ("M11", () => _sim.WriteBit("M", Addr.CmdStop, true), () => { }),
            ("X0", () => _sim.StopPressed = true, () => _sim.StopPressed = false),
            ("X5", () => _sim.PumpFault = true, () => _sim.PumpFault = false),
        })
        {
            Start();
            Assert.True(Y(0));
            Assert.False(Y(Addr.YPump));              // bơm chờ van mở đủ 2 s
            Until(() => Y(Addr.YPump), "bơm chạy sau 2 s");
            Assert.True(Y(Addr.YRunLamp));
            trip();
            Until(() => M(Addr.Stopping), "dừng do " + what);
            Assert.False(Y(Addr.YPump));
            Assert.True(Y(0));                        // van đóng sau 2 s
            Until(() => !M(Addr.Running), "đóng van sau " + what);
            Assert.Equal((0, 0), (D(0), Valves()));
            // Only the pump fault X5 leaves the pump-fault lamp on after the run ends.
            Assert.Equal(what == "X5", Y(Addr.YPumpFault));
            undo();
            // Waits for the safety bits to recover before the next round.
            Until(() => M(Addr.StopOk) && M(Addr.PumpOk), "mạch an toàn trở lại");
        }

        // Bỏ qua X0 (M60): nút dừng đang nhấn vẫn chạy được.
        _sim.StopPressed = true;
        _sim.WriteBit("M", Addr.BypassStop, true);
        Start();
        Thread.Sleep(500);
        Assert.True(M(Addr.Running) && !M(Addr.Stopping));
    }

    [Fact]
    public void ManualZoneOpensItsValveOnlyWhenIdleAndSafe()
    {
        // A manual valve stays shut while the stop button is held. It opens once the button is
        // released, and the pump follows it.
        _sim.Speed = 5;
        _sim.StopPressed = true;
        _sim.WriteBit("M", Addr.ManualBase + 2, true);
        Thread.Sleep(400);
        Assert.False(Y(2));
        _sim.StopPressed = false;
        Until(() => Y(2), "van khu 3 bật tay");
        Until(() => Y(Addr.YPump), "bơm theo van tay");
        Assert.Equal(1, Valves());
        _sim.WriteBit("M", Addr.ManualBase + 2, false);
        Until(() => !Y(2), "tắt tay");
        Assert.False(Y(Addr.YPump));
    }

    [Fact]
    public void TankFillsFromLowToFullAndAFaultBlocksItUntilReset()
    {
        // A low tank opens the fill valve, and it stays open until the full switch closes it.
        _sim.TankLow = true;
        Until(() => Y(Addr.YTank), "van 17 mở khi bồn cạn");
        Assert.True(M(Addr.TankFilling));
        _sim.TankLow = false;
        Thread.Sleep(300);
        Assert.True(Y(Addr.YTank));                   // giữ tới khi đầy
        _sim.TankFull = true;
        Until(() => !Y(Addr.YTank), "van 17 đóng khi bồn đầy");

        _sim.TankFull = false;
        // With the fault bit latched, a low tank lights the fault lamp instead of opening the
        // valve until X4 resets the fault.
        _sim.WriteBit("M", Addr.TankFault, true);
        _sim.TankLow = true;
        Until(() => Y(Addr.YTankFault), "đèn lỗi cấp nước");
        Assert.False(Y(Addr.YTank));
        _sim.Press(Addr.XReset);
        Until(() => Y(Addr.YTank), "X4 xoá lỗi, cấp lại");
        Assert.False(M(Addr.TankFault) || Y(Addr.YTankFault));
    }

    [Fact]
    public void PressureFaultsNeedProtectionAndSettleThenStopUntilReset()
    {
        Zones(900);
        // Zero pressure for more than 30 s causes no fault while DProtect is still off.
        _sim.Pressure10 = 0;
        _sim.Speed = 60;
        Start();
        Until(() => D(13) > 30, "chạy 30 s không bảo vệ");
        Assert.False(M(Addr.LowFault) || M(Addr.Stopping));

        // Turning protection on trips the low-pressure fault and stops the run. The fault stays
        // latched through a start press until the reset command clears it.
        _sim.WriteWord(Addr.DProtect, 1);
        Until(() => M(Addr.LowFault), "lỗi áp thấp");
        Until(() => !M(Addr.Running), "dừng vì áp thấp");
        Assert.False(Y(Addr.YPump));
        _sim.Press(Addr.XStart);
        Thread.Sleep(300);
        Assert.False(M(Addr.Running));                // giữ lỗi tới khi xoá
        _sim.WriteBit("M", Addr.CmdResetTank, true);
        Until(() => !M(Addr.LowFault), "xoá lỗi áp thấp");

        _sim.Pressure10 = 70;                         // > 6.0 bar
        _sim.Speed = 10;
        Start();
        Until(() => M(Addr.HighFault), "lỗi áp cao");
        // The pressure register follows the simulated sensor: 70 tenths here, above the 60 the
        // assert checks.
        Assert.True(D(Addr.DPressure) > 60);
        Until(() => !M(Addr.Running), "dừng vì áp cao");
    }

    [Fact]
    public void ScheduleStartsOnceWhenTheClockReachesTheSetMinute()
    {
        // Đồng hồ D8013–D8015 do SimFxDevice lấy từ giờ máy, nên ở đây chạy chính văn bản chương trình
        // trong ListPlc và tự đặt đồng hồ.
        using var s = typeof(SimFxDevice).Assembly.GetManifestResourceStream("CyleLia_List.txt")!;
        // Runs the program text without SimFxDevice, so the test controls every scan and the
        // clock.
        var plc = new ListPlc(new StreamReader(s).ReadToEnd());
        void Scan(int h, int m, int sec, int n = 1)
        {
            // X0, X3 and X5 are set on before every scan as healthy safety inputs, so only the
            // clock words change between calls.
            plc.SetBit("X0", true); plc.SetBit("X5", true); plc.SetBit("X3", true);
            plc.SetWord("D8015", h); plc.SetWord("D8014", m); plc.SetWord("D8013", sec);
            for (int i = 0; i < n; i++) plc.Scan();
        }
        // The first scan is just before the set time, so 6:30:00 arrives as a change.
        Scan(6, 29, 59);
        plc.SetWord("D330", 6); plc.SetWord("D331", 30);
        // Three scans at the set minute do not start anything while D332 is still 0.
        Scan(6, 30, 0, 3);
        Assert.False(plc.Bit("M20"));                 // hẹn giờ đang tắt
        plc.SetWord("D332", 1);
        // Going back to 6:29:59 makes 6:30:00 arrive again after the schedule is enabled.
        Scan(6, 29, 59);
        Assert.False(plc.Bit("M20"));
        Scan(6, 30, 0);
        Assert.True(plc.Bit("M20"));
        Assert.Equal(1, plc.Word("D0"));
        // After the stop command, 30 more scans in the same second must not start the run again.
        plc.SetBit("M11", true);
        Scan(6, 30, 0, 30);
        Assert.False(plc.Bit("M20"));                 // cùng giây đó không chạy lại
    }
}
