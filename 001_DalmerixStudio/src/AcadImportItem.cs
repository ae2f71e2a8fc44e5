/*
 * Holds one entry: three text labels, an Apply action, and a Check flag.
 */
namespace Dalmerix.Studio;

public sealed class AcadImportItem
{
    /// <summary>
    /// These start null despite the non-null declaration until assigned.
    /// </summary>
    public string Group = default!, Text = default!, Detail = default!;
    public Action Apply = default!;
    public bool Check = true;
}
