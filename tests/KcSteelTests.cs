using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class KcSteelTests
{
    [Fact]
    public void Steel_data_of_two_sets_is_cut_together_and_a_short_line_names_its_file()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt"), bad = Path.Combine(dir, "bad.txt");
        // bộ, cấu kiện, loại, số CK, số hiệu, Ø, dạng, kích thước, chữ, dài, số thanh, nối, TB, đoạn, nhãn
        File.WriteAllText(a, "Nhà A\tD1\tDầm\t2\t1\t16\t\t\t\t3000\t4\t0\t0\t\t1\n\n");
        File.WriteAllText(b, "Nhà B\tC1\tCột\t1\t2\t16\t\t\t\t11000\t2\t0\t0\t\t2\n");
        File.WriteAllText(bad, "Nhà C\tC1\tCột\n");
        var rows = ThepTongHop.Read(new[] { a, b });
        // Ø16: 8 đoạn 3000 (3 đoạn một cây) và 2 đoạn 11000 (một cây mỗi đoạn) trên cây 11700.
        var res = ThepTongHop.Solve(rows, 11700);
        Assert.Equal((46000.0, 5), (res.Single().Need, res.Single().Bars));
        Assert.Equal(46 * Calc.Kgm(16), rows.Sum(r => r.Kg), 9);
        var e = Assert.Throws<FormatException>(() => ThepTongHop.Read(new[] { bad }));
        Assert.StartsWith("bad.txt dòng 1", e.Message);
    }
}
