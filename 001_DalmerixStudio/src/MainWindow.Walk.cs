using Avalonia;

namespace Dalmerix.Studio;

/// <summary>Đi thăm nhà / mô phỏng camera: trạng thái đường đi đang phát và
/// nối lệnh script phát đường đi vào cửa sổ chính.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Walking is true exactly when a path is loaded.
    /// </summary>
    public bool Walking => walkPts != null;
    public bool WalkPaused => walkPaused;
    public double WalkPos => walkS;
    public double WalkLength => walkLen;
    public System.Collections.Generic.List<double[]> WalkPath => walkPts;

    private void InitWalk()
    {
        ScriptCmds.WalkPlayHook = WalkPlay;
    }
}
