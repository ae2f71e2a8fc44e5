/*
 * Converts the analytical model into ETABS text (keyword lines under "$" headers) and SAP2000 text
 * (TABLE blocks of key=value rows), and parses either format back into a flat summary. Both
 * writers walk the model in the same order: materials, sections, geometry, assignments, loads,
 * cases and combinations. They share the number formatter, the quoting helper and the Combos
 * table. Reading picks a parser by content. ETABS lines are tokenised into story, point, line and
 * area dictionaries, which are resolved into 3D frames and areas only after the whole text is
 * read. SAP2000 rows are grouped by the current table and joined through joint labels at the end,
 * and failures on single lines are collected in Parsed.Errors instead of stopping the read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalmerix.Studio
{
    /// <summary>CSI .e2k (ETABS) / .s2k (SAP2000): xuat tu mo hinh phan tich va doc lai.</summary>
    public static class KcCsi
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Each row holds a combination name followed by "Pattern:factor" entries; both writers
        /// split on ':' and copy the factor text unchanged, so a factor must be written here
        /// exactly as it should appear in the output.
        /// </summary>
        static readonly string[][] Combos = {
            new[] { "TT_HT", "Dead:1.1","SDL:1.3","Wall:1.1","Live:1.3" },
            new[] { "TC",    "Dead:1",  "SDL:1",  "Wall:1",  "Live:1"  },
        };

        /// <summary>
        /// Maps a section name to the SAP2000 SectionType: Shape 1 gives Circle, Shape 2 gives
        /// General, and any other shape, or a name missing from FSecs, falls back to Rectangular.
        /// </summary>
        static string SecType(KcAnalytic.Model m, string sec)
        {
            return !m.FSecs.TryGetValue(sec, out var f) ? "Rectangular" :
                f.Shape == 1 ? "Circle" : f.Shape == 2 ? "General" : "Rectangular";
        }

        /// <summary>
        /// Section dimensions are stored in metres and multiplied by 1000 before the call. Area is
        /// then scaled by 1e-6 and the inertias and torsion constant by 1e-12, which converts
        /// millimetre results back to m² and m⁴. The two discarded outputs sit between area and I22
        /// in the call's parameter order.
        /// </summary>
        static void GenProps(KcAnalytic.FSec s, out double A, out double I33, out double I22, out double J)
        {
            TorvoLia.ColShape.Props(s.Shape, s.B * 1000, s.H * 1000, s.T1 * 1000, s.T2 * 1000,
                                       out double a, out _, out _, out double i22, out double i33, out double jj);
            A = a * 1e-6; I33 = i33 * 1e-12; I22 = i22 * 1e-12; J = jj * 1e-12;
        }

        // ================= XUAT =================

        static string N(double v) => Math.Round(v, 6).ToString("0.######", IC);
        /// <summary>
        /// Null becomes an empty quoted string. Inner double quotes become single quotes because
        /// Tok ends a quoted token at the next double quote, so an inner one would split the name.
        /// </summary>
        static string Q(string s) => "\"" + (s ?? "").Replace("\"", "'") + "\"";

        /// <summary>
        /// Builds the whole .e2k text in memory; path is only echoed in the header line. Lines end
        /// with CRLF. The output uses the kN and m units declared under CONTROLS, so E, Fc and Fy
        /// are multiplied by 1000 wherever they are written.
        /// </summary>
        public static string E2k(KcAnalytic.Model m, string path)
        {
            var sb = new StringBuilder();
            Action<string> L = s => sb.Append(s).Append("\r\n");
            // The timestamp uses the invariant culture, so the header reads the same on any
            // machine locale.
            L($"$ File {path} saved {DateTime.Now.ToString("M/d/yyyy h:mm:ss tt", IC)} by Lorlefen");
            L("");
            L("$ PROGRAM INFORMATION");
            L("  PROGRAM  \"ETABS\"  VERSION \"18.1.1\" ");
            L("");
            L("$ CONTROLS");
            L("  UNITS  \"KN\"  \"M\"  \"C\"  ");
            L("  TITLE2  " + Q(KcAnalytic.Ascii(m.Title)));
            L("  PREFERENCE  MERGETOL 0.001");
            L("");
            L("$ STORIES - IN SEQUENCE FROM TOP");
            // Stories are listed from the top down, each with its height above the next lower
            // level. For levels at Z 0, 3.6 and 7.2 this writes the top story with HEIGHT 3.6 and
            // MASTERSTORY, then the middle story with HEIGHT 3.6, and the base line follows.
            for (int i = m.Levels.Count - 1; i >= 1; i--)
                L($"  STORY {Q(m.Levels[i].Ascii)}  HEIGHT {N(m.Levels[i].Z - m.Levels[i - 1].Z)}" +
                  (i == m.Levels.Count - 1 ? " MASTERSTORY \"Yes\"  " : " SIMILARTO \"None\"  "));
            // The lowest level is written with an absolute ELEV instead of a HEIGHT, which ReadE2k
            // uses to anchor the cumulative elevations. With no levels at all, a story named BASE
            // at elevation 0 is still written.
            L($"  STORY {Q(m.Levels.Count > 0 ? m.Levels[0].Ascii : "BASE")}  ELEV {N(m.Levels.Count > 0 ? m.Levels[0].Z : 0)} ");
            L("");
            L("$ GRIDS");
            L("  GRIDSYSTEM \"G1\"  TYPE \"CARTESIAN\"  BUBBLESIZE 1.25");
            foreach (var g in m.Grids)
                L($"  GRID \"G1\"  LABEL {Q(g.Label)}  DIR {(g.AlongX ? "\"X\"" : "\"Y\"")}  COORD {N(g.C)} VISIBLE \"Yes\"  BUBBLELOC \"End\"  ");
            L("");
            L("$ MATERIAL PROPERTIES");
            L($"  MATERIAL  {Q(m.Mat)}  TYPE \"Concrete\"  WEIGHTPERVOLUME 25");
            // Both material records are keyed by the model's material names; the weights,
            // expansion coefficients and rebar modulus are fixed literals, not taken from the
            // model.
            L($"  MATERIAL  {Q(m.Mat)}  SYMTYPE \"Isotropic\"  E {N(m.E * 1000)}  U 0.2  A 0.00001");
            L($"  MATERIAL  {Q(m.Mat)}  FC {N(m.Fc * 1000)}  ");
            L($"  MATERIAL  {Q(m.Rebar)}  TYPE \"Rebar\"  WEIGHTPERVOLUME 76.9729");
            L($"  MATERIAL  {Q(m.Rebar)}  SYMTYPE \"Uniaxial\"  E 200000000  A 0.0000117");
            // FU is taken as 1.25 times FY.
            L($"  MATERIAL  {Q(m.Rebar)}  FY {N(m.Fy * 1000)}  FU {N(m.Fy * 1.25 * 1000)}  ");
            L("");
            L("$ FRAME SECTIONS");
            foreach (var s in m.FSecs.Values)
            {
                // Shape 1 is a circle described only by diameter B. Shape 2 is a general section
                // whose properties come from GenProps. Anything else is rectangular.
                if (s.Shape == 1)
                    L($"  FRAMESECTION  {Q(s.Name)}  MATERIAL {Q(m.Mat)}  SHAPE \"Concrete Circle\"  D {N(s.B)}  ");
                else if (s.Shape == 2)
                {
                    GenProps(s, out double A, out double I33, out double I22, out double J);
                    // Shear areas AS2 and AS3 are both written as five sixths of the gross area.
                    L($"  FRAMESECTION  {Q(s.Name)}  MATERIAL {Q(m.Mat)}  SHAPE \"General\"  D {N(s.B)}  B {N(s.H)}  AREA {N(A)}  AS2 {N(A * 5 / 6)}  AS3 {N(A * 5 / 6)}  I33 {N(I33)}  I22 {N(I22)}  J {N(J)}  ");
                }
                else
                    L($"  FRAMESECTION  {Q(s.Name)}  MATERIAL {Q(m.Mat)}  SHAPE \"Concrete Rectangular\"  D {N(s.Col ? s.B : s.H)}  B {N(s.Col ? s.H : s.B)}  ");
            }
            L("");
            L("$ CONCRETE SECTIONS");
            // General sections get no concrete design record. Circular columns get a circular bar
            // pattern, other columns a rectangular one, and every non-column section is written as
            // a beam with top and bottom cover.
            foreach (var s in m.FSecs.Values.Where(s => s.Shape != 2))
                if (s.Col && s.Shape == 1)
                    L($"  CONCRETESECTION  {Q(s.Name)}  LONGBARMATERIAL {Q(m.Rebar)}  CONFINEBARMATERIAL {Q(m.Rebar)}  TYPE \"Column\"  PATTERN \"Circular\"  CONFINEMENT \"Ties\"  COVER 0.04  DESIGNTYPE \"Design\"  ");
                else if (s.Col)
                    L($"  CONCRETESECTION  {Q(s.Name)}  LONGBARMATERIAL {Q(m.Rebar)}  CONFINEBARMATERIAL {Q(m.Rebar)}  TYPE \"Column\"  PATTERN \"Rectangular\"  CONFINEMENT \"Ties\"  COVER 0.04  DESIGNTYPE \"Design\"  ");
                else
                    L($"  CONCRETESECTION  {Q(s.Name)}  LONGBARMATERIAL {Q(m.Rebar)}  CONFINEBARMATERIAL {Q(m.Rebar)}  TYPE \"Beam\"  COVERTOP 0.04  COVERBOTTOM 0.04  ");
            L("");
            L("$ SHELL PROPERTIES");
            // Wall properties write WALLTHICKNESS and slabs write SLABTHICKNESS; ReadE2k accepts
            // either keyword for the thickness.
            foreach (var s in m.ASecs.Values)
                L(s.Wall
                    ? $"  SHELLPROP  {Q(s.Name)}  PROPTYPE  \"Wall\"  MATERIAL {Q(m.Mat)}  MODELINGTYPE \"ShellThin\"  WALLTHICKNESS {N(s.T)}  "
                    : $"  SHELLPROP  {Q(s.Name)}  PROPTYPE  \"Slab\"  MATERIAL {Q(m.Mat)}  MODELINGTYPE \"ShellThin\"  SLABTYPE \"Slab\"  SLABTHICKNESS {N(s.T)}  ");
            L("");
            L("$ POINT COORDINATES");
            // Point labels are the 1-based position in Pts, and only plan X and Y are written;
            // elevation comes from the story named in each assignment.
            for (int i = 0; i < m.Pts.Count; i++)
                L($"  POINT \"{i + 1}\"  {N(m.Pts[i][0])} {N(m.Pts[i][1])} ");
            // ToDictionary throws if two joints share an Id, so joint Ids must be unique before
            // export.
            var jById = m.Joints.ToDictionary(j => j.Id);
            L("");
            L("$ LINE CONNECTIVITIES");
            foreach (var f in m.Frames)
                L($"  LINE  {Q(f.Label)}  {(f.Col ? "COLUMN" : "BEAM")}  \"{jById[f.I].Pt.ToString()}\"  \"{jById[f.J].Pt.ToString()}\"  {(f.Col ? 1 : 0)}");
            L("");
            L("$ AREA CONNECTIVITIES");
            foreach (var a in m.Areas)
            {
                // Every joint id listed on the area must exist in Joints, or the dictionary lookup
                // throws.
                var js = a.Js.Select(id => jById[id]).ToList();
                // After the point count and labels comes one flag per point: 1 when that joint's
                // level is below the area's level, 0 otherwise. A wall panel on level 2 with
                // joints on levels 1, 1, 2, 2 gets flags 1 1 0 0. ReadE2k uses these flags to take
                // the lower story's elevation for those points.
                L($"  AREA {Q(a.Label)}  {(a.Wall ? "PANEL" : "FLOOR")}  {js.Count}  " +
                  $"{string.Join("  ", js.Select(j => "\"" + j.Pt.ToString() + "\""))}  {string.Join("  ", js.Select(j => j.Lv < a.Lv ? "1" : "0"))}");
            }
            L("");
            L("$ POINT ASSIGNS");
            // Only joints flagged Fixed get a restraint, and every such joint is restrained in all
            // six directions at its own story.
            foreach (var j in m.Joints.Where(j => j.Fixed))
                L($"  POINTASSIGN  \"{j.Pt.ToString()}\"  {Q(m.Levels[j.Lv].Ascii)}  RESTRAINT \"UX UY UZ RX RY RZ\"  ");
            L("");
            L("$ LINE ASSIGNS");
            foreach (var f in m.Frames)
                L($"  LINEASSIGN  {Q(f.Label)}  {Q(m.Levels[f.Lv].Ascii)}  SECTION {Q(f.Sec)}{(f.Col && f.Ang != 0 ? "  ANG " + N(f.Ang) : "")}  MINNUMSTA 3  AUTOMESH \"YES\"  MESHATINTERSECTIONS \"YES\"  ");
            L("");
            L("$ AREA ASSIGNS");
            foreach (var a in m.Areas)
                L($"  AREAASSIGN  {Q(a.Label)}  {Q(m.Levels[a.Lv].Ascii)}  SECTION {Q(a.Sec)}  OBJMESHTYPE \"DEFAULT\"  ");
            L("");
            L("$ LOAD PATTERNS");
            L("  LOADPATTERN \"Dead\"  TYPE  \"Dead\"  SELFWEIGHT  1");
            L("  LOADPATTERN \"SDL\"  TYPE  \"Superimposed Dead\"  SELFWEIGHT  0");
            L("  LOADPATTERN \"Wall\"  TYPE  \"Superimposed Dead\"  SELFWEIGHT  0");
            L("  LOADPATTERN \"Live\"  TYPE  \"Live\"  SELFWEIGHT  0");
            L("");
            L("$ FRAME OBJECT LOADS");
            // Each Wall entry is {relative start, relative end, intensity}. Equal FSTART and FEND
            // make the trapezoidal load uniform over that part of the span.
            foreach (var f in m.Frames)
                foreach (var w in f.Wall)
                    L($"  LINELOAD  {Q(f.Label)}  {Q(m.Levels[f.Lv].Ascii)}  TYPE \"TRAPF\"  DIR \"GRAV\"  LC \"Wall\"  FSTART {N(w[2])}  FEND {N(w[2])}  RDSTART {N(w[0])}  RDEND {N(w[1])}  ");
            L("");
            L("$ SHELL OBJECT LOADS");
            // Wall panels never receive area loads, and a zero or negative SDL or live value
            // writes no record.
            foreach (var a in m.Areas.Where(a => !a.Wall))
            {
                if (a.Sdl > 0) L($"  AREALOAD  {Q(a.Label)}  {Q(m.Levels[a.Lv].Ascii)}  TYPE \"UNIFF\"  DIR \"GRAV\"  LC \"SDL\"  FVAL {N(a.Sdl)}  ");
                if (a.Live > 0) L($"  AREALOAD  {Q(a.Label)}  {Q(m.Levels[a.Lv].Ascii)}  TYPE \"UNIFF\"  DIR \"GRAV\"  LC \"Live\"  FVAL {N(a.Live)}  ");
            }
            L("");
            L("$ LOAD CASES");
            // One linear static case per load pattern, each applying its own pattern at scale
            // factor 1; the names must match the LOADPATTERN lines and the Combos entries.
            foreach (var lc in new[] { "Dead", "SDL", "Wall", "Live" })
            {
                L($"  LOADCASE {Q(lc)}  TYPE  \"Linear Static\"  INITCOND  \"PRESET\"  ");
                L($"  LOADCASE {Q(lc)}  LOADPAT  {Q(lc)}  SF  1");
            }
            L("");
            L("$ LOAD COMBINATIONS");
            foreach (var co in Combos)
            {
                L($"  COMBO {Q(co[0])}  TYPE \"Linear Add\"  ");
                foreach (var t in co.Skip(1))
                {
                    var kv = t.Split(':');
                    L($"  COMBO {Q(co[0])}  LOADCASE {Q(kv[0])}  SF {kv[1]}");
                }
            }
            L("");
            L("$ END OF MODEL FILE");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the .s2k table text in memory with CRLF line ends. Tbl writes a blank line and a
        /// TABLE header, so every table starts on its own block; rows follow until the next header.
        /// </summary>
        public static string S2k(KcAnalytic.Model m, string path)
        {
            var sb = new StringBuilder();
            Action<string> L = s => sb.Append(s).Append("\r\n");
            void Tbl(string nm) { L(""); L("TABLE:  \"" + nm + "\""); }
            L($"File {path} was saved on {DateTime.Now.ToString("M/d/yy", IC)} at {DateTime.Now.ToString("H:mm:ss", IC)} by Lorlefen");
            Tbl("PROGRAM CONTROL");
            L("   ProgramName=SAP2000   Version=22.0.0   CurrUnits=\"KN, m, C\"   ConcCode=\"TCVN 5574:2012\"   RegenHinge=Yes");
            Tbl("ACTIVE DEGREES OF FREEDOM");
            L("   UX=Yes   UY=Yes   UZ=Yes   RX=Yes   RY=Yes   RZ=Yes");
            Tbl("MATERIAL PROPERTIES 01 - GENERAL");
            L($"   Material={m.Mat}   Type=Concrete   SymType=Isotropic   TempDepend=No   Color=Gray8Dark");
            L($"   Material={m.Rebar}   Type=Rebar   SymType=Uniaxial   TempDepend=No   Color=White");
            Tbl("MATERIAL PROPERTIES 02 - BASIC MECHANICAL PROPERTIES");
            // G12 is E divided by 2.4, which matches E / (2(1 + ν)) for the U12 of 0.2 written on
            // the same line.
            L($"   Material={m.Mat}   UnitWeight=25   UnitMass=2.54929   E1={N(m.E * 1000)}   G12={N(m.E * 1000 / 2.4)}   U12=0.2   A1=0.00001");
            L($"   Material={m.Rebar}   UnitWeight=76.9729   UnitMass=7.849   E1=200000000   A1=0.0000117");
            Tbl("MATERIAL PROPERTIES 03b - CONCRETE DATA");
            L($"   Material={m.Mat}   Fc={N(m.Fc * 1000)}   LtWtConc=No   SSCurveOpt=Mander   SSHysType=Takeda   SFc=0.002219   SCap=0.005   FinalSlope=-0.1");
            Tbl("MATERIAL PROPERTIES 03e - REBAR DATA");
            // Fu, EffFy and EffFu are Fy scaled by 1.25, 1.1 and 1.375, with the factor 1000 for
            // kN/m² folded in.
            L($"   Material={m.Rebar}   Fy={N(m.Fy * 1000)}   Fu={N(m.Fy * 1250)}   EffFy={N(m.Fy * 1100)}   EffFu={N(m.Fy * 1375)}   SSCurveOpt=Simple   SSHysType=Kinematic");
            Tbl("FRAME SECTION PROPERTIES 01 - GENERAL");
            foreach (var s in m.FSecs.Values)
            {
                if (s.Shape == 1)
                    L($"   SectionName={s.Name}   Material={m.Mat}   Shape=Circle   t3={N(s.B)}   Color=Red");
                else if (s.Shape == 2)
                {
                    GenProps(s, out double A, out double I33, out double I22, out double J);
                    L($"   SectionName={s.Name}   Material={m.Mat}   Shape=General   t3={N(s.B)}   t2={N(s.H)}   Area={N(A)}   TorsConst={N(J)}   I33={N(I33)}   I22={N(I22)}   I23=0   AS2={N(A * 5 / 6)}   AS3={N(A * 5 / 6)}   Color=Red");
                }
                else
                    L($"   SectionName={s.Name}   Material={m.Mat}   Shape=Rectangular   t3={N(s.Col ? s.B : s.H)}   t2={N(s.Col ? s.H : s.B)}   Color={(s.Col ? "Red" : "Green")}");
            }
            Tbl("FRAME SECTION PROPERTIES 02 - CONCRETE COLUMN");
            // General sections are left out of the column design table, but every non-column
            // section, general ones included, goes into the beam table below.
            foreach (var s in m.FSecs.Values.Where(s => s.Col && s.Shape != 2))
                L($"   SectionName={s.Name}   RebarMatL={m.Rebar}   RebarMatC={m.Rebar}   ReinfConfig={(s.Shape == 1 ? "Circular" : "Rectangular")}   LatReinf=Ties   Cover=0.04   ReinfType=Design");
            Tbl("FRAME SECTION PROPERTIES 03 - CONCRETE BEAM");
            foreach (var s in m.FSecs.Values.Where(s => !s.Col))
                L($"   SectionName={s.Name}   RebarMatL={m.Rebar}   RebarMatC={m.Rebar}   TopCover=0.04   BotCover=0.04");
            Tbl("AREA SECTION PROPERTIES");
            foreach (var s in m.ASecs.Values)
                L($"   Section={s.Name}   Material={m.Mat}   MatAngle=0   AreaType=Shell   Type=Shell-Thin   DrillDOF=Yes   Thickness={N(s.T)}   BendThick={N(s.T)}   Color={(s.Wall ? "Cyan" : "Yellow")}");
            Tbl("JOINT COORDINATES");
            // The same coordinates are written both as local XorR/Y/Z and as GlobalX/Y/Z; ReadS2k
            // prefers the Global values when both are present.
            foreach (var j in m.Joints)
                L($"   Joint={j.Id}   CoordSys=GLOBAL   CoordType=Cartesian   XorR={N(j.X)}   Y={N(j.Y)}   Z={N(j.Z)}   SpecialJt=No   GlobalX={N(j.X)}   GlobalY={N(j.Y)}   GlobalZ={N(j.Z)}");
            Tbl("CONNECTIVITY - FRAME");
            foreach (var f in m.Frames)
                L($"   Frame={f.Label}   JointI={f.I}   JointJ={f.J}   IsCurved=No");
            Tbl("CONNECTIVITY - AREA");
            // Joint keys are numbered from 1 in the order of Js, which is the order ReadS2k reads
            // them back.
            foreach (var a in m.Areas)
                L($"   Area={a.Label}   NumJoints={a.Js.Count}   " + string.Join("   ", a.Js.Select((id, i) => "Joint" + (i + 1) + "=" + id)));
            Tbl("JOINT RESTRAINT ASSIGNMENTS");
            foreach (var j in m.Joints.Where(j => j.Fixed))
                L($"   Joint={j.Id}   U1=Yes   U2=Yes   U3=Yes   R1=Yes   R2=Yes   R3=Yes");
            Tbl("FRAME SECTION ASSIGNMENTS");
            foreach (var f in m.Frames)
                L($"   Frame={f.Label}   SectionType={SecType(m, f.Sec)}   AutoSelect=N.A.   AnalSect={f.Sec}   DesignSect={f.Sec}   MatProp=Default");
            Tbl("FRAME LOCAL AXES ASSIGNMENTS 1 - TYPICAL");
            // Local axis rows are written only for rotated columns, as in the .e2k ANG handling.
            foreach (var f in m.Frames.Where(f => f.Col && f.Ang != 0))
                L($"   Frame={f.Label}   Angle={N(f.Ang)}   AdvanceAxes=No");
            Tbl("AREA SECTION ASSIGNMENTS");
            foreach (var a in m.Areas)
                L($"   Area={a.Label}   Section={a.Sec}   MatProp=Default");
            Tbl("LOAD PATTERN DEFINITIONS");
            L("   LoadPat=Dead   DesignType=Dead   SelfWtMult=1");
            L("   LoadPat=SDL   DesignType=\"Super Dead\"   SelfWtMult=0");
            L("   LoadPat=Wall   DesignType=\"Super Dead\"   SelfWtMult=0");
            L("   LoadPat=Live   DesignType=Live   SelfWtMult=0");
            Tbl("LOAD CASE DEFINITIONS");
            // DesignType follows the pattern: Live and Dead keep their own type, and SDL and Wall
            // both become "Super Dead".
            foreach (var lc in new[] { "Dead", "SDL", "Wall", "Live" })
                L($"   Case={lc}   Type=LinStatic   InitialCond=Zero   DesTypeOpt=\"Prog Det\"   DesignType={(lc == "Live" ? "Live" : lc == "Dead" ? "Dead" : "\"Super Dead\"")}   AutoType=None   RunCase=Yes");
            Tbl("CASE - STATIC 1 - LOAD ASSIGNMENTS");
            foreach (var lc in new[] { "Dead", "SDL", "Wall", "Live" })
                L($"   Case={lc}   LoadType=\"Load pattern\"   LoadName={lc}   LoadSF=1");
            Tbl("FRAME LOADS - DISTRIBUTED");
            // The joint lookup gives each frame's true length, which turns relative load positions
            // into absolute ones.
            var jd = m.Joints.ToDictionary(j => j.Id);
            foreach (var f in m.Frames)
            {
                double ln = Math.Sqrt(Math.Pow(jd[f.J].X - jd[f.I].X, 2) + Math.Pow(jd[f.J].Y - jd[f.I].Y, 2) + Math.Pow(jd[f.J].Z - jd[f.I].Z, 2));
                foreach (var w in f.Wall)
                    L($"   Frame={f.Label}   LoadPat=Wall   CoordSys=GLOBAL   Type=Force   Dir=Gravity   DistType=RelDist   RelDistA={N(w[0])}   RelDistB={N(w[1])}   AbsDistA={N(w[0] * ln)}   AbsDistB={N(w[1] * ln)}   FOverLA={N(w[2])}   FOverLB={N(w[2])}");
            }
            Tbl("AREA LOADS - UNIFORM");
            foreach (var a in m.Areas.Where(a => !a.Wall))
            {
                if (a.Sdl > 0) L($"   Area={a.Label}   LoadPat=SDL   CoordSys=GLOBAL   Dir=Gravity   UnifLoad={N(a.Sdl)}");
                if (a.Live > 0) L($"   Area={a.Label}   LoadPat=Live   CoordSys=GLOBAL   Dir=Gravity   UnifLoad={N(a.Live)}");
            }
            Tbl("COMBINATION DEFINITIONS");
            foreach (var co in Combos)
            {
                // Only the first row of each combination carries ComboType and the design options;
                // later rows add one more case and its scale factor. TT_HT therefore gives four
                // rows, and ReadS2k counts one combination per row that has ComboType.
                bool first = true;
                foreach (var t in co.Skip(1))
                {
                    var kv = t.Split(':');
                    L($"   ComboName={co[0]}" + (first ? "   ComboType=\"Linear Add\"   AutoDesign=No" : "")
                      + $"   CaseType=\"Linear Static\"   CaseName={kv[0]}   ScaleFactor={kv[1]}" + (first ? "   SteelDesign=None   ConcDesign=Strength" : ""));
                    first = false;
                }
            }
            L("");
            L("END TABLE DATA");
            return sb.ToString();
        }

        // ================= DOC =================

        static List<string> Tok(string ln)
        {
            // Splits a line on whitespace and keeps a double-quoted run as one token without its
            // quotes. For `LINE  "C1"  COLUMN  "3"  "3"  1` the result is LINE, C1, COLUMN, 3, 3,
            // 1.
            var o = new List<string>();
            int i = 0;
            while (i < ln.Length)
            {
                while (i < ln.Length && char.IsWhiteSpace(ln[i])) i++;
                if (i >= ln.Length) break;
                if (ln[i] == '"')
                {
                    // An unclosed quote takes the rest of the line as its token instead of
                    // failing.
                    int e = ln.IndexOf('"', i + 1); if (e < 0) e = ln.Length;
                    o.Add(ln.Substring(i + 1, e - i - 1)); i = e + 1;
                }
                else
                {
                    int e = i; while (e < ln.Length && !char.IsWhiteSpace(ln[e])) e++;
                    o.Add(ln.Substring(i, e - i)); i = e;
                }
            }
            return o;
        }
        /// <summary>
        /// Parses with the invariant culture; null or unparsable text gives NaN rather than
        /// throwing, so bad numbers show up as NaN values, not as entries in Errors.
        /// </summary>
        static double D(string s) => double.TryParse(s, NumberStyles.Float, IC, out var v) ? v : double.NaN;

        // gia tri dung ngay sau tu khoa k trong mot dong lenh
        static string Kw(List<string> t, string k)
        {
            // The scan is case-insensitive and returns the value after the first match; a keyword
            // that is absent, or that is the last token, gives null.
            for (int i = 0; i + 1 < t.Count; i++)
                if (string.Equals(t[i], k, StringComparison.OrdinalIgnoreCase)) return t[i + 1];
            return null;
        }

        /// <summary>Doc ca ETABS (.e2k) lan SAP2000 (.s2k).</summary>
        public static Parsed Read(string path)
        {
            // Text is treated as SAP2000 only when it contains "TABLE:" and lacks the "$ STORIES"
            // header; everything else goes to the ETABS parser.
            var txt = File.ReadAllText(path);
            return txt.IndexOf("TABLE:", StringComparison.OrdinalIgnoreCase) >= 0
                   && txt.IndexOf("$ STORIES", StringComparison.OrdinalIgnoreCase) < 0
                ? ReadS2k(txt) : ReadE2k(txt);
        }

        public static Parsed ReadE2k(string txt)
        {
            // Parsing runs in two passes. The first pass only collects records keyed by name, and
            // the second builds 3D geometry from them once every story and point is known.
            var res = new Parsed { Kind = "ETABS" };
            var story = new List<Tuple<string, double, bool>>();   // ten, cao do, masterstory
            var pts = new Dictionary<string, double[]>();
            var lines = new Dictionary<string, Tuple<bool, string, string, int>>();
            // Area records hold: is wall panel, point labels, and the per-point "on story below"
            // flags.
            var areas = new Dictionary<string, Tuple<bool, List<string>, List<int>>>();
            var lineAs = new List<Tuple<string, string, string>>();
            var areaAs = new List<Tuple<string, string, string>>();

            // Splitting on '\n' and trimming '\r' accepts both LF and CRLF files.
            foreach (var raw in txt.Split('\n'))
            {
                var ln = raw.TrimEnd('\r');
                // Lines starting with "$" are section headers or comments and carry no data.
                if (ln.TrimStart().StartsWith("$")) continue;
                var t = Tok(ln);
                if (t.Count == 0) continue;
                var k = t[0].ToUpperInvariant();
                // A short or malformed record usually throws, for example an index past the end of
                // the tokens. The line text and message go to Errors and parsing goes on with the
                // next line.
                try
                {
                    if (k == "STORY")
                    {
                        var hgt = Kw(t, "HEIGHT"); var ele = Kw(t, "ELEV");
                        // A story with HEIGHT stores its height; one without stores its ELEV, and
                        // the third item records that it was an absolute elevation.
                        story.Add(Tuple.Create(t[1], hgt != null ? D(hgt) : D(ele), hgt == null));
                    }
                    else if (k == "GRID") res.Grids.Add(Kw(t, "LABEL"));
                    else if (k == "FRAMESECTION")
                    {
                        var d = Kw(t, "D"); var b = Kw(t, "B");
                        // Records without D are skipped. A missing B falls back to D, so a circle
                        // becomes {d, d}.
                        if (d != null) res.FSec[t[1]] = new[] { D(d), D(b ?? d) };
                    }
                    else if (k == "SHELLPROP")
                    {
                        var th = Kw(t, "SLABTHICKNESS") ?? Kw(t, "WALLTHICKNESS");
                        if (th != null) res.ASec[t[1]] = D(th);
                    }
                    else if (k == "POINT") pts[t[1]] = new[] { D(t[2]), D(t[3]) };
                    else if (k == "LINE")
                        lines[t[1]] = Tuple.Create(string.Equals(t[2], "COLUMN", StringComparison.OrdinalIgnoreCase),
                                                   t[3], t[4], t.Count > 5 ? (int)D(t[5]) : 0);
                    else if (k == "AREA")
                    {
                        // The count n splits the tokens after the type into n point labels
                        // followed by n flags.
                        int n = (int)D(t[3]);
                        areas[t[1]] = Tuple.Create(string.Equals(t[2], "PANEL", StringComparison.OrdinalIgnoreCase),
                            t.Skip(4).Take(n).ToList(),
                            t.Skip(4 + n).Take(n).Select(x => (int)D(x)).ToList());
                    }
                    else if (k == "POINTASSIGN" && Kw(t, "RESTRAINT") != null) res.Restraints++;
                    else if (k == "LINEASSIGN") lineAs.Add(Tuple.Create(t[1], t[2], Kw(t, "SECTION")));
                    else if (k == "AREAASSIGN") areaAs.Add(Tuple.Create(t[1], t[2], Kw(t, "SECTION")));
                    else if (k == "LINELOAD") res.LineLoads++;
                    else if (k == "AREALOAD") res.AreaLoads++;
                    else if (k == "COMBO" && Kw(t, "TYPE") != null) res.Combos++;
                }
                catch (Exception ex) { res.Errors.Add(ln.Trim() + " — " + ex.Message); }
            }

            // cao do: cong don tu tang duoi cung len
            var zOf = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Maps each story name to the story directly beneath it; the lowest story has no
            // entry.
            var below = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (story.Count > 0)
            {
                // Stories arrive top first, so the list is reversed to accumulate from the bottom.
                // The base starts at its ELEV if it had one, else 0. For L2 HEIGHT 3.6, L1 HEIGHT
                // 3.6 and BASE ELEV 0 the elevations are BASE 0, L1 3.6 and L2 7.2.
                var inv = story.AsEnumerable().Reverse().ToList();
                double z = inv[0].Item3 ? inv[0].Item2 : 0;
                zOf[inv[0].Item1] = z;
                for (int i = 1; i < inv.Count; i++)
                {
                    z += inv[i].Item2; zOf[inv[i].Item1] = z; below[inv[i].Item1] = inv[i - 1].Item1;
                }
                // Levels and LevelNames are filled in parallel, lowest first.
                foreach (var s in inv) { res.LevelNames.Add(s.Item1); res.Levels.Add(zOf[s.Item1]); }
            }

            // Returns {x, y, z} for a point label placed on a story, or on the story below when
            // low is set. It throws when the point, the lower story or the story is unknown, and
            // that message is caught by the caller.
            Func<string, string, bool, double[]> P = (pt, st, low) =>
            {
                if (!pts.TryGetValue(pt, out var p)) throw new Exception("thiếu điểm " + pt);
                string s = st;
                if (low && !below.TryGetValue(st, out s)) throw new Exception("không có tầng dưới " + st);
                if (!zOf.TryGetValue(s, out var z)) throw new Exception("không có tầng " + s);
                return new[] { p[0], p[1], z };
            };

            // A LINE can be assigned on several stories, and each assignment becomes its own
            // frame.
            foreach (var a in lineAs)
            {
                if (!lines.TryGetValue(a.Item1, out var l)) { res.Errors.Add("LINEASSIGN " + a.Item1 + ": không có LINE"); continue; }
                try
                {
                    // A column's first end uses the story below the assigned story and its second
                    // end the assigned story, so a column assigned on the lowest story fails with
                    // a missing-lower-story error. A beam keeps both ends on the assigned story.
                    res.Frames.Add(new PFrame { Label = a.Item1, Sec = a.Item3, Col = l.Item1,
                        A = P(l.Item2, a.Item2, l.Item1), B = P(l.Item3, a.Item2, false) });
                }
                catch (Exception ex) { res.Errors.Add(a.Item1 + ": " + ex.Message); }
            }
            foreach (var a in areaAs)
            {
                if (!areas.TryGetValue(a.Item1, out var s)) { res.Errors.Add("AREAASSIGN " + a.Item1 + ": không có AREA"); continue; }
                try
                {
                    var ar = new PArea { Label = a.Item1, Sec = a.Item3, Wall = s.Item1 };
                    // Points with flag 1 take the lower story's elevation. A missing flag counts
                    // as 0. One failed point drops the whole area into Errors.
                    for (int i = 0; i < s.Item2.Count; i++)
                        ar.P.Add(P(s.Item2[i], a.Item2, i < s.Item3.Count && s.Item3[i] == 1));
                    res.Areas.Add(ar);
                }
                catch (Exception ex) { res.Errors.Add(a.Item1 + ": " + ex.Message); }
            }
            return res;
        }

        public static Parsed ReadS2k(string txt)
        {
            // Reading tracks the current table name and fills joint, connectivity and assignment
            // maps by label; frames and areas are built only after all rows are read.
            var res = new Parsed { Kind = "SAP2000" };
            string table = "";
            var joints = new Dictionary<string, double[]>();      // label ⇒ x,y,z
            var fConn = new Dictionary<string, string[]>();       // joint i, joint j
            var aConn = new Dictionary<string, List<string>>();
            var fSec = new Dictionary<string, string>();
            var aSec = new Dictionary<string, string>();
            // Matches key=value pairs where the value is either a double-quoted run, which may
            // contain spaces, or a run of non-space characters.
            var kv = new System.Text.RegularExpressions.Regex(@"(\w+)=(""[^""]*""|\S+)");

            string cont = null;
            foreach (var raw0 in txt.Split('\n'))
            {
                var raw = raw0.TrimEnd('\r');
                // A line ending in "_" is joined to the next one with a single space before
                // parsing, so one logical row may span several physical lines.
                if (cont != null) { raw = cont + " " + raw.TrimStart(); cont = null; }
                if (raw.EndsWith("_")) { cont = raw.Substring(0, raw.Length - 1); continue; }
                var line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("TABLE:", StringComparison.OrdinalIgnoreCase))
                { table = line.Substring(6).Trim().Trim('"').ToUpperInvariant(); continue; }

                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (System.Text.RegularExpressions.Match m in kv.Matches(line))
                    d[m.Groups[1].Value] = m.Groups[2].Value.Trim('"');
                // Lines without any key=value pair, such as END TABLE DATA, are skipped.
                if (d.Count == 0) continue;
                // Missing keys give null, which D turns into NaN. A null label used as a
                // dictionary key throws and is caught below.
                Func<string, string> G = s => d.TryGetValue(s, out var v) ? v : null;
                try
                {
                    switch (table)
                    {
                        case "JOINT COORDINATES":
                            // Global coordinates win over the local XorR/Y/Z values when both are
                            // present.
                            joints[G("Joint")] = new[] { D(G("GlobalX") ?? G("XorR")), D(G("GlobalY") ?? G("Y")), D(G("GlobalZ") ?? G("Z")) };
                            break;
                        case "CONNECTIVITY - FRAME":
                            fConn[G("Frame")] = new[] { G("JointI"), G("JointJ") };
                            break;
                        case "CONNECTIVITY - AREA":
                            int n = (int)D(G("NumJoints"));
                            var js = new List<string>();
                            for (int i = 1; i <= n; i++) js.Add(G("Joint" + i));
                            aConn[G("Area")] = js;
                            break;
                        case "FRAME SECTION PROPERTIES 01 - GENERAL":
                            // Sections are stored as {t3, t2}, and a missing t2, as for circles,
                            // falls back to t3.
                            res.FSec[G("SectionName")] = new[] { D(G("t3")), D(G("t2") ?? G("t3")) };
                            break;
                        case "AREA SECTION PROPERTIES":
                            res.ASec[G("Section")] = D(G("Thickness"));
                            break;
                        case "FRAME SECTION ASSIGNMENTS":
                            fSec[G("Frame")] = G("AnalSect");
                            break;
                        case "AREA SECTION ASSIGNMENTS":
                            aSec[G("Area")] = G("Section");
                            break;
                        case "JOINT RESTRAINT ASSIGNMENTS": res.Restraints++; break;
                        case "FRAME LOADS - DISTRIBUTED": res.LineLoads++; break;
                        case "AREA LOADS - UNIFORM": res.AreaLoads++; break;
                        case "COMBINATION DEFINITIONS":
                            if (G("ComboType") != null) res.Combos++; break;
                    }
                }
                catch (Exception ex) { res.Errors.Add(line + " — " + ex.Message); }
            }

            // Frames whose end joints were never listed are reported and skipped. A frame with no
            // section assignment keeps a null Sec.
            foreach (var c in fConn)
            {
                if (!joints.TryGetValue(c.Value[0], out var a) || !joints.TryGetValue(c.Value[1], out var b))
                { res.Errors.Add("Frame " + c.Key + ": thiếu nút"); continue; }
                double dx = b[0] - a[0], dy = b[1] - a[1];
                // A frame counts as a column when its ends coincide in plan within 1e-6 but differ
                // in height by more than 1e-6; everything else, sloped members included, is a
                // beam.
                res.Frames.Add(new PFrame { Label = c.Key, A = a, B = b, Sec = fSec.TryGetValue(c.Key, out var sf) ? sf : null,
                    Col = Math.Sqrt(dx * dx + dy * dy) < 1e-6 && Math.Abs(b[2] - a[2]) > 1e-6 });
            }
            foreach (var c in aConn)
            {
                var ar = new PArea { Label = c.Key, Sec = aSec.TryGetValue(c.Key, out var sa) ? sa : null };
                // A missing joint is reported, but the area is still added with its remaining
                // points.
                foreach (var j in c.Value)
                    if (joints.TryGetValue(j ?? "", out var p)) ar.P.Add(p);
                    else res.Errors.Add("Area " + c.Key + ": thiếu nút " + j);
                // An area is a wall when it has at least three points and they span more than 1e-6
                // in height.
                ar.Wall = ar.P.Count >= 3 && ar.P.Max(q => q[2]) - ar.P.Min(q => q[2]) > 1e-6;
                res.Areas.Add(ar);
            }
            // Levels are the distinct joint elevations rounded to four decimals and sorted upward,
            // so 3.60001 and 3.6 merge into one level. Names are generated from the elevation
            // because the table format has no story names.
            res.Levels = joints.Values.Select(q => Math.Round(q[2], 4)).Distinct().OrderBy(z => z).ToList();
            res.LevelNames = res.Levels.Select(z => "Z=" + N(z)).ToList();
            return res;
        }

        /// <summary>Thong tin sau khi doc.</summary>
        public sealed class Parsed
        {
            /// <summary>
            /// Holds what either parser recovers. Kind names the source format, Levels and
            /// LevelNames are parallel and ascending, FSec maps a section to {depth, width} and
            /// ASec maps a section to its thickness, both with case-insensitive keys. Restraints,
            /// LineLoads, AreaLoads and Combos are only counts of matching records, and Errors
            /// gathers readable messages for lines or objects that could not be resolved.
            /// </summary>
            public string Kind;
            public List<double> Levels = new List<double>();
            public List<string> LevelNames = new List<string>();
            public List<PFrame> Frames = new List<PFrame>();
            public List<PArea> Areas = new List<PArea>();
            public Dictionary<string, double[]> FSec = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);   // ⇒ {d,b}
            public Dictionary<string, double> ASec = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            public List<string> Grids = new List<string>();
            public int Restraints, LineLoads, AreaLoads, Combos;
            public List<string> Errors = new List<string>();
        }
        /// <summary>
        /// A and B are the frame's end coordinates {x, y, z}; Sec is null when the SAP2000 file has
        /// no assignment for the frame.
        /// </summary>
        public sealed class PFrame { public string Label, Sec; public double[] A, B; public bool Col; }
        /// <summary>
        /// P lists the corner coordinates {x, y, z} in file order.
        /// </summary>
        public sealed class PArea { public string Label, Sec; public bool Wall; public List<double[]> P = new List<double[]>(); }
    }
}
