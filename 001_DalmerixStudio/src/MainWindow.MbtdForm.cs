using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using TorvoLia;

namespace Dalmerix.Studio;

// MBTD parameter sheet: the drawing flags, the remembered keys and the form builder's state.
public sealed partial class MainWindow : Window
{
    // ticks under "Vẽ ra bản vẽ": PlanState flag key and its label
    static readonly (string Cmd, string Label)[] MbtdFlags =
    {
        ("furn", "Nội thất"), ("label", "Tên phòng + diện tích"), ("dim", "Kích thước"), ("axes", "Trục"),
        ("cut", "Mặt cắt"), ("elev", "Mặt đứng"), ("steps", "Tam cấp"), ("sets", "Bộ hồ sơ thiết kế"),
    };

    // every UiMem key the MBTD window writes: parameters, flags and cut settings
    static IEnumerable<string> MbtdMemKeys => new[] { "mbtd_opt", "mbtd_cutn", "mbtd_elevn", "mbtd_cutmode", "mbtd_cutlist" }
        .Concat(MbtdFlags.Select(f => "mbtd_" + f.Cmd));

    // the message line lists what "Vẽ ra bản vẽ" will put on the drawing
    private void MbtdSetStatus()
    {
        var on = MbtdFlags.Where(f => PlanState.Flag(f.Cmd)).Select(f => Lang.T(f.Label)).ToList();
        MbtdSay(on.Count == 0 ? "Chỉ vẽ tường, cửa và phòng." : Lang.T("Vẽ thêm: ") + string.Join(", ", on), false);
    }

    // a number field typed by the user: the same rule as the form's own number boxes
    private void MbtdFieldEdited(TextBox ed, Func<double> get, Action<double> set, bool meters, bool zero) =>
        new MbtdNumBinding { ed = ed, zero = zero, meters = meters, getValue = get, setValue = set, ctx = new bga { uib = this, ci = MbCI } }
            .OnTextChanged(ed, null);

    // what the form's fields and level rows work on
    private sealed partial class bga
    {
        internal MainWindow uib;
        internal PgOpt o;
        internal StackPanel form, levelsBox;
        internal CultureInfo ci;
    }
}
