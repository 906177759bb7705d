namespace RalraZo;

/// <summary>Địa chỉ tham chiếu sang chương trình PLC (FxConsts.cs) — để kiểm tra
/// Y-addressing và tầm phần tử.</summary>
public static class Addr
{
    /// <summary>
    /// Zone count shared with the D-register blocks that hold one word per zone.
    /// </summary>
    public const int Zones = 16;

    // X dùng
    public const int XStop = 0, XStart = 1, XLow = 2, XHighOk = 3,
                     XReset = 4, XPumpOk = 5;
    // Y dùng (thập phân)
    public const int YTank = 16, YRunLamp = 17, YTankFault = 18,
                     YPump = 19, YPumpFault = 20, YCount = 21;

    // M
    public const int CmdStart = 10, CmdStop = 11, CmdNext = 12, CmdResetTank = 13;
    public const int Running = 20, Overlap = 22, Stopping = 51, TankFilling = 40,
                     TankFault = 42, StopReq = 50, StopOk = 53, PumpOk = 52;
    public const int BypassStop = 60, BypassPump = 61;
    /// <summary>
    /// The M bit window is 76 bits wide, covering M20 through M95, so every M constant above sits
    /// inside it.
    /// </summary>
    public const int MFirst = 20, MCount = 76;   // 20..95

    // D
    public const int DZone = 0, DPrev = 1;
    public const int DPreset = 12, DElapsed = 13;
    public const int DZoneMinutes = 300;
    public const int DSchedHour = 330, DSchedMin = 331, DSchedOn = 332;
    public const int DPressure = 341, DRange = 340;
    public const int DSettle = 350;
    public const int DLow = 351, DLowSec = 352, DHigh = 353, DProtect = 354;
    public const int LowFault = 44, HighFault = 45;
    public const int DzCount = 56;

    /// <summary>
    /// Seconds values are kept between 30 and 32767, the upper bound being the largest positive
    /// 16-bit register value.
    /// </summary>
    public const int MaxSeconds = 32767, MinSeconds = 30;
    public const int ManualBase = 80;

    /// <summary>Mã thiết bị Y hệ 10 → tên thực trong mô phỏng (Y dùng bát phân: Y10 → Y12).</summary>
    public static string YName(int linear)
    {
        // Converts a decimal index to the octal name the interpreter keys on, e.g. 10 becomes
        // "Y12" and 19 becomes "Y23".
        return "Y" + Convert.ToString(linear, 8);
    }
}
