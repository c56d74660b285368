/*
 * Drives the Shulker in play through the stepped engine. This covers seating on and following its
 * support, watching and shooting, the homing bullet and what stops, carries or pushes it,
 * levitation of the hit player, and teleporting when shot or when its support goes. Most tests
 * build a round through Host.Arena, which returns the brain and a player, and advance time with
 * Engine.Step for one tick or Engine.Run and Host.RunUntil for longer spans. Tests that change a
 * static Plugin setting put it back in a finally block.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShulkerMod.Tests;

public class PlayTests
{
    /// <summary>
    /// Transform.Find returns null when the child is missing, so a Shulker built without
    /// ShulkerArt/ShellLid makes the caller throw.
    /// </summary>
    static Transform Lid(ShulkerBrain brain) => brain.transform.Find("ShulkerArt").Find("ShellLid");

    /// <summary>
    /// Builds a bullet by hand at a chosen point and direction, so tests can aim it at walls,
    /// fields and cannons without waiting for the Shulker to fire.
    /// </summary>
    static ShulkerBullet Shoot(ShulkerBrain brain, Character target, Vector2 from, Vector2 direction)
    {
        var bullet = new GameObject("ShulkerBullet") { transform = { position = from } }.AddComponent<ShulkerBullet>();
        bullet.Init(brain, target, direction);
        return bullet;
    }

    /// <summary>
    /// Vectors count as equal when their difference is shorter than a thousandth of a tile.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

    /// <summary>
    /// The dot product of unit vectors can round slightly past 1 or -1, where Math.Acos gives NaN;
    /// clamping keeps the angle defined.
    /// </summary>
    static double Degrees(Vector2 a, Vector2 b) =>
        Math.Acos(Math.Clamp(Vector2.Dot(a.normalized, b.normalized), -1f, 1f)) * 180 / Math.PI;

    [Fact] // J8
    public void PlayMode_SeatsOnSupportAndFollowsIt_PlaceModeGoesHomeAndPauses()
    {
        Host.NewRound();
        var support = Stock.Place("Block", new Vector3(0, 0));
        var shulker = Stock.Place("Shulker", new Vector3(0, 1.1f));
        Host.SetMode(true);
        // The Shulker is placed at y 1.1 but play mode seats it at y 1, on the surface of the
        // block at the origin.
        Near(new Vector3(0, 1), shulker.transform.position); // seated on the surface
        support.transform.position = new Vector3(2, 3);
        Engine.Step(0.02f);
        // Moving the support to (2, 3) must carry the Shulker after one step, keeping it one tile
        // above the support at (2, 4).
        Near(new Vector3(2, 4), shulker.transform.position);
        Host.SetMode(false);
        // Back in place mode the Shulker returns to where it was placed, not where play left it.
        Near(new Vector3(0, 1.1f), shulker.transform.position);
        Assert.True(shulker.GetComponent<ShulkerBrain>().Paused);
    }

    [Fact]
    public void PlaceMode_ClosesTheShellAndClearsItsBullets()
    {
        var (brain, _) = Host.Arena();
        // Waits up to a second for a bullet, so the place-mode switch has a live bullet to clear.
        Assert.True(Host.RunUntil(() => Host.Bullets.Length > 0, 1f));
        Host.SetMode(false);
        Engine.Step(0.02f);
        Assert.Empty(Host.Bullets);
        Assert.Equal(0f, Lid(brain).localPosition.y, 3);
    }

    [Fact] // J9
    public void WatchAndShoot_OpensForPlayerInRange_FirstBulletAfter0_45s_OnePer10s_ClosesHalfSecondAfter()
    {
        foreach (var f in System.IO.Directory.GetFiles(Host.SoundOut)) System.IO.File.Delete(f);
        var (brain, player) = Host.Arena();
        Assert.True(Host.RunUntil(() => Lid(brain).localPosition.y > 0, 1f));
        // RunUntil stops on the first step that shows the lid moving, so the opening is taken as
        // one 0.02 second step earlier.
        float opened = Time.time - 0.02f;
        Assert.NotNull(Host.Played(4)); // open.wav
        var box = brain.GetComponent<BoxCollider2D>();
        int fired = 0;
        var log = Host.LogOf(() =>
        {
            Assert.True(Host.RunUntil(() => Host.Bullets.Length > 0, 1f));
            Assert.InRange(Time.time - opened, 0.44f, 0.52f);
            Assert.Equal(0.5f, Lid(brain).localPosition.y, 3);
            // With the lid raised by 0.5, the box must grow from 1 to 1.5 tall, and its centre
            // must rise by half of that, 0.25, so the bottom stays in place.
            Assert.Equal(1.5f, box.size.y, 3); // the solid hitbox stretched with the lid
            Assert.Equal(0.25f, box.offset.y, 3);
            // 9.8 more seconds keep the run within 10 seconds of the first shot, so the log
            // captured here must count exactly one shot.
            Engine.Run(9.8f);
        });
        // Splitting on the message gives one more piece than there are occurrences.
        fired = log.Split("Native shulker projectile").Length - 1;
        Assert.Equal(1, fired);
        player.Dead = true;
        // After the target dies, the lid must stay fully open for another 0.46 seconds and start
        // closing within the next 0.1 seconds.
        Engine.Run(0.46f);
        Assert.Equal(0.5f, Lid(brain).localPosition.y, 3);
        Engine.Run(0.1f);
        Assert.True(Lid(brain).localPosition.y < 0.5f);
        Engine.Run(0.4f);
        Assert.Equal(0f, Lid(brain).localPosition.y, 3);
        Assert.Equal(1f, box.size.y, 3);
        Assert.NotNull(Host.Played(6)); // close.wav
    }

    [Fact]
    public void Watch_IgnoresPlayersOutOfSightOrBeyondSevenTiles()
    {
        Host.NewRound();
        // Blocks at (2, 1) and (2, 2) form a wall between the Shulker at x 0 and the player at x
        // 4, so the player stands within range but out of sight.
        for (int x = -3; x <= 6; x++) Stock.Place("Block", new Vector3(x, 0));
        Stock.Place("Block", new Vector3(2, 1));
        Stock.Place("Block", new Vector3(2, 2));
        var brain = Stock.Place("Shulker", new Vector3(0, 1)).GetComponent<ShulkerBrain>();
        Stock.CreatePlayer(new Vector3(4, 0.95f), 1);
        Host.SetMode(true);
        Engine.Run(1f);
        Assert.Equal(0f, Lid(brain).localPosition.y);
        (brain, _) = Host.Arena(7.3f);
        Engine.Run(1f);
        Assert.Equal(0f, Lid(brain).localPosition.y);
        (brain, _) = Host.Arena(6.7f);
        Assert.True(Host.RunUntil(() => Lid(brain).localPosition.y > 0, 1f));
    }

    [Fact] // J10
    public void Bullet_HomesOnItsTargetAtBulletSpeed_TurningAtMostBulletTurnRate()
    {
        var (brain, player) = Host.Arena();
        Assert.True(Host.RunUntil(() => Host.Bullets.Length > 0, 1f));
        var body = Host.Bullets[0].GetComponent<Rigidbody2D>();
        var previous = body.velocity;
        // The first bullet leaves straight up at BulletSpeed 4.
        Near(Vector2.up * 4f, previous);
        // A destroyed Unity object tests false, so the loop ends when the bullet is gone.
        while (body)
        {
            Assert.Equal(4f, body.velocity.magnitude, 3);
            // Each 0.02 second step may turn the bullet at most 180 degrees per second times 0.02,
            // which is 3.6 degrees, with a thousandth of a degree of slack.
            Assert.True(Degrees(previous, body.velocity) <= 180 * 0.02 + 1e-3);
            previous = body.velocity;
            Engine.Step(0.02f);
        }
        // The bullet must have curved more than 60 degrees from its start and reached the player,
        // who is then levitating.
        Assert.True(Degrees(Vector2.up, previous) > 60);
        Assert.True(Levitation.IsLevitating(player));
    }

    [Fact]
    public void Bullet_PopsOnStoppingWallKillzoneOtherProjectileAndAfterLifetime()
    {
        // Four ways to stop a bullet flying right from x 4: a two-block wall at x 6, a bomb
        // killzone, an arrow at rest in its path, and a lifetime cut to 0.2 seconds.
        var setups = new Action[]
        {
            () => { Stock.Place("Block", new Vector3(6, 1)); Stock.Place("Block", new Vector3(6, 2)); },
            () => Scene.CreateField<BombKillzone>(new Vector3(6, 2), new Vector2(1, 4)),
            () => Stock.FireArrow(new Vector3(6, 1.5f), Vector2.zero),
            () => Plugin.BulletLifetime.Value = 0.2f,
        };
        try
        {
            foreach (var setUp in setups)
            {
                var (brain, player) = Host.Arena(12f);
                setUp();
                var bullet = Shoot(brain, player, new Vector2(4, 1.5f), Vector2.right);
                Assert.True(Host.RunUntil(() => !bullet, 0.6f));
                Assert.False(Levitation.IsLevitating(player));
            }
        }
        finally { Plugin.BulletLifetime.Value = 8f; }
    }

    [Fact]
    public void Bullet_CoastsAfterTeleporterExitAndInPushFields_CannonLoadsAndFiresIt()
    {
        var (brain, player) = Host.Arena(12f);
        Scene.CreateTeleporterPair(new Vector3(6, 1.5f), new Vector3(6, 6));
        var bullet = Shoot(brain, player, new Vector2(4.5f, 1.5f), Vector2.right);
        var body = bullet.GetComponent<Rigidbody2D>();
        var log = Host.LogOf(() => { Host.RunUntil(() => body.position.y > 5, 1f); Engine.Step(0.02f); });
        Assert.Contains("Native portal exit", log);
        var exit = body.velocity;
        Engine.Run(0.4f);
        // For the first 0.4 seconds after the exit the velocity must not change at all; by 0.6
        // seconds homing must have turned it more than 5 degrees.
        Assert.Equal(exit, body.velocity); // coasting: no homing yet
        Engine.Run(0.2f);
        Assert.True(Degrees(exit, body.velocity) > 5);

        (brain, player) = Host.Arena(12f);
        Scene.CreateField<WindArea>(new Vector3(6, 2), new Vector2(2, 3));
        body = Shoot(brain, player, new Vector2(4.5f, 1.5f), Vector2.right).GetComponent<Rigidbody2D>();
        Engine.Run(0.3f);
        // Inside the wind area the speed must exceed 4.5, so the push is kept and not pulled back
        // to 4.
        Assert.True(body.velocity.magnitude > 4.5f); // pushed, not steered back to BulletSpeed

        (brain, player) = Host.Arena(12f);
        Scene.CreateCannon(new Vector3(6, 1.5f), 0f);
        body = Shoot(brain, player, new Vector2(4.5f, 1.5f), Vector2.right).GetComponent<Rigidbody2D>();
        log = Host.LogOf(() => Host.RunUntil(() => body.velocity.y > 5, 2f));
        Assert.Contains("Native cannon intake", log);
        Assert.Contains("Native cannon fired", log);
        // The cannon aimed at angle 0 must send the bullet straight up at 1.65 times BulletSpeed
        // 4, which is 6.6.
        Near(new Vector2(0, 1.65f * 4f), body.velocity);
    }

    [Fact]
    public void Bullet_KeepsOutsideVelocityAndFieldsSuspendHoming_GravityFieldCapsSpeed_HomingCanBeOff()
    {
        var (brain, player) = Host.Arena(12f);
        var body = Shoot(brain, player, new Vector2(4, 3f), Vector2.up).GetComponent<Rigidbody2D>();
        Engine.Step(0.02f);
        // A velocity set from outside after the first step must stay unchanged for the next 0.1
        // seconds.
        body.velocity = new Vector2(0, 9);
        Engine.Run(0.1f);
        Near(new Vector2(0, 9), body.velocity);

        (brain, player) = Host.Arena(12f);
        // A blower with zero force pushes nothing, so an unchanged velocity here shows that homing
        // pauses inside the field.
        Scene.CreateField<BlowerPusher>(new Vector3(4, 5), new Vector2(3, 6)).Force = 0f;
        body = Shoot(brain, player, new Vector2(4, 3f), Vector2.up).GetComponent<Rigidbody2D>();
        Engine.Step(0.02f);
        var inField = body.velocity;
        Engine.Run(0.3f);
        Near(inField, body.velocity);

        (brain, player) = Host.Arena(12f);
        Scene.CreateField<WindArea>(new Vector3(4, 5), new Vector2(3, 8)).operationMode = WindArea.OperationMode.GravityPushing;
        body = Shoot(brain, player, new Vector2(4, 3f), Vector2.up).GetComponent<Rigidbody2D>();
        Engine.Run(0.5f);
        // Twice BulletSpeed is 8, and one push may add up to 0.5 more, so the speed must end
        // between 4.5 and 8.5.
        Assert.InRange(body.velocity.magnitude, 4.5f, 8.5f); // at most twice BulletSpeed, plus one push

        (brain, player) = Host.Arena(12f);
        Plugin.BulletHoming.Value = false;
        try
        {
            body = Shoot(brain, player, new Vector2(4, 3f), Vector2.up).GetComponent<Rigidbody2D>();
            Engine.Run(0.3f);
            // With homing off, the bullet must keep its launch velocity of 4 upward.
            Near(new Vector2(0, 4), body.velocity);
        }
        finally { Plugin.BulletHoming.Value = true; }
    }

    [Fact] // J11
    public void Levitation_RisesAtTwoTilesPerSecond_SteersUpTo2_2_EndsAfterSevenSecondsRestoringAll()
    {
        var (_, player) = Host.Arena();
        Assert.True(Host.RunUntil(() => Levitation.IsLevitating(player), 3f));
        float hitAt = Time.time;
        var body = player.GetComponent<Rigidbody2D>();
        Engine.Run(1f);
        // One second in, the player must rise at 2 tiles per second with the feet raycast switched
        // off.
        Assert.Equal(2f, body.velocity.y, 2);
        Assert.False(player.Feet.raycastEnabled);
        player.rightInput = 1;
        Engine.Run(1.5f);
        Assert.Equal(2.2f, body.velocity.x, 2);
        // Steering must not consume the input: rightInput stays at 1 while the sideways speed
        // settles at 2.2.
        Assert.Equal(1f, player.rightInput);
        Assert.True(Host.RunUntil(() => !Levitation.IsLevitating(player), 5f));
        // Levitation must end 7 seconds after the hit, within 0.05 seconds either way, and restore
        // the feet raycast and gravity scale 1.
        Assert.InRange(Time.time - hitAt, 6.95f, 7.05f);
        Assert.True(player.Feet.raycastEnabled);
        Assert.Equal(1f, body.gravityScale);
    }

    [Fact]
    public void Levitation_RepeatHitExtends_BlackHoleTakesOver_DeathAndPlaceModeEndIt()
    {
        var (_, player) = Host.Arena(12f);
        Levitation.Apply(player);
        Engine.Run(3f);
        Levitation.Apply(player);
        // Eight seconds after the first hit, the player still levitates, so the second hit at 3
        // seconds must have extended the 7-second spell.
        Engine.Run(5f);
        Assert.True(Levitation.IsLevitating(player));
        var hole = Scene.Create<Blackhole>(player.transform.position + Vector3.right);
        Engine.Run(0.3f);
        Assert.True(player.Feet.raycastEnabled); // the hole steers, the feet rays are back
        UnityEngine.Object.DestroyImmediate(hole.gameObject);
        player.Dead = true;
        // After death, one step is enough to end levitation and restore gravity.
        Engine.Step(0.02f);
        Assert.False(Levitation.IsLevitating(player));
        Assert.Equal(1f, player.GetComponent<Rigidbody2D>().gravityScale);

        player.Dead = false;
        Levitation.Apply(player);
        Engine.Step(0.02f);
        // Switching to place mode must end levitation without a further step.
        Host.SetMode(false);
        Assert.False(Levitation.IsLevitating(player));
        Assert.True(player.Feet.raycastEnabled);
    }

    [Fact] // J12
    public void Shot_HurtsThenTeleportsToAFreeSeatWithin7Tiles_OncePerHit_AlsoByPuck()
    {
        var (brain, _) = Host.Arena(12f);
        var log = Host.LogOf(() =>
        {
            // An arrow starting at x 2.5 and moving left at 15 reaches the Shulker at x 0 in about
            // a sixth of a second, within the half second allowed.
            Stock.FireArrow(new Vector3(2.5f, 1), new Vector2(-15, 0));
            Host.RunUntil(() => brain.transform.position != new Vector3(0, 1), 0.5f);
        });
        Assert.Equal(new short[] { 56, 56, 56 }, Host.Played(3)); // hurt_closed: 100 x gain 0.7 x Volume 0.8
        Assert.Contains("Shulker teleported (projectile hit)", log);
        var at = brain.transform.position;
        // The new seat must be at least about one tile away and at most 7, with a ten-thousandth
        // of slack for rounding.
        Assert.InRange(Vector3.Distance(at, new Vector3(0, 1)), 0.95f, 7.0001f);
        // One unit down along the Shulker's up is expected to be inside a Block, and nothing but
        // the Shulker's own colliders may lie within 0.3 of its centre.
        Assert.Contains(Physics2D.OverlapCircleAll(at - brain.transform.up, 0.1f), c => c.GetComponent<Placeable>()?.Name == "Block");
        Assert.DoesNotContain(Physics2D.OverlapCircleAll(at, 0.3f), c => !c.transform.IsChildOf(brain.transform));

        // The same two arguments passed twice must produce only one teleport.
        log = Host.LogOf(() => { brain.OnShot(77, 1); brain.OnShot(77, 1); });
        Assert.Single(log.Split('\n'), l => l.Contains("Shulker teleported"));

        at = brain.transform.position;
        // A puck from above strikes the Shulker's top.
        var top = brain.GetComponent<Collider2D>().ClosestPoint(at + brain.transform.up * 3);
        Scene.Create<HockeyShooter>(at + brain.transform.up * 3).ShowProjectileTrigger(top);
        Assert.True(Host.RunUntil(() => brain.transform.position != at, 1f));
    }

    [Fact]
    public void Shot_LandsInLevelBoundsFirst_NoSeatAnywhereGoesOutOfBounds()
    {
        var (brain, _) = Host.Arena(12f);
        new GameObject("Level").AddComponent<Level>().CursorBounds = new Bounds(new Vector3(3, 1), new Vector3(4, 4));
        brain.OnShot(1, 1);
        var at = brain.transform.position;
        // The level bounds run from x 1 to 5, and the seat must lie at least half a tile inside
        // them, between 1.5 and 4.5.
        Assert.InRange(at.x, 1.5f, 4.5f);

        (brain, _) = Host.Arena(12f);
        new GameObject("Level").AddComponent<Level>().CursorBounds = new Bounds(new Vector3(0, 1), new Vector3(2.2f, 2.2f));
        brain.OnShot(1, 1);
        // The 2.2-tile bounds leave no other seat in range, yet the Shulker must still move at
        // least about one tile.
        Assert.True(Vector3.Distance(brain.transform.position, new Vector3(0, 1)) >= 0.95f);

        Host.NewRound();
        var lone = Stock.Place("Block", Vector3.zero);
        brain = Stock.Place("Shulker", new Vector3(0, 1)).GetComponent<ShulkerBrain>();
        Host.SetMode(true);
        // With its only support destroyed and no other block anywhere, the Shulker must take the
        // out-of-bounds fallback, exactly 8 tiles from where it stood.
        UnityEngine.Object.Destroy(lone);
        var log = Host.LogOf(() => Engine.Run(0.1f));
        Assert.Contains("Shulker teleported (support broke)", log);
        Assert.Contains("support out-of-bounds fallback", log);
        Assert.Equal(8f, Vector3.Distance(brain.transform.position, new Vector3(0, 1)), 3);
    }

    /// <summary>
    /// Seated means a Block lies half a tile below along the Shulker's up; free means no foreign
    /// collider within 0.3 of its centre.
    /// </summary>
    static void AssertSeatedAndFree(ShulkerBrain brain)
    {
        var at = brain.transform.position;
        Assert.DoesNotContain(Physics2D.OverlapCircleAll(at, 0.3f), c => !c.transform.IsChildOf(brain.transform));
        Assert.Contains(Physics2D.OverlapCircleAll(at - brain.transform.up * 0.5f, 0.05f), c => c.GetComponent<Placeable>()?.Name == "Block");
    }

    [Fact]
    public void Shot_LandsSeatedOnOffGridSupports_AndFreeInATunnel()
    {
        Host.NewRound();
        Stock.Place("Block", new Vector3(0, 0));
        // These supports sit 0.3 off the grid, so a seat that assumes whole-tile heights would
        // float or sink.
        for (int x = 2; x <= 6; x++) Stock.Place("Block", new Vector3(x, 0.3f));
        var brain = Stock.Place("Shulker", new Vector3(0, 1)).GetComponent<ShulkerBrain>();
        Host.SetMode(true);
        new GameObject("Level").AddComponent<Level>().CursorBounds = new Bounds(new Vector3(4.5f, 1.3f), new Vector3(6f, 2.2f));
        brain.OnShot(5, 5);
        Assert.NotEqual(new Vector3(0, 1), brain.transform.position);
        AssertSeatedAndFree(brain);

        Host.NewRound();
        // Floor at y 0 and ceiling at y 2 leave a one-tile tunnel, so every seat has a block both
        // above and below.
        for (int x = -10; x <= 10; x++) { Stock.Place("Block", new Vector3(x, 0)); Stock.Place("Block", new Vector3(x, 2)); }
        brain = Stock.Place("Shulker", new Vector3(0, 1)).GetComponent<ShulkerBrain>();
        new GameObject("Level").AddComponent<Level>().CursorBounds = new Bounds(new Vector3(0, 1), new Vector3(40, 3.2f));
        Host.SetMode(true);
        for (int k = 0; k < 6; k++)
        {
            // Each shot uses new arguments so it is not treated as a repeat of an earlier one and
            // ignored.
            brain.OnShot(100 + k, 100 + k);
            AssertSeatedAndFree(brain);
        }
    }

    [Fact] // J13
    public void SupportLost_DestroyedDeactivatedOrCrumbling_TeleportsOnce()
    {
        // Four ways to lose the support: destroying it, deactivating it, damage level 3 on the
        // crumbling block, and setting it falling.
        foreach (var loseIt in new Action<GameObject>[]
                 {
                     UnityEngine.Object.Destroy, go => go.SetActive(false),
                     go => go.GetComponent<CrumblingBlock>().damageLevel = 3,
                     go => go.GetComponent<CrumblingBlock>().falling = true,
                 })
        {
            Host.NewRound();
            // The blocks from x 2 to 8 give the teleport somewhere to land.
            for (int x = 2; x <= 8; x++) Stock.Place("Block", new Vector3(x, 0));
            var support = Scene.CreateCrumblingBlock(Vector3.zero).gameObject;
            var brain = Stock.Place("Shulker", new Vector3(0, 1)).GetComponent<ShulkerBrain>();
            Host.SetMode(true);
            var log = Host.LogOf(() => { loseIt(support); Engine.Run(0.5f); });
            // Each way must log exactly one teleport, naming the support as a Block.
            Assert.Single(log.Split('\n'), l => l.Contains("Shulker teleported (support broke)"));
            Assert.Contains("support Block", log);
        }
    }
}
