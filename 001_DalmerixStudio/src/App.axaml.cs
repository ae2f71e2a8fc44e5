using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using System;
using System.Collections.Generic;

namespace Dalmerix.Studio;

public sealed class App : Application
{
    public override void Initialize()
    {
        Name = "Lorlefen";
        // On macOS an empty native menu is attached so the app menu exists before any window
        // opens.
        if (OperatingSystem.IsMacOS()) NativeMenu.SetMenu(this, new NativeMenu());
        var fluent = new FluentTheme();
        // Accent colours are set per theme variant, so switching between light and dark picks the
        // matching accent without rebuilding the theme.
        fluent.Palettes[ThemeVariant.Dark] = new ColorPaletteResources { Accent = Tok.Accent };
        fluent.Palettes[ThemeVariant.Light] = new ColorPaletteResources
        { Accent = Tok.AccentLightTheme };
        Styles.Add(fluent);
        // The font is installed before the saved settings are read, so a saved font choice further
        // down can override it.
        UiFont.Install(this);

        // Tải cài đặt giao diện đã lưu ngay, để giao diện đầu tiên đã đúng
        ThemeAva.LoadSaved(Program.Args);
        // Ngôn ngữ đã chọn (SetLanguage lưu ở UiMem), có hiệu lực từ lần mở này
        Lang.En = TorvoLia.UiMem.Get("ava_lang") == "en";
        // Chế độ tự động: theo sáng / tối của hệ điều hành
        if (ThemeAva.Auto)
        {
            try
            {
                // PlatformSettings can be null, and in that case the theme falls back to dark
                // because Light stays false.
                Avalonia.Platform.PlatformColorValues? c = PlatformSettings?.GetColorValues();
                ThemeAva.Light = c != null && c.ThemeVariant == PlatformThemeVariant.Light;
            }
            catch { /* không có thông tin hệ ⇒ giữ nguyên */ }
        }
        // Only a non-default font string is parsed; a parse failure leaves the font Fluent already
        // uses.
        if (ThemeAva.UiFont != "Segoe UI, fonts:Inter#Inter, $Default")   // phông khác mặc định
        {
            try { Resources["ContentControlThemeFontFamily"] = FontFamily.Parse(ThemeAva.UiFont); }
            catch { /* tên không đọc được ⇒ giữ phông mặc định */ }
        }
        RequestedThemeVariant = ThemeAva.Light ? ThemeVariant.Light : ThemeVariant.Dark;
        // In dark mode, checked toggle buttons and accent buttons get a near-black foreground so their
        // text stays readable on the bright accent fill.
        if (!ThemeAva.Light)
        {
            foreach (string key in new[] {
                "ToggleButtonForegroundChecked",
                "ToggleButtonForegroundCheckedPointerOver",
                "ToggleButtonForegroundCheckedPressed",
                "AccentButtonForeground", "AccentButtonForegroundPointerOver", "AccentButtonForegroundPressed" })
                Resources[key] = new SolidColorBrush(Color.FromRgb(21, 25, 29));
        }
        // Builds list highlight brushes from one amber hue at rising alpha, 0x40, then 0x58, then
        // 0x70, with a darker hue on the light theme.
        static IBrush Lum(byte a)
            => new SolidColorBrush(ThemeAva.Light
                ? Color.FromArgb(a, 0xB0, 0x6A, 0x0A) : Color.FromArgb(a, 0xE3, 0xA4, 0x43));
        Resources["SystemControlHighlightListAccentLowBrush"] = Lum(0x40);
        Resources["SystemControlHighlightListAccentMediumBrush"] = Lum(0x58);
        Resources["SystemControlHighlightListAccentHighBrush"] = Lum(0x70);
        ThemeAva.Install();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime creates a window, so other lifetimes start with no UI.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var win = new MainWindow();
            desktop.MainWindow = win;
            // Files opened while the app is already running arrive through activation rather than
            // through Program.Args.
            if (OperatingSystem.IsMacOS() && this.TryGetFeature<IActivatableLifetime>() is { } act)
            {
                // File đúp / kéo vào Dock khi đã mở = Activated, không tới dòng lệnh
                act.Activated += (_, e) =>
                {
                    if (e is not FileActivatedEventArgs fe || fe.Files == null) return;
                    var fs = new List<string>();
                    foreach (var it in fe.Files)
                    {
                        // Entries with no local path are dropped, and when none remain nothing is
                        // opened.
                        string? l = it.TryGetLocalPath();
                        if (!string.IsNullOrEmpty(l)) fs.Add(l);
                    }
                    if (fs.Count > 0) win.OpenFromFinder(fs.ToArray());
                };
            }
            // Startup runs after the activation handler is attached, so files launched at start
            // and files sent later both reach the same window.
            win.Startup(Program.Args);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
