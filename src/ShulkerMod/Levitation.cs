/*
 * Manages levitation for characters hit by a Shulker, with one State per character in a static
 * dictionary. Apply starts or extends an entry, and a Harmony prefix and postfix on
 * Character.fullUpdate wrap every movement step. BeforeMove holds back left and right input and
 * sets the stored velocity. AfterMove puts the input back, reshapes vertical speed through
 * Rules.LiftVelocity and steers horizontal speed from the held input. Only an instance that has
 * authority or is the local player changes physics; other instances just emit particles.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UchShulker;
using UnityEngine;

namespace ShulkerMod;

public static class FlightTuning
{
    public const float CannonCoastSeconds = 0.45f;
    /// <summary>
    /// Negative cruise counts as zero, so cruise 4 gives 6.6 and cruise -1 gives 0.
    /// </summary>
    public static float CannonSpeed(float cruise) => 1.65f * Math.Max(0, cruise);
    public static float GravitySpeed(float previous, float current, float cruise)
    {
        // Only a rise counts: with previous 3, current 5 and cruise 2, delta is 2, current minus
        // 0.3 is 4.7, and the cap of 2 times cruise brings the result down to 4.
        float delta = Math.Max(0, current - previous);
        return Math.Min(current - 0.15f * delta, Math.Max(0, 2 * cruise));
    }
}

static class Interactions
{
    static readonly AccessTools.FieldRef<Blackhole, List<Character>> sucking =
        AccessTools.FieldRefAccess<Blackhole, List<Character>>("currentlySucking");

    static Blackhole[] holes = new Blackhole[0];
    static float nextRefresh;

    // The hole object set is small; the per-character sucking lists are read in place.
    public static bool BeingSucked(Character ch)
    {
        // The black hole list is refreshed at most once every 0.25 s of game time; between
        // refreshes the cached array is reused and destroyed entries are skipped.
        if (Time.time >= nextRefresh) { holes = UnityEngine.Object.FindObjectsOfType<Blackhole>(); nextRefresh = Time.time + 0.25f; }
        foreach (var h in holes)
            if (h != null && sucking(h)?.Contains(ch) == true) return true;
        return false;
    }

    public const float ImpulseThreshold = 2.5f;
}

static class Levitation
{
    const float MaxSideSpeedTiles = 2.2f, SideAccelTiles = 2.5f, SideDriftDecayTiles = 0.5f,
                StartLiftTiles = 1f, JumpCapTiles = 3f;

    /// <summary>
    /// vx and vy hold the velocity that levitation imposes. savedLeft and savedRight carry the
    /// held-back input from BeforeMove to AfterMove, and savedGravityMult is restored when
    /// levitation ends.
    /// </summary>
    class State
    {
        public double expiry; public Rigidbody2D rb;
        public float vx, vy, savedLeft, savedRight, savedGravityMult, particleTimer;
        public bool suspended;
    }
    static readonly Dictionary<Character, State> active = new();

    static readonly AccessTools.FieldRef<Character, float> leftIn = AccessTools.FieldRefAccess<Character, float>("leftInput");
    static readonly AccessTools.FieldRef<Character, float> rightIn = AccessTools.FieldRefAccess<Character, float>("rightInput");
    static readonly AccessTools.FieldRef<Character, float> gravMult = AccessTools.FieldRefAccess<Character, float>("forcedGravityMultiplier");
    static readonly AccessTools.FieldRef<Character, float> holeX = AccessTools.FieldRefAccess<Character, float>("blackHoleX");
    static readonly AccessTools.FieldRef<Character, float> holeY = AccessTools.FieldRefAccess<Character, float>("blackholeY");
    static readonly AccessTools.FieldRef<Character, CharacterRaycaster> feet =
        AccessTools.FieldRefAccess<Character, CharacterRaycaster>("Feet");
    static readonly AccessTools.FieldRef<CharacterRaycaster, bool> raysOn =
        AccessTools.FieldRefAccess<CharacterRaycaster, bool>("raycastEnabled");
    static readonly Func<Character, bool> affectedByImpulse =
        AccessTools.MethodDelegate<Func<Character, bool>>(
            AccessTools.PropertyGetter(typeof(Character), "AffectedByImpulse"));

    public static void Apply(Character ch)
    {
        double now = Time.timeAsDouble;
        double expires = Rules.HitExpiry(now);
        // A hit during levitation only moves the expiry later, never earlier, and leaves the rest
        // of the state as it is.
        if (active.TryGetValue(ch, out var s)) { if (expires > s.expiry) s.expiry = expires; return; }
        var rb = ch.GetComponent<Rigidbody2D>();
        float tile = Plugin.BlockSize.Value;
        // A new entry keeps 30% of the horizontal speed and rises at least one tile per second.
        // With BlockSize 1, a character falling at -3 starts with vy 1.
        s = new State { expiry = expires, rb = rb,
            vx = rb ? rb.velocity.x * 0.3f : 0f,
            vy = Mathf.Max(rb ? rb.velocity.y : 0f, StartLiftTiles * tile), savedGravityMult = gravMult(ch) };
        active[ch] = s;
        // Gravity is zeroed only where this instance controls the character, matching the check in
        // End.
        if (Controls(ch)) { ch.ForceGravity(Modifiers.GravityType.ForceZero); ch.SetForcedGravityMultiplier(0f); }
        Plugin.Log.LogInfo($"Levitating player {Characters.Id(ch)} for {expires - now:0.0}s");
    }

    /// <summary>
    /// Destroyed characters fail the Unity bool test and are skipped before the whole dictionary is
    /// emptied.
    /// </summary>
    public static void Clear() { foreach (var kv in active) if (kv.Key) End(kv.Key, kv.Value); active.Clear(); }
    public static bool IsLevitating(Character ch) => ch != null && active.ContainsKey(ch);

    static void End(Character ch, State s)
    {
        if (!Controls(ch)) return;
        SetFeetRays(ch, true);
        ch.RemoveForcedGravity();
        ch.SetForcedGravityMultiplier(s.savedGravityMult);
    }

    static bool Expired(Character ch, State s)
    {
        // An entry ends once time reaches its expiry or the character is dead, and it is removed
        // here, so no later step sees it.
        if (Time.timeAsDouble < s.expiry && !Characters.IsDead(ch)) return false;
        End(ch, s);
        active.Remove(ch);
        return true;
    }

    // Before the upstream fullUpdate: the movement input is held back and, while rising, the feet
    // rays are switched off.
    internal static void BeforeMove(Character ch)
    {
        if (!active.TryGetValue(ch, out var s) || Expired(ch, s)) return;
        if (!Controls(ch) || !s.rb) return;
        // While a black hole pulls the character, levitation steps aside: input is not held back,
        // velocity is not forced and the feet rays stay on.
        if (Interactions.BeingSucked(ch)) { s.suspended = true; SetFeetRays(ch, true); return; }
        s.suspended = false;
        s.savedLeft = leftIn(ch); s.savedRight = rightIn(ch);
        leftIn(ch) = 0f; rightIn(ch) = 0f;
        // The feet rays are enabled only when vy is zero or below.
        SetFeetRays(ch, s.vy <= 0f);   // kept while falling
        // The velocity is set before fullUpdate runs, so the upstream step starts from the
        // levitation velocity.
        s.rb.velocity = new Vector2(s.vx, s.vy);
    }

    internal static void AfterMove(Character ch)
    {
        if (!active.TryGetValue(ch, out var s)) return;
        float dt = Time.fixedDeltaTime;
        // Particles spawn every 0.15 s on every instance, before the control check.
        if ((s.particleTimer -= dt) <= 0f)
        {
            s.particleTimer = 0.15f;
            ShulkerParticle.Spawn(ch.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * 0.4f,
                "Default", 0.6f, 0.2f, 49);
        }
        if (!Controls(ch) || !s.rb) return;
        // After a pull, the resulting velocity is carried over, with downward speed clipped to 0.
        if (s.suspended) { s.vx = s.rb.velocity.x; s.vy = Mathf.Max(0, s.rb.velocity.y); return; }
        leftIn(ch) = s.savedLeft; rightIn(ch) = s.savedRight;
        float tile = Plugin.BlockSize.Value;
        Vector2 v = s.rb.velocity;
        // When blackHoleX or blackholeY is non-zero, the actual horizontal speed is kept and only
        // the vertical speed is eased.
        if (Mathf.Abs(holeX(ch)) > 0.0001f || Mathf.Abs(holeY(ch)) > 0.0001f)
        {
            s.vx = v.x;
            s.vy = Rules.LiftVelocity(v.y / tile, dt) * tile;
            return;
        }
        float desiredVertical = s.vy;
        // Changes within half a tile per second of vy are ignored. A larger push up is accepted in
        // full under an impulse; otherwise it is capped at the larger of vy and 3 tiles per
        // second. With tile 1, vy 2 and v.y 6 and no impulse, the result is 3. A larger drop is
        // accepted but never below 0.
        if (v.y > s.vy + 0.5f * tile)
            desiredVertical = affectedByImpulse(ch) ? v.y : Mathf.Min(v.y, Mathf.Max(s.vy, JumpCapTiles * tile));
        else if (v.y < s.vy - 0.5f * tile)
            desiredVertical = Mathf.Max(v.y, 0f);
        // LiftVelocity works in tiles, so speeds are divided by the tile size and scaled back
        // afterwards.
        s.vy = Rules.LiftVelocity(desiredVertical / tile, dt) * tile;
        float steer = Mathf.Clamp(s.savedRight - s.savedLeft, -1f, 1f);
        // Input above 0.1 moves vx toward ±2.2 tiles per second at 2.5 tiles per second squared.
        // Otherwise vx decays toward 0 at 0.5 tiles per second squared.
        float horizontal = Mathf.Abs(steer) > 0.1f
            ? Mathf.MoveTowards(s.vx, steer * MaxSideSpeedTiles * tile, SideAccelTiles * tile * dt)
            : Mathf.MoveTowards(s.vx, 0f, SideDriftDecayTiles * tile * dt);
        // A gap above 10 tiles per second means an outside force, so the actual speed is adopted.
        // A near-zero actual speed while vx is moving drops vx to 0.
        if (Mathf.Abs(v.x - s.vx) > 10f * tile) horizontal = v.x;
        else if (Mathf.Abs(v.x) < 0.01f && Mathf.Abs(s.vx) > 0.05f) horizontal = 0f;
        s.vx = horizontal;
    }

    static void SetFeetRays(Character ch, bool on)
    {
        var rays = feet(ch);
        if (rays != null) raysOn(rays) = on;
    }

    static bool Controls(Character ch) => ch.hasAuthority || ch.isLocalPlayer;
}

[HarmonyPatch(typeof(Character), "fullUpdate")]
static class CharacterMovePatch
{
    static void Prefix(Character __instance) => Levitation.BeforeMove(__instance);
    static void Postfix(Character __instance) => Levitation.AfterMove(__instance);
}
