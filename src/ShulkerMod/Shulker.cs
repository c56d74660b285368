/*
 * Connects engine events to ShulkerBrain. Entering play mode starts a Shulker and unpauses it,
 * while returning to place mode pauses it, resets it and ends all levitation. Projectile trigger
 * hits and hockey puck impacts are reported through OnShot as an id and a number. When the
 * WriteProbe setting is on, the metadata list's Awake also writes a text dump of every block
 * prefab.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ShulkerMod;

[HarmonyPatch(typeof(Placeable), "ToPlayMode")]
static class ShulkerPlayPatch
{
    static void Postfix(Placeable __instance)
    {
        var brain = __instance.GetComponent<ShulkerBrain>();
        if (!brain) return;
        // OnPlayStart runs while the brain is still paused, and the pause is lifted only
        // afterwards.
        brain.OnPlayStart();
        brain.Paused = false;
    }
}

[HarmonyPatch(typeof(Placeable), "ToPlaceMode")]
static class ShulkerPlacePatch
{
    static void Postfix(Placeable __instance)
    {
        var brain = __instance.GetComponent<ShulkerBrain>();
        if (!brain) return;
        brain.Paused = true;
        brain.ResetState();
        // Levitation.Clear covers every character, not just those hit by this Shulker; with
        // several Shulkers it runs once per Shulker, and the later calls find the dictionary
        // empty.
        Levitation.Clear();
    }
}

[HarmonyPatch(typeof(Projectile), "OnTriggerEnter2D")]
static class ProjectileHitsShulkerPatch
{
    static readonly AccessTools.FieldRef<Projectile, bool> collided =
        AccessTools.FieldRefAccess<Projectile, bool>("collided");
    static readonly AccessTools.FieldRef<Projectile, GameObject> hitObject =
        AccessTools.FieldRefAccess<Projectile, GameObject>("collidedWithObject");
    static readonly AccessTools.FieldRef<Projectile, int> number =
        AccessTools.FieldRefAccess<Projectile, int>("projectileNumber");

    static void Postfix(Projectile __instance, Collider2D c)
    {
        // A hit counts only if the projectile has flagged a collision and its recorded object is
        // this collider's GameObject.
        if (__instance == null || c == null || !collided(__instance)) return;
        if (hitObject(__instance) != c.gameObject) return;
        var brain = c.GetComponentInParent<ShulkerBrain>();
        // GetComponentInParent lets a hit on a child collider reach the Shulker's brain.
        if (brain) brain.OnShot(__instance.GetInstanceID(), number(__instance));
    }
}

[HarmonyPatch(typeof(HockeyShooter), "ShowProjectileTrigger")]
static class PuckHitsShulkerPatch
{
    static void Postfix(HockeyShooter __instance, Vector3 impactPosition)
    {
        // Within 0.08 units of the impact, the first non-trigger collider under a brain gets the
        // shot, and the return stops after it, so one impact reaches at most one Shulker.
        foreach (var c in Physics2D.OverlapCircleAll(impactPosition, 0.08f))
        {
            if (c == null || c.isTrigger) continue;
            var brain = c.GetComponentInParent<ShulkerBrain>();
            if (!brain) continue;
            // The position is rounded to steps of 1/37 unit before mixing. For the impact point
            // (1, 2) this gives 3434377 XOR 74, which is 3434435.
            int impact = Mathf.RoundToInt(impactPosition.x * 37f) * 92821 ^ Mathf.RoundToInt(impactPosition.y * 37f);
            // XOR-ing the frame count with the shooter's instance id yields a different id on each
            // frame for the same shooter.
            brain.OnShot(Time.frameCount ^ __instance.GetInstanceID(), impact);
            return;
        }
    }
}

[HarmonyPatch(typeof(PlaceableMetadataList), "Awake")]
static class ProbePatch
{
    static void Postfix(PlaceableMetadataList __instance)
    {
        // The probe runs only while the WriteProbe setting is true.
        if (!Plugin.WriteProbe.Value) return;
        // Any exception is logged and not thrown again, so Awake carries on.
        try
        {
            var sb = new System.Text.StringBuilder();
            // A null prefab array is treated as empty, so the file still gets a header line with
            // the count 0.
            var prefabs = __instance.allBlockPrefabs ?? new GameObject[0];
            sb.AppendLine($"allBlockPrefabs: {prefabs.Length}");
            for (int i = 0; i < prefabs.Length; i++)
            {
                var go = prefabs[i];
                if (!go) { sb.AppendLine($"[{i}] null"); continue; }
                var p = go.GetComponent<Placeable>();
                sb.Append($"[{i}] {go.name}");
                if (p)
                {
                    sb.Append($" | {p.GetType().Name} name={p.Name} cat={p.Category} tag={p.placeableTag} orient={p.Orientation} rarity={p.BaseRarity}");
                    // Only CheckColliding components with at least one of the Required,
                    // AntiRequired or ReverseAttach flags set are listed.
                    foreach (var cc in go.GetComponentsInChildren<CheckColliding>(true)
                                          .Where(c => c.Required || c.AntiRequired || c.ReverseAttach))
                        sb.Append($"\n      check '{cc.name}' req={cc.Required} anti={cc.AntiRequired} rev={cc.ReverseAttach} mask={cc.checkTagMask} pos={cc.transform.localPosition}");
                    if (p.PlacementGuides != null)
                        foreach (var g in p.PlacementGuides.Where(g => g))
                            sb.Append($"\n      guide '{g.name}' sprite={(g.sprite ? g.sprite.name : "none")} pos={g.transform.localPosition}");
                    var col = go.GetComponentInChildren<Collider2D>(true);
                    if (col) sb.Append($"\n      collider {col.GetType().Name} size={col.bounds.size}");
                }
                sb.AppendLine();
            }
            // The file in the plugin folder is overwritten on every run.
            var path = System.IO.Path.Combine(Plugin.PluginDir, "probe.txt");
            System.IO.File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo($"Probe written: {path}");
        }
        catch (Exception ex) { Plugin.Log.LogError("Probe failed: " + ex); }
    }
}
