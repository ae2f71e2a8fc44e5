using Microsoft.Win32;
using TorvoLia;

namespace Dalmerix.Studio;

/// <summary>Lưu bản quyền trên Windows: id máy là mã máy của <see cref="LicCore"/> (MachineGuid +
/// serial ổ hệ thống, cùng mã với Dalmerix trên AutoCAD). Mã, giá trị và dấu dùng thử lưu trong
/// registry của người dùng (HKCU).</summary>
internal sealed class LorlefenLicWin : LorlefenLic.IPlatform
{
	private const string Key = @"Software\Lorlefen";

	// Dấu dùng thử được ghi ở nhiều khoá cùng lúc
	private static readonly string[] TrialKeys = { Key, @"Software\Dalmerix\Lorlefen", @"Software\Classes\Lorlefen.BanVe" };

	public byte[] Machine()
	{
		return LicCore.MachineRaw();
	}

	private static string Get(string key, string name)
	{
		try
		{
			using (var k = Registry.CurrentUser.OpenSubKey(key))
				return (k?.GetValue(name) as string)?.Trim();
		}
		catch
		{
			return null;
		}
	}

	private static void Set(string key, string name, string v)
	{
		try
		{
			using (var k = Registry.CurrentUser.CreateSubKey(key))
				k.SetValue(name, v ?? "");
		}
		catch
		{
		}
	}

	public string LoadCode() => Get(Key, "BanQuyen");

	public void SaveCode(string code) => Set(Key, "BanQuyen", code);

	public string LoadValue(string name) => Get(Key, "online_" + name);

	public void SaveValue(string name, string v) => Set(Key, "online_" + name, v);

	// Một phần tử mỗi khoá, theo thứ tự TrialKeys; null nơi chưa có
	public string[] LoadTrial() => TrialKeys.Select(k => Get(k, "Thu")).ToArray();

	public void SaveTrial(string v)
	{
		foreach (string k in TrialKeys)
			Set(k, "Thu", v);
	}
}
