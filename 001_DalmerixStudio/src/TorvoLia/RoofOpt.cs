using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorvoLia;

/// <summary>
/// Options of one drawn roof, kept in the roof's tag as "key=value;…" text: kind (1 Nhật, 2 Thái,
/// 3 Mansard, 4 one slope), pitch, overhang, eaves level, structure and where the roof plan lies.
/// </summary>
public class RoofOpt
{
    public int Kind = 2;
    public double Pitch = 35, Pitch2 = 70, H2 = 1500, Over = 600, ZWall;
    public bool Gable, NoWalls;
    /// <summary>0 = concrete slab under tiles, 1 = steel trusses.</summary>
    public int Struct;
    /// <summary>Offset of the drawn roof plan from its source outline.</summary>
    public double Dx, Dy;
    /// <summary>Fall of a one-slope roof (Fx, Fy) and the bay front (Bfx, Bfy); zero = none.</summary>
    public double Fx, Fy, Bfx, Bfy;
    /// <summary>Made by the automatic plan; a floor lies below; classic style with pedestal.</summary>
    public bool Mbtd, Below, Ped;

    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>Sets the kind with that kind's default pitch and overhang.</summary>
    public void SetKind(int kind)
    {
        var d = RoofIn.Default(kind);
        Kind = d.Kind; Pitch = d.Pitch; Pitch2 = d.Pitch2; H2 = d.H2; Over = d.Over;
        Fx = d.ShedFall.X; Fy = d.ShedFall.Y;
    }

    /// <summary>The input of RoofGeo.Build for this roof over the wall outline.</summary>
    public RoofIn In(List<RP> wall) => new RoofIn
    {
        Wall = wall, Kind = Kind, Pitch = Pitch, Pitch2 = Pitch2, H2 = H2, Over = Over, Gable = Gable,
        ZWall = ZWall, NoWalls = NoWalls, ShedFall = new RP(Fx, Fy), BayFront = new RP(Bfx, Bfy),
    };

    public string Save()
    {
        string N(double v) => v.ToString("R", IC);
        string B(bool v) => v ? "1" : "0";
        return "kind=" + Kind + ";pitch=" + N(Pitch) + ";pitch2=" + N(Pitch2) + ";h2=" + N(H2) + ";over=" + N(Over)
            + ";z=" + N(ZWall) + ";gable=" + B(Gable) + ";nowalls=" + B(NoWalls) + ";struct=" + Struct
            + ";dx=" + N(Dx) + ";dy=" + N(Dy) + ";fx=" + N(Fx) + ";fy=" + N(Fy) + ";bfx=" + N(Bfx) + ";bfy=" + N(Bfy)
            + ";mbtd=" + B(Mbtd) + ";below=" + B(Below) + ";ped=" + B(Ped);
    }

    /// <summary>Reads what Save wrote; missing or unreadable keys keep the defaults, so "" gives a default roof.</summary>
    public static RoofOpt Parse(string s)
    {
        var o = new RoofOpt();
        foreach (var kv in (s ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = kv.IndexOf('=');
            if (eq <= 0 || !double.TryParse(kv.Substring(eq + 1), NumberStyles.Float, IC, out double v)) continue;
            switch (kv.Substring(0, eq).Trim().ToLowerInvariant())
            {
                case "kind": o.Kind = (int)v; break;
                case "pitch": o.Pitch = v; break;
                case "pitch2": o.Pitch2 = v; break;
                case "h2": o.H2 = v; break;
                case "over": o.Over = v; break;
                case "z": o.ZWall = v; break;
                case "gable": o.Gable = v != 0; break;
                case "nowalls": o.NoWalls = v != 0; break;
                case "struct": o.Struct = (int)v; break;
                case "dx": o.Dx = v; break;
                case "dy": o.Dy = v; break;
                case "fx": o.Fx = v; break;
                case "fy": o.Fy = v; break;
                case "bfx": o.Bfx = v; break;
                case "bfy": o.Bfy = v; break;
                case "mbtd": o.Mbtd = v != 0; break;
                case "below": o.Below = v != 0; break;
                case "ped": o.Ped = v != 0; break;
            }
        }
        return o;
    }

    public string Summary()
        => (Kind == 1 ? "Mái Nhật" : Kind == 3 ? "Mái Mansard" : Kind == 4 ? "Mái một dốc" : "Mái Thái")
            + (Gable ? ", 2 mái đầu hồi" : ", 4 mái hông") + ", dốc " + Pitch.ToString("0.#", IC) + "°"
            + (Kind == 3 ? " / " + Pitch2.ToString("0.#", IC) + "° cao " + H2.ToString("0", IC) : "")
            + ", đua " + Over.ToString("0", IC) + ", chân mái " + ZWall.ToString("+0;-0;±0", IC)
            + (Struct == 1 ? ", kèo thép" : ", BTCT");
}
