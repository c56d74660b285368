/*
 * Tick is called again and again with the current time and candidate targets, and returns a player
 * id only on the calls where a shot is due. Open and nextShot keep state between calls; Reset
 * clears both, and Close clears only Open. CanMount, HitExpiry and LiftVelocity are static and
 * need no instance.
 */
using System;

namespace UchShulker;

// The engine-free part of the machine: range over living visible players, one steady open/close
// cycle, the velocity step on a levitated player. One instance per Shulker.
public sealed class Rules
{
    public const float RangeTiles = 7f;
    public const float CooldownSeconds = 10f;
    public bool Open { get; private set; }

    /// <summary>
    /// Directions run from 0 to 3, and the support's outward normal must be the opposite one, so
    /// base direction 1 needs normal 3.
    /// </summary>
    public static bool CanMount(int baseDirection, int supportOutwardNormal, bool validSupport,
        bool footprintClear)
    {
        return validSupport && footprintClear &&
               baseDirection >= 0 && baseDirection < 4 &&
               supportOutwardNormal == (baseDirection + 2) % 4;
    }

    float nextShot;

    /// <summary>
    /// A target must be alive, visible and within 0 to 7 tiles, so negative distances are excluded.
    /// On equal distances, the lower PlayerId wins.
    /// </summary>
    public int? Tick(float now, Target[] players)
    {
        (Target player, float distance)? nearest = null;
        foreach (var player in players)
            if (player.Alive && player.Visible && player.DistanceTiles >= 0f &&
                player.DistanceTiles <= RangeTiles &&
                (!nearest.HasValue || player.DistanceTiles < nearest.Value.distance ||
                (player.DistanceTiles == nearest.Value.distance &&
                 player.PlayerId < nearest.Value.player.PlayerId)))
                nearest = (player, player.DistanceTiles);

        if (!nearest.HasValue) { Open = false; return null; }
        // On opening, the first shot comes at least 0.45 s later, and a later time already
        // scheduled is never brought forward.
        if (!Open) nextShot = Math.Max(nextShot, now + 0.45f);
        Open = true;
        if (now < nextShot) return null;

        // A machine that opens at t=5 fires at 5.45 and then at 15.45 if a target is still in
        // range. Losing all targets closes it but keeps the cooldown.
        nextShot = now + CooldownSeconds;
        return nearest.Value.player.PlayerId;
    }

    public void Reset() { Open = false; nextShot = 0; }
    public void Close() { Open = false; }

    public const double LevitationSeconds = 7.0;
    public static double HitExpiry(double now) { return now + LevitationSeconds; }

    /// <summary>
    /// Speed moves toward 2 by at most 8 times the step each call, and a negative step allows no
    /// change. With a step of 0.02, a speed of 0 becomes 0.16 and a speed of 5 becomes 4.84.
    /// </summary>
    public static float LiftVelocity(float verticalSpeed, float stepSeconds)
    {
        float ascentFromHere = 2f - verticalSpeed;
        float maxChange = 8f * Math.Max(0f, stepSeconds);
        return verticalSpeed + Math.Max(-maxChange,
            Math.Min(maxChange, ascentFromHere));
    }

    public const float SteeringScale = 0.35f;
}
