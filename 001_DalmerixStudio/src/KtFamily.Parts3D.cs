/*
 * Turns the evaluated family geometry behind a block Insert into 3D output, and supplies small
 * builders for family definitions. Each of the three public methods first resolves the Insert's
 * family instance, then the family definition from the Insert's document, then evaluates it with
 * the instance's type and values. Any of these steps failing ends the method early. The evaluated
 * boxes and triangle solids are then placed in one of three ways: relative to a door opening, as
 * world footprints, or as coloured items added to a Model3D. The remaining helpers build
 * parameter, element, plane and constraint records whose coordinates are expression strings.
 */
using ACadSharp.Entities;
using Anthropic;
using Clipper2Lib;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dalmerix.Studio {
  public static partial class KtFamily {
    /// <summary>Các mảnh 3D của cửa từ family gắn với Insert, đặt theo khung `KT_OPENING`
    /// (3 giá trị). Thiếu family/khung → null.</summary>
    public static List<KtDoor3D.Piece> DoorPieces(Insert ins, out double dw, out double dt) { dw = dt = 0; var it = InstanceOf(ins); if (it == null || ins.Document == null) return null; var d = Get(ins.Document, it.Family); if (d == null) return null; var r = Eval(d, string.IsNullOrEmpty(it.Type) ? null : it.Type, it.Vals); if (!r.Ok) return null; var kTho = Kx.Values(ins, "KT_OPENING").OfType<double>().ToList(); if (kTho.Count != 3) return null;
      // Opening values are read as [offset, width, thickness]. For example, [0.3, 0.9, 0.2] gives
      // fx = 0.3 and zBot = 0.2/2 + 0.01 = 0.11, so dw = 0.9 and dt = 0.22. Family X shifts by
      // -fx, and family Y is raised by zBot.
      double fx = kTho[0], zBot = kTho[2] / 2.0 + 0.01; dw = kTho[1]; dt = kTho[2] + 0.02; var outp = new List<KtDoor3D.Piece>();
      foreach (var b in r.Boxes) outp.Add(new KtDoor3D.Piece { S0 = b.X0 - fx, S1 = b.X1 - fx, T0 = b.Y0 + zBot, T1 = b.Y1 + zBot, Z0 = b.Z0, Z1 = b.Z1, Layer = b.Glass ? "KT-3D-KINH" : "KT-3D-CUA", What = b.Name, Rgb = b.Rgb });
      // Vertices are read in (x, y, z) triples, and any trailing incomplete triple is dropped. The
      // piece extents come from the shifted triangles' bounds, with bb[0..2] used as the lower
      // S/T/Z values and bb[3..5] as the upper ones.
      foreach (var sd in r.Solids) { var tri = new List<double>(sd.T.Count); for (int i = 0; i + 2 < sd.T.Count; i += 3) { tri.Add(sd.T[i] - fx); tri.Add(sd.T[i + 1] + zBot); tri.Add(sd.T[i + 2]); } var bb = KtFamGeo.Bounds(tri); outp.Add(new KtDoor3D.Piece { S0 = bb[0], S1 = bb[3], T0 = bb[1], T1 = bb[4], Z0 = bb[2], Z1 = bb[5], Layer = sd.Glass ? "KT-3D-KINH" : "KT-3D-CUA", What = sd.Name, Rgb = sd.Rgb, Tris = tri }); }
      return outp;
    }

    /// <summary>Hộp thế giới (footprint đã quay/co theo Insert) của mọi hộp và khối của family.</summary>
    public static List<WBox> WorldBoxes(Insert ins) {
      var it = InstanceOf(ins); if (it == null || ins.Document == null) return null;
      var d = Get(ins.Document, it.Family); if (d == null) return null;
      var r = Eval(d, string.IsNullOrEmpty(it.Type) ? null : it.Type, it.Vals); if (!r.Ok) return null;
      // Insert rotation is used in radians, as Math.Cos and Math.Sin expect.
      var cos = System.Math.Cos(ins.Rotation); var sin = System.Math.Sin(ins.Rotation);
      double xSc = ins.XScale, ySc = ins.YScale;
      // Maps a local point by scaling, then rotating, then adding the insertion point. For
      // example, (1, 0) with XScale 2 and rotation π/2 gives a = 2, b = 0, which lands at
      // InsertPoint + (0, 2).
      Func<double, double, double[]> W = (x, y) => { double a = x * xSc, b = y * ySc; return new[] { ins.InsertPoint.X + a * cos - b * sin, ins.InsertPoint.Y + a * sin + b * cos }; };
      // Solids are reduced to their bounding boxes, so every result has a four-corner world
      // footprint P. Each result also keeps its unrotated local extents.
      return r.Boxes.Concat(r.Solids.Select(s => { var h = KtFamGeo.Bounds(s.T); return new Box { Name = s.Name, X0 = h[0], Y0 = h[1], Z0 = h[2], X1 = h[3], Y1 = h[4], Z1 = h[5], Rgb = s.Rgb, Glass = s.Glass }; }))
        .Select(b => new WBox { P = new[] { W(b.X0, b.Y0), W(b.X1, b.Y0), W(b.X1, b.Y1), W(b.X0, b.Y1) }, Z0 = b.Z0, Z1 = b.Z1, X0 = b.X0, X1 = b.X1, Y0 = b.Y0, Y1 = b.Y1, Glass = b.Glass, Name = b.Name, Rgb = b.Rgb })
        .ToList();
    }

    /// <summary>Thêm mỗi hộp/khối của family thành Item riêng trong mô hình 3D, dịch thêm
    /// `dx/dy` và nâng `z0`. Trả số phần đã thêm (-1: không có family).</summary>
    public static int AddItems(Model3D m, Insert ins, int level, double dx, double dy, double z0) {
      var it = InstanceOf(ins); if (it == null || ins.Document == null) return -1;
      var d = Get(ins.Document, it.Family); if (d == null) return -1;
      // A failed evaluation returns 0 rather than -1, so callers can tell a broken family apart
      // from a missing one.
      var r = Eval(d, string.IsNullOrEmpty(it.Type) ? null : it.Type, it.Vals); if (!r.Ok) return 0;
      var cos = System.Math.Cos(ins.Rotation); var sin = System.Math.Sin(ins.Rotation);
      // Item heights add the caller's base level and the insertion Z to each element's own Z
      // range.
      double xSc = ins.XScale, ySc = ins.YScale, z0Item = z0 + ins.InsertPoint.Z;
      Func<double, double, double[]> W = (x, y) => { double a = x * xSc, b = y * ySc; return new[] { ins.InsertPoint.X + dx + a * cos - b * sin, ins.InsertPoint.Y + dy + a * sin + b * cos }; };
      // Only the family category "TAICHO" maps to "KHAC"; every other category is tagged
      // "NOITHAT".
      int drawn = 0; string cat = d.Category == "TAICHO" ? "KHAC" : "NOITHAT";
      foreach (var b in r.Boxes) {
        var fp = new List<double[]> { W(b.X0, b.Y0), W(b.X1, b.Y0), W(b.X1, b.Y1), W(b.X0, b.Y1) };
        // A negative XScale*YScale mirrors the footprint and flips its winding, so reversing the
        // corner order restores the original orientation.
        if ((xSc * ySc) < 0) fp.Reverse();
        var items = KtLive3D.BoxItems(fp, z0Item + b.Z0, z0Item + b.Z1);
        // Boxes that yield no items are skipped and are not counted in the return value.
        if (items.Count == 0) continue;
        // Remembering the item count before adding lets the loop below tag only the items just
        // added.
        int beg = m.Items.Count;
        // Rgb is packed as 0xRRGGBB, and the byte casts keep the low 8 bits of each shift. For
        // example, 0x336699 becomes R 0x33, G 0x66, B 0x99.
        m.AddItems(items, ins, level, new SKColor((byte)(b.Rgb >> 16), (byte)(b.Rgb >> 8), (byte)b.Rgb));
        for (int j = beg; j < m.Items.Count; j++) { m.Items[j].Glass = b.Glass; m.Items[j].Cat = cat; }
        drawn++;
      }
      foreach (var sd in r.Solids) {
        var verts = new List<double>(sd.T.Count);
        for (int i = 0; i + 2 < sd.T.Count; i += 3) { var wx = W(sd.T[i], sd.T[i + 1]); verts.Add(wx[0]); verts.Add(wx[1]); verts.Add(z0Item + sd.T[i + 2]); }
        // Mirrored inserts get their triangles flipped for the same winding reason as the box
        // footprints.
        if ((xSc * ySc) < 0) KtFamGeo.FlipAll(verts);
        int beg = m.Items.Count;
        m.AddItems(new List<Model3D.Item> { KtFamGeo.Item(verts) }, ins, level, new SKColor((byte)(sd.Rgb >> 16), (byte)(sd.Rgb >> 8), (byte)sd.Rgb));
        for (int j = beg; j < m.Items.Count; j++) { m.Items[j].Glass = sd.Glass; m.Items[j].Cat = cat; }
        drawn++;
      }
      return drawn;
    }

    /// <summary>
    /// Yields n+1 points from a0 to a1 inclusive as "x, z" expression strings. For example, n = 2
    /// over 0..3.1416 gives angles "0", "1.571" and "3.142", each formatted with IC.
    /// </summary>
    static IEnumerable<string> ArcPts(string cx, string cz, string r, double a0, double a1, int n) {
      for (int i = 0; i <= n; i++) { double a = a0 + (a1 - a0) * i / n; var s = a.ToString("0.###", IC); yield return $"({cx}) + ({r}) * cos({s}), ({cz}) + ({r}) * sin({s})"; }
    }
    // Solid builder: pts là expressions 2D trên plane `axis`; a0/a1 là khoảng extrude dọc trục còn lại.
    static Elem Ex(string n, string axis, IEnumerable<string> pts, string a0, string a1, string col, bool plan = true, bool voidE = false, string vis = "", bool glass = false) { var e = new Elem { Name = n, Kind = "EXTR", Axis = axis, Color = col, Plan = plan, Void = voidE, Visible = vis, Glass = glass }; e.Pts.AddRange(pts); if (axis == "XZ") { e.Y0 = a0; e.Y1 = a1; } else if (axis == "YZ") { e.X0 = a0; e.X1 = a1; } else { e.Z0 = a0; e.Z1 = a1; } return e; }
    /// <summary>
    /// For a revolve, the axis centre is stored in X0/Y0.
    /// </summary>
    static Elem Rv(string n, string cx, string cy, IEnumerable<string> pts, string col, bool voidE = false, bool plan = true) { var e = new Elem { Name = n, Kind = "REV", X0 = cx, Y0 = cy, Color = col, Void = voidE, Plan = plan }; e.Pts.AddRange(pts); return e; }
    static Param Pm(string n, double v, bool inst = false, string min = "", string max = "", string formula = "", string kind = "L", string note = "") => new() { Name = n, Value = v, Instance = inst, Min = min, Max = max, Formula = formula, Kind = kind, Note = note };
    static Elem Bx(string n, string x0, string x1, string y0, string y1, string z0, string z1, string col, bool plan = true, string vis = "", bool glass = false) => new() { Name = n, Kind = "BOX", X0 = x0, X1 = x1, Y0 = y0, Y1 = y1, Z0 = z0, Z1 = z1, Color = col, Plan = plan, Visible = vis, Glass = glass };
    /// <summary>
    /// Modifies the given element in place, setting its count and step expressions, and returns
    /// that same element.
    /// </summary>
    static Elem Arr(Elem e, string n, string step) { e.N = n; e.Step = step; return e; }
    /// <summary>
    /// Builds the four corners (-a,-t), (a,-t), (a,t), (-a,t) rotated by ang about (cu, cv). Every
    /// input is parenthesised, so compound expressions keep their precedence.
    /// </summary>
    static IEnumerable<string> RotRect(string cu, string cv, string a, string t, string ang) {
      var al = new[] { ("-(" + a + ")", "-(" + t + ")"), ("(" + a + ")", "-(" + t + ")"), ("(" + a + ")", "(" + t + ")"), ("-(" + a + ")", "(" + t + ")") };
      foreach (var u in al) yield return $"({cu}) + {u.Item1}*cos({ang}) - {u.Item2}*sin({ang}), ({cv}) + {u.Item1}*sin({ang}) + {u.Item2}*cos({ang})";
    }
    static Plane Pl(string n, string axis, string f, bool free = false) => new() { Name = n, Axis = axis, Formula = f, Free = free };
    static Con Cn(string kind, string planes, string value = "") => new() { Kind = kind, Planes = planes, Value = value };
  }
}
