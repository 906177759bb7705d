using System;
using System.Windows.Forms;

namespace SaoTamGiacHmi;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        // Chỉ một cửa sổ cho một máy — tránh hai cửa sổ cùng điều khiển một máy.
        using var guard = new System.Threading.Mutex(true, "SaoTamGiacHmi.SingleInstance", out bool first);
        // The mutex is held for the whole run; a second launch sees first == false and exits
        // before any form or port is opened.
        if (!first)
        {
            MessageBox.Show("Chương trình đang chạy ở một cửa sổ khác.\nHãy dùng cửa sổ đó (hoặc đóng nó trước).",
                "Sao - Tam giác", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
