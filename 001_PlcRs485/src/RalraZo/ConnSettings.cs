/*
 * Keeps connection parameters between sessions as indented JSON in the user's application-data
 * folder. Load returns defaults when the file is missing, cannot be read, or deserializes to null.
 * Save ignores any I/O or serialization error, so neither call throws to the caller.
 */
using System.IO;
using System.Text.Json;

namespace RalraZo;

/// <summary>Thông số kết nối giữa phiên — lưu ở AppData (RalraZo/settings.json).</summary>
public sealed class ConnSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RalraZo", "settings.json");

    public string Mode { get; set; } = "Mô phỏng";
    public string ComPort { get; set; } = "COM3";
    public int ComBaud { get; set; } = 9600;
    public string ComFmt { get; set; } = "8N1";
    public string TcpHost { get; set; } = "192.168.1.77";
    public int TcpPort { get; set; } = 8899;
    public string Proto { get; set; } = "Cổng lập trình";
    public int Station { get; set; } = 0;

    public static ConnSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ConnSettings>(File.ReadAllText(FilePath)) ?? new ConnSettings();
        }
        catch { }
        return new ConnSettings();
    }

    public void Save()
    {
        try
        {
            // The settings folder is created first so the very first save can succeed; an existing
            // folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
