/*
 * Runs the operator screen for a controller that executes a 16-zone watering cycle; the PC only
 * reads state and writes bits and words, and the controller decides what happens. Connect builds a
 * device: the simulator, or a serial or TCP transport under one of two protocols. PollLoop then
 * reads X, Y, M and D blocks every 500 ms into a Snapshot, and Render maps that snapshot onto the
 * tiles, lamps, buttons and pressure and schedule panels. Reads and commands pass through OnPlc,
 * and disposal also takes _io, so requests never overlap on the link. Optional constructor
 * arguments start a screenshot, self-test or full-cycle run that connects by itself, writes its
 * output and closes the form.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using PlcRs485;

namespace RalraZo;

/// <summary>Màn hình chạy tưới. PLC là nơi chạy chính; PC chỉ hiển thị và gửi lệnh.</summary>
public class MainForm : Form
{
    /// <summary>
    /// Shared palette. Ink is the normal state text; Green, Red and Amber mark running, fault and
    /// stopping states. OnBg and OffBg are the lamp backgrounds for ON and OFF.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(24, 45, 73), Muted = Color.FromArgb(88, 107, 130),
        Line = Color.FromArgb(213, 222, 232), Page = Color.FromArgb(244, 246, 248), Green = Color.FromArgb(19, 122, 89),
        Red = Color.FromArgb(173, 53, 66), Amber = Color.FromArgb(183, 122, 18), Blue = Color.FromArgb(36, 100, 165),
        OnBg = Color.FromArgb(225, 243, 235), OffBg = Color.FromArgb(241, 244, 248), ClosingBg = Color.FromArgb(251, 240, 217);

    /// <summary>
    /// Output targets from the constructor. _shot is a file path; the other two are directories.
    /// Each non-null one makes Shown start the matching automated routine, and that routine closes
    /// the form when it ends.
    /// </summary>
    private readonly string? _shot, _selftest, _cycle;
    /// <summary>
    /// Connection settings loaded at construction. SaveSettings copies the toolbar into it, and
    /// Connect reads the link parameters back from it rather than from the controls.
    /// </summary>
    private readonly ConnSettings _cfg = ConnSettings.Load();
    /// <summary>
    /// Single-slot gate around the device. Poll reads, commands and the background Dispose in
    /// Disconnect each take it, so only one request is on the link at a time.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);
    /// <summary>
    /// The current device, or null when disconnected. Connect versus Disconnect, field locking and
    /// OnPlc all key off this value.
    /// </summary>
    private IFxDevice? _dev;
    /// <summary>
    /// Same object as _dev in simulator mode, kept typed so the simulation check boxes and slider
    /// can set its inputs. It is null in every other mode.
    /// </summary>
    private SimFxDevice? _sim;
    /// <summary>
    /// Cancels the running PollLoop; Connect creates a new one each time.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// The last successful poll, or null after a read error or a disconnect. Render and M()
    /// dereference it without checking.
    /// </summary>
    private Snapshot? _snap;
    /// <summary>
    /// Time of the last successful poll. Fresh treats the snapshot as stale once 3 s have passed
    /// since this time.
    /// </summary>
    private DateTime _lastGood = DateTime.MinValue;
    /// <summary>
    /// Set by Run while a command is in flight, so that Render disables every command and setting
    /// button.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Non-null only while ScanPorts runs. A second click on the scan button cancels through it,
    /// and UpdateModeFields locks the link fields while it is set.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    /// <summary>
    /// Holds 31. In the shown code it serves only as an array index: ConfigWords[31] is D331, and
    /// M[31] is M51.
    /// </summary>
    private const int CycleZoneSeconds = 31;
    /// <summary>
    /// Maps an M address onto the snapshot, whose M array starts at M20, so M(53) reads index 33.
    /// Only M20..M95 exist (76 bits), and calling it without a snapshot throws.
    /// </summary>
    private bool M(int n) => _snap!.M[n - 20];

    // điều khiển
    private readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    /// <summary>
    /// Left editable so that a port name missing from the enumerated list can still be typed or
    /// restored from settings.
    /// </summary>
    private readonly ComboBox _port = new() { Width = 90 };
    private readonly ComboBox _baud = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly ComboBox _fmt = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60 };
    private readonly Button _scan = new() { Text = "Dò cổng", Width = 90, Height = 32 };
    private readonly TextBox _host = new() { Width = 130 };
    private readonly NumericField _tcpPort = new() { Minimum = 1, Maximum = 65535, Width = 75 };
    private readonly ComboBox _proto = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
    /// <summary>
    /// Station number used only by the computer-link device; the range is 0..15.
    /// </summary>
    private readonly NumericField _station = new() { Minimum = 0, Maximum = 15, Width = 50 };
    private readonly Button _connect = new() { Text = "Kết nối", Width = 110, Height = 32 };
    private readonly Label _link = new() { AutoSize = true, ForeColor = Muted, Padding = new Padding(8, 8, 0, 0) };
    private readonly Label _state = new() { AutoSize = false, Height = 40, Dock = DockStyle.Top, Font = new Font("Times New Roman", 16, FontStyle.Bold), Text = "CHƯA KẾT NỐI", AutoEllipsis = true };
    /// <summary>
    /// The scale is 0..1000 so that Render can show zone progress in tenths of a percent.
    /// </summary>
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Top, Height = 10, Maximum = 1000 };
    private readonly Label _hint = new() { AutoSize = false, Height = 44, Dock = DockStyle.Top, ForeColor = Muted, Text = "Chọn kiểu kết nối rồi bấm Kết nối" };
    /// <summary>
    /// Each button pulses a controller M bit through BuildLayout: start is M10 (via StartCycle),
    /// next is M12 and stop is M11.
    /// </summary>
    private readonly Button _start = Cmd("▶ BẮT ĐẦU TƯỚI", Green), _next = Cmd("⏭ CHUYỂN KHU", Blue), _stop = Cmd("■ DỪNG TƯỚI", Red);
    private readonly Label _pump = new() { AutoSize = true }, _tank = new() { AutoSize = true };
    /// <summary>
    /// Pulses M13. Render enables it only while M42, M44 or M45 is set.
    /// </summary>
    private readonly Button _resetTank = new() { Text = "Xóa lỗi bồn / áp", Width = 190, Height = 30 };
    private readonly CheckBox _schedOn = new() { Text = "Bật hẹn giờ hằng ngày", AutoSize = true };
    private readonly NumericField _schedH = new() { Minimum = 0, Maximum = 23, Width = 55 };
    private readonly NumericField _schedM = new() { Minimum = 0, Maximum = 59, Width = 55 };
    private readonly Button _schedSave = new() { Text = "Ghi", Width = 70, Height = 30 };
    /// <summary>
    /// Shows the schedule the controller currently holds, separate from the editable hour and
    /// minute fields.
    /// </summary>
    private readonly Label _schedRead = new() { Dock = DockStyle.Top, Height = 24, ForeColor = Muted };
    /// <summary>
    /// Shown only while connected to the simulator. Its check boxes and slider drive the simulated
    /// inputs.
    /// </summary>
    private readonly GroupBox _simBox = new() { Text = "Mô phỏng (không có PLC thật)", Dock = DockStyle.Top, Height = 250, Visible = false };
    private readonly CheckBox _simStop = new() { Text = "Đang nhấn DỪNG (X0 nhả)", AutoSize = true };
    private readonly CheckBox _simPump = new() { Text = "Bơm quá tải (X5 nhả)", AutoSize = true };
    private readonly CheckBox _simLow = new() { Text = "Bồn cạn (phao thấp X2)", AutoSize = true };
    private readonly CheckBox _simFull = new() { Text = "Bồn đầy (phao cao X3 nhả)", AutoSize = true };
    private readonly CheckBox _simFast = new() { Text = "Tua nhanh ×60", AutoSize = true };
    /// <summary>
    /// The two bypass boxes mirror M60 and M61 on every render and write those bits when the
    /// operator changes them.
    /// </summary>
    private readonly CheckBox _bypassStop = new() { Text = "Bỏ qua nút DỪNG X0 · M60", AutoSize = true };
    private readonly CheckBox _bypassPump = new() { Text = "Bỏ qua nhiệt bơm X5 · M61", AutoSize = true };
    private readonly FlowLayoutPanel _bypassFlow = new() { Dock = DockStyle.Top, Height = 58, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    private readonly Label _bypassNote = new() { Dock = DockStyle.Top, Height = 36, ForeColor = Color.FromArgb(173, 53, 66), Font = new Font("Times New Roman", 9), Text = "Chỉ dùng khi chưa nối van, bơm, contactor. PLC mất điện tự tắt." };
    /// <summary>
    /// True while code, not the operator, changes a bypass box, so SetBypass ignores the resulting
    /// CheckedChanged event.
    /// </summary>
    private bool _bypassSync;
    private readonly Label _press = new() { Dock = DockStyle.Top, Height = 40, Font = new Font("Times New Roman", 20, FontStyle.Bold), Text = "— bar" };
    private readonly Label _pressState = new() { Dock = DockStyle.Top, Height = 40, ForeColor = Color.FromArgb(88, 107, 130) };
    private readonly CheckBox _protOn = new() { Text = "Bật bảo vệ bơm theo áp suất", AutoSize = true };
    private readonly ComboBox _range = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
    /// <summary>
    /// The thresholds are edited in bar with one decimal. SavePressure sends them as tenths, so 2.5
    /// bar is written as 25.
    /// </summary>
    private readonly NumericField _low = new() { DecimalPlaces = 1, Increment = 0.1M, Minimum = 0, Maximum = 25, Width = 62 };
    private readonly NumericField _high = new() { DecimalPlaces = 1, Increment = 0.1M, Minimum = 0, Maximum = 25, Width = 62 };
    /// <summary>
    /// The low-pressure delay in seconds goes to D352, and the settle time below goes to D350.
    /// </summary>
    private readonly NumericField _lowSec = new() { Minimum = 1, Maximum = 300, Width = 56 };
    private readonly NumericField _settle = new() { Minimum = 1, Maximum = 300, Width = 56 };
    private readonly Button _pressSave = new() { Text = "Ghi cài đặt áp", Width = 130, Height = 30 };
    /// <summary>
    /// Simulated pressure in tenths of a bar: 0..100 means 0..10 bar, and it is handed to the
    /// simulator as Pressure10.
    /// </summary>
    private readonly TrackBar _simPress = new() { Minimum = 0, Maximum = 100, TickFrequency = 10, Width = 200, Value = 30 };
    /// <summary>
    /// Each flag turns true once the first render has copied controller values into the editable
    /// fields. After that, later polls stop overwriting what the operator types.
    /// </summary>
    private bool _pressLoaded, _schedLoaded;

    // 16 khu
    private readonly ZoneTile[] _zones = new ZoneTile[16];
    private readonly Button _saveZones = new() { Text = "Ghi thời gian các khu", Width = 190, Height = 32 };
    private readonly Label _zonesNote = new() { AutoSize = true, ForeColor = Muted, Text = "≥ 30 s · 0 = bỏ qua · bật tay khi không chạy tự động", Padding = new Padding(8, 8, 0, 0) };
    private readonly FlowLayoutPanel _lamps = new() { Dock = DockStyle.Bottom, Height = 116, WrapContents = true };
    /// <summary>
    /// Parallel to LampDefs: label i shows entry i.
    /// </summary>
    private readonly Label[] _lampLabels = new Label[LampDefs.Length];
    private readonly ListBox _log = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };

    /// <summary>
    /// Output selects the Y array, otherwise the X array, and Index is the position within that
    /// array. Y names are octal, so Y20 is index 16 and Y24 is index 20, the last of the 21 Y bits
    /// polled.
    /// </summary>
    private static readonly (string Port, string What, bool Output, int Index)[] LampDefs =
    {
        ("X0", "DỪNG (NC)", false, 0), ("X1", "BẮT ĐẦU", false, 1), ("X2", "Phao thấp", false, 2), ("X3", "Phao cao (NC)", false, 3),
        ("X4", "Xóa lỗi", false, 4), ("X5", "Nhiệt bơm (NC)", false, 5),
        ("Y20", "Van 17 bồn", true, 16), ("Y21", "Đèn tưới", true, 17), ("Y22", "Lỗi cấp nước", true, 18), ("Y23", "Bơm tưới", true, 19), ("Y24", "Lỗi bơm", true, 20),
    };
    /// <summary>
    /// ScanPorts tries every baud here for every format. Formats also fills the format box, and
    /// OpenSerial treats anything other than 7E1 as 8N1.
    /// </summary>
    private static readonly int[] Bauds = { 9600, 19200, 38400 };
    private static readonly string[] Formats = { "8N1", "7E1" };

    /// <summary>
    /// The layout is built before LoadSettings so the combo boxes have items to select, and Lock
    /// then paints the disconnected state. Shown starts whichever automated runs were requested. A
    /// cycle test suppresses the startup scan; otherwise a scan starts only when no screenshot or
    /// self-test is requested and the saved mode is COM. Closing saves the toolbar and disconnects.
    /// </summary>
    public MainForm(string? screenshot = null, string? selftest = null, string? cycletest = null)
    {
        _shot = screenshot; _selftest = selftest; _cycle = cycletest;
        Text = "Tưới tự động Homestay — AllaLin";
        Font = new Font("Times New Roman", 11);
        BackColor = Page; ForeColor = Ink;
        MinimumSize = new Size(1100, 720); Size = new Size(1280, 860);
        StartPosition = FormStartPosition.CenterScreen;
        BuildLayout();
        LoadSettings();
        Lock(null, null);
        FormClosing += (_, _) => { SaveSettings(); Disconnect(); };
        if (_shot != null) Shown += async (_, _) => await TakeScreenshot();
        if (_selftest != null) Shown += async (_, _) => await SelfTest();
        if (_cycle != null) Shown += async (_, _) => await CycleTest();
        else if (_shot == null && _selftest == null && _cfg.Mode == "COM") Shown += async (_, _) => await ScanPorts();
    }

    // ------------------------------------------------------------------ giao diện
    private static Button Cmd(string text, Color color)
    {
        // Builds a full-width, flat, coloured command button.
        var b = new Button { Text = text, Height = 50, Dock = DockStyle.Top, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Times New Roman", 13, FontStyle.Bold), Margin = new Padding(0, 6, 0, 0) };
        // Turns the button grey while it is disabled and restores the given colour when it is
        // enabled again.
        b.EnabledChanged += (_, _) => b.BackColor = b.Enabled ? color : Color.FromArgb(201, 211, 222);
        return b;
    }

    /// <summary>
    /// Wraps controls in a white, bordered card with a bold title above them.
    /// </summary>
    private static Panel Card(string title, params Control[] body)
    {
        var p = new Panel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(14, 10, 14, 12), BackColor = Color.White, Margin = new Padding(0, 0, 0, 10) };
        p.Paint += (_, e) => { using var pen = new Pen(Line); e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); };
        // Top docking stacks the last added control highest. Adding the body in reverse and the
        // title last therefore puts the title on top and shows the body in argument order.
        foreach (var c in body.Reverse()) p.Controls.Add(c);
        p.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 26, ForeColor = Color.FromArgb(64, 88, 115), Font = new Font("Times New Roman", 10, FontStyle.Bold) });
        return p;
    }

    private static Control Spacer(int h) => new Panel { Dock = DockStyle.Top, Height = h };

    private void BuildLayout()
    {
        // dải kết nối ở trên cùng
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(10, 8, 10, 0), BackColor = Color.White, WrapContents = false };
        // Code elsewhere relies on this index order: 0 is serial, 1 is TCP and 2 is the simulator.
        _mode.Items.AddRange(new object[] { "COM", "TCP (WF485)", "Mô phỏng" });
        _baud.Items.AddRange(new object[] { "9600", "19200", "38400" });
        // Index 1 selects the computer-link device with a station number; index 0 selects the
        // programming-port device.
        _proto.Items.AddRange(new object[] { "Cổng lập trình", "Computer link" });
        _fmt.Items.AddRange(Formats.Select(f => (object)f).ToArray());
        LoadComPorts();
        // Refreshes the list every time the drop-down opens, so adapters plugged in after start-up
        // appear.
        _port.DropDown += (_, _) => LoadComPorts();
        _scan.Click += async (_, _) =>
        {
            // A click during a scan only cancels it; the running ScanPorts resets the button text
            // itself.
            if (_scanCts != null) { _scanCts.Cancel(); return; }
            // A scan always switches the mode to serial before it starts.
            _mode.SelectedIndex = 0;
            await ScanPorts();
        };
        Label L(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(6, 7, 0, 0) };
        top.Controls.AddRange(new Control[] { L("Kết nối"), _mode, L("Cổng"), _port, _baud, _fmt, _scan,
            L("IP"), _host, _tcpPort, _proto, L("Trạm"), _station, _connect, _link });
        _mode.SelectedIndexChanged += (_, _) => UpdateModeFields();
        // The same button connects when there is no device and disconnects when there is one.
        _connect.Click += async (_, _) => { if (_dev == null) await Connect(); else Disconnect(); };

        // cột trái
        var side = new Panel { Dock = DockStyle.Left, Width = 360, Padding = new Padding(12) };
        side.AutoScroll = true;

        var commands = new Panel { Dock = DockStyle.Top, Height = 172 };
        // Added as stop, next, start so that, with top docking, start appears first.
        commands.Controls.AddRange(new Control[] { _stop, _next, _start });

        var pumpRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 }; pumpRow.Controls.Add(_pump);
        var tankRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 }; tankRow.Controls.Add(_tank);
        var resetRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 }; resetRow.Controls.Add(_resetTank);

        Label L2(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        FlowLayoutPanel Row(Control[] ok) { var f = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32, WrapContents = false }; f.Controls.AddRange(ok); return f; }
        var schedOn = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 }; schedOn.Controls.Add(_schedOn);
        var schedW = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, WrapContents = false };
        schedW.Controls.AddRange(new Control[] { L2("Giờ"), _schedH, L2("Phút"), _schedM, _schedSave });

        var sim = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        sim.Controls.AddRange(new Control[] { _simStop, _simPump, _simLow, _simFull, _simFast, new Label { Text = "Áp suất khi bơm chạy (0–10 bar)", AutoSize = true }, _simPress });
        _simBox.Controls.Add(sim);
        side.Controls.Add(_simBox);

        // The side column stacks like a card body: the card added last sits at the top, so the
        // control card is highest and the simulator box is lowest.
        side.Controls.Add(Card("CHẾ ĐỘ THỬ (CHƯA ĐẤU DÂY)", _bypassFlow, _bypassNote));

        _range.Items.AddRange(new object[] { "0–10 bar", "0–25 bar" });
        side.Controls.Add(Card("ÁP SUẤT ĐƯỜNG ỐNG · BẢO VỆ BƠM",
            _press, _pressState, Row(new[] { _protOn }),
            Row(new Control[] { L2("Cảm biến"), _range }),
            Row(new Control[] { L2("Áp thấp <"), _low, L2("bar trong"), _lowSec, L2("s") }),
            Row(new Control[] { L2("Áp cao >"), _high, L2("bar · chờ ổn định"), _settle, L2("s") }),
            Row(new[] { _pressSave })));
        side.Controls.Add(Card("HẸN GIỜ", schedOn, schedW, _schedRead));
        side.Controls.Add(Card("BƠM TƯỚI · BỒN SINH HOẠT", pumpRow, tankRow, resetRow));
        side.Controls.Add(Card("ĐIỀU KHIỂN TƯỚI", _state, Spacer(4), _progress, Spacer(4), _hint, commands,
            new Label { Text = "DỪNG: tắt bơm ngay, 2 s sau đóng van. Mất điện có lại không tự chạy tiếp.", Dock = DockStyle.Top, Height = 40, ForeColor = Muted, Font = new Font("Times New Roman", 9) }));

        // màn hình giám sát
        var mon = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 12, 12, 12) };
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4, BackColor = Page };
        for (int i = 0; i < 4; i++) { grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25)); }
        for (int n = 0; n < 16; n++)
        {
            _zones[n] = new ZoneTile(n + 1) { Dock = DockStyle.Fill, Margin = new Padding(4) };
            var tile = _zones[n];
            // Each tile's manual switch writes M80 + zone − 1 directly, so zone 3 writes M82. It
            // goes through Run, so it is refused while data is stale.
            tile.ManualClicked += async on => await Run(
                $"{(on ? "Bật" : "Tắt")} tay khu {tile.Number} (M{80 + tile.Number - 1})",
                d => d.WriteBit("M", 80 + tile.Number - 1, on));
            // Tiles fill the 4×4 grid row by row: index n goes to column n % 4 and row n / 4, so
            // zone 6 (n = 5) lands at column 1, row 1.
            grid.Controls.Add(_zones[n], n % 4, n / 4);
        }
        var foot = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
        foot.Controls.AddRange(new Control[] { new Label { Text = "16 KHU TƯỚI", AutoSize = true, Font = new Font("Times New Roman", 11, FontStyle.Bold), Padding = new Padding(0, 8, 12, 0) }, _saveZones, _zonesNote });

        for (int i = 0; i < LampDefs.Length; i++) { _lampLabels[i] = new Label { AutoSize = false, Size = new Size(126, 50), TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(3), BackColor = OffBg, BorderStyle = BorderStyle.FixedSingle }; _lamps.Controls.Add(_lampLabels[i]); }

        var logPanel = new Panel { Dock = DockStyle.Bottom, Height = 130, BackColor = Color.White, Padding = new Padding(8) };
        logPanel.Controls.Add(_log);
        logPanel.Controls.Add(new Label { Text = "NHẬT KÝ", Dock = DockStyle.Top, Height = 22, Font = new Font("Times New Roman", 10, FontStyle.Bold), ForeColor = Muted });

        // The fill panel is added before the edge-docked panels. The footer, lamps and log claim
        // their space first, and the grid gets the rest; the form below follows the same order.
        mon.Controls.Add(grid);
        mon.Controls.Add(foot);
        mon.Controls.Add(_lamps);
        mon.Controls.Add(logPanel);

        Controls.Add(mon);
        Controls.Add(side);
        Controls.Add(top);

        // Next and stop are plain pulses. Start goes through StartCycle, which first checks that
        // at least one zone has a time.
        _start.Click += async (_, _) => await StartCycle();
        _next.Click += async (_, _) => await Pulse(12, "Chuyển khu");
        _stop.Click += async (_, _) => await Pulse(11, "Dừng tưới");
        _resetTank.Click += async (_, _) => await Pulse(13, "Xóa lỗi cấp nước / áp suất");
        _saveZones.Click += async (_, _) => await SaveZones();
        _schedSave.Click += async (_, _) => await SaveSchedule();
        // These handlers reach the device only while the simulator is connected. Connect copies
        // the current box states into a new simulator when it creates one.
        _simStop.CheckedChanged += (_, _) => { if (_sim != null) _sim.StopPressed = _simStop.Checked; };
        _simPump.CheckedChanged += (_, _) => { if (_sim != null) _sim.PumpFault = _simPump.Checked; };
        _simLow.CheckedChanged += (_, _) => { if (_sim != null) _sim.TankLow = _simLow.Checked; };
        _simFull.CheckedChanged += (_, _) => { if (_sim != null) _sim.TankFull = _simFull.Checked; };
        _simFast.CheckedChanged += (_, _) => { if (_sim != null) _sim.Speed = _simFast.Checked ? 60 : 1; };
        _simPress.ValueChanged += (_, _) => { if (_sim != null) _sim.Pressure10 = _simPress.Value; };
        _pressSave.Click += async (_, _) => await SavePressure();
        _bypassFlow.Controls.AddRange(new Control[] { _bypassStop, _bypassPump });
        // Both bypass boxes funnel into SetBypass with their own M bit number and description.
        _bypassStop.CheckedChanged += async (_, _) => await SetBypass(_bypassStop, 60, "nút DỪNG X0");
        _bypassPump.CheckedChanged += async (_, _) => await SetBypass(_bypassPump, 61, "rơ-le nhiệt bơm X5");
    }

    /// <summary>
    /// Restores the toolbar from _cfg. A saved value missing from a combo's items falls back to a
    /// default: the simulator for the mode, the first item for the others. Numbers are clamped into
    /// the fields' ranges before assignment.
    /// </summary>
    private void LoadSettings()
    {
        _mode.SelectedItem = _cfg.Mode;
        if (_mode.SelectedIndex < 0) _mode.SelectedIndex = 2;
        _port.Text = _cfg.ComPort;
        _baud.SelectedItem = _cfg.ComBaud.ToString();
        if (_baud.SelectedIndex < 0) _baud.SelectedIndex = 0;
        _fmt.SelectedItem = _cfg.ComFmt;
        if (_fmt.SelectedIndex < 0) _fmt.SelectedIndex = 0;
        _host.Text = _cfg.TcpHost;
        _tcpPort.Value = Math.Clamp(_cfg.TcpPort, 1, 65535);
        _proto.SelectedItem = _cfg.Proto;
        if (_proto.SelectedIndex < 0) _proto.SelectedIndex = 0;
        _station.Value = Math.Clamp(_cfg.Station, 0, 15);
        UpdateModeFields();
    }

    /// <summary>
    /// Copies the toolbar into _cfg and writes it out. Connect calls this first because it connects
    /// from _cfg.
    /// </summary>
    private void SaveSettings()
    {
        _cfg.Mode = _mode.Text;
        _cfg.ComPort = _port.Text.Trim();
        // The baud box is a fixed drop-down list that LoadSettings always gives a selection, so
        // its text parses as an integer.
        _cfg.ComBaud = int.Parse(_baud.Text);
        _cfg.ComFmt = _fmt.Text;
        _cfg.TcpHost = _host.Text.Trim();
        _cfg.TcpPort = (int)_tcpPort.Value;
        _cfg.Proto = _proto.Text;
        _cfg.Station = (int)_station.Value;
        _cfg.Save();
    }

    /// <summary>
    /// Enables link fields from three facts: the selected mode, whether a device is open and
    /// whether a scan is running.
    /// </summary>
    private void UpdateModeFields()
    {
        bool com = _mode.SelectedIndex == 0, tcp = _mode.SelectedIndex == 1, sim = _mode.SelectedIndex == 2;
        // Serial fields, mode, protocol and station stay locked while connected or while a scan
        // runs, so the scan's settings cannot change under it.
        _port.Enabled = _baud.Enabled = _fmt.Enabled = com && _dev == null && _scanCts == null;
        // Scan stays enabled during a scan so the same button can cancel it.
        _scan.Enabled = _dev == null;
        // Connect is blocked while scanning; the scan calls Connect itself once it finds the
        // controller.
        _connect.Enabled = _scanCts == null;
        // Host and port are not tied to _scanCts, so they stay editable during a serial scan.
        _host.Enabled = _tcpPort.Enabled = tcp && _dev == null;
        _proto.Enabled = _station.Enabled = !sim && _dev == null && _scanCts == null;
        _mode.Enabled = _dev == null && _scanCts == null;
    }

    // ------------------------------------------------------------------ kết nối
    private async Task Connect()
    {
        // Saves the toolbar first so _cfg holds exactly what is shown, then builds the device from
        // _cfg.
        SaveSettings();
        _connect.Enabled = false;
        try
        {
            IFxDevice dev;
            if (_mode.SelectedIndex == 2)
            {
                _sim = new SimFxDevice { StopPressed = _simStop.Checked, PumpFault = _simPump.Checked, TankLow = _simLow.Checked, TankFull = _simFull.Checked, Speed = _simFast.Checked ? 60 : 1, Pressure10 = _simPress.Value };
                dev = _sim;
            }
            else
            {
                bool link = _proto.SelectedIndex == 1;
                // TCP construction runs on the thread pool, keeping any blocking in its
                // constructor off the UI thread. The serial transport is opened directly on the UI
                // thread.
                ITransport t = _mode.SelectedIndex == 1 ? await Task.Run(() => (ITransport)new TcpTransport(_cfg.TcpHost, _cfg.TcpPort)) : OpenSerial(_cfg.ComPort, _cfg.ComBaud, _cfg.ComFmt);
                dev = link ? new FxComputerLink(t, _cfg.Station) : new FxProgPort(t);
            }
            // _dev is assigned only after the device is built, so an exception leaves the form
            // disconnected and the catch only logs.
            _dev = dev;
            _simBox.Visible = _sim != null;
            _connect.Text = "Ngắt"; _link.Text = dev.Link;
            Log("Kết nối: " + dev.Link);
            UpdateModeFields();
            // Pending tile edits lose their Dirty flag at each connect, so the save-zones button
            // stays disabled until the operator edits again.
            foreach (var z in _zones) z.Dirty = false;
            _pollCts = new CancellationTokenSource();
            // The poll loop runs unawaited and ends through the token stored in _pollCts.
            _ = PollLoop(_pollCts.Token);
        }
        catch (Exception ex)
        {
            Log("Không kết nối được: " + ex.Message);
            // Automated runs skip the dialog so they never wait for a click.
            if (_selftest == null && _cycle == null) MessageBox.Show(ex.Message, "Không kết nối được", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _connect.Enabled = true; }
    }

    private void Disconnect()
    {
        _pollCts?.Cancel();
        _pollCts = null;
        var dev = _dev;
        // Fields are cleared before disposal. New commands then fail at OnPlc, and Fresh becomes
        // false immediately.
        _dev = null; _sim = null; _snap = null;
        if (dev != null)
        {
            // Disposal waits for _io, so a read or write still running on the old device finishes
            // first. It runs in the background so the UI never waits for the link.
            _ = Task.Run(async () => { await _io.WaitAsync(); try { dev.Dispose(); } finally { _io.Release(); } });
            Log("Đã ngắt kết nối");
        }
        _connect.Text = "Kết nối"; _link.Text = "";
        _simBox.Visible = false;
        UpdateModeFields();
        Lock("CHƯA KẾT NỐI", "Chọn kiểu kết nối rồi bấm Kết nối");
    }

    // Tất cả lệnh vào PLC đi qua đây, từng lệnh một.
    private async Task<T> OnPlc<T>(Func<IFxDevice, T> work)
    {
        // The device is captured before waiting on _io, so a queued request still uses the device
        // that was current when it was issued. With none, it throws at once.
        var dev = _dev ?? throw new InvalidOperationException("Chưa kết nối");
        await _io.WaitAsync();
        // The blocking device call runs on the thread pool; the result resumes on the caller's
        // context.
        try { return await Task.Run(() => work(dev)); }
        finally { _io.Release(); }
    }

    /// <summary>
    /// Reads one snapshot every 500 ms until cancelled: X0..X5, 21 Y bits, M20..M95, D0..D13 and
    /// D300..D355, all in one locked request.
    /// </summary>
    private async Task PollLoop(CancellationToken ct)
    {
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var s = await OnPlc(d => new Snapshot(d.ReadBits("X", 0, 6), d.ReadBits("Y", 0, 21), d.ReadBits("M", 20, 76),
                    d.ReadWords("D", 0, 14), d.ReadWords("D", 300, 56), 0));
                // A cancel that arrives during the read discards the result, so an old
                // connection's snapshot is never rendered after Disconnect.
                if (ct.IsCancellationRequested) break;
                if (failures > 0) Log("Đọc lại được PLC");
                failures = 0;
                _snap = s; _lastGood = DateTime.Now;
                Render();
            }
            catch (Exception ex)
            {
                if (ct.IsCancellationRequested) break;
                // Only the first failure in a run of failures is logged, and the recovery message
                // appears once a read succeeds again.
                if (failures++ == 0) Log("Lỗi đọc PLC: " + ex.Message);
                // Dropping the snapshot makes Fresh false, so Run refuses commands until a good
                // read returns.
                _snap = null;
                Lock("KHÔNG CÓ DỮ LIỆU PLC", "Kiểm tra cáp, cổng, tốc độ và giao thức. " + ex.Message);
            }
            // Cancellation during the pause ends the loop without another read.
            try { await Task.Delay(500, ct); } catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>
    /// True only with a snapshot younger than 3 s; Run, SelfTest and CycleTest act only on fresh
    /// data.
    /// </summary>
    private bool Fresh => _snap != null && (DateTime.Now - _lastGood).TotalSeconds < 3;

    /// <summary>
    /// Every format other than 7E1 opens as 8N1; both use one stop bit.
    /// </summary>
    private static ITransport OpenSerial(string port, int baud, string fmt) => fmt == "7E1"
        ? new SerialTransport(port, baud, 7, Parity.Even, StopBits.One)
        : new SerialTransport(port, baud, 8, Parity.None, StopBits.One);

    /// <summary>
    /// Used by ScanPorts to build a throwaway device with the same protocol choice that Connect
    /// makes.
    /// </summary>
    private static IFxDevice MakeDevice(ITransport t, bool link, int station) => link ? new FxComputerLink(t, station) : new FxProgPort(t);

    private void LoadComPorts()
    {
        string current = _port.Text;
        _port.Items.Clear();
        // Sorting by length and then by name puts COM2 before COM10.
        _port.Items.AddRange(SerialPort.GetPortNames().OrderBy(p => p.Length).ThenBy(p => p).Cast<object>().ToArray());
        // A typed or saved port is kept even when it is no longer listed. Otherwise the first
        // listed port is preselected.
        if (current.Length > 0) _port.Text = current; else if (_port.Items.Count > 0) _port.SelectedIndex = 0;
    }

    /// <summary>Dò cổng thay HMI: thử lần lượt các cổng COM × tốc độ × khuôn khổ, đọc D8001+D320.
    /// Không chạm chương trình PLC (đọc thuần). Bấm lại nút để dừng.</summary>
    private async Task ScanPorts()
    {
        // Tries ports × formats × bauds until one answers, then fills the toolbar and connects.
        // Other toolbar fields are locked while it runs.
        LoadComPorts();
        // The currently shown port is tried first. OrderBy is stable, so the remaining ports keep
        // their length-then-name order.
        var ports = _port.Items.Cast<string>().OrderBy(p => p == _port.Text ? 0 : 1).ToArray();
        if (ports.Length == 0)
        {
            if (_selftest == null && _cycle == null) MessageBox.Show("Không thấy cổng COM nào. Kiểm tra cáp USB và driver (CH340/FTDI/Prolific).", "Dò cổng", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        bool link = _proto.SelectedIndex == 1;
        int station = (int)_station.Value;
        // A computer-link search starts with 7E1 by reversing Formats; a programming-port search
        // starts with 8N1.
        var fmts = link ? Formats.Reverse().ToArray() : Formats;
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;
        _scan.Text = "Dừng dò";
        UpdateModeFields();
        Found? found = null;
        var busy = new List<string>();
        Log($"Dò PLC ({_proto.Text}{(link ? $", trạm {station}" : "")}) trên {string.Join(", ", ports)}…");
        // The search runs on the thread pool and returns the first combination that answers, or
        // null when cancelled or exhausted.
        found = await Task.Run(() =>
        {
            foreach (var port in ports)
                foreach (var fmt in fmts)
                    foreach (var baud in Bauds)
                    {
                        if (ct.IsCancellationRequested) return null;
                        // Status updates are posted to the UI thread because this loop runs off
                        // it.
                        BeginInvoke(() => { _state.Text = "ĐANG DÒ CỔNG"; _hint.Text = $"Đang thử {port} {baud} {fmt}…"; });
                        try
                        {
                            // Each attempt opens and disposes its own device outside _io. The
                            // probe only reads: 8 X bits, then D8001 and D320.
                            using var dev = MakeDevice(OpenSerial(port, baud, fmt), link, station);
                            dev.ReadBits("X", 0, 8);
                            short id = dev.ReadWords("D", 8001, 1)[0];
                            short marker = dev.ReadWords("D", 320, 1)[0];
                            return new Found(port, baud, fmt, id, marker);
                        }
                        catch (UnauthorizedAccessException) { busy.Add(port); break; }
                        catch { }
                    }
            return null;
        });
        // Clearing _scanCts before UpdateModeFields re-enables the serial fields, mode, protocol,
        // station and the Connect button.
        _scanCts = null;
        _scan.Text = "Dò cổng";
        _link.Text = "";
        Lock("CHƯA KẾT NỐI", "Chọn kiểu kết nối rồi bấm Kết nối");
        UpdateModeFields();
        // A cancelled scan stops here without a message or a connect.
        if (ct.IsCancellationRequested) { Log("Đã dừng dò"); return; }
        if (found == null)
        {
            string msg = "Không tìm thấy PLC ở cổng / tốc độ nào.\n\n" + (!link
                ? "Kiểm tra: PLC có điện, cáp cắm đúng cổng lập trình (tròn 8 chân), đúng driver. Cổng lập trình đang cắm WF485 thì dùng kiểu TCP (WF485)."
                : $"Kiểm tra: PLC đã nạp tham số computer link (format 1, trạm {station}, sum check); dây A/B không đảo; đúng số trạm.");
            // Distinct is needed because the same port can be recorded once per format tried.
            if (busy.Count > 0) msg += "\n\nCổng đang bị chương trình khác mở (bỏ qua): " + string.Join(", ", busy.Distinct()) + "\n→ thoát Online/Monitor trong GX Developer hoặc HMI khác rồi dò lại.";
            Log("Dò: không tìm thấy PLC");
            if (_selftest == null && _cycle == null) MessageBox.Show(msg, "Dò cổng", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Splits D8001 into a series and a version: 24620 gives series 24 and version 620, logged
        // as V6.20.
        int series = found.D8001 / 1000, ver = found.D8001 % 1000;
        string seriesName = series == 24 ? "FX2N/FX3U/FX3UC" : $"mã {series}";
        Log($"Tìm thấy PLC: {found.Port} {found.Baud} {found.Fmt} — D8001 = {found.D8001} ({seriesName}, V{ver / 100}.{ver % 100:00})");
        // D320 is the marker the watering program is expected to hold; any other value only
        // produces a warning here.
        if (found.D320 != 2) Log("Cảnh báo: D320 ≠ 2 — PLC có thể chưa chạy bản chương trình tưới hiện tại (CyleLia_List.txt)");
        // The found combination is written into the toolbar so Connect, which saves the toolbar to
        // settings first, uses and persists it.
        if (!_port.Items.Contains(found.Port)) _port.Items.Add(found.Port);
        _port.Text = found.Port; _baud.SelectedItem = found.Baud.ToString(); _fmt.SelectedItem = found.Fmt;
        await Connect();
    }

    /// <summary>
    /// The serial parameters that answered, plus the two words read during the probe.
    /// </summary>
    private sealed record Found(string Port, int Baud, string Fmt, short D8001, short D320);

    // ------------------------------------------------------------------ hiển thị
    private void Lock(string? state = null, string? hint = null)
    {
        // Puts the screen in its no-data state: all command and setting buttons disabled, tiles
        // blanked and lamps OFF with a dash. Null arguments leave the state and hint text
        // unchanged.
        if (state != null) { _state.Text = state; _state.ForeColor = Ink; }
        if (hint != null) _hint.Text = hint;
        _progress.Value = 0;
        foreach (var b in new Control[] { _start, _next, _stop, _resetTank, _saveZones, _schedSave, _bypassStop, _bypassPump }) b.Enabled = false;
        foreach (var z in _zones) z.Show(null, null, false, false, false);
        foreach (var l in _lampLabels) l.BackColor = OffBg;
        for (int i = 0; i < LampDefs.Length; i++) _lampLabels[i].Text = $"{LampDefs[i].Port} · —\n{LampDefs[i].What}";
        _pump.Text = "Bơm: —"; _tank.Text = "Van 17: —";
    }

    /// <summary>
    /// Maps the current snapshot onto every display. It is called after each good poll and around
    /// each command, and it throws without a snapshot.
    /// </summary>
    private void Render()
    {
        // M20 marks a running cycle, M51 the stopping phase and M22 a zone closing. D0 is the
        // current zone and D1 the closing one.
        bool cycle = M(20), stopping = M(51), refilling = M(22);
        int current = _snap!.D[0], closing = _snap.D[1], sinceStart = _snap.D[12], sinceClosing = _snap.D[13];

        string state; string hint; var ink = Ink;
        // States are checked in priority order: stopping, running a zone, low pressure, high
        // pressure, pump overload (M52 off), stop button (M53 off), then idle. While running, the
        // remaining time is D12 − D13. With D12 = 120 and D13 = 45, 75 s of 120 remain, and no 30
        // s note is shown because D13 ≥ 30.
        if (stopping) { state = "ĐANG DỪNG"; hint = $"Đã tắt bơm, chờ 2 s rồi đóng van"; ink = Amber; }
        else if (cycle && current > 0) { state = $"ĐANG TƯỚI KHU {current}"; hint = $"Còn {ZoneTile.Hms(Math.Max(0, sinceStart - sinceClosing))} / {ZoneTile.Hms(sinceStart)}" + (sinceClosing < 30 ? $" · chuyển khu được sau {30 - sinceClosing} s" : "") + (refilling && closing > 0 ? $" · khu {closing} đang đóng dần" : ""); ink = Green; }
        else if (M(44)) { state = "LỖI ÁP THẤP"; hint = "Bơm chạy mà không lên áp (chạy khô, hở ống, hết nước). Kiểm tra rồi bấm Xóa lỗi"; ink = Red; }
        else if (M(45)) { state = "LỖI ÁP CAO"; hint = "Áp vượt ngưỡng (van kẹt đóng, tắc ống). Kiểm tra rồi bấm Xóa lỗi"; ink = Red; }
        else if (!M(52)) { state = "LỖI BƠM"; hint = "Rơ-le nhiệt bơm (X5) đang nhả: kiểm tra bơm, nhấn reset rơ-le nhiệt"; ink = Red; }
        else if (!M(53)) { state = "NÚT DỪNG ĐANG TÁC ĐỘNG"; hint = "X0 nhả: nhả nút DỪNG hoặc kiểm tra dây NC"; ink = Red; }
        else { state = "NGHỈ";
            // Idle total over D300..D315: a word at or below 0 counts as 0, and anything else
            // counts as at least 30. For example, [45, 10, 0, …] gives 45 + 30 + 0 = 75 s.
            int total = _snap.ConfigWords.Take(16).Sum(v => v <= 0 ? 0 : Math.Max((int)v, 30));
            // Counts zones switched on by hand, M80..M95.
            int manual = Enumerable.Range(1, 16).Count(z => M(80 + z - 1));
            hint = manual > 0 ? $"Đang bật tay {manual} khu" : "Sẵn sàng · tổng chu trình " + ZoneTile.Hms(total); }

        _state.Text = state; _state.ForeColor = ink; _hint.Text = hint;
        // Progress is D13 / D12 in tenths of a percent: D13 = 30 with D12 = 120 gives 250. The bar
        // is 0 when not running or when D12 is 0.
        _progress.Value = cycle && current > 0 && sinceStart > 0 ? Math.Clamp(sinceClosing * 1000 / sinceStart, 0, 1000) : 0;

        // Start needs an idle controller with both the stop circuit (M53) and the pump overload
        // (M52) healthy.
        _start.Enabled = !_busy && !cycle && M(53) && M(52);
        // Next is allowed only after 30 s in the current zone. The text below shows the countdown,
        // so D13 = 12 shows "(18 s)".
        _next.Enabled = !_busy && cycle && !stopping && sinceClosing >= 30;
        _next.Text = cycle && !stopping && sinceClosing < 30 ? $"⏭ CHUYỂN KHU ({30 - sinceClosing} s)" : "⏭ CHUYỂN KHU";
        _stop.Enabled = !_busy && cycle && !stopping;
        _resetTank.Enabled = !_busy && (M(42) || M(44) || M(45));
        // The bypass boxes are set under _bypassSync so that mirroring M60/M61 does not trigger a
        // write.
        _bypassSync = true; _bypassStop.Checked = M(60); _bypassPump.Checked = M(61); _bypassSync = false;
        _bypassStop.Enabled = _bypassPump.Enabled = !_busy;
        // Saving zone times is possible only while some tile has an unsaved edit.
        _saveZones.Enabled = !_busy && _zones.Any(z => z.Dirty);
        _schedSave.Enabled = !_busy;

        for (int z = 1; z <= 16; z++)
        {
            // Y0..Y15 are the 16 valves, so zone z reads Y[z − 1].
            bool open = _snap.Y[z - 1];
            // Y0..Y15 are the valves. An open valve that is not the current zone and not open by hand
            // is still closing after a zone change.
            string? water = !open || M(80 + z - 1) ? null : z == current && cycle ? "ĐANG TƯỚI" : "ĐANG ĐÓNG";
            // Each tile gets its seconds from D300 + z − 1, its water state and its manual bit.
            // Its manual switch is enabled only while idle and not busy.
            _zones[z - 1].Show(_snap.ConfigWords[z - 1], water, true, M(80 + z - 1), !_busy && !cycle);
        }

        // Y[19] is Y23, the pump; Y[16] is Y20, the tank valve; M42 is the tank fault.
        bool pump = _snap.Y[19], tank = _snap.Y[16], tankFail = M(42);
        _pump.Text = "Bơm tưới: " + (M(44) ? "LỖI ÁP THẤP (chạy khô)" : M(45) ? "LỖI ÁP CAO" : !M(52) ? "LỖI QUÁ TẢI" : pump ? "ĐANG CHẠY" : "DỪNG");
        _pump.ForeColor = !M(52) ? Red : pump ? Green : Ink;
        // X3 is a normally closed float, so OFF while the valve is shut means the tank is full.
        _tank.Text = "Van 17: " + (tankFail ? "LỖI — cấp quá 50 phút chưa đầy" : tank ? "ĐANG CẤP BỒN" : _snap.X[3] ? "ĐÓNG" : "ĐÓNG · bồn đầy");
        _tank.ForeColor = tankFail ? Red : tank ? Green : Ink;

        // Each lamp reads the X or Y bit named by its LampDefs entry.
        for (int i = 0; i < LampDefs.Length; i++)
        {
            var (port, what, output, idx) = LampDefs[i];
            bool on = output ? _snap.Y[idx] : _snap.X[idx];
            _lampLabels[i].Text = $"{port} · {(on ? "ON" : "OFF")}\n{what}";
            _lampLabels[i].BackColor = on ? OnBg : OffBg;
        }

        // áp suất
        int ReadConfigWord(int d) => _snap!.ConfigWords[d - 300];
        // D354 = 1 means protection is on. D341 is the pressure in tenths, so 37 shows as 3.7 bar.
        bool protect = ReadConfigWord(354) == 1;
        _press.Text = $"{ReadConfigWord(341) / 10.0:0.0} bar";
        _press.ForeColor = M(44) || M(45) ? Red : protect ? Green : Ink;
        _pressState.Text = M(44) ? "LỖI ÁP THẤP — đã dừng bơm" : M(45) ? "LỖI ÁP CAO — đã dừng bơm"
            : !protect ? "Bảo vệ TẮT (chưa lắp FX3U-4AD-ADP thì để tắt)" : $"Bảo vệ BẬT · thấp < {ReadConfigWord(351) / 10.0:0.0} bar / {ReadConfigWord(352)} s · cao > {ReadConfigWord(353) / 10.0:0.0} bar";
        _pressSave.Enabled = !_busy;
        // The editable pressure fields are filled from the controller only once per form, so
        // operator edits survive later polls.
        if (!_pressLoaded)
        {
            _protOn.Checked = protect;
            // A stored range of 250 or more selects the 0–25 bar sensor; anything lower selects
            // 0–10 bar.
            _range.SelectedIndex = ReadConfigWord(340) >= 250 ? 1 : 0;
            _low.Value = Math.Clamp(ReadConfigWord(351) / 10M, 0, 25);
            _high.Value = Math.Clamp(ReadConfigWord(353) / 10M, 0, 25);
            _lowSec.Value = Math.Clamp(ReadConfigWord(352), 1, 300);
            _settle.Value = Math.Clamp(ReadConfigWord(350), 1, 300);
            _pressLoaded = true;
        }

        // hẹn giờ
        int schedM = _snap.ConfigWords[30], schedH = _snap.ConfigWords[CycleZoneSeconds];
        // D332 = 1 means the daily schedule is enabled.
        bool schedOn = _snap.ConfigWords[32] == 1;
        _schedRead.Text = $"PLC: {(schedOn ? "BẬT" : "TẮT")} · {schedM:00}:{schedH:00}";
        if (!_schedLoaded) { _schedOn.Checked = schedOn; _schedH.Value = Math.Clamp(schedM, 0, 23); _schedM.Value = Math.Clamp(schedH, 0, 59); _schedLoaded = true; }
    }

    // ------------------------------------------------------------------ lệnh
    private async Task<bool> Run(string what, Func<IFxDevice, bool> work)
    {
        // Refuses to send when the snapshot is stale. Otherwise it sets _busy and renders at once
        // so the buttons grey out before the write. It returns the device's own result, or false
        // on an exception. The final render runs only with fresh data because Render needs a
        // snapshot.
        if (!Fresh) { Log(what + ": chưa có dữ liệu PLC mới, chưa gửi"); return false; }
        _busy = true; Render();
        try { bool ok = await OnPlc(work); Log(what + (ok ? ": đã gửi — xem trạng thái PLC để xác nhận" : ": PLC không nhận lệnh")); return ok; }
        catch (Exception ex) { Log(what + ": lỗi " + ex.Message); return false; }
        finally { _busy = false; if (Fresh) Render(); }
    }

    /// <summary>
    /// Only sets the M bit to 1; nothing in this form clears it.
    /// </summary>
    private Task<bool> Pulse(int m, string what) => Run(what, d => d.WriteBit("M", m, true));

    /// <summary>
    /// Start is sent only with a snapshot and at least one zone with a non-zero time.
    /// </summary>
    private async Task StartCycle()
    {
        if (_snap == null) return;
        // True when every tile is set to 0 seconds.
        bool any = _zones.All(z => z.Seconds == 0);
        if (any) { Log("Tất cả khu đang đặt 0: không có khu nào để tưới"); return; }
        await Pulse(10, "Bắt đầu tưới");
    }

    private async Task SaveZones()
    {
        // Only edited tiles are written. A time between 1 and 29 s blocks the whole save, while 0
        // and 30 or more pass, so 20 s on zone 4 is rejected.
        var changed = _zones.Where(z => z.Dirty).ToList();
        var tooSmall = changed.Where(z => z.Seconds is > 0 and < 30).Select(z => z.Number).ToList();
        if (tooSmall.Count > 0) { Log($"Khu {string.Join(", ", tooSmall)}: tối thiểu 30 s (hoặc 0 = bỏ qua), chưa ghi"); return; }
        // Zone n goes to D300 + n − 1. All stops at the first write the device refuses, so Dirty
        // clears only when every changed zone was written.
        if (await Run($"Ghi thời gian {changed.Count} khu", d => changed.All(z => d.WriteWord(300 + z.Number - 1, z.Seconds))))
            foreach (var z in changed) z.Dirty = false;
    }

    private async Task SaveSchedule()
    {
        int h = (int)_schedH.Value, m = (int)_schedM.Value, on = _schedOn.Checked ? 1 : 0;
        // Writes the hour to D330, the minute to D331 and the enable flag to D332, stopping at the
        // first refused write.
        await Run($"Hẹn giờ {(on == 1 ? "BẬT" : "TẮT")} {h:00}:{m:00}", d => d.WriteWord(330, h) && d.WriteWord(331, m) && d.WriteWord(332, on));
    }

    private async Task SetBypass(CheckBox box, int m, string what)
    {
        // Ignores changes made by code under _bypassSync, such as Render's mirroring or the revert
        // below.
        if (_bypassSync) return;
        bool on = box.Checked;
        // Only turning a bypass on asks for confirmation, and No is the default button. Declining
        // puts the box back without writing anything.
        if (on && MessageBox.Show($"Bỏ qua {what}?\n\nChỉ dùng khi chưa nối van, bơm và contactor. Khi đã đấu dây, bỏ qua bảo vệ có thể làm hỏng bơm hoặc không dừng được bằng nút.", "Chế độ thử", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            _bypassSync = true; box.Checked = false; _bypassSync = false; return;
        }
        // The written bit comes back on the next poll, and Render then mirrors it into the box.
        await Run($"{(on ? "Bật" : "Tắt")} bỏ qua {what} (M{m})", d => d.WriteBit("M", m, on));
    }

    private async Task SavePressure()
    {
        // Values are in tenths of a bar. A 0–10 bar sensor gives range 100; low 1.5 and high 8.0
        // become 15 and 80.
        int range = _range.SelectedIndex == 1 ? 250 : 100, low = (int)(_low.Value * 10), high = (int)(_high.Value * 10);
        if (high <= low) { Log("Ngưỡng áp cao phải lớn hơn ngưỡng áp thấp"); return; }
        // A high threshold of 12.0 with the 0–10 bar sensor is 120, which exceeds 100 and is
        // rejected.
        if (high > range) { Log("Ngưỡng áp cao vượt thang đo cảm biến"); return; }
        // Confirmation is asked only when protection is being enabled; declining sends nothing.
        if (_protOn.Checked && MessageBox.Show("Bật bảo vệ áp suất?\n\nChỉ bật khi đã lắp FX3U-4AD-ADP và cảm biến 4–20 mA vào kênh 1. Không có module, PLC đọc áp = 0 và sẽ dừng bơm.", "Bảo vệ bơm", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Writes D340, D351, D353, D352, D350 and D354 in that order. The enable flag goes last
        // and is skipped if any earlier write is refused.
        await Run("Ghi cài đặt áp (" + (_protOn.Checked ? "BẬT" : "TẮT") + " bảo vệ)", d =>
            d.WriteWord(340, range) && d.WriteWord(351, low) && d.WriteWord(353, high)
            && d.WriteWord(352, (int)_lowSec.Value) && d.WriteWord(350, (int)_settle.Value) && d.WriteWord(354, _protOn.Checked ? 1 : 0));
    }

    private void Log(string text)
    {
        // The newest line goes on top, and the list is trimmed to 300 entries.
        _log.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}  {text}");
        while (_log.Items.Count > 300) _log.Items.RemoveAt(_log.Items.Count - 1);
    }

    // ------------------------------------------------------------------ tự kiểm thử
    private async Task SelfTest()
    {
        // Automated controller check: it connects by scan or TCP, writes and restores D300, then
        // checks start locking and bypass. Next it runs start, an early and a late zone change,
        // and stop, then tests a manual zone. It records timings, saves a screenshot and report to
        // the _selftest directory, and closes.
        var report = new List<string>();
        void rep(string t) { report.Add(t); Log("[TEST] " + t); }
        bool restoreStop = false, restorePump = false;

        // Waits the given time and returns the snapshot only if it is fresh.
        async Task<Snapshot?> Settled(int ms = 2500)
        {
            await Task.Delay(ms);
            return Fresh ? _snap : null;
        }
        // Checks every 100 ms until the condition holds on fresh data or time runs out. On timeout
        // it returns the last fresh snapshot, so callers recheck the condition themselves.
        async Task<(Snapshot? s, double t)> Wait(Func<Snapshot, bool> ok, int maxMs)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < maxMs)
            {
                await Task.Delay(100);
                if (Fresh && ok(_snap!)) return (_snap, sw.Elapsed.TotalSeconds);
            }
            return (Fresh ? _snap : null, sw.Elapsed.TotalSeconds);
        }
        static string on(Snapshot s) => DevValves(s);

        try
        {
            // Serial scan with the programming-port protocol first; TCP is tried only if the scan
            // leaves no device.
            _mode.SelectedIndex = 0; _proto.SelectedIndex = 0;   // không hỏi: tự dò COM rồi thử TCP
            await ScanPorts();
            if (_dev != null) rep($"OK dò cổng + kết nối: {_cfg.ComPort} {_cfg.ComBaud} {_cfg.ComFmt}");
            else
            {
                rep("Dò COM không thấy PLC — thử TCP qua WF485");
                _mode.SelectedIndex = 1;
                await Connect();
                if (_dev == null) { rep("FAIL không kết nối được PLC (COM và WF485)"); return; }
                rep($"OK kết nối TCP WF485 {_cfg.TcpHost}:{_cfg.TcpPort}");
            }
            var s0 = await Settled();
            if (s0 == null) { rep("FAIL không đọc được trạng thái"); return; }
            rep("X: " + DescribeBits(s0.X, "X", i => i.ToString()));
            rep("Y: " + DescribeBits(s0.Y, "Y", i => Convert.ToString(i, 8)));
            rep($"D0={s0.D[0]} D300..D315=[{string.Join(",", s0.ConfigWords.Take(16))}] D320={s0.ConfigWords[20]} hẹn giờ=[{s0.ConfigWords[30]},{s0.ConfigWords[CycleZoneSeconds]},{s0.ConfigWords[32]}] M52={M(52)} M53={M(53)} M60={M(60)} M61={M(61)}");
            rep("Màn hình: \"" + _state.Text + "\" · " + _hint.Text);
            // Without the expected D320 marker the run stops before writing anything else.
            if (s0.ConfigWords[20] != 2) { rep("DỪNG: D320 ≠ 2 — PLC không chạy chương trình tưới (bản tính giây)"); return; }

            // Ghi / đọc lại D300 xong trả về giá trị cũ
            short old = s0.ConfigWords[0];
            // The probe value always differs from the current D300, so a matching read-back proves
            // the write.
            int probe = old == 420 ? 480 : 420;
            _zones[0].SetSeconds(probe);
            await SaveZones();
            var s1 = await Settled();
            rep(s1?.ConfigWords[0] == probe ? $"OK ghi D300 = {probe}, đọc lại khớp" : $"FAIL ghi D300 = {probe}, đọc {s1?.ConfigWords[0]}");
            // The restore value is clamped to 0..32767 before it goes back through the tile and
            // SaveZones.
            _zones[0].SetSeconds(Math.Clamp((int)old, 0, 32767));
            await SaveZones();
            var s2 = await Settled();
            rep(s2?.ConfigWords[0] == old ? $"OK trả lại D300 = {old}" : $"FAIL trả lại D300, đọc {s2?.ConfigWords[0]}");

            // Khóa nút Bắt đầu khi chưa có tín hiệu an toàn
            if (s2 != null && (!M(53) || !M(52)))
            {
                // Runs only when a safety signal is missing. It checks both that the UI keeps
                // start disabled and that the controller ignores M10.
                rep("Nút BẮT ĐẦU: " + (_start.Enabled ? "MỞ (sai)" : "KHÓA (đúng)") + " vì DỪNG/nhiệt bơm chưa có tín hiệu");
                await Pulse(10, "Kiểm thử khóa: gửi M10");
                var sLock = await Settled(1500);
                rep(sLock != null && !M(20) ? "OK PLC chặn chạy khi X0/X5 chưa có tín hiệu" : "FAIL PLC chạy dù X0/X5 OFF");
            }
            // Remembers which bypass bits were off so the cleanup turns only those back off.
            restoreStop = !M(60); restorePump = !M(61);
            await Run("Kiểm thử: bật M60/M61", d => d.WriteBit("M", 60, true) && d.WriteBit("M", 61, true));
            var sBypass = await Settled(1500);
            rep(sBypass != null && M(53) && M(52) ? "OK M60/M61 bật: M53, M52 ON" : "FAIL M60/M61 không có tác dụng (PLC chưa có bản chương trình mới?)");

            // Chuỗi chạy: mở van, bật bơm, chuyển khu, dừng
            await Pulse(10, "Kiểm thử: BẮT ĐẦU");
            // The cycle must be running with valve 1 open within 4 s of the start pulse.
            var (s3, t1) = await Wait(s => M(20) && s.Y[0], 4000);
            rep(s3 != null && M(20) && s3.Y[0] ? $"OK chạy: khu {s3.D[0]}, van mở: {DevValves(s3)} (sau {t1:0.0} s)" : "FAIL không chạy (van: " + (s3 == null ? "?" : on(s3)) + ")");
            var (s4, t2) = await Wait(s => s.Y[19], 5000);
            rep(s4 != null && s4.Y[19] ? $"OK bơm Y23 chạy (thêm {t2:0.0} s sau khi thấy van mở; PLC trễ 2 s)" : "FAIL bơm Y23 chưa chạy");
            // Sends next before 30 s, allows up to 2.5 s for valve 2, then takes the next fresh
            // snapshot. Passing needs zone 2 still closed and zone 1 still open.
            await Pulse(12, "Kiểm thử: CHUYỂN KHU trước 30 s (phải bị khóa)");
            await Wait(s => s.Y[1], 2500);
            var early = (await Wait(_ => true, 3000)).s;
            rep(early == null ? "FAIL không đọc được PLC sau lệnh chuyển khu"
                : early.Y[1] || !early.Y[0] ? $"FAIL chuyển khu trước 30 s (van: {DevValves(early)}, D13 = {early.D[13]})"
                : $"OK khóa 30 s: CHUYỂN KHU lúc {early.D[13]} s bị PLC bỏ qua");
            // Waits up to 40 s for D13 to reach 30 before the allowed zone change.
            await Wait(s => s.D[13] >= 30, 40000);
            await Pulse(12, "Kiểm thử: CHUYỂN KHU sau 30 s");
            var (s5, _) = await Wait(s => s.Y[0] && s.Y[1], 4000);
            rep(s5 != null && s5.Y[0] && s5.Y[1] ? $"OK chuyển khu: chồng van {DevValves(s5)}, bơm {(s5.Y[19] ? "vẫn chạy" : "TẮT (sai)")}" : "FAIL chuyển khu, van: " + (s5 == null ? "?" : DevValves(s5)));
            // After the change, zone 1 must close within 9 s while zone 2 stays open.
            var (s6, t3) = await Wait(s => !s.Y[0] && s.Y[1], 9000);
            rep(s6 != null && !s6.Y[0] && s6.Y[1] ? $"OK khu 1 đóng sau {t3:0.0} s (PLC chồng 5 s), còn {DevValves(s6)}" : "FAIL sau 9 s, van: " + (s6 == null ? "?" : DevValves(s6)));
            await Pulse(11, "Kiểm thử: DỪNG");
            var (s7, t4) = await Wait(s => !s.Y[19], 3000);
            // Records whether zone 2 was still open when the pump stopped; either result counts as
            // a pass.
            bool valve2open = s7 != null && s7.Y[1];
            rep(s7 != null && !s7.Y[19] ? $"OK DỪNG: bơm tắt sau {t4:0.0} s, van khu 2 lúc đó {(valve2open ? "còn mở (đúng)" : "đã đóng")}" : "FAIL bơm chưa tắt");
            // "không" from DevValves means no valve is open.
            var (s8, t5) = await Wait(s => !M(20) && DevValves(s) == "không", 5000);
            rep(s8 != null && !M(20) && DevValves(s8) == "không" ? $"OK đóng hết van, M20 OFF (thêm {t5:0.0} s; PLC trễ 2 s)" : "FAIL chưa đóng hết van");

            // BẬT / TẮT TAY khu 3 — đúng thao tác nút bấm HMI
            await Run("Kiểm thử: BẬT TAY khu 3", d => d.WriteBit("M", 82, true));
            // Turning on M82 by hand must open valve 3 and then start the pump; turning it off
            // must close both.
            var m1 = (await Wait(s => s.Y[2], 3000)).s;
            rep(m1 != null && m1.Y[2] ? "OK bật tay khu 3: van mở (" + DevValves(m1) + ")" : "FAIL bật tay khu 3 không mở van");
            var (m2, t6) = await Wait(s => s.Y[19], 5000);
            rep(m2 != null && m2.Y[19] ? $"OK bơm chạy theo van tay (sau {t6:0.0} s)" : "FAIL bơm không chạy theo van tay");
            await Run("Kiểm thử: TẮT TAY khu 3", d => d.WriteBit("M", 82, false));
            var m3 = (await Wait(s => !s.Y[2] && !s.Y[19], 3000)).s;
            rep(m3 != null && !m3.Y[2] && !m3.Y[19] ? "OK tắt tay: đóng van, tắt bơm" : "FAIL tắt tay");
        }
        catch (Exception ex) { rep("FAIL lỗi: " + ex.Message); }
        finally
        {
            try
            {
                // Writes back only the bypass bits that were off before the test; each `!restore…
                // ||` skips the other one.
                if (_dev != null && (restoreStop || restorePump)) { rep(await OnPlc(d =>
                    (!restoreStop || d.WriteBit("M", 60, false)) && (!restorePump || d.WriteBit("M", 61, false))) ? "Đã tắt lại M60/M61 như trước khi thử" : "FAIL không tắt lại được M60/M61"); await Task.Delay(1500); }
                // The report is written even after a failure; an error while saving sets the exit
                // code to 1.
                Directory.CreateDirectory(_selftest!);
                using var bmp = new Bitmap(Width, Height);
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                bmp.Save(Path.Combine(_selftest!, "selftest.png"));
                File.WriteAllLines(Path.Combine(_selftest!, "selftest.txt"), report);
            }
            catch (Exception ex) { Console.Error.WriteLine("Kiểm thử: " + ex.Message); Environment.ExitCode = 1; }
            Close();
        }
    }

    /// <summary>Chạy trọn chu trình 16 khu trên PLC, chuyển khu sau mỗi 31 s, ghi kết quả và ảnh màn hình.</summary>
    private async Task CycleTest()
    {
        // Runs a whole 16-zone cycle with both bypass bits on, changing zone 31 s after each valve
        // opens. A background watcher samples valve and pump state. The report, a screenshot and a
        // pass or fail count go to the _cycle directory before the form closes.
        var report = new List<string>();
        // Filled by the watcher task: the most valves seen open at once, and the samples where the
        // pump was off mid-cycle.
        int maxOpen = 0, pumpOffDuringRun = 0;
        bool started = false;
        using var watch = new CancellationTokenSource();
        void rec(string t) { report.Add(t); Log("[CHU TRÌNH] " + t); }
        async Task<(Snapshot? s, double t)> Wait(Func<Snapshot, bool> ok, int maxMs)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < maxMs)
            {
                await Task.Delay(100);
                if (Fresh && ok(_snap!)) return (_snap, sw.Elapsed.TotalSeconds);
            }
            return (Fresh ? _snap : null, sw.Elapsed.TotalSeconds);
        }
        bool restoreStop = false, restorePump = false;
        int fails = 0;
        try
        {
            _mode.SelectedIndex = 0; _proto.SelectedIndex = 0;   // dò COM trước, tự thử TCP nếu không thấy
            await ScanPorts();
            if (_dev == null) { _mode.SelectedIndex = 1; await Connect(); }
            if (_dev == null) { rec("FAIL không kết nối được PLC"); return; }
            var marker = (await Wait(_ => true, 3000)).s;
            if (marker == null || marker.ConfigWords[20] != 2) { rec("FAIL PLC không chạy chương trình tưới"); return; }
            rec("Kết nối: " + _dev.Link);
            restoreStop = !M(60); restorePump = !M(61);
            await Run("Chu trình: bật M60/M61", d => d.WriteBit("M", 60, true) && d.WriteBit("M", 61, true));
            await Wait(s => M(53) && M(52), 3000);
            started = false;
            // Samples every 150 ms until cancelled in the finally block.
            _ = Task.Run(async () =>
            {
                while (!watch.IsCancellationRequested)
                {
                    await Task.Delay(150);
                    if (_snap is { } s && Fresh)
                    {
                        int open = Enumerable.Range(0, 16).Count(i => s.Y[i]);
                        maxOpen = Math.Max(maxOpen, open);
                        // Counts a pump-off sample only after the first zone has opened. The
                        // sample must show a valve open, M51 (index 31) off, D0 above 1 and Y23
                        // off.
                        if (started && open > 0 && !s.M[CycleZoneSeconds] && s.D[0] > 1 && !s.Y[19]) pumpOffDuringRun++;
                    }
                }
            });
            await Pulse(10, "Chu trình: BẮT ĐẦU");
            const double cycle = 31;
            var sw = Stopwatch.StartNew();
            for (int z = 1; z <= 16; z++)
            {
                // Each zone must show both its own valve open and D0 equal to its number within 5
                // s. Otherwise the loop stops and counts one failure.
                var (s, _) = await Wait(s => s.Y[z - 1] && s.D[0] == z, 5000);
                if (s == null || !s.Y[z - 1]) { rec($"FAIL khu {z}: van Y{Convert.ToString(z - 1, 8)} không mở (van: {(s == null ? "?" : DevValves(s))})"); fails++; break; }
                started = true;
                double opened = sw.Elapsed.TotalSeconds;
                string measured = "";
                if (z > 1)
                {
                    // From zone 2 onward, the previous valve must close within 9 s after the new
                    // one opens.
                    var (done, t) = await Wait(s => !s.Y[z - 2], 9000);
                    measured = done is { Y: var y } && !y[z - 2] ? $" · khu {z - 1} đóng sau {t:0.0} s" : $" · FAIL khu {z - 1} không đóng";
                    if (measured.Contains("FAIL")) fails++;
                }
                var snap = _snap!;
                rec($"Khu {z,2} mở lúc {opened,5:0.0} s" + measured + $" · bơm {(snap.Y[19] ? "chạy" : "tắt")}");
                // Aims each change at 31 s after the valve opened. If the valve opened at 40.2 s
                // and the clock now reads 45.0 s, it waits 26.2 s; if already past, it pulses at
                // once.
                double wait = opened + cycle - sw.Elapsed.TotalSeconds;
                if (wait > 0) await Task.Delay(TimeSpan.FromSeconds(wait));
                await Pulse(12, $"Chu trình: CHUYỂN KHU sau khu {z}");
            }
            // After zone 16, the cycle must end by itself with M20 off and every valve closed
            // within 8 s.
            var (done8, closeT) = await Wait(s => !M(20) && DevValves(s) == "không", 8000);
            rec(done8 is { } f && !M(20) && DevValves(f) == "không" ? $"OK hết khu 16: dừng mềm, đóng hết van sau {closeT:0.0} s · tổng {sw.Elapsed.TotalSeconds:0} s"
                : "FAIL kết thúc chu trình (van: " + (done8 == null ? "?" : DevValves(done8)) + ")");
            if (done8 == null || M(20)) fails++;
            // More than two valves open at once counts as a failure, as does any recorded pump-off
            // sample; together they add one failure.
            rec(maxOpen > 2 ? $"FAIL có lúc {maxOpen} van mở" : $"OK tối đa {maxOpen} van mở cùng lúc");
            rec(pumpOffDuringRun == 0 ? "OK bơm chạy liên tục suốt chu trình" : $"FAIL bơm tắt {pumpOffDuringRun} lần giữa chu trình");
            if (maxOpen > 2 || pumpOffDuringRun > 0) fails++;
            rec(fails == 0 ? "KẾT QUẢ: ĐẠT" : $"KẾT QUẢ: {fails} lỗi");
        }
        catch (Exception ex) { rec("FAIL lỗi: " + ex.Message); }
        finally
        {
            // Stops the watcher before cleanup writes.
            watch.Cancel();
            try
            {
                // Stops a cycle left running by a failed or interrupted run.
                if (_dev != null && M(20)) await Pulse(11, "Chu trình: DỪNG (dọn)");
                if (_dev != null && (restoreStop || restorePump))
                {
                    // The bypass bits are restored only after 2.5 s, giving the stop time to take
                    // effect before protection returns.
                    await Task.Delay(2500);
                    rec(await OnPlc(d => (!restoreStop || d.WriteBit("M", 60, false)) && (!restorePump || d.WriteBit("M", 61, false)))
                        ? "Đã tắt lại M60/M61" : "FAIL không tắt lại được M60/M61");
                    await Task.Delay(1500);
                }
                Directory.CreateDirectory(_cycle!);
                using var bmp = new Bitmap(Width, Height);
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                bmp.Save(Path.Combine(_cycle!, "cycletest.png"));
                File.WriteAllLines(Path.Combine(_cycle!, "cycletest.txt"), report);
            }
            catch (Exception ex) { Console.Error.WriteLine("Chu trình: " + ex.Message); Environment.ExitCode = 1; }
            Close();
        }
    }

    /// <summary>Chụp ảnh giao diện: giả lập, đang tưới khu 1.</summary>
    private async Task TakeScreenshot()
    {
        // Connects to the simulator at ×60 speed and starts a cycle. After about 13 s, a zone is
        // shown mid-run when the form is captured to the given file.
        _mode.SelectedIndex = 2; _simFast.Checked = true;
        await Connect();
        await Task.Delay(1500);
        await Pulse(10, "Bắt đầu tưới");
        await Task.Delay(13000);
        using var bmp = new Bitmap(Width, Height);
        DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
        bmp.Save(_shot!);
        Close();
    }

    /// <summary>
    /// Formats bits as name=value pairs, for example "X0=1 X1=0". The namer turns an index into its
    /// address text, such as octal for Y.
    /// </summary>
    internal static string DescribeBits(bool[] a, string p, Func<int, string> n) => string.Join(" ", a.Select((v, i) => $"{p}{n(i)}={(v ? 1 : 0)}"));
    /// <summary>
    /// Lists open valve zones as "1+2", or "không" when none are open; the tests compare against
    /// that exact word.
    /// </summary>
    private static string DevValves(Snapshot s)
    {
        var open = Enumerable.Range(1, 16).Where(z => s.Y[z - 1]).ToList();
        return open.Count == 0 ? "không" : string.Join("+", open);
    }

    // ------------------------------------------------------------------ dữ liệu
    private sealed record Snapshot(bool[] X, bool[] Y, bool[] M, short[] D, short[] ConfigWords, short Spare);
}
