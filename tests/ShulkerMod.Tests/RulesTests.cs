/*
 * Drives the Rules targeting cycle through timed Tick calls, then checks the static lift,
 * hit-expiry, mounting and flight-speed helpers against worked numbers. Each Rules test reuses one
 * instance across ordered calls, so every assertion depends on the times and open state left by
 * earlier ones.
 */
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
        // Players 5 and 2 tie at three tiles and 2 is expected, so ties go to the lower id; the
        // dead, hidden and 7.5-tile players are never picked.
        var players = new[] { P(5, 3f), P(2, 3f), P(1, 1f, alive: false), P(4, 2f, visible: false), P(3, 7.5f) };
        Assert.Null(rules.Tick(10f, players));
        Assert.True(rules.Open);
        Assert.Null(rules.Tick(10.44f, players));
        // Opened at 10, it gives no shot at 10.44 but one at 10.46, so the opening delay ends
        // between those times.
        Assert.Equal(2, rules.Tick(10.46f, players));
        Assert.Null(rules.Tick(20.44f, players));
        Assert.Equal(2, rules.Tick(20.47f, players));
        // A lone player at 7.01 tiles closes it while one at 7 reopens it, so the range edge of 7
        // is inclusive.
        Assert.Null(rules.Tick(21f, new[] { P(3, 7.01f) }));
        Assert.False(rules.Open);
        rules.Tick(22f, new[] { P(3, 7f) });
        Assert.True(rules.Open);
    }

    [Fact]
    public void Tick_ReopeningKeepsAPendingCooldown_ButWaitsOnlyTheOpeningDelayAfterIt()
    {
        var rules = new Rules();
        var near = new[] { P(1, 2f) };
        rules.Tick(0f, near);
        Assert.Equal(1, rules.Tick(0.5f, near));
        Assert.Null(rules.Tick(1f, new Target[0]));
        Assert.Null(rules.Tick(2f, near));
        Assert.Null(rules.Tick(10.4f, near));
        // After reopening at 2, the cooldown from the 0.5 shot still blocks at 10.4.
        Assert.Equal(1, rules.Tick(10.55f, near));
        rules.Close();
        Assert.Null(rules.Tick(30f, near));
        Assert.Equal(1, rules.Tick(30.5f, near));
    }

    [Fact]
    public void LiftVelocity_MovesTowardTwoTilesPerSecondByAtMostEightTimesTheStep()
    {
        // Each step moves at most 8 × 0.02 = 0.16 toward 2, so -1 becomes -0.84 and 1.9 stops at
        // 2; a negative step changes nothing.
        Assert.Equal(-0.84f, Rules.LiftVelocity(-1f, 0.02f), 5);
        Assert.Equal(2f, Rules.LiftVelocity(1.9f, 0.02f), 5);
        Assert.Equal(2.84f, Rules.LiftVelocity(3f, 0.02f), 5);
        Assert.Equal(-1f, Rules.LiftVelocity(-1f, -0.5f));
        Assert.Equal(17.0, Rules.HitExpiry(10.0));
    }

    [Fact]
    public void CanMount_NeedsAValidClearSupportFacingTheOppositeWay()
    {
        Assert.True(Rules.CanMount(1, 3, true, true));
        Assert.True(Rules.CanMount(3, 1, true, true));
        Assert.False(Rules.CanMount(1, 1, true, true));
        Assert.False(Rules.CanMount(4, 2, true, true));
        Assert.False(Rules.CanMount(-2, 0, true, true));
        Assert.False(Rules.CanMount(0, 2, false, true));
        Assert.False(Rules.CanMount(0, 2, true, false));
    }

    [Fact]
    public void FlightTuning_CannonSpeedAndGravitySpeedBounds()
    {
        Assert.Equal(3.3f, FlightTuning.CannonSpeed(2f), 5);
        Assert.Equal(0f, FlightTuning.CannonSpeed(-1f));
        Assert.Equal(4f, FlightTuning.GravitySpeed(4f, 6f, 2f), 5);
        Assert.Equal(5.7f, FlightTuning.GravitySpeed(4f, 6f, 10f), 5);
        Assert.Equal(4f, FlightTuning.GravitySpeed(6f, 4f, 10f), 5);
        Assert.Equal(0f, FlightTuning.GravitySpeed(1f, 3f, -1f));
    }
}
