/*
 * Turns the structural concrete members of a drawing into solid geometry, either as 3-D parts
 * carrying an ACIS body or as flat records of outline, mesh and bottom/top elevations. KcSolids
 * derives storey levels from the project and gathers door and window openings. It then collects
 * member bodies from KcBodies, structural columns and walls from StructCols, and beams from
 * BeamBodies. KcBodies, StructCols and BeamSrc share one Extra that holds data read from the
 * drawing. AddKc and AddHull move a body's parts into a Result, cutting slab holes and building
 * prisms for outlines that are not four-sided.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables.Collections;
using CSMath;
using Clipper2Lib;
using Def = TorvoLia.Acad;

namespace Dalmerix.Studio;

public static partial class Kt3D
{
    // Thêm các khối bê tông của một cấu kiện vào kết quả; tấm sàn được khoét lỗ theo slabHoles.
    private static void AddKc(Result r, Opts o, KcBody b, Lvl L, int k,
        double dx, double dy, Func<double, PathsD>? slabHoles = null)
    {
        // src is the member's entity, recorded as the source of every part built below.
        var src = b.K.E;
        foreach (var s in b.Parts)
        {
            // A null What is treated as empty, so such a part is never skipped here.
            if (o.Detail < 2 && (s.What ?? "").StartsWith("bê tông lót", StringComparison.Ordinal))
                continue;
            if (s.Q != null && s.Cat == "SAN" && slabHoles != null)
            {
                var holes = slabHoles(s.Zt); // hố ở cao độ MẶT TRÊN của tấm
                // A null or empty hole set falls through to the ordinary outline path below.
                if (holes != null && holes.Count > 0)
                {
                    // The ring is the slab outline moved by dx, dy, the frame the holes come in,
                    // so the overlap test is done there.
                    var ring = new PathD(s.Q.Select(p => new PointD(p[0] + dx, p[1] + dy)));
                    // CHỈ giữ các lỗ giao với tấm này.
                    var own = holes.Where(h =>
                    {
                        var subj = new PathsD();
                        subj.Add(ring);
                        var clip = new PathsD();
                        clip.Add(h);
                        // Any non-empty intersection counts, so a hole that only partly overlaps
                        // the slab is kept too.
                        return Clipper.Intersect(subj, clip, FillRule.NonZero).Count > 0;
                    }).ToList();
                    if (own.Count > 0)
                    {
                        // Loops are built back in the slab's own frame: the outer ring is the
                        // unshifted s.Q and each hole is moved by -dx, -dy. For example, with dx =
                        // 1000 a hole corner at x = 1500 becomes 500. AddG3 receives dx, dy
                        // separately.
                        var doctor = new List<List<double[]>> { s.Q.Select(p => new[] { p[0], p[1] }).ToList() };
                        foreach (var h in own)
                            doctor.Add(h.Select(p => new[] { p.x - dx, p.y - dy }).ToList());
                        // Elevations are passed relative to the level base L.Z0. The continue
                        // skips the plain outline path, so the slab is not added a second time.
                        AddG3(r, o, new G3 { Loops = doctor, Zb = s.Zb - L.Z0, Zt = s.Zt - L.Z0,
                            Layer = s.Layer, What = s.What, Rgb = s.Rgb }, L, k, dx, dy, src, s.Cat);
                        continue;
                    }
                }
            }

            if (s.Q != null)
            {
                // Q is the shifted outline. The four-corner case still hands the unshifted s.Q to
                // AddG3 together with dx, dy, while the prism branch uses Q directly.
                var Q = Shift(s.Q, dx, dy);
                if (Q.Count == 4)
                    AddG3(r, o, new G3
                    {
                        Q = s.Q, Zb = s.Zb - L.Z0, Zt = s.Zt - L.Z0,
                        Layer = s.Layer, What = s.What, Rgb = s.Rgb
                    }, L, k, dx, dy, src, s.Cat);
                else
                {
                    // đa giác bất kỳ: dựng lăng trụ theo viền.
                    int n = Q.Count;
                    // Vertices 0..n-1 form the bottom ring at Zb and n..2n-1 the top ring at Zt.
                    // Both are absolute elevations here, not the level-relative values given to
                    // AddG3.
                    var pts = new List<double[]>();
                    foreach (double z in new[] { s.Zb, s.Zt })
                        foreach (var q in Q) pts.Add(new[] { q[0], q[1], z });
                    var faces = new List<int[]>
                    {
                        Enumerable.Range(0, n).ToArray(),
                        Enumerable.Range(n, n).ToArray()
                    };
                    for (int i = 0; i < n; i++)
                    {
                        // j wraps to 0 so the last side closes the ring; for n = 3 the sides are
                        // [0,1,4,3], [1,2,5,4] and [2,0,3,5].
                        int j = (i + 1) % n;
                        faces.Add([i, j, n + j, n + i]);
                    }

                    AddHull(r, o, pts, faces, s, L, k, src);
                }
            }
            else if (s.Pts != null)
                AddHull(r, o, s.Pts.Select(p => new[] { p[0] + dx, p[1] + dy, p[2] }).ToList(),
                    s.Faces!.Select(f => (int[])f.Clone()).ToList(), s, L, k, src);
        }
    }

    private static void AddHull(Result r, Opts o,
        List<double[]> pts, List<int[]> faces, KcSolid s, Lvl L, int k, Entity src)
    {
        // OrientHull runs on the same lists that the Part then keeps and that Polyhedron receives.
        OrientHull(pts, faces);
        var P = new Part
        {
            Layer = s.Layer,
            Storey = L.Name,
            What = s.What,
            Src = src,
            Level = k,
            Rgb = s.Rgb,
            HullPts = pts,
            HullFaces = faces,
            Cat = s.Cat
        };
        // With QuadOnly no ACIS body is built and the part is kept with only its hull. Otherwise a
        // failed Polyhedron call drops the part, because the return skips the Add.
        if (!o.QuadOnly)
            try
            {
                P.B = AcisWriter.Polyhedron(pts, faces);
            }
            catch
            {
                return;
            }

        r.Parts.Add(P);
    }

    /// <summary>
    ///     Các vật thể bê tông ra DỮ LIỆU PHẲNG: đa giác hoặc lưới, cao độ đáy/đỉnh,
    ///     nhãn, loại và tầng. Dùng chung <see cref="KcMembers.Inst" />,
    ///     <see cref="KcBodies" />, cột/vách kết cấu và dầm.
    /// </summary>
    public static List<KcSolidPub> KcSolids(CadDocument doc, bool flat = false)
    {
        var r = new List<KcSolidPub>();
        var prj = KcMembers.ProjectOf(doc);
        // Without a project the result is an empty list, not null.
        if (prj == null) return r;
        var o = new Opts();
        var res = new Result();
        var lv = new List<Lvl>();
        // flat skips storeys entirely, which leads to the single catch-all level below.
        var sts = flat ? new List<TorvoLia.Storey>() : TorvoLia.Storeys.Get(prj);
        for (int k = 0; k < sts.Count; k++)
        {
            var s = sts[k];
            if (!s.HasRegion) continue;
            // Elevations are multiplied by 1000. The top is the next storey's base, or DefH above
            // the base for the last storey.
            double z0 = s.Elev * 1000, z1 = k + 1 < sts.Count ? sts[k + 1].Elev * 1000 : z0 + o.DefH;
            // A gap under 500 falls back to DefH: elevations 0 and 0.3 give z0 = 0 and z1 = 300,
            // which becomes 3300 with the default options.
            if (z1 - z0 < 500) z1 = z0 + o.DefH;
            lv.Add(new Lvl
            {
                Name = s.Name, Z0 = z0, Z1 = z1, Ox = s.Ox, Oy = s.Oy,
                Box = [s.X0, s.Y0, s.X1, s.Y1]
            });
        }

        bool tang = lv.Count > 0;
        if (!tang)
            lv.Add(new Lvl { Name = "", Z0 = 0, Z1 = o.DefH, Box = [-1e15, -1e15, 1e15, 1e15] });

        // Lỗ khoét cửa/cửa sổ.
        var ops = new List<Op>();
        foreach (var ins in doc.Entities.OfType<Insert>())
        {
            if (!Kx.Has(ins, "KT_OPENING")) continue;
            var f6 = KtEdit.Footprint(ins, 0, out _);
            if (f6 == null) continue;
            bool win = KtModel.Ly(ins) == "KT-CUA-SO";
            var q13 = Kx.Values(ins, "KT_QTY").OfType<double>().ToList();
            // Values are read as [height, sill]. A door takes the stored sill as is, even 0; a
            // window takes it only when positive, else WinSill. For example, a window storing
            // [1500, 0] gets sill 900 and height 1500.
            double sill = q13.Count >= 2 && (!win || q13[1] > 0) ? q13[1] : (win ? o.WinSill : 0);
            // A missing or non-positive height falls back to WinH for windows or DoorH for doors.
            double oh = q13.Count >= 1 && q13[0] > 0 ? q13[0] : (win ? o.WinH : o.DoorH);
            // The centre is the midpoint of the coordinate pairs at F[0..1] and F[4..5].
            ops.Add(new Op
            {
                F = f6, Sill = sill, H = oh, Win = win,
                Cx = (f6[0] + f6[4]) / 2, Cy = (f6[1] + f6[5]) / 2, E = ins
            });
        }

        // The same Extra goes to KcBodies, StructCols and BeamSrc, so whatever they cache on it,
        // such as the beam insert index, is built once per call.
        var ex = new Extra { Doc = doc };
        // tên tầng chỉ ghi khi bản vẽ có tầng.
        Func<string, string> LV = n => tang ? n : "";
        // Each body part becomes one record; the storey name is taken from lv by the body's Level
        // index.
        foreach (var B in KcBodies(doc, lv, o, [], ops, ex, res))
            foreach (var cs in B.Parts)
                r.Add(new KcSolidPub
                {
                    Src = B.K.E, Type = B.K.It.Type, What = cs.What, Cat = cs.Cat,
                    Level = LV(lv[B.Level].Name),
                    Q = cs.Q, Pts = cs.Pts, Faces = cs.Faces, Zb = cs.Zb, Zt = cs.Zt
                });

        // Cột/vách phẳng.
        foreach (var cc in StructCols(ex))
        {
            var hh = lv.FirstOrDefault(l => Inside(l.Box, cc.Cx, cc.Cy));
            // A column goes to the first level whose box contains its centre and spans that
            // level's full height. A column outside every box is dropped.
            if (hh == null) continue;
            r.Add(new KcSolidPub
            {
                Src = cc.E, Type = cc.What.StartsWith("vách", StringComparison.Ordinal) ? "vach" : "cot",
                What = cc.What, Cat = "COT", Level = LV(hh.Name), Q = cc.Q, Zb = hh.Z0, Zt = hh.Z1
            });
        }

        // Dầm: khối của mỗi dầm ở tầng đầu tiên có khối.
        List<TorvoLia.BeamBody> bodies;
        // If BeamBodies throws, beams are left out but all other records are still returned.
        try
        {
            bodies = BeamBodies(doc);
        }
        catch
        {
            bodies = new List<TorvoLia.BeamBody>();
        }

        foreach (var b in bodies)
        foreach (var ly in lv)
        {
            var tb = BeamBoxes(b, ly);
            if (tb.Count == 0) continue;

            // The source is null when no matching block insert is found.
            var bIns = BeamSrc(ex, b) as Insert;
            foreach (var (q, z0, z1, span) in tb)
                r.Add(new KcSolidPub
                {
                    Src = bIns, Type = "dam", What = "dầm " + b.It?.Name, Cat = "DAM",
                    Level = LV(ly.Name), Q = q, Zb = z0, Zt = z1, Span = span
                });
            // Only the first level where BeamBoxes yields boxes is used, so a beam is never
            // repeated on later storeys.
            break;
        }

        return r;
    }

    private static Entity? BeamSrc(Extra ex, TorvoLia.BeamBody b)
    {
        // The index of beam block inserts is built once per Extra, keyed by insertion X and Y
        // rounded to one decimal. For example, (1234.56, 78.94) is filed under 1234.6 and 78.9.
        if (ex.BeamIns == null)
        {
            ex.BeamIns = new();
            foreach (var e in ex.Doc.Entities.OfType<Insert>())
                if (e.Block?.Name.StartsWith("DALMERIX_", StringComparison.OrdinalIgnoreCase) == true
                    && e.Block.Name.IndexOf("_S", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string kh = Math.Round(e.InsertPoint.X, 1) + "|" + Math.Round(e.InsertPoint.Y, 1);
                    if (!ex.BeamIns.TryGetValue(kh, out var g)) ex.BeamIns[kh] = g = [];
                    g.Add(e);
                }
        }

        // A beam with no item, or with no insert at its rounded start point, gives null; both
        // points must round to the same key to match.
        if (b.It == null || !ex.BeamIns.TryGetValue(
                Math.Round(b.S.X, 1) + "|" + Math.Round(b.S.Y, 1), out var list)) return null;
        string pre = "DALMERIX_" + Def.SafeName(b.It.Name) + "_S";
        // The test on the sine of the angle difference accepts any multiple of π, so an insert
        // turned half a turn still matches.
        return list.FirstOrDefault(i =>
            i.Block!.Name.StartsWith(pre, StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(Math.Sin(i.Rotation - b.S.Rot)) < 1e-6);
    }

    private sealed class Item
    {
        public Entity E = null!;

        public List<List<Seg>> Face = null!;
        // face[0]=outer, [1..]=holes

        public double Cx, Cy, H;
    }

    /// <summary>Tùy chọn dựng 3-D.</summary>
    public sealed class Opts
    {
        /// <summary>
        /// DefH is the level height used when storeys are missing, for the last storey, or when
        /// storeys lie under 500 apart.
        /// </summary>
        public double Slab = 120, DoorH = 2200, WinSill = 900, WinH = 1400, RailH = 1100, DefH = 3300;

        public double Px, Py;
        public double[]? Win;
        public bool AtFirst;

        public bool DoorDetail = true;
        /// <summary>Độ chi tiết — dưới 2 thì bỏ bê tông lót.</summary>
        public int Detail = 2;

        public Dictionary<string, DMat>? Lib;

        /// <summary>
        /// QuadOnly makes AddHull keep only the hull and skip building the ACIS body.
        /// </summary>
        public bool QuadOnly;
    }

    /// <summary>Một vật 3-D BRep + truy vết nguồn.</summary>
    public sealed class Part
    {
        /// <summary>
        /// B stays null for parts built with QuadOnly.
        /// </summary>
        public AcisWriter.Brep? B;

        public string Layer = null!;
        public string? Storey;
        public string What = null!;
        public Entity Src = null!;
        public int Level;
        public DMat M;
        public List<double[]>? Quad;
        public double Zb, Zt;
        public List<double[]>? HullPts; // lăng trụ thực (không hộp bao)
        public List<int[]>? HullFaces;
        public string Cat = null!;
        public KtLights.Lamp? Lamp;
        public int Rgb = -1;
    }

    /// <summary>Kết quả dựng — nguồn cho exporter + báo cáo.</summary>
    public sealed class Result
    {
        public readonly List<Part> Parts = [];
        public readonly List<string> Warn = [];
        public readonly List<Lvl> Levels = [];
        public int Storeys, Walls, Cols, Ops, Stairs, Slabs, Rails, Roofs, RoofJoins, Dormers, Kc, Stacked, SketchFloors;
        public int Shafts, Lights;
        public int FloorHoles; // số hố khoét sàn.

        public double Px, Py;
        public bool ByTang;

        /// <summary>
        /// Returns [minX, minY, minZ, maxX, maxY, maxZ] from ACIS vertices, or from Quad corners at
        /// both Zb and Zt when a part has no body. Parts with neither, such as QuadOnly hulls, are
        /// not counted.
        /// </summary>
        public double[] Box()
        {
            var X = new[] { 1e300, 1e300, 1e300, -1e300, -1e300, -1e300 };

            foreach (var p in Parts)
                if (p.B != null)
                {
                    foreach (var v in p.B.V)
                        for (int i = 0; i < 3; i++)
                        {
                            X[i] = Math.Min(X[i], v[i]);
                            X[i + 3] = Math.Max(X[i + 3], v[i]);
                        }
                }
                else if (p.Quad != null)
                    foreach (var q in p.Quad)
                    foreach (var z in new[] { p.Zb, p.Zt })
                    {
                        var v = new[] { q[0], q[1], z };
                        for (int i = 0; i < 3; i++)
                        {
                            X[i] = Math.Min(X[i], v[i]);
                            X[i + 3] = Math.Max(X[i + 3], v[i]);
                        }
                    }

            // If nothing contributed, the minima stay above the maxima and null is returned.
            return X[0] > X[3] ? null! : X;
        }
    }

    /// <summary>Lỗ cửa/cửa sổ trên tường.</summary>
    private sealed class Op
    {
        public double[] F = null!;
        public double Sill, H;
        public bool Win, Lomo;

        public bool NoCut;

        public double Cx, Cy;
        public ACadSharp.Entities.Entity E = null!;
    }

    /// <summary>Cầu thang.</summary>
    private sealed class St
    {
        public KtStair.ViewRec? V;

        public TorvoLia.StairP? P;
        public double Bx, By, Ang;
        public Entity Src = null!;
    }

    /// <summary>Tầng: cao độ đáy/đỉnh, gốc và vùng mặt bằng.</summary>
    public sealed class Lvl
    {
        public string Name = null!;
        public double Z0, Z1, Ox, Oy;
        /// <summary>
        /// Box is [x0, y0, x1, y1], tested against member centres when a level is chosen.
        /// </summary>
        public double[] Box = null!;
    }

    /// <summary>Dữ liệu phụ thu thập từ bản vẽ khi dựng.</summary>
    private sealed class Extra
    {
        public CadDocument Doc = null!;
        public List<TorvoLia.BeamBody>? Beams;
        /// <summary>
        /// Filled on first use by BeamSrc, mapping a rounded insertion point to the beam inserts
        /// found there.
        /// </summary>
        public Dictionary<string, List<Insert>>? BeamIns;
        public List<KcCol>? KcCols;
        public Dictionary<int, PathsD>? ShaftCut;
        public readonly List<Tuple<Entity, List<double[]>, bool, KtElems.Rail>> Rails = [];
        public readonly List<Tuple<Entity, List<double[]>, KtElems.Curtain>> Curtains = [];
        public readonly List<Tuple<Entity, List<XY>, KtElems.Ramp>> Ramps = [];
        public readonly List<Tuple<Entity, Entity>> Plasters = [];
        public readonly List<Hatch> Floors = [];
        public readonly List<MText> Ceils = [];
        public readonly List<Insert> Lights = [];
    }

    private sealed class Cutter
    {
        public PathsD P = null!;
        public double Zb, Zt;
        public double[] Bb = null!;
    }

    /// <summary>Cột/vách kết cấu.</summary>
    private sealed class KcCol
    {
        public Insert E = null!;
        public List<double[]>? Q;
        public double Cx, Cy;
        public string What = null!;
    }

    private sealed class KcSolid
    {
        public List<double[]>? Q;
        public List<double[]>? Pts;
        public List<int[]>? Faces;
        public double Zb, Zt;
        public string Layer = null!;
        public string What = null!;
        public string Cat = null!;
        public int Rgb = -1;
    }

    private sealed class KcBody
    {
        public KcMembers.Inst K = null!;
        public int Level;
        public List<double[]>? SlabPoly;
        public double SlabTop;
        public bool Found;
        public TorvoLia.StairP? Stair;
        public readonly List<KcSolid> Parts = [];
    }

    /// <summary>Vật thể bê tông phẳng: Q là đa giác đáy, hoặc Pts+Faces là lưới;
    ///     Zb/Zt là cao độ đáy/đỉnh.
    /// </summary>
    public sealed class KcSolidPub
    {
        /// <summary>
        /// Src is null for beams that have no matching insert.
        /// </summary>
        public Insert Src = null!;
        public string Type = null!;
        public string What = null!;
        public string Cat = null!;
        /// <summary>
        /// Level is empty when the drawing has no storeys.
        /// </summary>
        public string Level = null!;
        public List<double[]>? Q;
        public List<double[]>? Pts;
        public List<int[]>? Faces;
        public double Zb, Zt;
        /// <summary>
        /// Span is set only on beam records, from BeamBoxes.
        /// </summary>
        public int Span;
    }
}
