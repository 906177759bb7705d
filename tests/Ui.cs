using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Xunit;

namespace Tests;

/// <summary>Chạy một cửa sổ thật trên luồng STA có vòng thông điệp (dưới Xvfb), điều khiển như người dùng.</summary>
internal static class Ui
{
    public static void Run<TForm>(Func<TForm> make, Func<TForm, Task> body, int timeoutMs = 180000) where TForm : Form
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try
            {
                var form = make();
                form.Shown += async (_, _) =>
                {
                    try { await body(form); }
                    catch (Exception ex) { error = ex; }
                    finally { form.Close(); }
                };
                Application.Run(form);
            }
            catch (Exception ex) { error ??= ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(timeoutMs), "Cửa sổ không đóng trong hạn");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Đợi (vòng thông điệp vẫn chạy) tới khi điều kiện đúng.</summary>
    public static async Task Until(Func<bool> ok, string what, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (!ok())
        {
            if (sw.ElapsedMilliseconds > ms) Assert.Fail("Hết giờ chờ: " + what);
            await Task.Delay(20);
        }
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(c => c.Text == text);

    public static string Log(Control root) =>
        string.Join("\n", All(root).OfType<ListBox>().Single().Items.Cast<object>());
}
