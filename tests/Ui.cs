using System.Diagnostics;
using Xunit;

namespace Tests;

/// <summary>Chạy một cửa sổ thật trên luồng STA có vòng thông điệp (dưới Xvfb), điều khiển như người dùng.</summary>
internal static class Ui
{
    /// <summary>
    /// Một luồng giao diện cho cả lần chạy: Mono gửi mọi tiếp nối async của WinForms về luồng đầu tiên
    /// tạo ngữ cảnh đồng bộ, nên mọi cửa sổ thử đều mở trên luồng này.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> Loop = new(() =>
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    public static void Run<TForm>(Func<TForm> make, Func<TForm, Task> body, int timeoutMs = 120000) where TForm : Form
    {
        var done = new TaskCompletionSource<bool>();
        Loop.Value.Post(_ =>
        {
            try
            {
                var form = make();
                form.Shown += async (_, _) =>
                {
                    Exception? error = null;
                    try { await body(form); }
                    catch (Exception ex) { error = ex; }
                    form.Close();
                    if (error == null) done.SetResult(true); else done.SetException(error);
                };
                form.Show();
            }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        Assert.True(done.Task.Wait(timeoutMs) || done.Task.IsFaulted, "Cửa sổ không đóng trong hạn");
        done.Task.GetAwaiter().GetResult();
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

    /// <summary>Gõ vào ô số như bàn phím: chữ đổi trong ô chữ bên trong, Value theo khi ô đọc lại.</summary>
    public static void Type(NumericUpDown box, string text) => All(box).OfType<TextBox>().Single().Text = text;

    public static string Log(Control root) =>
        string.Join("\n", All(root).OfType<ListBox>().Single().Items.Cast<object>());
}
