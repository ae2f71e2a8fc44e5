/*
 * Checks the static Lang switch: text passes through unchanged with English off, is translated
 * with it on, and falls back to itself when the table lacks it.
 */
using Xunit;

namespace Dalmerix.Studio.Tests;

public partial class StudioCoreTests
{
    [Fact]
    public void Lang_translates_only_in_english_and_only_what_its_table_holds()
    {
        // Lang.En is process-wide, so the finally returns it to false for other tests.
        try
        {
            Lang.En = false;
            Assert.Equal("Đồng ý", Lang.T("Đồng ý"));
            Lang.En = true;
            Assert.Equal("OK", Lang.T("Đồng ý"));
            Assert.Equal("Layer", Lang.X("Lớp"));
            Assert.Equal("không có trong bảng", Lang.T("không có trong bảng"));
        }
        finally { Lang.En = false; }
    }
}
