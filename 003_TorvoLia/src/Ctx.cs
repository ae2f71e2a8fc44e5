using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

// Ngữ cảnh của lần tính hiện tại: tham số đồ án đọc qua G/GS.
// Chế độ dầm: các khóa trong BeamKeys đọc bản "<key>D"; thiếu thì lấy mặc định Defs.
public static class Ctx {
	public static Project Prj = Project.Blank();
	public static bool Beam, Body;

	static readonly HashSet<string> BeamKeys = new() { "c", "kLap", "Lmax", "sDet", "sLay", "truGiao", "thep1", "thep2" };

	/// <summary>
	/// In beam mode only keys listed in BeamKeys are redirected, so "c" becomes "cD" and unlisted
	/// keys read the same value in both modes.
	/// </summary>
	static string K(string k) => Beam && BeamKeys.Contains(k) ? k + "D" : k;
	/// <summary>
	/// A key missing from both the project and Defs.ProjectN makes the dictionary indexer throw
	/// rather than return zero.
	/// </summary>
	public static double G(string k) { k = K(k); return Prj.N.TryGetValue(k, out var v) ? v : Defs.ProjectN[k]; }
	public static string GS(string k) { k = K(k); return Prj.S.TryGetValue(k, out var v) ? v : Defs.ProjectS[k]; }

	public static IDisposable Mode(bool beam) => new ModeScope(beam);
	sealed class ModeScope : IDisposable {
		readonly bool old;
		/// <summary>
		/// Scopes must be disposed in reverse order of creation, because each one restores the Beam
		/// value it saw on entry.
		/// </summary>
		public ModeScope(bool on) { old = Beam; Beam = on; }
		public void Dispose() => Beam = old;
	}

	public static IDisposable BodyMode(bool on = true) => new BodyScope(on);
	sealed class BodyScope : IDisposable {
		readonly bool old; readonly IDisposable m;
		/// <summary>
		/// Body mode forces beam keys on, and body off keeps any beam mode that is already active.
		/// </summary>
		public BodyScope(bool on) { old = Body; Body = on; m = Mode(on || Beam); }
		public void Dispose() { m.Dispose(); Body = old; }
	}
}
