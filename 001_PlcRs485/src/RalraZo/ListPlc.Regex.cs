using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>net48 không có bộ sinh mã regex: thuộc tính chỉ giữ mẫu, ListPlc đọc lại khi chạy.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute(string pattern) : Attribute
    {
        public string Pattern { get; } = pattern;
    }
}

namespace RalraZo
{
    public sealed partial class ListPlc
    {
        private static readonly Regex CmpOpRegex = FromAttribute(nameof(CmpOp)),
            DevRegex = FromAttribute(nameof(Dev)), KnRegex = FromAttribute(nameof(Kn));

        private static partial Regex CmpOp() => CmpOpRegex;
        private static partial Regex Dev() => DevRegex;
        private static partial Regex Kn() => KnRegex;

        /// <summary>Dựng regex một lần từ mẫu ghi trên chính phương thức.</summary>
        private static Regex FromAttribute(string method) => new(typeof(ListPlc)
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!
            .GetCustomAttribute<GeneratedRegexAttribute>()!.Pattern);
    }
}
