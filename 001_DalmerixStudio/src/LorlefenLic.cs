using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Bản quyền Lorlefen: mã kích hoạt (định dạng và chữ ký của <see cref="LicCore"/>)
/// hoặc dùng thử <see cref="TrialDays"/> ngày tính từ lần chạy đầu trên máy. Không có mã hợp lệ
/// và hết dùng thử thì ở CHẾ ĐỘ XEM: đọc / đo / xuất PDF được, sửa / lưu bị chặn.</summary>
public static class LorlefenLic
{
	/// <summary>Nơi lưu của hệ điều hành: id máy, mã kích hoạt, giá trị trực tuyến, dấu dùng thử.</summary>
	public interface IPlatform
	{
		byte[] Machine();
		string LoadCode();
		void SaveCode(string code);
		string[] LoadTrial();
		void SaveTrial(string v);
		string LoadValue(string name) => null;
		void SaveValue(string name, string v) { }
	}

	public sealed class State
	{
		public bool Ok;
		public string Text;
	}

	public const int TrialDays = 30;

	public static IPlatform Platform;     // null: không kiểm bản quyền
	public static bool Enforce;           // true: hết quyền thì chặn sửa / lưu
	public static Action<string> Denied;  // báo khi một thao tác sửa bị chặn (tên thao tác)

	private static State state;
	[ThreadStatic] private static int free;

	public static void Reset() { state = null; }

	/// <summary>Trạng thái bản quyền; <paramref name="recheck"/> = đọc lại từ nơi lưu.</summary>
	public static State Status(bool recheck)
	{
		if (recheck || state == null) state = Evaluate(Platform);
		return state;
	}

	public static bool ViewOnly => Enforce && Platform != null && !Status(false).Ok;

	/// <summary>Chặn thao tác sửa <paramref name="name"/> ở chế độ xem (trừ trong <see cref="Free"/>).</summary>
	public static void Check(string name)
	{
		if (free > 0 || !ViewOnly) return;
		Denied?.Invoke(name);
		throw new ViewOnlyException("Lorlefen đang ở CHẾ ĐỘ XEM (" + Status(false).Text + ") — " + name
			+ " bị chặn; kích hoạt bản quyền (lệnh BQ) để sửa bản vẽ");
	}

	/// <summary>Vùng mà thao tác sửa được phép cả ở chế độ xem (ghi chú công trường).</summary>
	public static IDisposable Free()
	{
		free++;
		return new FreeScope();
	}

	private sealed class FreeScope : IDisposable
	{
		private bool done;
		public void Dispose()
		{
			if (done) return;
			done = true;
			free--;
		}
	}

	public static string MachineCode()
	{
		return Platform == null ? "" : LicCore.Group(LicCore.ToB32(Platform.Machine()), 4);
	}

	/// <summary>Mã máy 10 byte (9 byte băm + 1 byte kiểm) từ chuỗi id máy, như <see cref="LicCore.MachineRaw"/>.</summary>
	public static byte[] MachineFrom(string raw)
	{
		byte[] m = new byte[10];
		Array.Copy(SHA256.HashData(Encoding.UTF8.GetBytes("VNM-MAY|" + raw)), m, 9);
		m[9] = SHA256.HashData(m.AsSpan(0, 9))[0];
		return m;
	}

	/// <summary>Kích hoạt bằng mã 112 ký tự; sai máy, sai chữ ký hay hết hạn thì không lưu.</summary>
	public static bool Activate(string raw, out string msg)
	{
		if (Platform == null) { msg = "chưa có nơi lưu bản quyền"; return false; }
		var key = LicCore.Verify(raw, Platform.Machine());
		if (key == null)
		{
			msg = "mã kích hoạt không đúng hoặc không dành cho máy này (mã máy " + MachineCode() + ")";
			return false;
		}
		if (key.Expiry < DateTime.Today) { msg = "mã kích hoạt đã hết hạn ngày " + Day(key.Expiry.Value); return false; }
		Platform.SaveCode(raw.Trim());
		msg = Status(true).Text;
		return true;
	}

	private static string Day(DateTime d) => d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

	private static State Evaluate(IPlatform p)
	{
		if (p == null) return new State { Ok = true, Text = "không kiểm bản quyền" };
		byte[] m = p.Machine();
		DateTime today = DateTime.Today;
		var key = LicCore.Verify(p.LoadCode(), m);
		if (key != null && !(key.Expiry < today))
			return new State { Ok = true, Text = key.Expiry == null ? "đã kích hoạt vĩnh viễn" : "đã kích hoạt đến " + Day(key.Expiry.Value) };
		string keyNote = key != null ? "mã kích hoạt hết hạn ngày " + Day(key.Expiry.Value) + ", " : "";

		// Dấu dùng thử ở mọi nơi lưu: lấy ngày bắt đầu sớm nhất và ngày chạy muộn nhất. Dấu sai
		// (sửa tay, chép từ máy khác) hay đồng hồ lùi về trước dấu thì coi như hết dùng thử.
		DateTime? start = null, last = null;
		bool bad = false;
		foreach (string s in p.LoadTrial() ?? Array.Empty<string>())
		{
			if (string.IsNullOrEmpty(s)) continue;
			if (!ReadMark(s, m, out var a, out var b)) { bad = true; continue; }
			if (start == null || a < start) start = a;
			if (last == null || b > last) last = b;
		}
		if (start == null && !bad) start = last = today;   // máy mới: bắt đầu dùng thử
		if (!bad) p.SaveTrial(Mark(start.Value, last > today ? last.Value : today, m));
		int left = bad || start > today || last > today ? 0 : TrialDays - (today - start.Value).Days;
		return left > 0
			? new State { Ok = true, Text = keyNote + "dùng thử — còn " + left + " ngày" }
			: new State { Ok = false, Text = keyNote + "hết thời gian dùng thử, chưa kích hoạt" };
	}

	/// <summary>Dấu dùng thử: ngày bắt đầu . ngày chạy gần nhất . chữ ký theo máy.</summary>
	internal static string Mark(DateTime start, DateTime last, byte[] m)
	{
		string body = start.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "." + last.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
		byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes("VNM-THU|" + body + "|" + LicCore.ToB32(m)));
		return body + "." + LicCore.ToB32(h.AsSpan(0, 6).ToArray());
	}

	private static bool ReadMark(string s, byte[] m, out DateTime start, out DateTime last)
	{
		string[] f = s.Trim().Split('.');
		start = last = default;
		return f.Length == 3
			&& DateTime.TryParseExact(f[0], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
			&& DateTime.TryParseExact(f[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out last)
			&& Mark(start, last, m) == s.Trim();
	}
}
