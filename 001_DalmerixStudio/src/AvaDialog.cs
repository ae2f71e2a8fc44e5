using Avalonia.Controls;

namespace Dalmerix.Studio;

/// <summary>
/// Gốc của mọi hộp thoại: cửa sổ con đóng bằng kết quả đồng ý / thôi. Hiện dạng modal qua
/// Dlg.ShowModal hoặc AvaUi.ShowModal, rồi người gọi đọc DialogResult.
/// </summary>
public class AvaDialog : Window
{
    private bool? result;

    public AvaDialog()
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
    }

    /// <summary>
    /// Null until a button sets it. Setting it closes the dialog; closing it any other way leaves
    /// it null, which callers read as Cancel.
    /// </summary>
    public bool? DialogResult
    {
        get => result;
        set { result = value; Close(value); }
    }
}
