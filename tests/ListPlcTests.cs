/*
 * Tests for the instruction-list interpreter behind the simulated PLC. Each test builds a one-line
 * program, sets inputs or words through a callback, runs a number of scans, and then reads bits
 * and words by device name. The callback runs after loading and before the first scan, so the
 * first scan already sees its inputs. The last test checks the zone tile's unit choice and time
 * formatting on a real form through Ui.Run.
 */
using RalraZo;
using Xunit;

namespace Tests;

/// <summary>Bộ thông dịch danh sách lệnh mà PLC mô phỏng của RalraZo chạy.</summary>
public class ListPlcTests
{
    /// <summary>
    /// The order is fixed: load, then before, then the scans. With scans = 0 the PLC comes back
    /// loaded but never scanned, so tests that need more scans call Scan themselves afterwards.
    /// </summary>
    private static ListPlc Run(string program, int scans = 1, Action<ListPlc>? before = null)
    {
        // Only "; " with its space is turned into a newline, so every separator in the test
        // programs is written with a trailing space.
        var plc = new ListPlc(program.Replace("; ", "\n"));
        before?.Invoke(plc);
        for (int i = 0; i < scans; i++) plc.Scan();
        return plc;
    }

    [Fact]
    public void ZIndexedOperandsShiftTheRegisterNumber()
    {
        // Z1 holds 3, so D300Z1 addresses D300 + 3 = D303 for both the write and the read into
        // D10. D300 staying 0 shows that the offset is applied rather than ignored.
        var plc = Run("LD M8000; MOV K3 Z1; MOV K7 D300Z1; MOV D300Z1 D10");
        Assert.Equal(7, plc.Word("D303"));
        Assert.Equal(7, plc.Word("D10"));
        Assert.Equal(0, plc.Word("D300"));
    }

    [Fact]
    public void TimerClosesAtItsPresetAndResetsWhenTheRungDrops()
    {
        // With a preset of K3, the contact is still open after two scans and closes on the third.
        // Dropping X0 clears both the contact and the current value TN0.
        var plc = Run("LD X0; OUT T0 K3", 2, p => p.SetBit("X0", true));
        Assert.False(plc.Bit("T0"));
        plc.Scan();
        Assert.True(plc.Bit("T0"));
        plc.SetBit("X0", false);
        plc.Scan();
        Assert.False(plc.Bit("T0"));
        Assert.Equal(0, plc.Word("TN0"));
    }

    [Fact]
    public void PlsIsOnForOneScanPerRisingEdge()
    {
        // M1 is on only in the scan where X0 first reads true. Holding X0 on for a second scan
        // turns it off, and it returns only after X0 goes off for a scan and then on again.
        var plc = Run("LD X0; PLS M1", 1, p => p.SetBit("X0", true));
        Assert.True(plc.Bit("M1"));
        plc.Scan();
        Assert.False(plc.Bit("M1"));
        plc.SetBit("X0", false); plc.Scan();
        plc.SetBit("X0", true); plc.Scan();
        Assert.True(plc.Bit("M1"));
    }

    [Fact]
    public void KnGroupsReadAndWriteFourBitsPerDigit()
    {
        // K2X0 is X0–X7, so X0, X3 and X7 give 1 + 8 + 128 = 0x89. K511 into K2Y10 keeps only the
        // low 8 bits (0xFF), so Y10–Y17 turn on. K3Y30 takes 12 bits: 4095 sets Y30–Y37 and
        // Y40–Y43, stopping before Y44.
        var plc = Run("LD M8000; MOV K2X0 D0; MOV K511 K2Y10; MOV K1M0 D1; MOV K4Y0 D2; MOV K4095 K3Y30", 1, p =>
        {
            p.SetBit("X0", true); p.SetBit("X3", true); p.SetBit("X7", true);
            p.SetBit("M2", true); p.SetBit("M4", true);
        });
        Assert.Equal(0x89, plc.Word("D0"));
        Assert.True(plc.Bit("Y10") && plc.Bit("Y17"));
        Assert.False(plc.Bit("Y20"));          // chỉ 8 bit thấp được ghi
        Assert.Equal(4, plc.Word("D1"));       // M4 nằm ngoài K1M0
        Assert.Equal(0xFF00, plc.Word("D2"));  // X, Y đếm bát phân: bit 8 của K4Y0 là Y10
        Assert.True(plc.Bit("Y43") && !plc.Bit("Y44"));
    }

    [Fact]
    public void ForNextRepeatsTheBodyAndFirstScanBitIsSetOnce()
    {
        // Both scans reset D0 to 0 before the loop, so five passes of the body leave 5, not 10.
        // M8002 is true only in the first scan, so D1 counts once over the two scans.
        var plc = Run("LD M8000; MOV K0 D0; FOR K5; LD M8000; INC D0; NEXT; LD M8002; INC D1", 2);
        Assert.Equal(5, plc.Word("D0"));
        Assert.Equal(1, plc.Word("D1"));
    }

    [Fact]
    public void ComparisonsAndBlocksCombineLikeLadderBranches()
    {
        // With D0 = 9: M0 is on because 9 > 5, and M1 is off because 9 <= 5 already fails. ORB
        // joins X0 (off) with D0 = 9 (true), so M2 is on. ANB joins X0 (off) with M8000, so M3 is
        // off.
        var plc = Run("LD> D0 K5; OUT M0; LD<= D0 K5; AND<> D0 K3; OUT M1; LD X0; LD= D0 K9; ORB; OUT M2; LD X0; LD M8000; ANB; OUT M3",
            1, p => p.SetWord("D0", 9));
        Assert.True(plc.Bit("M0"));
        Assert.False(plc.Bit("M1"));
        Assert.True(plc.Bit("M2"));
        Assert.False(plc.Bit("M3"));
    }

    [Fact]
    public void ArithmeticKeepsRemainderAndSkipsDivisionByZero()
    {
        // DIV writes the quotient 42 / 5 = 8 to D2 and the remainder 2 to the next word, D3.
        // Dividing by K0 leaves D4 at the 77 set beforehand. DECO with value 3 over 2 bits sets
        // only M13. FMOV with K3 fills D20–D22 and leaves D23 at 0.
        var plc = Run("LD M8000; MUL K7 K6 D0; DIV D0 K5 D2; DIV D0 K0 D4; DECO K3 M10 K2; FMOV K9 D20 K3", 1,
            p => p.SetWord("D4", 77));
        Assert.Equal(42, plc.Word("D0"));
        Assert.Equal((8, 2), (plc.Word("D2"), plc.Word("D3")));
        Assert.Equal(77, plc.Word("D4"));
        Assert.Equal(new[] { false, false, false, true }, new[] { "M10", "M11", "M12", "M13" }.Select(plc.Bit));
        Assert.Equal(new[] { 9, 9, 9, 0 }, new[] { "D20", "D21", "D22", "D23" }.Select(plc.Word));
    }

    [Fact]
    public void UnknownOpcodeIsRefusedWhenLoaded()
    {
        // The constructor rejects the program while parsing, before any scan, and the exception
        // message names the opcode it refused.
        var ex = Assert.Throws<NotSupportedException>(() => new ListPlc("LD X0\nADD D0 D1 D2\n"));
        Assert.Contains("ADD", ex.Message);
    }

    [Fact]
    public void ZoneTileChoosesTheLargestEvenUnitAndFormatsTimes() => Ui.Run(() => new Form(), f =>
    {
        var tile = new ZoneTile(1);
        f.Controls.Add(tile);
        var unit = Ui.All(tile).OfType<ComboBox>().Single();
        foreach (var (sec, name) in new[] { (7200, "giờ"), (900, "phút"), (90, "giây") })
        {
            tile.Show((short)sec, null, true);
            Assert.Equal(name, unit.Text);
            Assert.Equal(sec, tile.Seconds);
            Assert.False(tile.Dirty);
        }
        Assert.Equal("02:05", ZoneTile.Hms(125));
        Assert.Equal("1:02:05", ZoneTile.Hms(3725));
        return Task.CompletedTask;
    });
}
