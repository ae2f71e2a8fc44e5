 
namespace Dalmerix.Studio.Lisp;
 
/// <summary>A VLA-OBJECT handle wrapping a live COM RCW. Equality compares
/// Rcw, so distinct handles to the same COM object are still equal.</summary>
public sealed class ComObj
{
    public readonly object Rcw;                  // the wrapped COM object
    /// <summary>
    /// Public and writable, and not part of Equals, so a released handle still equals a live one.
    /// </summary>
    public bool Released;                        // set once the handle has been released
 
    public ComObj(object rcw) { Rcw = rcw; }
 
    // identity: two VLA handles to the same COM object are eq
    public override bool Equals(object o) => o is ComObj b && ReferenceEquals(b.Rcw, Rcw);
    /// <summary>
    /// Uses the identity hash, not Rcw's own GetHashCode, so the hash matches the ReferenceEquals
    /// test in Equals; a null Rcw hashes to 0.
    /// </summary>
    public override int GetHashCode()
        => Rcw is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Rcw);
 
    // prints the type name and COM address of the wrapped object
    public override string ToString()
        => "#<VLA-OBJECT " + LispCom.TypeName(this) + " " + LispCom.Addr(this) + ">";
}
