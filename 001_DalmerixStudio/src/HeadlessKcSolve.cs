/*
 * Runs a self-checking regression of the frame solver, writing one pass or fail line per check to
 * the log and returning the number of failed checks. Small models built with NewModel, J and Fr
 * are solved with KcSolver.Analyze and compared with closed-form results. A copy of the given
 * drawing is then built into a model with KcAnalytic.Build and checked for force and moment
 * balance, agreement with a dense solve, steel design, wind, seismic and modal periods. Last, the
 * PTKC command is driven through EditController on that document, using the earlier counts as a
 * baseline for rerun, undo, redo, save and reopen. Load cases are indexed throughout: 0 to 3 are
 * self weight, superimposed dead load, wall load and live load, and higher indices hold the
 * lateral cases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;

namespace Dalmerix.Studio;

// Kiểm tra tự động bộ giải khung không gian:
//   (1) các mô hình nhỏ có lời giải kinh điển (công-xôn, dầm ngàm, khung cổng,
//       khung chữ L, cột xoay, vách, ô sàn, sàn cứng, P-Δ, phổ phản ứng),
//   (2) nhà phố thật trên bản sao tệp DWG: cân bằng lực và mô men, skyline so
//       với khử Gauss đầy đủ, thiết kế thép, gió và động đất,
//   (3) lệnh PTKC chạy thật: ghi kết quả, hoàn tác / làm lại, lưu và mở lại.
static class HeadlessKcSolve
{
    /// <summary>
    /// Modulus for the hand formulas in kN and m; models from NewModel get E = 27500. Example: a
    /// 0.20 × 0.40 m section gives EI = 27 500 000 · 0.2 · 0.064 / 12 ≈ 29 333 kN·m².
    /// </summary>
    const double E = 27_500_000; // kN/m²

    /// <summary>
    /// Creates one level per elevation, named L0, L1 and so on in order, so a level index passed to
    /// J is the position in zs. Material fields are the same for every small test.
    /// </summary>
    static KcAnalytic.Model NewModel(params double[] zs)
    {
        var m = new KcAnalytic.Model { Mat = "B20", E = 27500, Fy = 400, Rebar = "CB400V" };
        for (var k = 0; k < zs.Length; k++)
            m.Levels.Add(new KcAnalytic.Level { Name = "L" + k, Ascii = "L" + k, Z = zs[k] });
        m.Notes.Add("mô hình thử");
        return m;
    }

    /// <summary>
    /// Adds a joint at the elevation of level lv and returns its Id, which is the joint count after
    /// adding, so Ids run 1, 2, 3 as long as joints are only added here; fix marks a support.
    /// </summary>
    static int J(KcAnalytic.Model m, double x, double y, int lv, bool fix = false)
    {
        var j = new KcAnalytic.Joint { Id = m.Joints.Count + 1, Lv = lv, X = x, Y = y, Z = m.Levels[lv].Z, Fixed = fix };
        m.Joints.Add(j);
        return j.Id;
    }

    /// <summary>
    /// Registers the section under C or D plus the sizes in millimetres, e.g. a 0.20 × 0.40 beam
    /// becomes D200X400, and reuses an existing entry of that name. Lv is always 1; the frame is
    /// returned so the caller can add wall loads.
    /// </summary>
    static KcAnalytic.Frame Fr(KcAnalytic.Model m, string lab, int i, int j, double b, double h, bool col, double ang = 0)
    {
        var sec = (col ? "C" : "D") + Math.Round(b * 1000) + "X" + Math.Round(h * 1000);
        if (!m.FSecs.ContainsKey(sec)) m.FSecs[sec] = new KcAnalytic.FSec { Name = sec, Col = col, B = b, H = h };
        var f = new KcAnalytic.Frame { Label = lab, Sec = sec, Col = col, I = i, J = j, Lv = 1, Ang = ang };
        m.Frames.Add(f); return f;
    }

    /// <summary>
    /// Index of the joint in the solver's node list, −1 if absent. Times 6 it gives the node's
    /// first entry in a displacement vector U[case], where +0, +1 and +2 are the X, Y and Z
    /// translations.
    /// </summary>
    static int NodeOf(KcSolver.Result r, int joint) =>
        r.Nodes.FindIndex(n => n.Joint == joint);
    /// <summary>
    /// The 1e-12 floor keeps an expected value of zero from dividing by zero; the result is then
    /// the absolute error times 1e12.
    /// </summary>
    static double Rel(double a, double b) => Math.Abs(a - b) / Math.Max(1e-12, Math.Abs(b));

    /// <summary>
    /// Every check goes through Ck, which logs one line and counts failures. An exception ends the
    /// run as one more failure, so later checks are not reported.
    /// </summary>
    public static int Run(string dir, string dwg, StringBuilder log)
    {
        Directory.CreateDirectory(dir);
        var bad = 0;
        void Ck(bool ok, string s) { log.AppendLine((ok ? "  ĐẠT  " : "  SAI   ") + s); if (!ok) bad++; }
        try
        {
            // === Mô hình kiểm thừ có lời giải kinh điển ===
            // 1) công-xôn 4 m ngàm một đầu, P 10 kN ở đầu tự do
            var m = NewModel(0, 3);
            // Cantilever along X: j1 fixed at x = 0, j2 free at x = 4 m.
            var j1 = J(m, 0, 0, 1, true); var j2 = J(m, 4, 0, 1);
            Fr(m, "B1", j1, j2, .20, .40, false);
            // The callback loads the solver's node: case 3 (live), component 2 (Z), −10 kN, i.e.
            // downward.
            var r1 = KcSolver.Analyze(m, rr => rr.Nodes[NodeOf(rr, j2)].Load[3][2] = -10);
            var ei = E * .20 * Math.Pow(.4, 3) / 12;
            // PL³/3EI = 10 · 64 / (3 · 29 333) ≈ 7.27 mm.
            var expD = 10d * 4 * 4 * 4 / (3 * ei);
            // Tip Z displacement in case 3, negated so downward is positive.
            var rdisp = -r1.U[3][NodeOf(r1, j2) * 6 + 2];
            var p = r1.Elems[0];
            // LIVE takes case 3 alone. Hogging at the support is negative, so the expected value
            // is −PL = −40.
            var mf = KcSolver.BeamM(p, LIVE, 0);
            // Force component 2 is the shear compared with P. Only its size is checked.
            var shear = KcSolver.Forces(p, LIVE, 1)[2];
            Ck(r1.Error == null && Rel(rdisp, expD) < 1e-9
               && Rel(mf, -40) < 1e-9 && Rel(Math.Abs(shear), 10) < 1e-9,
               string.Create(IC, $"công-xôn 4 m, P 10 kN: võng {rdisp * 1000:0.0000} / PL³/3EI {expD * 1000:0.0000} mm, "
               + $"M ngàm {mf:0.000} / −40, V {shear:0.000}"));

            // 2) dầm ngàm hai đầu dài 6 m (hai đoạn 3 m), tải đều q = 10 trên tường
            var m2b = NewModel(0, 3);
            // The 6 m fixed-fixed span is split into two 3 m elements, so g2 sits at midspan.
            var g1 = J(m2b, 0, 0, 1, true); var g2 = J(m2b, 3, 0, 1); var g3 = J(m2b, 6, 0, 1, true);
            // Wall load entries are {start fraction, end fraction, kN/m}, as the equilibrium sum
            // below reads them. {0, 1, 10} covers the whole element with 10 kN/m in case 2.
            Fr(m2b, "B1", g1, g2, .20, .40, false).Wall.Add(new[] { 0.0, 1, 10 });
            Fr(m2b, "B2", g2, g3, .20, .40, false).Wall.Add(new[] { 0.0, 1, 10 });
            var r2b = KcSolver.Analyze(m2b);
            var pb = r2b.Elems[0];
            var ei2 = E * .20 * Math.Pow(.4, 3) / 12;
            // −qL²/12 = −10 · 36 / 12 = −30 at the clamped end.
            var mEnd = KcSolver.BeamM(pb, WALL, 0);          // gối ngàm
            // x = 3 is the end of the first element, which is midspan, where qL²/24 = 15.
            var mMid = KcSolver.BeamM(pb, WALL, 3);          // giữa dầm
            var sag = -r2b.U[2][NodeOf(r2b, g2) * 6 + 2];    // võng giữa dầm
            // qL⁴/384EI = 10 · 1296 / (384 · 29 333) ≈ 1.15 mm at g2.
            var expSag = 10d * Math.Pow(6, 4) / (384 * ei2);
            var sagHermite = KcSolver.BeamSag(r2b, pb, WALL, 1.5);     // hàm Green, x = 1,5 m
            // This expectation uses the 3 m element length, not the 6 m span: 10 · 1.5² · 1.5² /
            // (24 EI) ≈ 0.072 mm. It is only required to 0.2 %.
            var expSagHermite = 10d * 1.5 * 1.5 * (3 - 1.5) * (3 - 1.5) / (24 * ei2);
            // React[2][2] is the total vertical reaction of case 2 and must equal qL = 60.
            Ck(Rel(mEnd, -30) < 1e-9 && Rel(mMid, 15) < 1e-9 && Rel(sag, expSag) < 1e-9
               && Rel(sagHermite, expSagHermite) < .002 && Rel(r2b.React[2][2], 60) < 1e-12,
               string.Create(IC, $"dầm ngàm hai đầu q 10, L 6: M gối {mEnd:0.0000} / −qL²/12 −30, M giữa {mMid:0.0000} / qL²/24 15, "
               + $"võng giữa {sag * 1000:0.0000} / {expSag * 1000:0.0000} mm, võng x = 1,5 m (Hermite + hàm Green) "
               + $"{sagHermite * 1000:0.0000} / {expSagHermite * 1000:0.0000} mm, phản lực {r2b.React[2][2]:0.000000}"));

            // 3) khung cổng đối xứng chân ngàm, q trên dầm: phương pháp chuyển vị
            double span = 6, h = 3.5, q = 20;
            // Portal: column bases at level 0 are fixed, tops a1 and b1 are at level 1, and the
            // beam carries q in case 2.
            var m3 = NewModel(0, h);
            var cA = J(m3, 0, 0, 0, true); var cB = J(m3, span, 0, 0, true);
            var a1 = J(m3, 0, 0, 1); var b1 = J(m3, span, 0, 1);
            Fr(m3, "C1", cA, a1, .30, .30, true);
            Fr(m3, "C2", cB, b1, .30, .30, true);
            Fr(m3, "B1", a1, b1, .22, .50, false).Wall.Add(new[] { 0.0, 1, q });
            var r3 = KcSolver.Analyze(m3);
            double Iu = Math.Pow(.3, 4) / 12, Iw = .22 * Math.Pow(.5, 3) / 12;
            // Slope-deflection with symmetric rotations: the beam's far end turns the opposite
            // way, so the beam adds 2EI/L. With Iu = 6.75e-4 and Iw ≈ 2.29e-3, E·θ = 60 / (7.71e-4
            // + 7.64e-4). That gives about 30.2 kN·m at the column top, 15.1 at the base and 90 −
            // 30.2 ≈ 59.8 at midspan.
            var thetaA = q * span * span / 12 / (4 * E * Iu / h + 2 * E * Iw / span);
            var mColT = 4 * E * Iu / h * thetaA;       // mô men đầu cột nối dầm
            var mColB = 2 * E * Iu / h * thetaA;       // chân cột
            var c1 = r3.Elems.First(e => e.Label == "C1");
            var b1e = r3.Elems.First(e => e.Label == "B1");
            var mCol = KcSolver.BeamM(b1e, WALL, 0);           // đầu dầm
            // Components 4 and 5 are the bending moments about the two local axes. Adding their
            // sizes gives the moment whichever axis carries it.
            var mColTopSum = Math.Abs(KcSolver.Forces(c1, WALL, h)[4])
                + Math.Abs(KcSolver.Forces(c1, WALL, h)[5]);
            var mColBotSum = Math.Abs(KcSolver.Forces(c1, WALL, 0)[4])
                + Math.Abs(KcSolver.Forces(c1, WALL, 0)[5]);
            // Component 0 is the axial force, negated so compression is positive. By symmetry each
            // column carries q·L/2 = 60 kN.
            var nCol = -KcSolver.Forces(c1, WALL, 0)[0]; // nén dọc cột
            var mSpan = KcSolver.BeamM(b1e, WALL, span / 2);   // giữa dầm
            // The moment checks allow 1 % because the hand method ignores axial shortening, as the
            // log text states.
            Ck(Rel(-mCol, mColT) < .01 && Rel(mColTopSum, mColT) < .01
               && Rel(mColBotSum, mColB) < .01 && Rel(nCol, q * span / 2) < 1e-6
               && Rel(mSpan, q * span * span / 8 - mColT) < .01,
               string.Create(IC, $"khung cổng L 6, h 3,5, q 20: M đầu dầm {mCol:0.00} / −{mColT:0.00}, đỉnh cột {mColTopSum:0.00}, "
               + $"chân cột {mColBotSum:0.00} / {mColB:0.00}, giữa dầm {mSpan:0.00} / {q * span * span / 8 - mColT:0.00}, "
               + $"N cột {nCol:0.000} / 60 kN (phương pháp chuyển vị, bỏ biến dạng dọc)"));

            // 4) khung chữ L nằm ngang: dầm a = 4 m ngàm một đầu, dầm b = 3 m vuông góc
            //    ở đầu kia, P ở mút: võng = Pb³/3EI + Pa³/3EI + Pb²a/GJ, xoắn thanh 1 = P·b.
            double aBeam = 4, bBeam = 3, P = 10;
            // Beam a runs from la to lb along X and beam b from lb to lc along Y, with P at lc.
            // Bending of b, bending of a and twisting of a all add to the tip deflection.
            var m4 = NewModel(0, 3);
            var la = J(m4, 0, 0, 1, true); var lb = J(m4, aBeam, 0, 1);
            var lc = J(m4, aBeam, bBeam, 1);
            Fr(m4, "B1", la, lb, 0.20, 0.40, false);
            Fr(m4, "B2", lb, lc, 0.20, 0.40, false);
            var r4 = KcSolver.Analyze(m4, rr => rr.Nodes[NodeOf(rr, lc)].Load[3][2] = -P);
            var eiL = E * 0.20 * Math.Pow(0.40, 3) / 12;
            // E / 2.4 equals E / (2(1 + ν)) with ν = 0.2.
            const double G = E / 2.4;
            double hB = 0.40, tB = 0.20;
            var ratio = tB / hB;
            // Rectangular torsion constant with r = t/h = 0.5: 0.4 · 0.008 · (1/3 − 0.105 · (1 −
            // 0.0625/12)) ≈ 7.32e-4 m⁴.
            var J3 = hB * tB * tB * tB * (1.0 / 3 - 0.21 * ratio * (1 - Math.Pow(ratio, 4) / 12));
            // Tip terms are 270 / 88 000 ≈ 3.07 mm, 640 / 88 000 ≈ 7.27 mm, and 360 / (GJ ≈ 8 392)
            // ≈ 42.9 mm from the twist of beam a under P·b. The 1e-9 tolerance leaves no room for
            // another torsion constant or shear modulus.
            var expTip = P * bBeam * bBeam * bBeam / (3 * eiL)
                       + P * aBeam * aBeam * aBeam / (3 * eiL)
                       + P * bBeam * bBeam * aBeam / (G * J3);
            var tip = -r4.U[3][NodeOf(r4, lc) * 6 + 2];            // chuyển vị đứng của mút
            // Component 3 is torsion. At x = 1 m along beam a it must equal P·b = 30 kN·m.
            var torsion = Math.Abs(KcSolver.Forces(r4.Elems[0], LIVE, 1.0)[3]);
            Ck(Rel(tip, expTip) < 1e-9 && Rel(torsion, P * bBeam) < 1e-9,
               string.Create(IC, $"khung chữ L ngang 4 + 3 m, P 10 kN: võng mút {tip * 1000:0.000} / Pb³/3EI + Pa³/3EI + Pb²a/GJ {expTip * 1000:0.000} mm, "
               + $"xoắn thanh 1 {torsion:0.000} / 30 kN·m"));

            // 4b) cột công-xôn 300×600 quay 30°, lực X 10 kN ở đỉnh: tách lực theo
            //     hai trục cục bộ, cộng chuyển vị rồi xoay về trục tọa độ.
            double colH = 3, Px = 10, angDeg = 30;
            // Cantilever column 300 × 600 with local axes turned 30°, loaded by 10 kN in X at the
            // top in case 3.
            var m4b = NewModel(0, colH);
            var dcA = J(m4b, 0, 0, 0, true); var dcB = J(m4b, 0, 0, 1);
            Fr(m4b, "C1", dcA, dcB, 0.30, 0.60, true, ang: angDeg);
            var r4b = KcSolver.Analyze(m4b, rr => rr.Nodes[NodeOf(rr, dcB)].Load[3][0] = Px);
            var cosA = Math.Cos(angDeg * Math.PI / 180);
            var sinA = Math.Sin(angDeg * Math.PI / 180);
            var IxC = 0.60 * 0.30 * 0.30 * 0.30 / 12;      // trục yếu
            var IyC = 0.30 * 0.60 * 0.60 * 0.60 / 12;      // trục mạnh
            // The load is split along the turned axes. 10 · cos 30° bends the weak axis and 10 ·
            // sin 30° the strong axis with opposite sign, giving about 2.10 mm and −0.30 mm.
            var dXw = Px * cosA * colH * colH * colH / (3 * E * IxC);      // theo trục cục bộ
            var dYw = -Px * sinA * colH * colH * colH / (3 * E * IyC);
            // Rotating back gives about (1.97, 0.79) mm. Swapping the weak and strong axes, or
            // turning the wrong way, changes both numbers.
            var dXx = cosA * dXw - sinA * dYw;
            var dYx = sinA * dXw + cosA * dYw;
            var nd = NodeOf(r4b, dcB);
            var dxi = r4b.U[3][nd * 6 + 0];
            var dyi = r4b.U[3][nd * 6 + 1];
            Ck(Rel(dxi, dXx) < 1e-9 && Rel(dyi, dYx) < 1e-9,
               string.Create(IC, $"cột 300 × 600 quay 30°, lực X 10 kN: chuyển vị đỉnh ({dxi * 1000:0.0000}, {dyi * 1000:0.0000}) / "
               + $"({dXx * 1000:0.0000}, {dYx * 1000:0.0000}) mm — trục yếu / mạnh đúng chiều"));

            // 4c) vách 3 m × 3 m dày 0,2 m, chân ngàm, lực ngang 100 kN ở một góc
            //     đỉnh: đỉnh dời Ph³/3EI, phản lực đứng = trọng lượng bản thân.
            const double thk = 0.2, wallW = 3, wallH = 3, P2 = 100;
            var mw = NewModel(0, wallH);
            // Wall section: Wall = true with thickness 0.2 m.
            mw.ASecs["W200"] = new KcAnalytic.ASec { Name = "W200", Wall = true, T = thk };
            // Base corners wa and wb are fixed. The panel's corners are listed wa, wb, wc, wd,
            // bottom pair first.
            var wa = J(mw, 0, 0, 0, true); var wb = J(mw, wallW, 0, 0, true);
            var wd = J(mw, 0, 0, 1); var wc = J(mw, wallW, 0, 1);
            var wArea = new KcAnalytic.Area { Label = "W1", Sec = "W200", Wall = true, Lv = 1 };
            wArea.Js.AddRange(new[] { wa, wb, wc, wd });
            mw.Areas.Add(wArea);
            // 100 kN in X at top corner wd, case 3.
            var rwall = KcSolver.Analyze(mw, rr => rr.Nodes[NodeOf(rr, wd)].Load[3][0] = P2);
            var Iw2 = thk * wallW * wallW * wallW / 12;
            // Cantilever over the full 3 m width: I = 0.2 · 27 / 12 = 0.45 m⁴, so Ph³/3EI = 2700 /
            // (3 · 27.5e6 · 0.45) ≈ 0.073 mm.
            var dispW = P2 * wallH * wallH * wallH / (3 * E * Iw2);
            var rxD = rwall.U[3][NodeOf(rwall, wd) * 6];
            var rxC = rwall.U[3][NodeOf(rwall, wc) * 6];
            // Self weight at 25 kN/m³: 25 · 0.2 · 3 · 3 = 45 kN, read from the vertical reaction
            // of case 0.
            var dispS = 25 * thk * wallW * wallH;
            // Both top corners must reach the hand value within 1 %, so the top moves as one piece
            // although only one corner is loaded.
            Ck(Rel(rxD, dispW) < .01 && Rel(rxC, dispW) < .01
               && Rel(rwall.React[0][2], dispS) < 1e-9 && rwall.Unstable == 0,
               string.Create(IC, $"vách 3 × 0,2 × 3 m (cột tương đương + tay cứng), P 100 kN: đỉnh {rxD * 1000:0.00000} / {rxC * 1000:0.00000} / Ph³/3EI {dispW * 1000:0.00000} mm, "
               + $"bản thân {rwall.React[0][2]:0.000} / {dispS:0.000} kN"));

            // 5) ô sàn 4 × 6 m trên 4 dầm: tải tam giác lên dầm ngắn, hình thang lên
            //    dầm dài, đỉnh q·lx/2 = 2 kN/m, tổng phản lực = tải ô sàn
            var m5 = NewModel(0, 3);
            // One 4 × 6 m panel of a 0.1 m slab on four corner columns and four edge beams.
            m5.ASecs["S100"] = new KcAnalytic.ASec { Name = "S100", T = 0.1 };
            var ja1 = J(m5, 0, 0, 0, true); var jb1 = J(m5, 4, 0, 0, true);
            var jc1 = J(m5, 4, 6, 0, true); var jd1 = J(m5, 0, 6, 0, true);
            var ja2 = J(m5, 0, 0, 1); var jb2 = J(m5, 4, 0, 1);
            var jc2 = J(m5, 4, 6, 1); var jd2 = J(m5, 0, 6, 1);
            Fr(m5, "C1", ja1, ja2, .3, .3, true); Fr(m5, "C2", jb1, jb2, .3, .3, true);
            Fr(m5, "C3", jc1, jc2, .3, .3, true); Fr(m5, "C4", jd1, jd2, .3, .3, true);
            Fr(m5, "B1", ja2, jb2, .2, .4, false); Fr(m5, "B2", jb2, jc2, .2, .4, false);
            Fr(m5, "B3", jc2, jd2, .2, .4, false); Fr(m5, "B4", jd2, ja2, .2, .4, false);
            // Only case 1 is loaded by the panel: Sdl 1 kN/m², Live 0.
            var sa = new KcAnalytic.Area { Label = "F1", Sec = "S100", Lv = 1, Sdl = 1, Live = 0 };
            sa.Js.AddRange(new[] { ja2, jb2, jc2, jd2 }); m5.Areas.Add(sa);
            var r5 = KcSolver.Analyze(m5); // phụ tải 1 kN/m² (trường hợp 1)
            // Element load pieces hold start and end positions l[0] and l[1] along the element and
            // a vertical intensity l[4]. Each piece is integrated as intensity × length, negated
            // so downward is positive.
            double LoadAt(string lab) => r5.Elems.First(e => e.Label == lab).Loads[1].Sum(l => -l[4] * (l[1] - l[0]));
            // Largest downward intensity, compared with q·lx/2 = 1 · 4 / 2 = 2 kN/m.
            double PeakAt(string lab) => r5.Elems.First(e => e.Label == lab).Loads[1].Max(l => -l[4]);
            // Short beams take triangles of 4 · 2 / 2 = 4 kN and long beams trapezoids of (6 + 2)
            // / 2 · 2 = 8 kN; 2 · 4 + 2 · 8 = 24 kN = 1 kN/m² · 24 m².
            var d1a = LoadAt("B1"); var d1b = LoadAt("B3");
            var d2a = LoadAt("B2"); var d2b = LoadAt("B4");
            var p1 = PeakAt("B1"); var p2 = PeakAt("B2");
            // Per-beam totals are allowed 1.5 % and peaks 5 %. The total reaction must equal 24 to
            // 1e-9, and SlabFallback must be 0.
            Ck(Rel(d1a, 4) < .015 && Rel(d1b, 4) < .015 && Rel(d2a, 8) < .015 && Rel(d2b, 8) < .015
               && Rel(p1, 2) < .05 && Rel(p2, 2) < .05
               && Rel(r5.React[1][2], 24) < 1e-9 && r5.SlabFallback == 0,
               string.Create(IC, $"ô sàn 4 × 6 m, 1 kN/m²: dầm ngắn {d1a:0.000} / {d1b:0.000} (tam giác 4), dầm dài {d2a:0.000} / {d2b:0.000} "
               + $"(hình thang 8), đỉnh {p1:0.000} / {p2:0.000} kN/m (q·lx/2 = 2), tổng phản lực {r5.React[1][2]:0.000000} / 24"));

            // === Nhà phố thật ===
            // Bản sao, để thao tác không thay đổi tệp gốc
            var dst = Path.Combine(dir, "kcsolve_nguon.dwg");
            // Everything below opens and edits this copy, which is overwritten on each run.
            File.Copy(dwg, dst, overwrite: true);
            File.SetLastWriteTime(dst, DateTime.Now);
            var doc = DalmerixCad.Open(dst);
            // ed wraps the same document; the undo and redo checks near the end go through it.
            var ed = new CadEditor(doc, CadScene.From(doc, "kcsolve"));

            // The timing covers Build plus Analyze; r.Ms, logged beside it, is the solver's own
            // time.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var model = KcAnalytic.Build(doc);
            var r = KcSolver.Analyze(model);
            var ms = sw.Elapsed.TotalMilliseconds;
            // Besides no error and no unstable joint, the check requires more than 100 unknowns.
            Ck(r.Error == null && r.Unstable == 0 && r.Dof > 100,
               $"nhà phố: {model.Notes[0]} → {r.Nodes.Count} nút, {r.Elems.Count} phần tử, "
               + $"{r.Dof} ẩn, profile {r.Profile}, {Math.Round(ms)} ms (giải {Math.Round(r.Ms)} ms)"
               + (r.Error != null ? " — " + r.Error : "")
               + (r.Notes.Count > 0 ? " | " + string.Join(" | ", r.Notes) : ""));

            // Cân bằng lực đứng từng trường hợp: tải đặt = tải tính tay từ dữ liệu = phản lực
            var jOf = model.Joints.ToDictionary(j => j.Id);
            var sSelf = 0.0; var sSdl = 0.0; var sWall = 0.0; var sLive = 0.0;
            foreach (var f in model.Frames)
            {
                var s = model.FSecs[f.Sec];
                var len = Math.Sqrt(Math.Pow(jOf[f.J].X - jOf[f.I].X, 2) + Math.Pow(jOf[f.J].Y - jOf[f.I].Y, 2)
                                    + Math.Pow(jOf[f.J].Z - jOf[f.I].Z, 2));
                // Frame self weight at 25 kN/m³ over the full joint-to-joint length.
                sSelf += 25 * s.B * s.H * len;
                // The covered fraction is scaled by the frame length, e.g. {0, 0.5, 6} on a 4 m
                // beam adds 12 kN.
                foreach (var l in f.Wall) sWall += l[2] * (l[1] - l[0]) * len;
            }
            foreach (var slab in model.Areas.Where(a => !a.Wall))
            {
                double ar = 0;
                // Shoelace sum in plan. Taking the absolute value and halving gives the area
                // whichever way the corners run, e.g. 24 for a 4 × 6 rectangle.
                for (int i = 0; i < slab.Js.Count; i++)
                {
                    var v0 = jOf[slab.Js[i]]; var v1 = jOf[slab.Js[(i + 1) % slab.Js.Count]];
                    ar += v0.X * v1.Y - v1.X * v0.Y;
                }
                ar = Math.Abs(ar) / 2;
                sSelf += 25 * model.ASecs[slab.Sec].T * ar;
                sSdl += slab.Sdl * ar;
                sLive += slab.Live * ar;
            }
            foreach (var wall in model.Areas.Where(a => a.Wall))
            {
                // Wall panels take their plan length from the first two corners and their height
                // from the Z change between the second and third. This matches the bottom, bottom,
                // top, top corner order of the test wall above.
                var pts = wall.Js.Select(id => jOf[id]).ToList();
                var len = Math.Sqrt(Math.Pow(pts[1].X - pts[0].X, 2) + Math.Pow(pts[1].Y - pts[0].Y, 2));
                sSelf += 25 * model.ASecs[wall.Sec].T * len * Math.Abs(pts[2].Z - pts[1].Z);
            }
            // Ordered as cases 0 to 3: self weight, SDL, wall, live.
            var exp = new[] { sSelf, sSdl, sWall, sLive };
            var worst = new List<string>();
            var bal = true;
            for (var t = 0; t < 4; t++)
            {
                // Applied Z is negated so a downward total is positive. React[t][2] must equal it
                // and both horizontal reactions must vanish, all within 1e-7 · max(1, load).
                var ap = -r.Applied[t][2];
                var dead = r.React[t][2];
                _ = r.React[t][3];
                _ = r.React[t][4];

                var ok = Rel(ap, exp[t]) < 1e-9
                    && Math.Abs(ap - dead) < 1e-7 * Math.Max(1, ap)
                    && Math.Abs(r.React[t][0]) < 1e-7 * Math.Max(1, ap) && Math.Abs(r.React[t][1]) < 1e-7 * Math.Max(1, ap);
                bal &= ok;
                worst.Add(string.Create(IC, $"{KcSolver.Cases[t]} {ap:0.0} (dữ liệu {exp[t]:0.0}) ↔ phản lực {dead:0.0}, sai {Math.Abs(ap - dead):0.0e0}"));
            }
            Ck(bal, "cân bằng từng trường hợp (kN): " + string.Join("; ", worst));

            // Tổng mô men quanh gốc của tải phần tử, tải nút và phản lực phải bằng 0
            double balErr = 0;
            for (var t = 0; t < 4; t++)
            {
                double mx = 0, my = 0;
                foreach (var en in r.Elems)
                    foreach (var l in en.Loads[t])
                    {
                        var ni = r.Nodes[en.Ni]; var nj = r.Nodes[en.Nj];
                        // A load piece acts as its resultant at its midpoint, placed by linear
                        // interpolation between the end nodes; a piece from 1 to 3 m on a 4 m
                        // element sits at frac 0.5.
                        var frac = (l[0] + l[1]) / 2 / en.L;
                        var px = ni.X + frac * (nj.X - ni.X);
                        var py = ni.Y + frac * (nj.Y - ni.Y);
                        var fNod = l[4] * (l[1] - l[0]);
                        // A vertical force F at (x, y) gives y·F about X and −x·F about Y. F = −10
                        // kN at y = 2 m adds −20, which React[t][3] must offset with +20.
                        mx += py * fNod; my += -px * fNod;
                    }
                foreach (var n in r.Nodes) { mx += n.Y * n.Load[t][2]; my += -n.X * n.Load[t][2]; }
                balErr = Math.Max(balErr, Math.Max(Math.Abs(mx + r.React[t][3]), Math.Abs(my + r.React[t][4]))
                                          / Math.Max(1, Math.Abs(r.Applied[t][2])));
            }
            Ck(balErr < 1e-6, "cân bằng mô men quanh gốc (sai / tổng tải): " + balErr.ToString("0.0e0", IC));

            // Cùng nhà giải bằng khử Gauss ma trận đầy đủ: chuyển vị phải trùng skyline
            KcSolver.Dense = true;
            KcSolver.Result rDense;
            // The entry-by-entry comparison relies on both builds of the same drawing numbering
            // the unknowns the same way.
            try { rDense = KcSolver.Analyze(KcAnalytic.Build(doc)); }
            finally { KcSolver.Dense = false; }
            double dMax = 0, uMax = 0;
            for (var t = 0; t < 4; t++)
                for (var iv = 0; iv < r.U[t].Length; iv++)
                {
                    dMax = Math.Max(dMax, Math.Abs(r.U[t][iv] - rDense.U[t][iv]));
                    uMax = Math.Max(uMax, Math.Abs(rDense.U[t][iv]));
                }
            // The largest difference must stay below 1e-9 of the largest dense displacement.
            Ck(dMax < 1e-9 * uMax,
               string.Create(IC, $"skyline (Cuthill–McKee ngược + COLSOL) = khử Gauss ma trận đầy đủ: lệch chuyển vị {dMax:0.0e0} / lớn nhất {uMax * 1000:0.000} mm"));

            // Thiết kế thép theo TCVN 5574 cho toàn bộ dầm và cột
            var rows = KcDesign.Run(r, out KcDesign.Mat mat);
            var beams = rows.Where(x => x.Kind == "B").ToList();
            var cols = rows.Where(x => x.Kind == "C").ToList();
            var mNeg = beams.Max(x => x.Mneg);
            var mPos = beams.Max(x => x.Mpos);
            var nMax = cols.Max(x => x.N);
            var beamsAs = beams.Count(x => x.AsTop > 0 || x.AsBot > 0);
            var colsAs = cols.Count(x => x.AsTop > 0);
            // Level 1 holds the lowest columns and Levels.Count − 1 the top ones. The average
            // axial force must drop from bottom to top.
            var colsBot = cols.Where(x => model.Frames[x.Frame].Lv == 1).ToList();
            var colsTop = cols.Where(x => model.Frames[x.Frame].Lv == model.Levels.Count - 1).ToList();
            // Every frame needs a design row and every row some steel. The moment and axial limits
            // are coarse bounds for this building.
            Ck(beams.Count == model.Frames.Count(f => !f.Col) && cols.Count == model.Frames.Count(f => f.Col)
               && beamsAs == beams.Count && colsAs == cols.Count
               && mNeg > 5 && mNeg < 600 && mPos > 5 && mPos < 600
               && colsBot.Average(x => x.N) > colsTop.Average(x => x.N) && nMax < 6000,
               string.Create(IC, $"thép TCVN 5574: {beams.Count} đoạn dầm (M− lớn nhất {mNeg:0.0}, M+ {mPos:0.0} kN·m, "
               + $"As trên lớn nhất {Math.Round(beams.Max(x => x.AsTop))} mm²), {cols.Count} cột-tầng (N chân {colsBot.Average(x => x.N):0} "
               + $"> đỉnh {colsTop.Average(x => x.N):0} kN, As tổng lớn nhất {Math.Round(cols.Max(x => x.AsTop))} mm²) — "
               + $"{mat.Concrete} Rb {mat.Rb.ToString()}, Rs {mat.Rs.ToString()}"));

            // As dầm 220 × 450, a = 50 mm: αm = M / (Rb·b·h0²), ξ = 1 − √(1 − 2αm), As = ξ·Rb·b·h0 / Rs
            var asBeam = KcDesign.BeamAs(mat, 100, 0.22, 0.45, 0.05, out _);
            // M = 100 kN·m = 1e8 N·mm, b = 220 and h0 = 450 − 50 = 400 mm give αm = 1e8 / (11.5 ·
            // 220 · 400²) ≈ 0.247, ξ = 1 − √(1 − 0.494) ≈ 0.289 and As ≈ 0.289 · 11.5 · 220 · 400
            // / 350 ≈ 835 mm². The 1e-12 match requires mat to carry Rb 11.5 and Rs 350.
            double h0 = 400;
            var alphaM = 1e8 / (11.5 * 220 * h0 * h0);
            var xi = 1 - Math.Sqrt(1 - 2 * alphaM);
            var asHand = xi * 11.5 * 220 * h0 / 350;
            Ck(Rel(asBeam, asHand) < 1e-12 && asHand > 800 && asHand < 900,
               string.Create(IC, $"As dầm 220 × 450, M 100 kN·m: {asBeam:0.0} mm² (αm {alphaM:0.0000}, ξ {xi:0.0000})"));

            // === Nhà 1 tầng 4 × 4 m, 4 cột 300 × 300, sàn tuyệt đối cứng ===
            var m6 = NewModel(0, 3);
            m6.ASecs["S100"] = new KcAnalytic.ASec { Name = "S100", T = 0.1 };
            int[] bot = { J(m6, 0, 0, 0, true), J(m6, 4, 0, 0, true), J(m6, 4, 4, 0, true), J(m6, 0, 4, 0, true) };
            int[] top = { J(m6, 0, 0, 1), J(m6, 4, 0, 1), J(m6, 4, 4, 1), J(m6, 0, 4, 1) };
            for (var k = 0; k < 4; k++)
                Fr(m6, "C" + (k + 1), bot[k], top[k], 0.3, 0.3, true);
            var a6 = new KcAnalytic.Area { Label = "F1", Sec = "S100", Lv = 1, Sdl = 0, Live = 0 };
            a6.Js.AddRange(top);
            m6.Areas.Add(a6);
            // Seismic only, method 'T', soil C, q = 3.3, accidental torsion off.
            var latT = new KcSolver.Lateral { Seismic = true, AgR = 0.1, Soil = 'C', Q = 3.3, Method = 'T', Torsion = false };
            // 10 kN in X at one corner in case 3; the lateral settings add the seismic cases to
            // the same analysis.
            var r6 = KcSolver.Analyze(m6, rr => rr.Nodes[NodeOf(rr, top[0])].Load[3][0] = 10, latT);
            var eiC = E * Math.Pow(0.3, 4) / 12;
            // No beams join the column tops, so each column is a cantilever of 3EI/h³. Four give
            // 12EI/h³ = 8 250 kN/m, and 10 / 8 250 ≈ 1.21 mm is the expected mean.
            var expAvg = 10d * 3 * 3 * 3 / (12 * eiC);
            // X displacement of each top. A corner load can also twist the rigid floor, so only
            // tops on the same y line (0 and 1, 2 and 3) must match.
            var tops = top.Select(t => r6.U[3][NodeOf(r6, t) * 6]).ToList();
            var kCol = 12 * eiC / (3 * 3 * 3);
            // Single-mass period 2π√(W/g / k), using the level weight from the solver.
            var tHand = 2 * Math.PI * Math.Sqrt(r6.Levels[0].W / 9.81 / kCol);
            // ag = 0.981 m/s² is AgR 0.1 times 9.81. Fb is Sd(T1) times total mass times LamX.
            var fbHand = KcSolver.Sd(r6.T1x, 0.981, 'C', 3.3) * r6.MassT * r6.LamX;
            // Diaph must be 6, one rigid bar per pair of the four top joints. Case 6 is seismic X,
            // whose base shear must equal FbX.
            Ck(Math.Abs(tops[0] - tops[1]) < 0.001 * Math.Abs(tops[0]) && Math.Abs(tops[2] - tops[3]) < 0.001 * Math.Abs(tops[0])
               && Rel(tops.Average(), expAvg) < .002 && r6.Diaph == 6 && Rel(r6.T1x, tHand) < .002
               && Rel(r6.FbX, fbHand) < 1e-12 && Rel(-r6.React[6][0], r6.FbX) < 1e-9,
               string.Create(IC, $"sàn tuyệt đối cứng: lực ngang 10 kN tại một góc → 4 đỉnh dời {string.Join(" / ", tops.Select(d => (d * 1000).ToString("0.0000", IC)))} mm "
               + $"(tịnh tiến + xoay; trung bình {tops.Average() * 1000:0.0000} / P·h³/12EI {expAvg * 1000:0.0000}), {r6.Diaph} thanh dàn cứng; "
               + $"T1 dạng {r6.T1x:0.0000} (Rayleigh {r6.T1xRay:0.0000}) / 2π√(m/k) {tHand:0.0000} s; Fb {r6.FbX:0.00} kN = phản lực ngang {-r6.React[6][0]:0.00}"));

            // Dạng dao động: hai dạng tịnh tiến trùng chu kỳ, dạng xoắn ngắn hơn, chu kỳ giảm dần
            var modeX = r6.Modes.OrderByDescending(md => md.MX).First();
            var sameT = r6.Modes.Where(md => Rel(md.T, modeX.T) < 1e-6).ToList();
            // The mode with the largest MR is torsional. Its MR must exceed 0.999 and its period
            // be shorter than the sway period, and the Zip requires Modes sorted by decreasing
            // period.
            Ck(r6.Modes.Count >= 3 && sameT.Count == 2 && Rel(modeX.T, tHand) < .002
               && Rel(r6.ModalSumX, 1) < 1e-6 && Rel(r6.ModalSumY, 1) < 1e-6 && Rel(sameT.Sum(md => md.MX), 1) < 1e-6
               && r6.Modes.Max(md => md.MR) > .999 && r6.Modes.OrderByDescending(md => md.MR).First().T < modeX.T
               && Rel(r6.T1x, modeX.T) < 1e-12 && Rel(r6.T1xRay, modeX.T) < .002
               && r6.Modes.Zip(r6.Modes.Skip(1), (a, b) => a.T >= b.T).All(b => b),
               string.Create(IC, $"dạng dao động 1 tầng: {r6.Modes.Count} dạng, T {string.Join(" / ", r6.Modes.Take(4).Select(md => md.T.ToString("0.0000", IC)))} s "
               + $"(dạng X {modeX.T:0.0000} = 2π√(m/k) {tHand:0.0000}, {sameT.Count} dạng trùng T: Σ MX {100 * sameT.Sum(md => md.MX):0.00} %, "
               + $"dạng xoắn MR {100 * r6.Modes.Max(md => md.MR):0.00} %), Σ MX / MY {100 * r6.ModalSumX:0.000} / {100 * r6.ModalSumY:0.000} %"));

            // Xoắn ngẫu nhiên: mô men phản lực = e·Fb, tổ hợp EX ± TX làm thay đổi lực cắt chân cột góc
            var latTT = new KcSolver.Lateral { Seismic = true, AgR = 0.1, Soil = 'C', Q = 3.3, Method = 'T', Torsion = true };
            // Same building with accidental torsion. EaX must be 0.2 m here, and cases 8 and 9
            // carry pure torques EaX·FbElfX and EaY·FbElfY with no net shear.
            var rt = KcSolver.Analyze(m6, null, latTT);
            var mzX = rt.EaX * rt.FbElfX;
            var mzY = rt.EaY * rt.FbElfY;
            // 10 combinations in all, 4 of them DD combinations using case 8 and 4 using case 9.
            var torOk = Rel(rt.EaX, 0.2) < 1e-12 && Rel(-rt.React[8][5], mzX) < 1e-7 && Rel(-rt.React[9][5], mzY) < 1e-7
                && Math.Abs(rt.React[8][0]) < 1e-7 * rt.FbX && Math.Abs(rt.React[8][1]) < 1e-7 * rt.FbX
                && rt.All.Count == 10
                && rt.All.Count(cb => cb.Name.StartsWith("DD") && cb.F[8] != 0) == 4
                && rt.All.Count(cb => cb.Name.StartsWith("DD") && cb.F[9] != 0) == 4;
            // First column element; all four columns stand at corners.
            var corner = rt.Elems.First(e => e.Kind == "C");
            // Factor vectors over the 10 cases: EX alone, EX + TX and EX − TX.
            double[] fEx = { 0, 0, 0, 0, 0, 0, 1, 0, 0, 0 };
            double[] fExP = { 0, 0, 0, 0, 0, 0, 1, 0, 1, 0 };
            double[] fExM = { 0, 0, 0, 0, 0, 0, 1, 0, -1, 0 };
            // Shear size at the column base taken as |component 1| + |component 2|.
            var vEx = Math.Abs(KcSolver.Forces(corner, fEx, 0)[1]) + Math.Abs(KcSolver.Forces(corner, fEx, 0)[2]);
            var vExP = Math.Abs(KcSolver.Forces(corner, fExP, 0)[1]) + Math.Abs(KcSolver.Forces(corner, fExP, 0)[2]);
            var vExM = Math.Abs(KcSolver.Forces(corner, fExM, 0)[1]) + Math.Abs(KcSolver.Forces(corner, fExM, 0)[2]);
            // The two torsion signs must move the corner shear apart, and one of them must raise
            // it above EX alone.
            Ck(torOk && Math.Abs(vExP - vExM) > 1e-6 * vEx && Math.Max(vExP, vExM) > vEx,
               string.Create(IC, $"xoắn ngẫu nhiên: e X / Y {rt.EaX:0.000} / {rt.EaY:0.000} m, Mz phản lực TX {-rt.React[8][5]:0.000} = e·Fb {mzX:0.000} kN·m, "
               + $"lực ngang tổng {rt.React[8][0]:0.0e0}; {rt.All.Count} tổ hợp; lực cắt chân cột góc EX {vEx:0.000} → EX ± TX {vExP:0.000} / {vExM:0.000} kN"));

            // P-Δ: thêm 280 kN mỗi đỉnh cột, θ = P·q/(k·h), Fb nhân 1/(1−θ)
            var rp = KcSolver.Analyze(m6, rr => { foreach (var col in top) rr.Nodes[NodeOf(rr, col)].Load[0][2] -= 280; }, latT);
            var wP = rp.Levels[0].W;
            // θ = W · q / (k · h), since the drift is q · V/k. The added 1 120 kN alone gives 1120
            // · 3.3 / (8 250 · 3) ≈ 0.149; W also includes self weight.
            var thHand = wP * 3.3 / (kCol * 3);
            // θ from the solver's level drift and shear: W · DrX / (Vx · h).
            var thDrift = wP * rp.Levels[0].DrX / rp.AmpX / (rp.Levels[0].Vx / rp.AmpX * 3);
            // θ must lie between 0.1 and 0.2 and AmpX equal 1/(1 − θ), e.g. θ = 0.15 gives 1.176.
            // Without the extra load θ stays below 0.1 and AmpX must be exactly 1.
            Ck(rp.ThetaX > 0.1 && rp.ThetaX < 0.2 && Rel(rp.ThetaX, thHand) < .003 && Rel(rp.ThetaX, thDrift) < 1e-9
               && Rel(rp.AmpX, 1 / (1 - rp.ThetaX)) < 1e-12 && Rel(rp.FbX, rp.FbElfX * rp.AmpX) < 1e-12
               && Rel(-rp.React[6][0], rp.FbX) < 1e-9 && r6.ThetaX < 0.1 && r6.AmpX == 1,
               string.Create(IC, $"P-Δ: W {wP:0} kN, θ {rp.ThetaX:0.0000} (tay P·q/(k·h) {thHand:0.0000}), × 1/(1−θ) = {rp.AmpX:0.0000}, "
               + $"Fb {rp.FbElfX:0.00} → {rp.FbX:0.00} kN = phản lực; không thêm tải θ {r6.ThetaX:0.0000}"));

            // Phổ phản ứng 1 tầng: Fb CQC = Sd(T1)·m·Σ MX
            var latP = new KcSolver.Lateral { Seismic = true, AgR = 0.1, Soil = 'C', Q = 3.3, Method = 'P', Torsion = false };
            // Response spectrum, method 'P', without torsion.
            var rsp = KcSolver.Analyze(m6, null, latP);
            var mode1 = rsp.Modes.OrderByDescending(md => md.MX).First();
            // With one storey the CQC shear reduces to Sd at the sway period times mass times the
            // X mass share of the coincident modes.
            var fbSp = KcSolver.Sd(mode1.T, 0.981, 'C', 3.3) * rsp.MassT
                * rsp.Modes.Where(md => Rel(md.T, mode1.T) < 1e-6).Sum(md => md.MX);
            // DEx / 3.3 takes q out of the level displacement and must match Fb/k within 0.3 %.
            // Without torsion there are 6 combinations.
            Ck(rsp.Spectrum && Rel(rsp.FbX, fbSp) < 1e-6 && Rel(Math.Abs(rsp.React[6][0]), rsp.FbX) < 1e-7
               && Rel(rsp.Levels[0].DEx / 3.3, rsp.FbX / kCol) < .003 && rsp.Elems.Any(e => e.Modal[6] != null)
               && rsp.All.Count == 6,
               string.Create(IC, $"phổ phản ứng 1 tầng: Fb CQC {rsp.FbX:0.000} = Sd(T1)·m·Σ MX {fbSp:0.000} kN = |phản lực| {Math.Abs(rsp.React[6][0]):0.000}; "
               + $"CV / q {rsp.Levels[0].DEx / 3.3 * 1000:0.0000} mm ≈ Fb/k {rsp.FbX / kCol * 1000:0.0000} mm"));

            // Phổ thiết kế Sd (nền C, ag = 0,1g, q = 3,3) và hệ số k(z) của gió
            double ag = 0.981, S = 1.15;
            var sdB = ag * S * .7121212121212122;
            var sdC = ag * S * 2.5 / 3.3;
            var sdD = sdC * 0.6;
            var sdE = Math.Max(sdC * 0.6 * 2 / 9, 0.2 * ag);
            var sd01 = KcSolver.Sd(0.1, ag, 'C', 3.3);
            var sd04 = KcSolver.Sd(0.4, ag, 'C', 3.3);
            var sd10 = KcSolver.Sd(1, ag, 'C', 3.3);
            var sd30 = KcSolver.Sd(3, ag, 'C', 3.3);
            // k(z) at 10 m in terrain B, at 1 m in terrain A (below zmin, per the log) and at 1000
            // m in terrain B, which must return exactly 1.97.
            var kzB = KcSolver.Kz(10, 'B');
            var kzA = KcSolver.Kz(1, 'A');
            var kzTop = KcSolver.Kz(1000, 'B');
            Ck(Rel(sd01, sdB) < 1e-12 && Rel(sd04, sdC) < 1e-12 && Rel(sd10, sdD) < 1e-12 && Rel(sd30, sdE) < 1e-12
               && Rel(kzB, 2.01 * Math.Pow(0.03645377661125693, 0.21052631578947367)) < 1e-12
               && Rel(kzA, 2.01 * Math.Pow(0.00998312710911136, 0.17391304347826086)) < 1e-12
               && kzTop == 1.97,
               string.Create(IC, $"phổ Sd (m/s²): T 0,1 → {sd01:0.0000}, 0,4 → {sd04:0.0000} (nền), 1,0 → {sd10:0.0000}, 3,0 → {sd30:0.0000} (≥ 0,2ag); "
               + $"k(z): B 10 m {kzB:0.0000}, A dưới zmin {kzA:0.0000}, trần B {kzTop.ToString()}"));

            // === Nhà phố: gió + động đất tĩnh tương đương ===
            KcSolver.Lateral wind = new() { Wind = true, W0 = .95, Terrain = 'B', C = 1.4, Gf = .85,
                Seismic = true, AgR = .1, Soil = 'C', Q = 3.3, Method = 'T' };
            // Wind plus static seismic on a model built anew from the drawing.
            var rtg = KcSolver.Analyze(KcAnalytic.Build(doc), null, wind);
            // The sum of the level wind forces in X must equal the base reaction of case 4.
            var sumWx = rtg.Levels.Sum(L => L.Wx);
            var sumWz = rtg.Levels.Sum(L => L.W * L.Z);
            // Each level's seismic force must be FbX · Wi·zi / Σ W·z. Two levels with W·z of 100
            // and 300 take 25 % and 75 %.
            var momentSplit = rtg.Levels.All(L =>
                Math.Abs(L.Ex - rtg.FbX * L.W * L.Z / sumWz) < 1e-9 * rtg.FbX);
            var fElf1 = KcSolver.Sd(rtg.T1x, 0.981, 'C', 3.3) * rtg.MassT * rtg.LamX;
            var dpro = KcDesign.Run(rtg, out KcDesign.Mat matRtg);
            // Largest column steel from the gravity-only result r. Adding the wind and seismic
            // combinations must not lower it.
            var maxCol = KcDesign.Run(r, out matRtg).Where(x => x.Kind == "C").Max(x => x.AsTop);
            var q5col = dpro.Where(x => x.Kind == "C").Max(x => x.AsTop);
            // Members governed by a combination whose name starts with GIO or DD; logged only.
            var metaCtl = dpro.Count(x => x.Gov.StartsWith("GIO") || x.Gov.StartsWith("DD"));
            Ck(rtg.Error == null && rtg.Unstable == 0 && rtg.Diaph > 0
               && Rel(-rtg.React[4][0], sumWx) < 1e-7 && Rel(-rtg.React[6][0], rtg.FbX) < 1e-7
               && Rel(-rtg.React[7][1], rtg.FbY) < 1e-7 && Rel(rtg.FbX, fElf1 * rtg.AmpX) < 1e-12
               && Rel(rtg.FbElfX, fElf1) < 1e-12 && momentSplit
               && rtg.T1x > .05 && rtg.T1x < 4 && rtg.T1y > .05 && rtg.T1y < 4
               && rtg.All.Count == 14 && q5col >= maxCol - 1e-9
               && rtg.Levels.All(L => !double.IsNaN(L.DEx) && !double.IsNaN(L.DWx)),
               string.Create(IC, $"nhà phố gió + động đất: [{string.Join("", new[] { rtg.Error == null, rtg.Unstable == 0, rtg.Diaph > 0,
                   Rel(-rtg.React[4][0], sumWx) < 1e-7, Rel(-rtg.React[6][0], rtg.FbX) < 1e-7,
                   Rel(-rtg.React[7][1], rtg.FbY) < 1e-7, Rel(rtg.FbX, fElf1 * rtg.AmpX) < 1e-12, momentSplit,
                   rtg.All.Count == 14, q5col >= maxCol - 1e-9 }.Select(b => b ? "1" : "0"))}] "
               + $"{rtg.Levels.Count} mức (yếu {rtg.Unstable}, phản lực gió {-rtg.React[4][0]:0.000}, ĐĐ Y {-rtg.React[7][1]:0.000}"
               + $"{(rtg.Notes.Count > 0 ? ", " + string.Join(" | ", rtg.Notes) : "")}), "
               + $"{rtg.Diaph} thanh sàn cứng, m {rtg.MassT:0.0} t; T1 X / Y {rtg.T1x:0.000} / {rtg.T1y:0.000} s, "
               + $"Fb {rtg.FbX:0.0} / {rtg.FbY:0.0} kN (P-Δ × {rtg.AmpX:0.000} / {rtg.AmpY:0.000}) = phản lực ngang; "
               + $"gió X {sumWx:0.0} kN = phản lực; Fi ∝ Wi·zi {(momentSplit ? "đúng" : "SAI")}; "
               + $"{rtg.All.Count} tổ hợp; As cột lớn nhất {Math.Round(maxCol)} → {Math.Round(q5col)} mm², {metaCtl} cấu kiện do tổ hợp gió / động đất quyết định; "
               + $"đỉnh gió X {rtg.Levels.Last().DWx * 1000:0.00} mm, động đất×q {rtg.Levels.Last().DEx * 1000:0.0} mm"));

            // Cùng nhà, phương pháp phổ phản ứng có xoắn ngẫu nhiên: hai tổ hợp
            // DD X+ T+ và DD X− T− phải đối xứng quanh phần tải đứng.
            var latFull = new KcSolver.Lateral { Wind = true, W0 = .95, Terrain = 'B', C = 1.4, Gf = .85,
                Seismic = true, AgR = .1, Soil = 'C', Q = 3.3, Method = 'P', Torsion = true };
            var twRpt = System.Diagnostics.Stopwatch.StartNew();
            var rpt = KcSolver.Analyze(KcAnalytic.Build(doc), null, latFull);
            twRpt.Stop();
            var cPlus = rpt.All.First(cb => cb.Name == "DD X+ T+");
            var cMinus = rpt.All.First(cb => cb.Name == "DD X− T−");
            double na = 0, nb = 0;
            // Gravity part: the case 0 to 3 factors of DD X+ T+, with every lateral factor zeroed.
            var grav = (double[])cPlus.F.Clone();
            for (var k = 4; k < grav.Length; k++) grav[k] = 0;
            // At both ends and midspan of each element whose Kind is not D, all six components
            // must satisfy F+ + F− = 2·Fgrav. nb > 0 makes sure the lateral part is not empty.
            foreach (var en in rpt.Elems.Where(e => e.Kind != "D"))
                foreach (var at in new[] { 0, en.L / 2, en.L })
                {
                    var fPlus = KcSolver.Forces(en, cPlus.F, at);
                    var fMinus = KcSolver.Forces(en, cMinus.F, at);
                    var fGrav = KcSolver.Forces(en, grav, at);
                    for (var k = 0; k < 6; k++)
                    {
                        na = Math.Max(na, Math.Abs(fPlus[k] + fMinus[k] - 2 * fGrav[k]));
                        nb = Math.Max(nb, Math.Abs(fPlus[k] - fGrav[k]));
                    }
                }
            var nDd = KcDesign.Run(rpt, out _).Count(x => x.Gov.StartsWith("DD"));
            // Mode sums must reach 90 %, T1 must lie within 10 % of the Rayleigh estimate, and the
            // CQC shear must fall between 0.4 × static and 1.2 × static × AmpX.
            Ck(rpt.Error == null && rpt.Spectrum && rpt.ModalSumX >= .9 && rpt.ModalSumY >= .9
               && Rel(rpt.T1x, rpt.T1xRay) < .1 && Rel(rpt.T1y, rpt.T1yRay) < .1
               && Rel(Math.Abs(rpt.React[6][0]), rpt.FbX) < 1e-6 && Rel(Math.Abs(rpt.React[7][1]), rpt.FbY) < 1e-6
               && rpt.FbX > .4 * rpt.FbElfX && rpt.FbX < 1.2 * rpt.FbElfX * rpt.AmpX
               && rpt.All.Count == 14 && na < 1e-6 * Math.Max(1, nb) && nb > 0
               && !rpt.Notes.Any(n => n.StartsWith("lỗi")) && rpt.Levels.All(L => L.Vx > 0 && L.DrX > 0),
               string.Create(IC, $"nhà phố phổ phản ứng: {rpt.Modes.Count} dạng (T {string.Join(" / ", rpt.Modes.Take(3).Select(md => md.T.ToString("0.000", IC)))} s), "
               + $"Σ MX / MY {100 * rpt.ModalSumX:0.0} / {100 * rpt.ModalSumY:0.0} %; T1 X dạng {rpt.T1x:0.000} / Rayleigh {rpt.T1xRay:0.000} s; "
               + $"Fb CQC X / Y {rpt.FbX:0.0} / {rpt.FbY:0.0} kN (tĩnh {rpt.FbElfX:0.0} / {rpt.FbElfY:0.0}) = |phản lực|; "
               + $"θ X / Y {rpt.ThetaX:0.000} / {rpt.ThetaY:0.000}; {rpt.All.Count} tổ hợp, bao ± đối xứng (lệch {na:0.0e0} / {nb:0.0}); "
               + $"{nDd} cấu kiện do động đất quyết định; "
               + $"{Math.Round(twRpt.Elapsed.TotalMilliseconds)} ms"
               + $"{(rpt.Notes.Count > 0 ? " — " + string.Join(" | ", rpt.Notes) : "")}"));

            // Chu kỳ dao động nhà phố phải trùng bài toán riêng đặc lập trên các
            // bậc có khối lượng (ma trận mềm từ skyline, giải Jacobi).
            KcSolver.Sky skyM = rpt.K;
            var dofM = rpt.MassDof;
            // Equations are numbered from 1, hence Range(1, Neq) and vectors of length Neq + 1.
            // MassDof gives the mass on each equation.
            var fIdx = Enumerable.Range(1, skyM.Neq).Where(i => dofM[i] > 0).ToList();
            var nM = fIdx.Count;
            var kM = new double[nM, nM];
            for (var c = 0; c < nM; c++)
            {
                // Solve works in place, so v turns from a unit load at fIdx[c] into column c of
                // the flexibility matrix.
                var v = new double[skyM.Neq + 1];
                v[fIdx[c]] = 1;
                skyM.Solve(v);
                for (var rI = 0; rI < nM; rI++) kM[rI, c] = v[fIdx[rI]];
            }
            var miM = new double[nM, nM]; var piM = new double[nM, nM];
            for (var rI = 0; rI < nM; rI++)
            {
                piM[rI, rI] = 1;
                for (var c = 0; c < nM; c++)
                    miM[rI, c] = Math.Sqrt(dofM[fIdx[rI]] * dofM[fIdx[c]]) * 0.5 * (kM[rI, c] + kM[c, rI]);
            }
            // An identity second matrix makes GenEig a standard eigenproblem.
            var evDq = KcSolver.GenEig(miM, piM, out _);
            // The largest λ is the longest period, e.g. λ = 0.01 gives 2π · 0.1 ≈ 0.628 s. Only as
            // many periods as the solver reported are compared, in the same descending order.
            var freqM = evDq.Where(x => x > 0).OrderByDescending(x => x)
                .Select(x => 2 * Math.PI * Math.Sqrt(x)).Take(rpt.Modes.Count).ToList();
            double mRel = 0;
            for (var i = 0; i < Math.Min(freqM.Count, rpt.Modes.Count); i++)
                mRel = Math.Max(mRel, Rel(rpt.Modes[i].T, freqM[i]));
            Ck(freqM.Count == rpt.Modes.Count && mRel < 1e-6,
               string.Create(IC, $"dạng dao động nhà phố = bài toán riêng đặc ({nM} bậc khối lượng, Jacobi): "
               + $"{rpt.Modes.Count} chu kỳ lệch lớn nhất {mRel:0.0e0} — T "
               + $"{string.Join(" / ", freqM.Take(6).Select(t => t.ToString("0.0000", IC)))} s"));

            // === Giao diện cùng nhà: chạy thật lệnh PTKC, hoàn tác / làm lại, lưu và mở lại ===
            var app = new EditController();
            // 1600 × 1000 view fitted to a fixed drawing window before the editor is attached.
            var cam = new ViewXf { W = 1600, H = 1000 };
            cam.Fit(-10000, -10000, 400000, 100000);
            app.Attach(ed, cam);
            // DALMERIX_OUTDIR is set to dir before the first PTKC run.
            Environment.SetEnvironmentVariable("DALMERIX_OUTDIR", dir);
            var n0 = doc.Entities.Count();
            // PTKC followed by an empty answer; the same pair is reused below for a plain run.
            app.Submit("PTKC");
            app.Submit("");
            // Entities carrying LORLEFEN_NOILUC or LORLEFEN_KIEMTHEP data are counted. These
            // counts are the baseline for the rerun, undo and reopen checks.
            var beamLabelsG = doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_NOILUC"));
            var beamTagsMark = doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_KIEMTHEP"));
            var csvRead = ScriptCmds.LastDesignCsv;
            var csvRows = KtTeam.XGet(doc, "LORLEFEN_CSI_MAP");
            // Requires more force entities than beams, an existing CSV, and one map row per frame.
            Ck(beamLabelsG > model.Frames.Count(f => !f.Col) && beamTagsMark > 0 && csvRead != null && File.Exists(csvRead)
               && csvRows != null && csvRows.Count == model.Frames.Count,
               $"PTKC (dòng lệnh): {beamLabelsG} biểu đồ / nhãn nội lực, {beamTagsMark} ghi kiểm thép, "
               + $"bảng {(csvRead != null ? Path.GetFileName(csvRead) : "-")}, "
               + $"bảng nhãn {(csvRows != null ? csvRows.Count : 0)} — {app.Message}");
            {
                // Ghi ra khung bao biểu đồ nội lực dầm tầng 2, nới 2000 mỗi bề
                var labTop = model.Frames.Where(f => !f.Col && f.Lv == 2).Select(f => f.Label).ToHashSet();
                var topVs = doc.Entities.OfType<ACadSharp.Entities.LwPolyline>()
                    .Where(e => Kx.Has(e, "LORLEFEN_NOILUC") && labTop.Contains(Convert.ToString(Kx.Values(e, "LORLEFEN_NOILUC").FirstOrDefault())))
                    .SelectMany(e => e.Vertices).ToList();
                if (topVs.Count > 0)
                    log.AppendLine($"    khung biểu đồ dầm tầng 2: {Math.Round(topVs.Min(v => v.Location.X) - 2000)} "
                        + $"{Math.Round(topVs.Min(v => v.Location.Y) - 2000)} {Math.Round(topVs.Max(v => v.Location.X) + 2000)} "
                        + $"{Math.Round(topVs.Max(v => v.Location.Y) + 2000)}");
            }
            // Đọc lại bảng thiết kế CSV bằng bộ đọc của KTTHEP: As / As' từng nhãn phải trùng
            var csvRows2 = new List<string>();
            // ReadDesign fills csvRows2 and returns top and bottom steel per label. Row values are
            // rounded to 0.1 and compared within 0.06; columns must read 0 as their second value.
            var csvBack = ScriptCmds.ReadDesign(csvRead!, csvRows2);
            var csvRt = 0;
            foreach (var row in ScriptCmds.LastDesign)
                if (csvBack.TryGetValue(row.Label, out var bk)
                    && Math.Abs(bk[0] - Math.Round(row.AsTop, 1)) < 0.06
                    && Math.Abs(bk[1] - (row.Kind == "B" ? Math.Round(row.AsBot, 1) : 0)) < 0.06)
                    csvRt++;
            Ck(csvRt == ScriptCmds.LastDesign.Count,
               $"bảng CSV đọc lại bằng bộ đọc KTTHEP: {csvRt} / {ScriptCmds.LastDesign.Count} nhãn trùng As — {string.Join(" ", csvRows2)}");
            // Second run: both counts must equal the first run's, so a rerun replaces earlier
            // output instead of adding to it.
            app.Submit("PTKC");
            app.Submit("");
            var n1 = doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_NOILUC"));
            var m1 = doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_KIEMTHEP"));
            // Two undos must walk back both runs, the second bringing the total entity count back
            // to n0.
            ed.Undo();
            var n2 = doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_NOILUC"));   // hoàn tác lần chạy thứ hai: còn nhãn của lần đầu
            ed.Undo();
            var n3 = doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_NOILUC"));   // hoàn tác lần đầu: hết nhãn
            var n4 = doc.Entities.Count();                                // số đối tượng về như ban đầu
            // After the redo, PTKC answered with X must leave no tagged entity of either kind.
            ed.Redo();
            app.Submit("PTKC");
            app.Submit("X");
            var heo = doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_NOILUC"))
                      + doc.Entities.Count(e => Kx.Has(e, "LORLEFEN_KIEMTHEP"));
            Ck(n1 == beamLabelsG && m1 == beamTagsMark && n2 == beamLabelsG && n3 == 0
               && n4 == n0 && heo == 0,
               $"chạy lại thay ghi cũ ({n1} / {m1}), hoàn tác lần 2 còn {n2}, hoàn tác lần 1 về {n3} (đối tượng {n4} / {n0}), PTKC X còn {heo}");

            var sav = Path.Combine(dir, "kcsolve.dwg");
            // Run, save to a new file and reopen it; the force entities must come back with the
            // same count.
            app.Submit("PTKC"); app.Submit(""); DalmerixCad.Save(doc, sav);
            var back2 = DalmerixCad.Open(sav);
            var lb1 = back2.Entities.Count(e => Kx.Has(e, "LORLEFEN_NOILUC"));
            Ck(lb1 == beamLabelsG, $"lưu → mở lại: {lb1} biểu đồ / nhãn nội lực");

            // PTKC với tải ngang gõ từng bước (gió + động đất, phổ phản ứng):
            // thiết lập phải được lưu trong dự án.
            foreach (var tk in new[] { "PTKC", "T", "C", "0.95", "B", "1.4", "0.85", "C", "0.1", "C", "3.3", "1", "P", "C", "" })
                app.Submit(tk);
            var ta = ScriptCmds.LastAnalysis;
            var kct = KcCad.Load(doc);
            kct.S.TryGetValue("ptkcTaiNgang", out var tn);
            // The report is written as UTF-8 with a byte order mark. A failed write is ignored, so
            // the check below still runs.
            try { File.WriteAllText(Path.Combine(dir, "ptkc_T_baocao.txt"),
                    app.LastReport ?? "", new UTF8Encoding(true)); }
            catch { }
            // Requires 14 combinations and a spectrum with modes, a stored setting that starts
            // with 1;1; and ends with ;P;1, and at least one design row that names its governing
            // combination.
            Ck(ta != null && ta.Lat != null && ta.Lat.Wind && ta.Lat.Seismic && ta.All.Count == 14
               && ta.Spectrum && ta.Modes.Count > 0 && tn != null && tn.StartsWith("1;1;")
               && tn.EndsWith(";P;1") && ScriptCmds.LastDesign.Any(x => x.Gov.Length > 0),
               $"PTKC T (dòng lệnh): thiết lập tải ngang lưu trong dự án ({tn}) — {app.Message}");

            return bad;
        }
        catch (Exception ex)
        {
            // The full exception text is logged as one failed check, so bad includes it.
            Ck(false, "LỖI: " + ex);
            return bad;
        }
    }
    /// <summary>
    /// Invariant culture makes the log use a dot as decimal separator on any machine.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Factor vectors over the four gravity cases in the order self weight, SDL, wall, live; BeamM
    /// and Forces weight each case's result by them.
    /// </summary>
    static readonly double[] LIVE = { 0, 0, 0, 1 };   // hệ số trường hợp — hoạt tải
    static readonly double[] WALL = { 0, 0, 1, 0 };   // hệ số trường hợp — tường trên dầm
    static readonly double[] SDL = { 0, 1, 0, 0 };    // hệ số trường hợp — phụ tải
}
