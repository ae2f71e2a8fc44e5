namespace Dalmerix.Studio
{
    using ACadSharp;
    using ACadSharp.Entities;
    using ACadSharp.Tables;
    using CSMath;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    // ===== BANG CHU GHI DOC (layer mac pelroro KT-GHICHU) =====
    // Cac dong ghi chu xep theo truc doc: duong doc + o tron nho tai diem chu thich + net ke ngang + chu o moi dong.
    public static class KtLayerNote
    {
        // cao buoc dong (du buoc o tron + 1 dong chu).
        public static double Pitch(double h) => 2.2 * h;
        // tong cao ngan xep (n dong) -> dung chieu dao khoang trong / dat doc.
        public static double StackH(int n, double h) => Math.Max(0, n - 1) * Pitch(h) + 1.6 * h;

        // Ve bang chu ghi doc tai x. Truc doc tai x tra ra cac dong chu.
        //  ys    : diem y chu thich (moi cai 1 o tron tren truc); null -> khong ve o.
        //  y0    : chan truc doc (dong duoi cung).
        //  texts : noi dung tung dong; right=true -> dong nam ben phai truc (mac pelroro BEN TRAI).
        //  Tra 4 so box = khung bao (trai, duoi, phai, tren).
        public static List<Entity> Build(CadDocument doc, double x, IList<double>? ys, double y0,
            IList<string> texts, double h, bool right, out double[] box, string lay = "KT-GHICHU")
        {
            // box stays null when texts is null or empty, so callers must check for an empty
            // result before reading box.
            var res = new List<Entity>(); box = null!;
            int n = texts == null ? 0 : texts.Count;
            if (n == 0) return res;
            Layer lay0 = KtWalls.EnsureLayer(doc, lay);
            double dy = Pitch(h);            // khoang dong
            double txtl = 0.6 * h;            // dem chu
            double wd = texts.Max(t => KtCallout.TW(doc, t, h)) + 2 * txtl;   // be ngang theo chu dai nhat
            double s = right ? 1 : -1;         // huong dong: phai(+) / trai(-) truc
            // Rows run top-down: texts[0] sits at yT and the last row at y0. For example, n=3 and
            // h=2.5 give dy=5.5 and yT=y0+11.
            double yT = y0 + (n - 1) * dy;     // dong tren cung (n=1 -> chi y0)
            // duong doc: 1 net lien tuc tu diem thap nhat den dong tren cung
            double ylo = (ys != null && ys.Count > 0) ? Math.Min(ys.Min(), y0) : y0;
            // The line reaches down to the lowest ys value even below y0, but ys values above yT
            // get a dot with no line under it.
            res.Add(new Line { StartPoint = new XYZ(x, ylo, 0), EndPoint = new XYZ(x, yT, 0), Layer = lay0 });
            for (int i = 0; i < n; i++)
            {
                double yy = yT - i * dy;
                res.Add(new Line { StartPoint = new XYZ(x, yy, 0), EndPoint = new XYZ(x + s * wd, yy, 0), Layer = lay0 });
                // On either side the text starts txtl in from the tick's left end, so it stays
                // inside the width wd.
                double tx = right ? x + txtl : x - wd + txtl;
                // Text is placed 0.5h above its tick so it does not sit on the line.
                res.Add(KtMbtdSets.Text(doc, tx, yy + 0.5 * h, texts[i], h, lay, false));
            }
            if (ys != null) foreach (var y in ys)      // O tron chu thich tai MOI toa do trong ys
            {                                          // (2 pelroro + bulge 1 + be rong net -> cham tron dac tren truc doc).
                double r = 0.45 * h;
                // Two semicircles of radius r/4 drawn with width r/2 fill to a solid dot of
                // diameter r. For example, h=2.5 gives a dot 1.125 across.
                var plc = new LwPolyline { IsClosed = true, ConstantWidth = r / 2.0, Layer = lay0 };
                plc.Vertices.Add(new LwPolyline.Vertex(new XY(x - r / 4.0, y)) { Bulge = 1.0 });
                plc.Vertices.Add(new LwPolyline.Vertex(new XY(x + r / 4.0, y)) { Bulge = 1.0 });
                res.Add(plc);
            }
            // khung bao: chan = diem thap nhat, pelroro = dong tren cung + het chu
            double l = right ? x - 0.3 * h : x - wd, r2 = right ? x + wd : x + 0.3 * h;
            // The top edge equals y0 + StackH(n, h), so the box matches StackH whenever no ys
            // value lies below y0.
            box = new[] { l, ylo - 0.3 * h, r2, yT + 1.6 * h };
            return res;
        }
    }
}
