/*
 * Formats a number to at most three decimals in invariant culture, with "?" for NaN or infinity.
 */
using ACadSharp;
using CSMath;

namespace Dalmerix.Studio;
public static partial class ScriptCmds {
    private static string Fx(double v) => (double.IsNaN(v) || double.IsInfinity(v) ? "?" : Math.Round(v, 3).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
}
