/*
 * A SEQEND CadObject that keeps the parent object passed to its constructor, reporting the SEQEND
 * type, name and AcDbSequenceEnd subclass marker.
 */
using ACadSharp.Entities;

namespace Dalmerix.Studio.Lisp;

public sealed class SeqEndMark : ACadSharp.CadObject
{
    public readonly ACadSharp.CadObject Parent;
    public SeqEndMark(ACadSharp.CadObject parent) { Parent = parent; }
    public override ACadSharp.ObjectType ObjectType => ACadSharp.ObjectType.SEQEND;
    public override string ObjectName => "SEQEND";
    public override string SubclassMarker => "AcDbSequenceEnd";
}
