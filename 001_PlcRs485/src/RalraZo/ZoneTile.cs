/*
 * A panel for one zone: the user enters a duration as a number plus unit, Seconds turns it back
 * into seconds, and Show refreshes the tile from caller-supplied state. Programmatic loads set
 * _loading so they don't mark the tile as edited, and Dirty stops Show from overwriting a user's
 * unsaved edit. The manual button only raises ManualClicked with the requested state; the caller
 * decides and reports back through Show.
 */
using System.Windows.Forms;

namespace RalraZo;

/// <summary>Thẻ 1 vòi: tên khu, nhập thời gian (giây/phút/giờ), Bật tay / Đang tưới.</summary>
public sealed class ZoneTile : Panel
{
    static readonly string[] Units = ["giây", "phút", "giờ"];
    /// <summary>
    /// Parallel to Units: index 0 seconds, 1 minutes, 2 hours.
    /// </summary>
    static readonly int[] UnitSec = [1, 60, 3600];
    readonly Label _title;
    readonly Label _status;
    readonly NumericField _val;
    readonly ComboBox _unit;
    readonly Button _manual;
    bool _loading;
    bool _manualOn;

    public int Number { get; }
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool Dirty { get; set; }
    /// <summary>
    /// Value times unit seconds, capped at 32767; an unselected unit (-1) is treated as seconds.
    /// Example: 600 minutes gives 36000, returned as 32767.
    /// </summary>
    public int Seconds => (int)Math.Min(short.MaxValue,
                  (long)_val.Value * UnitSec[Math.Max(0, _unit.SelectedIndex)]);
    public event Action<bool>? ManualClicked;

    /// <summary>
    /// Example: 3725 gives "1:02:05", 125 gives "02:05".
    /// </summary>
    public static string Hms(int s) => s >= 3600
        ? $"{s / 3600}:{s % 3600 / 60:00}:{s % 60:00}"
        : $"{s / 60:00}:{s % 60:00}";

    public ZoneTile(int number)
    {
        _title = new Label { Dock = DockStyle.Top, Height = 22, Font = new("Times New Roman", 12, FontStyle.Bold)};
        _status = new Label {AutoSize=false,Width=112,Height=26,TextAlign=ContentAlignment.MiddleLeft,Font=new("Times New Roman",10) };
        _val = new NumericField { Minimum = 0, Maximum = short.MaxValue, Width = 70 };
        _unit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 62 };
        _manual = new Button { Text = "Bật tay", Width=84, Height=26, FlatStyle=FlatStyle.Flat, Padding=Padding.Empty, Margin=new(0,2,0,0), Font=new("Times New Roman",8.5F,FontStyle.Bold) };
        Number = number; Padding = new Padding(8, 4, 8, 4);
        BackColor = Color.FromArgb(241, 244, 248); BorderStyle = BorderStyle.FixedSingle;
        _title.Text = $"KHU {number} · {Addr.YName(number - 1)}";
        _unit.Items.AddRange(Units); _unit.SelectedIndex = 1;
        var inputs = new FlowLayoutPanel {Dock=DockStyle.Top,Height=32,WrapContents=false};
        inputs.Controls.AddRange(new Control[] { _val, _unit});
        var actions = new FlowLayoutPanel{Dock=DockStyle.Top,Height=30,WrapContents=false};
        actions.Controls.AddRange(new Control[] {_status,_manual});
        Controls.Add(actions); Controls.Add(inputs); Controls.Add(_title);
        _val.ValueChanged += (_, _) => Changed();
        _unit.SelectedIndexChanged += (_, _) =>
        {
            // The maximum is rescaled so the value cannot exceed 32767 seconds in the new unit:
            // 546 for minutes, 9 for hours, by integer division.
            if (!_loading) { _val.Maximum = (decimal)(short.MaxValue / UnitSec[_unit.SelectedIndex]); Changed(); }
        };
        // Requests the opposite of the manual state last passed to Show.
        _manual.Click += (_, _) => ManualClicked?.Invoke(!_manualOn);
    }

    void Changed()
    {
        if (_loading) return;
        Dirty = true; _val.BackColor = Color.FromArgb(255, 244, 214);
    }

    /// <summary>
    /// Marking Dirty keeps the next Show from replacing this value.
    /// </summary>
    public void SetSeconds(int sec) { Load(sec); Dirty = true; }
    void Load(int sec)
    {
        _loading = true;
        // Picks the largest unit that divides evenly: 7200 gives hours and value 2, 90 gives
        // seconds and 90; zero keeps the current unit.
        int u = sec > 0 && sec % 3600 == 0 ? 2 : sec > 0 && sec % 60 == 0 ? 1 :
                sec == 0 ? Math.Max(0, _unit.SelectedIndex) : 0;
        _unit.SelectedIndex = u; _val.Maximum = (decimal)(short.MaxValue / UnitSec[u]);
        _val.Value = (decimal)Math.Clamp(sec / UnitSec[u], 0, (int)_val.Maximum);
        _val.BackColor = SystemColors.Window; _loading = false;
    }

    public void Show(short? seconds, string? tag, bool enabled,
                     bool manualOn = false, bool manualAllowed = false)
    {
        _val.Enabled = _unit.Enabled = enabled;
        // While enabled, a zone already on manual can still be switched off even when starting
        // manual runs is not allowed.
        _manualOn = manualOn; _manual.Enabled = enabled && (manualAllowed || manualOn);
        _manual.Text = manualOn ? "Tắt tay" : "Bật tay";
        _manual.BackColor = manualOn ? Color.FromArgb(183, 122, 18) : Color.White;
        _manual.ForeColor = manualOn ? Color.White : Color.FromArgb(24, 45, 73);
        // Only an unedited tile reloads from the caller's seconds.
        if (seconds != null && !Dirty) Load(Math.Max(0, (int)seconds.Value));
        if (seconds == null)
        {
            _status.Text = "—"; BackColor = Color.FromArgb(241, 244, 248); return;
        }
        _status.Text = tag ?? (manualOn ? "BẬT TAY" :
            seconds == 0 ? "Bỏ qua" : "Đóng · " + Hms(Math.Max(seconds.Value, (short)30)));
        _status.ForeColor = tag == null && !manualOn ? Color.FromArgb(88, 107, 130) : Color.FromArgb(20, 82, 57);
        BackColor = tag == "ĐANG TƯỚI" || manualOn ? Color.FromArgb(225, 243, 235) :
                    tag == "ĐANG ĐÓNG" ? Color.FromArgb(251, 240, 217) : Color.White;
    }
}
