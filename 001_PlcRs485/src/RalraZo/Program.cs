/*
 * Starts the Windows Forms application only if no other instance holds the named mutex, and hands
 * any of three optional prefixed command-line values to MainForm.
 */
namespace RalraZo;

/// <summary>Chỉ một cửa sổ điều khiển; đa phiên dùng chung coil/Y nguy hiểm.</summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The mutex lives until Main returns; first is false when another process already created
        // this name, so a second launch only shows a message and exits.
        using var mutex = new Mutex(true, "RalraZo.SingleInstance",
            out bool first);
        if (!first)
        {
            System.Windows.Forms.MessageBox.Show(
                "Chương trình đang chạy ở một cửa sổ khác.",
                "Tưới Homestay", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        ApplicationConfiguration.Initialize();
        // Each slice skips exactly its prefix length ("--shot=" is 7 characters); a missing
        // argument yields null.
        string? shot = args.FirstOrDefault(a => a.StartsWith("--shot="))?[7..];
        string? selfTest = args.FirstOrDefault(a => a.StartsWith("--selftest="))?[11..];
        string? cycleTest = args.FirstOrDefault(a => a.StartsWith("--cycletest="))?[12..];
        Application.Run(new MainForm(shot, selfTest, cycleTest));
    }
}
