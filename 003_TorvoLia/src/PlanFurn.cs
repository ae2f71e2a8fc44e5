using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia;

/// <summary>
/// Đặt đồ đạc trong phòng: PgFurn.Wall chọn tường (0 dưới, 1 phải, 2 trên, 3 trái, đi ngược chiều
/// kim đồng hồ; −1 đặt tự do), U đo dọc tường từ đầu tường, V cách tường.
/// </summary>
public static class PlanFurn
{
  static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
  {
    ["GIUONG"] = "Giường", ["GIUONG_DON"] = "Giường đơn", ["GIUONG_DOI"] = "Giường đôi", ["GIUONGDON"] = "Giường đơn",
    ["TU"] = "Tủ", ["TUAO"] = "Tủ áo", ["TUBEP"] = "Tủ bếp", ["BEP"] = "Bếp", ["CHAU_RUA"] = "Chậu rửa",
    ["SOFA"] = "Sofa", ["TV"] = "Ti vi", ["KETV"] = "Kệ ti vi", ["VACHTV"] = "Vách ti vi", ["BAN"] = "Bàn", ["BANAN"] = "Bàn ăn",
    ["WC"] = "Bồn cầu", ["LAVABO"] = "Lavabo", ["TAM"] = "Vòi sen", ["BANTHO"] = "Bàn thờ", ["XE"] = "Xe",
  };

  /// <summary>Tên hiển thị của loại đồ; loại lạ thì đổi gạch dưới thành khoảng trắng.</summary>
  public static string TypeLabel(string type) =>
    string.IsNullOrEmpty(type) ? "Nội thất" : Labels.TryGetValue(type, out var s) ? s : type.Replace('_', ' ');

  /// <summary>Tâm (cx, cy), góc quay (độ) và khổ theo X, Y của món đồ trong phòng x0..x1 × y0..y1.</summary>
  public static void Place(PgFurn f, double x0, double y0, double x1, double y1, out double cx, out double cy, out int rot, out double fx, out double fy)
  {
    double w = f.W, d = f.D;
    switch (f.Wall)
    {
      case 0: cx = x0 + f.U + w / 2; cy = y0 + f.V + d / 2; break;
      case 1: cx = x1 - f.V - d / 2; cy = y0 + f.U + w / 2; break;
      case 2: cx = x1 - f.U - w / 2; cy = y1 - f.V - d / 2; break;
      case 3: cx = x0 + f.V + d / 2; cy = y1 - f.U - w / 2; break;
      default: cx = x0 + f.U; cy = y0 + f.V; break;
    }
    rot = (((f.Wall >= 0 && f.Wall <= 3 ? f.Wall * 90 : 0) + f.Rot) % 360 + 360) % 360;
    bool swp = rot == 90 || rot == 270;
    fx = swp ? d : w; fy = swp ? w : d;
  }

  /// <summary>Ghim món đồ vào tường gần điểm (x, y) nhất nếu cách dưới snap; không thì đặt tự do tại điểm.</summary>
  public static void SnapAt(PgFurn f, double x0, double y0, double x1, double y1, double x, double y, double snap)
  {
    var gap = new[] { y - y0, x1 - x, y1 - y, x - x0 };
    int k = Array.IndexOf(gap, gap.Min());
    if (gap[k] > snap) { f.Wall = -1; f.U = x - x0; f.V = y - y0; return; }
    // Distance along the wall from its start, following the counter-clockwise walls of Place.
    double along = k == 0 ? x - x0 : k == 1 ? y - y0 : k == 2 ? x1 - x : y1 - y;
    double len = k % 2 == 0 ? x1 - x0 : y1 - y0;
    f.Wall = k; f.Rot = 0; f.V = 0;
    f.U = Math.Max(0, Math.Min(len - f.W, along - f.W / 2));
  }

  /// <summary>Danh mục đồ cho một phòng từ các dòng {loại, tệp, khối, trạng thái, thuộc tính}.</summary>
  public static List<PgFurnItem> Items(string cell, List<string[]> rows)
  {
    if (rows == null) return new List<PgFurnItem>();
    return rows.Where(r => r.Length >= 5 && !string.IsNullOrEmpty(r[0]))
      .Select(r => new PgFurnItem { Type = r[0], File = r[1], Block = r[2], State = r[3], Props = r[4], Name = TypeLabel(r[0]), Label = TypeLabel(r[0]) }).ToList();
  }
}
