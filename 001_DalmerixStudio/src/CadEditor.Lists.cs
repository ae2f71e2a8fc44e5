using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Dalmerix.Studio;

public sealed partial class CadEditor
{
    // Callers write new() { e }: a list in hand takes the same step as any sequence.
    public void AddEntities(List<Entity> ents, string name) => AddTo(Space, ents, name);

    public void AddTo(BlockRecord owner, List<Entity> ents, string name) => AddTo(owner, (IEnumerable<Entity>)ents, name);

    /// <summary>Lệnh và lời nhắc của bản vẽ, do hộp thoại không chế độ (LAYER) đặt lại khi đóng.</summary>
    public string CurrentCmd { get; set; }

    public string Prompt { get; set; }
}
