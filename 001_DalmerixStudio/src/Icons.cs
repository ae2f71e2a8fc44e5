/*
 * Holds the ribbon's vector icons as a lookup from a command key to path data drawn on a 24 by 24
 * grid, with x to the right and y downward. The two constants are glued onto entries with + so
 * that shared shapes stay identical. Circ is a ring of radius 8 centred at (12,12), drawn as two
 * half arcs: from (20,12) to (4,12) and back. Lens is a ring of radius 6 centred at (10,10) plus a
 * handle from (14.5,14.5) to (21,21). The class only stores strings; nothing here parses or paints
 * them.
 */
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace Dalmerix.Studio;

/// <summary>
/// Vector icon library used by the command ribbon.
///
/// Each icon is a list of path parts separated by '|'. A part may carry a
/// style prefix (A:, AF:, F:, D:) that selects how it is painted.
/// </summary>
public static class Icons
{
    // ---- shared geometry ----
    private const string Circ = "M20,12 A8,8 0 1 1 4,12 A8,8 0 1 1 20,12";

    // magnifier: ring centre (10,10), handle to the lower right
    private const string Lens =
        "M16,10 A6,6 0 1 1 4,10 A6,6 0 1 1 16,10|" +
        "M14.5,14.5 L21,21";

    /// <summary>
    /// Keys use ordinal comparison, so "Open" and "open" are different keys, and a lookup must
    /// match the key exactly. The initializer assigns through the indexer, so a repeated key
    /// replaces the earlier value instead of throwing. The field is readonly, but the dictionary's
    /// contents can still be changed. Each piece between bars may hold several subpaths, as in
    /// "M15,15 V12 M13,12 H17". Full circles end 0.01 away from their start, as in "M12,4 A8,8 0 1
    /// 1 11.99,4", because an SVG arc whose end equals its start draws nothing.
    /// </summary>
    internal static readonly Dictionary<string, string> Defs = new(StringComparer.Ordinal)
    {
        ["open"]   = "M3,6 H9 L11,8 H21 V19 H3 Z|A:M3,11 H21",

        ["bm_all"] = "M12,3 L21,8 L12,13 L3,8 Z|M3,12 L12,17 L21,12|A:M3,16 L12,21 L21,16",
        ["bm_kt"]  = "M3,4 H21 V20 H3 Z|M3,12 H10|M14,12 H21|A:M10,12 A4,4 0 0 1 14,8",
        ["bm_kc"]  = "M3,5 H21|M3,8 H21|M6,8 V21|M18,8 V21|AF:M4.5,19 H7.5 V21 H4.5 Z|AF:M16.5,19 H19.5 V21 H16.5 Z|A:M10,12 L14,16|A:M14,12 L10,16",
        ["bm_dn"]  = "M13,2 L5,13 H11 L9,22 L19,9 H13 Z|A:M2,18 H7|A:M17,18 H22",
        ["update"] = "M20,12 A8,8 0 1 1 17.7,6.3|M18.5,2.5 V6.8 H14.2|A:M12,8 V16|A:M9,13 L12,16 L15,13",

        // A comment bubble (assistant) and a bubble with a filled star.
        ["assist"] = "M4,5 H20 V15 H11 L7,19 V15 H4 Z|A:M8,9 H16|A:M8,12 H13",
        ["gallebex"] = "M4,5 H20 V15 H11 L7,19 V15 H4 Z|AF:M12,7 L13,10 L16,10 L13.5,11.8 L14.5,14.6 L12,12.9 L9.5,14.6 L10.5,11.8 L8,10 L11,10 Z",
        // API key: ring on the left, blade and teeth.
        ["apikey"] = "M14.5,4 A5,5 0 1 1 9.6,10.4 L3,17 V20 H6 V18 H8 V16 H10 L13.6,12.4|A:M15.5,7 A1.5,1.5 0 1 1 15.49,7",

        // A microphone: capsule, U bracket, vertical stand, base.
        ["mic"] = "M9,4 A3,3 0 0 1 15,4 V11 A3,3 0 0 1 9,11 Z|M6,10 A6,6 0 0 0 18,10|M12,16 V20|M9,20 H15",

        ["drawcheck"] = "M6,4 H18 V21 H6 Z|M9,3 H15 V6 H9 Z|A:M8.5,13 L11,15.5 L15.5,10",
        ["trace"]  = "M3,5 H11 V13 H3 Z|D:M5,11 L7,8 L9,10|A:M13,9 H21|A:M17,5 V13|A:M13,17 H21|A:M17,13 V21",
        // One site note: a map pin with a filled sign on its head.
        ["sitenote"] = "M12,22 L6.8,13.5 A6,6 0 1 1 17.2,13.5 Z" +
                       "|AF:M9.5,8 H14.5 V12 H9.5 Z" +
                       "|A:M11,8 L11.6,6.8 H12.4 L13,8",
        // The placed pin with a check mark.
        ["sitedone"] = "M12,22 L6.8,13.5 A6,6 0 1 1 17.2,13.5 Z" +
                       "|A:M9,9.5 L11.3,11.8 L15.2,7.4",
        // Site list: three list rows.
        ["sitelist"] = "M8,5 H21|M8,12 H21|M8,19 H21" +
                       "|AF:M3,3.5 H6 V6.5 H3 Z|AF:M3,10.5 H6 V13.5 H3 Z|AF:M3,17.5 H6 V20.5 H3 Z",
        // A parcel with lid ridge and seam.
        ["sitepack"] = "M4,7 L12,3 L20,7 V17 L12,21 L4,17 Z|M4,7 L12,11 L20,7|M12,11 V21" +
                       "|A:M8,5 L16,9",

        ["bcount"] = "M3,5 H13 V15 H3 Z|M5,8 H11" +
                     "|A:M16,8 H22|A:M16,13 H22" +
                     "|A:M18.5,5 L17.5,16|A:M21,5 L20,16",
        ["breplace"] = "M2,3 H9 V10 H2 Z|M15,14 H22 V21 H15 Z" +
                       "|A:M5,13 V18 H12|A:M10,16 L12,18 L10,20" +
                       "|A:M19,11 V6 H12|A:M14,4 L12,6 L14,8",
        ["textfit"] = "M3,18 L7,6 L11,18|M4.5,14 H9.5" +
                      "|A:M13,12 H21|A:M18,9 L21,12 L18,15" +
                      "|D:M22,4 V20",
        ["attout"] = "M3,4 H13 V20 H3 Z|M6,9 H10|M6,13 H10" +
                     "|A:M13,12 H22|A:M19,9 L22,12 L19,15",
        ["attin"] = "M11,4 H21 V20 H11 Z|M14,9 H18|M14,13 H18|A:M2,12 H11|A:M8,9 L11,12 L8,15",
        ["laytrans"] = "M2,8 L8,5 L14,8 L8,11 Z|M2,12 L8,15 L14,12" +
                       "|A:M14,18 H22|A:M19,15 L22,18 L19,21",
        ["vpmax"] = "M3,3 H21 V21 H3 Z" +
                    "|A:M9,9 L5,5|A:M5,9 V5 H9" +
                    "|A:M15,15 L19,19|A:M19,15 V19 H15",
        ["vpmin"] = "M3,3 H21 V21 H3 Z" +
                    "|A:M5,5 L10,10|A:M6,10 H10 V6" +
                    "|A:M19,19 L14,14|A:M18,14 H14 V18",
        ["minsert"] = "M3,3 H9 V9 H3 Z|M15,3 H21 V9 H15 Z|M3,15 H9 V21 H3 Z|M15,15 H21 V21 H15 Z" +
                      "|A:M12,5 V19|A:M5,12 H19",
        ["base"] = "M4,20 H20|M12,6 V20" +
                   "|AF:M10,18 H14 V22 H10 Z" +
                   "|A:M7,9 L12,4 L17,9",
        ["isodraft"] = "M12,3 L20,7.5 L20,16.5 L12,21 L4,16.5 L4,7.5 Z" +
                       "|M12,12 L20,7.5|M12,12 L4,7.5|M12,12 V21" +
                       "|A:M8,9.8 L16,14.2",
        ["pdf"] = "M5,2 H14 L19,7 V22 H5 Z|M14,2 V7 H19" +
                  "|A:M8,12 H16|A:M8,15.5 H16|A:M8,19 H13",
        ["cleanscreen"] = "M3,5 H21 V19 H3 Z" +
                          "|D:M3,9 H21|A:M7,14 L10,17 L17,11",

        ["save"] = "M4,3 H17 L21,7 V21 H4 Z|M8,3 V8 H16 V3|A:M7,13 H17 V21 H7 Z",
        // Plot: a printer with the printed sheet under it.
        ["plot"] = "M7,8 V3 H17 V8|M4,8 H20 V16 H4 Z|A:M7,13 H17 V21 H7 Z",
        ["undo"]   = "M8,5 L3,10 L8,15|M3,10 H15 A5,5 0 0 1 15,20 H10",
        ["redo"]   = "M16,5 L21,10 L16,15|M21,10 H9 A5,5 0 0 0 9,20 H14",
        // Exit: an open door with an arrow leaving through it.
        ["exit"]   = "M10,4 H4 V20 H10|A:M9,12 H21|A:M17,8 L21,12 L17,16",

        ["line"]   = "M5,19 L19,5|AF:M3,17 H7 V21 H3 Z|AF:M17,3 H21 V7 H17 Z",
        ["pline"] = "M3,19 L8,9 L14,15 L21,5" +
                    "|AF:M6.5,7.5 H9.5 V10.5 H6.5 Z" +
                    "|AF:M12.5,13.5 H15.5 V16.5 H12.5 Z",
        ["circle"] = Circ +
                     "|AF:M11,11 H13 V13 H11 Z",
        ["arc"]    = "M4,18 A9,9 0 0 1 20,18|AF:M2.5,16.5 H5.5 V19.5 H2.5 Z|AF:M18.5,16.5 H21.5 V19.5 H18.5 Z",
        ["rect"]   = "M4,6 H20 V18 H4 Z|AF:M2.5,4.5 H5.5 V7.5 H2.5 Z|AF:M18.5,16.5 H21.5 V19.5 H18.5 Z",
        ["text"]   = "M5,20 L12,4 L19,20|A:M8,14 H16",

        ["move"] = "M12,3 V21|M3,12 H21|A:M9,6 L12,3 L15,6|A:M9,18 L12,21 L15,18|A:M6,9 L3,12 L6,15|A:M18,9 L21,12 L18,15",
        ["copy"] = "M9,9 H20 V20 H9 Z|A:M15,9 V4 H4 V15 H9",
        ["rotate"] = "M19,12 A7,7 0 1 1 12,5|A:M9,2 L12,5 L9,8",
        ["scale"] = "M3,12 H12 V21 H3 Z|A:M10,14 L20,4|A:M14,4 H20 V10",
        // Mirror: a triangle reflected across a dashed centre line.
        ["mirror"] = "D:M12,2 V22|M10,6 L3,18 H10 Z|A:M14,6 L21,18 H14 Z",
        // Erase: two diagonal slashes.
        ["erase"] = "M6,6 L18,18|M18,6 L6,18",
        ["offset"] = "M3,20 C6,11 18,11 21,20|A:M3,14 C6,5 18,5 21,14",
        ["trim"] = "A:M15,3 V21|M3,12 H15|M18,10 L22,14|M22,10 L18,14",
        ["extend"] = "M3,12 H11|D:M11,12 H19|A:M20,3 V21|M16,9 L19,12 L16,15",
        ["fillet"] = "M4,3 V9|M15,20 H21" +
                     "|A:M4,9 A11,11 0 0 0 15,20",
        // Array: three rows of three copies, the source copy highlighted.
        ["array"] = "AF:M3,3 H8 V8 H3 Z" +
                    "|F:M9.5,3 H14.5 V8 H9.5 Z" +
                    "|F:M16,3 H21 V8 H16 Z" +
                    "|F:M3,9.5 H8 V14.5 H3 Z" +
                    "|F:M9.5,9.5 H14.5 V14.5 H9.5 Z" +
                    "|F:M16,9.5 H21 V14.5 H16 Z" +
                    "|F:M3,16 H8 V21 H3 Z" +
                    "|F:M9.5,16 H14.5 V21 H9.5 Z" +
                    "|F:M16,16 H21 V21 H16 Z",
        ["explode"] = "A:M12,2 V6|A:M12,18 V22|A:M2,12 H6|A:M18,12 H22" +
                      "|M5,5 L8,8|M16,16 L19,19|M19,5 L16,8|M8,16 L5,19" +
                      "|F:M10,10 H14 V14 H10 Z",
        ["matchprop"] = "M14,3 L21,10 L13,18 L6,11 Z" +
                        "|A:M6,11 L3,14 C2,16 3,20 5,21 C7,22 9,21 10,20 L13,18",
        ["ltscale"] = "M3,7 H8|M11,7 H16|M19,7 H21" +
                      "|A:M3,12 H21" +
                      "|M3,17 H5|M8,17 H10|M13,17 H15|M18,17 H21",
        // Hatch: a rectangle with three diagonals clipped to it.
        ["hatch"] = "M4,4 H20 V20 H4 Z" +
                    "|A:M4,12 L12,4|A:M4,20 L20,4|A:M12,20 L20,12",
        ["dimlin"] = "M4,5 V19|M20,5 V19" +
                     "|A:M3,14 H21" +
                     "|A:M2.5,15.5 L5.5,12.5|A:M18.5,15.5 L21.5,12.5" +
                     "|M9,10 H15",
        ["dimali"] = "M3,12 L12,3|M12,21 L21,12" +
                     "|A:M6,16 L16,6" +
                     "|A:M4.5,14.5 L7.5,17.5|A:M14.5,4.5 L17.5,7.5",
        ["dimcont"] = "M3,6 V18|M12,6 V18|M21,6 V18" +
                      "|A:M2,13 H22" +
                      "|A:M1.5,14.5 L4.5,11.5|A:M10.5,14.5 L13.5,11.5" +
                      "|A:M19.5,14.5 L22.5,11.5",
        ["dimbase"] = "M4,4 V20|M12,13 V20|M20,8 V20" +
                      "|A:M3,16 H13|A:M3,10 H21",
        ["dimrad"] = Circ +
                     "|A:M12,12 L17.7,6.3" +
                     "|AF:M11,11 H13 V13 H11 Z",
        ["dimdia"] = Circ +
                     "|A:M6.3,17.7 L17.7,6.3",
        ["dimang"] = "M4,20 H21|M4,20 L15,6|A:M15,20 A11,11 0 0 0 10.8,11.35",
        ["wall"] = "M3,8 H21|M3,16 H21|A:M5,16 L9,8|A:M10,16 L14,8|A:M15,16 L19,8",
        ["material"] = "M12,3 A9,9 0 1 1 11.99,3" +
                       "|AF:M8,8 A1.6,1.6 0 1 1 7.99,8|AF:M13,6.5 A1.6,1.6 0 1 1 12.99,6.5|AF:M17,10 A1.6,1.6 0 1 1 16.99,10" +
                       "|M12,21 A3,3 0 0 1 12,15 A3,3 0 0 0 15,12",
        ["matstyle"] = "M2,21 V12 L8,7 L14,12 V21 Z|M6,21 V16 H10 V21" +
                       "|AF:M16,3 H21 V8 H16 Z|A:M16,10 H21 V15 H16 Z|AF:M16,17 H21 V22 H16 Z",
        ["paint"] = "M4,4 H16 V9 H4 Z|M16,6.5 H19 V12 H11 V15|A:M10,15 H12 V21 H10 Z",
        ["walltype"] = "M3,4 H21|M3,8 H21|M3,16 H21|M3,20 H21" +
                       "|A:M5,16 L9,8|A:M10,16 L14,8|A:M15,16 L19,8" +
                       "|D:M3,6 H21|D:M3,18 H21",
        ["walltypeset"] = "M2,6 H12|M2,10 H12|A:M3,10 L6,6|A:M7,10 L10,6" +
                          "|M12,14 H22|M12,20 H22|M12,12 H22|M12,22 H22" +
                          "|A:M14,20 L18,14|A:M18,20 L22,14" +
                          "|A:M7,13 V17 H10|A:M8.5,15.5 L10,17 L8.5,18.5",
        ["stretch"] = "M3,8 H13|M3,16 H13|M13,8 V16" +
                      "|A:M15,12 H21|A:M18,9 L21,12 L18,15",
        ["join"] = "M4,21 V4 H21|M9,21 V9 H21|A:M4,4 L9,9",
        // Door: a door in its frame with the swing arc.
        ["door"] = "M2,20 H7|M17,20 H22|M7,20 V9" +
                   "|A:M7,9 A11,11 0 0 1 18,20",
        ["door1"] = "M2,20 H7|M17,20 H22|M7,20 V9" +
                    "|A:M7,9 A11,11 0 0 1 18,20",
        ["window"] = "M2,9 H7|M17,9 H22|M2,15 H7|M17,15 H22|M7,9 V15|M17,9 V15" +
                     "|A:M7,11 H17|A:M7,13 H17",
        ["column"] = "A:M3,12 H7|A:M17,12 H21|A:M12,3 V7|A:M12,17 V21" +
                     "|F:M7.5,7.5 H16.5 V16.5 H7.5 Z",
        ["colcut"] = "M3,8 H9|M15,8 H21|M3,16 H9|M15,16 H21" +
                     "|AF:M9,6 H15 V18 H9 Z",
        // Furniture: a sofa seen from above.
        ["furn"] = "M5,11 V7 H19 V11|M3,11 H21 V17 H3 Z|M5,17 V20|M19,17 V20" +
                   "|A:M8,14 H16",
        ["zoomext"] = "A:M3,8 V3 H8|A:M16,3 H21 V8|A:M21,16 V21 H16|A:M8,21 H3 V16" +
                      "|M15,11 A4,4 0 1 1 7,11 A4,4 0 1 1 15,11|M14,14 L17,17",
        // Zoom in / out: lenses with a + / - sign.
        ["zoomin"]  = Lens + "|A:M7,10 H13|A:M10,7 V13",
        ["zoomout"] = Lens + "|A:M7,10 H13",

        // Layers: a stack of sheets.
        ["layers"] = "M12,3 L21,8 L12,13 L3,8 Z|A:M3,12 L12,17 L21,12|M3,16 L12,21 L21,16",
        ["props"] = "M4,4 H20 V20 H4 Z|A:M7,8 H10|M12,8 H17|A:M7,12 H10|M12,12 H17|A:M7,16 H10|M12,16 H17",
        ["tocurrent"] = "M12,3 L21,8 L12,13 L3,8 Z|A:M12,15 V22|A:M9,19 L12,22 L15,19",
        ["allon"]  = "M15,14 A6,6 0 1 0 9,14 V16 H15 Z|A:M10,19 H14|A:M11,21.5 H13",
        ["sample"] = "M5,3 H19 V21 H5 Z|A:M8,6 H16 V18 H8 Z|AF:M7,5 H9.5 V7.5 H7 Z|AF:M14.5,5 H17 V7.5 H14.5 Z|AF:M7,16.5 H9.5 V19 H7 Z|AF:M14.5,16.5 H17 V19 H14.5 Z",

        // Select: the classic pointer arrow.
        ["select"] = "M5,3 L5,19 L9,15 L12,21 L14,20 L11,14 L17,14 Z",
        ["snap"] = "M12,4 A8,8 0 1 1 11.99,4|A:M9,12 H15|A:M12,9 V15",
        ["st_osnap"] = "M5,5 H19 V19 H5 Z|A:M12,2 V22|A:M2,12 H22",
        ["st_ortho"] = "M5,3 V19 H21|A:M5,14 H10 V19",
        ["st_grid"] = "F:M4,4 H7 V7 H4 Z|F:M10.5,4 H13.5 V7 H10.5 Z|F:M17,4 H20 V7 H17 Z|F:M4,10.5 H7 V13.5 H4 Z|AF:M10.5,10.5 H13.5 V13.5 H10.5 Z|F:M17,10.5 H20 V13.5 H17 Z|F:M4,17 H7 V20 H4 Z|F:M10.5,17 H13.5 V20 H10.5 Z|F:M17,17 H20 V20 H17 Z",
        ["st_polar"] = "M3,20 H21|M3,20 L17,6|A:M12,20 A9,9 0 0 0 9.4,13.6|A:M3,20 L10,3",
        ["st_otrack"] = "D:M2,12 H22|D:M12,2 V22|A:M9,9 H15 V15 H9 Z",
        ["st_dyn"] = "M3,3 V15 L6.2,12 L8.6,17.4 L10.4,16.6 L8,11.4 H12.4 Z|A:M12,15 H22 V21 H12 Z|A:M14,18 H18",
        ["st_qp"] = "M3,5 H16 V20 H3 Z|M6,9 H13|M6,12.5 H13|M6,16 H10|AF:M19,2 L15.5,10 H18 L16.5,16 L22,8 H19.5 Z",
        ["st_lwt"] = "F:M4,5 H20 V6 H4 Z|F:M4,10 H20 V12 H4 Z|AF:M4,16 H20 V19.5 H4 Z",
        ["st_units"] = "M3,16 H21|M3,13 V19|M7,14 V18|M11,13 V19|M15,14 V18|M19,13 V19|A:M6,9 L9,5 L12,9|A:M14,5 H20",
        ["st_scale"] = "M3,18 L18,3 L21,6 L6,21 Z|M7,14 L9,16|M10,11 L12,13|M13,8 L15,10|A:M3,3 H8|A:M3,3 V8",
        ["close"] = "M5,3 H15 L19,7 V21 H5 Z|A:M9,11 L15,17|A:M15,11 L9,17",
        ["purge"] = "M5,7 H19|M9,7 V4 H15 V7|M7,7 L8,21 H16 L17,7|A:M10,11 V17|A:M14,11 V17",
        ["audit"] = "M5,3 H15 L19,7 V21 H5 Z|A:M8,13 L11,16 L16,10",
        ["recover"] = "M5,3 H15 L19,7 V21 H5 Z" +
                 "|A:M12,9 V16|A:M9,13 L12,16 L15,13",
        ["qselect"] = "M3,3 H13 V13 H3 Z" +
                 "|D:M6,6 H10 V10 H6 Z" +
                 "|A:M14,11 L21,11 L17.5,16 Z" +
                 "|A:M17.5,16 V21",
        ["spell"] =
            "M2,13 L5,4 L8,13" +
            "|M3.2,10 H6.8" +
            "|M10,4 V13 H12.6 A2.2,2.2 0 0 0 12.6,8.6 H10" +
            "|M10,4 H12.3 A2.1,2.1 0 0 1 12.3,8.6" +
            "|M21.5,6 A3.8,4.6 0 1 0 21.5,11" +
            "|A:M8,18 L11,21 L19,14",
        // Find: a magnifier with two lines inside the glass.
        ["find"] = Lens + "|A:M7,8 H13|A:M7,11 H11",

        ["group"] = "D:M2,2 H22 V22 H2 Z|M5,5 H11 V11 H5 Z|A:M13,13 H19 V19 H13 Z|M16,6 A3,3 0 1 1 16,6.01",
        ["ungroup"] = "M3,3 H10 V10 H3 Z|A:M14,14 H21 V21 H14 Z|M13,4 L20,11|M20,4 L13,11",
        ["wblock"] = "M5,3 H15 L19,7 V21 H5 Z|A:M8,10 H14 V16 H8 Z|A:M8,10 L14,16",

        ["rename"] = "M3,8 H15 V16 H3 Z|A:M6,12 H11|M18,5 V19|M16,5 H20|M16,19 H20",
        ["oops"] = "M7,7 H17 L16,21 H8 Z|M5,7 H19|A:M9,4 L12,1 L15,4|A:M12,1 V12",
        ["scaletext"] = "M4,20 L8,8 L12,20|M5.5,16 H10.5" +
                        "|A:M14,20 L17,12 L20,20|A:M15,17 H19" +
                        "|A:M17,3 V9|A:M15,5 L17,3 L19,5",
        ["hatchedit"] = "M3,5 H15 V19 H3 Z|M3,11 L9,5|M3,17 L15,5|M7,19 L15,11" +
                        "|A:M14,16 L19,11 L21,13 L16,18 L14,18 Z",
        ["tabledit"] = "M3,5 H17 V17 H3 Z|M3,9 H17|M9,9 V17" +
                       "|A:M13,20 L20,13 L22,15 L15,22 L13,22 Z",
        ["attdef"] = "M4,6 H20 V18 H4 Z|A:M7,10 H12|A:M7,14 H17" +
                     "|AF:M15,9 H17 V11 H15 Z",
        ["attedit"] = "M4,6 H20 V18 H4 Z|A:M7,10 H12|M7,14 H12" +
                      "|A:M14,16 L19,11 L21,13 L16,18 L14,18 Z",
        ["attsync"] = "M4,6 H14 V14 H4 Z|M10,10 H20 V18 H10 Z|A:M15,4 A4,4 0 0 1 19,8|A:M19,8 L21,6",
        ["mview"] = "M3,5 H21 V19 H3 Z|A:M6,8 H13 V16 H6 Z|A:M15,8 H18 V12 H15 Z",
        ["chiadoi"] = "M2,5 H22 V19 H2 Z|A:M12,5 V19" +
                      "|M4.5,9 H9.5|M4.5,12 H8|M14.5,9 H19.5|M14.5,12 H18" +
                      "|A:M10,15 L14,15|A:M12.6,13.6 L14,15 L12.6,16.4",
        ["layout"] = "M4,3 H20 V21 H4 Z|A:M7,6 H17 V14 H7 Z|M12,17 H17|M12,19 H17",
        ["bparam"] = "M3,17 L21,7|F:M19,5 H23 V9 H19 Z" +
                     "|M3,17 m-2,0 a2,2 0 1,0 4,0 a2,2 0 1,0 -4,0|A:M4,21 H12",
        ["baction"] = "M3,6 H13 V18 H3 Z|D:M11,4 H21 V20 H11 Z" +
                      "|A:M14,12 H22|A:M19,9 L22,12 L19,15",
        ["bvstate"] = "M2,12 C6,5 18,5 22,12 C18,19 6,19 2,12 Z" +
                      "|A:M12,9 m-3,3 a3,3 0 1,0 6,0 a3,3 0 1,0 -6,0",
        ["sheetset"] = "M8,2 H21 V16 H8 Z|M5,5 V19 H18|M2,8 V22 H15" +
                       "|A:M11,5 H18 V10 H11 Z|A:M14,12 H18",
        ["mspace"] = "M3,5 H21 V19 H3 Z" +
                     "|A:M7,9 H17 V15 H7 Z|AF:M11,11 H13 V13 H11 Z",
        ["pspace"] = "M3,5 H21 V19 H3 Z" +
                     "|M7,9 H17 V15 H7 Z|A:M4,20 L20,4",

        // Page setup: a sheet ruled like a form.
        ["pagesetup"] = "M6,3 H15 L19,7 V21 H6 Z|A:M9,11 H16|A:M9,14 H16|A:M9,17 H13",
        ["pan"] = "M12,3 V21|M3,12 H21|A:M9,6 L12,3 L15,6|A:M9,18 L12,21 L15,18|A:M6,9 L3,12 L6,15|A:M18,9 L21,12 L18,15",
        // Drafting settings: three sliders with square knobs.
        ["dsettings"] = "M4,6 H20|M4,12 H20|M4,18 H20" +
                        "|AF:M7,4 H10 V8 H7 Z|AF:M14,10 H17 V14 H14 Z|AF:M9,16 H12 V20 H9 Z",
        ["help"] = Circ + "|A:M9.5,9.5 A2.5,2.5 0 1 1 12,12 V14|AF:M11,16.5 H13 V18.5 H11 Z",
        ["list"] = "A:M4,6 H6|M9,6 H20|A:M4,12 H6|M9,12 H20|A:M4,18 H6|M9,18 H20",
        ["feedback"] = "M4,5 H20 V16 H11 L7,20 V16 H4 Z" +
                       "|A:M8,9 H16|A:M8,12.5 H13",

        ["kcfoot"]  = "M3,21 H21 V17 L15,15 V5 H9 V15 L3,17 Z|A:M10,8 H14|A:M10,11 H14",
        ["kcplace"] = "M7,7 H17 V17 H7 Z|A:M12,2 V22|A:M2,12 H22",
        ["kcstrip"] = "M2,8 H22|M2,16 H22|D:M2,12 H22|A:M6,8 V16|A:M18,8 V16",
        ["kctie"]   = "F:M3,9 H7 V15 H3 Z|F:M17,9 H21 V15 H17 Z|A:M7,11 H17|A:M7,13 H17",
        ["kcbeam"]  = "M2,8 H22 V14 H2 Z|A:M2,11 H22|M5,14 V21|M19,14 V21",
        ["kcbeamplace"] = "F:M3,9 H7 V15 H3 Z|F:M17,9 H21 V15 H17 Z|A:M7,10 H17 V14 H7 Z",
        ["kccol"]   = "M8,3 H16 V21 H8 Z|A:M10,6 V18|A:M14,6 V18|A:M8,9 H16|A:M8,15 H16",
        ["kcslab"]  = "M2,9 H22 V13 H2 Z|A:M4,11 H20|M6,13 V20|M18,13 V20",
        ["kcwall"]    = "M7,3 H17 V21 H7 Z|A:M9,6 H15|A:M9,10 H15|A:M9,14 H15|A:M9,18 H15",
        ["kclintel"]= "M2,8 H22 V12 H2 Z|M5,12 V21|M19,12 V21|A:M4,10 H20",
        ["kccanopy"]  = "M3,3 V21|M3,8 H20 V11 H3|A:M5,9.5 H18",
        ["kcstair"]   = "M3,21 V17 H8 V13 H13 V9 H18 V5 H21|A:M3,19 L21,4",
        ["kctank"]   = "M3,7 H21 V20 H3 Z|A:M3,11 H21|M7,7 V3 H17 V7",
        ["kcdetail"]    = "M4,3 H20 V21 H4 Z|A:M7,6 H17 V12 H7 Z|M7,15 H17|M7,18 H13",
        ["kcdetails"]=
            "M7,3 H21 V18 H7 Z|M3,7 V21 H17|A:M10,6 H18 V11 H10 Z" +
            "|M10,14 H18",
        ["kcsteel"] = "M3,4 H21 V20 H3 Z|M3,9 H21|M9,4 V20|A:M11,13 H19|A:M11,16 H19",
        ["kcqty"] = "M4,3 H15 L20,8 V21 H4 Z|M15,3 V8 H20|A:M7,12 L12,18|A:M12,12 L7,18",
        ["kcjoin"] = "M2,9 H9 V2|M15,2 V9 H22|M22,15 H15 V22|M9,22 V15 H2" +
                 "|A:M12,5 V19|A:M5,12 H19",
        ["kcbeamjoin"] = "D:M2,9 H9 V2|D:M15,2 V9 H22|D:M22,15 H15 V22|D:M9,22 V15 H2|A:M9,9 H15 V15 H9 Z",
        ["kcfootplan"] = "D:M6,3 V21|D:M18,3 V21|D:M3,6 H21|D:M3,18 H21|A:M3,3 H9 V9 H3 Z|A:M15,3 H21 V9 H15 Z|A:M3,15 H9 V21 H3 Z|A:M15,15 H21 V21 H15 Z",
        ["kcbeamplan"] = "M3,5 H21|M3,8 H21|M3,16 H21|M3,19 H21|M5,3 V21|M8,3 V21|M16,3 V21|M19,3 V21|A:M5,5 H8 V8 H5 Z|A:M16,16 H19 V19 H16 Z",
        ["kcstorey"] = "M3,21 H21|M3,14 H21|M3,7 H21|M6,21 V7|M18,21 V7|A:M9,3 H15|A:M12,3 V7",
        ["kcputcol"] =
            "M8,8 H16 V16 H8 Z|A:M12,2 V22|A:M2,12 H22",
        ["kcputstrip"] =
            "M5,9 H19 V15 H5 Z|A:M3,5 V19|A:M21,5 V19|A:M3,12 H21",
        ["kcputslab"] =
            "M3,5 H21 V19 H3 Z|A:M3,5 L21,19|A:M21,5 L3,19",
        ["kcautoslab"] = "M3,4 H21 V20 H3 Z|M12,4 V20|M3,12 H21|A:M5,6 H10 V10 H5 Z|A:M14,14 H19 V18 H14 Z",
        ["kccut"] =
            "M3,6 H21|M3,12 H14|M3,18 H18" +
            "|A:M16,9 L21,15|A:M21,9 L16,15" +
            "|D:M14,12 H21",
        ["kcestimate"] =
            "M4,3 H15 L20,8 V21 H4 Z" +
            "|M15,3 V8 H20" +
            "|M7,12 H17|M7,15 H17|A:M7,18 H12",
        // Structural audit: a warning triangle with an exclamation mark.
        ["kcaudit"] =
            "M12,3 L22,20 H2 Z" +
            "|A:M12,9 V14" +
            "|A:M12,16.5 V17.5",
        ["kten"] =
            "M3,5 H21 V19 H3 Z" +
            "|A:M13,14 H21 V19 H13 Z" +
            "|A:M13,16.5 H21" +
            "|D:M5,7 H19 V12 H5 Z",
        ["kcrename"] =
            "M3,8 H14 L19,12 L14,16 H3 Z" +
            "|A:M6,12 H12",
        ["kcarchstair"] = "M3,21 V17 H8 V13 H13 V9 H18 V5 H21|A:M3,14 L14,3|A:M10,3 H14 V7",
        ["dnbt"] = "M4,4 H20 V20 H4 Z|A:M9,9 m-2,0 a2,2 0 1,0 4,0 a2,2 0 1,0 -4,0|A:M15,15 V12 M13,12 H17|M9,11 V15 H13",
        ["dndd"] = "M4,4 H20 V20 H4 Z|A:M6,17 H11 V8 H18|A:M16,6 L18,8 L16,10",
        ["dnkh"] = "M5,13 A5,5 0 0,1 15,13 Z|M10,13 V7|A:M18,6 V12 M15,9 H21",
        ["dncn"] = "M12,3 C9,8 6,11 6,14 A6,6 0 0,0 18,14 C18,11 15,8 12,3 Z|A:M9,15 H15",
        ["dntn"] = "M4,6 H14 V12 H20|A:M17,9 L20,12 L17,15|M4,6 V18",
        ["dnsd"] = "M6,4 V20|M6,7 H18|M6,11 H18|M6,15 H18|A:M10,5.5 V8.5 M10,9.5 V12.5 M10,13.5 V16.5",
        ["dnsn"] = "M6,4 V20|M14,4 V20|M4,8 H20|M4,14 H20|A:M6,8 L10,11|A:M14,14 L18,17",
        ["dntk"] = "M4,4 H20 V20 H4 Z|M4,8 H20|M4,12 H20|M4,16 H20|M9,4 V20|A:M14,10 H18",
        ["dnct"] = "M4,4 H20 V20 H4 Z|M10,4 V20|A:M7,8 m-1.5,0 a1.5,1.5 0 1,0 3,0 a1.5,1.5 0 1,0 -3,0|A:M5.5,14 H8.5|M12,8 H18|M12,14 H18",
        ["dntm"] = "M6,3 H15 L19,7 V21 H6 Z|M15,3 V7 H19|A:M9,11 H16|A:M9,14 H16|A:M9,17 H13",
        ["dnnen"] = "M3,6 H21 V18 H3 Z|D:M6,9 H18 V15 H6 Z|A:M9,12 H15",
        ["dnopt"] = "M12,8 A4,4 0 1,0 12.01,8 Z|M12,3 V6 M12,18 V21 M3,12 H6 M18,12 H21|A:M12,10 V14",
        ["dtrdn"] = "M3,4 H21 V20 H3 Z|M15,15 H21|M15,15 V20|A:M5,6 H11 V12 H5 Z|A:M13,6 L13,12 M13,9 H19",
        ["klassign"] = "M4,6 H14 L20,12 L14,18 H4 Z|A:M8,12 m-1.5,0 a1.5,1.5 0 1,0 3,0 a1.5,1.5 0 1,0 -3,0",
        ["klwall"] = "M4,8 H15 V20 H4 Z|M4,12 H15 M4,16 H15|A:M19,8 V20|A:M17.5,10 L19,8 L20.5,10|A:M17.5,18 L19,20 L20.5,18",
        ["klplaster"] = "M5,4 V20|M8,4 V20|A:M8,9 H18 L21,11 L18,13 H8",
        ["kltable"] = "M4,4 H20 V20 H4 Z|M4,9 H20|M10,4 V20|A:M18,12 H13 L16,15 L13,18 H18",
        ["klupd"] = "M4,4 H14 V14 H4 Z|M4,8 H14|M9,4 V14|A:M20,15 A5,5 0 1 1 15,20|A:M20,11 V15 H16",
        ["klcsv"] = "M6,3 H15 L19,7 V21 H6 Z|M15,3 V7 H19|A:M9,11 V18 M12.5,11 V18 M16,11 V18",
        ["klfind"] = Lens +
                     "|A:M7,8.5 H13 M7,11.5 H13",
        ["klroom"] = "M4,4 H20 V20 H4 Z|A:M8,8 H16 V11 H8 Z|A:M12,11 V17",
        ["klext"] = "D:M3,3 H21 V21 H3 Z|M7,7 H17 V17 H7 Z|A:M3,12 H7",
        ["klsum"] = "M4,4 H20 V20 H4 Z|M4,8 H20|A:M16,11 H9 L12.5,14.5 L9,18 H16",
        ["klaudit"] = "M5,3 H19 V21 H5 Z|A:M8,8.5 L9.5,10 L12,7.5|A:M8,14.5 L9.5,16 L12,13.5|M14,9 H17 M14,15 H17",
        ["klxls"] = "M4,3 H20 V21 H4 Z|M4,8 H20|M10,8 V21|A:M13,11 L18,18 M18,11 L13,18",
        ["klxlsupd"] = "M4,3 H15 V13 H4 Z|M4,7 H15|M8,7 V13|A:M20,15 A5,5 0 1 1 15,20|A:M20,11 V15 H16",
        ["dgkl"] = "M4,4 H20 V20 H4 Z|M7,8 H17|M9,11 H17|M9,14 H17|A:M7,17 H17",
        // Two chain links joined.
        ["lkbv"] = "M9,15 L15,9|A:M8,13 L6,15 A3,3 0 0 0 10,19 L12,17|A:M16,11 L18,9 A3,3 0 0 0 14,5 L12,7",
        ["ganid"] =
            "M4,6 H14 L20,12 L14,18 H4 Z" +
            "|A:M8.5,9.5 L7.5,14.5 M11.5,9.5 L10.5,14.5 M6.5,11 H12.5 M6,13 H12",
        ["idnhan"] =
            "M3,12 Q12,4 21,12 Q12,20 3,12 Z" +
            "|A:M10,10 H14 V14 H10 Z",
        ["timid"] = Lens +
                    "|A:M8.5,7.5 L7.5,12.5 M11,7.5 L10,12.5 M6.5,9 H12 M6,11 H11.5",
        ["dsid"] =
            "M5,3 H19 V21 H5 Z" +
            "|A:M8,7 H10 M8,11 H10 M8,15 H10" +
            "|M12,7 H16 M12,11 H16 M12,15 H16",
        ["intb"] =
            "M4,6 H20 V18 H4 Z" +
            "|F:M6,8 H12 V16 H6 Z|A:M14,9 L18,15|A:M18,9 L14,15",
        ["shop"] =
            "M3,4 H21 V20 H3 Z|M17,4 V20" +
            "|A:M5,7 H10 V12 H5 Z" +
            "|A:M11,7 H15 V12 H11 Z" +
            "|D:M5,14 H15 V18 H5 Z",
        ["shopm"] =
            "M2,6 H11 V18 H2 Z|M13,6 H22 V18 H13 Z|M9,6 V18|M20,6 V18" +
            "|A:M4,9 H7 V13 H4 Z|A:M15,9 H18 V13 H15 Z",
        ["chenmodel"] =
            "M4,3 H14 L19,8 V21 H4 Z|M14,3 V8 H19" +
            "|A:M11,10 V18|A:M8,15 L11,18 L14,15",
        ["kcsheet"] =
            "M3,4 H21 V20 H3 Z|M14,15 H21|M14,15 V20" +
            "|A:M5,6 H11 V12 H5 Z|A:M13,6 H19 V12 H13 Z",
            ["lkedit"] = "M4,20 V16 L15,5 L19,9 L8,20 Z" +
                         "|A:M13,7 L17,11|D:M3,3 H9",

        ["roof"] =
            "M2,14 L12,5 L22,14" +
            "|M5,12 V20 H19 V12" +
            "|A:M8,11 L12,7.5 L16,11",
        // Dormer: a roof slope with a dormer window breaking through it.
        ["dormer"] =
            "M1,20 L12,9 L23,20" +
            "|A:M8,16 V12 L11.5,8.5 L15,12 V14" +
            "|A:M9.8,15 H13.2 V12.6 H9.8 Z",
        ["roofjoin"] =
            "M1,15 L9,6 L20,17|M3,13 V20 H17" +
            "|A:M13,10 H21 L23.5,14 M21,10 L18.5,14",
        ["room"] =
            "M3,4 H21 V20 H3 Z" +
            "|A:M7,10 H17|A:M7,14 H13",
        ["roomupd"] =
            "M3,4 H21 V20 H3 Z" +
            "|A:M7,10 H17" +
            "|M16,16 A3,3 0 1 1 13,13",
        ["floor"] =
            "M3,4 H21 V20 H3 Z" +
            "|A:M9,4 V20|A:M15,4 V20" +
            "|A:M3,10 H21|A:M3,15 H21",
        ["table"] = "M3,4 H21 V20 H3 Z|M3,8 H21|M3,12 H21|M3,16 H21|M8,8 V20|A:M14,8 V20",
        ["schedule"] = "M3,4 H17 V20 H3 Z|M3,8 H17|M3,12 H17|M3,16 H17|M8,8 V20|A:M15,15 L21,15|A:M16,18 L20,18|A:M17,21 L19,21|A:M14,12 L22,12",
        ["scheduleedit"] = "M3,4 H17 V20 H3 Z|M3,8 H17|M3,12 H17|M3,16 H17|M8,8 V20|A:M13,21 L13.5,18 L20,11.5 L22.5,14 L16,20.5 Z",
        ["scheduleexport"] = "M3,4 H15 V20 H3 Z|M3,8 H15|M3,12 H15|M3,16 H15|M8,8 V20|A:M14,12 H22|A:M19,9 L22,12 L19,15",
        ["ceiling"] = "M3,6 H21 V18 H3 Z|A:M7,9 H17 V15 H7 Z|D:M5,8 H19",
        ["light"] = "M12,4 A5,5 0 1 1 11.99,4|A:M12,1 V23|A:M1,12 H23",
        ["count"] = "M4,4 H20 V20 H4 Z|A:M8,9 H16|A:M8,13 H16|M8,17 H12",
        ["sumlen"] = "M3,17 L9,11 L14,14 L21,6|A:M3,21 H21|A:M3,19 V21|A:M21,19 V21",
        ["sumarea"] = "M4,6 L18,4 L20,18 L6,20 Z|A:M9,12 H15|A:M12,9 V15",
        ["numbering"] = "M12,4 A8,8 0 1 1 11.99,4|A:M10,9 L12,7 V17|A:M10,17 H14",
        ["bylayer"] = "M12,3 L21,8 L12,13 L3,8 Z|M3,12 L12,17 L21,12|A:M8,8 H16",
        ["glay"] = "M12,3 L21,8 L12,13 L3,8 Z|M3,16 L12,21 L21,16|A:M12,13 V21|A:M9,18 L12,21 L15,18",
        ["note"] = "M10,8 H21|M10,12 H18|A:M3,20 L9,10|A:M3,20 L4,16|A:M3,20 L7,19",
        ["axishead"] = "M12,3 A6,6 0 1 1 11.99,3|M12,15 V22|A:M10,7 L12,6 V12",
        ["batchhatch"] = "M3,3 H11 V11 H3 Z|M13,13 H21 V21 H13 Z|A:M3,11 L11,3|A:M13,21 L21,13|A:M13,17 L17,13",
        ["wallaxis"] = "D:M8,2 V22|D:M2,8 H22|A:M6,6 H10 V22 H6 Z|A:M6,6 H22 V10 H6 Z",
        ["colaxis"] = "D:M8,2 V22|D:M16,2 V22|D:M2,8 H22|D:M2,16 H22|F:M6,6 H10 V10 H6 Z|F:M14,6 H18 V10 H14 Z|F:M6,14 H10 V18 H6 Z|F:M14,14 H18 V18 H14 Z",
        ["dimaxis"] = "D:M6,2 V14|D:M18,2 V14|A:M4,18 H20|A:M6,16 V20|A:M18,16 V20|M10,10 H14",
        ["doorbind"] = "M3,8 H21 V16 H3 Z|A:M10,8 V16|A:M10,16 A6,6 0 0 1 16,10|A:M16,8 V16",
        ["doorshift"] = "M3,8 H21 V16 H3 Z|A:M8,12 H16|A:M13,9 L16,12 L13,15",
        ["doorupd"] = "M3,8 H21 V16 H3 Z|A:M12,4 A8,8 0 1 1 4.5,9|A:M12,1 L12,4 L15,5",
        ["doorcode"] = "M4,4 H14 L20,10 V20 H4 Z|A:M8,10 H13|A:M8,14 H16",
        ["doorlabel"] = "M3,12 H21|M8,12 V20|A:M6,4 H18 V9 H6 Z",
        ["walldel"] = "M3,8 H21 V14 H3 Z|A:M8,4 L16,18|A:M16,4 L8,18",
        ["schep"] = "M3,5 H10 V12 H3 Z|M14,12 H21 V19 H14 Z|A:M10,8 C14,8 17,9 17,12|A:M15,10 L17,12 L19,10",
        ["hatchupd"] = "M4,4 H20 V20 H4 Z|M4,12 L12,4|M12,20 L20,12|A:M16,6 A4,4 0 1 1 12,10",
        ["netupd"] = "M3,6 H21|M3,12 H21|D:M3,18 H21|A:M17,3 V21",
        ["symbol"] = "M5,16 L9,10 L13,16 Z|A:M3,16 H21|M14,9 H20",
        ["dimedit"] = "M4,10 H20|M4,6 V14|M20,6 V14|A:M10,16 L18,8 L20,10 L12,18 H10 Z",
        ["textedit"] = "M4,18 L9,5 L14,18|M6,13 H12|A:M14,20 L20,14 L22,16 L16,22 H14 Z",
        ["section"] = "M5,21 V9 L12,4 L19,9 V21|M5,14 H19|F:M7,15 H17 V16 H7 Z|A:M2,12 H4|A:M20,12 H22",
        ["tanksep"] = "M3,7 H21 V20 H3 Z|M9,7 V20|M15,7 V20|A:M5,15 H7|A:M11,13 H13|A:M17,11 H19|D:M3,10 H21",
        ["drainpit"] = "M4,4 H20 V20 H4 Z|M7,7 H17 V17 H7 Z|A:M1,12 H7|A:M17,12 H23|D:M12,4 V20",
        ["stormpit"] = "M4,4 H20 V20 H4 Z|M8,8 H16 V16 H8 Z|M10.7,8 V16|M13.3,8 V16|A:M1,13 H4|A:M20,13 H23",
        ["channel"] =
            "M3,6 V21 H21 V6 H17 V17 H7 V6 Z" +
            "|AF:M6,3 H18 V6 H6 Z",
        ["pipesaddle"] =
            "M3,14 H6.5 A6,6 0 0 0 17.5,14 H21 V21 H3 Z" +
            "|A:M18,10 A6,6 0 1 1 6,10 A6,6 0 1 1 18,10 Z",
        ["trenchpipe"] = "M2,5 L7,20 H17 L22,5|D:M1,5 H23|A:M15,16 A3,3 0 1 1 9,16 A3,3 0 1 1 15,16 Z",
        ["trenchpit"] = "M2,5 L7,20 H17 L22,5|D:M1,5 H23|A:M9,9 H15 V20 H9 Z",
        ["tankwater"] =
            "M3,6 H21 V20 H3 Z" +
            "|A:M3,11 C6,9 9,13 12,11 C15,9 18,13 21,11" +
            "|M10,3 H14 V6",
        ["wcdetail"] =
            "M3,3 H21 V21 H3 Z" +
            "|A:M6,6 H11 V10 H6 Z" +
            "|A:M15,5 A3,3 0 1 1 15,11 A3,3 0 1 1 15,5" +
            "|M6,17 L10,14" +
            "|A:M14,17 A1,1 0 1 1 16,17 A1,1 0 1 1 14,17"
            ,

        ["mbtd"] =
            "M3,3 H21 V21 H3 Z" +
            "|M3,12 H12|M12,3 V21|M12,16 H21" +
            "|A:M14,5 H19 V10 H14 Z" +
            "|A:M5,14 H10 V19 H5 Z",
        ["lot"] = "D:M3,6 L21,3 L20,21 L4,19 Z|A:M4,19 L20,21|A:M10,14 H14 V18 H10 Z",
        ["mbtdve"] =
            "M3,20 V5 H14 V20 Z" +
            "|M3,12 H14|M8,5 V12" +
            "|A:M14,18 L20,10 L22,12 L16,20 Z" +
            "|A:M14,18 L13,21 L16,20",
        ["mbtdcut"] =
            "M4,20 V6 H20 V20 Z" +
            "|M4,13 H20" +
            "|D:M12,2 V22" +
            "|A:M9,3 H12|A:M12,21 H15"
            ,

        ["btpn"] =
            "M4,6 H20 V19 H4 Z" +
            "|M4,11 H20" +
            "|A:M6,7.5 H11 V10 H6 Z" +
            "|A:M13,7.5 H18 V10 H13 Z",
        ["btwc"] =
            "M7,3 H17 V7 H7 Z" +
            "|M8,7 V10 A4,4 0 0 0 16,10 V7" +
            "|A:M10,14 L9,20 H15 L14,14"
            ,
        ["btbep"] =
            "M3,4 H21 V20 H3 Z" +
            "|A:M6,9 A2.5,2.5 0 1 1 11,9 A2.5,2.5 0 1 1 6,9" +
            "|A:M13,9 A2.5,2.5 0 1 1 18,9 A2.5,2.5 0 1 1 13,9" +
            "|M3,14 H21",
        ["btkhach"] =
            "M3,11 H21 V18 H3 Z" +
            "|M5,11 V7 H19 V11" +
            "|A:M7,13 H17 V16 H7 Z",
        ["btan"] =
            "M7,7 H17 V17 H7 Z" +
            "|A:M9,3 H15 V5 H9 Z|A:M9,19 H15 V21 H9 Z" +
            "|A:M3,9 H5 V15 H3 Z|A:M19,9 H21 V15 H19 Z"
            ,
        ["facade"] =
            "M4,21 V7 H20 V21|M2,21 H22" +
            "|A:M7,10 H11 V14 H7 Z" +
            "|A:M13,10 H17 V14 H13 Z" +
            "|A:M10,17 H14 V21 H10 Z" +
            "|M4,7 L12,3 L20,7"
            ,

        ["sectionupd"] =
            "M5,21 V9 L12,4 L19,9 V21|M5,14 H19" +
            "|A:M15,16 A4,4 0 1 1 11,20" +
            "|A:M15,14 V17 H12"
            ,
        ["detail"] =
            "M3,3 H11 V11 H3 Z" +
            "|A:M9,9 L14,14" +
            "|A:M13,13 H21 V21 H13 Z" +
            "|M6,6 H8"
            ,
        ["detailupd"] =
            "M3,3 H11 V11 H3 Z" +
            "|M13,13 H21 V21 H13 Z" +
            "|A:M15,7 A5,5 0 0 1 17,13" +
            "|A:M15,11 L17,13 L19,11"
            ,

        ["dimdetail"] =
            "M4,4 H20 V20 H4 Z" +
            "|A:M6,15 H18" +
            "|A:M6,13 V17" +
            "|A:M18,13 V17"
            ,
        ["dimplan"] =
            "M6,4 H18 V14 H6 Z" +
            "|A:M4,18 H20" +
            "|A:M6,16 V20" +
            "|A:M12,16 V20" +
            "|A:M18,16 V20"
            ,
        ["skirt"] =
            "M4,4 V20 H20" +
            "|A:M4,16 H20" +
            "|A:M8,16 V20" +
            "|A:M12,16 V20" +
            "|A:M16,16 V20"
            ,
        ["chuan"] =
            "M4,4 H14 V20 H4 Z" +
            "|M7,8 H11" +
            "|M7,11 H11" +
            "|M7,14 H11" +
            "|A:M15,14 L18,17 L22,10"
            ,

        ["axisone"] =
            "D:M12,9 V22" +
            "|A:M15,5.5 A3,3 0 1 1 9,5.5 A3,3 0 1 1 15,5.5"
            ,
        ["axisfix"] =
            "D:M12,10 V22" +
            "|M16,6 A4,4 0 1 1 8,6 A4,4 0 1 1 16,6" +
            "|A:M14.5,6 A2.5,2.5 0 1 1 9.5,6 A2.5,2.5 0 1 1 14.5,6" +
            "|A:M4,6 H8|A:M16,6 H20"
            ,
        ["kcsample"] =
            "D:M4,8 H20|D:M4,16 H20" +
            "|A:M5,6 H9 V10 H5 Z|A:M15,6 H19 V10 H15 Z" +
            "|A:M5,14 H9 V18 H5 Z|A:M15,14 H19 V18 H15 Z"
            ,
        ["spline"] =
            "M3,18 C7,3 11,3 13,12 C15,21 19,21 21,6" +
            "|A:M3,18 m-1,0 h2|A:M21,6 m-1,0 h2"
            ,
        ["xline"] =
            "M2,20 L22,4" +
            "|A:M10,13.6 A2,2 0 1 1 14,10.4 A2,2 0 1 1 10,13.6"
            ,
        ["ray"] =
            "M5,19 L22,4" +
            "|AF:M3,19 A2,2 0 1 1 7,19 A2,2 0 1 1 3,19"
            ,
        // Revision cloud: a scalloped cloud outline.
        ["revcloud"] =
            "M5,17 A3,3 0 0 1 5,11 A4,4 0 0 1 12,7 A4,4 0 0 1 19,10 A3.5,3.5 0 0 1 19,17 Z"
            ,
        ["wipeout"] =
            "D:M5,6 H19 V18 H5 Z" +
            "|A:M2,12 H5|A:M19,12 H22"
            ,
        ["leader"] =
            "M4,20 L11,11 H20" +
            "|AF:M4,20 L5,15.5 L8.5,18 Z" +
            "|A:M12,7 H20"
            ,
        ["mleader"] =
            "M4,20 L10,12 H13" +
            "|AF:M4,20 L5,15.5 L8.5,18 Z" +
            "|A:M14,8 H21|A:M14,11 H21|A:M14,14 H19"
            ,

        ["draworder"] =
            "M4,4 H14 V14 H4 Z|AF:M10,10 H20 V20 H10 Z"
            ,
        ["texttofront"] =
            "M5,5 H19|M12,5 V19" +
            "|AF:M15,15 H21 V21 H15 Z"
            ,
        ["hatchtoback"] =
            "M4,4 H20 V20 H4 Z|A:M4,12 L12,4|A:M4,20 L20,4|A:M12,20 L20,12"
            ,
        ["kcgrid"] =
            "D:M7,7 V21|D:M17,7 V21|D:M6,10 H21|D:M6,17 H21|A:M9,4 A2,2 0 1 1 5,4 A2,2 0 1 1 9,4|A:M19,4 A2,2 0 1 1 15,4 A2,2 0 1 1 19,4"
            ,
        ["new"] = "M5,3 H14 L19,8 V21 H5 Z|M14,3 V8 H19|A:M12,11 V18|A:M8.5,14.5 H15.5",
        // Save As: a document with a pencil.
        ["saveas"] = "M4,3 H15 L19,7 V12" +
                     "|M4,3 V21 H11" +
                     "|M8,3 V8 H14 V3" +
                     "|A:M13,21 L14,17 L20,11 L22,13 L16,19 Z",
        ["polygon"] = "M12,3 L20,7.5 V16.5 L12,21 L4,16.5 V7.5 Z|AF:M11,11 H13 V13 H11 Z",
        ["ellipse"] = "M21,12 A9,5.5 0 1 1 3,12 A9,5.5 0 1 1 21,12|A:M3,12 H21",
        ["donut"] = "AF:M20,12 A8,8 0 1 1 4,12 A8,8 0 1 1 20,12 Z M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12 Z",
        ["point"] = "A:M12,4 V9|A:M12,15 V20|A:M4,12 H9|A:M15,12 H20|M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12",
        ["ptype"] = "M3,3 L9,9|M9,3 L3,9|M18,6 A3,3 0 1 1 17.99,6|M6,15 V21|M3,18 H9|A:M15,15 H21 V21 H15 Z",
        ["divide"] = "M3,12 H21|AF:M6.5,10.5 H9.5 V13.5 H6.5 Z|AF:M10.5,10.5 H13.5 V13.5 H10.5 Z|AF:M14.5,10.5 H17.5 V13.5 H14.5 Z",
        ["measure"] = "M3,17 H21|M3,13 V17|M7.5,15 V17|M12,13 V17|M16.5,15 V17|M21,13 V17|A:M3,8 H13|A:M10.5,5.5 L13,8 L10.5,10.5",
        ["mtext"] = "M4,4 H18|M11,4 V13|A:M4,16 H20|A:M4,20 H15",
        ["block"] = "D:M3,3 H21 V21 H3 Z|M6,17 L10,8 L14,17 Z|A:M14,7 H19 V12 H14 Z",
        ["insert"] = "M9,3 H21 V15 H9 Z|A:M3,21 L13,11|A:M8,11 H13 V16",
        ["bedit"] = "D:M3,3 H21 V21 H3 Z|M6,17 L10,8 L14,17 Z|A:M13,18 L19,12 L21,14 L15,20 L13,20 Z",
        ["dimstyle"] = "M3,17 H21|M3,13 V20|M21,13 V20|A:M8,10 H16|A:M8,6 H13|M17,4 L20,7 L17,10",
        ["dimtxt"] = "M3,20 H21|M3,17 V22|M21,17 V22|A:M5,15 L9,4 L13,15|A:M6.5,11 H11.5|M18,4 V15|M16,6 L18,4 L20,6|M16,13 L18,15 L20,13",
        ["textstyle"] = "M4,20 L9,5 L14,20|M6,15 H12|A:M15,9 H21|A:M15,13 H21|A:M15,17 H21",
        ["linetype"] = "M3,6 H21|D:M3,12 H21|A:M3,18 H7|A:M9,18 H10|A:M12,18 H16|A:M18,18 H19",
        ["units"] = "M3,16 H21|M3,13 V19|M7,14 V18|M11,13 V19|M15,14 V18|M19,13 V19|A:M6,9 L9,5 L12,9|A:M14,5 H20",
        ["color"] = "M12,3 A9,9 0 1 1 11.99,3|AF:M12,3 A9,9 0 0 1 21,12 L12,12 Z|F:M12,12 L3,12 A9,9 0 0 1 12,3 Z",
        ["celweight"] = "M3,6 H21|M3,11 H21|A:M3,17 H21|A:M3,18 H21|A:M3,19 H21",
        ["celtscale"] = "D:M3,8 H21|A:M3,15 H11|A:M15,15 H21|M17,18 L21,15 L17,12",
        ["overkill"] = "M3,8 H21|M3,10 H21|A:M14,14 L20,20|A:M20,14 L14,20",
        ["laymrg"] = "M4,6 H12 L14,8 H20|M4,12 H20|A:M8,17 L12,21 L16,17|A:M12,13 V21",
        ["laydel"] = "M4,7 L12,3 L20,7 L12,11 Z|M4,12 L12,16 L20,12|A:M15,15 L21,21|A:M21,15 L15,21",
        ["copytolayer"] = "M4,7 L12,3 L20,7 L12,11 Z|M4,12 L12,16 L20,12|A:M4,17 L12,21 L20,17",
        ["setbylayer"] = "M4,7 L12,3 L20,7 L12,11 Z|A:M4,13 L12,17 L20,13|A:M4,17 L12,21 L20,17",
        ["chprop"] = "M4,4 H14 V14 H4 Z|A:M8,8 H18 V18 H8 Z|A:M11,11 L15,15",
        ["boundary"] = "D:M3,3 H21 V21 H3 Z|A:M6,6 H18 V18 H6 Z|M10,12 H14|M12,10 V14",
        ["txt2mtxt"] = "M4,5 H11|M4,9 H11|M4,13 H11|A:M13,9 L16,12 L13,15|A:M17,5 H21 V19 H17",
        ["justifytext"] = "M4,5 H20|M4,9 H14|M4,13 H20|M4,17 H14|A:M18,15 L21,18 L18,21",
        ["pasteblock"] = "M6,4 H18 V21 H6 Z|M9,2 H15 V6 H9 Z|A:M9,10 H15 V16 H9 Z",
        ["dimtedit"] = "M3,17 H21|M3,13 V20|M21,13 V20|A:M9,7 H15|A:M12,4 V10|A:M10,5 L12,3 L14,5",
        ["qdim"] = "M3,17 H21|M3,13 V20|M9,13 V20|M15,13 V20|M21,13 V20|A:M5,9 L8,6 L11,9 L14,6 L17,9",
        ["dimspace"] = "M3,6 H21|M3,12 H21|M3,18 H21|A:M19,7 V11|A:M19,13 V17",
        ["dimcenter"] = "M12,4 A8,8 0 1 1 11.99,4|A:M9,12 H15|A:M12,9 V15|A:M3,12 H6|A:M18,12 H21",
        ["vplayer"] = "M3,4 H21 V20 H3 Z|M6,7 H18 V17 H6 Z|A:M9,10 L12,8 L15,10 L12,12 Z|A:M9,14 L12,16 L15,14",
        ["chspace"] = "M3,4 H21 V20 H3 Z|M6,7 H12 V17 H6 Z|A:M14,12 H19|A:M16,9 L19,12 L16,15",
        ["laylck"] = "M4,7 L12,3 L20,7 L12,11 Z|M4,12 L12,16|A:M14,15 H21 V21 H14 Z|A:M15.5,15 V13 A2,2 0 0 1 19.5,13 V15",
        ["layulk"] = "M4,7 L12,3 L20,7 L12,11 Z|M4,12 L12,16|A:M14,15 H21 V21 H14 Z|A:M15.5,15 V12 A2,2 0 0 1 19.5,11",
        ["layerstate"] = "M4,7 L12,3 L20,7 L12,11 Z|M4,12 L12,16 L20,12|A:M14,17 H21|A:M14,20 H21|A:M17,14 V17",
        ["xattach"] = "M3,3 H13 L17,7 V21 H3 Z|D:M7,11 H13 V17 H7 Z|A:M15,15 L21,9|A:M17,9 H21 V13",
        ["xref"] = "M3,4 H21 V20 H3 Z|M3,9 H21|M8,9 V20|A:M11,13 H18|A:M11,16 H16",
        ["xbind"] = "M3,4 H14 V15 H3 Z|M3,8 H14|M7,8 V15|A:M16,12 H21|A:M18.5,9.5 L21,12 L18.5,14.5|A:M12,18 H21 V21 H12 Z",
        ["imageattach"] = "M3,5 H21 V19 H3 Z|A:M5,17 L10,11 L13,14 L16,10 L19,17 Z|M15,8 A1.5,1.5 0 1 1 15,8.01",
        ["bclose"] = "D:M3,3 H21 V21 H3 Z|M6,17 L10,8 L14,17 Z|A:M14,6 L20,12|A:M20,6 L14,12",
        ["align"] = "M3,20 L11,8|A:M13,18 H21|A:M13,6 A9,9 0 0 1 20,12|A:M17.5,11.5 L20,12 L20.5,9.5",
        ["alignlock"] = "D:M4,3 V21|M8,6 H14 V18 H8 Z|A:M15,13 H21 V20 H15 Z|A:M16.5,13 V11 A1.5,1.5 0 0 1 19.5,11 V13|A:M8,12 H5",
        ["dimlock"] = "M3,6 V14|M13,6 V14|M3,10 H13|M2,11 L4,9|M12,11 L14,9|A:M15,15 H21 V21 H15 Z|A:M16.5,15 V13 A1.5,1.5 0 0 1 19.5,13 V15",
        ["alignunlock"] = "D:M4,3 V21|M8,6 H14 V18 H8 Z|A:M15,13 H21 V20 H15 Z|A:M16.5,13 V10.5 A1.5,1.5 0 0 1 19.5,10",
        ["teamcentral"] = "M6,4 H18 V9 H6 Z|M6,9 H18 V14 H6 Z|A:M12,14 V17|A:M5,17 H19|A:M5,17 V20|A:M19,17 V20|F:M9,6 H10 V7 H9 Z|F:M9,11 H10 V12 H9 Z",
        ["teamlocal"] = "M4,3 H11 V9 H4 Z|M13,13 H20 V21 H13 Z|A:M7,9 V17 H13|A:M10,14 L13,17 L10,20",
        ["teamsync"] = "M5,4 H13 V10 H5 Z|A:M19,12 A7,7 0 0 1 7,17|A:M7,13 V17 H11|M5,12 A7,7 0 0 1 17,7|M17,11 V7 H13|M13,15 H20 V21 H13 Z",
        ["teaminfo"] = "M8,8 A3,3 0 1 0 8,2 A3,3 0 1 0 8,8|M2,15 A6,6 0 0 1 14,15|A:M16,10 A3,3 0 1 0 16,4 A3,3 0 1 0 16,10|A:M12,17 A6,6 0 0 1 22,17|M5,21 H19",
        ["workset"] = "M4,4 H20 V8 H4 Z|M4,10 H20 V14 H4 Z|AF:M4,16 H20 V20 H4 Z",
        ["editreq"] = "M3,4 H13 V14 H3 Z|A:M21,11 H15|A:M18,8 L15,11 L18,14|A:M15,18 H21",
        ["editreqs"] = "M3,13 L6,6 H18 L21,13 V20 H3 Z|M3,13 H8 L10,15 H14 L16,13 H21|A:M12,2 V10|A:M9,7 L12,10 L15,7",
        ["teamrestore"] = "M12,5 A7,7 0 1 1 5.5,9.5|A:M5,4 V9.5 H10.5|A:M12,8 V12 L15,14",
        ["phase"] = "D:M3,5 H11 V12 H3 Z|M13,10 H21 V17 H13 Z|A:M3,20 H20|A:M17,17.5 L20,20 L17,22.5",
        ["demolish"] = "D:M3,6 H21 V18 H3 Z|A:M7,8 L17,16|A:M17,8 L7,16",
        ["designopt"] = "M12,21 V14|M12,14 L6,9|M12,14 L18,9|M3,3 H9 V9 H3 Z|AF:M15,3 H21 V9 H15 Z",
        ["modelgroup"] = "D:M2,3 H22 V21 H2 Z|M5,6 H11 V12 H5 Z|AF:M13,12 H19 V18 H13 Z",
        ["copymonitor"] = "M3,6 H10|M3,11 H10|M3,16 H10|M6.5,3 V19|A:M14,6 H21|A:M14,11 H21|A:M14,16 H21|A:M17.5,3 V19|M10,21 H14",
        ["coordreview"] = "M4,5 H7 V8 H4 Z|M10,6.5 H20|M4,11 H7 V14 H4 Z|M10,12.5 H20|A:M4,18 L6,20 L9,16|M12,18.5 H20",
        ["stackwall"] = "M4,4 H14 V11 H4 Z|AF:M3,11 H19 V20 H3 Z|M7,11 V20|M11,11 V20|M15,11 V20",
        ["floorsketch"] = "M3,16 L9,8 L21,10 L15,19 Z|A:M6,15 L17,11|A:M14.5,10 L17,11 L15.5,13.2",
        ["shaft"] = "M5,3 H19 V21 H5 Z|D:M8,6 H16 V18 H8 Z|A:M8,6 L16,18|A:M16,6 L8,18",
        ["refplane"] = "D:M4,20 L20,4|A:M3,21 L5,19|A:M19,5 L21,3|M9,9 H13",
        ["plancut"] = "M3,6 H21 V20 H3 Z|F:M3,6 H21 V8 H3 Z|M8,8 V20|M3,13 H14|A:M2,3 H22",
        ["vgover"] = "M3,5 H10|M3,10 H10|M3,15 H10|M3,20 H10|AF:M14,4 H21 V7 H14 Z|M14,9 H21 V12 H14 Z|AF:M14,14 H21 V17 H14 Z",
        ["viewtemplate"] = "M4,3 H16 L20,7 V21 H4 Z|M16,3 V7 H20|A:M7,11 H17|A:M7,15 H17|A:M7,19 H13",
        ["legend"] = "M3,4 H9 V8 H3 Z|M12,6 H21|AF:M3,11 H9 V15 H3 Z|M12,13 H21|M3,18 H9 V22 H3 Z|M12,20 H21",
        ["keynote"] = "M12,6 H21 V12 H12 Z|A:M3,20 L12,12|M14,9 H19",
        ["keynotetable"] = "M3,4 H21 V20 H3 Z|M3,8 H21|M9,4 V20|A:M5,11 H7|A:M5,14 H7|A:M5,17 H7",
        ["tagany"] = "M3,11 L10,4 H20 V14 H10 Z|A:M13,9 H17",
        ["spotelev"] = "A:M6,10 L9,15 L12,10 Z|M12,10 H21|M14,7 H20|M4,18 H20",
        ["ifcimport"] = "M4,3 H14 L18,7 V21 H4 Z|M14,3 V7 H18|A:M7,12 H15|A:M12,9 L15,12 L12,15|M7,17 H15",
        ["energy"] = "M4,20 V9 L12,3 L20,9 V20 Z|AF:M13,8 L9,14 H12 L11,19 L15,12 H12 Z",
        ["walk_play"] = "M3,5 H21 V17 H3 Z|AF:M8.5,7.5 L16.5,11 L8.5,14.5 Z|A:M4,21 Q8,18 12,20 T20,19",
        ["walk"] = "M3,5 H21 V17 H3 Z|M10,8 L15,11 L10,14 Z|A:M4,21 Q8,18 12,20 T20,19|AF:M19,18.5 L21,19 L19,20.5 Z",
        ["airterm"] = "M5,5 H19 V19 H5 Z|M5,5 L19,19|M19,5 L5,19|A:M9,9 H15 V15 H9 Z",
        ["ductcalc"] = "M2,7 H14 V12 H2 Z|M14,9 H22|M18,9 V17 H22|A:M3,16 L7,20|A:M3,20 L7,16|A:M9,18 H13",
        ["duct"] = "M2,9 H15 V15 H2 Z|M15,9 L19,5 H22 V11 L19,11 L15,15|A:M5,12 H12|A:M10,10.5 L12,12 L10,13.5",
        ["pipeslope"] =
            "M3,8 L21,14|M3,11 L21,17" +
            "|A:M6,4 V20|A:M18,4 V20" +
            "|A:M4.5,6 L6,4 L7.5,6",
        ["teamdetach"] = "M3,4 H11 V11 H3 Z|M13,13 H21 V20 H13 Z|A:M10,14 L14,10|A:M6,18 L18,6",
        ["linkdwg"] = "M3,4 H13 L16,7 V20 H3 Z|M13,4 V7 H16|A:M10,14 H21|A:M18,11 L21,14 L18,17|A:M6,11 H11|A:M6,17 H11",
        ["dn3d"] = "M3,8 L12,3 L21,8 V17 L12,22 L3,17 Z|M3,8 L12,13 L21,8|M12,13 V22|A:M6,11 V19|A:M9,12.5 V20.5",
        ["clash"] = "M2,10 H22|M2,14 H22|A:M12,3 V21|A:M10,3 H14|A:M10,21 H14|AF:M9.5,12 A2.5,2.5 0 1 1 14.5,12 A2.5,2.5 0 1 1 9.5,12 Z",
        ["eqdim"] = "M3,5 V13|M12,5 V13|M21,5 V13|M3,9 H21|A:M5,17 H10|A:M5,20 H10|A:M14,17 H19|A:M14,20 H19",
        ["alignz"] = "D:M2,5 H22|M4,5 H10 V20 H4 Z|A:M14,8 H20 V19 H14 Z|A:M17,7 V2|A:M15,4 L17,2 L19,4",
        ["pin"] = "M8,3 H16|M10,3 V9 L6,14 H18 L14,9 V3|A:M12,14 V22",
        ["unpin"] = "M8,3 H16|M10,3 V9 L6,14 H18 L14,9 V3|M12,14 V22|A:M4,21 L20,5",
        ["break"] = "M3,12 H9|M15,12 H21|A:M9,8 V16|A:M15,8 V16",
        ["breakpt"] = "M3,12 H21|A:M12,6 V18|AF:M10.5,10.5 H13.5 V13.5 H10.5 Z",
        ["joinln"] = "M3,17 L10,10|M14,10 L21,17|A:M10,10 H14|AF:M9,9 H11 V11 H9 Z|AF:M13,9 H15 V11 H13 Z",
        ["chamfer"] = "M4,3 V12|M12,20 H21|A:M4,12 L12,20",
        ["lengthen"] = "M3,9 V15|M3,12 H14|A:M14,12 H21|A:M18,9 L21,12 L18,15",
        ["pedit"] = "M3,18 L8,9 L12,15|A:M13,21 L14,17 L20,11 L22,13 L16,19 Z",
        ["copyclip"] = "M6,8 H16 V21 H6 Z|A:M9,8 V4 H19 V17 H16",
        ["cut"] = "M8,17 A3,3 0 1 1 7.99,17|M16,17 A3,3 0 1 1 15.99,17|A:M9.5,14.5 L17,3|A:M14.5,14.5 L7,3",
        ["paste"] = "M6,5 H18 V21 H6 Z|M9,3 H15 V7 H9 Z|A:M10,11 H18 V21 H10 Z",
        ["copybase"] = "M6,8 H16 V21 H6 Z|A:M9,8 V4 H19 V17 H16|AF:M3,18 H7 V22 H3 Z",
        ["pasteorig"] = "M6,5 H18 V21 H6 Z|M9,3 H15 V7 H9 Z|A:M12,10 V18|A:M8,14 H16",
        ["selsim"] = "M3,3 H10 V10 H3 Z|A:M14,14 H21 V21 H14 Z|M13,3 V12 L15.5,9.8 L17.5,13.5 L19,12.8 L17,9 H20 Z",
        ["dist"] = "M3,15 L15,3 L21,9 L9,21 Z|A:M7,11 L9,13|A:M10,8 L12,10|A:M13,5 L15,7",
        ["area"] = "M4,6 L18,4 L20,18 L6,20 Z|A:M8,9 L16,15|A:M8,13 L12,16|A:M12,8 L16,11",
        ["listinfo"] = "M5,3 H19 V21 H5 Z|AF:M11,6 H13 V8 H11 Z|A:M12,11 V18",
        ["idpt"] = "A:M4,12 H9|A:M15,12 H20|A:M12,4 V9|A:M12,15 V20|F:M10.5,10.5 H13.5 V13.5 H10.5 Z",
        ["laymcur"] = "M12,3 L21,8 L12,13 L3,8 Z|A:M10,14 V22 L12,20 L13.5,23 L15,22.3 L13.6,19.4 L16,19.4 Z",
        ["laymch"] = "M12,3 L21,8 L12,13 L3,8 Z|A:M4,18 H12|A:M9,15 L12,18 L9,21|M14,15 H20 V21 H14 Z",
        ["layiso"] = "D:M12,2 L21,6.5 L12,11 L3,6.5 Z|AF:M12,8 L21,12.5 L12,17 L3,12.5 Z|D:M3,17.5 L12,22 L21,17.5",
        ["layuniso"] = "M12,2 L21,6.5 L12,11 L3,6.5 Z|A:M12,8 L21,12.5 L12,17 L3,12.5 Z|M3,17.5 L12,22 L21,17.5",
        ["layoff"] = "M12,3 L21,8 L12,13 L3,8 Z|M3,12 L12,17 L21,12|A:M4,21 L20,5",
        ["layfrz"] = "M12,3 L21,8 L12,13 L3,8 Z|M3,12 L9,15.5|A:M18,13 V23|A:M13.7,15.5 L22.3,20.5|A:M13.7,20.5 L22.3,15.5",
        ["zoomwin"] = "D:M3,3 H14 V12 H3 Z|M21,15 A5,5 0 1 1 11,15 A5,5 0 1 1 21,15|A:M19.5,18.5 L23,22",
        ["zoomprev"] = Lens + "|A:M10,7 L7,10 L10,13|A:M7,10 H13",
        ["regen"] = "M19,12 A7,7 0 0 1 6,16|A:M5,12 A7,7 0 0 1 18,8|A:M18,3 V8 H13|M6,21 V16 H11",
        ["region"] = "M4,5 H20 V19 H4 Z|AF:M7,8 H17 V16 H7 Z",
        ["union"] = "D:M10,9 H14 V17 H10 Z|AF:M3,6 H14 V9 H21 V20 H10 V17 H3 Z",
        ["subtract"] = "AF:M3,6 H15 V10 H10 V18 H3 Z|D:M10,10 H21 V21 H10 Z",
        ["intersect"] = "D:M3,4 H15 V16 H3 Z|D:M9,9 H21 V21 H9 Z|AF:M9,9 H15 V16 H9 Z",
        ["massprop"] = "M4,4 H20 V20 H4 Z|A:M12,8 V16|A:M8,12 H16",
        ["measuregeom"] = "M3,18 L18,3 L21,6 L6,21 Z|M8,13 L10,15|M11,10 L13,12|M14,7 L16,9",
        ["cal"] = "M5,3 H19 V21 H5 Z|M8,6 H16 V10 H8 Z|A:M8,13 H10|A:M11,13 H13|A:M14,13 H16|A:M8,17 H10|A:M11,17 H13|A:M14,17 H16",
        ["setvar"] = "M4,6 H20|M4,12 H20|M4,18 H20|A:M8,4 V8|A:M15,10 V14|A:M11,16 V20",
        ["status"] = "M4,4 H20 V20 H4 Z|A:M12,7 V9|A:M12,11 V17",
        ["time"] = "M21,12 A9,9 0 1 1 3,12 A9,9 0 1 1 21,12|A:M12,7 V12 L16,14",
        ["dwgprops"] = "M6,3 H15 L19,7 V21 H6 Z|M15,3 V7 H19|A:M9,11 H16|A:M9,14 H16|A:M9,17 H13",
        ["view"] = "M2,12 L7,7 H17 L22,12 L17,17 H7 Z|A:M10,12 H14|A:M12,10 V14",
        ["xclip"] = "M4,4 H14 V14 H4 Z|D:M10,10 H21 V21 H10 Z|AF:M10,10 H14 V14 H10 Z",
        ["vpclip"] = "M3,5 H21 V19 H3 Z|A:M6,16 L9,8 L17,7 L19,15 Z",
        ["hatchbnd"] = "D:M4,6 L20,6 L20,18 L4,18 Z|M7,9 L10,6 M7,13 L14,6 M7,17 L18,6 M11,18 L20,9|A:M2,4 H22 V20 H2 Z",
        ["layerp"] = "M3,14 L12,19 L21,14|M3,10 L12,15 L21,10 L12,5 Z|A:M18,3 A3,3 0 1 0 15,6|AF:M17,1 L20,3 L17,5 Z",
        ["objscale"] = "M3,19 L8,6 L13,19|M5,15 H11|A:M16,7 H21|A:M16,12 H21|A:M16,17 H21",
        ["annoadd"] = "M3,19 L8,6 L13,19|M5,15 H11|A:M18,8 V16|A:M14,12 H22",
        ["annoremove"] = "M3,19 L8,6 L13,19|M5,15 H11|A:M14,12 H22",
        ["annoreset"] = "M3,19 L8,6 L13,19|M5,15 H11|A:M15,9 H21 V15|A:M18,12 L21,15 L22,11",
        ["cannoscale"] = "M3,14 H21|M3,11 V17|M21,11 V17|A:M8,7 L12,3 L16,7|A:M12,3 V10",
        ["scalelist"] = "M5,5 H19|M5,10 H19|M5,15 H14|A:M16,19 L22,13 M16,13 L22,19",
        ["snapang"] = "M3,19 H21|M3,19 L17,5|A:M10,19 A7,7 0 0 0 8.2,14.2|AF:M16,3 H19 V6 H16 Z",
        ["field"] = "M3,6 H21 V18 H3 Z|A:M6,10 H9 M7.5,10 V15|AF:M11,9 H19 V15 H11 Z",
        ["updatefield"] = "M3,6 H15 V18 H3 Z|AF:M6,9 H12 V15 H6 Z|A:M21,9 A4,4 0 1 0 19,15|AF:M19,6 L22,9 L18,10 Z",
        ["fieldtotext"] = "M3,6 H21 V18 H3 Z|D:M11,9 H19 V15 H11 Z|A:M6,10 H9 M7.5,10 V15|A:M12,12 H18",
        ["ucs"] = "M8,20 L21,14|F:M18.5,12.5 L22.5,13.5 L20,16.5 Z|M8,20 L2.5,8|F:M1,9 L2,5 L5,7.5 Z|AF:M6.5,18.5 H9.5 V21.5 H6.5 Z",
        ["ucsworld"] = "M5,19 H19|F:M19,16.5 L23,19 L19,21.5 Z|M5,19 V5|F:M2.5,5 L5,1 L7.5,5 Z|A:M17,9 A4,4 0 1 1 9,9 A4,4 0 1 1 17,9|A:M9,9 H17|A:M13,5 V13",
        ["ucsprev"] = "M5,19 H19|F:M19,16.5 L23,19 L19,21.5 Z|M5,19 V5|F:M2.5,5 L5,1 L7.5,5 Z|A:M18,7 A4,4 0 1 0 14,13|AF:M17,4 L20,7.5 L16,8.5 Z",
        ["ucsobj"] = "M5,19 H19|F:M19,16.5 L23,19 L19,21.5 Z|M5,19 V5|F:M2.5,5 L5,1 L7.5,5 Z|A:M9,15 L20,6|AF:M8,14 H11 V17 H8 Z",
        ["ucsman"] = "M5,19 H19|F:M19,16.5 L23,19 L19,21.5 Z|M5,19 V5|F:M2.5,5 L5,1 L7.5,5 Z|A:M10,6 H20|A:M10,10 H20|A:M10,14 H17",
        ["ucsicon"] = "M5,19 H19|F:M19,16.5 L23,19 L19,21.5 Z|M5,19 V5|F:M2.5,5 L5,1 L7.5,5 Z|AF:M3.5,17.5 H6.5 V20.5 H3.5 Z|A:M11,8 L17,14 M17,8 L11,14",
        ["orbit"] = "M21,12 A9,4 0 1 1 3,12 A9,4 0 1 1 21,12|A:M12,3 A4,9 0 0 1 12,21|AF:M10,19 L12,22.5 L14,19 Z",
        ["tempdim"] = "M3,6 V18|M21,6 V18|M8,9 H16 V15 H8 Z|A:M3,4 H8|A:M16,4 H21|A:M2,2.5 L4,5.5|A:M7,2.5 L9,5.5|A:M15,2.5 L17,5.5|A:M20,2.5 L22,5.5",
        ["railing"] = "M2,20 H22|A:M2,7 H22|M3,7 V20|M21,7 V20|M7,9 V20|M10,9 V20|M14,9 V20|M17,9 V20|M3,17 H21",
        ["curtain"] = "M3,3 H21 V21 H3 Z|M9,3 V21|M15,3 V21|M3,9 H21|M3,15 H21|A:M5,5 L8,8|A:M11,11 L14,14|A:M17,17 L20,20",
        ["railing_edit"] = "M2,20 H14|A:M2,8 H14|M3,8 V20|M7,10 V20|M11,10 V20|AF:M15,18 L20,13 L22,15 L17,20 L15,20 Z|A:M19,14 L21,16",
        ["curtain_edit"] = "M3,3 H15 V21 H3 Z|M9,3 V21|M3,11 H15|AF:M5,13 H8 V21 H5 Z|AF:M15,18 L20,13 L22,15 L17,20 L15,20 Z",
        ["ramp"] = "M2,19 H22|M2,19 L22,9 V19|A:M7,13 L16,8.5|A:M13.5,8 L16,8.5 L14.8,10.8",
        ["wallopening"] = "M2,4 H22 V20 H2 Z|A:M8,8 H16 V20 H8 Z|M2,12 H8|M16,12 H22|M5,4 V12|M19,4 V12|M12,4 V8",
        ["live3d"] = "M2,5 H10 V19 H2 Z|M4,8 H8|M4,12 H6|M12,4 V20|A:M17,6 L22,8.5 L22,15.5 L17,18 L13,15.5 L13,8.5 Z|A:M17,11 L22,8.5|A:M17,11 L13,8.5|A:M17,11 V18",
        ["sectionbox"] = "M5,8 L13,4 L21,8 L21,17 L13,21 L5,17 Z|M13,12 L21,8|M13,12 L5,8|M13,12 V21|AF:M10,14 A1.6,1.6 0 1 1 9.99,14|AF:M17,10 A1.6,1.6 0 1 1 16.99,10",
        ["browser"] = "M3,4 H9|M6,4 V20|M6,9 H11|M6,14 H11|M6,19 H11|A:M13,8 H21 V10 H13 Z|A:M13,13 H21 V15 H13 Z|A:M13,18 H21 V20 H13 Z",
        ["view3d"] = "M12,3 L20,7.5 L20,16.5 L12,21 L4,16.5 L4,7.5 Z|M12,12 L20,7.5|M12,12 L4,7.5|M12,12 V21|AF:M12,3 L20,7.5 L12,12 L4,7.5 Z",
        ["vpoint"] = "M12,14 L4,19|M12,14 L20,19|M12,14 V5|A:M21,3 L15,9|AF:M13.5,10.5 L14,6.5 L17.5,10 Z",
        ["vstyle"] = Circ + "|AF:M12,4 A8,8 0 0 1 12,20 A4,8 0 0 0 12,4 Z",
        ["swiso"] = "M12,3 L20,7.5 L20,16.5 L12,21 L4,16.5 L4,7.5 Z|M12,12 L20,7.5|M12,12 L4,7.5|M12,12 V21|AF:M1,19 H4.5 V22.5 H1 Z",
        ["seiso"] = "M12,3 L20,7.5 L20,16.5 L12,21 L4,16.5 L4,7.5 Z|M12,12 L20,7.5|M12,12 L4,7.5|M12,12 V21|AF:M19.5,19 H23 V22.5 H19.5 Z",
        ["neiso"] = "M12,3 L20,7.5 L20,16.5 L12,21 L4,16.5 L4,7.5 Z|M12,12 L20,7.5|M12,12 L4,7.5|M12,12 V21|AF:M19.5,1.5 H23 V5 H19.5 Z",
        ["nwiso"] = "M12,3 L20,7.5 L20,16.5 L12,21 L4,16.5 L4,7.5 Z|M12,12 L20,7.5|M12,12 L4,7.5|M12,12 V21|AF:M1,1.5 H4.5 V5 H1 Z",
        ["box"] = "AF:M4,9 H15 V20 H4 Z|M4,9 H15 V20 H4 Z|M4,9 L9,4 H20 L15,9|M20,4 V15 L15,20",
        ["wedge"] = "AF:M3,20 H15 L3,8 Z|M3,20 H15 L3,8 Z|M3,8 L8,3 L20,15 L15,20",
        ["cylinder"] = "AF:M5,6 A7,2.5 0 0 1 19,6 A7,2.5 0 0 1 5,6 Z|M5,6 A7,2.5 0 0 1 19,6 A7,2.5 0 0 1 5,6 Z|M5,6 V18 A7,2.5 0 0 0 19,18 V6",
        ["cone"] = "AF:M12,3 L4,18 A8,2.5 0 0 0 20,18 Z|M12,3 L4,18 A8,2.5 0 0 0 20,18 Z|D:M4,18 A8,2.5 0 0 1 20,18",
        ["sphere"] = Circ + "|A:M4,12 A8,3 0 0 0 20,12|D:M4,12 A8,3 0 0 1 20,12|A:M12,4 A3,8 0 0 0 12,20",
        ["torus"] = "M22,12 A10,5 0 1 1 2,12 A10,5 0 1 1 22,12|A:M8,12.5 A4,1.6 0 0 0 16,12.5|A:M7,11.5 A5,2 0 0 1 17,11.5",
        ["pyramid"] = "AF:M12,3 L3,17 L13,21 Z|M12,3 L3,17 L13,21 L21,15 Z|M12,3 L13,21|D:M3,17 L11,13 L21,15|D:M12,3 L11,13",
        ["revolve"] = "M12,2 V22|A:M12,6 H17 V18 H12|D:M12,6 H7 V18 H12|A:M4,12 A8,3 0 0 0 20,12",
        ["sweep"] = "M3,20 C8,20 8,6 20,6|AF:M2,17 H6 V22 H2 Z|A:M18,3 H22 V9 H18 Z",
        ["loft"] = "M4,20 H20 L16,8 H8 Z|A:M8,8 L12,3 L16,8|M4,20 L8,8 M20,20 L16,8",
        ["3dmove"] = "M4,9 H14 V19 H4 Z|M4,9 L8,5 H18 L14,9|M18,5 V15 L14,19|A:M18,3 V0|A:M18,0 L16,2|A:M18,0 L20,2",
        ["3drotate"] = "M6,10 H14 V18 H6 Z|M6,10 L9,7 H17 L14,10|M17,7 V15 L14,18|A:M3,20 A10,4 0 0 0 21,17|A:M21,17 L18,16|A:M21,17 L20,20",
        ["mirror3d"] = "M2,10 H8 V18 H2 Z|M2,10 L5,7 H11 L8,10|A:M16,10 H22 V18 H16 Z|A:M16,10 L19,7 H22|D:M12,2 V22",
        ["slice"] = "M3,8 H15 L21,4 H9 Z|M3,8 V20 H15 V8|M15,20 L21,16 V4|AF:M1,14 H17 L23,10 H7 Z",
        ["interfere"] = "M2,8 H14 V20 H2 Z|M10,4 H22 V16 H10 Z|AF:M10,8 H14 V16 H10 Z",
        ["presspull"] = "D:M3,20 H15 L21,15 H9 Z|M3,13 H15 L21,8 H9 Z|M3,13 V20|M15,13 V20|M21,8 V15|AF:M12,2 L15,6 H13 V10 H11 V6 H9 Z",
        ["extrude"] = "D:M3,21 H13 L19,17 H9 Z|M3,13 H13 L19,9 H9 Z|M3,13 V21|M13,13 V21|M19,9 V17|A:M11,10 V3|AF:M8.5,5 L11,1 L13.5,5 Z",
        ["mh3d"] = "M3,12 L12,4 L21,12|M5.5,10 V21 H18.5 V10|AF:M10,21 V15 H14 V21 Z|A:M8,13 H10 V15 H8 Z|A:M14,13 H16 V15 H14 Z",
        ["vstyle"] = "M4,8 L12,4 L20,8 L20,16 L12,20 L4,16 Z|M12,12 L20,8|M12,12 L4,8|M12,12 V20|AF:M12,12 L20,8 L20,16 L12,20 Z",
        ["detaillevel"] = "M3,19 H21|M5,19 V15 H9 V19|M10,19 V11 H14 V19|M15,19 V6 H19 V19|A:M16,8 H18|A:M16,11 H18|A:M16,14 H18|A:M11,13 H13",
        ["shadow"] = "M3,20 H21|M8,20 V10 H13 V20|AF:M13,20 L20,16 L20,15 L13,15 Z|A:M18,3 A2.2,2.2 0 1 1 17.99,3|A:M18,7.5 V9|A:M21.5,5.2 H23|A:M14.5,5.2 H13",
        ["gfxopts"] = "M3,5 H21 V17 H3 Z|M8,21 H16|M12,17 V21|A:M6,13 L10,9 L13,12 L15,10 L18,13|A:M15,7.5 A1.2,1.2 0 1 1 14.99,7.5",
        ["view2d"] = "M3,3 H21 V21 H3 Z|F:M3,3 H21 V5.5 H3 Z|F:M3,5.5 H5.5 V21 H3 Z|M11,5.5 V12 H5.5|A:M13,16.5 Q17,12 21,16.5 Q17,21 13,16.5 Z|AF:M17,16.5 A1.3,1.3 0 1 1 16.99,16.5",
        ["roomfill"] = "M3,4 H21 V20 H3 Z|M12,4 V20|M12,12 H21|AF:M4,5 H11 V19 H4 Z|F:M13,13 H20 V19 H13 Z",
        ["underlay"] = "D:M7,8 H21 V21 H7 Z|D:M7,15 H14 V21|M3,3 H17 V16 H3 Z|A:M10,3 V10 H17",
        ["vs_wire"] = "M4,8 L12,4 L20,8 L20,16 L12,20 L4,16 Z|M12,12 L20,8|M12,12 L4,8|M12,12 V20|A:M12,12 L4,16|A:M12,12 L20,16|A:M12,12 V4",
        ["vs_hidden"] = "M4,8 L12,4 L20,8 L20,16 L12,20 L4,16 Z|M12,12 L20,8|M12,12 L4,8|M12,12 V20",
        ["vs_shaded"] = "AF:M4,8 L12,4 L20,8 L12,12 Z|F:M12,12 L20,8 L20,16 L12,20 Z|M4,8 L12,12 L12,20 L4,16 Z",
        ["vs_edges"] = "AF:M4,8 L12,4 L20,8 L12,12 Z|AF:M12,12 L20,8 L20,16 L12,20 Z|M4,8 L12,4 L20,8 L20,16 L12,20 L4,16 Z|M12,12 L20,8|M12,12 L4,8|M12,12 V20",
        ["vs_consistent"] = "AF:M4,8 L12,4 L20,8 L20,16 L12,20 L4,16 Z|M4,8 L12,4 L20,8 L20,16 L12,20 L4,16 Z|M12,12 L20,8|M12,12 L4,8|M12,12 V20",
        ["vs_real"] = "M3,11 L10,7.5 L17,11 L17,18 L10,21.5 L3,18 Z|M10,14.5 L17,11|M10,14.5 L3,11|M10,14.5 V21.5|F:M10,14.5 L17,11 L17,18 L10,21.5 Z|A:M20,5 A2,2 0 1 1 19.99,5|A:M20,1 V1.8|A:M23.5,5 H22.7|A:M16.5,5 H17.3",
        ["det_coarse"] = "M3,20 H21|AF:M5,20 V15 H9 V20 Z|M10,20 V11 H14 V20|M15,20 V6 H19 V20",
        ["det_medium"] = "M3,20 H21|M5,20 V15 H9 V20|AF:M10,20 V11 H14 V20 Z|M15,20 V6 H19 V20",
        ["det_fine"] = "M3,20 H21|M5,20 V15 H9 V20|M10,20 V11 H14 V20|AF:M15,20 V6 H19 V20 Z",
        ["st2d_drawn"] = "M3,8 H21 V16 H3 Z|M3,12 L7,8|M6,16 L14,8|M13,16 L21,8|M20,16 L21,15",
        ["st2d_mat"] = "AF:M3,8 H12 V16 H3 Z|F:M12,8 H21 V16 H12 Z|M3,8 H21 V16 H3 Z",
        ["st2d_mono"] = "M3,8 H21 V16 H3 Z|F:M3,8 H12 V16 H3 Z|M12,12 L16,8|M16,16 L21,11",
        ["roomlegend"] = "AF:M3,4 H8 V8 H3 Z|M10,6 H21|F:M3,10 H8 V14 H3 Z|M10,12 H21|AF:M3,16 H8 V20 H3 Z|M10,18 H18",
        ["view2dreset"] = "M20,12 A8,8 0 1 1 17.7,6.3|M18.5,2.5 V6.8 H14.2|A:M9,9 H15 V15 H9 Z|A:M12,9 V15",
        ["ao3d"] = "M3,20 H21|M8,8 H16 V17 H8 Z|AF:M6,17 H18 L19.5,20 H4.5 Z|D:M16,8 L19,5|D:M16,17 L19,14",
        ["silhouette"] = "M5,8.5 L12,5 L19,8.5 L19,15.5 L12,19 L5,15.5 Z|M12,12 L19,8.5|M12,12 L5,8.5|M12,12 V19|A:M3,7.5 L12,3 L21,7.5 L21,16.5 L12,21 L3,16.5 Z",
        ["perspective"] = "M2,22 H22|M4,22 V12 L9,8 L14,12 V22|M14,12 L20,10 V20 L14,22|M9,8 L15,6 L20,10|A:M6,15 H8 V17 H6 Z|A:M10,15 H12 V17 H10 Z|AF:M17,1 H20 V4 H17 Z",
        ["gridmgr"] = "D:M7,7 V22|D:M17,7 V22|D:M2,11 H22|D:M2,18 H22|A:M4.5,4 A2.5,2.5 0 1 0 9.5,4 A2.5,2.5 0 1 0 4.5,4|A:M14.5,4 A2.5,2.5 0 1 0 19.5,4 A2.5,2.5 0 1 0 14.5,4|AF:M14,13 L20,13 L17,16 Z",
        ["gridbubble"] = "D:M12,9 V22|M8,5 A4,4 0 1 0 16,5 A4,4 0 1 0 8,5|A:M3,17 H9 V22 H3 Z|A:M4.2,19.5 L5.5,20.8 L8,18.3",
        ["levelmgr"] = "D:M2,7 H16|D:M2,17 H16|M16,7 L19,4 L22,7 Z|M16,17 L19,14 L22,17 Z|A:M8,17 V9|AF:M5.5,10.5 L8,7.5 L10.5,10.5 Z",
        ["persp_plan"] = "M2,15 L12,20 L22,15 L12,10 Z|M2,15 V11 L12,6 V10|M12,6 L22,11 V15|A:M7,12.5 L12,15 L17,12.5|AF:M15,15.5 H18 L17,17 H14 Z",
        ["persp_section"] = "M3,4 H21 V20 H3 Z|M8,8.5 H16 V15.5 H8 Z|M3,4 L8,8.5|M21,4 L16,8.5|M3,20 L8,15.5|M21,20 L16,15.5|AF:M3,11.5 H8 V12.8 H3 Z|AF:M16,11.5 H21 V12.8 H16 Z",
        ["persp_elev"] = "M2,21 H22|M5,21 V11 H19 V21|M3,11 L12,5 L21,11|A:M7.5,13.5 H10.5 V17 H7.5 Z|A:M13.5,13.5 H16.5 V17 H13.5 Z|AF:M18.5,1.5 H21.5 V4.5 H18.5 Z",
        ["etabs_out"] = "M3,21 H15|M4,21 V7|M14,21 V7|M3,7 H15|M3,14 H15|M9,7 V21|AF:M17,10 L22,14 L17,18 Z|A:M15,14 H20",
        ["etabs_in"] = "M9,21 H21|M10,21 V7|M20,21 V7|M9,7 H21|M9,14 H21|M15,7 V21|AF:M7,10 L2,14 L7,18 Z|A:M9,14 H4",
        ["kc_analysis"] = "M3,20 H21|M5,20 V8|M19,20 V8|M5,8 H19|A:M5,8 Q12,14 19,8|A:M5,14 Q12,9 19,14",
        ["vs_ray"] = "M3,21 L9,17 L21,19 L15,23 Z|M9,17 V9 L15,5 L21,9 V19|M9,9 L15,13 L21,9|M15,13 V23|AF:M4,3 L5.2,5.8 L8,7 L5.2,8.2 L4,11 L2.8,8.2 L0,7 L2.8,5.8 Z",
        ["render_hq"] = "M3,20 V11 L9,6 L15,11 V20 Z|M7,20 V15 H11 V20|AF:M19,7 L20.2,5.8 L19,4.6 L17.8,5.8 Z|A:M19,2 V3.2|A:M19,8.4 V9.6|A:M15.2,5.8 H16.4|A:M21.6,5.8 H22.8|A:M16.5,10 L14.5,12.5",
        ["kc_foot"] = "M10,3 V12 H5 V18 H19 V12 H14 V3|M3,21 H21|A:M12,5 V10|AF:M12,12 L9.8,8.5 H14.2 Z",
        ["kc_design"] = "M5,4 H13 V20 H5 Z|M7,7 H11|M7,17 H11|A:M17,20 V9|AF:M17,4 L20.5,10 H13.5 Z",
        ["rebar_check"] = "M3,8 H21 V16 H3 Z|M5,11 H19|M5,13 H19|AF:M15,17 L17,21 L22,14 L21,13 L17,19 L16,16 Z",
        ["rebar3d"] = "D:M3,9 L9,5 H21 L15,9 Z|D:M3,9 V19 H15 V9|D:M15,19 L21,15 V5|A:M5,17 L17,9|A:M6,12 L18,4|A:M8,17 L8,11 L14,7 L14,13 Z",
        ["persp_update"] = "M3,20 H15|M5,20 V12 H13 V20|M4,12 L9,8 L14,12|A:M21,9 A5,5 0 1 0 19,15|AF:M21,5 V10 H16 Z",
        ["plan"] = "M3,6 H21 V20 H3 Z|A:M7,16 H17|A:M7,16 V9|AF:M17,14 L20,16 L17,18 Z|AF:M5,9 L7,6 L9,9 Z",
        ["limits"] = "D:M4,4 H20 V20 H4 Z|A:M2,2 L6,6|A:M22,22 L18,18",
        ["solid"] = "AF:M4,18 L9,5 L20,8 L16,19 Z",
        ["breakline"] = "M2,12 H9 L10,7 L14,17 L15,12 H22",
        ["reverse"] = "M4,12 H20|A:M8,8 L4,12 L8,16",
        ["convertpoly"] = "M3,15 L9,6 L15,13 L21,4|A:M13,20 H21|A:M18,17 L21,20 L18,23",
        ["arraypath"] = "M3,20 Q12,2 21,20|A:M5,13 H8 V16 H5 Z|A:M10.5,8 H13.5 V11 H10.5 Z|A:M16,13 H19 V16 H16 Z",
        ["extrim"] = "A:M3,3 H21 V21 H3 Z|M7,8 H17|M7,16 H17|D:M17,8 H23|D:M17,16 H23",
        ["ncopy"] = "D:M3,3 H15 V15 H3 Z|M6,6 L12,12|A:M14,14 L21,21|A:M17,21 H21 V17",
        ["flatten"] = "M3,19 H21|A:M7,5 V15|A:M5,13 L7,15 L9,13|A:M17,5 V15|A:M15,13 L17,15 L19,13",
        ["tcase"] = "M3,18 L7,6 L11,18|M5,13 H9|A:M15,11 A3,3.5 0 1 1 15,18 A3,3.5 0 1 1 15,11|A:M18,11 V18",
        ["tcount"] = "M4,6 H13|M4,12 H13|M4,18 H13|A:M18,4 V9|A:M16,12 H20 L16,17 H20",
        ["textmask"] = "AF:M3,7 H21 V17 H3 Z|M6,10 H18|M6,14 H15",
        ["textunmask"] = "D:M3,7 H21 V17 H3 Z|M6,10 H18|M6,14 H15",
        ["imageclip"] = "M3,5 H21 V19 H3 Z|M3,16 L9,10 L13,14 L16,11 L21,16|D:M6,7 H18 V17 H6 Z",
        ["groupedit"] = "D:M3,3 H21 V21 H3 Z|M6,6 H11 V11 H6 Z|A:M13,19 L19,13 L21,15 L15,21 Z",
        ["attext"] = "M4,4 H20 V20 H4 Z|M4,9 H20|M4,14 H20|M10,4 V20|A:M14,17 H20",
        ["dimoverride"] = "M4,6 V18|M20,6 V18|M4,15 H20|A:M9,10 H15",
        ["dimregen"] = "M4,6 V18|M20,6 V18|M4,15 H20|A:M8,10 A4,4 0 0 1 16,10|A:M16,6 V10 H12",
        ["persp3d"] = "M3,6 L21,3 V21 L3,18 Z|M3,12 H21|A:M8,9 L16,7.5 V16.5 L8,15 Z",
        ["camera3d"] = "M3,8 H15 V17 H3 Z|M15,10.5 L21,7.5 V17.5 L15,14.5|A:M7,4.5 A1.8,1.8 0 1 1 6.99,4.5|A:M12,4.5 A1.8,1.8 0 1 1 11.99,4.5",
        ["export3d"] = "M4,8 L10,5 L16,8 L16,15 L10,18 L4,15 Z|M4,8 L10,11 L16,8|M10,11 V18|A:M15,13 H21|A:M18.5,10.5 L21,13 L18.5,15.5",
        ["ifcout"] = "M6,3 H15 L19,7 V21 H6 Z|M15,3 V7 H19|A:M12.5,10 L16,12 L16,16 L12.5,18 L9,16 L9,12 Z|A:M12.5,14 L16,12|A:M12.5,14 L9,12|A:M12.5,14 V18",
        ["family"] = "M5,20 V5 H13 V20|M7,12.5 H8|A:M16,6 H21|A:M16,10 H21|A:M16,14 H21|AF:M18.5,18 A1.5,1.5 0 1 1 18.49,18|M3,20 H15",
        ["famplace"] = "M4,20 H20|M6,20 V8 H14 V20|A:M18,4 V10|A:M15,7 H21|M8,14 H9",
        ["inplace"] = "M4,10 L12,6 L20,10 V17 L12,21 L4,17 Z|M4,10 L12,14 L20,10|M12,14 V21|A:M18,1.5 V6.5|A:M15.5,4 H20.5",
        ["dxfout"] = "M6,3 H15 L19,7 V21 H6 Z|M15,3 V7 H19|A:M8,15 H17|A:M14,12 L17,15 L14,18",
        ["script"] = "M6,3 H18 V21 H6 Z|A:M9,8 L11,10 L9,12|M12,12 H15|M9,16 H15",
        ["dimordinate"] = "M4,20 H20|M4,20 V4|A:M10,20 V8|A:M10,8 L14,5 H20|A:M16,20 V14",
        ["dimarc"] = "M4,18 A10,10 0 0 1 20,18|A:M2,14 A12,12 0 0 1 22,14|A:M9,4 A3,3 0 0 1 15,4",
        ["dimjogged"] = "M3,21 A18,18 0 0 1 21,3|A:M4,12 L10,12 L12,8 L18,8|A:M18,8 L21,4",
        ["dimjogline"] = "M4,6 V18|M20,6 V18|A:M4,14 H9 L11,11 L13,17 L15,14 H20",
        ["dimbreak"] = "M4,6 V18|M20,6 V18|A:M4,14 H10|A:M14,14 H20|D:M12,4 V22",
        ["blend"] = "M2,18 H8|M16,6 H22|A:M8,18 C12,18 12,6 16,6",
        ["splinedit"] = "M3,18 C8,2 14,22 21,6|AF:M7.5,9.5 H10.5 V12.5 H7.5 Z|A:M15,13 L19,17",
        ["tolerance"] = "M2,8 H22 V16 H2 Z|M8,8 V16|M17,8 V16|A:M5,10 A2,2 0 1 1 4.99,10|A:M2.6,12 H7.4|A:M5,9.6 V14.4|M10,12 H15|M18.5,14 L19.5,10 L20.5,14",
        ["mleaderstyle"] = "M3,20 L10,12 H15|A:M15,8 H21 V16 H15 Z|M5,15 L3,20 L8,18",
        ["mleaderedit"] = "M3,20 L10,12 H15|M3,8 L10,12|A:M16,10 H21|A:M18.5,7.5 V12.5",
        ["mleaderalign"] = "M3,8 L8,8 H13|M3,16 L8,16 H13|A:M15,5 V19",
        ["gradient"] = "AF:M3,5 H9 V19 H3 Z|F:M9,5 H15 V19 H9 Z|M15,5 H21 V19 H15 Z",
        ["laywalk"] = "M12,3 L21,8 L12,13 L3,8 Z|D:M3,12 L12,17 L21,12|A:M14,19 L18,19|A:M16,17 L18,19 L16,21",
        ["attdisp"] = "M4,6 H20 V18 H4 Z|A:M7,10 H17|D:M7,14 H17",
        ["textalign"] = "M8,5 H18|M8,11 H16|M8,17 H19|A:M6,3 V21",
        ["centerline"] = "M3,6 H21|M3,18 H21|D:M2,12 H22",
        ["etransmit"] = "M4,9 H20 V20 H4 Z|M4,9 L12,3 L20,9|A:M12,8 V16|A:M9,13 L12,16 L15,13",
        ["license"] = "A:M3,12 A4,4 0 1 1 11,12 A4,4 0 1 1 3,12 Z|M11,12 H21|M17,12 V16|M20,12 V15",
    };
}
