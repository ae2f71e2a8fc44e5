/*
 * Checks CutOpt.Solve on one mix of pieces: an over-long piece, two normal pieces and a
 * zero-length piece. With bars of 11700, Solve reports the total length needed, the bar count and
 * the waste fraction.
 */
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

public class CutOptTests
{
    [Fact]
    public void Solve_splits_long_pieces_and_packs_the_rest_best_fit()
    {
        // The zero-length piece adds nothing, so Need is 25000 + 6000 + 5000 = 36000.
        var r = CutOpt.Solve(16, 11700, new[]
        {
            new CutPiece { Len = 25000, Label = "A" },
            new CutPiece { Len = 6000, Label = "B" },
            new CutPiece { Len = 5000, Label = "C" },
            new CutPiece { Len = 0, Label = "skip" },
        });
        // 25000 = 2 whole bars + 1600; 6000 + 5000 share one bar, 1600 fits beside neither, so 4 bars.
        Assert.Equal(36000, r.Need);
        Assert.Equal(4, r.Bars);
        // Waste is one minus used over bought length: 1 − 36000 / 46800 ≈ 0.2308, compared to nine
        // decimals.
        Assert.Equal(1 - 36000.0 / (4 * 11700), r.Waste, 9);
    }
}
