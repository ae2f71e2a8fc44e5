/*
 * Builds ray-render inputs from a scene model and an editing camera: a ground height and a camera
 * resized to the output.
 */
namespace Dalmerix.Studio;

public static class KtRayLive {
  /// <summary>
  /// Takes the lowest z (every third coordinate) over face items with points, skipping MONG and
  /// lamp items; 0 when none qualify.
  /// </summary>
  public static double GroundZ(Model3D m) { double zMin = double.MaxValue; if (m != null) foreach (Model3D.Item it in m.Items) if (it.Face && it.P != null && it.Cat != "MONG" && it.Lamp == null) for (int i = 2; i < it.P.Length; i += 3) if (it.P[i] < zMin) zMin = it.P[i]; return zMin != double.MaxValue ? zMin : 0; }
  /// <summary>
  /// Scale sc, e.g. 800/400 = 2, doubles K and the principal offsets; in orthographic mode the eye
  /// sits far along D from T.
  /// </summary>
  public static KtRayRender.Cam CamOf(Camera3D c, int W, int H, double far) { Camera3D cr = c.Copy(); double sc = W / System.Math.Max(1d, c.W); cr.W = W; cr.H = H; cr.K = c.K * sc; cr.Px = c.Px * sc; cr.Py = c.Py * sc; cr.Update(); KtRayRender.Cam cm = new KtRayRender.Cam { W = W, H = H, R = new[] { cr.Rx, cr.Ry, cr.Rz }, U = new[] { cr.Ux, cr.Uy, cr.Uz }, F = new[] { -cr.Dx, -cr.Dy, -cr.Dz }, Cx = W / 2.0 + cr.Px, Cy = H / 2.0 + cr.Py }; if (cr.Persp) { cm.E = new[] { cr.Ex, cr.Ey, cr.Ez }; cm.Fp = cr.F; } else { cm.E = new[] { cr.Tx + cr.Dx * far, cr.Ty + cr.Dy * far, cr.Tz + cr.Dz * far }; cm.Fp = cr.F; cm.OrthoK = System.Math.Max(1e-9, cr.K); } return cm; }
}
