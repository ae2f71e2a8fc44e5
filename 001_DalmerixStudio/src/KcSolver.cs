/*
 * Solves a linear 3D frame model for ten load cases and builds the load combinations from the
 * results. Analyze fixes the order: Build turns joints, frames and wall areas into nodes and
 * elements and spreads slab loads onto beams or nodes, an optional callback adds nodal loads, and
 * Diaphragms (only with lateral settings) adds rigid slab struts and a mass node per level.
 * Assemble then numbers the equations and factors the stiffness once into Sky, and every later
 * SolveCase reuses that factorisation. LateralCases fills the wind, seismic and torsion cases, and
 * Spectral can replace a seismic case by CQC envelopes over the modes. All per-case results live
 * in the Result, indexed by case number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalmerix.Studio;

/// <summary>Bộ giải khung không gian của phần kết cấu: mỗi nút 6 bậc tự do, thanh Euler–Bernoulli
/// (cột/dầm theo tiết diện, vách = cột tương đương + tay cứng), tải sàn truyền về dầm theo đường
/// phân giác, ma trận skyline đánh số Cuthill–McKee ngược và khử LDLᵀ (COLSOL). Tải ngang: gió
/// TCVN 2737:2023, động đất TCVN 9386:2012 (tĩnh lực ngang tương đương hoặc phổ phản ứng CQC),
/// xoắn ngẫu nhiên, P-Δ; sàn tuyệt đối cứng. Trường hợp tải: 0 bản thân, 1 phụ tải, 2 tường,
/// 3 hoạt tải, 4/5 gió X/Y, 6/7 động đất X/Y, 8/9 xoắn X/Y. Đơn vị m, kN.</summary>
public static class KcSolver
{
    /// <summary>
    /// Invariant culture makes the node coordinate keys and the saved lateral settings independent
    /// of the machine locale, so a value such as 1.5 never turns into "1,5".
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Number of load cases. Every per-case array on nodes, elements, shells and results is sized
    /// by it, and Cases, the Combo factors and Unit all use the same index order.
    /// </summary>
    const int NC = 10;
    /// <summary>
    /// Gamma is the unit weight used for the self-weight of frames, walls and slabs. Grav turns
    /// weights in kN into masses in t. Nu sets the shear modulus G = E/(2(1+Nu)) = E/2.4 in LocalK.
    /// </summary>
    const double Gamma = 25, Grav = 9.81, Nu = 0.2;
    /// <summary>
    /// Case names in case-index order, so Cases[c] labels U[c], React[c] and the factor F[c] of a
    /// combination.
    /// </summary>
    public static readonly string[] Cases = { "TT", "HTTX", "TUONG", "HT", "GIO X", "GIO Y", "DD X", "DD Y", "XOAN X", "XOAN Y" };
    /// <summary>Giải bằng khử Gauss ma trận đầy đủ thay cho skyline (để so kiểm).</summary>
    public static bool Dense;

    /// <summary>
    /// F holds one factor per load case. Forces, Disp and ShellCombo read at most NC entries and
    /// skip zero factors, so a shorter array simply leaves the remaining cases out.
    /// </summary>
    public sealed class Combo { public string Name; public double[] F; }
    /// <summary>Tổ hợp đứng: [0] đặc trưng (vẽ biểu đồ), [1] tính toán TT_HT.</summary>
    public static readonly List<Combo> Combos = new()
    {
        new Combo { Name = "TC", F = new double[] { 1, 1, 1, 1, 0, 0, 0, 0, 0, 0 } },
        new Combo { Name = "TT_HT", F = new double[] { 1.1, 1.2, 1.1, 1.2, 0, 0, 0, 0, 0, 0 } },
    };

    /// <summary>Thiết lập tải ngang, lưu trong dự án bằng Save/Load.</summary>
    public sealed class Lateral
    {
        /// <summary>
        /// These flags decide whether the wind cases 4–5 and the seismic cases 6–9 get any load,
        /// and whether Analyze adds their combinations.
        /// </summary>
        public bool Wind, Seismic;
        /// <summary>
        /// LateralCases multiplies W0·Kz·C·Gf by the tributary storey height to get a line pressure
        /// for each level, then by the plan width to get the level force.
        /// </summary>
        public double W0 = 0.95, C = 1.4, Gf = 0.85;
        /// <summary>
        /// Passed to Kz: 'A' and 'C' select their own exponent and gradient height, and any other
        /// letter uses the 'B' row.
        /// </summary>
        public char Terrain = 'B';
        /// <summary>
        /// ag = GammaI·AgR·Grav. Q divides the design spectrum and multiplies the elastic drifts.
        /// PsiE is the factor on live load, both in the seismic weight and in the seismic
        /// combinations.
        /// </summary>
        public double AgR = 0.1, Q = 3.3, GammaI = 1, PsiE = 0.3;
        /// <summary>
        /// Soil goes to SoilPar, where any unlisted letter gets the 'C' parameters. Method 'P'
        /// selects the response spectrum when modes exist, and any other letter keeps the
        /// equivalent static forces.
        /// </summary>
        public char Soil = 'C', Method = 'P';
        /// <summary>
        /// Turns on the accidental torsion cases 8 and 9 and doubles each seismic combination into
        /// T+ and T− variants.
        /// </summary>
        public bool Torsion = true;

        /// <summary>
        /// Writes twelve semicolon-separated fields in a fixed order, with doubles in round-trip
        /// "R" format under invariant culture. PsiE is not among them, so a reload keeps its
        /// default.
        /// </summary>
        public string Save() => string.Join(";", Wind ? "1" : "0", Seismic ? "1" : "0", W0.ToString("R", IC), Terrain.ToString(),
            C.ToString("R", IC), Gf.ToString("R", IC), AgR.ToString("R", IC), Soil.ToString(), Q.ToString("R", IC),
            GammaI.ToString("R", IC), Method.ToString(), Torsion ? "1" : "0");

        public static Lateral Load(string s)
        {
            var l = new Lateral();
            var p = (s ?? "").Split(';');
            // Null, empty or short strings (fewer than twelve fields) return every default.
            // Otherwise each field is read by position, in the same order Save writes them.
            if (p.Length < 12) return l;
            // A field that does not parse keeps the default for that field only, so one damaged
            // number does not reset the rest.
            double D(string v, double d) => double.TryParse(v, NumberStyles.Float, IC, out var x) ? x : d;
            char Ch(string v, char d) => v.Length > 0 ? v[0] : d;
            // The flags are true only for the exact text "1". An empty character field keeps the
            // default letter.
            l.Wind = p[0] == "1"; l.Seismic = p[1] == "1"; l.W0 = D(p[2], l.W0); l.Terrain = Ch(p[3], l.Terrain);
            l.C = D(p[4], l.C); l.Gf = D(p[5], l.Gf); l.AgR = D(p[6], l.AgR); l.Soil = Ch(p[7], l.Soil);
            l.Q = D(p[8], l.Q); l.GammaI = D(p[9], l.GammaI); l.Method = Ch(p[10], l.Method); l.Torsion = p[11] == "1";
            return l;
        }
    }

    public sealed class Node
    {
        /// <summary>
        /// Joint is −1 for nodes the solver creates itself (wall centreline nodes, level mass
        /// centres). A Fixed node gets no equation numbers in Assemble, so all six of its DOFs are
        /// restrained.
        /// </summary>
        public int Joint = -1; public double X, Y, Z; public bool Fixed;
        /// <summary>
        /// Load[c] holds the six global nodal components {Fx, Fy, Fz, Mx, My, Mz} for case c. Slab
        /// loads subtract from [2], and the lateral cases write into [0], [1] and [5] of the level
        /// centre nodes.
        /// </summary>
        public double[][] Load = Enumerable.Range(0, NC).Select(_ => new double[6]).ToArray();
    }

    public sealed class Elem
    {
        public string Label = "", Kind = "B";     // B dầm, C cột, W vách, R tay cứng, D thanh dàn sàn cứng
        /// <summary>
        /// Frame and Area point back into the model's lists and stay −1 for elements that come from
        /// neither. Ni and Nj index r.Nodes.
        /// </summary>
        public int Frame = -1, Area = -1, Ni, Nj, PNi = -1, PNj = -1;
        /// <summary>
        /// Axes sets L. Section sets E, B, H, A, Iy, Iz and J, except for rigid slab struts and
        /// arms, which get E, A and Iz directly.
        /// </summary>
        public double L, X0, PL, E, A, Iy, Iz, J, B, H;
        /// <summary>
        /// Row-major 3×3 rotation whose rows are the local x, y and z unit vectors in global
        /// coordinates, filled by Axes. ToLocal multiplies by it and ToGlobal by its transpose.
        /// </summary>
        internal double[] R = new double[9];
        /// <summary>Tải phân bố theo trường hợp: {x đầu, x cuối (m), qX, qY, qZ toàn cục (kN/m)}.</summary>
        public List<double[]>[] Loads = Enumerable.Range(0, NC).Select(_ => new List<double[]>()).ToArray();
        /// <summary>Lực đầu thanh (cục bộ, nút tác dụng lên thanh) theo trường hợp.</summary>
        public double[][] Fe = new double[NC][];
        /// <summary>Bao nội lực phổ phản ứng ở hai đầu {N,Vy,Vz,T,My,Mz}×2, null nếu trường hợp tĩnh.</summary>
        public double[][] Modal = new double[NC][];
    }

    /// <summary>Phần tử vỏ (chưa chia lưới: danh sách rỗng khi vách / sàn tính theo cột tương đương và truyền tải).</summary>
    public sealed class Shell
    {
        public string Label = "", Slab = ""; public int Kind, A; public double Ang;
        public List<int> N = new(); public int[] J = new int[4];
        public double[] E1 = { 1, 0, 0 }, E3 = { 0, 0, 1 };
        /// <summary>
        /// M[c] holds six stress resultants per case. ShellCombo adds them up with the combination
        /// factors and skips cases left null.
        /// </summary>
        public double[][] M = new double[NC][];
    }

    public sealed class Level
    {
        /// <summary>
        /// Z is measured from the base level and H from the level below. W is the level weight in
        /// kN. Wx/Wy are wind forces, Ex/Ey seismic forces, DEx/DEy q-scaled displacements, DWx/DWy
        /// wind displacements, DrX/DrY drifts, Vx/Vy storey shears and ThX/ThY the θ ratios.
        /// </summary>
        public string Name = ""; public double Z, H, W, Wx, Wy, Ex, Ey, DEx, DEy, DWx, DWy, DrX, DrY, Vx, Vy, ThX, ThY;
        /// <summary>
        /// Index of the node carrying the level mass. It stays −1 when the level has no free floor
        /// nodes or no weight, and LateralCases then ignores the level.
        /// </summary>
        internal int Center = -1;
    }

    /// <summary>
    /// T is the period in seconds. MX, MY and MR are effective-mass ratios. Phi is the mode shape
    /// over the mass DOFs, in the order of the equation list built in LateralCases.
    /// </summary>
    public sealed class Mode { public double T, MX, MY, MR; internal double[] Phi; }

    public sealed class Result
    {
        public KcAnalytic.Model M; public Lateral Lat;
        public List<Node> Nodes = new(); public List<Elem> Elems = new(); public List<Shell> Shells = new();
        /// <summary>
        /// U[c] has six entries per node in node order. React[c] and Applied[c] are resultants {Fx,
        /// Fy, Fz, Mx, My, Mz} about the global origin, so comparing them checks the equilibrium of
        /// a case.
        /// </summary>
        public double[][] U = new double[NC][], React = new double[NC][], Applied = new double[NC][];
        /// <summary>
        /// Unstable counts the pivots Factor replaced. SlabFallback counts slab edges whose load
        /// went to nodes. Diaph counts the rigid slab struts. Profile is the number of stored
        /// matrix entries. Error is set when Analyze caught an exception.
        /// </summary>
        public string Error; public int Unstable, Dof, SlabFallback, Diaph; public long Profile; public double Ms;
        public List<string> Notes = new();
        public List<Level> Levels = new(); public List<Mode> Modes = new();
        /// <summary>
        /// The fixed Combos followed by the wind and seismic combinations Analyze generates for the
        /// enabled lateral options.
        /// </summary>
        public List<Combo> All = new();
        public double MassT, T1x, T1y, T1xRay, T1yRay, SdX, SdY, LamX = 1, LamY = 1, FbX, FbY, FbElfX, FbElfY;
        public double EaX, EaY, ThetaX, ThetaY, AmpX = 1, AmpY = 1, ModalSumX, ModalSumY;
        public bool Spectrum;
        /// <summary>
        /// The factored K is kept, so the lateral cases, the flexibility columns and the modal
        /// solves reuse it without factoring again. MassDof is indexed by equation number 1…Dof.
        /// </summary>
        public Sky K; public double[] MassDof;
        /// <summary>
        /// Eq[n][k] is the equation number of DOF k of node n, or 0 when that DOF is restrained or
        /// was dropped as stiffness-free.
        /// </summary>
        internal int[][] Eq;
    }

    // =================================================================== skyline

    /// <summary>Ma trận đối xứng lưu theo cột trên đường chân trời, khử LDLᵀ; chỉ số 1…Neq.</summary>
    public sealed class Sky
    {
        /// <summary>
        /// Col[j] stores rows Top[j]…j of column j, so entry (i, j) sits at Col[j][i − Top[j]].
        /// Full replaces Col in dense mode. Index 0 is unused in both. Weak counts the pivots
        /// replaced during Factor.
        /// </summary>
        public int Neq; internal int[] Top; internal double[][] Col; internal double[,] Full; internal bool Factored;
        internal int Weak;
        /// <summary>
        /// Top[j] must not exceed j. For example, Top[5] = 3 gives column 5 three entries, for rows
        /// 3, 4 and 5.
        /// </summary>
        internal Sky(int n, int[] top, bool dense)
        {
            Neq = n; Top = top;
            if (dense) Full = new double[n + 1, n + 1];
            else { Col = new double[n + 1][]; for (int j = 1; j <= n; j++) Col[j] = new double[j - top[j] + 1]; }
        }
        /// <summary>
        /// Only the upper triangle is kept in skyline form, so (j, i) is swapped onto (i, j).
        /// Callers must keep i ≥ Top[j]; Assemble ensures this because it builds Top from the same
        /// element equation lists.
        /// </summary>
        internal void Add(int i, int j, double v)
        {
            if (i > j) (i, j) = (j, i);
            if (Full != null) { Full[i, j] += v; if (i != j) Full[j, i] += v; }
            else Col[j][i - Top[j]] += v;
        }
        internal double Diag(int j) => Full != null ? Full[j, j] : Col[j][j - Top[j]];
        internal void Factor()
        {
            if (Full != null)
            {
                // Khử Gauss không hoán vị (ma trận đối xứng xác định dương), giữ nhân tử tại chỗ.
                for (int k = 1; k <= Neq; k++)
                {
                    double d0 = Full[k, k];
                    // A pivot that is zero or NaN is replaced by 1e10 and its column is not
                    // eliminated, which holds that DOF much as the skyline branch does. Weak
                    // records it.
                    if (!(Math.Abs(d0) > 1e-300)) { Full[k, k] = 1e10; Weak++; continue; }
                    for (int i = k + 1; i <= Neq; i++)
                    {
                        // The multiplier f overwrites the lower entry, so the lower part ends up
                        // as the unit-lower factor L and the upper part as U. GaussDense reads
                        // exactly that layout.
                        double f = Full[i, k] / Full[k, k]; if (f == 0) continue;
                        for (int c = k + 1; c <= Neq; c++) Full[i, c] -= f * Full[k, c];
                        Full[i, k] = f;
                    }
                }
                Factored = true; return;
            }
            // Crout factorisation column by column. Above the diagonal, column j first receives
            // the reduced values g, then the L factors, and its diagonal receives the pivot d of
            // D.
            for (int j = 1; j <= Neq; j++)
            {
                var cj = Col[j]; int tj = Top[j]; double d0 = cj[j - tj];
                for (int i = tj; i < j; i++)
                {
                    var ci = Col[i]; int ti = Top[i]; int k0 = Math.Max(ti, tj); double s = 0;
                    // The dot product only runs over rows stored in both columns (from max(Ti,
                    // Tj)), because entries above a column's top are zero and stay zero.
                    for (int k = k0; k < i; k++) s += ci[k - ti] * cj[k - tj];
                    cj[i - tj] -= s;
                }
                double d = d0;
                for (int i = tj; i < j; i++)
                {
                    // t = g/dᵢ is the L factor, and d is reduced by t·g = g²/dᵢ, giving the pivot
                    // dⱼ = kⱼⱼ − Σ g²/dᵢ.
                    double g = cj[i - tj], t = g / Col[i][i - Top[i]];
                    d -= t * g; cj[i - tj] = t;
                }
                // Cơ cấu (trụ gần 0 so với độ cứng gốc): giữ bậc tự do lại và đếm.
                if (!(d > 1e-10 * Math.Abs(d0))) { d = Math.Max(Math.Abs(d0), 1) * 1e10; Weak++; }
                // The diagonal now holds D, and the entries above it hold Lᵀ for this column.
                cj[j - tj] = d;
            }
            Factored = true;
        }
        /// <summary>Giải K·x = v tại chỗ (v[0] không dùng).</summary>
        public void Solve(double[] v)
        {
            // Factor must have run first, because Solve reads the factors without checking
            // Factored. v needs Neq+1 entries.
            if (Full != null) { GaussDense(v); return; }
            // Forward substitution with the unit L stored above the diagonal of each column.
            for (int j = 1; j <= Neq; j++)
            {
                var cj = Col[j]; int tj = Top[j]; double s = 0;
                for (int i = tj; i < j; i++) s += cj[i - tj] * v[i];
                v[j] -= s;
            }
            // Divides by the pivots of D.
            for (int j = 1; j <= Neq; j++) v[j] /= Col[j][j - Top[j]];
            // Back substitution, column by column from the last equation.
            for (int j = Neq; j >= 1; j--)
            {
                var cj = Col[j]; int tj = Top[j];
                for (int i = tj; i < j; i++) v[i] -= cj[i - tj] * v[j];
            }
        }
        void GaussDense(double[] v)
        {
            int n = Neq;
            // Forward pass with the stored multipliers (unit diagonal). The backward pass that
            // follows uses the upper triangle including the diagonal.
            for (int i = 2; i <= n; i++) { double t = v[i]; for (int k = 1; k < i; k++) t -= Full[i, k] * v[k]; v[i] = t; }
            for (int i = n; i >= 1; i--) { double t = v[i]; for (int k = i + 1; k <= n; k++) t -= Full[i, k] * v[k]; v[i] = t / Full[i, i]; }
        }
    }

    // =================================================================== spectra, wind

    /// <summary>Tham số nền TCVN 9386:2012 bảng 3.2: {S, TB, TC, TD}.</summary>
    public static double[] SoilPar(char soil) => char.ToUpperInvariant(soil) switch
    {
        'A' => new[] { 1.0, 0.15, 0.4, 2.0 },
        'B' => new[] { 1.2, 0.15, 0.5, 2.0 },
        'D' => new[] { 1.35, 0.2, 0.8, 2.0 },
        'E' => new[] { 1.4, 0.15, 0.5, 2.0 },
        _ => new[] { 1.15, 0.2, 0.6, 2.0 },
    };

    /// <summary>Phổ thiết kế Sd(T) (m/s²), ag = γI·agR·g, β = 0,2.</summary>
    public static double Sd(double T, double ag, char soil, double q)
    {
        // S scales the spectrum. TB, TC and TD bound the rising, plateau, 1/T and 1/T² branches.
        var p = SoilPar(soil); double S = p[0], tb = p[1], tc = p[2], td = p[3];
        // Rising branch from ag·S·2/3 at T = 0. For soil C with ag = 0.981 that is 0.752 m/s².
        if (T <= tb) return ag * S * (2.0 / 3 + T / tb * (2.5 / q - 2.0 / 3));
        // Plateau: 0.981·1.15·2.5/3.3 ≈ 0.855 m/s² for soil C, q = 3.3, between T = 0.2 and 0.6 s.
        if (T <= tc) return ag * S * 2.5 / q;
        // Falls as 1/T but never below 0.2·ag. At T = 1.2 s the example gives 0.855·0.6/1.2 =
        // 0.427, which is above the floor of 0.196.
        if (T <= td) return Math.Max(ag * S * 2.5 / q * tc / T, 0.2 * ag);
        return Math.Max(ag * S * 2.5 / q * tc * td / (T * T), 0.2 * ag);
    }

    /// <summary>Hệ số k(z) = 2,01·(z/zg)^(2/α) theo dạng địa hình; dưới zmin lấy zmin, trên 250 m lấy hàng cuối bảng.</summary>
    public static double Kz(double z, char terrain)
    {
        double a, zg, zmin;
        switch (char.ToUpperInvariant(terrain))
        {
            case 'A': a = 11.5; zg = 213.36; zmin = 2.13; break;
            case 'C': a = 7.0; zg = 365.76; zmin = 9.14; break;
            default: a = 9.5; zg = 274.32; zmin = 4.57; break;
        }
        // At or above 250 m the value is frozen at z = 250 and rounded to two decimals.
        if (z >= 250) return Math.Round(2.01 * Math.Pow(250 / zg, 2 / a), 2);
        // Terrain B at z = 10 m gives 2.01·(10/274.32)^(2/9.5) ≈ 1.00. Heights below zmin use
        // zmin.
        return 2.01 * Math.Pow(Math.Max(z, zmin) / zg, 2 / a);
    }

    // =================================================================== element algebra

    static double Tors(double b, double h)
    {
        double t = Math.Min(b, h), w = Math.Max(b, h), r = t / w;
        // Torsion constant of a rectangle with short side t and long side w. A 0.3 m square gives
        // 0.3·0.027·(1/3 − 0.21·11/12) ≈ 0.00114 m⁴.
        return w * t * t * t * (1.0 / 3 - 0.21 * r * (1 - Math.Pow(r, 4) / 12));
    }

    static double[] LocalK(Elem e)
    {
        // Row-major 12×12 in local DOF order: translations of end i (0–2), rotations of i (3–5),
        // then the same for end j (6–11). S adds both symmetric entries.
        var k = new double[144]; double L = e.L, E = e.E, G = E / (2 * (1 + Nu));
        void S(int i, int j, double v) { k[i * 12 + j] += v; if (i != j) k[j * 12 + i] += v; }
        double ea = E * e.A / L; S(0, 0, ea); S(6, 6, ea); S(0, 6, -ea);
        // Rigid slab struts keep only axial stiffness, so they tie nodes in the floor plane
        // without adding bending or torsion.
        if (e.Kind == "D") return k;
        double gj = G * e.J / L; S(3, 3, gj); S(9, 9, gj); S(3, 9, -gj);
        // Bending in the local x–y plane (v, θz) uses Iz.
        double a = E * e.Iz / (L * L * L);
        S(1, 1, 12 * a); S(1, 5, 6 * a * L); S(1, 7, -12 * a); S(1, 11, 6 * a * L);
        S(5, 5, 4 * a * L * L); S(5, 7, -6 * a * L); S(5, 11, 2 * a * L * L);
        S(7, 7, 12 * a); S(7, 11, -6 * a * L); S(11, 11, 4 * a * L * L);
        // Bending in the local x–z plane (w, θy) uses Iy. The coupling signs are reversed because
        // a positive θy lowers w along the element.
        double b = E * e.Iy / (L * L * L);
        S(2, 2, 12 * b); S(2, 4, -6 * b * L); S(2, 8, -12 * b); S(2, 10, -6 * b * L);
        S(4, 4, 4 * b * L * L); S(4, 8, 6 * b * L); S(4, 10, 2 * b * L * L);
        S(8, 8, 12 * b); S(8, 10, 6 * b * L); S(10, 10, 4 * b * L * L);
        return k;
    }

    static void ToLocal(double[] R, double[] g, int o, double[] l, int lo)
    {
        // Rotates one global triple into local axes, l = R·g. The offsets let the same routine
        // handle each of the four triples of a 12-vector.
        for (int r = 0; r < 3; r++) l[lo + r] = R[r * 3] * g[o] + R[r * 3 + 1] * g[o + 1] + R[r * 3 + 2] * g[o + 2];
    }
    static void ToGlobal(double[] R, double[] l, int lo, double[] g, int o)
    {
        // Inverse of ToLocal (g = Rᵀ·l), because the rows of R are orthonormal.
        for (int c = 0; c < 3; c++) g[o + c] = R[c] * l[lo] + R[3 + c] * l[lo + 1] + R[6 + c] * l[lo + 2];
    }

    static double[] GlobalK(Elem e)
    {
        // Builds Tᵀ·kl·T without forming the 12×12 T: first t = kl·T block by block, then kg =
        // Tᵀ·t. Each sum needs only three terms because T is block-diagonal.
        var kl = LocalK(e); var kg = new double[144];
        // T = blockdiag(R,R,R,R); kg = Tᵀ·kl·T.
        var t = new double[144];
        for (int i = 0; i < 12; i++)
            for (int bj = 0; bj < 4; bj++)
                for (int c = 0; c < 3; c++)
                {
                    double s = 0;
                    for (int r = 0; r < 3; r++) s += kl[i * 12 + bj * 3 + r] * e.R[r * 3 + c];
                    t[i * 12 + bj * 3 + c] = s;
                }
        for (int bi = 0; bi < 4; bi++)
            for (int c = 0; c < 3; c++)
                for (int j = 0; j < 12; j++)
                {
                    double s = 0;
                    for (int r = 0; r < 3; r++) s += e.R[r * 3 + c] * t[(bi * 3 + r) * 12 + j];
                    kg[(bi * 3 + c) * 12 + j] = s;
                }
        return kg;
    }

    /// <summary>
    /// Cubic Hermite shape functions in x = s/L. N1 and N3 interpolate end deflections, and N2 and
    /// N4, multiplied by L, interpolate end rotations.
    /// </summary>
    static double N1(double x) => 1 - 3 * x * x + 2 * x * x * x;
    static double N2(double x, double L) => L * (x - 2 * x * x + x * x * x);
    static double N3(double x) => 3 * x * x - 2 * x * x * x;
    static double N4(double x, double L) => L * (-x * x + x * x * x);
    /// <summary>
    /// Three-point Gauss–Legendre points and weights on [−1, 1]. They are exact up to degree five,
    /// which covers a cubic shape function times a constant load.
    /// </summary>
    static readonly double[] GX = { -Math.Sqrt(0.6), 0, Math.Sqrt(0.6) }, GW = { 5.0 / 9, 8.0 / 9, 5.0 / 9 };

    /// <summary>
    /// Rotates the global load intensities stored at l[2..4] into local axes.
    /// </summary>
    static double[] LocalQ(Elem e, double[] l) { var q = new double[3]; ToLocal(e.R, l, 2, q, 0); return q; }

    /// <summary>Tải nút tương đương (cục bộ) của các tải phân bố một trường hợp.</summary>
    static double[] Peq(Elem e, int c)
    {
        var p = new double[12]; double L = e.L;
        foreach (var l in e.Loads[c])
        {
            // Each load segment [a, b] is mapped onto [−1, 1], with half-length h as the Jacobian.
            var q = LocalQ(e, l); double a = l[0], b = l[1], h = (b - a) / 2;
            for (int g = 0; g < 3; g++)
            {
                double s = (a + b) / 2 + h * GX[g], w = GW[g] * h, x = s / L;
                p[0] += (1 - x) * q[0] * w; p[6] += x * q[0] * w;
                // For a full-length uniform q in local y this gives p[1] = p[7] = qL/2, p[5] =
                // qL²/12 and p[11] = −qL²/12.
                p[1] += N1(x) * q[1] * w; p[5] += N2(x, L) * q[1] * w; p[7] += N3(x) * q[1] * w; p[11] += N4(x, L) * q[1] * w;
                // Local z loads reuse the same shape functions, but their rotation terms take the
                // opposite sign, matching the sign of the θy coupling in LocalK.
                p[2] += N1(x) * q[2] * w; p[4] -= N2(x, L) * q[2] * w; p[8] += N3(x) * q[2] * w; p[10] -= N4(x, L) * q[2] * w;
            }
        }
        return p;
    }

    static bool Axes(Elem e, double[] a, double[] b, double angDeg)
    {
        double dx = b[0] - a[0], dy = b[1] - a[1], dz = b[2] - a[2];
        e.L = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // A zero-length element is refused, and AddElem then returns null without adding it.
        if (e.L < 1e-9) return false;
        double[] ex = { dx / e.L, dy / e.L, dz / e.L }, ey, ez;
        double hz = Math.Sqrt(ex[0] * ex[0] + ex[1] * ex[1]);
        // The horizontal part of the unit axis is below 1e-6, so the member counts as vertical and
        // the global Z projection cannot fix its orientation.
        if (hz < 1e-6)
        {
            // Thanh đứng: cạnh B theo phương xoay góc Ang từ trục X.
            double an = angDeg * Math.PI / 180;
            ey = new[] { Math.Cos(an), Math.Sin(an), 0 };
            // ez = ex × ey. A column rising along +Z with angle 0 gets ey = (1,0,0) and ez =
            // (0,1,0).
            ez = new[] { ex[1] * ey[2] - ex[2] * ey[1], ex[2] * ey[0] - ex[0] * ey[2], ex[0] * ey[1] - ex[1] * ey[0] };
        }
        else
        {
            // For other members ez is global Z minus its component along ex, normalised, and ey =
            // ez × ex. A beam along +X gets ey = (0,1,0) and ez = (0,0,1).
            ez = new[] { -ex[2] * ex[0], -ex[2] * ex[1], 1 - ex[2] * ex[2] };
            double n = Math.Sqrt(ez[0] * ez[0] + ez[1] * ez[1] + ez[2] * ez[2]);
            for (int i = 0; i < 3; i++) ez[i] /= n;
            ey = new[] { ez[1] * ex[2] - ez[2] * ex[1], ez[2] * ex[0] - ez[0] * ex[2], ez[0] * ex[1] - ez[1] * ex[0] };
        }
        for (int i = 0; i < 3; i++) { e.R[i] = ex[i]; e.R[3 + i] = ey[i]; e.R[6 + i] = ez[i]; }
        return true;
    }

    static void Section(Elem e, double E, double B, double H)
    {
        // B lies along local y and H along local z. A 0.2×0.5 m beam gets Iy = 0.2·0.5³/12 ≈
        // 0.00208 m⁴ for vertical bending and Iz ≈ 0.00033 m⁴.
        e.E = E; e.B = B; e.H = H; e.A = B * H; e.Iz = H * B * B * B / 12; e.Iy = B * H * H * H / 12; e.J = Tors(B, H);
    }

    // =================================================================== results on elements

    /// <summary>Nội lực tại x (m) từ đầu i theo hệ số trường hợp F: {N (kéo +), Vy, Vz, T, My, Mz} cục bộ.</summary>
    public static double[] Forces(Elem e, double[] F, double x)
    {
        var o = new double[6];
        for (int c = 0; c < Math.Min(F.Length, NC); c++)
        {
            double f = F[c]; if (f == 0) continue;
            // Spectral cases keep only end envelopes, so the value at x is interpolated linearly
            // between the two unsigned ends.
            if (e.Modal[c] != null)
            {
                double t = e.L > 0 ? Math.Clamp(x / e.L, 0, 1) : 0;
                for (int k = 0; k < 6; k++) o[k] += f * (e.Modal[c][k] * (1 - t) + e.Modal[c][6 + k] * t);
                continue;
            }
            var fi = e.Fe[c]; if (fi == null) continue;
            // Fe is the force the node applies on the element at end i, so the section force at x
            // is its negation plus the moments of the end shears over distance x. Tension comes
            // out positive.
            double n = -fi[0], vy = -fi[1], vz = -fi[2], my = -fi[4] - x * fi[2], mz = -fi[5] + x * fi[1];
            foreach (var l in e.Loads[c])
            {
                // Only the part of each load segment lying between end i and x acts on the free
                // body. It is reduced to its resultant at the clipped midpoint.
                double a = l[0], b = Math.Min(l[1], x); if (b <= a) continue;
                var q = LocalQ(e, l); double len = b - a, arm = (a + b) / 2 - x;
                n -= q[0] * len; vy -= q[1] * len; vz -= q[2] * len;
                my += arm * q[2] * len; mz -= arm * q[1] * len;
            }
            o[0] += f * n; o[1] += f * vy; o[2] += f * vz; o[3] += f * -fi[3]; o[4] += f * my; o[5] += f * mz;
        }
        return o;
    }

    /// <summary>Mô men uốn dầm trong mặt phẳng đứng tại x, căng dưới dương (kN·m).</summary>
    public static double BeamM(Elem e, double[] F, double x) => -Forces(e, F, x)[4];

    /// <summary>Các điểm tính dọc thanh: n khoảng đều và mép các đoạn tải.</summary>
    public static List<double> Stations(Elem e, int n)
    {
        // n+1 evenly spaced stations. Distinct removes repeated values, such as all zeros for a
        // zero-length element.
        var s = Enumerable.Range(0, n + 1).Select(i => e.L * i / n).ToList();
        return s.Distinct().OrderBy(v => v).ToList();
    }

    /// <summary>Chuyển vị nút theo tổ hợp: {ux, uy, uz, rx, ry, rz}.</summary>
    public static double[] Disp(Result r, int node, double[] F)
    {
        var d = new double[6];
        for (int c = 0; c < Math.Min(F.Length, NC); c++)
            if (F[c] != 0 && r.U[c] != null) for (int k = 0; k < 6; k++) d[k] += F[c] * r.U[c][node * 6 + k];
        return d;
    }

    /// <summary>Nội lực vỏ theo tổ hợp: {Nxx, Nyy, Nxy, Mxx, Myy, Mxy}.</summary>
    public static double[] ShellCombo(Shell s, double[] F)
    {
        var m = new double[6];
        for (int c = 0; c < Math.Min(F.Length, NC); c++)
            if (F[c] != 0 && s.M[c] != null) for (int k = 0; k < 6; k++) m[k] += F[c] * s.M[c][k];
        return m;
    }

    /// <summary>Võng của dầm tại x so với dây nối hai đầu (xuống dương, m): đa thức Hermite của
    /// chuyển vị đầu thanh cộng hàm Green của dầm hai đầu ngàm cho tải trong nhịp.</summary>
    public static double BeamSag(Result r, Elem e, double[] F, double x)
    {
        double L = e.L, t = x / L, w = 0, EI = e.E * e.Iy;
        var u = new double[12]; var d = new double[12];
        for (int k = 0; k < 6; k++) { var a = Disp(r, e.Ni, F); var b = Disp(r, e.Nj, F); u[k] = a[k]; u[6 + k] = b[k]; }
        // End displacements are rotated into local axes. d[2], d[4], d[8] and d[10] are the local
        // w and θy of the two ends.
        for (int bl = 0; bl < 4; bl++) ToLocal(e.R, u, bl * 3, d, bl * 3);
        // Hermite interpolation of the end w and θy, with θy negated as in Peq, minus the straight
        // chord, so rigid-body and chord movement drop out.
        w = N1(t) * d[2] - N2(t, L) * d[4] + N3(t) * d[8] - N4(t, L) * d[10] - ((1 - t) * d[2] + t * d[8]);
        // Hàm Green dầm ngàm: lực đơn vị tại s, độ võng tại x.
        double Gr(double s)
        {
            double a = s, b = L - s;
            return x <= s ? b * b * x * x * (3 * a * L - (3 * a + b) * x) / (6 * EI * L * L * L)
                          : a * a * (L - x) * (L - x) * (3 * b * L - (3 * b + a) * (L - x)) / (6 * EI * L * L * L);
        }
        for (int c = 0; c < Math.Min(F.Length, NC); c++)
            if (F[c] != 0)
                foreach (var l in e.Loads[c])
                {
                    double qz = LocalQ(e, l)[2] * F[c];
                    // Each segment is split at x, because the Green's function has a kink there.
                    // Gauss integration stays accurate only on smooth pieces.
                    foreach (var (a0, b0) in new[] { (l[0], Math.Min(l[1], x)), (Math.Max(l[0], x), l[1]) })
                    {
                        if (b0 <= a0) continue;
                        // Eight sub-intervals with three Gauss points each per piece.
                        int n = 8; double h = (b0 - a0) / n;
                        for (int s = 0; s < n; s++)
                            for (int g = 0; g < 3; g++) w += Gr(a0 + h * (s + 0.5) + h / 2 * GX[g]) * qz * GW[g] * h / 2;
                    }
                }
        // The Green's function gives deflection along local z, so the result is negated to make
        // downward positive.
        return -w;
    }

    // =================================================================== eigen

    /// <summary>Bài toán riêng tổng quát A·v = λ·B·v (A đối xứng, B xác định dương): Cholesky B rồi
    /// quay Jacobi. Trả về các trị riêng; vecs[:, k] là vectơ riêng chuẩn B.</summary>
    public static double[] GenEig(double[,] A, double[,] B, out double[,] vecs)
    {
        int n = A.GetLength(0);
        var Lc = new double[n, n];
        // Cholesky factor of B. A non-positive pivot is floored at 1e-300 instead of failing.
        for (int i = 0; i < n; i++)
            for (int j = 0; j <= i; j++)
            {
                double s = B[i, j];
                for (int k = 0; k < j; k++) s -= Lc[i, k] * Lc[j, k];
                Lc[i, j] = i == j ? Math.Sqrt(Math.Max(s, 1e-300)) : s / Lc[j, j];
            }
        // C = L⁻¹ A L⁻ᵀ
        var Li = new double[n, n];
        // Inverts the triangular factor column by column by forward substitution, giving Li = L⁻¹.
        for (int c = 0; c < n; c++)
            for (int i = 0; i < n; i++)
            {
                double s = i == c ? 1 : 0;
                for (int k = 0; k < i; k++) s -= Lc[i, k] * Li[k, c];
                Li[i, c] = s / Lc[i, i];
            }
        var C = new double[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
            {
                double s = 0;
                // C = Li·A·Liᵀ. Zero rows of Li are skipped, which saves most of the work when B
                // is diagonal.
                for (int p = 0; p < n; p++) { if (Li[i, p] == 0) continue; for (int q = 0; q < n; q++) s += Li[i, p] * A[p, q] * Li[j, q]; }
                C[i, j] = s;
            }
        var V = new double[n, n]; for (int i = 0; i < n; i++) V[i, i] = 1;
        for (int sweep = 0; sweep < 100; sweep++)
        {
            double off = 0, tot = 0;
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) { tot += C[i, j] * C[i, j]; if (i != j) off += C[i, j] * C[i, j]; }
            // Stops once the off-diagonal energy drops below 1e-30 of the total, or after 100
            // sweeps.
            if (off <= 1e-30 * Math.Max(tot, 1e-300)) break;
            for (int p = 0; p < n - 1; p++)
                for (int q = p + 1; q < n; q++)
                {
                    if (Math.Abs(C[p, q]) < 1e-300) continue;
                    // t is the smaller root of t² + 2θt − 1 = 0, which zeroes C[p, q]. When θ = 0,
                    // Math.Sign gives 0, so t is set to 1 (a 45° rotation).
                    double th = (C[q, q] - C[p, p]) / (2 * C[p, q]);
                    double t = Math.Sign(th) / (Math.Abs(th) + Math.Sqrt(th * th + 1)); if (th == 0) t = 1;
                    double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
                    // The rotation is applied to the columns, then to the rows of C, and
                    // accumulated in V.
                    for (int k = 0; k < n; k++)
                    {
                        double ckp = C[k, p], ckq = C[k, q];
                        C[k, p] = cs * ckp - sn * ckq; C[k, q] = sn * ckp + cs * ckq;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        double cpk = C[p, k], cqk = C[q, k];
                        C[p, k] = cs * cpk - sn * cqk; C[q, k] = sn * cpk + cs * cqk;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        double vkp = V[k, p], vkq = V[k, q];
                        V[k, p] = cs * vkp - sn * vkq; V[k, q] = sn * vkp + cs * vkq;
                    }
                }
        }
        var ev = new double[n]; vecs = new double[n, n];
        // The eigenvalues are read off the diagonal unsorted. Callers order them by what they
        // need.
        for (int i = 0; i < n; i++) ev[i] = C[i, i];
        // v = L⁻ᵀ y
        for (int c = 0; c < n; c++)
            for (int i = 0; i < n; i++)
            {
                double s = 0;
                // v = Liᵀ·y turns the orthonormal Jacobi vectors into B-orthonormal eigenvectors
                // of the original problem.
                for (int k = 0; k < n; k++) s += Li[k, i] * V[k, c];
                vecs[i, c] = s;
            }
        return ev;
    }

    // =================================================================== analysis

    /// <summary>Phân tích mô hình: dựng nút/thanh, tải đứng 4 trường hợp (loads cho phép thêm tải
    /// nút trước khi giải), rồi tải ngang khi có lat; kết quả kèm các tổ hợp.</summary>
    public static Result Analyze(KcAnalytic.Model m, Action<Result> loads = null, Lateral lat = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var r = new Result { M = m, Lat = lat };
        try
        {
            // Build fills nodes, elements and the slab loads for cases 0–3 before anything else
            // runs.
            Build(r, m);
            // Runs after Build but before assembly and solving, so nodal loads added to Node.Load
            // here take part in every solve.
            loads?.Invoke(r);
            // Needs r.Lat already set, because NodeWeights inside Diaphragms uses PsiE. It adds
            // elements and nodes, so it must come before Assemble.
            if (lat != null) Diaphragms(r, m);
            Assemble(r);
            // The four gravity cases share the single factorisation from Assemble.
            for (int c = 0; c < 4; c++) SolveCase(r, c);
            // Lateral cases start as zero arrays, so combinations and Disp work even when there is
            // no lateral analysis.
            for (int c = 4; c < NC; c++) { r.U[c] = new double[r.Nodes.Count * 6]; r.React[c] = new double[6]; r.Applied[c] = new double[6]; }
            if (lat != null) LateralCases(r, m, lat);
            if (r.Unstable > 0) r.Notes.Add(r.Unstable + " bậc tự do không ổn định (đã giữ lại)");
            if (r.SlabFallback > 0) r.Notes.Add(r.SlabFallback + " cạnh sàn không có dầm: tải về nút");
            r.All.AddRange(Combos);
            if (lat != null && lat.Wind)
                foreach (var (d, s) in new[] { (4, "X+"), (4, "X−"), (5, "Y+"), (5, "Y−") })
                {
                    // Wind combination: gravity cases factored 1.1, 1.2, 1.1 and live 1.08, plus
                    // ±1.08 times the wind case of that direction.
                    var f = new double[] { 1.1, 1.2, 1.1, 1.08, 0, 0, 0, 0, 0, 0 }; f[d] = s.EndsWith("+") ? 1.08 : -1.08;
                    r.All.Add(new Combo { Name = "GIO " + s, F = f });
                }
            if (lat != null && lat.Seismic)
                foreach (var (d, s) in new[] { (6, "X+"), (6, "X−"), (7, "Y+"), (7, "Y−") })
                    foreach (var t in lat.Torsion ? new[] { " T+", " T−" } : new[] { "" })
                    {
                        // Seismic combination G + ψE·Q ± E. With torsion on, the case two places
                        // further (6→8, 7→9) is added with ±1, giving 16 combinations instead of
                        // 4.
                        var f = new double[] { 1, 1, 1, lat.PsiE, 0, 0, 0, 0, 0, 0 };
                        f[d] = s.EndsWith("+") ? 1 : -1;
                        if (t != "") f[d + 2] = t.EndsWith("+") ? 1 : -1;
                        r.All.Add(new Combo { Name = "DD " + s + t, F = f });
                    }
        }
        catch (Exception ex) { r.Error = ex.Message; }
        r.Ms = sw.Elapsed.TotalMilliseconds;
        return r;
    }

    static int NodeAt(Result r, Dictionary<string, int> key, double x, double y, double z)
    {
        // Coordinates are rounded to four decimals for the key, so points closer than about 0.1 mm
        // share one node. A new node gets Joint −1.
        string k = string.Create(IC, $"{Math.Round(x, 4)};{Math.Round(y, 4)};{Math.Round(z, 4)}");
        if (key.TryGetValue(k, out int i)) return i;
        r.Nodes.Add(new Node { X = x, Y = y, Z = z });
        return key[k] = r.Nodes.Count - 1;
    }

    static Elem AddElem(Result r, string kind, int ni, int nj, double ang = 0)
    {
        var a = r.Nodes[ni]; var b = r.Nodes[nj];
        var e = new Elem { Kind = kind, Ni = ni, Nj = nj };
        // ang is only used for vertical members. A zero-length element returns null, and callers
        // skip it.
        if (!Axes(e, new[] { a.X, a.Y, a.Z }, new[] { b.X, b.Y, b.Z }, ang)) return null;
        r.Elems.Add(e);
        return e;
    }

    static void Build(Result r, KcAnalytic.Model m)
    {
        // The model modulus is scaled by 1000 here. Diaphragms uses a further ×1000 for the rigid
        // slab members.
        double E = m.E * 1000;
        var byJ = new Dictionary<int, int>(); var key = new Dictionary<string, int>();
        foreach (var j in m.Joints)
        {
            r.Nodes.Add(new Node { Joint = j.Id, X = j.X, Y = j.Y, Z = j.Z, Fixed = j.Fixed });
            byJ[j.Id] = r.Nodes.Count - 1;
            // A node is created for every joint, but TryAdd keeps the first node at a coordinate,
            // so later walls attach there.
            key.TryAdd(string.Create(IC, $"{Math.Round(j.X, 4)};{Math.Round(j.Y, 4)};{Math.Round(j.Z, 4)}"), r.Nodes.Count - 1);
        }
        for (int fi = 0; fi < m.Frames.Count; fi++)
        {
            var f = m.Frames[fi];
            // Frames missing an end joint or a known section are skipped silently.
            if (!byJ.TryGetValue(f.I, out int ni) || !byJ.TryGetValue(f.J, out int nj) || !m.FSecs.TryGetValue(f.Sec ?? "", out var s)) continue;
            var e = AddElem(r, f.Col ? "C" : "B", ni, nj, f.Col ? f.Ang : 0);
            if (e == null) continue;
            e.Label = f.Label ?? ""; e.Frame = fi;
            Section(e, E, s.B, s.H);
            // A round or L column takes its own area and inertias (Ix about the local y axis).
            if (s.Shape != TorvoLia.ColShape.Rect)
            {
                TorvoLia.ColShape.Props(s.Shape, s.B, s.H, s.T1, s.T2, out double a, out _, out _, out double ix, out double iy, out double j);
                e.A = a; e.Iy = ix; e.Iz = iy; e.J = j;
            }
            // Self-weight in case 0 along global −Z over the full length. A 0.3×0.5 m section
            // gives 25·0.15 = 3.75 kN/m.
            e.Loads[0].Add(new[] { 0, e.L, 0, 0, -Gamma * e.A });
            // Wall loads store start and end as fractions of the length and become absolute
            // positions along the element in case 2.
            foreach (var w in f.Wall) e.Loads[2].Add(new[] { w[0] * e.L, w[1] * e.L, 0, 0, -w[2] });
        }
        for (int ai = 0; ai < m.Areas.Count; ai++)
        {
            var a = m.Areas[ai];
            // A wall needs at least four joints. The first two are taken as the bottom edge and
            // the next two as the top edge.
            if (!a.Wall || a.Js.Count < 4 || !a.Js.All(byJ.ContainsKey)) continue;
            var p = a.Js.Take(4).Select(id => r.Nodes[byJ[id]]).ToList();
            // Walls without a known section use a thickness of 0.2.
            double t = m.ASecs.TryGetValue(a.Sec ?? "", out var sec) ? sec.T : 0.2;
            double len = Math.Sqrt(Math.Pow(p[1].X - p[0].X, 2) + Math.Pow(p[1].Y - p[0].Y, 2));
            if (len < 1e-6) continue;
            // The equivalent column runs between the midpoints of the bottom and top edges. NodeAt
            // reuses any node already at those points.
            int cb = NodeAt(r, key, (p[0].X + p[1].X) / 2, (p[0].Y + p[1].Y) / 2, (p[0].Z + p[1].Z) / 2);
            int ct = NodeAt(r, key, (p[2].X + p[3].X) / 2, (p[2].Y + p[3].Y) / 2, (p[2].Z + p[3].Z) / 2);
            // The bottom edge's plan direction becomes the column angle, so B = length lies along
            // the wall and Iz = t·len³/12 resists in-plane bending.
            double ang = Math.Atan2(p[1].Y - p[0].Y, p[1].X - p[0].X) * 180 / Math.PI;
            var w = AddElem(r, "W", cb, ct, ang);
            if (w == null) continue;
            w.Label = a.Label ?? ""; w.Area = ai;
            Section(w, E, len, t);
            // Wall self-weight over the height: Gamma·t·len per metre.
            w.Loads[0].Add(new[] { 0, w.L, 0, 0, -Gamma * t * len });
            // Tay cứng từ trục vách ra các góc.
            foreach (var (c, k) in new[] { (cb, 0), (cb, 1), (ct, 2), (ct, 3) })
            {
                // A corner that coincides with the centre node gets no arm, because the arm would
                // have zero length.
                int nk = byJ[a.Js[k]]; if (nk == c) continue;
                var arm = AddElem(r, "R", c, nk); if (arm == null) continue;
                // Arms are 1×1 sections at a thousand times the modulus, so they act as near-rigid
                // links from the wall axis to its corners.
                arm.Label = w.Label; arm.Area = ai; Section(arm, E * 1000, 1, 1);
            }
        }
        SlabLoads(r, m, byJ);
    }

    static double PolyArea(List<double[]> p)
    {
        double s = 0;
        // Shoelace sum. A 2×2 square gives 8, halved to an area of 4. The absolute value makes it
        // independent of winding direction.
        for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; s += a[0] * b[1] - b[0] * a[1]; }
        return Math.Abs(s) / 2;
    }

    static bool Inside(List<double[]> p, double x, double y)
    {
        bool g = false;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            if ((p[i][1] > y) != (p[j][1] > y) && x < (p[j][0] - p[i][0]) * (y - p[i][1]) / (p[j][1] - p[i][1]) + p[i][0]) g = !g;
        return g;
    }

    /// <summary>Tải sàn về dầm theo đường phân giác: mỗi ô lưới nhỏ trong sàn về cạnh gần nhất,
    /// trên cạnh về dầm nằm dọc cạnh đó thành các đoạn tải đều; cạnh không có dầm thì về hai nút.</summary>
    static void SlabLoads(Result r, KcAnalytic.Model m, Dictionary<int, int> byJ)
    {
        // Nodes touched by any element at this point, which is before Diaphragms adds slab struts.
        var withElem = r.Elems.SelectMany(e => new[] { e.Ni, e.Nj }).ToHashSet();
        foreach (var a in m.Areas)
        {
            if (a.Wall || a.Js.Count < 3 || !a.Js.All(byJ.ContainsKey)) continue;
            var ns = a.Js.Select(id => byJ[id]).ToList();
            var poly = ns.Select(n => new[] { r.Nodes[n].X, r.Nodes[n].Y }).ToList();
            double area = PolyArea(poly); if (area < 1e-9) continue;
            double t = m.ASecs.TryGetValue(a.Sec ?? "", out var sec) ? sec.T : 0;
            // Area loads per gravity case: self-weight Gamma·t, superimposed dead load, no wall
            // load, live load.
            double[] q = { Gamma * t, a.Sdl, 0, a.Live };
            if (q.All(v => v == 0)) continue;
            // All beam candidates must lie within 1 mm of the first slab node's height.
            int ne = ns.Count; double z = r.Nodes[ns[0]].Z;
            var beams = new List<Elem>[ne];
            for (int k = 0; k < ne; k++)
            {
                var A = r.Nodes[ns[k]]; var B = r.Nodes[ns[(k + 1) % ne]];
                double ex = B.X - A.X, ey = B.Y - A.Y, el = Math.Sqrt(ex * ex + ey * ey);
                // A node is on edge k if it lies within 1 mm of the edge line and its projection
                // falls within the edge length, with 1 mm of tolerance at both ends.
                bool On(Node n) => el > 0 && Math.Abs(n.Z - z) < 1e-3 && Math.Abs((n.X - A.X) * ey - (n.Y - A.Y) * ex) / el < 1e-3
                    && ((n.X - A.X) * ex + (n.Y - A.Y) * ey) / el > -1e-3 && ((n.X - A.X) * ex + (n.Y - A.Y) * ey) / el < el + 1e-3;
                // Only beams with both ends on the edge can receive that edge's load. Columns and
                // walls never do.
                beams[k] = r.Elems.Where(e => e.Kind == "B" && On(r.Nodes[e.Ni]) && On(r.Nodes[e.Nj])).ToList();
            }
            double x0 = poly.Min(p => p[0]), x1 = poly.Max(p => p[0]), y0 = poly.Min(p => p[1]), y1 = poly.Max(p => p[1]);
            // The longer plan side is cut into 200 cells. A 6×4 m slab gets h0 = 0.03, nx = 200,
            // ny = 134, hx = 0.03 and hy ≈ 0.0299.
            double h0 = Math.Max(x1 - x0, y1 - y0) / 200;
            int nx = Math.Max(1, (int)Math.Ceiling((x1 - x0) / h0)), ny = Math.Max(1, (int)Math.Ceiling((y1 - y0) / h0));
            double hx = (x1 - x0) / nx, hy = (y1 - y0) / ny, ca = hx * hy;
            var bins = new Dictionary<Elem, double[]>(); var nodal = new Dictionary<int, double>(); double sum = 0;
            var fallback = new HashSet<int>();
            var dist = new double[ne]; var tpar = new double[ne];
            for (int ix = 0; ix < nx; ix++)
                for (int iy = 0; iy < ny; iy++)
                {
                    double px = x0 + (ix + 0.5) * hx, py = y0 + (iy + 0.5) * hy;
                    // Only cells whose centre is inside the polygon count. Their total area is
                    // compared with the exact area later.
                    if (!Inside(poly, px, py)) continue;
                    sum += ca;
                    for (int k = 0; k < ne; k++)
                    {
                        var A = poly[k]; var B = poly[(k + 1) % ne];
                        double ex = B[0] - A[0], ey = B[1] - A[1], l2 = ex * ex + ey * ey;
                        // Projects the cell centre onto edge k, clamped to the segment. tpar is
                        // the fraction along the edge, used later by the node fallback.
                        double tt = l2 > 0 ? Math.Clamp(((px - A[0]) * ex + (py - A[1]) * ey) / l2, 0, 1) : 0;
                        double dx = A[0] + tt * ex - px, dy = A[1] + tt * ey - py;
                        dist[k] = Math.Sqrt(dx * dx + dy * dy); tpar[k] = tt;
                    }
                    // Ô nằm trên đường phân giác chia đều cho các cạnh cách đều.
                    double dmin = dist.Min();
                    // Edges tied within a relative 1e-9 share the cell equally. A centre on a
                    // diagonal bisector between two edges sends half to each.
                    var near = Enumerable.Range(0, ne).Where(k => dist[k] <= dmin + 1e-9 * Math.Max(1, dmin)).ToList();
                    double part = ca / near.Count;
                    foreach (int best in near)
                    {
                        Elem on = null; double xb = 0;
                        foreach (var e in beams[best])
                        {
                            var n = r.Nodes[e.Ni];
                            // Position of the cell centre along the beam axis. The first beam on
                            // that edge whose span contains it takes the load.
                            double xe = (px - n.X) * e.R[0] + (py - n.Y) * e.R[1];
                            if (xe >= -1e-9 && xe <= e.L + 1e-9) { on = e; xb = Math.Clamp(xe, 0, e.L); break; }
                        }
                        if (on == null)
                        {
                            fallback.Add(best);
                            int na = ns[best], nb = ns[(best + 1) % ne];
                            // Without a beam the edge's share goes to its two end nodes by lever
                            // rule. At tpar = 0.25, 75 % goes to the start node.
                            nodal[na] = nodal.GetValueOrDefault(na) + part * (1 - tpar[best]);
                            nodal[nb] = nodal.GetValueOrDefault(nb) + part * tpar[best];
                            continue;
                        }
                        // Each loaded beam gets its own bin array, created on first use and sized
                        // by NBins.
                        if (!bins.TryGetValue(on, out var bs)) bins[on] = bs = new double[NBins(on.L)];
                        // Ô chiếu lên trục dầm thành một đoạn; diện tích ô chia theo phần đoạn nằm trong từng khoảng.
                        double hw = (hx * Math.Abs(on.R[0]) + hy * Math.Abs(on.R[1])) / 2, lo = Math.Max(0, xb - hw), hi = Math.Min(on.L, xb + hw);
                        double bl = on.L / bs.Length;
                        // A segment that collapses after clipping puts the whole share into the
                        // bin containing xb.
                        if (hi - lo < 1e-12) { bs[Math.Min(bs.Length - 1, (int)(xb / bl))] += part; continue; }
                        for (int i = Math.Max(0, (int)(lo / bl)); i < bs.Length && i * bl < hi; i++)
                            bs[i] += part * Math.Max(0, Math.Min(hi, (i + 1) * bl) - Math.Max(lo, i * bl)) / (hi - lo);
                    }
                }
            // No cell centre fell inside (a sliver or a slab smaller than one cell). All edges
            // count as fallbacks.
            if (sum <= 0)
            {
                // Ô sàn nhỏ hơn một ô lưới: tải chia đều cho các nút.
                sum = area; r.SlabFallback += ne;
                foreach (var n in ns) nodal[n] = nodal.GetValueOrDefault(n) + area / ne;
            }
            r.SlabFallback += fallback.Count;
            // Nút sàn không có phần tử nào (đỉnh sàn công-xôn, ô quanh lỗ cầu thang) không đỡ được tải:
            // tải của nó về nút có phần tử gần nhất của ô sàn.
            var held = ns.Where(withElem.Contains).ToList();
            if (held.Count > 0)
                foreach (var n in nodal.Keys.Except(held).ToList())
                {
                    int to = held.MinBy(h => Math.Pow(r.Nodes[h].X - r.Nodes[n].X, 2) + Math.Pow(r.Nodes[h].Y - r.Nodes[n].Y, 2));
                    nodal[to] = nodal.GetValueOrDefault(to) + nodal[n]; nodal.Remove(n);
                }
            // Corrects the pixelated area back to the exact polygon area. A grid sum of 23.9 for
            // 24 m² gives a factor of about 1.004.
            double scale = area / sum;
            for (int c = 0; c < 4; c++)
            {
                if (q[c] == 0) continue;
                foreach (var (e, bs) in bins)
                {
                    double bl = e.L / bs.Length;
                    for (int i = 0; i < bs.Length; i++)
                        if (bs[i] > 0) e.Loads[c].Add(new[] { i * bl, (i + 1) * bl, 0, 0, -q[c] * bs[i] * scale / bl });
                }
                foreach (var (n, na) in nodal) r.Nodes[n].Load[c][2] -= q[c] * na * scale;
            }
        }
    }

    /// <summary>
    /// Bins of about 0.1 m, at least five, always an odd count. L = 6 m gives 60 → 61 bins, and L =
    /// 0.3 m gives 5.
    /// </summary>
    static int NBins(double L) { int n = Math.Max(5, (int)Math.Ceiling(L / 0.1)); return n % 2 == 0 ? n + 1 : n; }

    /// <summary>Trọng lượng quy về nút (kN) của G + ψE·Q: tải nút và tải thanh chia theo đòn bẩy.</summary>
    static double[] NodeWeights(Result r, double psi)
    {
        var w = new double[r.Nodes.Count];
        // Case factors for the seismic weight: cases 0–2 in full, live load times ψ.
        double[] f = { 1, 1, 1, psi };
        for (int c = 0; c < 4; c++)
        {
            // Downward nodal loads are negative Fz, so subtracting them adds positive weight.
            for (int n = 0; n < r.Nodes.Count; n++) w[n] -= f[c] * r.Nodes[n].Load[c][2];
            foreach (var e in r.Elems)
                foreach (var l in e.Loads[c])
                {
                    // Only the global Z intensity counts. The segment resultant is split to the
                    // two ends by lever rule at its midpoint, so 10 kN/m over a whole 6 m beam
                    // puts 30 kN on each end.
                    double p = -f[c] * l[4] * (l[1] - l[0]), xm = (l[0] + l[1]) / 2 / e.L;
                    w[e.Ni] += p * (1 - xm); w[e.Nj] += p * xm;
                }
        }
        return w;
    }

    /// <summary>Sàn tuyệt đối cứng: thanh dàn cứng nối từng cặp nút của mỗi ô sàn, và nút khối lượng
    /// của mỗi mức (tâm khối lượng) nối các nút sàn bằng tay cứng trong mặt phẳng.</summary>
    static void Diaphragms(Result r, KcAnalytic.Model m)
    {
        // A thousand times the modulus Build uses, so the struts and arms are far stiffer than the
        // frame members.
        double E = m.E * 1000 * 1000;
        var byJ = new Dictionary<int, int>();
        // Recovered from Node.Joint, because Build's joint map is not kept.
        for (int i = 0; i < r.Nodes.Count; i++) if (r.Nodes[i].Joint >= 0) byJ.TryAdd(r.Nodes[i].Joint, i);
        var psi = r.Lat.PsiE; var wn = NodeWeights(r, psi);
        // Base height: the first level, otherwise the lowest fixed node, otherwise zero. Level Z
        // values are measured from it.
        double z0 = m.Levels.Count > 0 ? m.Levels[0].Z : r.Nodes.Where(n => n.Fixed).Select(n => n.Z).DefaultIfEmpty(0).Min();
        var pairs = new HashSet<(int, int)>();
        // Level 0 is taken as the base and gets no diaphragm or mass node.
        for (int lv = 1; lv < m.Levels.Count; lv++)
        {
            double zl = m.Levels[lv].Z;
            // Free nodes of every floor slab on this level. They are tied to the mass centre
            // later.
            var dn = m.Areas.Where(a => !a.Wall && a.Lv == lv).SelectMany(a => a.Js).Where(byJ.ContainsKey).Select(id => byJ[id])
                .Where(n => !r.Nodes[n].Fixed).Distinct().ToList();
            foreach (var a in m.Areas.Where(a => !a.Wall && a.Lv == lv))
            {
                var ns = a.Js.Where(byJ.ContainsKey).Select(id => byJ[id]).Where(n => !r.Nodes[n].Fixed).Distinct().ToList();
                for (int i = 0; i < ns.Count; i++)
                    for (int j = i + 1; j < ns.Count; j++)
                    {
                        // A pair shared by two slabs gets only one strut, because the set of pairs
                        // spans all levels.
                        var pk = (Math.Min(ns[i], ns[j]), Math.Max(ns[i], ns[j]));
                        if (!pairs.Add(pk)) continue;
                        var d = AddElem(r, "D", pk.Item1, pk.Item2); if (d == null) continue;
                        // Struts use only E and A in LocalK, so A = 1 with the high modulus gives
                        // a very stiff axial tie.
                        d.Label = a.Label ?? ""; d.E = E; d.A = 1; r.Diaph++;
                    }
            }
            if (dn.Count == 0)
                dn = Enumerable.Range(0, r.Nodes.Count).Where(n => !r.Nodes[n].Fixed && Math.Abs(r.Nodes[n].Z - zl) < 1e-3 && r.Nodes[n].Joint >= 0).ToList();
            var lev = new Level { Name = m.Levels[lv].Name ?? "", Z = zl - z0, H = zl - m.Levels[lv - 1].Z };
            // Trọng lượng mức: các nút tự do gần mức này nhất.
            double sw = 0, sx = 0, sy = 0;
            for (int n = 0; n < wn.Length; n++)
            {
                var nd = r.Nodes[n]; if (nd.Fixed || nd.Joint < 0 && wn[n] == 0) continue;
                // Each node's weight goes to the nearest level among level 1 upward. Ties keep the
                // lower level, so nodes below level 1 add to level 1.
                int near = 1; for (int k = 2; k < m.Levels.Count; k++) if (Math.Abs(m.Levels[k].Z - nd.Z) < Math.Abs(m.Levels[near].Z - nd.Z)) near = k;
                if (near != lv) continue;
                sw += wn[n]; sx += wn[n] * nd.X; sy += wn[n] * nd.Y;
            }
            lev.W = sw;
            r.Levels.Add(lev);
            // The level stays in the list even without a centre. LateralCases later filters on
            // Center.
            if (dn.Count == 0 || sw <= 0) continue;
            double cx = sx / sw, cy = sy / sw;
            // A free floor node already at the weighted centroid becomes the centre, and no arms
            // are added.
            int cn = dn.FirstOrDefault(n => Math.Abs(r.Nodes[n].X - cx) < 1e-6 && Math.Abs(r.Nodes[n].Y - cy) < 1e-6, -1);
            if (cn < 0)
            {
                r.Nodes.Add(new Node { X = cx, Y = cy, Z = zl }); cn = r.Nodes.Count - 1;
                foreach (var n in dn)
                {
                    var arm = AddElem(r, "R", cn, n); if (arm == null) continue;
                    // Arms get only A and Iz, which gives axial stiffness and bending in their own
                    // horizontal plane. The new node's vertical translation and out-of-plane
                    // rotations stay stiffness-free, so Assemble drops them.
                    arm.Label = "SAN CUNG"; arm.E = E; arm.A = 1; arm.Iz = 1;
                }
            }
            lev.Center = cn;
        }
    }

    static void Assemble(Result r)
    {
        int nn = r.Nodes.Count;
        // Global element matrices are computed once and used for both the diagonal scan and the
        // assembly.
        var ke = r.Elems.Select(GlobalK).ToList();
        var diag = new double[nn * 6];
        for (int e = 0; e < ke.Count; e++)
            for (int a = 0; a < 12; a++)
                diag[(a < 6 ? r.Elems[e].Ni : r.Elems[e].Nj) * 6 + a % 6] += Math.Abs(ke[e][a * 13]);
        double dmax = diag.DefaultIfEmpty(0).Max();
        // Đánh số nút Cuthill–McKee ngược.
        var adj = Enumerable.Range(0, nn).Select(_ => new HashSet<int>()).ToArray();
        foreach (var e in r.Elems) { adj[e.Ni].Add(e.Nj); adj[e.Nj].Add(e.Ni); }
        var order = new List<int>(); var seen = new bool[nn];
        // Reverse Cuthill–McKee: breadth-first search from the lowest-degree unvisited node,
        // neighbours in ascending degree, repeated for each disconnected part.
        foreach (var s0 in Enumerable.Range(0, nn).OrderBy(i => adj[i].Count))
        {
            if (seen[s0]) continue;
            var qu = new Queue<int>(); qu.Enqueue(s0); seen[s0] = true;
            while (qu.Count > 0)
            {
                int v = qu.Dequeue(); order.Add(v);
                foreach (var w in adj[v].Where(w => !seen[w]).OrderBy(w => adj[w].Count)) { seen[w] = true; qu.Enqueue(w); }
            }
        }
        // Reversing the search order keeps the skyline profile small.
        order.Reverse();
        r.Eq = new int[nn][]; int neq = 0;
        foreach (var n in order)
        {
            r.Eq[n] = new int[6];
            for (int k = 0; k < 6; k++)
                if (!r.Nodes[n].Fixed && diag[n * 6 + k] > 1e-14 * dmax) r.Eq[n][k] = ++neq;
        }
        // Each column starts with only its diagonal. Top then drops to the lowest equation coupled
        // to it through any element.
        var top = Enumerable.Range(0, neq + 1).ToArray();
        foreach (var e in r.Elems)
        {
            var eqs = r.Eq[e.Ni].Concat(r.Eq[e.Nj]).Where(q => q > 0).ToList();
            if (eqs.Count == 0) continue;
            int mn = eqs.Min();
            foreach (var q in eqs) top[q] = Math.Min(top[q], mn);
        }
        var K = new Sky(neq, top, Dense);
        for (int e = 0; e < ke.Count; e++)
        {
            var el = r.Elems[e];
            for (int a = 0; a < 12; a++)
            {
                int qa = r.Eq[a < 6 ? el.Ni : el.Nj][a % 6]; if (qa == 0) continue;
                // Only the upper half of each element matrix is visited (b ≥ a), matching the
                // storage of Sky.
                for (int b = a; b < 12; b++)
                {
                    int qb = r.Eq[b < 6 ? el.Ni : el.Nj][b % 6]; if (qb == 0) continue;
                    double v = ke[e][a * 12 + b]; if (v == 0) continue;
                    // When two different local DOFs map to the same equation, their mirrored terms
                    // (a, b) and (b, a) both land on the diagonal, so the single visited term
                    // counts twice.
                    if (qa == qb && a != b) v *= 2;
                    K.Add(qa, qb, v);
                }
            }
        }
        // Factored once here. SolveCase, the flexibility columns and the modal solves only
        // substitute.
        K.Factor();
        r.K = K; r.Dof = neq; r.Unstable = K.Weak;
        // Stored entries: n² when dense, otherwise the summed column heights.
        r.Profile = Dense ? (long)neq * neq : Enumerable.Range(1, neq).Sum(j => (long)(j - top[j] + 1));
        // Sized for the equation numbers and left at zero until LateralCases places the level
        // masses.
        r.MassDof = new double[neq + 1];
    }

    /// <summary>Giải một trường hợp tĩnh: tải nút + tải thanh, chuyển vị, lực đầu thanh, phản lực, tổng tải.</summary>
    static void SolveCase(Result r, int c)
    {
        int nn = r.Nodes.Count; var v = new double[r.Dof + 1];
        var app = new double[6];
        void Moment(double[] acc, double x, double y, double z, double fx, double fy, double fz)
        {
            // Adds a force at (x, y, z) to a resultant about the global origin, with moment r × F.
            acc[0] += fx; acc[1] += fy; acc[2] += fz;
            acc[3] += y * fz - z * fy; acc[4] += z * fx - x * fz; acc[5] += x * fy - y * fx;
        }
        for (int n = 0; n < nn; n++)
        {
            var L = r.Nodes[n].Load[c]; var nd = r.Nodes[n];
            // Loads on restrained DOFs do not enter the right-hand side, but they still count in
            // the applied resultant.
            for (int k = 0; k < 6; k++) if (r.Eq[n][k] > 0) v[r.Eq[n][k]] += L[k];
            Moment(app, nd.X, nd.Y, nd.Z, L[0], L[1], L[2]); app[3] += L[3]; app[4] += L[4]; app[5] += L[5];
        }
        var peq = new double[r.Elems.Count][];
        for (int i = 0; i < r.Elems.Count; i++)
        {
            var e = r.Elems[i]; if (e.Loads[c].Count == 0) continue;
            // Equivalent nodal loads from the distributed loads, rotated to global axes. They are
            // kept per element so EndForces can subtract them.
            peq[i] = Peq(e, c); var g = new double[12];
            for (int b = 0; b < 4; b++) ToGlobal(e.R, peq[i], b * 3, g, b * 3);
            for (int a = 0; a < 12; a++) { int q = r.Eq[a < 6 ? e.Ni : e.Nj][a % 6]; if (q > 0) v[q] += g[a]; }
            var ni = r.Nodes[e.Ni];
            foreach (var l in e.Loads[c])
            {
                double len = l[1] - l[0], xm = (l[0] + l[1]) / 2;
                // Each segment's resultant acts at its midpoint on the element axis, which gives
                // the applied total for the equilibrium check.
                Moment(app, ni.X + e.R[0] * xm, ni.Y + e.R[1] * xm, ni.Z + e.R[2] * xm, l[2] * len, l[3] * len, l[4] * len);
            }
        }
        r.K.Solve(v);
        var u = new double[nn * 6];
        r.U[c] = u; r.Applied[c] = app;
        var nodeF = new double[nn * 6];
        // Hai lượt: lượt sau giải lại phần tải dư ở nút tự do (sai số làm tròn quanh thanh sàn cứng) rồi cộng vào.
        for (int pass = 0; pass < 2; pass++)
        {
            // u is incremented, not overwritten, so the second pass adds the correction from the
            // residual solve.
            for (int n = 0; n < nn; n++) for (int k = 0; k < 6; k++) if (r.Eq[n][k] > 0) u[n * 6 + k] += v[r.Eq[n][k]];
            Array.Clear(nodeF);
            for (int i = 0; i < r.Elems.Count; i++)
            {
                var e = r.Elems[i];
                // peq stays null for elements without loads in this case, and EndForces then uses
                // k·d alone.
                var fe = EndForces(e, u, peq[i]);
                e.Fe[c] = fe;
                var g = new double[12];
                for (int b = 0; b < 4; b++) ToGlobal(e.R, fe, b * 3, g, b * 3);
                for (int a = 0; a < 12; a++) nodeF[(a < 6 ? e.Ni : e.Nj) * 6 + a % 6] += g[a];
            }
            if (pass == 1) break;
            // Residual = nodal load − element end forces at each free DOF. The end forces already
            // include the fixed-end loads, so this equals the full load minus K·u.
            for (int n = 0; n < nn; n++) for (int k = 0; k < 6; k++) if (r.Eq[n][k] > 0) v[r.Eq[n][k]] = r.Nodes[n].Load[c][k] - nodeF[n * 6 + k];
            r.K.Solve(v);
        }
        var re = new double[6];
        for (int n = 0; n < nn; n++)
        {
            if (!r.Nodes[n].Fixed) continue;
            var nd = r.Nodes[n]; var L = nd.Load[c];
            // At a fixed node the reaction is the element end forces minus the load applied there.
            // Its resultant about the origin should match Applied.
            var R = Enumerable.Range(0, 6).Select(k => nodeF[n * 6 + k] - L[k]).ToArray();
            Moment(re, nd.X, nd.Y, nd.Z, R[0], R[1], R[2]); re[3] += R[3]; re[4] += R[4]; re[5] += R[5];
        }
        r.React[c] = re;
    }

    static double[] EndForces(Elem e, double[] u, double[] peq)
    {
        var ug = new double[12]; var d = new double[12];
        for (int k = 0; k < 6; k++) { ug[k] = u[e.Ni * 6 + k]; ug[6 + k] = u[e.Nj * 6 + k]; }
        for (int b = 0; b < 4; b++) ToLocal(e.R, ug, b * 3, d, b * 3);
        var kl = LocalK(e); var f = new double[12];
        for (int i = 0; i < 12; i++)
        {
            double s = 0;
            for (int j = 0; j < 12; j++) s += kl[i * 12 + j] * d[j];
            // Subtracting the fixed-end loads leaves the forces the nodes exert on the element,
            // which Forces negates to get section forces.
            f[i] = s - (peq != null ? peq[i] : 0);
        }
        return f;
    }

    /// <summary>
    /// Returns 0 when the level has no centre node or that DOF of the centre has no equation.
    /// </summary>
    static int CenterEq(Result r, Level l, int k) => l.Center >= 0 ? r.Eq[l.Center][k] : 0;

    /// <summary>Tải ngang: khối lượng ở nút tâm mức, dạng dao động, gió, động đất tĩnh hoặc phổ, xoắn, P-Δ.</summary>
    static void LateralCases(Result r, KcAnalytic.Model m, Lateral lat)
    {
        // Only levels with a mass node take part in the dynamic and lateral analysis.
        var lv = r.Levels.Where(l => l.Center >= 0).ToList();
        r.MassT = lv.Sum(l => l.W) / Grav;
        // Plan extents come from the diaphragm nodes (strut and arm ends). Without them, all free
        // nodes are used.
        var dnodes = r.Elems.Where(e => e.Kind == "D" || e.Kind == "R" && e.Label == "SAN CUNG").SelectMany(e => new[] { e.Ni, e.Nj })
            .Distinct().Select(n => r.Nodes[n]).ToList();
        if (dnodes.Count == 0) dnodes = r.Nodes.Where(n => !n.Fixed).ToList();
        double lx = dnodes.Count > 0 ? dnodes.Max(n => n.X) - dnodes.Min(n => n.X) : 0;
        double ly = dnodes.Count > 0 ? dnodes.Max(n => n.Y) - dnodes.Min(n => n.Y) : 0;
        foreach (var l in lv)
        {
            double mt = l.W / Grav;
            var ln = dnodes.Where(n => Math.Abs(n.Z - r.Nodes[l.Center].Z) < 1e-3).ToList();
            // Per-level plan extents from diaphragm nodes at the centre's height, falling back to
            // the whole building.
            double bx = ln.Count > 0 ? ln.Max(n => n.X) - ln.Min(n => n.X) : lx, by = ln.Count > 0 ? ln.Max(n => n.Y) - ln.Min(n => n.Y) : ly;
            int qx = CenterEq(r, l, 0), qy = CenterEq(r, l, 1), qr = CenterEq(r, l, 5);
            if (qx > 0) r.MassDof[qx] = mt;
            if (qy > 0) r.MassDof[qy] = mt;
            // Rotational inertia of a uniform rectangle: m(bx² + by²)/12. 500 t on 20×12 m gives
            // about 22 667 t·m².
            if (qr > 0) r.MassDof[qr] = mt * (bx * bx + by * by) / 12;
        }
        // ---- gió
        if (lat.Wind)
            for (int i = 0; i < lv.Count; i++)
            {
                var l = lv[i]; var nc = r.Nodes[l.Center];
                var ln = dnodes.Where(n => Math.Abs(n.Z - nc.Z) < 1e-3).ToList();
                double bx = ln.Count > 0 ? ln.Max(n => n.X) - ln.Min(n => n.X) : lx, by = ln.Count > 0 ? ln.Max(n => n.Y) - ln.Min(n => n.Y) : ly;
                // Tributary height: half the storey below plus half the one above. The top level
                // gets only half of the storey below.
                double ht = l.H / 2 + (i + 1 < lv.Count ? (lv[i + 1].Z - l.Z) / 2 : 0);
                // W0 = 0.95, Kz = 1.0, C = 1.4, Gf = 0.85 and ht = 3.3 give 3.73 kN/m. Multiplied
                // by a 12 m width for X wind, that is about 44.8 kN.
                double w = lat.W0 * Kz(l.Z, lat.Terrain) * lat.C * lat.Gf * ht;
                l.Wx = w * by; l.Wy = w * bx;
                // X wind acts in case 4 and Y wind in case 5, both at the level centre node only.
                nc.Load[4][0] = l.Wx; nc.Load[5][1] = l.Wy;
            }
        // Solved even without wind, which then gives zero displacements.
        SolveCase(r, 4); SolveCase(r, 5);
        foreach (var l in lv) { l.DWx = r.U[4][l.Center * 6]; l.DWy = r.U[5][l.Center * 6 + 1]; }
        if (!lat.Seismic) return;
        // ---- dạng dao động: ma trận mềm tại các bậc có khối lượng, bài toán riêng đối xứng
        var mi = Enumerable.Range(1, r.Dof).Where(i => r.MassDof[i] > 0).ToList();
        int nm = mi.Count;
        var fl = new double[nm, nm];
        for (int c = 0; c < nm; c++)
        {
            // Each unit-load solve gives one flexibility column at the mass DOFs.
            var v = new double[r.Dof + 1]; v[mi[c]] = 1; r.K.Solve(v);
            for (int i = 0; i < nm; i++) fl[i, c] = v[mi[i]];
        }
        var D = new double[nm, nm]; var I = new double[nm, nm];
        for (int i = 0; i < nm; i++)
        {
            I[i, i] = 1;
            // D = M½·F·M½, symmetrised. Its eigenvalues are 1/ω², so T = 2π√λ.
            for (int j = 0; j < nm; j++) D[i, j] = Math.Sqrt(r.MassDof[mi[i]] * r.MassDof[mi[j]]) * 0.5 * (fl[i, j] + fl[j, i]);
        }
        double[,] vec = null;
        // With B = I, GenEig's Cholesky step is the identity.
        var ev = nm > 0 ? GenEig(D, I, out vec) : Array.Empty<double>();
        double mx = 0, mr = 0;
        var isX = new bool[nm]; var isY = new bool[nm]; var isR = new bool[nm];
        foreach (var l in lv)
            for (int i = 0; i < nm; i++)
            {
                if (mi[i] == CenterEq(r, l, 0)) isX[i] = true;
                if (mi[i] == CenterEq(r, l, 1)) isY[i] = true;
                if (mi[i] == CenterEq(r, l, 5)) isR[i] = true;
            }
        for (int i = 0; i < nm; i++) { if (isX[i]) mx += r.MassDof[mi[i]]; if (isR[i]) mr += r.MassDof[mi[i]]; }
        for (int k = 0; k < ev.Length; k++)
        {
            // Non-positive or NaN eigenvalues have no real period and are dropped.
            if (!(ev[k] > 0)) continue;
            var phi = new double[nm]; double gx = 0, gy = 0, gr = 0;
            for (int i = 0; i < nm; i++)
            {
                // Converts back from the mass-scaled vector y to φ = y/√m, so φᵀMφ = 1.
                phi[i] = vec[i, k] / Math.Sqrt(r.MassDof[mi[i]]);
                double p = r.MassDof[mi[i]] * phi[i];
                // Participation sums Γ = Σ m·φ over the DOFs of each direction. The effective mass
                // ratio is Γ² divided by the total mass.
                if (isX[i]) gx += p; if (isY[i]) gy += p; if (isR[i]) gr += p;
            }
            r.Modes.Add(new Mode { T = 2 * Math.PI * Math.Sqrt(ev[k]), MX = mx > 0 ? gx * gx / mx : 0, MY = mx > 0 ? gy * gy / mx : 0, MR = mr > 0 ? gr * gr / mr : 0, Phi = phi });
        }
        // Longest period first, which is the order Spectral and the reports use.
        r.Modes = r.Modes.OrderByDescending(md => md.T).ToList();
        r.ModalSumX = r.Modes.Sum(md => md.MX); r.ModalSumY = r.Modes.Sum(md => md.MY);
        double ag = lat.GammaI * lat.AgR * Grav; var sp = SoilPar(lat.Soil);
        // More than two levels with T1 ≤ 2·TC gives λ = 0.85.
        bool tall = lv.Count > 2;
        double sWz = lv.Sum(l => l.W * l.Z);
        // ---- tĩnh lực ngang tương đương mỗi phương
        for (int dir = 0; dir < 2; dir++)
        {
            int c = 6 + dir;
            // The governing mode is the one with the largest effective mass in this direction.
            // Without modes, T1 = 0 and Sd falls on the rising branch.
            var m1 = r.Modes.OrderByDescending(md => dir == 0 ? md.MX : md.MY).FirstOrDefault();
            double t1 = m1?.T ?? 0, sd = Sd(t1, ag, lat.Soil, lat.Q), lam = tall && t1 <= 2 * sp[2] ? 0.85 : 1;
            // Soil C, T1 = 0.8 s, four levels: Sd = 0.855·0.6/0.8 ≈ 0.641 and λ = 0.85, so 2000 t
            // gives Fb ≈ 1090 kN.
            double fb = sd * r.MassT * lam;
            // Fb is distributed in proportion to W·z.
            var fi = lv.Select(l => sWz > 0 ? fb * l.W * l.Z / sWz : 0).ToList();
            for (int i = 0; i < lv.Count; i++) r.Nodes[lv[i].Center].Load[c][dir] = fi[i];
            SolveCase(r, c);
            double su = 0, sf = 0;
            for (int i = 0; i < lv.Count; i++) { double d = r.U[c][lv[i].Center * 6 + dir]; su += lv[i].W * d * d; sf += fi[i] * d; }
            // Rayleigh period 2π√(ΣW·d²/(g·ΣF·d)) from the static deflected shape, reported next
            // to the modal T1.
            double tRay = sf > 0 ? 2 * Math.PI * Math.Sqrt(su / (Grav * sf)) : 0;
            // Tầng: lực cắt, độ trôi ×q, hệ số θ; P-Δ khi 0,1 < θ ≤ 0,2.
            double[] V = new double[lv.Count], dr = new double[lv.Count], de = new double[lv.Count];
            bool spec = lat.Method == 'P' && r.Modes.Count > 0;
            if (spec) Spectral(r, lv, c, dir, ag, lat, V, dr, de);
            else
                for (int i = 0; i < lv.Count; i++)
                {
                    de[i] = r.U[c][lv[i].Center * 6 + dir];
                    V[i] = fi.Skip(i).Sum();
                    // Drift is q times the inter-storey displacement. The first level is measured
                    // from the base.
                    dr[i] = lat.Q * (de[i] - (i > 0 ? de[i - 1] : 0));
                }
            double theta = 0;
            for (int i = 0; i < lv.Count; i++)
            {
                // θ = P·dr/(V·h) with P the weight at and above the level.
                double P = lv.Skip(i).Sum(l => l.W), th = V[i] > 0 && lv[i].H > 0 ? P * Math.Abs(dr[i]) / (V[i] * lv[i].H) : 0;
                if (dir == 0) lv[i].ThX = th; else lv[i].ThY = th;
                theta = Math.Max(theta, th);
            }
            // At θ = 0.15 the amplification is 1/(1 − 0.15) ≈ 1.18.
            double amp = theta > 0.1 ? 1 / (1 - theta) : 1;
            if (spec)
            {
                // Spectral envelopes cannot be re-solved, so they are scaled directly. The static
                // case re-solves with amplified forces instead.
                for (int k = 0; k < r.U[c].Length; k++) r.U[c][k] *= amp;
                for (int k = 0; k < 6; k++) r.React[c][k] *= amp;
                foreach (var e in r.Elems) if (e.Modal[c] != null) for (int k = 0; k < 12; k++) e.Modal[c][k] *= amp;
            }
            else if (amp != 1)
            {
                for (int i = 0; i < lv.Count; i++) r.Nodes[lv[i].Center].Load[c][dir] = fi[i] * amp;
                SolveCase(r, c);
            }
            for (int i = 0; i < lv.Count; i++)
            {
                var l = lv[i];
                // With the spectrum, the level force is the difference of successive CQC storey
                // shears.
                double ex = spec ? (V[i] - (i + 1 < lv.Count ? V[i + 1] : 0)) * amp : fi[i] * amp;
                if (dir == 0) { l.Ex = ex; l.DEx = lat.Q * Math.Abs(de[i]) * amp; l.DrX = Math.Abs(dr[i]) * amp; l.Vx = V[i] * amp; }
                else { l.Ey = ex; l.DEy = lat.Q * Math.Abs(de[i]) * amp; l.DrY = Math.Abs(dr[i]) * amp; l.Vy = V[i] * amp; }
            }
            // Spectrum base shear is the CQC envelope of the reaction in this direction.
            double fbo = spec ? Math.Abs(r.React[c][dir]) : fb * amp;
            if (dir == 0) { r.T1x = t1; r.T1xRay = tRay; r.SdX = sd; r.LamX = lam; r.FbElfX = fb; r.FbX = fbo; r.ThetaX = theta; r.AmpX = amp; }
            else { r.T1y = t1; r.T1yRay = tRay; r.SdY = sd; r.LamY = lam; r.FbElfY = fb; r.FbY = fbo; r.ThetaY = theta; r.AmpY = amp; }
            r.Spectrum |= spec;
            // ---- xoắn ngẫu nhiên: mô men e·Fi quanh tâm khối lượng mỗi mức
            if (lat.Torsion)
            {
                // The accidental eccentricity is 5 % of the plan size across the load, so X
                // loading uses the Y extent.
                double ea = 0.05 * (dir == 0 ? ly : lx);
                if (dir == 0) r.EaX = ea; else r.EaY = ea;
                // The torsion moment uses the unamplified static forces Fi, even when the spectrum
                // was chosen.
                for (int i = 0; i < lv.Count; i++) r.Nodes[lv[i].Center].Load[8 + dir][5] = ea * fi[i];
                SolveCase(r, 8 + dir);
            }
        }
    }

    /// <summary>Phổ phản ứng: mỗi dạng một lời giải tĩnh với tải Sd(Tk)·Γk·M·φk, tổ hợp CQC (ζ = 5 %)
    /// cho chuyển vị, phản lực, nội lực hai đầu thanh, lực cắt và độ trôi tầng.</summary>
    static void Spectral(Result r, List<Level> lv, int c, int dir, double ag, Lateral lat, double[] V, double[] dr, double[] de)
    {
        var mi = Enumerable.Range(1, r.Dof).Where(i => r.MassDof[i] > 0).ToList();
        int nn = r.Nodes.Count, nmod = r.Modes.Count;
        var uk = new List<double[]>(); var ek = new List<double[][]>(); var rk = new List<double[]>();
        var vk = new List<double[]>(); var dk = new List<double[]>(); var xk = new List<double[]>();
        var w = r.Modes.Select(md => 2 * Math.PI / md.T).ToArray();
        foreach (var md in r.Modes)
        {
            double gam = 0;
            for (int i = 0; i < mi.Count; i++)
                foreach (var l in lv) if (mi[i] == CenterEq(r, l, dir)) gam += r.MassDof[mi[i]] * md.Phi[i];
            double sd = Sd(md.T, ag, lat.Soil, lat.Q);
            var v = new double[r.Dof + 1];
            // Every mass DOF, rotations included, gets Sd·Γ·m·φ, so torsionally coupled modes also
            // load the floors in rotation.
            for (int i = 0; i < mi.Count; i++) v[mi[i]] = sd * gam * r.MassDof[mi[i]] * md.Phi[i];
            // Lực mức theo dạng: thành phần theo phương dir tại tâm mức.
            var fl = lv.Select(l => CenterEq(r, l, dir) > 0 ? v[CenterEq(r, l, dir)] : 0).ToArray();
            // Case c's nodal loads act as scratch space for each mode and are cleared before being
            // refilled.
            for (int n = 0; n < nn; n++) Array.Clear(r.Nodes[n].Load[c]);
            for (int n = 0; n < nn; n++) for (int k = 0; k < 6; k++) if (r.Eq[n][k] > 0) r.Nodes[n].Load[c][k] = v[r.Eq[n][k]];
            SolveCase(r, c);
            // SolveCase allocates new U and React arrays each time, so the stored per-mode arrays
            // stay separate.
            uk.Add(r.U[c]); rk.Add(r.React[c]);
            // End forces at both ends through Forces. Modal[c] is still null and lateral cases
            // carry no distributed loads, so the static branch runs.
            ek.Add(r.Elems.Select(e => Forces(e, Unit(c), 0).Concat(Forces(e, Unit(c), e.L)).ToArray()).ToArray());
            // Storey shear accumulates the level forces from the top down.
            var vs = new double[lv.Count]; for (int i = lv.Count - 1; i >= 0; i--) vs[i] = fl[i] + (i + 1 < lv.Count ? vs[i + 1] : 0);
            var ds = lv.Select(l => r.U[c][l.Center * 6 + dir]).ToArray();
            vk.Add(vs); xk.Add(ds);
            dk.Add(ds.Select((d, i) => lat.Q * (d - (i > 0 ? ds[i - 1] : 0))).ToArray());
        }
        // Left empty, so case c holds no static load once the envelopes replace it.
        for (int n = 0; n < nn; n++) Array.Clear(r.Nodes[n].Load[c]);
        double z = 0.05;
        var rho = new double[nmod, nmod];
        for (int i = 0; i < nmod; i++)
            for (int j = 0; j < nmod; j++)
            {
                double b = w[j] / w[i];
                // CQC correlation for 5 % damping. For b = 1 it evaluates to exactly 1.
                rho[i, j] = 8 * z * z * (1 + b) * Math.Pow(b, 1.5) / ((1 - b * b) * (1 - b * b) + 4 * z * z * b * (1 + b) * (1 + b));
            }
        double Cqc(Func<int, double> val)
        {
            double s = 0;
            // Double sum over mode pairs. The square root of a value clamped at zero gives an
            // unsigned envelope.
            for (int i = 0; i < nmod; i++) { double a = val(i); if (a == 0) continue; for (int j = 0; j < nmod; j++) s += rho[i, j] * a * val(j); }
            return Math.Sqrt(Math.Max(0, s));
        }
        r.U[c] = Enumerable.Range(0, nn * 6).Select(k => Cqc(i => uk[i][k])).ToArray();
        r.React[c] = Enumerable.Range(0, 6).Select(k => Cqc(i => rk[i][k])).ToArray();
        for (int e = 0; e < r.Elems.Count; e++)
        {
            // Clearing Fe and the loads makes Forces use the Modal envelope for this case from now
            // on.
            var el = r.Elems[e]; el.Fe[c] = null; el.Loads[c].Clear();
            el.Modal[c] = Enumerable.Range(0, 12).Select(k => Cqc(i => ek[i][e][k])).ToArray();
        }
        for (int l = 0; l < lv.Count; l++) { V[l] = Cqc(i => vk[i][l]); dr[l] = Cqc(i => dk[i][l]); de[l] = Cqc(i => xk[i][l]); }
    }

    /// <summary>
    /// Factor vector selecting a single case, used to read one case's element forces.
    /// </summary>
    static double[] Unit(int c) { var f = new double[NC]; f[c] = 1; return f; }
}
