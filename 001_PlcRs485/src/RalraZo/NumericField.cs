/// <summary>
/// Ô nhập số cho cả RalraZo lẫn SaoTamGiacHmi (SaoTamGiacHmi dùng chung tệp này). UpDownBase của Mono chỉ
/// xoá cờ ChangingText khi chữ trong ô thật sự đổi, nên khi vừa tạo ô, hoặc sau khi ô tự ghi lại đúng chữ
/// đang có, lần gõ kế tiếp bị coi là chữ do ô tự đặt và Value vẫn giữ số cũ: gõ "7" vào ô Trạm rồi bấm
/// Kết nối vẫn nối trạm cũ. Ở đây cờ được xoá ngay sau khi ô tự đặt chữ, như WinForms của .NET vẫn làm.
/// </summary>
internal sealed class NumericField : NumericUpDown
{
    public NumericField() => ChangingText = false;

    protected override void UpdateEditText()
    {
        base.UpdateEditText();
        ChangingText = false;
    }
}
