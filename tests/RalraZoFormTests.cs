/*
 * End-to-end tests of the irrigation window. Each test opens the real MainForm, picks the
 * simulator, connects, and waits for the idle status before acting on controls as a user would.
 * Controls are located by text, by type, by an item they contain, or by the label of their row.
 * Results are checked in three places: on-screen labels, the log list, and the simulated PLC's
 * registers, read through the form's private _dev field. A static constructor points
 * XDG_CONFIG_HOME at a unique temp folder, so the settings file written on close stays inside the
 * test run, and the last test reopens the form to read it back.
 */
using System.Reflection;
using PlcRs485;
using RalraZo;
using Xunit;

namespace Tests;

/// <summary>Các việc của màn hình RalraZo, chạy cửa sổ thật với PLC mô phỏng như người dùng bấm.</summary>
public class RalraZoFormTests
{
    /// <summary>
    /// The GUID gives each run its own folder, so settings left by earlier runs cannot leak into
    /// the persistence test.
    /// </summary>
    private static readonly string Config = Path.Combine(Path.GetTempPath(), "ralrazo-tests-" + Guid.NewGuid().ToString("N"));

    static RalraZoFormTests()
    {
        // settings.json của người dùng không bị đụng: thư mục dữ liệu ứng dụng trỏ sang thư mục tạm.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
    }

    private static Button Btn(Form f, string text) => Ui.Find<Button>(f, text);
    /// <summary>
    /// StartsWith matches status labels that append details after a fixed prefix, such as "NGHỈ".
    /// </summary>
    private static bool Shows(Form f, string text) => Ui.All(f).OfType<Label>().Any(l => l.Text.StartsWith(text));
    private static ZoneTile Tile(Form f, int n) => Ui.All(f).OfType<ZoneTile>().Single(t => t.Number == n);
    /// <summary>
    /// Reads whatever device object the form currently holds in _dev by reflection, which is why it
    /// is used only after Connected has finished. Renaming that field breaks every register check.
    /// </summary>
    private static IFxDevice Plc(Form f) => (IFxDevice)typeof(MainForm).GetField("_dev", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!;
    /// <summary>
    /// Finds a combo box by one of its options; callers then select that same option.
    /// </summary>
    private static ComboBox Choice(Form f, string item) => Ui.All(f).OfType<ComboBox>().First(c => c.Items.Contains(item));
    /// <summary>
    /// Takes the first text box placed directly in a FlowLayoutPanel as the host field. Adding an
    /// earlier text box to such a panel would change which one is found.
    /// </summary>
    private static TextBox Host(Form f) => Ui.All(f).OfType<TextBox>().First(t => t.Parent is FlowLayoutPanel);
    /// <summary>
    /// Returns the controls of type T that share a parent with the exactly matching label. Callers
    /// use First and Last, so the order of the row's Controls decides which box is which.
    /// </summary>
    private static IEnumerable<T> InRowOf<T>(Form f, string label) =>
        Ui.All(f).OfType<Label>().First(l => l.Text == label).Parent!.Controls.OfType<T>();

    /// <summary>
    /// The number is taken in the chosen unit. For example, 45 with "giây" is stored as 45 in D301,
    /// and 15 with "phút" is enough to start zone 1.
    /// </summary>
    private static void SetTile(Form f, int n, int value, string unit)
    {
        var tile = Tile(f, n);
        Ui.All(tile).OfType<ComboBox>().Single().SelectedItem = unit;
        Ui.All(tile).OfType<NumericUpDown>().Single().Value = value;
    }

    /// <summary>Mở cửa sổ, kết nối mô phỏng và đợi dữ liệu PLC đầu tiên.</summary>
    private static void Connected(Func<MainForm, Task> body, bool fast = false) => Ui.Run(() => new MainForm(), async f =>
    {
        Choice(f, "Mô phỏng").SelectedItem = "Mô phỏng";
        if (fast) Ui.Find<CheckBox>(f, "Tua nhanh ×60").Checked = true;
        Btn(f, "Kết nối").PerformClick();
        await Ui.Until(() => Shows(f, "NGHỈ"), "dữ liệu PLC");
        await body(f);
    });

    [Fact]
    public void ConnectShowsPlcStateAndZoneTimes() => Connected(async f =>
    {
        Assert.False(Shows(f, "CHƯA KẾT NỐI"));
        // The simulator starts with 900 s per zone, shown on the tile as 15:00.
        await Ui.Until(() => Shows(f, "Đóng · 15:00"), "thời gian khu từ PLC");
        Assert.Equal(900, Tile(f, 16).Seconds);
        Assert.Contains("Kết nối: PLC mô phỏng", Ui.Log(f));
    });

    [Fact]
    public void ZoneTimesUnderThirtySecondsAreRefusedAndOthersWritten() => Connected(async f =>
    {
        var save = Btn(f, "Ghi thời gian các khu");
        SetTile(f, 1, 20, "giây");
        // The save button is enabled only while at least one tile is edited, so the test waits for
        // it before clicking.
        await Ui.Until(() => save.Enabled, "nút ghi bật khi có khu sửa");
        save.PerformClick();
        // 20 s is refused with the 30 s minimum message, and D300 (zone 1) keeps 900, so nothing
        // is written for that zone.
        await Ui.Until(() => Ui.Log(f).Contains("Khu 1: tối thiểu 30 s"), "từ chối 20 s");
        Assert.Equal(900, Plc(f).ReadWords("D", 300, 1)[0]);

        // Zero is accepted, unlike 20, and the tile then shows "Bỏ qua". Zone n is stored at D299
        // + n, and the untouched zone 3 keeps 900 in D302.
        SetTile(f, 1, 0, "giây");
        SetTile(f, 2, 45, "giây");
        save.PerformClick();
        await Ui.Until(() => !Tile(f, 1).Dirty && !Tile(f, 2).Dirty, "khu hết sửa");
        Assert.Equal(new short[] { 0, 45, 900 }, Plc(f).ReadWords("D", 300, 3));
        await Ui.Until(() => Shows(f, "Bỏ qua") && Shows(f, "Đóng · 00:45"), "ô khu đọc lại");
    });

    [Fact]
    public void StartNeedsAZoneTimeNextWaitsThirtySecondsAndStopEndsTheRun() => Connected(async f =>
    {
        // With every zone at 0 the start is refused and the Running bit stays off.
        for (int n = 1; n <= 16; n++) SetTile(f, n, 0, "giây");
        var start = Btn(f, "▶ BẮT ĐẦU TƯỚI");
        start.PerformClick();
        await Ui.Until(() => Ui.Log(f).Contains("Tất cả khu đang đặt 0"), "từ chối bắt đầu");
        Assert.False(Plc(f).ReadBits("M", Addr.Running, 1)[0]);

        SetTile(f, 1, 15, "phút");
        start.PerformClick();
        await Ui.Until(() => Shows(f, "ĐANG TƯỚI KHU 1"), "tưới khu 1");
        // While the zone runs, the next-zone button shows a seconds countdown and is disabled.
        // Turning on the ×60 fast-forward mid-run makes the 30 s pass quickly, after which the
        // button shows plain text and DElapsed is at least 30.
        var next = Ui.All(f).OfType<Button>().Single(b => b.Text.StartsWith("⏭ CHUYỂN KHU"));
        Assert.Matches(@"^⏭ CHUYỂN KHU \(\d+ s\)$", next.Text);
        Assert.False(next.Enabled);
        Ui.Find<CheckBox>(f, "Tua nhanh ×60").Checked = true;
        await Ui.Until(() => next.Enabled && next.Text == "⏭ CHUYỂN KHU", "mở khoá sau 30 s");
        Assert.True(Plc(f).ReadWords("D", Addr.DElapsed, 1)[0] >= 30);
        Btn(f, "■ DỪNG TƯỚI").PerformClick();
        await Ui.Until(() => Shows(f, "NGHỈ"), "dừng tưới");
        Assert.False(Plc(f).ReadBits("M", Addr.Running, 1)[0]);
    });

    [Fact]
    public void ManualButtonTogglesTheZoneBit() => Connected(async f =>
    {
        // Tile 3 maps to ManualBase + 2, since zone n uses ManualBase + n − 1. The same button
        // flips between "Bật tay" and "Tắt tay".
        var tile = Tile(f, 3);
        Ui.Find<Button>(tile, "Bật tay").PerformClick();
        await Ui.Until(() => Ui.All(tile).OfType<Label>().Any(l => l.Text == "BẬT TAY"), "ô khu 3 bật tay");
        Assert.True(Plc(f).ReadBits("M", Addr.ManualBase + 2, 1)[0]);
        Ui.Find<Button>(tile, "Tắt tay").PerformClick();
        await Ui.Until(() => !Plc(f).ReadBits("M", Addr.ManualBase + 2, 1)[0], "tắt tay khu 3");
    });

    [Fact]
    public void ScheduleIsWrittenAndReadBack() => Connected(async f =>
    {
        // The first two boxes in the "Giờ" row are the hour and the minute. They are written
        // together with the enable flag as three words from DSchedHour: 6, 30, 1.
        var times = InRowOf<NumericUpDown>(f, "Giờ").ToArray();
        times[0].Value = 6; times[1].Value = 30;
        Ui.Find<CheckBox>(f, "Bật hẹn giờ hằng ngày").Checked = true;
        Btn(f, "Ghi").PerformClick();
        await Ui.Until(() => Shows(f, "PLC: BẬT · 06:30"), "đọc lại hẹn giờ");
        Assert.Equal(new short[] { 6, 30, 1 }, Plc(f).ReadWords("D", Addr.DSchedHour, 3));
    });

    [Fact]
    public void PressureSettingsAreCheckedThenWritten() => Connected(async f =>
    {
        var range = InRowOf<ComboBox>(f, "Cảm biến").Single();
        var (low, lowSec) = (InRowOf<NumericUpDown>(f, "Áp thấp <").First(), InRowOf<NumericUpDown>(f, "Áp thấp <").Last());
        var (high, settle) = (InRowOf<NumericUpDown>(f, "Áp cao >").First(), InRowOf<NumericUpDown>(f, "Áp cao >").Last());
        var save = Btn(f, "Ghi cài đặt áp");
        // Equal thresholds are refused during the click itself, since the log is checked with no
        // wait. A high threshold of 12 is then refused for the first sensor range, and DHigh keeps
        // its 60.
        low.Value = 2; high.Value = 2;
        save.PerformClick();
        Assert.Contains("Ngưỡng áp cao phải lớn hơn ngưỡng áp thấp", Ui.Log(f));
        high.Value = 12;
        save.PerformClick();
        Assert.Contains("Ngưỡng áp cao vượt thang đo cảm biến", Ui.Log(f));
        Assert.Equal(60, Plc(f).ReadWords("D", Addr.DHigh, 1)[0]);

        // On range index 1 (DRange 250), the same high threshold of 12 is accepted and stored as
        // 120. This shows that pressures are kept in tenths, the same way 1.5 becomes 15.
        range.SelectedIndex = 1;
        low.Value = 1.5M; lowSec.Value = 20; settle.Value = 15;
        save.PerformClick();
        await Ui.Until(() => Plc(f).ReadWords("D", Addr.DProtect, 1)[0] == 0 && Plc(f).ReadWords("D", Addr.DRange, 1)[0] == 250, "ghi cài đặt áp");
        Assert.Equal(new short[] { 15, 15, 20, 120, 0 }, Plc(f).ReadWords("D", Addr.DSettle, 5));
    });

    [Fact]
    public void LowPressureFaultShowsAndResetClearsIt() => Connected(async f =>
    {
        // DProtect is written straight to the PLC, and the form's only TrackBar is moved to 0.
        // After start this leads to the low-pressure fault. The fast flag at the end makes the
        // simulator reach it quickly.
        Plc(f).WriteWord(Addr.DProtect, 1);
        Ui.All(f).OfType<TrackBar>().Single().Value = 0;
        Btn(f, "▶ BẮT ĐẦU TƯỚI").PerformClick();
        await Ui.Until(() => Shows(f, "LỖI ÁP THẤP"), "lỗi áp thấp");
        var reset = Btn(f, "Xóa lỗi bồn / áp");
        // The reset button becomes enabled only once the fault is shown. Clicking it clears
        // LowFault and returns the status to idle.
        await Ui.Until(() => reset.Enabled, "nút xoá lỗi bật");
        reset.PerformClick();
        await Ui.Until(() => !Plc(f).ReadBits("M", Addr.LowFault, 1)[0] && Shows(f, "NGHỈ"), "xoá lỗi");
    }, fast: true);

    [Fact]
    public void ConnectionChoiceIsSavedOnCloseAndLoadedOnNextStart()
    {
        // Closing this first form through Ui.Run writes settings.json under the temp config
        // folder.
        Ui.Run(() => new MainForm(), f =>
        {
            Choice(f, "TCP (WF485)").SelectedItem = "TCP (WF485)";
            Choice(f, "Computer link").SelectedItem = "Computer link";
            Host(f).Text = "127.0.0.1";
            // The station box is the numeric box whose maximum is 15.
            var station = Ui.All(f).OfType<NumericUpDown>().First(n => n.Maximum == 15);
            // Typing "5" updates Value right away. The "7" typed next is never read back before
            // close, yet the second form shows 7, so the typed text is saved.
            Ui.Type(station, "5");
            Assert.Equal(5, station.Value);
            Ui.Type(station, "7");
            return Task.CompletedTask;
        });
        Assert.True(File.Exists(Path.Combine(Config, "RalraZo", "settings.json")));
        Ui.Run(() => new MainForm(), f =>
        {
            Assert.Equal("TCP (WF485)", Choice(f, "TCP (WF485)").Text);
            Assert.Equal("Computer link", Choice(f, "Computer link").Text);
            Assert.Equal("127.0.0.1", Host(f).Text);
            Assert.Equal(7, Ui.All(f).OfType<NumericUpDown>().First(n => n.Maximum == 15).Value);
            return Task.CompletedTask;
        });
    }
}
