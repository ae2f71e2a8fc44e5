using System.Collections.Generic;

namespace Dalmerix.Studio;

/// <summary>
/// Captures the current dynamic state of a ScriptContext (value of every
/// currently-bound $var) so a second context can mirror it without
/// re-deriving from paths.
/// </summary>
public sealed class DynValues
{
    /// <summary>
    /// Each dictionary is keyed by the same int that identifies a parameter, so one id can carry
    /// entries in several maps. A key missing from a map means no captured value of that kind.
    /// </summary>
    public readonly Dictionary<int, double>  Lin   = new();
    public readonly Dictionary<int, bool>    Flip  = new();
    public readonly Dictionary<int, string?> Vis   = new();
    public readonly Dictionary<int, CSMath.XY>   Pt    = new();
    public readonly Dictionary<int, double>  Rot   = new();
    public readonly Dictionary<int, string?> Look  = new();
    public readonly Dictionary<int, CSMath.XY>   XYd   = new();
    public readonly HashSet<int>             Forced = new();

    /// <summary>
    /// The copy is independent: filling or clearing the clone's maps leaves this snapshot
    /// untouched. XY entries are copied by value assignment; strings are shared, including null
    /// entries.
    /// </summary>
    public DynValues Clone()
    {
        var c = new DynValues();
        foreach (var kv in Lin)   c.Lin  [kv.Key] = kv.Value;
        foreach (var kv in Flip)  c.Flip [kv.Key] = kv.Value;
        foreach (var kv in Vis)   c.Vis  [kv.Key] = kv.Value;
        foreach (var kv in Pt)    c.Pt   [kv.Key] = kv.Value;
        foreach (var kv in Rot)   c.Rot  [kv.Key] = kv.Value;
        foreach (var kv in Look)  c.Look [kv.Key] = kv.Value;
        foreach (var kv in XYd)   c.XYd  [kv.Key] = kv.Value;
        foreach (var k  in Forced) c.Forced.Add(k);
        return c;
    }
}
