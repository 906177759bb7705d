using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Text.Json;
using System.IO.Ports;
using System.Runtime.InteropServices;


namespace SaoTamGiacHmi;

/// <summary>
/// Wiring diagram of the reversing star-delta starter:
/// MCCB → K-MAIN → (KM1 thuận | KM2 đảo) → OL → motor M, and from the bus
/// bar (before OL) either the star run (KM3, closes the neutral side) or the
/// triangle run (KM4).  Drawn in fixed logical units scaled to the control.
/// </summary>
public sealed class PowerDiagram : Control
{
    // ---- basic single-line view ---- logical coords
    private const float W = 340f, H = 570f, Cx = 170f;
    // ---- detailed three-phase view ----
    private const float DW = 520f, DH = 600f;

    private bool _conn, _kmain, _km1, _km2, _km3, _km4, _olTrip;
    /// <summary>
    /// This matches the field's default, so the designer does not serialize false.
    /// </summary>
    [DefaultValue(false)]
    public bool Detailed { get => _detailed; set { _detailed = value; Invalidate(); } }
    private bool _detailed;
    private readonly System.Windows.Forms.Timer _anim = new() { Interval = 40 };
    private float _angle;

    // Times New Roman: names 13 · labels 11 · motor 22 · state 16
    private readonly Font _fName  = new("Times New Roman", 13f, FontStyle.Bold, GraphicsUnit.Pixel);
    private readonly Font _fSmall = new("Times New Roman", 11f, GraphicsUnit.Pixel);
    private readonly Font _fMotor = new("Times New Roman", 22f, FontStyle.Bold, GraphicsUnit.Pixel);
    private readonly Font _fState = new("Times New Roman", 16f, FontStyle.Bold, GraphicsUnit.Pixel);

    private static readonly Color Live = Color.FromArgb(220, 38, 38);
    private static readonly Color Dead = Color.FromArgb(165, 170, 178);
    private static readonly Color StarC = Color.FromArgb(234, 140, 0);
    private static readonly Color Ok = Color.FromArgb(46, 160, 67);
    private static readonly Color Txt = Color.FromArgb(40, 44, 52);
    // Phase colours (R / S / T) for the detailed 3-phase view.
    private static readonly Color[] Ph = { Color.FromArgb(150, 75, 0), Color.FromArgb(30, 30, 30), Color.FromArgb(120, 124, 130) };
    private static readonly Color Off = Color.FromArgb(214, 217, 222);
    /// <summary>
    /// i must be 0 to 2, indexing R, S and T.
    /// </summary>
    internal static Color PhaseColor(bool live, int i) => live ? Ph[i] : Off;

    public PowerDiagram()
    {
        // Double buffering avoids flicker from the 40 ms repaints. ResizeRedraw makes a resize
        // rescale the whole drawing.
        DoubleBuffered = true; ResizeRedraw = true; BackColor = Color.White;
        _anim.Tick += (_, _) =>
        {
            // star run turns slower than the triangle run; KM2 reverses
            _angle = (_angle + (_km3 ? 5f : 13f) * (_km2 ? -1 : 1) + 360) % 360;
            Invalidate();
        };
    }

    private bool Main => _conn && _kmain;
    private bool Fed => Main && (_km1 || _km2);
    /// <summary>
    /// A short needs only _conn, not K-MAIN. Two opposing contactors closed together are flagged
    /// even when K-MAIN is open.
    /// </summary>
    private bool Short => _conn && ((_km1 && _km2) || (_km3 && _km4));
    // a short or an overload trip halts the motor
    private bool Running => Fed && !Short && (_km3 || _km4) && !_olTrip;

    public void SetState(bool conn, bool kmain, bool km1, bool km2, bool km3, bool km4, bool olTrip)
    {
        // When nothing changed it returns early, so repeated polls with the same state cost no
        // repaint and do not toggle the timer.
        if (conn == _conn && kmain == _kmain && km1 == _km1 && km2 == _km2 && km3 == _km3 && km4 == _km4 && olTrip == _olTrip) return;
        (_conn, _kmain, _km1, _km2, _km3, _km4, _olTrip) = (conn, kmain, km1, km2, km3, km4, olTrip);
        // The animation timer runs only while Running holds, so a short, an overload trip or a
        // missing KM3/KM4 freezes the rotor at its last angle.
        _anim.Enabled = Running;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer and the four fonts are owned by this control and released only on a disposing
        // call.
        if (disposing) { _anim.Dispose(); _fName.Dispose(); _fSmall.Dispose(); _fMotor.Dispose(); _fState.Dispose(); }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // The logical canvas depends on the view, so toggling Detailed changes the scale even at
        // the same control size.
        float dW = _detailed ? DW : W, dH = _detailed ? DH : H;
        // A single uniform scale keeps the logical layout's aspect ratio, and the translate
        // centres it. For example, a 680×570 control in the basic view gives s = min(2, 1) = 1
        // with a 170 offset in x.
        float s = Math.Min(Width / dW, Height / dH);
        g.TranslateTransform((Width - dW * s) / 2f, (Height - dH * s) / 2f);
        g.ScaleTransform(s, s);
        // The detailed view replaces the basic one entirely, so it returns before PaintSingle.
        if (_detailed) { PaintDetailed(g); return; }
        PaintSingle(g);
    }

    private void PaintSingle(Graphics g)
    {
        bool src = _conn, fed = Fed;
        // KM4 is tested before KM3, so the winding-end run shows red (triangle) ahead of orange
        // (star).
        Color loadC = fed && _km4 ? Live : fed && _km3 ? StarC : Dead;

        // ---- header ----
        Center(g, "Nguồn 3 pha 380 V ~ 50 Hz", _fName, Txt, Cx, 4);
        Center(g, "L1  L2  L3", _fSmall, Txt, Cx, 20);

        // ---- supply: source → MCCB → K-MAIN ----
        bool main = Main;
        Wire(g, C(src), Cx, 34, Cx, 42);                    // source → breaker
        Breaker(g, Cx, 42, 74, src);
        Wire(g, C(src), Cx, 74, Cx, 80);
        Contact(g, Cx, 80, 114, _kmain, src, "K-MAIN", "Contactor tổng", false);
        Wire(g, C(main), Cx, 114, Cx, 124);                 // supply line down
        Ticks(g, C(main), Cx, 118);
        Wire(g, C(main), 100, 124, 240, 124);               // main bus
        Dot(g, C(main), Cx, 124);
        // top → the two relays
        Wire(g, C(main), 100, 124, 100, 134);
        Wire(g, C(main), 240, 124, 240, 134);
        Contact(g, 100, 134, 172, _km1, main, "KM1", "Thuận", left: true);
        Contact(g, 240, 134, 172, _km2, main, "KM2", "Nghịch\nđảo L1↔L3", false);
        Wire(g, C(main && _km1), 100, 172, 100, 192);
        Wire(g, C(main && _km2), 240, 172, 240, 192);
        Wire(g, C(fed), 50, 192, 240, 192);                 // bus-bar bottom run
        Dot(g, C(fed), Cx, 192); Dot(g, C(fed), 100, 192);
        Wire(g, C(fed), Cx, 192, Cx, 208);

        // ---- overload relay (before the motor) ----
        Overload(g, Cx, 208, 248, fed);
        Wire(g, C(fed), Cx, 248, Cx, 290);

        // ---- motor line is vertical all the way ----
        Str(g, "U1 V1 W1", _fSmall, Txt, Cx + 8, 274);
        Ticks(g, C(fed), Cx, 280);                          // motor-connection arrowheads
        Motor(g, Cx, 328, 38, fed);
        Wire(g, loadC, Cx, 366, Cx, 424);                   // continues under the rotor
        Str(g, "U2 V2 W2", _fSmall, Txt, Cx + 8, 372);
        Ticks(g, loadC, Cx, 395);
        Dot(g, loadC, Cx, 424);                             // winding end junction

        // ---- winding-end run: triangle contact (KM4) + star contact (KM3) ----
        Wire(g, C(fed), 50, 192, 50, 318);                  // bus-bar bottom → KM4
        Contact(g, 50, 318, 360, _km4, fed, "KM4", "Tam giác", false);
        Wire(g, C(fed && _km4), 50, 360, 50, 424);          // KM4 closed → rises to the
        Wire(g, C(fed && _km4), 50, 424, Cx, 424);          //   winding end from below
        Wire(g, loadC, Cx, 424, 290, 424);                  // winding end → KM3
        Wire(g, loadC, 290, 424, 290, 442);
        Contact(g, 290, 442, 484, _km3, fed, "KM3", "Sao", left: true, liveColor: StarC);
        Wire(g, fed && _km3 ? StarC : Dead, 290, 484, 290, 498);
        StarPoint(g, 290, 498, fed && _km3 ? StarC : Dead);

        // ---- state banner ----
        var (state, stateC) = StateText();
        using (var b = new SolidBrush(Color.FromArgb(30, stateC))) g.FillRectangle(b, 10, 530, 320, 32);
        using (var p = new Pen(stateC, 1.5f)) g.DrawRectangle(p, 10, 530, 320, 32);
        Center(g, state, _fState, stateC, Cx, 536);
    }

    private (string Text, Color Color) StateText()
    {
        // The order sets priority. No data beats everything, then the two shorts, then the
        // overload trip, then K-MAIN open. Only after these checks is a running state reported.
        if (!_conn) return ("CHƯA CÓ DỮ LIỆU", Dead);
        if (_km1 && _km2) return ("KM1 + KM2 CÙNG ĐÓNG — NGẮN MẠCH!", Live);
        if (_km3 && _km4) return ("KM3 + KM4 CÙNG ĐÓNG — NGẮN MẠCH!", Live);
        if (_olTrip) return ("QUÁ TẢI — OL TÁC ĐỘNG", Live);
        if ((_km1 || _km2) && !_kmain) return ("K-MAIN MỞ — CHƯA CẤP NGUỒN", Color.Goldenrod);
        if (!Fed) return ("ĐỘNG CƠ DỪNG", Color.DimGray);
        // A short has already returned and Fed requires KM1 or KM2, so a false _km1 here means KM2
        // alone is closed.
        string rel = _km1 ? "THUẬN" : "NGHỊCH";
        // KM3 is checked before KM4 here. Both closed together cannot reach this line, because
        // that short returned earlier.
        if (_km3) return (rel + " · CHẠY SAO (Y)", StarC);
        if (_km4) return (rel + " · TAM GIÁC (Δ)", Ok);
        // This is reached when fed with neither KM3 nor KM4 closed, which is the gap between the
        // star and triangle runs.
        return (rel + " · CHUYỂN Y → Δ", Color.Goldenrod);
    }

    private static Color C(bool live) => live ? Live : Dead;

    private static void Wire(Graphics g, Color c, float x1, float y1, float x2, float y2, float width = 3f)
    {
        using var p = new Pen(c, width) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(p, x1, y1, x2, y2);
    }

    /// <summary>Three motor-connection arrowheads straddling a line (clear of text).</summary>
    private static void Ticks(Graphics g, Color c, float x, float y)
    {
        using var p = new Pen(c, 1.6f);
        // This draws three slanted strokes 5 units apart, each 14 wide, centred on (x, y).
        for (int i = -1; i <= 1; i++)
            g.DrawLine(p, x - 7, y + i * 5 + 3, x + 7, y + i * 5 - 3);
    }

    private static void Dot(Graphics g, Color c, float x, float y, float d = 9f)
    {
        using var b = new SolidBrush(c);
        g.FillEllipse(b, x - d / 2, y - d / 2, d, d);
    }

    /// <summary>Breaker — the arm swings up to open, drops to close.</summary>
    private void Breaker(Graphics g, float x, float y1, float y2, bool on)
    {
        float tH = y1 + 10, bH = y2 - 10;
        using var p = new Pen(C(on), 3f);
        g.DrawLine(p, x, y1, x, tH); g.DrawLine(p, x - 5, tH - 5, x + 5, tH + 5); g.DrawLine(p, x - 5, tH + 5, x + 5, tH - 5);
        g.DrawLine(p, x, bH, x, y2);
        // When open, the arm tips 14 units left. When closed, it runs back up to the upper
        // terminal.
        g.DrawLine(p, x, bH, on ? x : x - 14, on ? tH : tH + 3);
        DevLabel(g, x, y1, y2, "CB", "Aptomat tổng", on ? "ĐÓNG" : "—", on ? Ok : Dead, left: true);
    }

    /// <summary>
    /// Normally-open contact: fixed upper terminal (+ coil arc) and a blade that
    /// lifts to open, drops to close.
    /// </summary>
    // liveColor — KM3's contacts carry the star current (orange like the star
    // run); KM1/KM2, KM4 and K-MAIN carry the line current (red)
    private void Contact(Graphics g, float x, float y1, float y2, bool closed, bool upLive, string name, string desc, bool left, Color? liveColor = null)
    {
        // The terminals stop 11 units from each end, leaving room for the coil arc and the blade.
        var live = liveColor ?? Live; float tH = y1 + 11, bH = y2 - 11;
        using (var p = new Pen(upLive ? Live : Dead, 3f))            // upper terminal (line-fed side)
        {
            g.DrawLine(p, x, y1, x, tH);
            g.DrawArc(p, x - 5, tH - 5, 10, 10, 0f, 180f);
        }
        // The lower side and blade are live only when closed and fed from above. An open contact
        // draws its lower side dead even when the upper side is live.
        using (var p = new Pen(closed && upLive ? live : Dead, 3f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(p, x, bH, x, y2);                              // lower terminal
            if (closed) g.DrawLine(p, x, bH, x, tH + 5);              // blade recloses along the terminal axis
            else g.DrawLine(p, x, bH, x - 15, tH + 3);                // blade up, tipped off the axis
        }
        // A contact given liveColor (KM3) shows its closed state in that colour instead of green.
        DevLabel(g, x, y1, y2, name, desc, closed ? "ĐÓNG" : "MỞ", closed ? (liveColor ?? Ok) : Dead, left);
    }

    private void Overload(Graphics g, float x, float y1, float y2, bool fed)
    {
        var body = new RectangleF(x - 14, y1 + 4, 28, y2 - y1 - 8);
        // The light red fill is drawn before the outline so the outline stays visible on top.
        if (_olTrip) using (var b = new SolidBrush(Color.FromArgb(254, 226, 226))) g.FillRectangle(b, body);
        var oc = _olTrip ? Live : C(fed);
        using var p = new Pen(oc, 2f);
        g.DrawRectangle(p, body.X, body.Y, body.Width, body.Height);
        g.DrawLine(p, x, y1, x, body.Top);
        g.DrawLine(p, x, body.Bottom, x, y2);
        // heater element inside the relay body
        g.DrawLines(p, new[] { new PointF(x, body.Top), new PointF(x, body.Top + 6), new PointF(x + 7, body.Top + 6), new PointF(x + 7, body.Bottom - 6), new PointF(x, body.Bottom - 6), new PointF(x, body.Bottom) });
        DevLabel(g, x, y1, y2, "OL", "Rơ-le nhiệt", _olTrip ? "TÁC ĐỘNG" : "Bình thường", _olTrip ? Live : Ok, left: true);
    }

    private void Motor(Graphics g, float x, float y, float r, bool fed, bool sideLabel = true)
    {
        bool run = Running;
        // star run stays orange (same colour as the star runs); triangle = green
        var col = _olTrip ? Live : run ? (_km3 ? StarC : Ok) : C(fed);
        using (var fill = new SolidBrush(_olTrip ? Color.FromArgb(254, 226, 226) : run ? (_km3 ? Color.FromArgb(255, 237, 213) : Color.FromArgb(220, 252, 231)) : Color.FromArgb(243, 244, 246)))
            g.FillEllipse(fill, x - r, y - r, 2 * r, 2 * r);
        // spinning bar so one can see the direction
        using (var sp = new Pen(Color.FromArgb(70, col), 5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            for (int k = 0; k < 3; k++)
            {
                // Three spokes 120° apart are drawn, rotated by the animated angle.
                double a = (_angle + k * 120) * Math.PI / 180;
                g.DrawLine(sp, x, y, x + (float)Math.Cos(a) * (r - 8), y + (float)Math.Sin(a) * (r - 8));
            }
        using (var p = new Pen(col, 3f)) g.DrawEllipse(p, x - r, y - r, 2 * r, 2 * r);
        Center(g, "M", _fMotor, Txt, x, y - 20);
        Center(g, "3~", _fSmall, Txt, x, y + 6);
        if (run)                                              // rotation-direction arrow
        {
            using var cap = new AdjustableArrowCap(4, 4);
            using var p = new Pen(col, 2.2f) { CustomEndCap = cap };
            // The arrow sweep's sign flips with direction: KM1 sweeps clockwise on screen,
            // otherwise anticlockwise.
            if (_km1) g.DrawArc(p, x - r - 9, y - r - 9, 2 * r + 18, 2 * r + 18, -60, 70);
            else g.DrawArc(p, x - r - 9, y - r - 9, 2 * r + 18, 2 * r + 18, 10, -70);
        }
        string sub = _olTrip ? "Quá tải" : run ? (_km1 ? "↻ Thuận" : "↺ Nghịch") : "Đứng yên";
        // A dead or off colour would be too faint for text, so dim grey is used instead.
        Color subC = col == Dead || col == Off ? Color.DimGray : col;
        if (sideLabel)                                        // single-line layout (basic view only)
        { Str(g, "Động cơ", _fName, Txt, x + r + 14, y - 12); Str(g, sub, _fSmall, subC, x + r + 14, y + 4); }
        else                                                  // below the rotor so it never crosses the wires
        { Center(g, "Động cơ 3 pha", _fName, Txt, x, y + r + 12); Center(g, sub, _fSmall, subC, x, y + r + 27); }
    }

    // =====================================================================
    //  Detailed three-phase diagram
    // =====================================================================
    private void PaintDetailed(Graphics g)
    {
        bool src = _conn, fed = Fed;
        // vertical runs: KM2 bus | mains bus | KM4 bus | KM3 bus
        float[] xR = { 200, 214, 228 };            // mains bus
        float[] xA = { 96, 110, 124 };             // KM2 bus (left)
        float[] xL = { 336, 350, 364 };            // KM4 bus
        float[] xS = { 412, 426, 440 };            // KM3 bus
        float[] yRight = { 425, 437, 449 };        // motor end terminals W2 U2 V2
        Color src3(int i) => PhaseColor(src, i);   // supply/breaker/K-MAIN wiring
        Color fed3(int i) => PhaseColor(fed, i);   // KM1/KM2 outputs, OL, KM4
        // KM4 takes precedence over KM3, mirroring loadC in the basic view. The phase colour shows
        // for triangle and orange for star.
        Color Sc(int i) => fed && _km4 ? Ph[i] : fed && _km3 ? StarC : Off;

        // ---- supply bars ----
        for (int i = 0; i < 3; i++)
        {
            float y = 24 + 14 * i;
            Wire(g, src3(i), 30, y, 500, y, 2.5f);          // supply bar
            Str(g, $"L{i + 1}", _fName, Txt, 4, y - 8);
        }
        bool main = Main;
        Color main3(int i) => PhaseColor(main, i);       // K-MAIN output
        // Each pole drops from its own supply bar, which sits 14 units below the previous one.
        for (int i = 0; i < 3; i++) { Wire(g, src3(i), xR[i], 24 + 14 * i, xR[i], 60); Dot(g, src3(i), xR[i], 24 + 14 * i, 7); }
        Pole3(g, xR, 60, 92, src, src3, src3, breaker: true);
        DevLabel(g, xR[0], 60, 92, "MCCB", "Aptomat 3P", src ? "ĐÓNG" : "—", src ? Ok : Dead, left: true, w: 80);

        // ---- main supply line → K-MAIN → contactor bus ----
        for (int i = 0; i < 3; i++) Wire(g, src3(i), xR[i], 92, xR[i], 100);
        Pole3(g, xR, 100, 136, _kmain, i => PhaseColor(src, i), i => PhaseColor(main, i));
        DevLabel(g, xR[2], 100, 136, "K-MAIN", "Contactor tổng", _kmain ? "ĐÓNG" : "MỞ", _kmain ? Ok : Dead, left: false, w: 90);
        for (int i = 0; i < 3; i++) Wire(g, main3(i), xR[i], 136, xR[i], 176);

        // ---- KM2 feed: main bus → KM2 poles with L1 and L3 swapped ----
        for (int i = 0; i < 3; i++)
        {
            float y = 146 + 9 * i;
            // Pole i takes phase 2 − i, so L1 lands on xA[2] = 124 and L3 on xA[0] = 96. That
            // drawn crossover is the L1↔L3 reversal.
            float xaMirror = xA[2 - i];                 // KM2: the L1↔L3 crossover reads off the pole layout
            Wire(g, main3(i), xR[i], y, xaMirror, y);   // main bus → KM2 pole (draws its phase)
            Dot(g, main3(i), xR[i], y, 7);
            Wire(g, main3(i), xaMirror, y, xaMirror, 176); // KM2 top terminal arrives crossed
        }
        // The top colour uses 2 − i to match the crossed feed drawn above. The bottom colour uses
        // i because the KM2 outputs rejoin the KM1 outputs in phase order.
        Pole3(g, xA, 176, 212, _km2, i => PhaseColor(main, 2 - i), i => PhaseColor(fed, i));
        DevLabel(g, xA[0], 176, 212, "KM2", "Nghịch\nđảo L1↔L3", _km2 ? "ĐÓNG" : "MỞ", _km2 ? Ok : Dead, true, 70);

        // ---- KM1 (thuận) phase-direct ----
        Pole3(g, xR, 176, 212, _km1, i => PhaseColor(main, i), i => PhaseColor(fed, i));
        DevLabel(g, xR[2], 176, 212, "KM1", "Thuận", _km1 ? "ĐÓNG" : "MỞ", _km1 ? Ok : Dead, left: false, w: 80);

        for (int i = 0; i < 3; i++)
        {
            // The joins are spaced 10 apart per phase so the horizontal runs do not overlap.
            float yU = 226 + 10 * i;                      // KM2 outputs join the KM1 outputs
            Wire(g, fed3(i), xA[i], 212, xA[i], yU);
            Wire(g, fed3(i), xA[i], yU, xR[i], yU);
            Dot(g, fed3(i), xR[i], yU, 7);
        }
        for (int i = 0; i < 3; i++) Wire(g, fed3(i), xR[i], 212, xR[i], 300);

        // ---- overload relay → motor ----
        for (int i = 0; i < 3; i++)                              // load line → that phase's KM4 trunk
        { float yT = 278 - 10 * i; Dot(g, fed3(i), xR[i], yT, 7); Wire(g, fed3(i), xR[i], yT, xL[i], yT);
          Wire(g, fed3(i), xL[i], yT, xL[i], 300); }
        Overload3(g, xR, 300, 340, fed);
        DevLabel(g, xR[0], 300, 340, "OL", "Rơ-le nhiệt", _olTrip ? "TÁC ĐỘNG" : "Bình thường", _olTrip ? Live : Ok, left: true, w: 80);
        // OL outputs run down to the motor's rim
        for (int i = 0; i < 3; i++)
        {
            // The motor is drawn at (214, 430) with r = 38, and each wire stops on its rim. Outer
            // phases have dy = ±14, so yo = 430 − √(1444 − 196) ≈ 394.7. The middle phase stops at
            // 392.
            float dy = xR[i] - 214;                              // chord offset from the phase through the hub
            float yo = 430 - MathF.Sqrt(38f * 38 - dy * dy);
            Wire(g, fed3(i), xR[i], 340, xR[i], yo);
        }
        // ---- 3-phase motor (detail view): top coils U1 V1 W1, right ends W2 U2 V2 ----
        Str(g, "U1 V1 W1", _fSmall, Txt, xR[2] + 6, 366);
        // Centre and radius must stay equal to the 214/430/38 used for the rim offsets above and
        // below.
        Motor(g, 214, 430, 38, fed, sideLabel: false);
        var r2lab = new[] { "W2", "U2", "V2" };
        for (int i = 0; i < 3; i++)
        {
            // This finds the x on the rim at each end-terminal height. For y = 425, dy = −5 and wx
            // = 214 + √1419 ≈ 251.7.
            float dy = yRight[i] - 430, wx = 214 + MathF.Sqrt(38f * 38 - dy * dy);
            Wire(g, Sc(i), wx, yRight[i], 470, yRight[i]);
            Str(g, r2lab[i], _fSmall, Txt, wx + 3, yRight[i] - 12);
        }

        // ---- KM4 (triangle) → motor end terminals ----
        Pole3(g, xL, 300, 340, _km4, i => PhaseColor(fed, i), Sc);
        DevLabel(g, xL[0], 300, 340, "KM4", "Tam giác (Δ)", _km4 ? "ĐÓNG" : "MỞ", _km4 ? Ok : Dead, true, 75);
        for (int i = 0; i < 3; i++)
        {                                                 // KM4 output meets the end terminal; KM3 taps it
            Wire(g, Sc(i), xL[i], 340, xL[i], yRight[i]);
            Dot(g, Sc(i), xL[i], yRight[i], 7);
            Wire(g, Sc(i), xS[i], yRight[i], xS[i], 480);
            Dot(g, Sc(i), xS[i], yRight[i], 7);
        }
        // ---- KM3 (star) all three phases joined at the neutral point ----
        Color sc = fed && _km3 ? StarC : Off;
        // All three KM3 outputs share one colour because they join at the neutral point.
        Pole3(g, xS, 480, 520, _km3, Sc, _ => sc);
        DevLabel(g, xS[0], 480, 520, "KM3", "Sao (Y)", _km3 ? "ĐÓNG" : "MỞ", _km3 ? StarC : Dead, true, 70);
        for (int i = 0; i < 3; i++) Wire(g, sc, xS[i], 520, xS[i], 534);
        Wire(g, sc, xS[0], 534, xS[2], 534);
        Str(g, "Điểm sao", _fSmall, Txt, xS[2] + 8, 527);

        // ---- state banner ----
        var (state, stateC) = StateText();
        using (var b = new SolidBrush(Color.FromArgb(30, stateC))) g.FillRectangle(b, 10, 560, 500, 32);
        using (var p = new Pen(stateC, 1.5f)) g.DrawRectangle(p, 10, 560, 500, 32);
        Center(g, state, _fState, stateC, 260, 566);
    }

    /// <summary>Three vertical power poles; `breaker` draws an aptomat.</summary>
    private static void Pole3(Graphics g, float[] xs, float y1, float y2, bool closed, Func<int, Color> top, Func<int, Color> bot, bool breaker = false)
    {
        float tH = y1 + 10, bH = y2 - 10;
        for (int i = 0; i < 3; i++)
        {
            float x = xs[i];
            using (var p = new Pen(top(i), 2.5f))
            {
                g.DrawLine(p, x, y1, x, tH);                 // top terminal
                if (breaker) { g.DrawLine(p, x - 4, tH - 4, x + 4, tH + 4); g.DrawLine(p, x - 4, tH + 4, x + 4, tH - 4); }
                else g.DrawArc(p, x - 4, tH - 4, 8, 8, 0f, 180f);
            }
            using var q = new Pen(bot(i), 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(q, x, bH, x, y2);                    // bottom terminal
            // blade: on the terminal axis when closed, tipped aside when open
            g.DrawLine(q, x, bH, closed ? x : x - 10, closed ? tH + 4 : tH + 2);
        }
        using var dash = new Pen(Color.FromArgb(110, 115, 125), 1.2f) { DashStyle = DashStyle.Dash };
        // When open, the link shifts 5 units left, following the blades that tip aside. When
        // closed, it sits on the axis.
        float bY = (tH + bH) / 2 + 2, bL = closed ? 0 : 5;
        g.DrawLine(dash, xs[0] - bL, bY, xs[2] - bL, bY);   // mechanical link between the three blades
    }

    /// <summary>Three thermal elements, one per phase.</summary>
    private void Overload3(Graphics g, float[] xs, float y1, float y2, bool fed)
    {
        for (int i = 0; i < 3; i++)
        {
            float x = xs[i];
            var body = new RectangleF(x - 5, y1 + 6, 10, y2 - y1 - 12);
            if (_olTrip) using (var b = new SolidBrush(Color.FromArgb(254, 202, 202))) g.FillRectangle(b, body);
            using var p = new Pen(_olTrip ? Live : fed ? Ph[i] : Off, 2f);
            g.DrawLine(p, x, y1, x, body.Top);
            g.DrawLine(p, x, body.Bottom, x, y2);
            g.DrawRectangle(p, body.X, body.Y, body.Width, body.Height);
            // heater element inside the body
            g.DrawLines(p, new[] { new PointF(x, body.Top), new PointF(x, body.Top + 5), new PointF(x + 3, body.Top + 5), new PointF(x + 3, body.Bottom - 5), new PointF(x, body.Bottom - 5), new PointF(x, body.Bottom) });
        }
    }

    /// <summary>Neutral point of the star connection.</summary>
    private void StarPoint(Graphics g, float x, float y, Color c)
    {
        using var p = new Pen(c, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        float by = y + 10;
        g.DrawLine(p, x, y, x, by);
        g.DrawLine(p, x, by, x - 9, by + 9);
        g.DrawLine(p, x, by, x + 9, by + 9);
        g.DrawLine(p, x, by, x, by + 12);
        Str(g, "Điểm sao", _fSmall, Txt, x + 14, by - 2);
    }

    private void DevLabel(Graphics g, float x, float y1, float y2, string name, string desc, string state, Color stateC, bool left, float w = 95f)
    {
        // Left labels are right-aligned toward the component. NoWrap keeps each line on one row
        // inside the w-wide box.
        using var sf = new StringFormat { Alignment = left ? StringAlignment.Far : StringAlignment.Near };
        sf.FormatFlags = StringFormatFlags.NoWrap;
        // Multi-line descriptions use '\n', and the line count sizes both the description box and
        // the state offset.
        int descLines = desc.Split('\n').Length;
        // The label sits 18 units clear of the component axis on its side. A left label also spans
        // its width w.
        float lx = left ? x - 18 - w : x + 18;
        // The block height is 15 for the name, plus 12 per description line, plus 15 for the
        // state, and it is centred on the component. With a two-line description the height is 54,
        // so ly = mid − 27.
        float ly = (y1 + y2) / 2 - (15 + descLines * 12 + 15) / 2;   // centred on the component
        using var nb = new SolidBrush(Txt); using var sb = new SolidBrush(stateC);
        g.DrawString(name, _fName, nb, new RectangleF(lx, ly, w, 16), sf);
        g.DrawString(desc, _fSmall, nb, new RectangleF(lx, ly + 15, w, descLines * 12 + 2), sf);
        g.DrawString(state, _fName, sb, new RectangleF(lx, ly + 15 + descLines * 12, w, 16), sf);
    }

    private static void Str(Graphics g, string s, Font f, Color c, float x, float y)
    { using var b = new SolidBrush(c); g.DrawString(s, f, b, x, y); }

    private static void Center(Graphics g, string s, Font f, Color c, float x, float y)
    {
        using var b = new SolidBrush(c);
        // Only x is centred from the measured width. y stays the top of the text.
        var sz = g.MeasureString(s, f);
        g.DrawString(s, f, b, x - sz.Width / 2, y);
    }
}
