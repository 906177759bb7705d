/*
 * Byte offsets of the simulated PLC's device areas, plus the M relay numbers it uses for commands
 * and status.
 */
namespace SaoTamGiacHmi;

public static class StdAddr
{
    public const ushort X = 128;
    public const ushort Y = 160;
    public const ushort T = 192;
    public const ushort M = 256;
    public const ushort TVal = 2048;
    /// <summary>
    /// 0x1190 = 0x1000 + 200*2, the D200 star-time register.
    /// </summary>
    public const ushort D200 = 4496;

    /// <summary>
    /// M10–M14 are command pulses that the scan clears after every cycle.
    /// </summary>
    public const int CmdFwd = 10;
    public const int CmdRev = 11;
    public const int CmdStop = 12;
    public const int CmdMainOn = 13;
    public const int CmdMainOff = 14;
    public const int MainOn = 30;
    public const int ForceStop = 20;
    public const int ForceOl = 23;
    public const int TripOl = 24;
    public const int StopOk = 21;
    public const int OlOk = 22;

    public const int StarTimeReg = 200;
    public const int RestartDelay = 30;
}
