using System.Text.Json;
namespace Dalmerix.Studio;
/// <summary>
/// Fields only, with no constructor: callers set each one directly, and the lists start null.
/// </summary>
public sealed class G3 { public List<double[]> Q, Top; public List<List<double[]>> Loops;
  /// <summary>
  /// Rgb alone has an initializer, -1; other numbers start at zero.
  /// </summary>
  public double Zb, Zt, T; public string Layer; public int Rgb=-1; public string What; public List<double> Tris; public DMat M; }
