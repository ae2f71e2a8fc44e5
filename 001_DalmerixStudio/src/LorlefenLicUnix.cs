using System.Text.RegularExpressions;

namespace Dalmerix.Studio;

/// <summary>Lưu bản quyền trên Linux/macOS: id máy lấy từ /etc/machine-id (Linux) hoặc
/// IOPlatformUUID (macOS); không có thì dùng tên máy + người dùng. Mã, giá trị và dấu
/// dùng thử lưu thành tệp trong thư mục cấu hình.</summary>
internal sealed class LorlefenLicUnix : LorlefenLic.IPlatform
{
	public LorlefenLicUnix(string root = null)
	{
		this.root = root;
	}

	private readonly string root; // thư mục gốc riêng (kiểm thử), thay cho XDG/HOME
	private byte[] m;

	private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
	private static bool Mac => OperatingSystem.IsMacOS();

	/// <summary>
	/// A root directory replaces every system location. An empty XDG_CONFIG_HOME is treated as
	/// unset.
	/// </summary>
	private string ConfigDir => root != null
		? System.IO.Path.Combine(root, "cauhinh")
		: Mac
			? System.IO.Path.Combine(Home, "Library", "Application Support", "Lorlefen")
			: System.IO.Path.Combine(
				Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } x
					? x
					: System.IO.Path.Combine(Home, ".config"), "lorlefen");

	// Dấu dùng thử được ghi ở nhiều vị trí cùng lúc
	private string[] TrialFiles()
	{
		if (root != null)
			return new[]
			{
				System.IO.Path.Combine(root, "cauhinh", "lorlefen.dat"),
				System.IO.Path.Combine(root, "dulieu", "lorlefen.dat"),
				System.IO.Path.Combine(root, ".lorlefen_bq"),
			};
		string dataHome = Mac
			? System.IO.Path.Combine(Home, "Library", "Preferences")
			: Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } d
				? d
				: System.IO.Path.Combine(Home, ".local", "share");
		return new[]
		{
			System.IO.Path.Combine(ConfigDir, "lorlefen.dat"),
			System.IO.Path.Combine(dataHome, Mac ? "vn.dalmerix.lorlefen.dat"
				: System.IO.Path.Combine("lorlefen", "lorlefen.dat")),
			System.IO.Path.Combine(Home, ".lorlefen_bq"),
		};
	}

	private string CodeFile => System.IO.Path.Combine(ConfigDir, "banquyen.txt");

	private string ValueFile(string name)
	{
		return System.IO.Path.Combine(ConfigDir,
			"online_" + Regex.Replace(name ?? "", @"[^\w]", "_") + ".txt");
	}

	public byte[] Machine()
	{
		if (m == null)
		{
			string raw = null;
			try
			{
				raw = Mac ? MacUuid() : LinuxId();
			}
			catch
			{
			}

			// The prefix keeps ids from different sources apart. Case is normalised before
			// MachineFrom, so casing differences give the same result.
			m = LorlefenLic.MachineFrom(string.IsNullOrWhiteSpace(raw)
				? "HOST|" + Environment.MachineName.ToUpperInvariant()
					+ "|" + Environment.UserName
				: (Mac ? "MACOS|" : "LINUX|") + raw.Trim().ToUpperInvariant());
		}

		// Trả BẢN SAO: bên gọi sửa mảng không được ảnh hưởng các lần gọi sau
		return (byte[])m.Clone();
	}

	/// <summary>Id máy Linux: machine-id do HỆ THỐNG cấp. Không cần lệnh ngoài.</summary>
	private static string LinuxId()
	{
		foreach (string f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
			try
			{
				if (System.IO.File.Exists(f))
				{
					string s = System.IO.File.ReadAllText(f).Trim();
					// Ids shorter than 8 characters are treated as absent, and the next file is
					// tried.
					if (s.Length >= 8)
						return s;
				}
			}
			catch
			{
			}

		return null;
	}

	/// <summary>IOPlatformUUID phần cứng trên macOS (parse ioreg).</summary>
	private static string MacUuid()
	{
		var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg",
			"-rd1 -c IOPlatformExpertDevice")
		{
			RedirectStandardOutput = true,
			UseShellExecute = false,
			CreateNoWindow = true
		};
		using (var p = System.Diagnostics.Process.Start(psi))
		{
			// Output is read fully before waiting, so a full pipe cannot block the child process.
			string outp = p.StandardOutput.ReadToEnd();
			p.WaitForExit(5000);
			var mt = Regex.Match(outp, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
			return mt.Success ? mt.Groups[1].Value : null;
		}
	}

	private static string Read(string f)
	{
		try
		{
			return System.IO.File.Exists(f) ? System.IO.File.ReadAllText(f).Trim() : null;
		}
		catch
		{
			return null;
		}
	}

	private static void Write(string f, string v)
	{
		try
		{
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f));
			System.IO.File.WriteAllText(f, v ?? "");
		}
		catch
		{
		}
	}

	public string LoadCode()
	{
		return Read(CodeFile);
	}

	public void SaveCode(string code)
	{
		Write(CodeFile, code);
	}

	public string LoadValue(string name)
	{
		return Read(ValueFile(name));
	}

	public void SaveValue(string name, string v)
	{
		Write(ValueFile(name), v);
	}

	public string[] LoadTrial()
	{
		// The result has one entry per location, in TrialFiles order, with null where a file is
		// missing or unreadable.
		var a = new List<string>();
		foreach (string f in TrialFiles())
			a.Add(Read(f));
		return a.ToArray();
	}

	public void SaveTrial(string v)
	{
		// Each location is written independently. A failed write is ignored and does not stop the
		// others.
		foreach (string f in TrialFiles())
			Write(f, v);
	}
}
