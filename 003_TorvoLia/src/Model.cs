using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

// Thanh cốt được tính (1 dòng BẢNG CHI TIẾT THÉP).
public class Bar {
	public string Key, Name, Type, Lab, Mark /* ghi đè nhãn hiển thị */;
	public int D, N, No, Nl, Len;
	public int[] Dims;
	public bool Avg;
	public string[] Txt;
	public List<double[]> Kinks;
	public bool KinkR;
	public int[] Lens;
	public string Tang;
	/// <summary>
	/// The mm length is converted to metres, so 2500 mm with 4 bars at 0.888 kg/m gives 2.5 * 4 *
	/// 0.888 = 8.88 kg.
	/// </summary>
	public double KgPer => Len / 1000.0 * N * Calc.Kgm(D);
	/// <summary>
	/// A non-empty Mark overrides the running number No on drawings and schedules.
	/// </summary>
	public string Mk => string.IsNullOrEmpty(Mark) ? No.ToString() : Mark;
}

// Phần tử (BTM / VÁN KHUÔN).
public class Part {
	public string Code, Name, Tang;
	public int K = 1;
	public double?[] Dims;
	public double V;
}

public class NeckB {
	public double[] Xs, Ys; public List<double[]> Pts; public int N;
}

// Kết quả tính cục bộ: bảng chi tiết + dữ liệu bản vẽ.
public class Res {
	public double Hc, H1, A0, B0, H2, H;
	public double Wing, F, Kg;
	public double Xt0, Xt1, Yt0, Yt1;
	public double WL, WR;
	public int N2L, N2R;
	public bool Rib;
	public NeckB Nb, Nb2;
	public List<Bar> Bars = new();
	public List<Part> Parts = new();
	public Dictionary<string, Bar> At = new();
	public List<BeamRun> Runs = new();
	/// <summary>
	/// Piles has no initialiser, so it stays null until the calculation assigns it.
	/// </summary>
	public List<double[]> Piles;
	/// <summary>
	/// Bars are searched first, and a split beam run is checked only when no plain bar matches, so
	/// a plain bar with the same key wins.
	/// </summary>
	public Bar BarOf(string k) => Bars.FirstOrDefault(q => q.Key == k)
		?? Runs.FirstOrDefault(q => q.Split && q.Bar?.Key == k)?.Bar;
}
