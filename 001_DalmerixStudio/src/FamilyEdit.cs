using ACadSharp.Tables;

namespace Dalmerix.Studio;

/// <summary>Pending saves and deletions of family definitions, plus the family and type chosen for placement.</summary>
public sealed class FamilyEdit
{
    /// <summary>
    /// Each entry pairs a family definition with a string; the string's meaning is set by whoever
    /// fills the list.
    /// </summary>
    public readonly List<System.Tuple<KtFamily.Def, string>> Saved = new();
    public readonly List<string> Deleted = new();
    public string? PlaceFamily;
    public string? PlaceType;
}
