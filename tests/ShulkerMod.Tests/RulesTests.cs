using UchShulker;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShulkerMod.Tests;

public class RulesTests
{
    static Target P(int id, float tiles, bool alive = true, bool visible = true) =>
        new Target { PlayerId = id, DistanceTiles = tiles, Alive = alive, Visible = visible };

    [Fact] // J16
    public void Tick_TargetsNearestLivingVisiblePlayerInRange_AfterOpeningDelay_ThenCooldown()
    {
        var rules = new Rules();
        var players = new[] { P(5, 3f), P(2, 3f), P(1, 1f, alive: false), P(4, 2f, visible: false), P(3, 7.5f) };
        Assert.Null(rules.Tick(10f, players));
        Assert.True(rules.Open);
        Assert.Null(rules.Tick(10.44f, players));
        Assert.Equal(2, rules.Tick(10.46f, players));
        Assert.Null(rules.Tick(20.44f, players));
        Assert.Equal(2, rules.Tick(20.47f, players));
        Assert.Null(rules.Tick(21f, new[] { P(3, 7.01f) }));
        Assert.False(rules.Open);
    }
}
