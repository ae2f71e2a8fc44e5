using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

// The licence state is process-wide, so every test sets it and puts it back.
public class LicenceTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("lic").FullName;
    readonly LorlefenLicUnix plat;

    public LicenceTests()
    {
        plat = new LorlefenLicUnix(root);
        LorlefenLic.Platform = plat;
        LorlefenLic.Enforce = true;
        LorlefenLic.Reset();
    }

    public void Dispose()
    {
        LorlefenLic.Platform = null;
        LorlefenLic.Enforce = false;
        LorlefenLic.Denied = null;
        LorlefenLic.Reset();
        Directory.Delete(root, true);
    }

    [Fact]
    public void New_machine_starts_the_trial_and_may_edit()
    {
        var s = LorlefenLic.Status(true);
        Assert.True(s.Ok);
        Assert.Equal("dùng thử — còn 30 ngày", s.Text);
        Assert.False(LorlefenLic.ViewOnly);
        LorlefenLic.Check("Sửa bảng");
        // The start mark stands in every location, so deleting one does not restart the trial.
        var marks = plat.LoadTrial();
        Assert.Equal(3, marks.Length);
        Assert.All(marks, m => Assert.Equal(marks[0], m));
        // The machine code is one the key issuer can read back.
        Assert.NotNull(LicCore.ParseMachine(LorlefenLic.MachineCode()));
    }

    public static TheoryData<string> OverMarks()
    {
        var m = new LorlefenLicUnix(null).Machine();
        DateTime t = DateTime.Today;
        return new TheoryData<string>
        {
            LorlefenLic.Mark(t.AddDays(-LorlefenLic.TrialDays), t.AddDays(-1), m),  // trial used up
            LorlefenLic.Mark(t.AddDays(-3), t.AddDays(5), m),                         // clock turned back
            "zz",                                                                      // mark edited by hand
        };
    }

    [Theory]
    [MemberData(nameof(OverMarks))]
    public void Trial_over_gives_view_mode_that_refuses_edits_outside_a_free_scope(string mark)
    {
        // Only one location keeps the mark: the others were deleted.
        File.WriteAllText(Path.Combine(root, ".lorlefen_bq"), mark);
        string denied = null;
        LorlefenLic.Denied = n => denied = n;
        var s = LorlefenLic.Status(true);
        Assert.False(s.Ok);
        Assert.Equal("hết thời gian dùng thử, chưa kích hoạt", s.Text);
        Assert.True(LorlefenLic.ViewOnly);
        var e = Assert.Throws<ViewOnlyException>(() => LorlefenLic.Check("Sửa bảng"));
        Assert.StartsWith("Lorlefen đang ở CHẾ ĐỘ XEM (hết thời gian dùng thử", e.Message);
        Assert.Equal("Sửa bảng", denied);
        using (LorlefenLic.Free()) LorlefenLic.Check("Ghi chú công trường");
        Assert.Throws<ViewOnlyException>(() => LorlefenLic.Check("Sửa bảng"));
    }

    [Fact]
    public void Made_up_key_is_refused_and_not_stored()
    {
        var madeUp = new byte[70];
        madeUp[0] = 1;
        madeUp[6] = 7;
        Assert.False(LorlefenLic.Activate(LicCore.ToB32(madeUp), out var msg));
        Assert.StartsWith("mã kích hoạt không đúng hoặc không dành cho máy này (mã máy " + LorlefenLic.MachineCode(), msg);
        Assert.False(LorlefenLic.Activate("LORLEFEN-1234", out _));
        Assert.Null(plat.LoadCode());
    }
}
