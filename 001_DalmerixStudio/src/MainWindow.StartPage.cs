/*
 * Keeps the start page as an overlay inside the canvas host, creating it on first show and
 * refreshing it on every show; the side panel is told to make room or come back.
 */
using Avalonia.Controls;

namespace Dalmerix.Studio;

public sealed partial class MainWindow : Window
{
    internal StartPage StartPageForTest => startPage;

    public bool StartPageShown => startPage != null && startPage.IsVisible;

    /// <summary>Trang bắt đầu phủ lên khung vẽ; bảng bên thu lại nhường chỗ.</summary>
    public void ShowStartPage()
    {
        if (canvasHost == null) return;
        if (startPage == null)
        {
            startPage = new StartPage(this);
            canvasHost.Children.Add(startPage);
        }
        startPage.Refresh();
        startPage.IsVisible = true;
        SideForStartPage(true);
    }

    public void HideStartPage()
    {
        // Returns early when never built or already hidden, so the side panel is not restored
        // twice.
        if (!StartPageShown) return;
        startPage.IsVisible = false;
        SideForStartPage(false);
    }
}
