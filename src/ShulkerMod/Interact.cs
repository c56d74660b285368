using System;
using HarmonyLib;
using UnityEngine;

namespace ShulkerMod;

// Interaction capabilities of the upstream object model: reflection locates a private field once
// and Harmony then reads it in place, marked methods are called by name.
static class Interact
{
    /// <summary>
    /// Resolved once, when the class is first used, not on every call.
    /// </summary>
    static readonly AccessTools.FieldRef<AnimalCannon, Transform> center =
        AccessTools.FieldRefAccess<AnimalCannon, Transform>("boosterCenter");
    static readonly Func<ActiveBlock, bool> active =
        AccessTools.MethodDelegate<Func<ActiveBlock, bool>>(
            AccessTools.PropertyGetter(typeof(ActiveBlock), "Active"));

    public static Vector2 CannonCenter(AnimalCannon cannon) => center(cannon).position;
    /// <summary>
    /// The Unity null check runs first, so a destroyed cannon returns false before the getter
    /// delegate is called.
    /// </summary>
    public static bool CannonActive(AnimalCannon cannon) => cannon && active(cannon);
}

// Upstream owns projectile loading, timing, ballistics and recoil.
[HarmonyPatch(typeof(AnimalCannon), "OnProjectileEnterTrigger")]
static class CannonIntakePatch
{
    /// <summary>
    /// Only a ShulkerBullet entering an active cannon is handed over. Upstream still does the
    /// loading itself.
    /// </summary>
    static void Postfix(AnimalCannon __instance, Collider2D __0)
    {
        if (__0 && __0.TryGetComponent(out ShulkerBullet bullet) && Interact.CannonActive(__instance))
            bullet.Loaded(__instance);
    }
}

[HarmonyPatch(typeof(AnimalCannon), "ShootProjectile")]
static class CannonLaunchPatch
{
    static void Postfix(AnimalCannon __instance, Projectile __0)
    {
        // Runs after upstream has fired, so the bullet is told only once launch has happened.
        if (__0 is ShulkerBullet bullet) bullet.Fired(__instance);
    }
}
