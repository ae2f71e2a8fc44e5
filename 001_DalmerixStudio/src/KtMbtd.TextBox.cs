using ACadSharp.Entities;

namespace Dalmerix.Studio;

public static partial class KtMbtd
{
    /// <summary>Khung chữ [x0, y0, x1, y1] của một dòng chữ hoặc ghi chú; null với đối tượng khác.</summary>
    public static double[] TextBoxOf(Entity e) => e switch
    {
        MText mt => MTextBox.Box(mt),
        TextEntity t when t is not AttributeBase => MTextBox.TextBox(t),
        _ => null
    };
}
