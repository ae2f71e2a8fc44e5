/*
 * Derives a 10-byte machine ID, shows it as grouped base-32 text, and signs or verifies license
 * keys bound to that ID with ECDSA P-256 over SHA-256. Sign builds a 6-byte payload, signs "VNM1"
 * + payload + machine bytes with an imported private key, and base-32 encodes payload plus
 * signature; Verify reverses this, checking the signature against the public key Pub and the
 * caller's machine bytes. Clean normalises typed text so codes survive dashes, spaces, case and
 * O/I/L mix-ups. NewKeyPair produces the 96-byte private key body that Sign expects.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace TorvoLia
{
    /// <summary>
    /// Bản quyền: mã máy (MachineGuid + serial ổ hệ thống) và key ký số ECDsa P-256 + SHA-256.
    /// </summary>
    public static class LicCore
    {
        public const string Pub = "kqWW2VCzkAgpfFUWUv4YhLWegaTsUd2Fzuk0GCv7Cs/G81IoxgMKD+gcEhpyfZrTGhL7d0YIaqdcEBENhnS0Gw==";
        public const int Ver = 1;
        public const int PackAll = 0xFF;

        const string B32 = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        // ===== helpers =====
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetVolumeInformation(string root, StringBuilder name, int nameSize, out uint serial, out uint maxLen, out uint flags, StringBuilder fs, int fsSize);

        /// <summary>
        /// Bits leave five at a time from the high end and the remainder is zero-padded, so 10
        /// bytes (80 bits) give exactly 16 symbols and 70 bytes (560 bits) give 112.
        /// </summary>
        public static string ToB32(byte[] b)
        {
            var s = new StringBuilder();
            int acc = 0, bits = 0;
            foreach (var x in b)
            {
                acc = (acc << 8) | x;
                bits += 8;
                while (bits >= 5) { s.Append(B32[(acc >> (bits - 5)) & 31]); bits -= 5; }
            }
            if (bits > 0) s.Append(B32[(acc << (5 - bits)) & 31]);
            return s.ToString();
        }

        /// <summary>
        /// Returns null on too few symbols, a character outside the alphabet, or a byte count other
        /// than bytes; e.g. 16 symbols make 80 bits, exactly 10 bytes, while 18 symbols make 90
        /// bits, an 11th byte, and fail.
        /// </summary>
        public static byte[] FromB32(string s, int bytes)
        {
            string t = Clean(s);
            if (t.Length * 5 / 8 < bytes) return null;
            byte[] o = new byte[bytes];
            int acc = 0, bits = 0, j = 0;
            foreach (var c in t)
            {
                int v = B32.IndexOf(c);
                if (v < 0) return null;
                acc = (acc << 5) | v; bits += 5;
                if (bits >= 8) { if (j < bytes) o[j] = (byte)((acc >> (bits - 8)) & 0xFF); j++; bits -= 8; }
                // Fewer than 8 bits stay pending before each 5-bit shift, so at most 12 bits
                // matter and masking keeps acc from growing on long input.
                acc &= 0xFFFF;
            }
            return j == bytes ? o : null;
        }

        public static string Clean(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in (s ?? "").ToUpperInvariant())
                if (c != '-' && !char.IsWhiteSpace(c)) sb.Append(c == 'O' ? '0' : (c == 'I' || c == 'L') ? '1' : c);
            return sb.ToString();
        }
        public static string Group(string s, int n)
        {
            var sb = new StringBuilder();
            // A dash goes before every n-th character; e.g. Group("ABCDEFGH", 4) gives
            // "ABCD-EFGH".
            for (int i = 0; i < s.Length; i++) { if (i > 0 && i % n == 0) sb.Append('-'); sb.Append(s[i]); }
            return sb.ToString();
        }

        // ===== sinh mã máy: MachineGuid + serial ổ hệ thống =====
        static string MachineGuid()
        {
            // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
            // MachineGuid; any failure yields "" and the ID is still hashed.
            try { using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                       using (var c = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                           return c == null ? "" : Convert.ToString(c.GetValue("MachineGuid")).Trim().ToUpperInvariant(); }
            catch { return ""; }
        }
        static string VolumeSerial()
        {
            // Serial of the volume holding the system directory, as eight hex digits, or "" when
            // the call fails.
            try { uint s, mx, fl; return GetVolumeInformation(System.IO.Path.GetPathRoot(Environment.SystemDirectory), null, 0, out s, out mx, out fl, null, 0) ? s.ToString("X8") : ""; }
            catch { return ""; }
        }
        static byte[] machine; // cache 1 lần/phiên
        public static byte[] MachineRaw()          // 10B: 9B + 1B checksum
        {
            // A copy is returned so a caller that changes the array cannot alter the cached ID.
            if (machine != null) return (byte[])machine.Clone();  // BẢN SAO
            byte[] h;
            using (var sha = SHA256.Create())
                h = sha.ComputeHash(Encoding.UTF8.GetBytes("VNM-MAY|" + MachineGuid() + "|" + VolumeSerial()));
            byte[] m = new byte[10];
            // The first 9 hash bytes plus a check byte hashed from them; ParseMachine recomputes
            // it to reject mistyped codes.
            Array.Copy(h, m, 9);
            m[9] = Check(m);
            machine = m;
            return (byte[])m.Clone();
        }
        static byte Check(byte[] m9) { using (var sha = SHA256.Create()) return sha.ComputeHash(m9, 0, 9)[0]; }
        public static string MachineCode() { return Group(ToB32(MachineRaw()), 4); }
        public static byte[] ParseMachine(string code)
        {
            // A code must clean to 16 symbols, which is 80 bits or 10 bytes.
            if (Clean(code).Length != 16) return null;
            byte[] b = FromB32(code, 10);
            return (b == null || b[9] != Check(b)) ? null : b;
        }

        // ===== key vĩnh viễn hoặc có thời hạn, ngày tính từ 01/01/2024 =====
        public static readonly DateTime Epoch = new DateTime(2024, 1, 1);

        public sealed class Key { public int Ver = LicCore.Ver; public DateTime? Expiry; public int Serial; public int Pack = PackAll; }

        static byte[] Payload(Key k)
        {
            // Days since Epoch, at least 1 so a dated key never collides with 0; e.g. 30 days
            // stores as bytes 0x1E, 0x00.
            int e = k.Expiry.HasValue ? Math.Max(1, (int)(k.Expiry.Value.Date - Epoch).TotalDays) : 0;   // 0 = vĩnh viễn
            // Payload: version, expiry as 2 little-endian bytes, serial as 2 little-endian bytes,
            // then pack.
            return new byte[] { (byte)k.Ver, (byte)e, (byte)(e >> 8), (byte)k.Serial, (byte)(k.Serial >> 8), (byte)k.Pack };
        }
        static byte[] Message(byte[] payload, byte[] machine10) { return Encoding.ASCII.GetBytes("VNM1").Concat(payload).Concat(machine10).ToArray(); }
        // Ký key từ máy + phiếu + khoá riêng.
        public static string Sign(Key k, byte[] machine10, byte[] priv96)
        {
            if (machine10 == null || machine10.Length != 10) return null;
            if (k.Serial < 0 || k.Serial > 65535) throw new ArgumentException("Số giấy phép phải từ 0 đến 65535.");
            byte[] payload = Payload(k), sig;
            // Blob restores the 8-byte header that NewKeyPair strips, so CNG can import the
            // 96-byte private body.
            using (var raw = CngKey.Import(Blob(0x3253_4345, priv96), CngKeyBlobFormat.EccPrivateBlob))
            using (var ecdsa = new ECDsaCng(raw)) { ecdsa.HashAlgorithm = CngAlgorithm.Sha256; sig = ecdsa.SignData(Message(payload, machine10)); }
            byte[] all = payload.Concat(sig).ToArray();
            // ECDsaCng gives a 64-byte signature, so 6 + 64 = 70 bytes become 112 symbols shown in
            // groups of 8.
            return Group(ToB32(all), 8);
        }
        // Soi key dán — trả null nếu key sai hoặc không khớp máy.
        public static Key Verify(string text, byte[] machine10)
        {
            try
            {
                // 112 symbols decode to the 70 bytes of payload and signature; the version byte
                // must be 1.
                if (Clean(text).Length != 112) return null;
                byte[] raw = FromB32(text, 70);
                if (raw == null || raw[0] != 1) return null;
                byte[] payload = raw.Take(6).ToArray(), sig = raw.Skip(6).ToArray();
                // Pub decodes to X followed by Y, 32 bytes each.
                byte[] pub = Convert.FromBase64String(Pub);   // X‖Y của khoá công khai; soi được cả ngoài Windows
                using (var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = pub.Take(32).ToArray(), Y = pub.Skip(32).ToArray() } }))
                    if (!ecdsa.VerifyData(Message(payload, machine10), sig, HashAlgorithmName.SHA256)) return null;
                // An expiry of 0 means permanent; any other value is Epoch plus that many days.
                // Malformed input of any kind ends in the catch and returns null.
                int e = payload[1] | payload[2] << 8;
                return new Key { Ver = payload[0], Expiry = e == 0 ? (DateTime?)null : Epoch.AddDays(e), Serial = payload[3] | payload[4] << 8, Pack = payload[5] };
            }
            catch { return null; }
        }

        // CNG blob = tiêu đề 8B (magic LE + độ dài LE) + tọa độ.
        static byte[] Blob(int magic, byte[] body) { return BitConverter.GetBytes(magic).Concat(BitConverter.GetBytes(32)).Concat(body).ToArray(); }
        // Cặp khoá mới: khoá riêng 96B (bỏ tiêu đề 8B của blob).
        public static byte[] NewKeyPair()
        {
            // Plaintext export must be allowed for Export to return the private blob, whose 8-byte
            // header is then dropped.
            var p = new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.AllowPlaintextExport, KeyUsage = CngKeyUsages.Signing };
            using (var key = CngKey.Create(CngAlgorithm.ECDsaP256, null, p))
                return key.Export(CngKeyBlobFormat.EccPrivateBlob).Skip(8).ToArray();
        }
    }
}
