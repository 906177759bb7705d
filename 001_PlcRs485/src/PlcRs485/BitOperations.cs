namespace System.Numerics;

/// <summary>net48 không có BitOperations; chỉ giữ PopCount mà FxComputerLink dùng.</summary>
internal static class BitOperations
{
    public static int PopCount(uint value)
    {
        int ones = 0;
        for (; value != 0; value &= value - 1) ones++;
        return ones;
    }
}
