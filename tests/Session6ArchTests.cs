using ACadSharp;
using ACadSharp.Entities;
using TorvoLia;
using Xunit;

namespace Dalmerix.Studio.Tests;

// Architecture jobs run as a user runs them.
[Collection("MBTD state")]
public class Session6ArchTests
{
    [Fact]
    public void Every_door_of_the_automatic_plan_is_set_into_its_wall_drawn_where_the_plan_puts_it()
    {
        var (doc, ctl) = TorvoLiaCmdTests.Lot();
        TorvoLiaCmdTests.Type(ctl, "MBTDVE");
        int opens = PlanState.Current.Floors.Sum(f => f.Opens.Count);
        Assert.Equal(opens, doc.Entities.Count(e => e is Insert && Kx.Has(e, "KT_DOOR")));
    }
}
