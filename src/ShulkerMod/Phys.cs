/*
 * Wraps 2D overlap and circle-cast queries around one shared filter and two shared result arrays.
 * Each method returns a count, and callers read that many entries from Buf or Hits before the next
 * query overwrites them. BlocksProjectiles decides from collision tags whether a collider stops
 * projectiles.
 */
using UnityEngine;

namespace ShulkerMod;

static class Phys
{
    const int ProjectileStopMask = 33554560;

    static ContactFilter2D filter; static bool ready;
    static ContactFilter2D Filter()
    {
        // The filter is built on first use; it includes triggers and applies no layer mask.
        if (!ready) { filter = new ContactFilter2D { useTriggers = true, useLayerMask = false }; ready = true; }
        return filter;
    }

    /// <summary>
    /// Each query returns at most 64 results; any further hits are not reported.
    /// </summary>
    public static readonly Collider2D[] Buf = new Collider2D[64];
    public static readonly RaycastHit2D[] Hits = new RaycastHit2D[64];
    public static int Circle(Vector2 p, float r) => Physics2D.OverlapCircle(p, r, Filter(), Buf);
    public static int Box(Vector2 p, Vector2 size, float angle) => Physics2D.OverlapBox(p, size, angle, Filter(), Buf);
    public static int CircleCast(Vector2 from, float r, Vector2 dir, float dist) =>
        Physics2D.CircleCast(from, r, dir, Filter(), Hits, dist);

    /// <summary>
    /// Only a non-trigger collider that has a CollisionTag with any tag in the mask counts; a null
    /// collider or a missing tag gives false.
    /// </summary>
    public static bool BlocksProjectiles(Collider2D c) =>
        c != null && !c.isTrigger && c.GetComponent<CollisionTag>() is { } tag
                  && tag.ContainsAnyTag((TagComparer.Tag)ProjectileStopMask);
}
