/*
 * Edits ACIS solid data in place, either binary SAB or text SAT, without building any object
 * model. TranslateSab, XformSab, MirrorSab and AffineSab each check the header, scan the tag
 * stream to find byte offsets, and then overwrite only the eight-byte doubles of the single
 * transform record, or of the position points when no transform exists. When the one body has no
 * transform, most paths splice a new transform record in just before the End-of marker and point
 * the body's transform pointer at its record index. Non-binary data goes through XformSat, which
 * tokenizes the text and replaces number tokens by character offset. Each result is a new array;
 * the caller's bytes are left unchanged and failures return null with a reason in why.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Dalmerix.Studio {

/// <summary>
/// Chỉnh sửa ACIS NGAY TRÊN DỮ LIỆU NHỊ PHÂN — không class ACIS nào được tạo ra.
///
/// KHÔNG ai parse ACIS thành đối tượng. Ta chỉ quét các thẻ SAB để tìm offset của các
/// bộ 3 số thực 64-bit (điểm, vector của bản ghi transform) rồi ghi giá trị mới vào đúng
/// vị trí byte đó. Mọi phần tử xung quanh — token, pointer, độ dài bản ghi, header — giữ
/// NGUYÊN từng bit.
///
/// Khi body chưa có bản ghi transform: GHI THÊM đúng MỘT bản ghi transform trước
/// End-of-ACIS-data và trỏ con trỏ transform của body tới nó.
/// SAT dạng văn bản được sửa theo token, cũng chỉ thay đúng các con số cần đổi.
/// </summary>
public static class AcisEdit
{
    /// <summary>Dịch chuyển SAB: chỉnh ba số thực 64-bit của bản ghi transform (hoặc của các điểm).</summary>
    public static byte[] TranslateSab(byte[] data, double dx, double dy, double dz, out string why)
    {
        // why is cleared first so a successful return never carries a stale message; below 31
        // bytes there is not even the header that every scan skips over.
        why = null;
        if (data == null || data.Length < 31) { why = "khong co du lieu ACIS"; return null; }
        // Data that is neither "ASM BinaryFile" nor "ACIS BinaryFile" is treated as SAT text, and
        // the move is routed through the text editor as an Xf2 move plus the Z shift.
        var magic = Encoding.ASCII.GetString(data, 0, 15);
        // Only the first 15 bytes are compared, so either binary magic prefix counts as SAB.
        if (!magic.StartsWith("ASM BinaryFile", StringComparison.Ordinal)
         && !magic.StartsWith("ACIS BinaryFile", StringComparison.Ordinal))
            return XformSat(data, Xf2.Move(dx, dy), out why, dz);

        // pos collects offsets of every position triple, tfT collects offsets of the translation
        // vector of each transform record; both are byte offsets into data.
        var pos = new List<int>();
        var tfT = new List<int>();
        // Scan only records offsets and never writes, so a parse failure leaves nothing
        // half-edited.
        if (!Scan(data, pos, tfT, out why)) return null;
        // The offsets found in data stay valid in the clone because no bytes are inserted or
        // removed here.
        var bytes = (byte[])data.Clone();
        // With a transform present only its translation moves; shifting the points too would move
        // the body twice. Example: translation (1,2,3) and (dx,dy,dz)=(10,0,0) gives (11,2,3).
        if (tfT.Count > 0)                       // có bản ghi transform
        {
            foreach (int p in tfT) { Shift(bytes, p, dx, dy, dz); }
        }
        else
        {
            // Without any transform and without any position tag there is nothing that can carry
            // the move, so the call fails instead of returning unchanged bytes.
            if (pos.Count == 0) { why = "khong co diem nao de doi"; return null; }
            // Each point is shifted by the same vector, so the whole body moves rigidly.
            foreach (int p in pos) { Shift(bytes, p, dx, dy, dz); }
        }
        return bytes;
    }

    /// <summary>Quét nhị phân: tìm từng bản ghi nhãn và ngừng ở End-of-ASM-data.</summary>
    static bool Scan(byte[] d, List<int> pos, List<int> tfT, out string why)
    {
        why = null;
        // Scanning starts at byte 31, right after the fixed-size header that both magics share in
        // this code.
        int p = 31;
        var name = new StringBuilder();
        bool transform = false;
        int point = 0;                           // số vector đã gặp trong bản ghi transform
        try
        {
            while (p < d.Length)
            {
                // Each tag byte is read and p is moved past its payload; any length read past the
                // array end throws and is caught below.
                byte t = d[p++];
                switch (t)
                {
                    // Four-byte payloads are skipped without being read.
                    case 0x04: case 0x15: p += 4; break;          // int, chưa ký
                    case 0x06: case 0x17: p += 8; break;          // double
                    // This tag carries a one-byte length, so the skip is the length byte plus that
                    // many bytes, up to 256 in total.
                    case 0x07: p += 1 + d[p]; break;              // string(1)
                    // Two-byte little-endian length prefix, read with BitConverter in the
                    // machine's byte order.
                    case 0x08: p += 2 + BitConverter.ToUInt16(d, p); break; // string(2)
                    // Four-byte signed length prefix; a negative length moves p backwards, and the
                    // scan then continues from there.
                    case 0x09: case 0x12: p += 4 + BitConverter.ToInt32(d, p); break; // tên / chuỗi
                    case 0x0C: p += 4; break;                     // con trỏ — giữ nguyên
                    // 0x11 closes a record, so the name buffer and the transform flag are reset
                    // before the next record's name.
                    case 0x11: name.Clear(); transform = false; break; // mở bản ghi
                    case 0x0D: case 0x0E:                         // tên ASCII / ASCII+'-'
                    {
                        // A name chunk is a one-byte length followed by ASCII text.
                        int n = d[p++];
                        name.Append(Encoding.ASCII.GetString(d, p, n)).Append(t == 0x0E ? "-" : "");
                        p += n;
                        // A 0x0E chunk is a prefix joined with '-', so the name is not complete
                        // yet and the loop keeps collecting the next chunk.
                        if (t == 0x0E) continue;
                        var rec = name.ToString();
                        name.Clear();
                        // Any name starting with End-of- ends the scan successfully; bytes after
                        // it are never looked at.
                        if (rec.StartsWith("End-of-", StringComparison.Ordinal)) return true;
                        // point is reset with each new name so the vector count restarts for every
                        // record.
                        transform = rec == "transform";
                        point = 0;
                        break;
                    }
                    // The stored offset is the first of three consecutive doubles (x at +0, y at
                    // +8, z at +16).
                    case 0x13: pos.Add(p); p += 24; break;         // position = 3 double point
                    case 0x14:
                        // Only the fourth vector tag inside a transform record is taken: the first
                        // three are the matrix rows, the fourth is the translation.
                        if (transform && ++point == 4) tfT.Add(p); // vector thứ 4 = phần dịch chuyển
                        p += 24;
                        break;
                    // Flag-like tags have no payload, so only the tag byte is consumed.
                    case 0x0A: case 0x0B: case 0x0F: case 0x10:   // thẻ không có dữ liệu kèm
                        break;
                    // An unknown tag stops the scan, because its payload size is unknown and every
                    // later offset would be wrong.
                    default:
                        why = "the SAB la 0x" + t.ToString("X2") + " tai byte " + (p - 1);
                        return false;
                }
            }
            // Running off the end without an End-of name is treated as malformed data.
            why = "thieu dau ket thuc du lieu";
            return false;
        }
        catch (Exception e) { why = "loi doc SAB: " + e.Message; return false; }
    }

    // ---- SAB: transform -----------------------------------------------------

    /// <summary>Bản đồ cấu trúc SAB cho việc sửa/ghi thêm transform.</summary>
    sealed class SabMap
    {
        /// <summary>
        /// Bodies counts body records, Records counts closed records (0x11 tags) and so equals the
        /// index of the record being read, and Version is the int32 at header byte 15.
        /// </summary>
        public int Bodies, Records, Version;
        public int BodyTfPtr = -1;   // pointer transform trong bản ghi body (con trỏ thứ 5)
        public int EndStart = -1;    // vị trí byte của bản ghi nhãn End-of-ACIS-data
        public int TfRecord = -1;    // chỉ số bản ghi transform (nếu có)
        public readonly List<int> TfVec = new List<int>();   // vị trí 4 vector (3 hàng quay + dịch)
        public int TfScale = -1;     // pos double tỉ lệ
        public readonly List<int> TfFlags = new List<int>(); // 3 lá cờ rotate/reflect/shear
    }

    /// <summary>
    /// Same tag walk as Scan, but it records where the body's transform pointer, the End-of record
    /// and each field of the transform record sit, so callers can overwrite them or insert a
    /// record.
    /// </summary>
    static SabMap Map(byte[] d, out string why)
    {
        why = null;
        var m = new SabMap();
        // The version is read from a fixed header offset; later code only compares it with 700.
        m.Version = BitConverter.ToInt32(d, 15);
        int p = 31;
        var name = new StringBuilder();
        string last = null;
        int nameStart = -1;
        int ptrIdx = 0;
        try
        {
            while (p < d.Length)
            {
                // start keeps the tag byte's own offset, which flag and name positions need
                // because those are replaced or inserted before.
                int start = p;
                byte t = d[p++];
                switch (t)
                {
                    case 0x04: case 0x15: p += 4; break;
                    case 0x06: case 0x17:
                        // Only the first double of the transform record is taken as its scale;
                        // TfRecord == Records keeps it from matching a double in a later record.
                        if (last == "transform" && m.TfScale < 0 && m.TfRecord == m.Records) m.TfScale = p;
                        p += 8; break;
                    case 0x07: p += 1 + d[p]; break;
                    case 0x08: p += 2 + BitConverter.ToUInt16(d, p); break;
                    case 0x09: case 0x12: p += 4 + BitConverter.ToInt32(d, p); break;
                    case 0x0A: case 0x0B:                            // cờ true / false
                        // The first three boolean tags of the transform record are, in order, the
                        // rotate, reflect and shear flags; their tag bytes themselves are the
                        // values.
                        if (last == "transform" && m.TfRecord == m.Records && m.TfFlags.Count < 3)
                            m.TfFlags.Add(start);
                        break;
                    case 0x0C:                                       // con trỏ
                        ptrIdx++;
                        // The fifth pointer after the body name is taken as its transform pointer;
                        // the stored offset is its four-byte value, not the tag.
                        if (last == "body" && ptrIdx == 5) m.BodyTfPtr = p;
                        p += 4;
                        break;
                    // A closing tag advances the record index and resets all per-record state.
                    case 0x11: m.Records++; name.Clear(); last = null; ptrIdx = 0; nameStart = -1; break;
                    case 0x0D: case 0x0E:
                    {
                        // nameStart is set only on the first chunk of a name, so a multi-chunk
                        // End-of name is inserted before in full.
                        if (name.Length == 0) nameStart = start;
                        int n = d[p++];
                        name.Append(Encoding.ASCII.GetString(d, p, n));
                        p += n;
                        // Chunk names keep collecting; ptrIdx is reset only once the full name is
                        // known.
                        if (t == 0x0E) { name.Append('-'); continue; }
                        last = name.ToString();
                        name.Clear();
                        ptrIdx = 0;
                        // Returning at End-of means EndStart is the insertion point, and every
                        // offset already recorded lies before it.
                        if (last.StartsWith("End-of-", StringComparison.Ordinal)) { m.EndStart = nameStart; return m; }
                        if (last == "body") m.Bodies++;
                        if (last == "transform")
                        {
                            // More than one transform record is refused because each editor
                            // rewrites exactly one.
                            if (m.TfRecord >= 0) { why = "nhieu ban ghi transform"; return null; }
                            m.TfRecord = m.Records;
                        }
                        break;
                    }
                    case 0x13: p += 24; break;
                    // At most four vectors are kept: three matrix rows and the translation.
                    case 0x14:
                        if (last == "transform" && m.TfRecord == m.Records && m.TfVec.Count < 4)
                            m.TfVec.Add(p);
                        p += 24;
                        break;
                    case 0x0F: case 0x10:
                        break;
                    default:
                        why = "the SAB la 0x" + t.ToString("X2") + " tai byte " + (p - 1);
                        return null;
                }
            }
            why = "thieu dau ket thuc du lieu";
            return null;
        }
        catch (Exception e) { why = "loi doc SAB: " + e.Message; return null; }
    }

    /// <summary>
    /// Reads three consecutive doubles starting at at.
    /// </summary>
    static double[] Vec(byte[] d, int at)
    {
        return new[] { BitConverter.ToDouble(d, at), BitConverter.ToDouble(d, at + 8), BitConverter.ToDouble(d, at + 16) };
    }

    /// <summary>
    /// Writes the three values back to the same 24-byte layout Vec reads.
    /// </summary>
    static void PutVec(byte[] d, int at, double[] v)
    {
        Put(d, at, v[0]); Put(d, at + 8, v[1]); Put(d, at + 16, v[2]);
    }

    /// <summary>
    /// Dịch chuyển + quay quanh Z bản ghi transform của SAB (body đơn).
    /// t' = ((t - B)·R)·K + B + D : body quay quanh B, co giãn K, rồi dịch bởi D.
    /// Nếu chưa có bản ghi transform thì GHI THÊM một bản ghi trước End-of-ACIS-data
    /// (con trỏ transform của body được cập nhật).
    /// </summary>
    public static byte[] XformSab(byte[] data, Xf2 x, out string why)
    {
        // A pure move has no rotation or scale, so it goes through the simpler offset shift with
        // no Z change.
        if (x.PureMove) return TranslateSab(data, x.Dx, x.Dy, 0, out why);
        why = null;
        if (data == null || data.Length < 31) { why = "khong co du lieu ACIS"; return null; }
        var magic0 = Encoding.ASCII.GetString(data, 0, 15);
        if (!magic0.StartsWith("ASM BinaryFile", StringComparison.Ordinal)
         && !magic0.StartsWith("ACIS BinaryFile", StringComparison.Ordinal))
            return XformSat(data, x, out why);
        var m = Map(data, out why);
        if (m == null) return null;
        // Exactly one body is required because only one transform pointer is updated, and without
        // that pointer there is nowhere to attach the transform.
        if (m.Bodies != 1 || m.BodyTfPtr < 0) { why = "can dung 1 body (co " + m.Bodies + ")"; return null; }
        double cs = x.Cos, sn = x.Sin;                   // R = [c s 0; -s c 0; 0 0 1], hàng-vector
        var R = new[] { new[] { cs, sn, 0.0 }, new[] { -sn, cs, 0.0 }, new[] { 0.0, 0.0, 1.0 } };
        // Vectors are rows multiplied from the left, v·M, matching the row layout of the stored
        // matrix.
        Func<double[], double[][], double[]> rowMul = (v, M) =>
            new[]
            {
                v[0]*M[0][0] + v[1]*M[1][0] + v[2]*M[2][0],
                v[0]*M[0][1] + v[1]*M[1][1] + v[2]*M[2][1],
                v[0]*M[0][2] + v[1]*M[1][2] + v[2]*M[2][2],
            };
        double[][] M0;
        double[] t0;
        double s0;
        // exist decides between editing the stored matrix in place and composing from the identity
        // and appending a record.
        bool exist = m.TfRecord >= 0;
        if (exist)
        {
            // A transform record missing any of its four vectors, its scale or its three flags is
            // rejected rather than partly rewritten.
            if (m.TfVec.Count < 4 || m.TfScale < 0 || m.TfFlags.Count < 3)
            { why = "ban ghi transform la"; return null; }
            // The third flag is the shear flag; a set shear is refused, since only the matrix rows
            // would be composed.
            if (data[m.TfFlags[2]] == 0x0A) { why = "transform co xien — chua doi duoc"; return null; }
            M0 = new[] { Vec(data, m.TfVec[0]), Vec(data, m.TfVec[1]), Vec(data, m.TfVec[2]) };
            t0 = Vec(data, m.TfVec[3]);
            s0 = BitConverter.ToDouble(data, m.TfScale);
        }
        else
        {
            // With no stored transform the start is identity, zero offset and scale 1, so the
            // result is just the requested transform.
            M0 = new[] { new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 }, new[] { 0.0, 0, 1 } };
            t0 = new[] { 0.0, 0, 0 };
            s0 = 1.0;
        }
        // Each stored row is multiplied by R, so the new rotation is applied after the existing
        // one.
        var M2 = new[] { rowMul(M0[0], R), rowMul(M0[1], R), rowMul(M0[2], R) };
        // Only X and Y are taken relative to the pivot B; Z is rotated about the Z axis and keeps
        // its value. Example at 90°: cs=0, sn=1, t0=(2,0,0), B=(1,0) gives w=(0,1,0).
        var w = rowMul(new[] { t0[0] - x.Bx, t0[1] - x.By, t0[2] }, R);     // t0 - C, qua R
        // Continuing the example with K=1 and D=(0,0): t2 = (0+1, 1+0, 0) = (1,1,0), so the point
        // turned a quarter turn counterclockwise about B.
        var t2 = new[] { w[0] * x.K + x.Bx + x.Dx, w[1] * x.K + x.By + x.Dy, w[2] * x.K };
        // Scale factors multiply, so scaling twice by 2 stores 4.
        double sc = s0 * x.K;
        // The rotate flag is set when the upper 2×2 block differs from identity by more than
        // 1e-15; a full turn back to identity clears it again.
        bool rot = Math.Abs(M2[0][0] - 1) > 1e-15 || Math.Abs(M2[0][1]) > 1e-15
                || Math.Abs(M2[1][0]) > 1e-15 || Math.Abs(M2[1][1] - 1) > 1e-15;
        if (exist)
        {
            var b2 = (byte[])data.Clone();
            // The existing record is rewritten in place at the same offsets, so no record index or
            // pointer changes.
            for (int k = 0; k < 3; k++) PutVec(b2, m.TfVec[k], M2[k]);
            PutVec(b2, m.TfVec[3], t2);
            Put(b2, m.TfScale, sc);
            // Only the rotate flag is rewritten here; the reflect and shear flags keep their
            // stored bytes.
            b2[m.TfFlags[0]] = rot ? (byte)0x0A : (byte)0x0B;   // rotate / no_rotate
            return b2;
        }
        // Files below version 700 are not appended to; the record layout written below is used
        // only from 700 on.
        if (m.Version < 700) { why = "SAB cu (phien ban < 7) — chua them duoc transform"; return null; }
        // Ghi thêm bản ghi transform NGAY TRƯỚC End-of-ACIS-data
        var rec = new List<byte>();
        // The new record is 134 bytes: name 11, pointer 5, int 5, four vectors of 25, scale 9,
        // three flags and the closing tag.
        rec.Add(0x0D); rec.Add(0x09);                                   // TagString(9) + "transform"
        rec.AddRange(Encoding.ASCII.GetBytes("transform"));
        rec.Add(0x0C); rec.AddRange(BitConverter.GetBytes(-1));         // owner = null
        rec.Add(0x04); rec.AddRange(BitConverter.GetBytes(-1));         // số nguyên -1
        // Rows are written in the same order Map reads them back, so a second call finds and edits
        // this record.
        foreach (var vcol in new[] { M2[0], M2[1], M2[2], t2 })         // M2[k] = hàng k -> cột k
        {
            rec.Add(0x14);
            foreach (double v in vcol) rec.AddRange(BitConverter.GetBytes(v));
        }
        rec.Add(0x06); rec.AddRange(BitConverter.GetBytes(sc));
        rec.Add(rot ? (byte)0x0A : (byte)0x0B);                         // rotate
        rec.Add(0x0B);                                                  // no_reflect
        rec.Add(0x0B);                                                  // no_shear
        rec.Add(0x11);                                                  // End-of-record
        // The output grows by exactly the record size, and everything from End-of onward is
        // shifted right by that much.
        var outb = new byte[data.Length + rec.Count];
        // Bytes before EndStart are copied unchanged, so offsets recorded before the insertion
        // point stay valid.
        Buffer.BlockCopy(data, 0, outb, 0, m.EndStart);
        rec.CopyTo(outb, m.EndStart);
        Buffer.BlockCopy(data, m.EndStart, outb, m.EndStart + rec.Count, data.Length - m.EndStart);
        // The new record takes index Records, the count of closed records before End-of; the body
        // pointer lies before EndStart, so its offset did not move.
        Buffer.BlockCopy(BitConverter.GetBytes(m.Records), 0, outb, m.BodyTfPtr, 4);
        return outb;
    }

    /// <summary>
    /// GUONG SAB: lat qua duong di qua diem (cx,cy), huong (ux,uy) co goc A.
    /// Ma tran hang: hang1 = (cos2A, sin2A, 0), hang2 = (sin2A, -cos2A, 0), hang3 = (0,0,1),
    /// offset = ((t0 - C)·R + C). Sửa transform có sẵn, hoặc ghi thêm nếu body chưa có.
    /// </summary>
    public static byte[] MirrorSab(byte[] data, double cx, double cy, double ux, double uy, out string why)
    {
        why = null;
        if (data == null || data.Length < 31) { why = "khong co du lieu ACIS"; return null; }
        var magic0 = Encoding.ASCII.GetString(data, 0, 15);
        if (!magic0.StartsWith("ASM BinaryFile", StringComparison.Ordinal)
         && !magic0.StartsWith("ACIS BinaryFile", StringComparison.Ordinal))
        { why = "ACIS dang SAT — chua guong duoc"; return null; }
        var m = Map(data, out why);
        if (m == null) return null;
        if (m.Bodies != 1 || m.BodyTfPtr < 0) { why = "can dung 1 body (co " + m.Bodies + ")"; return null; }
        // The line direction is normalized so the double-angle formulas below yield a true
        // reflection.
        double ln = Math.Sqrt(ux * ux + uy * uy);
        // A zero-length direction has no line to reflect across.
        if (ln < 1e-300) { why = "duong guong dai 0"; return null; }
        ux /= ln; uy /= ln;
        // 2A = atan2(uy,ux) → cos2A = ux² - uy², sin2A = 2·ux·uy (không cần atan2 thật).
        double c2 = ux * ux - uy * uy, s2 = 2 * ux * uy;
        // Example: u=(1,1) normalizes to (0.707,0.707), giving c2=0, s2=1, so R swaps x and y, a
        // reflection across the 45° line.
        var R = new[] { new[] { c2, s2, 0.0 }, new[] { s2, -c2, 0.0 }, new[] { 0.0, 0.0, 1.0 } };
        Func<double[], double[]> rowMul = v =>
            new[]
            {
                v[0]*R[0][0] + v[1]*R[1][0] + v[2]*R[2][0],
                v[0]*R[0][1] + v[1]*R[1][1] + v[2]*R[2][1],
                v[0]*R[0][2] + v[1]*R[1][2] + v[2]*R[2][2],
            };
        double[][] M0; double[] t0; double s0;
        bool exist = m.TfRecord >= 0;
        if (exist)
        {
            if (m.TfVec.Count < 4 || m.TfScale < 0 || m.TfFlags.Count < 3)
            { why = "ban ghi transform la"; return null; }
            if (data[m.TfFlags[2]] == 0x0A) { why = "transform co xien — chua doi duoc"; return null; }
            M0 = new[] { Vec(data, m.TfVec[0]), Vec(data, m.TfVec[1]), Vec(data, m.TfVec[2]) };
            t0 = Vec(data, m.TfVec[3]);
            s0 = BitConverter.ToDouble(data, m.TfScale);
        }
        else
        {
            M0 = new[] { new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 }, new[] { 0.0, 0, 1 } };
            t0 = new[] { 0.0, 0, 0 };
            s0 = 1.0;
        }
        // The reflection is applied after the stored rotation, as in XformSab.
        var M2 = new[] { rowMul(M0[0]), rowMul(M0[1]), rowMul(M0[2]) };
        // The offset is reflected about the point C, so a body lying on the mirror line stays put.
        var w = rowMul(new[] { t0[0] - cx, t0[1] - cy, t0[2] });
        var t2 = new[] { w[0] + cx, w[1] + cy, w[2] };
        // cờ rotate: phần 2D của M2 khác ma trận đơn vị; cờ reflect: det(M2) < 0.
        bool offset0 = Math.Abs(M2[0][0] - 1) > 1e-15 || Math.Abs(M2[0][1]) > 1e-15
                    || Math.Abs(M2[1][0]) > 1e-15 || Math.Abs(M2[1][1] - 1) > 1e-15;
        // det(M2) < 0 means an odd number of reflections is composed; mirroring twice makes it
        // positive again and clears the reflect flag.
        bool detNeg = M2[0][0] * (M2[1][1] * M2[2][2] - M2[1][2] * M2[2][1])
                    - M2[0][1] * (M2[1][0] * M2[2][2] - M2[1][2] * M2[2][0])
                    + M2[0][2] * (M2[1][0] * M2[2][1] - M2[1][1] * M2[2][0]) < 0;

        if (exist)
        {
            // In the in-place case the scale double is left as stored, since reflection does not
            // scale.
            var b2 = (byte[])data.Clone();
            for (int k = 0; k < 3; k++) PutVec(b2, m.TfVec[k], M2[k]);
            PutVec(b2, m.TfVec[3], t2);
            b2[m.TfFlags[0]] = offset0 ? (byte)0x0A : (byte)0x0B;  // rotate/no_rotate
            // Here the second flag byte is rewritten as well, unlike in XformSab.
            b2[m.TfFlags[1]] = detNeg ? (byte)0x0A : (byte)0x0B;  // reflect/no_reflect
            return b2;
        }
        if (m.Version < 700) { why = "SAB cu (phien ban < 7) — chua them duoc transform"; return null; }
        // Body chưa có transform: ghi thêm bản ghi transform, giống XformSab, với cờ
        // reflect theo dấu của det(M2).
        var rec = new List<byte>();
        rec.Add(0x0D); rec.Add(0x09);
        rec.AddRange(Encoding.ASCII.GetBytes("transform"));
        rec.Add(0x0C); rec.AddRange(BitConverter.GetBytes(-1));
        rec.Add(0x04); rec.AddRange(BitConverter.GetBytes(-1));
        foreach (var vcol in new[] { M2[0], M2[1], M2[2], t2 })
        {
            rec.Add(0x14);
            foreach (double v in vcol) rec.AddRange(BitConverter.GetBytes(v));
        }
        // The appended record carries the starting scale s0, which is 1 here because no transform
        // existed.
        rec.Add(0x06); rec.AddRange(BitConverter.GetBytes(s0));
        rec.Add(offset0 ? (byte)0x0A : (byte)0x0B);
        // The reflect flag follows the determinant; for a plain mirror from identity it is set.
        rec.Add(detNeg ? (byte)0x0A : (byte)0x0B);
        rec.Add(0x0B);
        rec.Add(0x11);
        var outb = new byte[data.Length + rec.Count];
        Buffer.BlockCopy(data, 0, outb, 0, m.EndStart);
        rec.CopyTo(outb, m.EndStart);
        Buffer.BlockCopy(data, m.EndStart, outb, m.EndStart + rec.Count, data.Length - m.EndStart);
        Buffer.BlockCopy(BitConverter.GetBytes(m.Records), 0, outb, m.BodyTfPtr, 4);
        return outb;
    }

    /// <summary>
    /// BIEN DOI 3D TONG QUAT cho SAB (vd Rx + chieu sau): P' = (P-C)*M + C + D,
    /// ghi de ban ghi transform body.
    /// </summary>
    public static byte[] AffineSab(byte[] data, double[][] M, double[] C, double[] D, out string why)
    {
        why = null;
        if (data == null || data.Length < 31) { why = "khong co du lieu ACIS"; return null; }
        var magic0 = Encoding.ASCII.GetString(data, 0, 15);
        if (!magic0.StartsWith("ASM BinaryFile", StringComparison.Ordinal)
         && !magic0.StartsWith("ACIS BinaryFile", StringComparison.Ordinal))
        { why = "ACIS dang SAT — chua bien doi 3D duoc"; return null; }
        var m = Map(data, out why);
        if (m == null) return null;
        if (m.Bodies != 1 || m.BodyTfPtr < 0) { why = "can dung 1 body (co " + m.Bodies + ")"; return null; }
        // M is used as a row matrix, v·M, so callers must give it in the form RotRow and MirrorRow
        // return.
        Func<double[], double[]> rowMul = v =>
            new[]
            {
                v[0]*M[0][0]+v[1]*M[1][0]+v[2]*M[2][0],
                v[0]*M[0][1]+v[1]*M[1][1]+v[2]*M[2][1],
                v[0]*M[0][2]+v[1]*M[1][2]+v[2]*M[2][2],
            };
        double[][] M0; double[] t0; double s0;
        bool exist = m.TfRecord >= 0;
        if (exist)
        {
            if (m.TfVec.Count < 4 || m.TfScale < 0 || m.TfFlags.Count < 3)
            { why = "ban ghi transform la"; return null; }
            if (data[m.TfFlags[2]] == 0x0A) { why = "transform co xien — chua doi duoc"; return null; }
            M0 = new[] { Vec(data, m.TfVec[0]), Vec(data, m.TfVec[1]), Vec(data, m.TfVec[2]) };
            t0 = Vec(data, m.TfVec[3]);
            s0 = BitConverter.ToDouble(data, m.TfScale);
        }
        else
        {
            M0 = new[] { new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 }, new[] { 0.0, 0, 1 } };
            t0 = new[] { 0.0, 0, 0 };
            s0 = 1.0;
        }
        // The caller's M is applied after the stored rotation rows.
        var M2 = new[] { rowMul(M0[0]), rowMul(M0[1]), rowMul(M0[2]) };
        // The offset is transformed about the center C in all three axes, then moved by D: P' =
        // (P−C)·M + C + D.
        var w = rowMul(new[] { t0[0] - C[0], t0[1] - C[1], t0[2] - C[2] });
        // Example with M identity, C anything and D=(0,0,5): t2 = t0 + (0,0,5), a pure lift in Z.
        var t2 = new[] { w[0] + C[0] + D[0], w[1] + C[1] + D[1], w[2] + C[2] + D[2] };
        bool detNeg = M2[0][0]*(M2[1][1]*M2[2][2]-M2[1][2]*M2[2][1])
                    - M2[0][1]*(M2[1][0]*M2[2][2]-M2[1][2]*M2[2][0])
                    + M2[0][2]*(M2[1][0]*M2[2][1]-M2[1][1]*M2[2][0]) < 0;
        // Unlike the 2D editors, the rotate flag checks all nine entries, so a tilt out of the XY
        // plane also sets it.
        bool offset0 = false;
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
            if (Math.Abs(M2[i][j] - (i==j?1.0:0.0)) > 1e-15) offset0 = true;

        if (exist)
        {
            var b2 = (byte[])data.Clone();
            for (int k = 0; k < 3; k++) PutVec(b2, m.TfVec[k], M2[k]);
            PutVec(b2, m.TfVec[3], t2);
            // Scale is not part of M here; the stored scale double stays unchanged in the in-place
            // case.
            b2[m.TfFlags[0]] = offset0 ? (byte)0x0A : (byte)0x0B;
            b2[m.TfFlags[1]] = detNeg  ? (byte)0x0A : (byte)0x0B;
            return b2;
        }
        if (m.Version < 700) { why = "SAB cu (phien ban < 7) — chua them duoc transform"; return null; }
        var rec = new List<byte>();
        rec.Add(0x0D); rec.Add(0x09);
        rec.AddRange(Encoding.ASCII.GetBytes("transform"));
        rec.Add(0x0C); rec.AddRange(BitConverter.GetBytes(-1));
        rec.Add(0x04); rec.AddRange(BitConverter.GetBytes(-1));
        foreach (var vcol in new[] { M2[0], M2[1], M2[2], t2 })
        {
            rec.Add(0x14);
            foreach (double v in vcol) rec.AddRange(BitConverter.GetBytes(v));
        }
        rec.Add(0x06); rec.AddRange(BitConverter.GetBytes(s0));
        rec.Add(offset0 ? (byte)0x0A : (byte)0x0B);
        rec.Add(detNeg ? (byte)0x0A : (byte)0x0B);
        rec.Add(0x0B);
        rec.Add(0x11);
        var outb = new byte[data.Length + rec.Count];
        Buffer.BlockCopy(data, 0, outb, 0, m.EndStart);
        rec.CopyTo(outb, m.EndStart);
        Buffer.BlockCopy(data, m.EndStart, outb, m.EndStart + rec.Count, data.Length - m.EndStart);
        Buffer.BlockCopy(BitConverter.GetBytes(m.Records), 0, outb, m.BodyTfPtr, 4);
        return outb;
    }

    /// <summary>Ma tran hang: R(u,a) theo u cot RU, hang = RU^T.</summary>
    public static double[][] RotRow(double[] u, double a)
    {
        // k is 1 − cos a, used in the axis-angle rotation formula; u is used as given and must
        // have length 1 for RU to be a pure rotation.
        double c = Math.Cos(a), s = Math.Sin(a), k = 1 - c;
        double ux = u[0], uy = u[1], uz = u[2];
        // RU rotates column vectors about u by a, counterclockwise when looking down u.
        var RU = new[]
        {
            new[] { k*ux*ux + c,     k*ux*uy - s*uz, k*ux*uz + s*uy },
            new[] { k*ux*uy + s*uz, k*uy*uy + c,     k*uy*uz - s*ux },
            new[] { k*ux*uz - s*uy, k*uy*uz + s*ux, k*uz*uz + c     },
        };
        // Transposing turns RU into row form, so v·result equals RU·v for the callers' rowMul.
        return new[]
        {
            new[] { RU[0][0], RU[1][0], RU[2][0] },
            new[] { RU[0][1], RU[1][1], RU[2][1] },
            new[] { RU[0][2], RU[1][2], RU[2][2] },
        };
    }

    /// <summary>Ma tran hang: reflect qua mat phang qua goc, phap tuyen n.</summary>
    public static double[][] MirrorRow(double[] n)
    {
        // I − 2nnᵀ is symmetric, so the row and column forms are the same matrix. Example:
        // n=(0,0,1) gives diag(1,1,−1), flipping Z; n must have length 1.
        var M = new double[3][];
        for (int i = 0; i < 3; i++)
        {
            M[i] = new double[3];
            for (int j = 0; j < 3; j++) M[i][j] = (i == j ? 1.0 : 0.0) - 2 * n[i] * n[j];
        }
        return M;
    }

    // ---- SAT: token ----------------------------------------------------------

    sealed class SatTok { public string S; public int B, E; }
    /// <summary>
    /// One SAT record: an optional leading -N number, the name token and the value tokens up to the
    /// closing '#'.
    /// </summary>
    sealed class SatRec
    {
        /// <summary>
        /// Name stays null while only the -N number has been read.
        /// </summary>
        public string Name;
        public bool Numbered;
        /// <summary>
        /// Start is the character offset of the record's first token, its number if present, used
        /// as an insertion point at End-of.
        /// </summary>
        public int Start = -1;
        /// <summary>
        /// Value tokens keep their character spans so numbers can be replaced in place.
        /// </summary>
        public readonly List<SatTok> V = new List<SatTok>();
    }

    /// <summary>
    /// Splits SAT text on whitespace into tokens that keep their start B and exclusive end E in the
    /// source string.
    /// </summary>
    static List<SatTok> SatTokens(string s)
    {
        var r = new List<SatTok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            while (i < n && char.IsWhiteSpace(s[i])) i++;
            if (i >= n) break;
            int st = i;
            // An '@' followed by digits is a length-prefixed string that may contain spaces, so it
            // is taken as one token.
            if (s[i] == '@')
            {
                int q = i + 1;
                while (q < n && char.IsDigit(s[q])) q++;
                int si;
                // If the digits do not parse, for example on overflow, the token falls back to a
                // plain whitespace split.
                if (q > i + 1 && int.TryParse(s.Substring(i + 1, q - i - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out si))
                {
                    // One separator character after the digits is skipped, then si characters are
                    // taken; example "@5 hello" ends at index 8, the whole string. The end is
                    // clamped to the text length.
                    i = Math.Min(n, q + 1 + si);
                    r.Add(new SatTok { S = s.Substring(st, i - st), B = st, E = i });
                    continue;
                }
            }
            while (i < n && !char.IsWhiteSpace(s[i])) i++;
            // A plain token runs up to the next whitespace character.
            r.Add(new SatTok { S = s.Substring(st, i - st), B = st, E = i });
        }
        return r;
    }

    /// <summary>
    /// Formats a number for SAT text: values below 1e-300 in magnitude become "0", others use
    /// round-trip "R" formatting with a '.' decimal point.
    /// </summary>
    static string Num(double v)
    {
        return Math.Abs(v) < 1e-300 ? "0"
            : v.ToString("R", CultureInfo.InvariantCulture);
    }

    // ---- SAT -----------------------------------------------------------------

    public static byte[] XformSat(byte[] data, Xf2 x, out string why, double dz = 0)
    {
        // Applies a 2D move/rotate/scale plus an optional Z shift dz to the single body's
        // transform in SAT text.
        why = null;
        string s;
        // Code page 28591 (Latin-1) maps each byte to exactly one character, so string offsets
        // equal byte offsets and re-encoding restores every byte not edited.
        try { s = Encoding.GetEncoding(28591).GetString(data); }
        catch (Exception e) { why = "loi doc SAT: " + e.Message; return null; }
        var toks = SatTokens(s);
        int idx = 0;
        Func<SatTok> nx = () => idx < toks.Count ? toks[idx++] : null;
        // The first token must parse as the version number; it drives how many leading tokens are
        // skipped in the body and transform records.
        var hdr = nx();
        double ver;
        if (hdr == null || !double.TryParse(hdr.S, NumberStyles.Float, CultureInfo.InvariantCulture, out ver))
        { why = "SAT khong co phien ban"; return null; }
        // The second token is kept; if it is a positive integer it is treated as a count and
        // bumped when a record is appended.
        var ln = nx();
        // Tokens starting before the offset AcisOutline.SatBody returns are skipped, so record
        // parsing begins there.
        int body0 = AcisOutline.SatBody(s, (int)ver);
        while (idx < toks.Count && toks[idx].B < body0) idx++;
        // Records are stored in order of appearance, so a record's list index is the number a '$'
        // pointer to it carries.
        var recs = new List<SatRec>();
        SatRec cur = null;
        int eodPos = -1;
        bool numbered = false;
        SatTok tk;
        // A small state machine: no current record means the next token starts one, a record
        // without a name takes the next token as its name, '#' closes it.
        while ((tk = nx()) != null)
        {
            if (cur == null)
            {
                // A token like -12 is a record number, which marks the file as numbered so an
                // appended record gets a number too.
                if (tk.S.Length > 1 && tk.S[0] == '-' && char.IsDigit(tk.S[1]))
                { numbered = true; cur = new SatRec { Start = tk.B, Numbered = true }; }
                else if (tk.S.StartsWith("End-of-", StringComparison.Ordinal)) { eodPos = tk.B; break; }
                else { cur = new SatRec { Name = tk.S, Start = tk.B }; recs.Add(cur); }
            }
            else if (cur.Name == null)
            {
                // When End-of follows a record number, the insertion point is that number's
                // offset, so the new record goes before the whole End-of line.
                if (tk.S.StartsWith("End-of-", StringComparison.Ordinal)) { eodPos = cur.Start; cur = null; break; }
                cur.Name = tk.S; recs.Add(cur);
            }
            else if (tk.S == "#") cur = null;
            else if (tk.S == "{" || tk.S == "}") continue;
            else cur.V.Add(tk);
        }
        // A dangling number with no name is dropped.
        if (cur != null && cur.Name == null) cur = null;
        // Con trỏ transform của body: con trỏ '$' thứ 3 sau các token đầu của bản ghi.
        int bodyIdx = ver >= 700 ? 3 : 1;
        // Exactly one body is required because only one transform pointer is edited.
        var sabExtra = recs.FindAll(r => r.Name == "body");
        if (sabExtra.Count != 1) { why = "can dung 1 body (co " + sabExtra.Count + ")"; return null; }
        var body = sabExtra[0];
        var ptrs = new List<SatTok>();
        // Example: with pointers $-1 $1 $5 $-1 after the skipped tokens, ptrs[2] is $5, so the
        // transform is record 5.
        for (int i = bodyIdx; i < body.V.Count; i++) if (body.V[i].S.StartsWith("$", StringComparison.Ordinal)) ptrs.Add(body.V[i]);
        if (ptrs.Count < 3) { why = "body SAT thieu con tro transform"; return null; }
        // The third pointer is taken as the transform pointer; $-1 parses to −1, meaning no
        // transform yet.
        var tfTok = ptrs[2];
        int tfNum;
        if (!int.TryParse(tfTok.S.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out tfNum))
        { why = "con tro transform la: " + tfTok.S; return null; }

        double cs = x.Cos, sn = x.Sin;
        Func<double[], double[][], double[]> rowMul = (v, M) =>
            new[]
            {
                v[0]*M[0][0]+v[1]*M[1][0]+v[2]*M[2][0],
                v[0]*M[0][1]+v[1]*M[1][1]+v[2]*M[2][1],
                v[0]*M[0][2]+v[1]*M[1][2]+v[2]*M[2][2],
            };
        var R = new[] { new[] { cs, sn, 0.0 }, new[] { -sn, cs, 0.0 }, new[] { 0.0, 0.0, 1.0 } };
        double[][] M0 = new[] { new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 }, new[] { 0.0, 0, 1 } };
        double[] t0 = { 0, 0, 0 };
        double s0 = 1.0;
        System.Collections.Generic.List<SatTok> nums = null;
        SatTok tfRot = null;
        SatRec tf = null;
        // A non-negative pointer must index a record named transform, or the pointer and the
        // record list disagree.
        if (tfNum >= 0)
        {
            // This check also catches pointers past the end of the parsed records.
            if (tfNum >= recs.Count || recs[tfNum].Name != "transform")
            { why = "con tro transform khong tro toi ban ghi transform"; return null; }
            tf = recs[tfNum];
            nums = new System.Collections.Generic.List<SatTok>();
            var tokens17 = new System.Collections.Generic.List<SatTok>();
            // The first values of the transform record are skipped, two from version 700 on and
            // one before.
            int skip = ver >= 700 ? 2 : 1;
            for (int i = skip; i < tf.V.Count; i++)
            {
                var tk2 = tf.V[i];
                double dd;
                // The first 13 numeric tokens are the nine matrix entries, three offsets and the
                // scale; every token after them goes to tokens17 for the flags.
                if (nums.Count < 13 && double.TryParse(tk2.S, NumberStyles.Float, CultureInfo.InvariantCulture, out dd))
                    nums.Add(tk2);
                else if (nums.Count == 13)
                    tokens17.Add(tk2);
            }
            // Fewer than 13 numbers or fewer than three trailing tokens means the record does not
            // have the expected shape.
            if (nums.Count < 13 || tokens17.Count < 3) { why = "ban ghi transform SAT la"; return null; }
            // Only records already marked no_reflect and no_shear are composed; the first flag
            // word is kept to be rewritten.
            if (tokens17[1].S != "no_reflect" || tokens17[2].S != "no_shear")
            { why = "transform co lat / xien — chua doi duoc"; return null; }
            tfRot = tokens17[0];
            // These tokens already passed TryParse, so Parse here cannot fail.
            Func<int, double> d = k => double.Parse(nums[k].S, NumberStyles.Float, CultureInfo.InvariantCulture);
            M0 = new[] { new[] { d(0), d(1), d(2) }, new[] { d(3), d(4), d(5) }, new[] { d(6), d(7), d(8) } };
            t0 = new[] { d(9), d(10), d(11) };
            s0 = d(12);
        }
        // Composition matches XformSab: stored rows times R, offset rotated about B, scaled by K
        // and moved by D.
        var M2 = new[] { rowMul(M0[0], R), rowMul(M0[1], R), rowMul(M0[2], R) };
        var w = rowMul(new[] { t0[0] - x.Bx, t0[1] - x.By, t0[2] }, R);
        // dz goes only into Z, after scaling, so it is a plain lift independent of the pivot.
        var t2 = new[] { w[0] * x.K + x.Bx + x.Dx, w[1] * x.K + x.By + x.Dy, w[2] * x.K + dz };
        double sc = s0 * x.K;
        bool rot = Math.Abs(M2[0][0] - 1) > 1e-15 || Math.Abs(M2[0][1]) > 1e-15
                || Math.Abs(M2[1][0]) > 1e-15 || Math.Abs(M2[1][1] - 1) > 1e-15;
        // o lists the 13 values in the order they occupy in the record, so o[k] replaces nums[k].
        var o = new[] { M2[0][0], M2[0][1], M2[0][2], M2[1][0], M2[1][1], M2[1][2],
                        M2[2][0], M2[2][1], M2[2][2], t2[0], t2[1], t2[2], sc };

        var edits = new System.Collections.Generic.List<Tuple<int, int, string>>();
        // The appended record uses the file's own line ending.
        string nl = s.Contains("\r\n") ? "\r\n" : "\n";
        if (tf != null)
        {
            // Each number token is replaced by its new text, and the rotate flag word is
            // rewritten; lengths may change, which the reverse-order apply handles.
            for (int k = 0; k < 13; k++) edits.Add(Tuple.Create(nums[k].B, nums[k].E, Num(o[k])));
            edits.Add(Tuple.Create(tfRot.B, tfRot.E, rot ? "rotate" : "no_rotate"));
        }
        else
        {
            // The new record's index is the current record count, the same numbering '$' pointers
            // use.
            int n = recs.Count;
            var sb = new StringBuilder();
            // In a numbered file the new record also carries its -n prefix.
            if (numbered) sb.Append('-').Append(n.ToString(CultureInfo.InvariantCulture)).Append(' ');
            sb.Append(ver >= 700 ? "transform $-1 -1 " : "transform $-1 ");
            foreach (double v in o) sb.Append(Num(v)).Append(' ');
            sb.Append(rot ? "rotate" : "no_rotate").Append(" no_reflect no_shear #").Append(nl);
            // Without an End-of marker the record goes at the very end of the text.
            int ip = eodPos >= 0 ? eodPos : s.Length;
            // A newline is prepended when the text does not end with one, so the new record starts
            // on its own line.
            if (eodPos < 0 && s.Length > 0 && s[s.Length - 1] != '\n') sb.Insert(0, nl);
            edits.Add(Tuple.Create(ip, ip, sb.ToString()));
            // The body's $-1 is replaced by a pointer to the new record.
            edits.Add(Tuple.Create(tfTok.B, tfTok.E, "$" + n.ToString(CultureInfo.InvariantCulture)));
            int cnt;
            // Example: a count of 40 becomes 41; a missing, non-numeric or zero value is left
            // alone.
            if (ln != null && int.TryParse(ln.S, NumberStyles.Integer, CultureInfo.InvariantCulture, out cnt) && cnt > 0)
                edits.Add(Tuple.Create(ln.B, ln.E, (cnt + 1).ToString(CultureInfo.InvariantCulture)));
        }
        // Edits are applied from the highest start offset down, so each replacement leaves the
        // offsets of edits still pending unchanged.
        edits.Sort((a, b) => b.Item1.CompareTo(a.Item1));
        var sb2 = new StringBuilder(s);
        // Each edit removes its span [B,E) and inserts the new text at B; an insertion uses an
        // empty span.
        foreach (var ed in edits) { sb2.Remove(ed.Item1, ed.Item2 - ed.Item1); sb2.Insert(ed.Item1, ed.Item3); }
        // Re-encoding with the same code page returns one byte per character.
        return Encoding.GetEncoding(28591).GetBytes(sb2.ToString());
    }

    /// <summary>
    /// Adds the move to the three doubles stored at at, at+8 and at+16, in place.
    /// </summary>
    static void Shift(byte[] d, int at, double dx, double dy, double dz)
    {
        Put(d, at, BitConverter.ToDouble(d, at) + dx);
        Put(d, at + 8, BitConverter.ToDouble(d, at + 8) + dy);
        Put(d, at + 16, BitConverter.ToDouble(d, at + 16) + dz);
    }

    /// <summary>
    /// Writes the eight bytes of v at at in BitConverter's byte order, the same order every read
    /// above uses.
    /// </summary>
    static void Put(byte[] d, int at, double v)
    {
        Buffer.BlockCopy(BitConverter.GetBytes(v), 0, d, at, 8);
    }
}
}
