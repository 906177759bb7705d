/*
 * Operator screen for a reversing star-delta starter run by a PLC. The top strip chooses
 * simulation, serial or TCP transport and the programming-port or computer-link protocol. Connect
 * reads D8001 once and starts PollLoop. Every 500 ms PollLoop reads inputs, outputs, M bits,
 * timers and the star-time register into a Snapshot, then calls Render; a failed read calls Lock
 * instead. Commands go through Run, which sends nothing unless the snapshot is under 3 s old. All
 * device calls, including the Dispose in Disconnect, pass one at a time through the _io semaphore.
 */
using System.IO.Ports;
using PlcRs485;

namespace SaoTamGiacHmi;

/// <summary>Màn hình vận hành khởi động sao - tam giác đảo chiều. PLC chạy logic; PC chỉ hiển thị và gửi xung lệnh.</summary>
public class MainForm : Form
{
    private static readonly Color Ink = Color.FromArgb(24, 45, 73), Muted = Color.FromArgb(88, 107, 130),
        Green = Color.FromArgb(19, 122, 89), Red = Color.FromArgb(173, 53, 66), Blue = Color.FromArgb(36, 100, 165);

    /// <summary>Mỗi lúc chỉ một yêu cầu trên đường truyền: đọc định kỳ, lệnh và Dispose đều qua cửa này.</summary>
    private readonly SemaphoreSlim _io = new(1, 1);
    /// <summary>
    /// Connect sets this before its first read and Disconnect clears it first. Null means
    /// disconnected: UpdateModeFields then unlocks the connection fields, and OnPlc throws
    /// InvalidOperationException.
    /// </summary>
    private IFxDevice? _dev;
    /// <summary>
    /// Set only in simulation mode. The simulator buttons and check boxes act on it, and _simBox is
    /// visible only while it is set.
    /// </summary>
    private SimTransport? _sim;
    /// <summary>
    /// Disconnect cancels this, so the running PollLoop leaves its loop at its next check or during
    /// its 500 ms pause.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Latest poll result. A failed read or Disconnect sets it to null, which makes Fresh false and
    /// so blocks every command.
    /// </summary>
    private Snapshot? _snap;
    /// <summary>
    /// Time of the last good poll. Through Fresh, a snapshot older than 3 s counts as stale even
    /// while _snap is still set.
    /// </summary>
    private DateTime _lastGood = DateTime.MinValue;
    /// <summary>
    /// _busy keeps the commands disabled while Run waits for the PLC. _bypassSync stops SetTestBit
    /// from writing back while Render copies PLC bits into the check boxes. _starLoaded lets the
    /// star-time box take the PLC value only once per connection.
    /// </summary>
    private bool _busy, _bypassSync, _starLoaded;

    // dải kết nối
    private readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    private readonly ComboBox _port = new() { Width = 90 };
    private readonly ComboBox _baud = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly ComboBox _fmt = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60 };
    private readonly TextBox _host = new() { Width = 120, Text = "127.0.0.1" };
    private readonly NumericField _tcpPort = new() { Minimum = 1, Maximum = 65535, Value = 8899, Width = 70 };
    private readonly ComboBox _proto = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    /// <summary>
    /// The station goes to SimTransport and FxComputerLink; the programming-port protocol is built
    /// without it.
    /// </summary>
    private readonly NumericField _station = new() { Minimum = 0, Maximum = 15, Width = 50 };
    private readonly Button _connect = new() { Text = "Kết nối", Width = 100, Height = 30 };
    private readonly Label _link = new() { AutoSize = true, ForeColor = Muted, Padding = new Padding(8, 0, 0, 0) };

    // lệnh và trạng thái
    private readonly Button _mainOn = Cmd("K-MAIN BẬT", Blue), _mainOff = Cmd("K-MAIN TẮT", Muted),
        _fwd = Cmd("▶ CHẠY THUẬN", Green), _rev = Cmd("◀ CHẠY NGHỊCH", Green), _stop = Cmd("■ DỪNG", Red);
    private readonly CheckBox _forceStop = new() { Text = "Bỏ qua nút dừng X0 · M20", AutoSize = true };
    private readonly CheckBox _forceOl = new() { Text = "Bỏ qua quá tải X3 · M23", AutoSize = true };
    private readonly CheckBox _tripOl = new() { Text = "Thử cắt quá tải · M24", AutoSize = true };
    /// <summary>
    /// Holds seconds with one decimal, while the save handler writes tenths. The maximum 3276.7 s
    /// becomes 32767, the largest value a short register holds.
    /// </summary>
    private readonly NumericField _starSec = new() { DecimalPlaces = 1, Increment = 0.1M, Minimum = 0.1M, Maximum = 3276.7M, Value = 5, Width = 70 };
    private readonly Button _starSave = new() { Text = "Ghi", Width = 60, Height = 28 };
    private readonly Label _starRead = new() { AutoSize = true, ForeColor = Muted, Padding = new Padding(0, 6, 0, 0) };
    private readonly Label _status = new() { AutoSize = false, Width = 300, Height = 118, Text = "CHƯA KẾT NỐI" };
    private readonly CheckBox _detail = new() { Text = "Sơ đồ chi tiết 3 pha", AutoSize = true };
    private readonly GroupBox _simBox = new() { Text = "Mô phỏng (không có PLC thật)", Width = 290, Height = 150, Visible = false };
    private readonly Button _simFwd = new() { Text = "Nhấn nút thuận X1", Width = 135, Height = 28 };
    private readonly Button _simRev = new() { Text = "Nhấn nút nghịch X2", Width = 135, Height = 28 };
    private readonly CheckBox _simStop = new() { Text = "Giữ nút dừng khẩn (X0 nhả)", AutoSize = true };
    private readonly CheckBox _simOl = new() { Text = "Động cơ quá tải (X3 nhả)", AutoSize = true };
    private readonly PowerDiagram _diagram = new() { Dock = DockStyle.Fill };
    private readonly ListBox _log = new() { Dock = DockStyle.Bottom, Height = 80, IntegralHeight = false };

    /// <summary>Mọi nút và ô ghi xuống PLC: chỉ bật khi có dữ liệu mới.</summary>
    private Control[] Commands => new Control[] { _mainOn, _mainOff, _fwd, _rev, _stop, _forceStop, _forceOl, _tripOl, _starSave };

    /// <summary>
    /// Lock leaves every command disabled until the first good poll. Closing the form disconnects,
    /// which stops the poll loop and disposes the device.
    /// </summary>
    public MainForm()
    {
        Text = "Khởi động sao - tam giác đảo chiều";
        Font = new Font("Times New Roman", 11);
        ForeColor = Ink; Size = new Size(1100, 860); StartPosition = FormStartPosition.CenterScreen;
        BuildLayout();
        Lock("CHƯA KẾT NỐI");
        FormClosing += (_, _) => Disconnect();
    }

    private static Button Cmd(string text, Color color)
    {
        var b = new Button { Text = text, Width = 290, Height = 36, BackColor = color, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Times New Roman", 12, FontStyle.Bold) };
        // A disabled button turns grey, so the enabling done by Lock and Render shows on the
        // button face.
        b.EnabledChanged += (_, _) => b.BackColor = b.Enabled ? color : Color.FromArgb(201, 211, 222);
        return b;
    }

    private void BuildLayout()
    {
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(8, 6, 8, 0), BackColor = Color.White };
        _mode.Items.AddRange(new object[] { "Mô phỏng", "COM", "TCP" });
        _baud.Items.AddRange(new object[] { "9600", "19200", "38400" });
        _fmt.Items.AddRange(new object[] { "8N1", "7E1" });
        _proto.Items.AddRange(new object[] { "Cổng lập trình", "Computer link" });
        // Only ports present at start-up are listed. The combo is editable, so a port name can
        // also be typed; Connect trims it.
        _port.Items.AddRange(SerialPort.GetPortNames().Cast<object>().ToArray());
        if (_port.Items.Count > 0) _port.SelectedIndex = 0;
        // Index 0 in every list means simulation mode, 9600 baud, 8N1 and the programming-port
        // protocol.
        _mode.SelectedIndex = _baud.SelectedIndex = _fmt.SelectedIndex = _proto.SelectedIndex = 0;
        Label L(string t) => new() { Text = t, AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
        top.Controls.AddRange(new Control[] { L("Kết nối"), _mode, L("Cổng"), _port, _baud, _fmt, L("IP"), _host, _tcpPort, _proto, L("Trạm"), _station, _connect, _link });
        _mode.SelectedIndexChanged += (_, _) => UpdateModeFields();
        // One button both connects and disconnects, depending on whether a device is open. Connect
        // disables it while it runs, so a second click cannot start a second connection.
        _connect.Click += async (_, _) => { if (_dev == null) await Connect(); else Disconnect(); };

        var side = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 330, Padding = new Padding(10), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        var star = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        star.Controls.AddRange(new Control[] { new Label { Text = "Thời gian sao (s)", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _starSec, _starSave });
        var sim = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        sim.Controls.AddRange(new Control[] { _simFwd, _simRev, _simStop, _simOl });
        _simBox.Controls.Add(sim);
        side.Controls.AddRange(new Control[] { _mainOn, _mainOff, _fwd, _rev, _stop, _forceStop, _forceOl, _tripOl, star, _starRead, _status, _detail, _simBox });

        // Docked controls are laid out from the last one added. So top takes its edge first, then
        // the log, then side, and the diagram fills what remains.
        Controls.Add(_diagram);
        Controls.Add(side);
        Controls.Add(_log);
        Controls.Add(top);

        // Every command goes through Run, so a click while the data is stale is only logged and
        // nothing is written.
        _mainOn.Click += async (_, _) => await Pulse(StdAddr.CmdMainOn, "K-MAIN bật");
        _mainOff.Click += async (_, _) => await Pulse(StdAddr.CmdMainOff, "K-MAIN tắt");
        _fwd.Click += async (_, _) => await Pulse(StdAddr.CmdFwd, "Chạy thuận");
        _rev.Click += async (_, _) => await Pulse(StdAddr.CmdRev, "Chạy nghịch");
        _stop.Click += async (_, _) => await Pulse(StdAddr.CmdStop, "Dừng");
        // Render đặt các ô này theo PLC dưới _bypassSync nên không ghi ngược lại.
        _forceStop.CheckedChanged += async (_, _) => await SetTestBit(_forceStop, StdAddr.ForceStop);
        _forceOl.CheckedChanged += async (_, _) => await SetTestBit(_forceOl, StdAddr.ForceOl);
        _tripOl.CheckedChanged += async (_, _) => await SetTestBit(_tripOl, StdAddr.TripOl);
        _starSave.Click += async (_, _) =>
        {
            // Converts seconds to the tenths the register holds: 5.0 s is written as 50.
            int v = (int)Math.Round(_starSec.Value * 10);
            await Run($"Ghi thời gian sao D{StdAddr.StarTimeReg} = {v} ({v / 10.0:0.0} s)", d => d.WriteWord(StdAddr.StarTimeReg, v));
        };
        _detail.CheckedChanged += (_, _) => _diagram.Detailed = _detail.Checked;
        // The simulator inputs act directly on SimTransport without passing through _io or Run, so
        // they work even when the data is stale.
        _simFwd.Click += (_, _) => _sim?.PressButton(1);
        _simRev.Click += (_, _) => _sim?.PressButton(2);
        // These do nothing while no simulator exists. Connect copies the current check states into
        // each new simulator.
        _simStop.CheckedChanged += (_, _) => { if (_sim != null) _sim.StopHeld = _simStop.Checked; };
        _simOl.CheckedChanged += (_, _) => { if (_sim != null) _sim.Overload = _simOl.Checked; };
        // Sets the field states for the default simulation mode before any connection.
        UpdateModeFields();
    }

    private void UpdateModeFields()
    {
        // Fields are editable only while disconnected: port, baud and format only in COM mode,
        // host and TCP port only in TCP mode.
        bool sim = _mode.SelectedIndex == 0, com = _mode.SelectedIndex == 1, tcp = _mode.SelectedIndex == 2, off = _dev == null;
        _mode.Enabled = off;
        _port.Enabled = _baud.Enabled = _fmt.Enabled = com && off;
        _host.Enabled = _tcpPort.Enabled = tcp && off;
        _proto.Enabled = _station.Enabled = off;
    }

    // ------------------------------------------------------------------ kết nối
    private async Task Connect()
    {
        _connect.Enabled = false;
        // Read once so that the simulator and the computer-link device get the same station.
        int station = (int)_station.Value;
        IFxDevice? dev = null;
        try
        {
            // Mode 0 also stores the simulator in _sim. The TCP transport is built on a worker
            // thread, so the UI thread does not wait on its constructor.
            ITransport t = _mode.SelectedIndex switch
            {
                0 => _sim = new SimTransport { Station = station },
                1 => _fmt.Text == "7E1"
                    ? new SerialTransport(_port.Text.Trim(), int.Parse(_baud.Text), 7, Parity.Even, StopBits.One)
                    : new SerialTransport(_port.Text.Trim(), int.Parse(_baud.Text), 8, Parity.None, StopBits.One),
                _ => await Task.Run(() => (ITransport)new TcpTransport(_host.Text.Trim(), (int)_tcpPort.Value)),
            };
            dev = _proto.SelectedIndex == 1 ? new FxComputerLink(t, station) : new FxProgPort(t);
            // The simulated faults start as the check boxes currently show them.
            if (_sim != null) { _sim.StopHeld = _simStop.Checked; _sim.Overload = _simOl.Checked; }
            // Must be set before the D8001 read, because OnPlc works only through _dev.
            _dev = dev;
            // This first read tests the link. If it fails, the catch below abandons the
            // connection; if it succeeds, the value is only logged.
            short id = await OnPlc(d => d.ReadWords("D", 8001, 1)[0]);
            _simBox.Visible = _sim != null;
            _connect.Text = "Ngắt"; _link.Text = dev.Link;
            Log($"Kết nối: {dev.Link} · D8001 = {id}");
            // Lets the next Render load the PLC's star time into the edit box.
            _starLoaded = false;
            UpdateModeFields();
            _pollCts = new CancellationTokenSource();
            // Not awaited. The loop keeps running on the UI context until it is cancelled, while
            // Connect returns and re-enables the button.
            _ = PollLoop(_pollCts.Token);
        }
        catch (Exception ex)
        {
            // Clearing both fields leaves the form disconnected. dev is still null if building the
            // transport failed.
            _dev = null; _sim = null;
            dev?.Dispose();
            Log("Không kết nối được: " + ex.Message);
            MessageBox.Show(ex.Message, "Không kết nối được", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _connect.Enabled = true; }
    }

    private void Disconnect()
    {
        // Cancels before clearing _dev. A poll already inside OnPlc holds its own device reference
        // and finishes.
        _pollCts?.Cancel();
        _pollCts = null;
        var dev = _dev;
        _dev = null; _sim = null; _snap = null;
        if (dev != null)
        {
            // Dispose waits for the semaphore on a worker thread. An in-flight read or command
            // therefore finishes before the device closes, and the UI does not block.
            _ = Task.Run(async () => { await _io.WaitAsync(); try { dev.Dispose(); } finally { _io.Release(); } });
            Log("Đã ngắt kết nối");
        }
        _connect.Text = "Kết nối"; _link.Text = "";
        _simBox.Visible = false;
        UpdateModeFields();
        Lock("CHƯA KẾT NỐI");
    }

    private async Task<T> OnPlc<T>(Func<IFxDevice, T> work)
    {
        // The device is taken before waiting on _io, so the work uses the device that was open
        // when the call began.
        var dev = _dev ?? throw new InvalidOperationException("Chưa kết nối");
        await _io.WaitAsync();
        // The work runs on a pool thread while holding _io. Calls therefore never overlap on the
        // link and the UI stays responsive; any exception reaches the caller.
        try { return await Task.Run(() => work(dev)); }
        finally { _io.Release(); }
    }

    private async Task PollLoop(CancellationToken ct)
    {
        // Counts failures in a row. Only the first error of a failing run is logged, and recovery
        // is logged once.
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // All the reads happen in one OnPlc call, so no command can slip in between them.
                // They cover X0–X3, Y0–Y5, M0–M30, the bits and values of T0–T2, and the star-time
                // register.
                var s = await OnPlc(d => new Snapshot(d.ReadBits("X", 0, 4), d.ReadBits("Y", 0, 6), d.ReadBits("M", 0, 31),
                    d.ReadBits("TS", 0, 3), d.ReadWords("TN", 0, 3), d.ReadWords("D", StdAddr.StarTimeReg, 1)[0]));
                // A read that completes after cancellation is dropped, so it cannot bring back
                // _snap or call Render after Disconnect.
                if (ct.IsCancellationRequested) break;
                if (failures > 0) Log("Đọc lại được PLC");
                failures = 0;
                _snap = s; _lastGood = DateTime.Now;
                Render();
            }
            catch (Exception ex)
            {
                if (ct.IsCancellationRequested) break;
                // The post-increment makes this true only for the first failure after a success.
                if (failures++ == 0) Log("Lỗi đọc PLC: " + ex.Message);
                // Clearing the snapshot makes Fresh false, so commands stay blocked until a read
                // succeeds again.
                _snap = null;
                Lock("KHÔNG CÓ DỮ LIỆU PLC — " + ex.Message);
            }
            // Cancellation during the 500 ms pause ends the loop at once.
            try { await Task.Delay(500, ct); } catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>
    /// 3 s covers about six poll periods. Run checks this before every write, and Render passes it
    /// to the diagram.
    /// </summary>
    private bool Fresh => _snap != null && (DateTime.Now - _lastGood).TotalSeconds < 3;

    // ------------------------------------------------------------------ hiển thị
    private void Lock(string state)
    {
        // Disables every command and draws the diagram with all outputs off.
        foreach (var c in Commands) c.Enabled = false;
        _status.Text = state; _starRead.Text = "";
        _diagram.SetState(false, false, false, false, false, false, false);
    }

    private void Render()
    {
        var s = _snap!;
        _diagram.SetState(Fresh, s.Y[5], s.Y[0], s.Y[1], s.Y[2], s.Y[3], s.Y[4]);
        // While Run waits for a reply, _busy keeps every command disabled even as new snapshots
        // arrive.
        foreach (var c in Commands) c.Enabled = !_busy;
        // Setting the check boxes raises CheckedChanged, and the flag stops those handlers from
        // writing the same bits back to the PLC.
        _bypassSync = true;
        _forceStop.Checked = s.M[StdAddr.ForceStop]; _forceOl.Checked = s.M[StdAddr.ForceOl]; _tripOl.Checked = s.M[StdAddr.TripOl];
        _bypassSync = false;
        _starRead.Text = $"PLC: D{StdAddr.StarTimeReg} = {s.D200} ({s.D200 / 10.0:0.0} s)";
        // Runs once per connection. A zero register is skipped, so the default 5 s stays;
        // otherwise D200 = 50 shows 5.0, capped at the box maximum.
        if (!_starLoaded && s.D200 > 0) { _starSec.Value = Math.Min(s.D200 / 10M, _starSec.Maximum); _starLoaded = true; }
        string On(bool b) => b ? "ON" : "OFF";
        var lines = new List<string>
        {
            $"X0 dừng (NC): {On(s.X[0])} · X1 thuận: {On(s.X[1])}",
            $"X2 nghịch: {On(s.X[2])} · X3 OL (NC): {On(s.X[3])}",
            $"M21 mạch dừng: {(s.M[StdAddr.StopOk] ? "OK" : "ĐỨT")} · M22 quá tải: {(s.M[StdAddr.OlOk] ? "OK" : "TÁC ĐỘNG")}",
            $"M30 K-MAIN: {(s.M[StdAddr.MainOn] ? "ĐÓNG" : "MỞ")}",
            $"Sao TN0: {s.TN[0] / 10.0:0.0} / {s.D200 / 10.0:0.0} s",
        };
        // Chờ khởi động lại chỉ có nghĩa khi đã dừng (M0, M1 tắt) mà T2 chưa đủ.
        if (!s.TS[2] && !s.M[0] && !s.M[1]) lines.Add($"Chờ khởi động lại: {s.TN[2] / 10.0:0.0} / {StdAddr.RestartDelay / 10.0:0.0} s");
        _status.Text = string.Join("\n", lines);
    }

    // ------------------------------------------------------------------ lệnh
    private async Task<bool> Run(string what, Func<IFxDevice, bool> work)
    {
        // Stale or missing data blocks the write; the command is only logged.
        if (!Fresh) { Log(what + ": chưa có dữ liệu PLC mới, chưa gửi"); return false; }
        // Render with _busy set disables every command until the reply arrives.
        _busy = true; Render();
        // A false result means the PLC refused the command, which is logged apart from a transport
        // exception.
        try { bool ok = await OnPlc(work); Log(what + (ok ? ": đã gửi" : ": PLC không nhận lệnh")); return ok; }
        catch (Exception ex) { Log(what + ": lỗi " + ex.Message); return false; }
        finally { _busy = false; if (Fresh) Render(); }
    }

    /// <summary>Xung lệnh M10–M14: PLC tự xoá sau một vòng quét.</summary>
    private Task<bool> Pulse(int m, string what) => Run($"{what} (M{m})", d => d.WriteBit("M", m, true));

    private async Task SetTestBit(CheckBox box, int m)
    {
        // Returns at once while Render is copying PLC state, so only the user's clicks write to
        // the PLC.
        if (_bypassSync) return;
        // The state is read before the await, so the write uses the value that was clicked.
        bool on = box.Checked;
        await Run($"{(on ? "Bật" : "Tắt")} {box.Text}", d => d.WriteBit("M", m, on));
    }

    private void Log(string text)
    {
        // The newest entry goes on top; the loop below keeps 300 entries and drops the oldest.
        _log.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}  {text}");
        while (_log.Items.Count > 300) _log.Items.RemoveAt(_log.Items.Count - 1);
    }

    /// <summary>
    /// Every array is indexed from device 0, so M[n] is Mn, Y[5] is Y5 and TN[2] is the value of
    /// T2.
    /// </summary>
    private sealed record Snapshot(bool[] X, bool[] Y, bool[] M, bool[] TS, short[] TN, short D200);
}
