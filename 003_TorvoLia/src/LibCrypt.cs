/*
 * Encrypts library files into a self-checking container and packs per-machine marks into short
 * strings, with keys derived on first use from Seed through HMAC-SHA256 under separate tags.
 * Encrypt lays out magic, a random IV, AES-256-CBC ciphertext and a trailing HMAC over everything
 * before it, and Decrypt checks length, magic and tag before decrypting. EncryptFile writes the
 * container, then reads it back through Decrypt and compares it with the source. Stamp and Unstamp
 * round-trip a 16-byte record through a single AES block under its own key.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace TorvoLia
{
    /// <summary>
    /// Mã hoá file thư viện: Magic 5B | IV 16B | AES-256-CBC | HMAC-SHA256 32B.
    /// </summary>
    public static class LibCrypt
    {
        public const string Ext = ".dlib";

        static readonly byte[] Magic = { 0x44, 0x54, 0x4C, 0x42, 1 };   // "DTLB" + phiên bản.
        static readonly byte[] Seed = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        static readonly DateTime Epoch = new DateTime(2024, 1, 1);

        /// <summary>
        /// Each key is computed once and cached; the different tags give encryption, MAC and mark
        /// keys distinct values even though they share one seed.
        /// </summary>
        static byte[] encKey, macKey, fpKey;
        static byte[] Derive(string tag)
        {
            using (var h = new HMACSHA256(Seed)) return h.ComputeHash(Encoding.ASCII.GetBytes("Dalmerix-ThuVien|" + tag));
        }
        static byte[] EncKey { get { return encKey ?? (encKey = Derive("enc")); } }
        static byte[] MacKey { get { return macKey ?? (macKey = Derive("mac")); } }
        static byte[] FpKey  { get { return fpKey  ?? (fpKey  = Derive("fp")); } }   // khoá đóng sổ

        static Aes NewAes(byte[] key, byte[] iv, PaddingMode pad)
        {
            var a = Aes.Create(); a.KeySize = 256; a.Mode = CipherMode.CBC; a.Padding = pad;
            a.Key = key; a.IV = iv; return a;
        }
        static byte[] RandomBytes(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }

        // ---------- Mã hoá / giải mã ----------
        public static byte[] Encrypt(byte[] plain)
        {
            byte[] iv = RandomBytes(16), ct;
            using (var a = NewAes(EncKey, iv, PaddingMode.PKCS7))
            using (var enc = a.CreateEncryptor())
                ct = enc.TransformFinalBlock(plain, 0, plain.Length);

            // Body is magic, IV and ciphertext; the MAC covers all of it, so the magic and IV are
            // authenticated along with the data.
            var body = new byte[Magic.Length + 16 + ct.Length];
            Buffer.BlockCopy(Magic, 0, body, 0, Magic.Length);
            Buffer.BlockCopy(iv, 0, body, Magic.Length, 16);
            Buffer.BlockCopy(ct, 0, body, Magic.Length + 16, ct.Length);

            byte[] tag;
            using (var h = new HMACSHA256(MacKey)) tag = h.ComputeHash(body);

            var file = new byte[body.Length + tag.Length];
            Buffer.BlockCopy(body, 0, file, 0, body.Length);
            Buffer.BlockCopy(tag, 0, file, body.Length, tag.Length);
            return file;
        }

        public static byte[] Decrypt(byte[] data)
        {
            int headLen = Magic.Length + 16;
            // Minimum length is magic, IV, one AES block and the tag: 5 + 16 + 16 + 32 = 69 bytes.
            if (data == null || data.Length < headLen + 16 + 32) throw new InvalidDataException("File thư viện hỏng (quá ngắn).");
            for (int i = 0; i < Magic.Length; i++) if (data[i] != Magic[i]) throw new InvalidDataException("Không phải file thư viện Dalmerix.");

            byte[] mac;
            using (var h = new HMACSHA256(MacKey)) mac = h.ComputeHash(data, 0, data.Length - 32);
            // Differences are ORed over all 32 bytes rather than returning at the first mismatch,
            // so the comparison time does not depend on where the bytes differ.
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= mac[i] ^ data[data.Length - 32 + i];
            if (diff != 0) throw new InvalidDataException("File thư viện bị sửa hoặc hỏng.");

            var iv = new byte[16];
            Buffer.BlockCopy(data, Magic.Length, iv, 0, 16);
            // Ciphertext spans from headLen up to just before the 32-byte tag.
            using (var a = NewAes(EncKey, iv, PaddingMode.PKCS7))
            using (var dec = a.CreateDecryptor())
                return dec.TransformFinalBlock(data, headLen, data.Length - headLen - 32);
        }

        // Ghi file mã hoá rồi giải mã lại để kiểm tra.
        public static long EncryptFile(string dwg, string dlib)
        {
            // Returns the encrypted length; the source is read twice, once to encrypt and once to
            // compare with the decrypted copy of the written file.
            byte[] data = Encrypt(File.ReadAllBytes(dwg));
            File.WriteAllBytes(dlib, data);
            if (!Same(File.ReadAllBytes(dwg), Decrypt(File.ReadAllBytes(dlib)))) throw new IOException("Kiểm tra giải mã lại không khớp: " + dlib);
            return data.Length;
        }
        static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // ---------- Đóng sổ máy ----------
        // 'P' + base64(IV 16B + AES(D7 + bản quyền + SER + máy 10B + ngày))
        public sealed class Mark { public bool Licensed; public int Serial; public byte[] Machine; public DateTime Day; }

        public static string Stamp(bool licensed, int serial, byte[] machine10, DateTime day)
        {
            var raw = new byte[16];
            // Layout: marker 0xD7, licensed flag, serial big-endian in bytes 2–3, machine in bytes
            // 4–13 (zero-filled when machine10 is null or short, cut at 10), day count big-endian
            // in 14–15.
            raw[0] = 0xD7;
            raw[1] = (byte)(licensed ? 1 : 0);
            raw[2] = (byte)(serial >> 8);
            raw[3] = (byte)serial;
            if (machine10 != null) Buffer.BlockCopy(machine10, 0, raw, 4, Math.Min(10, machine10.Length));
            // Days since Epoch are clamped to 0..65535; e.g. 400 days stores 0x0190 as bytes 0x01,
            // 0x90, and a day before Epoch stores 0.
            int d = Math.Max(0, Math.Min(0xFFFF, (int)(day.Date - Epoch).TotalDays));
            raw[14] = (byte)(d >> 8); raw[15] = (byte)d;

            // raw is exactly one block, so no padding is needed; the random IV makes equal marks
            // encrypt to different strings.
            byte[] iv = RandomBytes(16), ct;
            using (var a = NewAes(FpKey, iv, PaddingMode.None))
            using (var enc = a.CreateEncryptor()) ct = enc.TransformFinalBlock(raw, 0, 16);

            var body = new byte[32];
            Buffer.BlockCopy(iv, 0, body, 0, 16);
            Buffer.BlockCopy(ct, 0, body, 16, 16);
            // 32 bytes encode to 44 base64 characters, so a mark is 45 characters including the
            // 'P'.
            return "P" + Convert.ToBase64String(body);
        }

        // Trả null nếu dấu không hợp lệ.
        public static Mark Unstamp(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s) || s[0] != 'P') return null;
                byte[] body = Convert.FromBase64String(s.Substring(1));
                if (body.Length != 32) return null;
                var iv = new byte[16]; Buffer.BlockCopy(body, 0, iv, 0, 16);
                byte[] raw;
                using (var a = NewAes(FpKey, iv, PaddingMode.None))
                using (var dec = a.CreateDecryptor()) raw = dec.TransformFinalBlock(body, 16, 16);
                // With no padding any 32-byte body decrypts, so the 0xD7 marker and a flag of 0 or
                // 1 are the only check on the decrypted record.
                if (raw[0] != 0xD7 || raw[1] > 1) return null;
                var m = new byte[10]; Buffer.BlockCopy(raw, 4, m, 0, 10);
                // Serial comes back from its two stored bytes only; e.g. 70000 stamps as bytes 17,
                // 112 and unstamps as 4464.
                return new Mark { Licensed = raw[1] == 1, Serial = (raw[2] << 8) | raw[3], Machine = m,
                                  Day = Epoch.AddDays((raw[14] << 8) | raw[15]) };
            }
            catch { return null; }
        }
    }
}
