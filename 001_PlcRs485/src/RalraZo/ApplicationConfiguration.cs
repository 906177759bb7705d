namespace RalraZo;

/// <summary>Thay cho lớp mà WinForms mới tự sinh: kiểu hiển thị mặc định của cửa sổ.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
