using ACadSharp.Entities;
using Avalonia.Controls;

namespace Dalmerix.Studio;

/// <summary>
/// DDATTE dialog: one box per attribute of an insert, labelled with the prompt of the definition
/// with the same tag (or the tag). Values holds only the attributes whose text was changed.
/// </summary>
public sealed class AttEditDialog : AvaDialog
{
    public readonly Dictionary<AttributeEntity, string> Values = new();

    public AttEditDialog(Insert ins)
    {
        Title = Lang.T("Sửa thuộc tính block") + (ins.Block != null ? " — " + ins.Block.Name : "");
        var defs = ins.Block != null ? ins.Block.AttributeDefinitions.ToList() : new List<AttributeDefinition>();
        var grid = DlgUi.Grid2(200);
        var boxes = new List<Tuple<AttributeEntity, TextBox>>();
        foreach (var at in ins.Attributes.ToList())
        {
            var ad = defs.FirstOrDefault(d => d.Tag == at.Tag);
            var box = DlgUi.Box(at.Value ?? "");
            box.Name = "att_" + at.Tag;
            DlgUi.Row(grid, ad != null && !string.IsNullOrWhiteSpace(ad.Prompt) ? ad.Prompt : at.Tag, box);
            boxes.Add(Tuple.Create(at, box));
        }
        var ok = DlgUi.Btn("Đồng ý", true, false); ok.Name = "ok";
        var cancel = DlgUi.Btn("Thôi", false, true); cancel.Name = "cancel";
        ok.Click += (_, _) =>
        {
            foreach (var (at, box) in boxes)
                if ((box.Text ?? "") != (at.Value ?? "")) Values[at] = box.Text ?? "";
            DialogResult = true;
        };
        cancel.Click += (_, _) => Close();
        Content = DlgUi.Shell(grid, DlgUi.Bar(ok, cancel));
        Width = 520; SizeToContent = SizeToContent.Height;
        DlgUi.Cap(this);
    }
}
