/*
 * Builds one ready-made parametric family per call and returns it as a Def. Template(k) starts
 * from an empty Def, and the switch on k fills in its name, category, note, parameters, reference
 * planes, constraints, elements and catalogue types. Every value comes from literal numbers and
 * formula strings, so no geometry is computed here: sizes stay as text in terms of parameter and
 * plane names. After the switch, the finished Def goes through Localize only when Lang.En is set,
 * and is then returned. Nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalmerix.Studio
{
    /// <summary>
    /// FAMILY MẪU của dalmerix studio: cửa, cửa sổ, nội thất, thiết bị. Mỗi mẫu gồm tham số (giá trị /
    /// công thức), mặt phẳng tham chiếu, ràng buộc, phần tử (hộp, khối đùn, khối xoay, khối quét,
    /// BLEND, family lồng FAM, mảng Arr) và danh sách kiểu (Type Catalog).
    /// Khi Lang.En, công thức của mẫu được dịch qua Localize.
    /// </summary>
    public static partial class KtFamily
    {
        /// <summary>
        /// Dựng family mẫu thứ k (số ngoài danh sách cho ra tủ áo nhiều cánh).
        /// </summary>
        public static Def Template(int k)
        {
            // A new Def is created on every call, so each caller gets its own object and no two
            // calls share lists.
            var d = new Def();
            // The case labels run 0, 1, 2 and then 4 to 27. So k = 3 lands in the default wardrobe
            // branch, like any value above 27 or below 0.
            switch (k)
            {
                case 0:
                    d.Name = "Cửa đi một cánh";
                    d.Category = "CUA";
                    d.Note = "Cửa gỗ: khung 50, cánh 40 mở quay 90°, tay nắm. Gốc = tâm ô cửa trên tim tường, cánh mở về +Y.";
                    // La is the only entry here with a formula string. With the defaults it gives
                    // W - 2*F = 900 - 2*50 = 800, the leaf length used by the plan swing below. T
                    // is the only parameter of this door with true in its third slot.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 900, false, "600", "1200", "", "L", "Rộng ô cửa"),
                        Pm("H", 2200, false, "1800", "3000", "", "L", "Cao cửa"),
                        Pm("T", 220, true, "60", "", "", "L", "Dày tường (tự lấy khi đặt)"),
                        Pm("F", 50, false, "30", "W/4", "", "L", "Bản khung"),
                        Pm("D", 40, false, "20", "F", "", "L", "Dày cánh"),
                        Pm("TayNam", 1, false, "", "", "", "B", "Có tay nắm"),
                        Pm("La", 0, false, "", "", "W - 2*F", "L", "Rộng lá cửa (tính)")
                    });
                    // The planes put X = 0 at the middle of the opening and Y = 0 on the wall
                    // centre line. With W = 900 and T = 220, Trái and Phải sit at -450 and 450,
                    // Ngoài and Trong at -110 and 110, and Đỉnh at the door height of 2200.
                    d.Planes.AddRange(new[]
                    {
                        new Plane { Name = "Trái", Axis = "X", Formula = "-W/2" },
                        new Plane { Name = "Phải", Axis = "X", Formula = "W/2" },
                        new Plane { Name = "Ngoài", Axis = "Y", Formula = "-T/2" },
                        new Plane { Name = "Trong", Axis = "Y", Formula = "T/2" },
                        new Plane { Name = "Đỉnh", Axis = "Z", Formula = "H" }
                    });
                    // Extents are written against plane names, so changing W, H or T moves every
                    // piece tied to them. At the defaults the leaf spans -400 to 400, is D thick
                    // on the Trong side and stops F below Đỉnh. The handle's TayNam sits in the
                    // slot that case 7 fills with its i <= N visibility test. The plan RECT is D
                    // wide against the hinge line Trái + F and La long from Trong. The ARC is
                    // drawn from that same hinge point, with radius La, from 0 to 90.
                    d.Elems.AddRange(new[]
                    {
                        Bx("Khung trái", "Trái", "Trái + F", "Ngoài", "Trong", "0", "Đỉnh", "110,72,44", true, "", false),
                        Bx("Khung phải", "Phải - F", "Phải", "Ngoài", "Trong", "0", "Đỉnh", "110,72,44", true, "", false),
                        Bx("Khung trên", "Trái", "Phải", "Ngoài", "Trong", "Đỉnh - F", "Đỉnh", "110,72,44", false, "", false),
                        Bx("Cánh", "Trái + F", "Phải - F", "Trong - D", "Trong", "0", "Đỉnh - F", "132,88,58", false, "", false),
                        Bx("Tay nắm", "Phải - F - 120", "Phải - F - 60", "Trong", "Trong + 60", "1000", "1030", "196,198,204", false, "TayNam", false),
                        new Elem { Name = "Cánh mở (mặt bằng)", Kind = "RECT", X0 = "Trái + F - D", X1 = "Trái + F", Y0 = "Trong", Y1 = "Trong + La" },
                        new Elem { Name = "Cung mở", Kind = "ARC", X0 = "Trái + F", Y0 = "Trong", X1 = "La", Z0 = "0", Z1 = "90" }
                    });
                    // Each type sets only W and H. T, F, D, TayNam and the computed La get no
                    // entry in any of the three.
                    d.Types.Add(new FType { Name = "D900x2200", Values = { ["W"] = 900, ["H"] = 2200 } });
                    d.Types.Add(new FType { Name = "D800x2200", Values = { ["W"] = 800, ["H"] = 2200 } });
                    d.Types.Add(new FType { Name = "D700x2100 WC", Values = { ["W"] = 700, ["H"] = 2100 } });
                    break;

                case 1:
                    d.Name = "Cửa sổ hai cánh";
                    d.Category = "CUASO";
                    d.Note = "Cửa sổ nhôm kính hai cánh mở quay, đố giữa. Gốc = tâm ô cửa trên tim tường; Z từ bậu.";
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 1200, false, "600", "2400", "", "L", "Rộng"),
                        Pm("H", 1400, false, "600", "2400", "", "L", "Cao"),
                        Pm("Sill", 900, false, "0", "1500", "", "L", "Cao bậu"),
                        Pm("T", 220, true, "60", "", "", "L", "Dày tường"),
                        Pm("F", 55, false, "30", "100", "", "L", "Bản khung nhôm"),
                        Pm("Sau", 60, false, "40", "T", "", "L", "Sâu khung")
                    });
                    // Here Y is measured across the frame depth rather than the wall: Mặt and Lưng
                    // sit at -Sau/2 and Sau/2, which is -30 and 30 with the default 60. Giữa at X
                    // = 0 splits the opening for the mullion.
                    d.Planes.AddRange(new[]
                    {
                        new Plane { Name = "Trái", Axis = "X", Formula = "-W/2" },
                        new Plane { Name = "Phải", Axis = "X", Formula = "W/2" },
                        new Plane { Name = "Giữa", Axis = "X", Formula = "0" },
                        new Plane { Name = "Mặt", Axis = "Y", Formula = "-Sau/2" },
                        new Plane { Name = "Lưng", Axis = "Y", Formula = "Sau/2" }
                    });
                    // The mullion spans Giữa ± F/2 and runs from F to H - F, between the bottom
                    // and top rails, so it does not overlap them. Each glass pane fills one half
                    // between a side frame and the mullion, with a fixed thickness from -5 to 5
                    // about Y = 0. With W = 1200 and F = 55, the left pane runs from -545 to
                    // -27.5. The two glass boxes pass true as their last argument, as every glass
                    // element in this file does.
                    d.Elems.AddRange(new[]
                    {
                        Bx("Khung trái", "Trái", "Trái + F", "Mặt", "Lưng", "0", "H", "64,68,74", true, "", false),
                        Bx("Khung phải", "Phải - F", "Phải", "Mặt", "Lưng", "0", "H", "64,68,74", true, "", false),
                        Bx("Khung dưới", "Trái", "Phải", "Mặt", "Lưng", "0", "F", "64,68,74", false, "", false),
                        Bx("Khung trên", "Trái", "Phải", "Mặt", "Lưng", "H - F", "H", "64,68,74", false, "", false),
                        Bx("Đố giữa", "Giữa - F/2", "Giữa + F/2", "Mặt", "Lưng", "F", "H - F", "64,68,74", true, "", false),
                        Bx("Kính trái", "Trái + F", "Giữa - F/2", "-5", "5", "F", "H - F", "150,190,214", false, "", true),
                        Bx("Kính phải", "Giữa + F/2", "Phải - F", "-5", "5", "F", "H - F", "150,190,214", false, "", true),
                        new Elem { Name = "Đường kính (mặt bằng)", Kind = "LINE", X0 = "Trái", Y0 = "0", X1 = "Phải", Y1 = "0" }
                    });
                    d.Types.Add(new FType { Name = "S1200x1400", Values = { ["W"] = 1200, ["H"] = 1400 } });
                    d.Types.Add(new FType { Name = "S1800x1400", Values = { ["W"] = 1800, ["H"] = 1400 } });
                    break;

                case 2:
                    d.Name = "Bàn làm việc";
                    d.Category = "NOITHAT";
                    d.Note = "Mặt gỗ + 4 chân; hộc kéo bật / tắt. Gốc = giữa mép sau, mặt bàn về +Y.";
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 1200, false, "600", "2400", "", "L", "Dài"),
                        Pm("D", 600, false, "400", "1000", "", "L", "Sâu"),
                        Pm("H", 750, false, "600", "900", "", "L", "Cao"),
                        Pm("Mat", 25, false, "15", "50", "", "L", "Dày mặt"),
                        Pm("Chan", 50, false, "30", "100", "", "L", "Cạnh chân"),
                        Pm("Hoc", 1, true, "", "", "", "B", "Có hộc kéo")
                    });
                    // The origin is the middle of the back edge, so X runs over ±W/2 and Y from 0
                    // to D. Each leg is Chan square, inset 20 from both edges, and stops at H -
                    // Mat under the top. The drawer is 400 wide and ends at the inner face of the
                    // right-hand legs, W/2 - 20 - Chan = 530 at the defaults. It hangs 160 below
                    // the top and carries Hoc in its visibility slot.
                    d.Elems.AddRange(new[]
                    {
                        Bx("Mặt bàn", "-W/2", "W/2", "0", "D", "H - Mat", "H", "176,132,90", true, "", false),
                        Bx("Chân 1", "-W/2 + 20", "-W/2 + 20 + Chan", "20", "20 + Chan", "0", "H - Mat", "60,60,64", false, "", false),
                        Bx("Chân 2", "W/2 - 20 - Chan", "W/2 - 20", "20", "20 + Chan", "0", "H - Mat", "60,60,64", false, "", false),
                        Bx("Chân 3", "-W/2 + 20", "-W/2 + 20 + Chan", "D - 20 - Chan", "D - 20", "0", "H - Mat", "60,60,64", false, "", false),
                        Bx("Chân 4", "W/2 - 20 - Chan", "W/2 - 20", "D - 20 - Chan", "D - 20", "0", "H - Mat", "60,60,64", false, "", false),
                        Bx("Hộc kéo", "W/2 - 20 - Chan - 400", "W/2 - 20 - Chan", "20", "D - 20", "H - Mat - 160", "H - Mat", "150,110,74", false, "Hoc", false)
                    });
                    d.Types.Add(new FType { Name = "1200x600", Values = { ["W"] = 1200, ["D"] = 600 } });
                    d.Types.Add(new FType { Name = "1400x700", Values = { ["W"] = 1400, ["D"] = 700 } });
                    break;

                // Cases that declare locals, such as rail in cases 7, 12 and 19, are wrapped in
                // braces. All switch sections share one scope, so declaring the same name twice
                // without braces would not compile.
                case 4:
                {
                    d.Name = "Cửa đi vòm";
                    d.Category = "CUA";
                    d.Note = "Cửa vòm bán nguyệt: khuôn và cánh là khối đùn (biên có cung) trên mặt đứng XZ. Gốc = tâm ô cửa trên tim tường, cánh về +Y.";
                    // Hs is computed as H - W/2, the height where the semicircle starts: 2500 -
                    // 1000/2 = 2000 at the defaults. H's fourth string, W/2 + 1600, is the value
                    // of H at which Hs comes out as exactly 1600.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 1000, false, "700", "1800", "", "L", "Rộng ô cửa"),
                        Pm("H", 2500, false, "W/2 + 1600", "3600", "", "L", "Cao tới đỉnh vòm"),
                        Pm("T", 220, true, "60", "", "", "L", "Dày tường (tự lấy khi đặt)"),
                        Pm("F", 60, false, "30", "W/6", "", "L", "Bản khuôn"),
                        Pm("D", 40, false, "20", "F", "", "L", "Dày cánh"),
                        Pm("Hs", 0, false, "", "", "H - W/2", "L", "Cao chân vòm (tính)")
                    });
                    // The top of the arch is reached only through the arc points built from Hs and
                    // W/2 below; none of these planes marks it.
                    d.Planes.AddRange(new[]
                    {
                        new Plane { Name = "Trái", Axis = "X", Formula = "-W/2" },
                        new Plane { Name = "Phải", Axis = "X", Formula = "W/2" },
                        new Plane { Name = "Ngoài", Axis = "Y", Formula = "-T/2" },
                        new Plane { Name = "Trong", Axis = "Y", Formula = "T/2" }
                    });
                    // biên khuôn: cung ngoài rồi cung trong ngược chiều
                    var frame = new List<string> { "-W/2, 0", "-W/2, Hs" };
                    // The outline walks one way round without crossing itself. It goes up the left
                    // outer edge to Hs, over the outer arc from 180 to 0 degrees with radius W/2,
                    // and down the right outer edge. It then crosses the frame width F and climbs
                    // back to Hs. Next it returns over the inner arc from 0 to 180 with radius W/2
                    // - F, and comes down the left inner edge. That return pass is what leaves the
                    // opening out of the frame's solid.
                    frame.AddRange(ArcPts("0", "Hs", "W/2", 180, 0, 16));
                    frame.AddRange(new[] { "W/2, 0", "W/2 - F, 0", "W/2 - F, Hs" });
                    frame.AddRange(ArcPts("0", "Hs", "W/2 - F", 0, 180, 16));
                    frame.AddRange(new[] { "-W/2 + F, Hs", "-W/2 + F, 0" });
                    // The leaf outline runs along the bottom between the inner jambs and up the
                    // right side to Hs. It then follows an ArcPts call with the same arguments as
                    // the frame's inner arc, and ends back on the left at Hs. This fills the
                    // region the frame leaves open.
                    var leaf = new List<string> { "-W/2 + F, 0", "W/2 - F, 0", "W/2 - F, Hs" };
                    leaf.AddRange(ArcPts("0", "Hs", "W/2 - F", 0, 180, 16));
                    leaf.Add("-W/2 + F, Hs");
                    // The two depth strings place the frame across the whole wall, from Ngoài to
                    // Trong, and the leaf only over Trong - D to Trong, as in the flat door.
                    d.Elems.Add(Ex("Khuôn vòm", "XZ", frame, "Ngoài", "Trong", "110,72,44", true, false, "", false));
                    d.Elems.Add(Ex("Cánh vòm", "XZ", leaf, "Trong - D", "Trong", "132,88,58", false, false, "", false));
                    // This template has no La parameter, so the leaf length W - 2*F is written out
                    // in both plan symbols: 1000 - 120 = 880 at the defaults.
                    d.Elems.Add(new Elem { Name = "Cánh mở (mặt bằng)", Kind = "RECT", X0 = "Trái + F - D", X1 = "Trái + F", Y0 = "Trong", Y1 = "Trong + W - 2*F" });
                    d.Elems.Add(new Elem { Name = "Cung mở", Kind = "ARC", X0 = "Trái + F", Y0 = "Trong", X1 = "W - 2*F", Z0 = "0", Z1 = "90" });
                    d.Types.Add(new FType { Name = "DV1000x2500", Values = { ["W"] = 1000, ["H"] = 2500 } });
                    d.Types.Add(new FType { Name = "DV1200x2800", Values = { ["W"] = 1200, ["H"] = 2800 } });
                    break;
                }

                case 5:
                {
                    d.Name = "Lavabo đặt bàn";
                    d.Category = "THIETBI";
                    d.Note = "Bàn đá + tủ, chậu đặt bàn (khối xoay, lòng chậu khoét bằng khối rỗng), lỗ thoát khoét qua mặt bàn, vòi quét. Gốc = giữa mép tường, bàn về +Y.";
                    // R's fifth string, D/2 - 20, is 230 at the default depth of 500. A rim of
                    // that radius around the bowl centre at D/2 would stop 20 short of the front
                    // and back edges.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 800, false, "500", "1600", "", "L", "Dài bàn"),
                        Pm("D", 500, false, "400", "650", "", "L", "Sâu bàn"),
                        Pm("H", 850, false, "750", "950", "", "L", "Cao mặt bàn"),
                        Pm("Tt", 30, false, "15", "60", "", "L", "Dày mặt đá"),
                        Pm("R", 210, false, "150", "D/2 - 20", "", "L", "Bán kính miệng chậu"),
                        Pm("Hb", 150, false, "80", "250", "", "L", "Cao chậu")
                    });
                    d.Elems.Add(Bx("Mặt đá", "-W/2", "W/2", "0", "D", "H - Tt", "H", "214,210,202", true, "", false));
                    // The cabinet under the stone stops 20 in from each side, 20 from the wall and
                    // 30 from the front. It starts 120 above the floor and ends at the stone's
                    // underside.
                    d.Elems.Add(Bx("Tủ dưới", "-W/2 + 20", "W/2 - 20", "20", "D - 30", "120", "H - Tt", "150,110,74", false, "", false));
                    // The bowl and its hollow share an axis at (0, D/2), which is (0, 250) at the
                    // defaults. Read as radius and height pairs, the profile narrows from R at the
                    // rim, Hb above the counter, to 0.55 R at the counter: 210 and 115.5 at the
                    // defaults.
                    d.Elems.Add(Rv("Chậu", "0", "D/2", new[] { "0, H", "R*0.55, H", "R, H + Hb", "0, H + Hb" }, "244,244,240", false, true));
                    // The hollow repeats the bowl shape 12 to 14 inside it, with its floor 12
                    // above the counter. Its top is at H + Hb + 2, two past the rim, so the cut
                    // opens through the rim instead of ending flush with it.
                    d.Elems.Add(Rv("Lòng chậu", "0", "D/2", new[] { "0, H + 12", "R*0.55 - 14, H + 12", "R - 12, H + Hb + 2", "0, H + Hb + 2" }, "244,244,240", true, true));
                    // The drain runs from H - Tt - 2 to H + 14, which is 818 to 864 at the
                    // defaults. It starts two below the underside of the 30-thick slab and ends
                    // two above the hollow's floor at 862, so it passes through both.
                    d.Elems.Add(Rv("Lỗ thoát", "0", "D/2", new[] { "0, H - Tt - 2", "22, H - Tt - 2", "22, H + 14", "0, H + 14" }, "80,80,80", true, true));
                    // The tap body is 28 wide and stands on the +Y side of the bowl, from D/2 + R
                    // + 20 to D/2 + R + 48. That is 480 to 508 at the defaults. It rises 160 above
                    // the bowl rim.
                    d.Elems.Add(Bx("Thân vòi", "-14", "14", "D/2 + R + 20", "D/2 + R + 48", "H", "H + Hb + 160", "196,198,204", false, "", false));
                    // The spout path starts at the tap body's mid-depth, D/2 + R + 34, and runs
                    // 104 back toward the bowl centre. It sits at height H + Hb + 150, ten below
                    // the top of the body.
                    var spout = new Elem { Name = "Vòi", Kind = "SWEEP", Z0 = "H + Hb + 150", Color = "196,198,204", Plan = false };
                    spout.Pts.AddRange(new[] { "0, D/2 + R + 34", "0, D/2 + R - 70" });
                    // Twelve points 30 degrees apart, each 12*cos and 12*sin of its angle, give a
                    // closed 12-sided profile of radius 12. Each angle is formatted with IC before
                    // it is joined into the text.
                    for (int i = 0; i < 12; i++)
                    {
                        double deg = i * 30;
                        spout.Prof.Add("12*cos(" + deg.ToString(IC) + "), 12*sin(" + deg.ToString(IC) + ")");
                    }
                    d.Elems.Add(spout);
                    d.Types.Add(new FType { Name = "LV800", Values = { ["W"] = 800 } });
                    d.Types.Add(new FType { Name = "LV1200", Values = { ["W"] = 1200 } });
                    break;
                }

                case 6:
                {
                    d.Name = "Bồn cầu";
                    d.Category = "THIETBI";
                    d.Note = "Bồn cầu một khối: thân và nắp đùn theo biên elip, lòng bồn khoét bằng khối rỗng, két nước. Gốc = giữa mép tường, bồn về +Y.";
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 380, false, "320", "450", "", "L", "Rộng"),
                        Pm("L", 700, false, "600", "800", "", "L", "Dài (từ tường)"),
                        Pm("H", 400, false, "360", "460", "", "L", "Cao mặt ngồi"),
                        Pm("Hk", 780, false, "600", "900", "", "L", "Cao đỉnh két"),
                        Pm("Lk", 180, false, "120", "250", "", "L", "Sâu két")
                    });
                    // biên elip 24 điểm quanh tâm (cx, cy), bán trục rx / ry
                    Func<string, string, string, string, IEnumerable<string>> ellipse = (cx, cy, rx, ry) =>
                        Enumerable.Range(0, 24).Select(i =>
                        {
                            // Angles step by 15 degrees from 0 to 345, so no point repeats the
                            // first.
                            string deg = (i * 15).ToString(IC);
                            // Each argument is wrapped in its own parentheses. Compound strings
                            // such as (L - Lk)/2 - 20 are therefore scaled by cos and sin as a
                            // whole, rather than only their last term.
                            return "(" + cx + ") + (" + rx + ")*cos(" + deg + "), (" + cy + ") + (" + ry + ")*sin(" + deg + ")";
                        });
                    // With L = 700 and Lk = 180, cy0 = 180 + 260 = 440 and ry0 = 260. The widest
                    // ellipse therefore runs in Y from the tank front at Lk to the far end at L.
                    string cy0 = "Lk + (L - Lk)/2";
                    string ry0 = "(L - Lk)/2";
                    // The body is 20 smaller than the seat on both semi-axes, 170 by 240 at the
                    // defaults. It stops 30 under the seat top, where the seat layer from H - 30
                    // to H takes over.
                    d.Elems.Add(Ex("Thân bồn", "XY", ellipse("0", cy0, "W/2 - 20", ry0 + " - 20"), "0", "H - 30", "240,240,236", true, false, "", false));
                    d.Elems.Add(Ex("Nắp ngồi", "XY", ellipse("0", cy0, "W/2", ry0), "H - 30", "H", "248,248,246", true, false, "", false));
                    // The hollow is centred 20 further out than the seat, with semi-axes W/2 - 70
                    // and (L - Lk)/2 - 80, which is 120 by 180. It cuts from H - 220 = 180 up to H
                    // + 1, one past the seat top, so the cut breaks through it.
                    d.Elems.Add(Ex("Lòng bồn", "XY", ellipse("0", cy0 + " + 20", "W/2 - 70", ry0 + " - 80"), "H - 220", "H + 1", "240,240,236", true, true, "", false));
                    // The tank is 10 wider than W on each side, fills Y from the wall to Lk, and
                    // rises from H - 30 to Hk. The flush button sits on its top, centred at Lk/2.
                    d.Elems.Add(Bx("Két nước", "-W/2 - 10", "W/2 + 10", "0", "Lk", "H - 30", "Hk", "240,240,236", true, "", false));
                    d.Elems.Add(Bx("Nút xả", "-20", "20", "Lk/2 - 20", "Lk/2 + 20", "Hk", "Hk + 8", "196,198,204", false, "", false));
                    break;
                }

                // Case 7 starts here; see the note on braced cases above.
                case 7:
                {
                    d.Name = "Lan can kính tay vịn";
                    d.Category = "NOITHAT";
                    d.Note = "Lan can kính cường lực: chân nhôm, kính, tay vịn tròn (khối quét), trụ cách đều theo khoảng tối đa. Gốc = đầu trái, dọc +X.";
                    // N divides the run into equal spans no longer than Kc. L = 3000 and Kc = 1200
                    // give 2.5, rounded up to 3, and max(1, …) keeps at least one span.
                    d.Params.AddRange(new[]
                    {
                        Pm("L", 3000, true, "600", "12000", "", "L", "Dài lan can"),
                        Pm("H", 1000, false, "900", "1200", "", "L", "Cao tay vịn"),
                        Pm("Kc", 1200, false, "600", "2000", "", "L", "Khoảng trụ tối đa"),
                        Pm("Dt", 50, false, "38", "76", "", "L", "Ø tay vịn"),
                        Pm("N", 0, false, "", "", "max(1, roundup(L / Kc))", "N", "Số nhịp (tính)")
                    });
                    // The base shoe and the glass both run the full length L. The glass goes from
                    // 100 up to H - Dt, where the underside of the rail starts.
                    d.Elems.Add(Bx("Chân nhôm", "0", "L", "-30", "30", "0", "100", "160,164,170", true, "", false));
                    d.Elems.Add(Bx("Kính", "0", "L", "-6", "6", "100", "H - Dt", "150,190,214", false, "", true));
                    // The rail's Z0 is H - Dt/2, so the round profile of radius Dt/2 below reaches
                    // H at its top and H - Dt at its bottom.
                    var rail = new Elem { Name = "Tay vịn", Kind = "SWEEP", Z0 = "H - Dt/2", Color = "190,194,200" };
                    rail.Pts.AddRange(new[] { "0, 0", "L, 0" });
                    for (int i = 0; i < 12; i++)
                    {
                        double deg = i * 30;
                        rail.Prof.Add("Dt/2*cos(" + deg.ToString(IC) + "), Dt/2*sin(" + deg.ToString(IC) + ")");
                    }
                    d.Elems.Add(rail);
                    // tối đa 11 trụ, trụ thứ i chỉ hiện khi i <= N
                    for (int i = 0; i <= 10; i++)
                    {
                        // Post i is centred at L * i / N. With N = 3 and L = 3000, posts 1 to 4
                        // stand at 0, 1000, 2000 and 3000, and posts 5 to 11 fail the i <= N test.
                        // Each post is 40 square and stops at H - Dt, under the rail.
                        string x = "L * " + i.ToString() + " / N";
                        d.Elems.Add(Bx("Trụ " + (i + 1).ToString(), x + " - 20", x + " + 20", "-20", "20", "0", "H - Dt", "160,164,170", false, i.ToString() + " <= N", false));
                    }
                    break;
                }

                case 8:
                    d.Name = "Ghế ăn";
                    d.Category = "NOITHAT";
                    d.Note = "Ghế ăn gỗ: mặt ngồi, 4 chân, lưng nghiêng (khối đùn mặt YZ). Gốc = tâm mặt ngồi, lưng về −Y.";
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 450, false, "380", "560", "", "L", "Rộng"),
                        Pm("D", 460, false, "400", "560", "", "L", "Sâu"),
                        Pm("Hs", 450, false, "400", "500", "", "L", "Cao mặt ngồi"),
                        Pm("Hb", 900, false, "Hs + 250", "1100", "", "L", "Cao lưng")
                    });
                    // The seat board is 30 thick with its top at Hs, centred on the origin. Each
                    // of the four legs below is a 40 square inset 10 from both edges, ending under
                    // the board at Hs - 30.
                    d.Elems.Add(Bx("Mặt ngồi", "-W/2", "W/2", "-D/2", "D/2", "Hs - 30", "Hs", "176,132,90", true, "", false));
                    foreach (var leg in new[]
                    {
                        new[] { "-W/2 + 10", "-W/2 + 50", "-D/2 + 10", "-D/2 + 50" },
                        new[] { "W/2 - 50", "W/2 - 10", "-D/2 + 10", "-D/2 + 50" },
                        new[] { "-W/2 + 10", "-W/2 + 50", "D/2 - 50", "D/2 - 10" },
                        new[] { "W/2 - 50", "W/2 - 10", "D/2 - 50", "D/2 - 10" }
                    })
                    {
                        d.Elems.Add(Bx("Chân", leg[0], leg[1], leg[2], leg[3], "0", "Hs - 30", "120,84,52", false, "", false));
                    }
                    // Read as (Y, Z), the backrest outline starts at seat height 35 deep, from
                    // -D/2 + 10 to -D/2 + 45. It leans back so that at Hb it spans -D/2 - 25 to
                    // -D/2 + 10. The two X strings give it the chair width less 10 on each side.
                    d.Elems.Add(Ex("Lưng ghế", "YZ", new[] { "-D/2 + 10, Hs", "-D/2 + 45, Hs", "-D/2 + 10, Hb", "-D/2 - 25, Hb" }, "-W/2 + 10", "W/2 - 10", "150,108,70", false, false, "", false));
                    break;

                case 9:
                {
                    d.Name = "Bộ bàn ăn 4 ghế";
                    d.Category = "NOITHAT";
                    d.Note = "Bàn ăn chữ nhật + 4 ghế là family lồng \"Ghế ăn\" (Hs = H − 300). Gốc = tâm bàn.";
                    d.Params.AddRange(new[]
                    {
                        Pm("L", 1400, false, "1000", "2000", "", "L", "Dài bàn"),
                        Pm("B", 800, false, "700", "1000", "", "L", "Rộng bàn"),
                        Pm("H", 750, false, "700", "780", "", "L", "Cao bàn"),
                        Pm("Kg", 300, false, "150", "450", "", "L", "Ghế lùi khỏi mép bàn")
                    });
                    d.Elems.Add(Bx("Mặt bàn", "-L/2", "L/2", "-B/2", "B/2", "H - 30", "H", "176,132,90", true, "", false));
                    // The sign strings sx and sy multiply a leg centre set 60 in from each edge,
                    // placing one leg in each quadrant. With L = 1400 and B = 800 the centres are
                    // at (±640, ±340), and each leg is 60 square under the 30-thick top.
                    foreach (string sx in new[] { "-1", "1" })
                    {
                        foreach (string sy in new[] { "-1", "1" })
                        {
                            d.Elems.Add(Bx("Chân bàn", sx + "*(L/2 - 60) - 30", sx + "*(L/2 - 60) + 30", sy + "*(B/2 - 60) - 30", sy + "*(B/2 - 60) + 30", "0", "H - 30", "120,84,52", false, "", false));
                        }
                    }
                    int no = 0;
                    // Each row gives X, Y and a rotation for one chair. At the defaults, -B/2 - Kg
                    // + 230 is -470. Since 230 is half the chair template's default depth of 460,
                    // the seat spans -700 to -240 and its back edge lies Kg beyond the table edge.
                    // The far pair is turned by 180, so their backs also face away from the table.
                    foreach (var seat in new[]
                    {
                        new[] { "-L/4", "-B/2 - Kg + 230", "0" },
                        new[] { "L/4", "-B/2 - Kg + 230", "0" },
                        new[] { "-L/4", "B/2 + Kg - 230", "180" },
                        new[] { "L/4", "B/2 + Kg - 230", "180" }
                    })
                    {
                        // no is incremented before the name is built, so the chairs are named Ghế
                        // 1 to Ghế 4 in row order.
                        no++;
                        var chair = new Elem
                        {
                            Name = "Ghế " + no.ToString(),
                            Kind = "FAM",
                            Ref = "Ghế ăn",
                            X0 = seat[0],
                            Y0 = seat[1],
                            Z0 = "0",
                            A = seat[2]
                        };
                        // The mapping string gives the nested chair a seat height of H - 300. At
                        // the default table height that is 450, which is also the chair template's
                        // own default Hs.
                        chair.Map.Add("Hs = H - 300");
                        d.Elems.Add(chair);
                    }
                    break;
                }

                case 10:
                    d.Name = "Cột tròn trang trí";
                    d.Category = "THIETBI";
                    d.Note = "Cột tròn kiểu cổ điển: đế vuông, thân thon (khối xoay), mũ cột (khối xoay). Gốc = tâm chân cột.";
                    d.Params.AddRange(new[]
                    {
                        Pm("Dc", 300, false, "150", "800", "", "L", "Đường kính thân"),
                        Pm("H", 3000, false, "1500", "6000", "", "L", "Cao cột")
                    });
                    // Every size scales with Dc. The square base is 1.4 Dc wide and 0.4 Dc tall,
                    // which is 420 by 120 at the default of 300.
                    d.Elems.Add(Bx("Đế", "-Dc*0.7", "Dc*0.7", "-Dc*0.7", "Dc*0.7", "0", "Dc*0.4", "226,220,206", true, "", false));
                    // Read as radius and height, the shaft starts on the base top at 0.4 Dc with a
                    // 0.55 Dc radius. It pulls in to 0.5 Dc by 0.55 Dc, holds that to 0.35 H, then
                    // narrows to 0.44 Dc at H - 0.5 Dc. At the defaults the radii are 165, 150 and
                    // 132, at heights 120, 165, 1050 and 2850.
                    d.Elems.Add(Rv("Thân", "0", "0", new[] { "0, Dc*0.4", "Dc*0.55, Dc*0.4", "Dc*0.5, Dc*0.55", "Dc*0.5, H*0.35", "Dc*0.44, H - Dc*0.5", "0, H - Dc*0.5" }, "236,232,222", false, false));
                    // The capital picks up at H - 0.5 Dc, where the shaft ends. It widens to 0.72
                    // Dc (216) by H - 0.12 Dc and keeps that radius to H, so the column's top
                    // lands exactly at H.
                    d.Elems.Add(Rv("Mũ cột", "0", "0", new[] { "0, H - Dc*0.5", "Dc*0.5, H - Dc*0.5", "Dc*0.72, H - Dc*0.12", "Dc*0.72, H", "0, H" }, "226,220,206", false, true));
                    break;

                case 11:
                {
                    d.Name = "Chậu cây vuông – tròn";
                    d.Category = "NOITHAT";
                    d.Note = "Chậu cây: thân BLEND từ đáy vuông lên miệng tròn, lòng chậu BLEND rỗng. Gốc = tâm đáy.";
                    // Dm's fourth string is A. At that value the round mouth's diameter equals the
                    // side of the square base.
                    d.Params.AddRange(new[]
                    {
                        Pm("A", 400, false, "200", "1200", "", "L", "Cạnh đáy"),
                        Pm("Dm", 600, false, "A", "1600", "", "L", "Đường kính miệng"),
                        Pm("H", 600, false, "200", "1500", "", "L", "Cao chậu"),
                        Pm("T", 30, false, "15", "80", "", "L", "Dày thành")
                    });
                    // The body has two outlines. Pts holds the square base of side A centred on
                    // the origin, and Prof holds 24 points of the round mouth of diameter Dm, 15
                    // degrees apart. Z0 and Z1 give the heights 0 and H.
                    var body = new Elem { Name = "Thân chậu", Kind = "BLEND", Z0 = "0", Z1 = "H", Color = "176,112,82" };
                    body.Pts.AddRange(new[] { "-A/2, -A/2", "A/2, -A/2", "A/2, A/2", "-A/2, A/2" });
                    for (int i = 0; i < 24; i++)
                    {
                        string deg = (i * 15).ToString(IC);
                        body.Prof.Add("Dm/2*cos(" + deg + "), Dm/2*sin(" + deg + ")");
                    }
                    d.Elems.Add(body);
                    // The hollow is both outlines moved in by T. It starts T above the base, so a
                    // floor T thick remains, and rises to H + 10, ten past the rim, so it opens
                    // the top.
                    var hollow = new Elem { Name = "Lòng chậu", Kind = "BLEND", Z0 = "T", Z1 = "H + 10", Color = "90,70,50", Void = true, Plan = false };
                    hollow.Pts.AddRange(new[] { "-A/2 + T, -A/2 + T", "A/2 - T, -A/2 + T", "A/2 - T, A/2 - T", "-A/2 + T, A/2 - T" });
                    for (int i = 0; i < 24; i++)
                    {
                        string deg = (i * 15).ToString(IC);
                        hollow.Prof.Add("(Dm/2 - T)*cos(" + deg + "), (Dm/2 - T)*sin(" + deg + ")");
                    }
                    d.Elems.Add(hollow);
                    break;
                }

                case 12:
                {
                    d.Name = "Tay vịn cầu thang";
                    d.Category = "NOITHAT";
                    d.Note = "Tay vịn tròn quét theo đường 3D: đoạn ngang chiếu nghỉ, vế dốc theo L × Hv, đoạn ngang đầu trên; trụ đứng ở hai đầu vế. Gốc = chân vế, dọc +X.";
                    d.Params.AddRange(new[]
                    {
                        Pm("L", 3000, true, "900", "8000", "", "L", "Dài vế (mặt bằng)"),
                        Pm("Hv", 1800, true, "300", "4000", "", "L", "Cao vế"),
                        Pm("H", 900, false, "800", "1100", "", "L", "Cao tay vịn"),
                        Pm("Dt", 50, false, "32", "76", "", "L", "Ø tay vịn"),
                        Pm("E", 300, false, "0", "1000", "", "L", "Đoạn ngang hai đầu")
                    });
                    var rail = new Elem { Name = "Tay vịn", Kind = "SWEEP", Z0 = "H", Color = "150,104,64" };
                    // The path points carry X, Y and Z. There is a flat run of E before the foot
                    // of the flight, the climb from (0, 0, 0) to (L, 0, Hv), and a flat run of E
                    // at the top. Z0 = H sets the rail height. At the defaults the slope rises
                    // 1800 over 3000.
                    rail.Pts.AddRange(new[] { "-E, 0, 0", "0, 0, 0", "L, 0, Hv", "L + E, 0, Hv" });
                    // Sixteen points at 22.5-degree steps give a finer round section than the
                    // 12-point profiles elsewhere in this file.
                    for (int i = 0; i < 16; i++)
                    {
                        string deg = (i * 22.5).ToString(IC);
                        rail.Prof.Add("Dt/2*cos(" + deg + "), Dt/2*sin(" + deg + ")");
                    }
                    d.Elems.Add(rail);
                    // Both posts stop at H - Dt/2, the rail's centre height. One stands at the
                    // foot of the flight and the other at its top, lifted by Hv.
                    d.Elems.Add(Bx("Trụ dưới", "-20", "20", "-20", "20", "0", "H - Dt/2", "120,84,52", false, "", false));
                    d.Elems.Add(Bx("Trụ trên", "L - 20", "L + 20", "-20", "20", "Hv", "Hv + H - Dt/2", "120,84,52", false, "", false));
                    break;
                }

                case 13:
                {
                    d.Name = "Mái kính nghiêng";
                    d.Category = "THIETBI";
                    d.Note = "Mái che kính gắn tường: tấm kính + khung trên mặt tham chiếu NGHIÊNG (mặt làm việc), thanh treo quét đường 3D. Gốc = giữa mép gắn tường ở cao Z, mái vươn về −Y.";
                    // Lm is the slope length of a roof reaching B horizontally. With B = 1200 and
                    // Doc = 15 degrees, 1200 / cos 15 ≈ 1242.3.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 2400, false, "800", "6000", "", "L", "Rộng"),
                        Pm("B", 1200, false, "500", "2500", "", "L", "Vươn ra"),
                        Pm("Doc", 15, false, "0", "45", "", "L", "Độ dốc (độ)"),
                        Pm("Z", 2700, false, "2000", "4000", "", "L", "Cao mép gắn tường"),
                        Pm("Lm", 0, false, "", "", "B / cos(Doc)", "L", "Dài mặt mái (tính)")
                    });
                    // Mặt mái is placed by a point and angles rather than a single offset. It is
                    // anchored at the left end of the wall edge, (-W/2, 0, Z), with its tilt
                    // written as Doc + 180. The glass and frames below use its own X and Y: X runs
                    // 0 to W from the anchor and Y runs 0 to Lm along the slope.
                    d.Planes.Add(new Plane { Name = "Mặt mái", Axis = "P", Pt = "-W/2, 0, Z", Ang = "0", Tilt = "Doc + 180", Formula = "0" });
                    // The glass is 12 thick in the plane's own Z. It is tied to Mặt mái by setting
                    // WP after the helper returns, and each frame bar below repeats that step.
                    var glass = Ex("Tấm kính", "XY", new[] { "0, 0", "W, 0", "W, Lm", "0, Lm" }, "0", "12", "150,190,214", true, false, "", true);
                    glass.WP = "Mặt mái";
                    d.Elems.Add(glass);
                    // The three bars are 40 wide: one along each side edge and one across the
                    // outer end at Lm. Each spans -40 to 0 across the plane, on the opposite side
                    // from the glass's 0 to 12.
                    foreach (var bar in new[]
                    {
                        new[] { "0, 0", "40, 0", "40, Lm", "0, Lm" },
                        new[] { "W - 40, 0", "W, 0", "W, Lm", "W - 40, Lm" },
                        new[] { "0, Lm - 40", "W, Lm - 40", "W, Lm", "0, Lm" }
                    })
                    {
                        var frame = Ex("Khung", "XY", bar, "-40", "0", "90,94,100", false, false, "", false);
                        frame.WP = "Mặt mái";
                        d.Elems.Add(frame);
                    }
                    foreach (string x in new[] { "-W/2 + 20", "W/2 - 20" })
                    {
                        var hanger = new Elem { Name = "Thanh treo", Kind = "SWEEP", Z0 = "0", Color = "90,94,100", Plan = false };
                        // Each hanger is a straight 3D path, 20 in from one glass side. It runs
                        // from 600 above the wall-edge height Z down to a point 60 short of the
                        // reach, at Z - B*tan(Doc) + 40. At the defaults that is from 3300 down to
                        // about 2418.5 at Y = -1140, since tan 15 ≈ 0.268.
                        hanger.Pts.AddRange(new[] { x + ", 0, Z + 600", x + ", -B + 60, Z - B*tan(Doc) + 40" });
                        for (int i = 0; i < 8; i++)
                        {
                            string deg = (i * 45).ToString(IC);
                            hanger.Prof.Add("8*cos(" + deg + "), 8*sin(" + deg + ")");
                        }
                        d.Elems.Add(hanger);
                    }
                    break;
                }

                case 14:
                    d.Name = "Cửa cuốn";
                    d.Category = "CUA";
                    d.Note = "Cửa cuốn nhôm: hai ray dẫn hướng, hộp cuốn trên, nan cửa là mảng theo chiều cao (số nan theo công thức). Mặt Phải / Giữa / Đáy hộp do ràng buộc. Gốc = tâm ô cửa trên tim tường, cửa lắp phía +Y.";
                    // Nn counts whole slat steps in the clear height below the box: (3000 - 350) /
                    // 80 = 33.125, rounded down to 33.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 3000, false, "1500", "6000", "", "L", "Rộng ô cửa"),
                        Pm("H", 3000, false, "2000", "5000", "", "L", "Cao ô cửa"),
                        Pm("T", 220, true, "60", "", "", "L", "Dày tường (tự lấy khi đặt)"),
                        Pm("Hh", 350, false, "250", "600", "", "L", "Cao hộp cuốn"),
                        Pm("Lb", 80, false, "50", "120", "", "L", "Bước nan"),
                        Pm("Nn", 0, false, "", "", "rounddown((H - Hh) / Lb)", "N", "Số nan (tính)")
                    });
                    // Phải, Giữa and Đáy hộp are given plain numbers and, unlike the other planes,
                    // true as their fourth argument. The constraints below relate them to Trái,
                    // Đỉnh, W and Hh. Phải's 1500 is 3000 / 2, half the default W.
                    d.Planes.AddRange(new[]
                    {
                        Pl("Trái", "X", "-W/2", false),
                        Pl("Phải", "X", "1500", true),
                        Pl("Giữa", "X", "0", true),
                        Pl("Ngoài", "Y", "-T/2", false),
                        Pl("Trong", "Y", "T/2", false),
                        Pl("Đỉnh", "Z", "H", false),
                        Pl("Đáy hộp", "Z", "2600", true)
                    });
                    // The DIM pairs relate Trái to Phải through W and Đáy hộp to Đỉnh through Hh.
                    // EQ lists Giữa between Trái and Phải, matching the note's equal spacing. With
                    // the defaults, Hh below Đỉnh is 3000 - 350 = 2650.
                    d.Cons.AddRange(new[]
                    {
                        Cn("DIM", "Trái, Phải", "W"),
                        Cn("EQ", "Trái, Giữa, Phải", ""),
                        Cn("DIM", "Đáy hộp, Đỉnh", "Hh")
                    });
                    // The guide rails run from the floor to the box bottom on the Trong side. Each
                    // slat is Lb - 4 tall, leaving 4 between slats, and is repeated Nn times at a
                    // Z step of Lb. The 33rd slat starts at 32 × 80 = 2560 and ends at 2636. In
                    // the motor's Z0, [Đáy hộp] is bracketed inside a longer expression, whereas
                    // the same plane name standing alone is not.
                    d.Elems.AddRange(new[]
                    {
                        Bx("Ray trái", "Trái", "Trái + 60", "Trong", "Trong + 80", "0", "Đáy hộp", "150,154,160", true, "", false),
                        Bx("Ray phải", "Phải - 60", "Phải", "Trong", "Trong + 80", "0", "Đáy hộp", "150,154,160", true, "", false),
                        Bx("Hộp cuốn", "Trái - 40", "Phải + 40", "Trong", "Trong + 320", "Đáy hộp", "Đỉnh", "196,198,204", false, "", false),
                        Arr(Bx("Nan cửa", "Trái + 50", "Phải - 50", "Trong + 30", "Trong + 50", "0", "Lb - 4", "176,182,190", false, "", false), "Nn", "0, 0, Lb"),
                        Bx("Mô tơ", "Giữa - 150", "Giữa + 150", "Trong + 100", "Trong + 260", "[Đáy hộp] + 40", "Đỉnh - 40", "90,94,100", false, "", false),
                        new Elem { Name = "Đường cửa (mặt bằng)", Kind = "LINE", X0 = "Trái", Y0 = "Trong + 40", X1 = "Phải", Y1 = "Trong + 40" }
                    });
                    d.Types.Add(new FType { Name = "CC3000x3000", Values = { ["W"] = 3000, ["H"] = 3000 } });
                    d.Types.Add(new FType { Name = "CC4500x3200", Values = { ["W"] = 4500, ["H"] = 3200 } });
                    break;

                case 15:
                    d.Name = "Lam che nắng ngang";
                    d.Category = "THIETBI";
                    d.Note = "Lam nhôm ngang che nắng: hai khung bên, nan lam nghiêng góc Ag (khối đùn mặt YZ) là mảng theo chiều cao, số nan theo khoảng Kc. Gốc = giữa mép dưới trên mặt tường, lam vươn về −Y.";
                    // Nl fits slats Kc apart, with the first slat's section at Kc/2. (1800 - 75) /
                    // 150 = 11.5 rounds down to 11, and adding one for the first slat gives 12.
                    // The last slat then sits at 75 + 11 × 150 = 1725.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 2400, false, "600", "6000", "", "L", "Rộng"),
                        Pm("H", 1800, false, "400", "4000", "", "L", "Cao"),
                        Pm("B", 150, false, "60", "400", "", "L", "Bản lam"),
                        Pm("Kc", 150, false, "60", "600", "", "L", "Khoảng lam"),
                        Pm("Ag", 30, false, "-80", "80", "", "L", "Góc nghiêng (độ)"),
                        Pm("Nl", 0, false, "", "", "rounddown((H - Kc/2) / Kc) + 1", "N", "Số nan (tính)")
                    });
                    // Each side frame is 40 wide and B + 40 deep, reaching out along -Y from the
                    // wall face at Y = 0.
                    d.Elems.Add(Bx("Khung trái", "-W/2", "-W/2 + 40", "-B - 40", "0", "0", "H", "120,124,130", true, "", false));
                    d.Elems.Add(Bx("Khung phải", "W/2 - 40", "W/2", "-B - 40", "0", "0", "H", "120,124,130", true, "", false));
                    // Each slat is extruded between the inner faces of the side frames and
                    // repeated Nl times at a Z step of Kc. Its YZ section comes from RotRect with
                    // the angle string Ag.
                    d.Elems.Add(Arr(Ex("Nan lam", "YZ", RotRect("-B/2 - 20", "Kc/2", "B/2", "10", "Ag"), "-W/2 + 40", "W/2 - 40", "196,200,206", false, false, "", false), "Nl", "0, 0, Kc"));
                    d.Types.Add(new FType { Name = "Lam 2400x1800", Values = { ["W"] = 2400, ["H"] = 1800 } });
                    break;

                case 16:
                    d.Name = "Lam đứng";
                    d.Category = "THIETBI";
                    d.Note = "Lam đứng mặt dựng: thanh trên / dưới, lá lam xoay góc Ag trong mặt bằng là mảng dọc chiều dài theo khoảng Kc. Gốc = giữa chân, lam vươn về −Y.";
                    // Nl: (3000 - 40) / 300 = 9.87 rounds down to 9, and adding one gives 10
                    // blades. The first blade's section is at X = -L/2 + Tl/2 = -1480, so a step
                    // of Kc puts the last at -1480 + 9 × 300 = 1220.
                    d.Params.AddRange(new[]
                    {
                        Pm("L", 3000, true, "600", "12000", "", "L", "Dài"),
                        Pm("H", 2400, false, "600", "6000", "", "L", "Cao"),
                        Pm("B", 200, false, "60", "600", "", "L", "Bản lam"),
                        Pm("Tl", 40, false, "15", "120", "", "L", "Dày lá lam"),
                        Pm("Kc", 300, false, "100", "1200", "", "L", "Khoảng lam"),
                        Pm("Ag", 30, false, "-90", "90", "", "L", "Góc xoay (độ)"),
                        Pm("Nl", 0, false, "", "", "rounddown((L - Tl) / Kc) + 1", "N", "Số lá (tính)")
                    });
                    // The top and bottom bars are 50 tall and 60 deep, centred on Y = -B/2, the
                    // middle of the blade depth.
                    d.Elems.Add(Bx("Thanh dưới", "-L/2", "L/2", "-B/2 - 30", "-B/2 + 30", "0", "50", "120,124,130", false, "", false));
                    d.Elems.Add(Bx("Thanh trên", "-L/2", "L/2", "-B/2 - 30", "-B/2 + 30", "H - 50", "H", "120,124,130", false, "", false));
                    // The blades are extruded in Z from 50 to H - 50, between the two bars, and
                    // repeated Nl times along X by Kc.
                    d.Elems.Add(Arr(Ex("Lá lam", "XY", RotRect("-L/2 + Tl/2", "-B/2", "Tl/2", "B/2", "Ag"), "50", "H - 50", "200,170,120", true, false, "", false), "Nl", "Kc, 0, 0"));
                    break;

                case 17:
                {
                    d.Name = "Tủ bếp dưới";
                    d.Category = "NOITHAT";
                    d.Note = "Tủ bếp dưới + mặt đá: chân lùi, thân tủ, cánh là mảng (số cánh theo chiều dài), chậu rửa khoét bằng khối rỗng, bếp từ bật / tắt. Gốc = giữa mép tường, mặt tủ về +Y.";
                    // Nc rounds W / 600 to a whole number of doors, never fewer than one, and Cw
                    // splits W evenly among them. W = 2400 gives 4 doors of 600, and the 3000 type
                    // gives 5 doors of 600.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 2400, true, "600", "6000", "", "L", "Dài"),
                        Pm("D", 600, false, "450", "700", "", "L", "Sâu"),
                        Pm("H", 850, false, "750", "950", "", "L", "Cao mặt đá"),
                        Pm("Tt", 30, false, "15", "60", "", "L", "Dày mặt đá"),
                        Pm("Hc", 100, false, "60", "200", "", "L", "Cao chân"),
                        Pm("Nc", 0, false, "", "", "max(1, round(W / 600))", "N", "Số cánh (tính)"),
                        Pm("Cw", 0, false, "", "", "W / Nc", "L", "Rộng cánh (tính)"),
                        Pm("Chau", 1, true, "", "", "", "B", "Có chậu rửa"),
                        Pm("Bep", 1, true, "", "", "", "B", "Có bếp từ")
                    });
                    // The plinth is set back from the carcass front (D - 70 against D - 20). The
                    // carcass then runs from Hc up to the underside of the stone top.
                    d.Elems.Add(Bx("Chân tủ", "-W/2", "W/2", "0", "D - 70", "0", "Hc", "60,60,64", false, "", false));
                    d.Elems.Add(Bx("Thân tủ", "-W/2", "W/2", "0", "D - 20", "Hc", "H - Tt", "226,214,196", false, "", false));
                    // Doors and handles are drawn once in the leftmost slot, each door 2 short of
                    // both slot edges, and repeated Nc times by Cw along X. With Nc = 4 the
                    // handles are centred at -900, -300, 300 and 900.
                    d.Elems.Add(Arr(Bx("Cánh tủ", "-W/2 + 2", "-W/2 + Cw - 2", "D - 20", "D", "Hc + 2", "H - Tt - 2", "200,172,136", false, "", false), "Nc", "Cw, 0, 0"));
                    d.Elems.Add(Arr(Bx("Tay nắm", "-W/2 + Cw/2 - 60", "-W/2 + Cw/2 + 60", "D", "D + 20", "H - Tt - 60", "H - Tt - 40", "196,198,204", false, "", false), "Nc", "Cw, 0, 0"));
                    d.Elems.Add(Bx("Mặt đá", "-W/2", "W/2", "0", "D + 20", "H - Tt", "H", "214,210,202", true, "", false));
                    // The sink is a box marked Void after Bx returns. It spans -W/2 + 250 to -W/2
                    // + 1000, which is -950 to -200 at W = 2400, and cuts from 220 below the top
                    // to 1 above it. The sink, the tap and the plan outline all put Chau in their
                    // visibility slot.
                    var sink = Bx("Chậu rửa", "-W/2 + 250", "-W/2 + 1000", "120", "D - 100", "H - 220", "H + 1", "200,204,208", false, "Chau", false);
                    sink.Void = true;
                    d.Elems.Add(sink);
                    d.Elems.Add(Bx("Vòi rửa", "-W/2 + 600", "-W/2 + 650", "50", "100", "H", "H + 250", "196,198,204", false, "Chau", false));
                    // The hob sits on the stone from H to H + 8 at the right-hand end, from W/2 -
                    // 800 to W/2 - 100 (400 to 1100 at the defaults). It carries Bep in its
                    // visibility slot.
                    d.Elems.Add(Bx("Bếp từ", "W/2 - 800", "W/2 - 100", "100", "D - 80", "H", "H + 8", "30,30,34", false, "Bep", false));
                    d.Elems.Add(new Elem { Name = "Chậu (mặt bằng)", Kind = "RECT", X0 = "-W/2 + 250", X1 = "-W/2 + 1000", Y0 = "120", Y1 = "D - 100", Visible = "Chau" });
                    d.Types.Add(new FType { Name = "Tủ dưới 2400", Values = { ["W"] = 2400 } });
                    d.Types.Add(new FType { Name = "Tủ dưới 3000", Values = { ["W"] = 3000 } });
                    break;
                }

                case 18:
                    d.Name = "Tủ bếp trên";
                    d.Category = "NOITHAT";
                    d.Note = "Tủ bếp treo tường: đáy tủ ở cao Zd, cánh là mảng theo chiều dài. Gốc = giữa mép tường, mặt tủ về +Y.";
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 2400, true, "300", "6000", "", "L", "Dài"),
                        Pm("D", 350, false, "250", "450", "", "L", "Sâu"),
                        Pm("H", 700, false, "300", "1000", "", "L", "Cao tủ"),
                        Pm("Zd", 1500, false, "1300", "1800", "", "L", "Cao đáy tủ"),
                        Pm("Nc", 0, false, "", "", "max(1, round(W / 600))", "N", "Số cánh (tính)"),
                        Pm("Cw", 0, false, "", "", "W / Nc", "L", "Rộng cánh (tính)")
                    });
                    d.Elems.Add(Bx("Thân tủ", "-W/2", "W/2", "0", "D - 20", "Zd", "Zd + H", "226,214,196", true, "", false));
                    // The body hangs from Zd to Zd + H. Doors, handles and the Nc and Cw formulas
                    // work as in the base unit, with the handles 30 to 50 above the unit's bottom.
                    d.Elems.Add(Arr(Bx("Cánh tủ", "-W/2 + 2", "-W/2 + Cw - 2", "D - 20", "D", "Zd + 2", "Zd + H - 2", "200,172,136", false, "", false), "Nc", "Cw, 0, 0"));
                    d.Elems.Add(Arr(Bx("Tay nắm", "-W/2 + Cw/2 - 60", "-W/2 + Cw/2 + 60", "D", "D + 20", "Zd + 30", "Zd + 50", "196,198,204", false, "", false), "Nc", "Cw, 0, 0"));
                    d.Types.Add(new FType { Name = "Tủ trên 2400", Values = { ["W"] = 2400 } });
                    break;

                case 19:
                {
                    d.Name = "Cầu thang sắt";
                    d.Category = "THIETBI";
                    d.Note = "Cầu thang thép một vế: hai dầm thang (khối đùn mặt XZ), bậc là mảng theo bước (Run, cao bậc), trụ lan can mảng, tay vịn quét đường 3D. Gốc = chân vế giữa bề rộng, lên theo +X.";
                    // Nb rounds H / 175: 3000 / 175 = 17.14 rounds to 17. Then Hb = 3000 / 17 ≈
                    // 176.5, and the plan length is Lv = 17 × 270 = 4590.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 900, false, "600", "1500", "", "L", "Rộng vế"),
                        Pm("H", 3000, true, "1000", "5000", "", "L", "Cao vế"),
                        Pm("Run", 270, false, "220", "320", "", "L", "Bề rộng bậc"),
                        Pm("Nb", 0, false, "", "", "round(H / 175)", "N", "Số bậc (tính)"),
                        Pm("Hb", 0, false, "", "", "H / Nb", "L", "Cao bậc (tính)"),
                        Pm("Lv", 0, false, "", "", "Nb * Run", "L", "Dài vế (tính)"),
                        Pm("Ht", 900, false, "800", "1100", "", "L", "Cao tay vịn")
                    });
                    // Each stringer outline is a band along the slope from (0, 0) to (Lv, H). The
                    // fourth point, 220 × Lv / H along the floor (about 336.6 at the defaults), is
                    // where the line through (Lv, H - 220) parallel to the slope meets Z = 0. This
                    // keeps the band 220 deep in Z all along.
                    d.Elems.Add(Ex("Dầm thang trái", "XZ", new[] { "0, 0", "Lv, H", "Lv, H - 220", "220 * Lv / H, 0" }, "-W/2 - 12", "-W/2", "60,62,66", false, false, "", false));
                    d.Elems.Add(Ex("Dầm thang phải", "XZ", new[] { "0, 0", "Lv, H", "Lv, H - 220", "220 * Lv / H, 0" }, "W/2", "W/2 + 12", "60,62,66", false, false, "", false));
                    // Nb - 1 treads are placed. The first spans X 0 to Run with its top at Hb, and
                    // each next one is Run further and Hb higher. At the defaults the 16th starts
                    // at X 4050 with its top near 2823.5, one riser below H.
                    d.Elems.Add(Arr(Bx("Bậc", "0", "Run", "-W/2", "W/2", "Hb - 30", "Hb", "70,74,80", true, "", false), "Nb - 1", "Run, 0, Hb"));
                    // The posts use the same count and step. Each is centred at Run/2 on its
                    // tread, rises Ht above it, and stands just outside the right stringer, at W/2
                    // + 20 to W/2 + 50.
                    d.Elems.Add(Arr(Bx("Trụ lan can", "Run/2 - 15", "Run/2 + 15", "W/2 + 20", "W/2 + 50", "Hb", "Hb + Ht", "60,62,66", false, "", false), "Nb - 1", "Run, 0, Hb"));
                    var rail = new Elem { Name = "Tay vịn", Kind = "SWEEP", Z0 = "Hb + Ht", Color = "150,104,64", Plan = false };
                    // The rail's end X, (Nb - 1.5) × Run, equals Run/2 + (Nb - 2) × Run, the
                    // centre of the last post. Its rise, (Nb - 2) × Hb, is that post's offset from
                    // the first. With Z0 at Hb + Ht, the rail therefore joins the tops of the
                    // first and last posts along their centre line, Y = W/2 + 35.
                    rail.Pts.AddRange(new[] { "Run/2, W/2 + 35, 0", "(Nb - 1.5) * Run, W/2 + 35, (Nb - 2) * Hb" });
                    for (int i = 0; i < 12; i++)
                    {
                        string deg = (i * 30).ToString(IC);
                        rail.Prof.Add("25*cos(" + deg + "), 25*sin(" + deg + ")");
                    }
                    d.Elems.Add(rail);
                    d.Types.Add(new FType { Name = "Thang 900 / tầng 3000", Values = { ["W"] = 900 } });
                    break;
                }

                case 20:
                    d.Name = "Kệ sách";
                    d.Category = "NOITHAT";
                    d.Note = "Kệ sách gỗ: hai hông, đợt kệ là mảng chia đều chiều cao (số ngăn Nk), vách giữa căn đều giữa hai hông bằng ràng buộc EQ (hiện khi W > 1000). Gốc = giữa mép tường, mặt kệ về +Y.";
                    // Kh spaces Nk + 1 boards across H - T: (1800 - 18) / 5 = 356.4. The shelves
                    // start at 0, 356.4, … up to 1782, and the top of that last board, 1782 + 18,
                    // meets H.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 900, true, "400", "2400", "", "L", "Rộng"),
                        Pm("D", 300, false, "200", "450", "", "L", "Sâu"),
                        Pm("H", 1800, false, "600", "2600", "", "L", "Cao"),
                        Pm("T", 18, false, "12", "40", "", "L", "Dày ván"),
                        Pm("Nk", 5, false, "1", "12", "", "N", "Số ngăn"),
                        Pm("Kh", 0, false, "", "", "(H - T) / Nk", "L", "Cao ngăn (tính)")
                    });
                    d.Planes.AddRange(new[]
                    {
                        Pl("Trái", "X", "-W/2", false),
                        Pl("Phải", "X", "W/2", false),
                        Pl("Vách giữa", "X", "0", true)
                    });
                    // EQ lists Vách giữa between Trái and Phải. Since Trái and Phải are symmetric
                    // about 0, the plane's formula of 0 is already the midpoint.
                    d.Cons.Add(Cn("EQ", "Trái, Vách giữa, Phải", ""));
                    d.Elems.Add(Bx("Hông trái", "Trái", "Trái + T", "0", "D", "0", "H", "176,132,90", true, "", false));
                    d.Elems.Add(Bx("Hông phải", "Phải - T", "Phải", "0", "D", "0", "H", "176,132,90", true, "", false));
                    d.Elems.Add(Bx("Lưng kệ", "Trái + T", "Phải - T", "0", "6", "0", "H", "150,110,74", false, "", false));
                    // The board is drawn once from Z 0 to T and repeated Nk + 1 times at a step of
                    // Kh, so there is a board at both the bottom and the top.
                    d.Elems.Add(Arr(Bx("Đợt kệ", "Trái + T", "Phải - T", "6", "D", "0", "T", "190,146,100", false, "", false), "Nk + 1", "0, 0, Kh"));
                    // The partition takes its X from the plane through the bracketed name and runs
                    // between the bottom and top boards, from T to H - T. It is shown only when W
                    // > 1000, so the Kệ 1600 type has it and Kệ 900 does not.
                    d.Elems.Add(Bx("Vách giữa", "[Vách giữa] - T/2", "[Vách giữa] + T/2", "6", "D", "T", "H - T", "176,132,90", true, "W > 1000", false));
                    d.Types.Add(new FType { Name = "Kệ 900", Values = { ["W"] = 900, ["Nk"] = 5 } });
                    d.Types.Add(new FType { Name = "Kệ 1600", Values = { ["W"] = 1600, ["Nk"] = 6 } });
                    break;

                case 21:
                    d.Name = "Giường đôi";
                    d.Category = "NOITHAT";
                    d.Note = "Giường đôi: khung, nệm, đầu giường, hai gối (mảng). Gốc = giữa mép đầu giường (tường), giường về +Y.";
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 1800, false, "1000", "2200", "", "L", "Rộng nệm"),
                        Pm("L", 2000, false, "1800", "2200", "", "L", "Dài nệm"),
                        Pm("Hg", 480, false, "300", "650", "", "L", "Cao mặt nệm"),
                        Pm("Hd", 1000, false, "600", "1400", "", "L", "Cao đầu giường")
                    });
                    // The frame overhangs the mattress by 40 on each side and runs to L + 100. The
                    // headboard takes Y 0 to 60 and the mattress starts at 80, leaving 20 between
                    // them.
                    d.Elems.Add(Bx("Khung giường", "-W/2 - 40", "W/2 + 40", "60", "L + 100", "100", "Hg - 200", "150,110,74", true, "", false));
                    d.Elems.Add(Bx("Đầu giường", "-W/2 - 40", "W/2 + 40", "0", "60", "0", "Hd", "120,84,52", true, "", false));
                    d.Elems.Add(Bx("Nệm", "-W/2", "W/2", "80", "L + 80", "Hg - 200", "Hg", "236,232,222", false, "", false));
                    // Each pillow is 560 wide, 400 deep and 120 tall, resting on the mattress. The
                    // first is centred at -W/4 and its copy sits W/2 to the right, so at W = 1800
                    // the centres are at -450 and 450.
                    d.Elems.Add(Arr(Bx("Gối", "-W/4 - 280", "-W/4 + 280", "120", "520", "Hg", "Hg + 120", "246,246,244", true, "", false), "2", "W/2, 0, 0"));
                    d.Elems.Add(new Elem { Name = "Mép chăn (mặt bằng)", Kind = "LINE", X0 = "-W/2", Y0 = "700", X1 = "W/2", Y1 = "700" });
                    d.Types.Add(new FType { Name = "Giường 1600", Values = { ["W"] = 1600 } });
                    d.Types.Add(new FType { Name = "Giường 1800", Values = { ["W"] = 1800 } });
                    break;

                case 22:
                    d.Name = "Sofa băng";
                    d.Category = "NOITHAT";
                    d.Note = "Sofa băng: đế, hai tay vịn, đệm ngồi và đệm lưng là mảng theo số chỗ Ns. Gốc = giữa mép lưng, mặt ngồi về +Y.";
                    // Cs works out to (2100 - 2 × 160) / 3 ≈ 593.3 per seat; the two-seat type
                    // gives (1500 - 320) / 2 = 590.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 2100, false, "900", "3600", "", "L", "Dài"),
                        Pm("D", 900, false, "700", "1100", "", "L", "Sâu"),
                        Pm("Hs", 420, false, "350", "500", "", "L", "Cao mặt ngồi"),
                        Pm("Hb", 800, false, "Hs + 200", "1100", "", "L", "Cao lưng"),
                        Pm("Tay", 160, false, "60", "300", "", "L", "Bản tay vịn"),
                        Pm("Ns", 3, false, "1", "5", "", "N", "Số chỗ"),
                        Pm("Cs", 0, false, "", "", "(W - 2*Tay) / Ns", "L", "Rộng một chỗ (tính)")
                    });
                    d.Elems.Add(Bx("Đế sofa", "-W/2", "W/2", "0", "D", "80", "Hs - 120", "110,96,86", true, "", false));
                    d.Elems.Add(Bx("Tay trái", "-W/2", "-W/2 + Tay", "0", "D", "80", "Hs + 180", "110,96,86", false, "", false));
                    d.Elems.Add(Bx("Tay phải", "W/2 - Tay", "W/2", "0", "D", "80", "Hs + 180", "110,96,86", false, "", false));
                    // Each cushion is drawn in the first seat slot with 5 clear on either side,
                    // and repeated Ns times by Cs, so together they fill the span between the
                    // arms. Seat cushions run from Y 200 to D - 10, and back cushions from 20 to
                    // 200.
                    d.Elems.Add(Arr(Bx("Đệm ngồi", "-W/2 + Tay + 5", "-W/2 + Tay + Cs - 5", "200", "D - 10", "Hs - 120", "Hs", "150,134,120", false, "", false), "Ns", "Cs, 0, 0"));
                    d.Elems.Add(Arr(Bx("Đệm lưng", "-W/2 + Tay + 5", "-W/2 + Tay + Cs - 5", "20", "200", "Hs - 120", "Hb", "140,124,110", false, "", false), "Ns", "Cs, 0, 0"));
                    d.Types.Add(new FType { Name = "Sofa 3 chỗ", Values = { ["W"] = 2100, ["Ns"] = 3 } });
                    d.Types.Add(new FType { Name = "Sofa 2 chỗ", Values = { ["W"] = 1500, ["Ns"] = 2 } });
                    break;

                case 23:
                {
                    d.Name = "Máy lạnh treo tường";
                    d.Category = "THIETBI";
                    d.Note = "Dàn lạnh treo tường: thân là khối đùn mặt YZ (mặt trước vát), khe gió khoét bằng khối rỗng, cánh đảo gió. Gốc = giữa mép tường ở sàn, máy về +Y.";
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 900, false, "700", "1300", "", "L", "Dài"),
                        Pm("H", 300, false, "250", "350", "", "L", "Cao"),
                        Pm("D", 220, false, "180", "300", "", "L", "Sâu"),
                        Pm("Zd", 2300, false, "1800", "3000", "", "L", "Cao đáy máy")
                    });
                    // Read as (Y, Z), the body runs from the wall at Zd along the bottom to D - 40
                    // and chamfers up to D at Zd + 60. It rises to Zd + H - 40, chamfers back to D
                    // - 60 at the top, and returns to the wall. The X strings extend it over the
                    // full length W.
                    d.Elems.Add(Ex("Thân máy", "YZ", new[] { "0, Zd", "D - 40, Zd", "D, Zd + 60", "D, Zd + H - 40", "D - 60, Zd + H", "0, Zd + H" }, "-W/2", "W/2", "244,244,242", false, false, "", false));
                    // The vent reaches 1 below the underside (Zd - 1) and 1 past the front (D +
                    // 1), so it opens through both faces. It stops 60 short of each end.
                    var vent = Ex("Khe gió", "YZ", new[] { "D - 90, Zd - 1", "D + 1, Zd - 1", "D + 1, Zd + 40", "D - 90, Zd + 40" }, "-W/2 + 60", "W/2 - 60", "200,200,200", false, true, "", false);
                    d.Elems.Add(vent);
                    d.Elems.Add(Bx("Cánh đảo gió", "-W/2 + 70", "W/2 - 70", "D - 60", "D - 10", "Zd + 8", "Zd + 14", "220,220,218", false, "", false));
                    // The plan shows only the footprint, W by D out from the wall.
                    d.Elems.Add(new Elem { Name = "Hình chiếu (mặt bằng)", Kind = "RECT", X0 = "-W/2", X1 = "W/2", Y0 = "0", Y1 = "D" });
                    d.Types.Add(new FType { Name = "9000 BTU", Values = { ["W"] = 800 } });
                    d.Types.Add(new FType { Name = "18000 BTU", Values = { ["W"] = 1000, ["H"] = 320 } });
                    break;
                }

                case 24:
                    d.Name = "Cửa sổ lùa hai cánh";
                    d.Category = "CUASO";
                    d.Note = "Cửa sổ nhôm lùa hai cánh trên hai ray: mặt Phải do kích thước W, mặt Giữa căn đều (EQ) — hai cánh chồng nhau ở Giữa. Gốc = tâm ô cửa trên tim tường; Z từ bậu.";
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 1600, false, "800", "3000", "", "L", "Rộng"),
                        Pm("H", 1400, false, "600", "2400", "", "L", "Cao"),
                        Pm("T", 220, true, "60", "", "", "L", "Dày tường"),
                        Pm("F", 50, false, "30", "100", "", "L", "Bản khung nhôm"),
                        Pm("Sau", 90, false, "60", "T", "", "L", "Sâu khung")
                    });
                    // Phải and Giữa are plain numbers with true as their fourth argument; 800 is
                    // half the default W of 1600. The DIM and EQ entries below relate them to Trái
                    // and W.
                    d.Planes.AddRange(new[]
                    {
                        Pl("Trái", "X", "-W/2", false),
                        Pl("Phải", "X", "800", true),
                        Pl("Giữa", "X", "0", true),
                        Pl("Mặt", "Y", "-Sau/2", false),
                        Pl("Lưng", "Y", "Sau/2", false)
                    });
                    d.Cons.AddRange(new[]
                    {
                        Cn("DIM", "Trái, Phải", "W"),
                        Cn("EQ", "Trái, Giữa, Phải", "")
                    });
                    // The two sashes overlap over Giữa ± F/2 and sit on opposite sides of Y = 0.
                    // With Sau = 90, the outer sash spans Y -37 to -4 and the inner 4 to 37,
                    // leaving 8 between them. Each glass pane lies within its sash's depth and
                    // starts 2 × F above the sill. The plan lines mark the rails at Y -10 and 10,
                    // each reaching into the overlap at Giữa ± F/2.
                    d.Elems.AddRange(new[]
                    {
                        Bx("Khung trái", "Trái", "Trái + F", "Mặt", "Lưng", "0", "H", "64,68,74", true, "", false),
                        Bx("Khung phải", "Phải - F", "Phải", "Mặt", "Lưng", "0", "H", "64,68,74", true, "", false),
                        Bx("Khung dưới", "Trái", "Phải", "Mặt", "Lưng", "0", "F", "64,68,74", false, "", false),
                        Bx("Khung trên", "Trái", "Phải", "Mặt", "Lưng", "H - F", "H", "64,68,74", false, "", false),
                        Bx("Cánh ngoài", "Trái + F", "Giữa + F/2", "Mặt + 8", "-4", "F", "H - F", "90,94,100", false, "", false),
                        Bx("Cánh trong", "Giữa - F/2", "Phải - F", "4", "Lưng - 8", "F", "H - F", "90,94,100", false, "", false),
                        Bx("Kính ngoài", "Trái + 2*F", "Giữa - F/2", "Mặt + 18", "-14", "2*F", "H - 2*F", "150,190,214", false, "", true),
                        Bx("Kính trong", "Giữa + 3*F/2", "Phải - 2*F", "14", "Lưng - 18", "2*F", "H - 2*F", "150,190,214", false, "", true),
                        new Elem { Name = "Ray ngoài (mặt bằng)", Kind = "LINE", X0 = "Trái", Y0 = "-10", X1 = "Giữa + F/2", Y1 = "-10" },
                        new Elem { Name = "Ray trong (mặt bằng)", Kind = "LINE", X0 = "Giữa - F/2", Y0 = "10", X1 = "Phải", Y1 = "10" }
                    });
                    d.Types.Add(new FType { Name = "SL1600x1400", Values = { ["W"] = 1600, ["H"] = 1400 } });
                    d.Types.Add(new FType { Name = "SL2400x1600", Values = { ["W"] = 2400, ["H"] = 1600 } });
                    break;

                case 25:
                {
                    d.Name = "Bàn tròn và ghế";
                    d.Category = "NOITHAT";
                    d.Note = "Bàn ăn tròn: mặt bàn + chân trụ là khối xoay; ghế là family lồng \"Ghế ăn\" xếp đều quanh tâm bằng MẢNG TRÒN (số ghế Ng). Gốc = tâm bàn.";
                    d.Params.AddRange(new[]
                    {
                        Pm("Dk", 1200, false, "800", "2200", "", "L", "Đường kính bàn"),
                        Pm("H", 750, false, "700", "780", "", "L", "Cao bàn"),
                        Pm("Ng", 6, false, "2", "12", "", "N", "Số ghế"),
                        Pm("Kg", 250, false, "100", "450", "", "L", "Ghế lùi khỏi mép bàn")
                    });
                    // The round top is a revolved profile 30 thick with radius Dk/2.
                    d.Elems.Add(Rv("Mặt bàn tròn", "0", "0", new[] { "0, H - 30", "Dk/2, H - 30", "Dk/2, H", "0, H" }, "176,132,90", false, true));
                    // The pedestal is Dk/5 wide at the floor (240 at the defaults). It steps in to
                    // 45 by Z 60 and rises to the underside of the top.
                    d.Elems.Add(Rv("Chân trụ", "0", "0", new[] { "0, 0", "Dk/5, 0", "Dk/5, 30", "45, 60", "45, H - 30", "0, H - 30" }, "120,84,52", false, false));
                    // A single FAM element covers all the chairs. Its first chair stands at (0,
                    // -(Dk/2 + Kg)), which is -850 at the defaults, with N = Ng and Arr = TRON.
                    // With Ng = 6, an even spread puts the chairs 60 degrees apart.
                    var chairs = new Elem
                    {
                        Name = "Ghế quanh bàn",
                        Kind = "FAM",
                        Ref = "Ghế ăn",
                        X0 = "0",
                        Y0 = "-(Dk/2 + Kg)",
                        Z0 = "0",
                        A = "0",
                        N = "Ng",
                        Arr = "TRON"
                    };
                    chairs.Map.Add("Hs = H - 300");
                    // ArrPts holds the point (0, 0), the table centre.
                    chairs.ArrPts.Add("0, 0");
                    d.Elems.Add(chairs);
                    d.Types.Add(new FType { Name = "D1200 – 6 ghế", Values = { ["Dk"] = 1200, ["Ng"] = 6 } });
                    d.Types.Add(new FType { Name = "D1500 – 8 ghế", Values = { ["Dk"] = 1500, ["Ng"] = 8 } });
                    break;
                }

                case 26:
                    d.Name = "Bàn bo góc";
                    d.Category = "NOITHAT";
                    d.Note = "Bàn mặt bo tròn góc: bán kính góc Rb là RÀNG BUỘC BÁN KÍNH của mặt bàn; mặt Phải / Sau theo kích thước W / D — kéo mặt bằng chuột trong hộp soạn là đổi W / D. Gốc = góc trái trước.";
                    // Rb's fifth string, min(W, D) / 2, is 400 at the defaults. At that radius the
                    // two rounded corners on the shorter side meet.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 1400, false, "800", "2400", "", "L", "Dài"),
                        Pm("D", 800, false, "500", "1200", "", "L", "Rộng"),
                        Pm("H", 750, false, "400", "780", "", "L", "Cao"),
                        Pm("Rb", 80, false, "0", "min(W, D) / 2", "", "L", "Bán kính bo góc")
                    });
                    // Trái and Trước put the origin at the front-left corner. Phải and Sau start
                    // at the default W and D (1400 and 800) with true as their fourth argument,
                    // and the DIM pairs below tie them to W and D.
                    d.Planes.AddRange(new[]
                    {
                        Pl("Trái", "X", "0", false),
                        Pl("Phải", "X", "1400", true),
                        Pl("Trước", "Y", "0", false),
                        Pl("Sau", "Y", "800", true)
                    });
                    // RAD names the element Mặt bàn bo góc below rather than a plane; the two
                    // strings are identical.
                    d.Cons.AddRange(new[]
                    {
                        Cn("DIM", "Trái, Phải", "W"),
                        Cn("DIM", "Trước, Sau", "D"),
                        Cn("RAD", "Mặt bàn bo góc", "Rb")
                    });
                    d.Elems.Add(Bx("Mặt bàn bo góc", "Trái", "Phải", "Trước", "Sau", "H - 30", "H", "176,132,90", true, "", false));
                    foreach (var leg in new[]
                    {
                        new[] { "Trái + 60", "Trước + 60" },
                        new[] { "Phải - 120", "Trước + 60" },
                        new[] { "Trái + 60", "Sau - 120" },
                        new[] { "Phải - 120", "Sau - 120" }
                    })
                    {
                        // Each leg's second X and Y are its first plus 60. So the +60 on the left
                        // and front and the -120 on the right and back both leave 60 clear of
                        // every edge; with W = 1400, the right-hand legs span 1280 to 1340.
                        d.Elems.Add(Bx("Chân bàn", leg[0], leg[0] + " + 60", leg[1], leg[1] + " + 60", "0", "H - 30", "120,84,52", false, "", false));
                    }
                    d.Types.Add(new FType { Name = "1400x800 R80", Values = { ["W"] = 1400, ["D"] = 800, ["Rb"] = 80 } });
                    d.Types.Add(new FType { Name = "1800x900 R150", Values = { ["W"] = 1800, ["D"] = 900, ["Rb"] = 150 } });
                    break;

                case 27:
                    d.Name = "Cửa đi mở theo góc";
                    d.Category = "CUA";
                    d.Note = "Cửa gỗ một cánh, góc mở Ag là RÀNG BUỘC GÓC giữa mặt Cánh (mặt làm việc của cánh) và mặt Tường; cung mở theo Ag. Gốc = tâm ô cửa trên tim tường, cánh mở về +Y.";
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 900, false, "600", "1200", "", "L", "Rộng ô cửa"),
                        Pm("H", 2200, false, "1800", "3000", "", "L", "Cao cửa"),
                        Pm("T", 220, true, "60", "", "", "L", "Dày tường (tự lấy khi đặt)"),
                        Pm("F", 50, false, "30", "W/4", "", "L", "Bản khung"),
                        Pm("D", 40, false, "20", "F", "", "L", "Dày cánh"),
                        Pm("Ag", 60, true, "0", "180", "", "N", "Góc mở (độ)"),
                        Pm("La", 0, false, "", "", "W - 2*F", "L", "Rộng lá cửa (tính)")
                    });
                    // Tường is at T/2, the same Y as Trong. Cánh is placed by a point at the hinge
                    // line, (Trái + F, T/2, 0), with Tilt 90, and the ANG entry below ties the
                    // angle between Tường and Cánh to Ag.
                    d.Planes.AddRange(new[]
                    {
                        Pl("Trái", "X", "-W/2", false),
                        Pl("Phải", "X", "W/2", false),
                        Pl("Ngoài", "Y", "-T/2", false),
                        Pl("Trong", "Y", "T/2", false),
                        Pl("Đỉnh", "Z", "H", false),
                        Pl("Tường", "Y", "T/2", false),
                        new Plane { Name = "Cánh", Axis = "P", Formula = "0", Pt = "Trái + F, T/2, 0", Ang = "0", Tilt = "90" }
                    });
                    d.Cons.Add(Cn("ANG", "Tường, Cánh", "Ag"));
                    // The leaf box is set in the Cánh plane through WP: 0 to La along it, 0 to H -
                    // F up, and D thick, so its placement follows that plane. The plan arc runs
                    // from 0 to Ag and is shown only when Ag > 0.5, so a closed door at Ag = 0
                    // draws no swing.
                    d.Elems.AddRange(new[]
                    {
                        Bx("Khung trái", "Trái", "Trái + F", "Ngoài", "Trong", "0", "Đỉnh", "110,72,44", true, "", false),
                        Bx("Khung phải", "Phải - F", "Phải", "Ngoài", "Trong", "0", "Đỉnh", "110,72,44", true, "", false),
                        Bx("Khung trên", "Trái", "Phải", "Ngoài", "Trong", "Đỉnh - F", "Đỉnh", "110,72,44", false, "", false),
                        new Elem { Name = "Cánh xoay", Kind = "BOX", WP = "Cánh", X0 = "0", X1 = "La", Y0 = "0", Y1 = "H - F", Z0 = "0", Z1 = "D", Color = "132,88,58" },
                        new Elem { Name = "Cung mở", Kind = "ARC", X0 = "Trái + F", Y0 = "Trong", X1 = "La", Z0 = "0", Z1 = "Ag", Visible = "Ag > 0.5" }
                    });
                    d.Types.Add(new FType { Name = "D900x2200", Values = { ["W"] = 900, ["H"] = 2200 } });
                    d.Types.Add(new FType { Name = "D800x2200", Values = { ["W"] = 800, ["H"] = 2200 } });
                    break;

                default:
                    d.Name = "Tủ áo nhiều cánh";
                    d.Category = "NOITHAT";
                    d.Note = "Tủ áo 2–4 cánh: vách chia cánh theo N (hiện / ẩn theo công thức). Gốc = giữa lưng tủ, mặt tủ về +Y.";
                    // Canh = W / N: 1800 / 3 = 600 for the default, and 2400 / 4 = 600 for the
                    // four-door type.
                    d.Params.AddRange(new[]
                    {
                        Pm("W", 1800, false, "600", "3600", "", "L", "Dài"),
                        Pm("D", 600, false, "450", "700", "", "L", "Sâu"),
                        Pm("H", 2200, false, "1800", "2700", "", "L", "Cao"),
                        Pm("N", 3, false, "2", "4", "", "N", "Số cánh"),
                        Pm("Canh", 0, false, "", "", "W / N", "L", "Rộng cánh (tính)")
                    });
                    // Mặt at Y = D is the front. The body ends 20 behind it, and the single door
                    // panel fills that last 20, from 60 above the floor to 20 below the top.
                    d.Planes.AddRange(new[]
                    {
                        new Plane { Name = "Trái", Axis = "X", Formula = "-W/2" },
                        new Plane { Name = "Phải", Axis = "X", Formula = "W/2" },
                        new Plane { Name = "Mặt", Axis = "Y", Formula = "D" }
                    });
                    // Door divisions are separate lines at Trái + k × Canh for k = 1 to 3, each
                    // shown when N >= k + 1. With W = 1800 and N = 3, the lines at -300 and 300
                    // appear, and the third, at 900, stays hidden.
                    d.Elems.AddRange(new[]
                    {
                        Bx("Thân tủ", "Trái", "Phải", "0", "Mặt - 20", "0", "H", "226,214,196", true, "", false),
                        Bx("Cánh", "Trái", "Phải", "Mặt - 20", "Mặt", "60", "H - 20", "200,172,136", false, "", false),
                        new Elem { Name = "Vạch cánh 1", Kind = "LINE", X0 = "Trái + Canh", Y0 = "Mặt - 20", X1 = "Trái + Canh", Y1 = "Mặt", Visible = "N >= 2" },
                        new Elem { Name = "Vạch cánh 2", Kind = "LINE", X0 = "Trái + 2*Canh", Y0 = "Mặt - 20", X1 = "Trái + 2*Canh", Y1 = "Mặt", Visible = "N >= 3" },
                        new Elem { Name = "Vạch cánh 3", Kind = "LINE", X0 = "Trái + 3*Canh", Y0 = "Mặt - 20", X1 = "Trái + 3*Canh", Y1 = "Mặt", Visible = "N >= 4" },
                        new Elem { Name = "Đường chéo (mặt bằng)", Kind = "LINE", X0 = "Trái", Y0 = "0", X1 = "Phải", Y1 = "Mặt - 20" }
                    });
                    d.Types.Add(new FType { Name = "Tủ 3 cánh 1800", Values = { ["W"] = 1800, ["N"] = 3 } });
                    d.Types.Add(new FType { Name = "Tủ 4 cánh 2400", Values = { ["W"] = 2400, ["N"] = 4 } });
                    break;
            }
            // Localize runs once after the switch, so whichever branch ran, every string it set is
            // already in the Def. When Lang.En is false, the strings are returned as written.
            if (Lang.En)
            {
                Localize(d);
            }
            // The Def created at the top is the one returned.
            return d;
        }
    }
}
