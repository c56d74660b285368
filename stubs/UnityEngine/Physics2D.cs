// Plain stand-in for the Unity engine's 2D physics: colliders, bodies, queries and the fixed
// physics step, computed from the scene built in code. Every shape is taken as its world-space
// axis-aligned box (rotations here are multiples of 90 degrees); touching edges do not overlap.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum CollisionDetectionMode2D { Discrete, Continuous }

    /// <summary>
    /// useLayerMask is never read by this stub, and the struct has no layerMask, so no query
    /// filters by layer; in Unity, a set useLayerMask limits results to the filter's layerMask.
    /// </summary>
    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        /// <summary>A plain collider is a point at its object.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>The nearest point of the box; the point itself when inside.</summary>
        public Vector2 ClosestPoint(Vector2 point)
        {
            var b = bounds;
            return new Vector2(Mathf.Clamp(point.x, b.min.x, b.max.x), Mathf.Clamp(point.y, b.min.y, b.max.y));
        }

        /// <summary>
        /// This tests the two current boxes when called. Unity's IsTouching instead reports
        /// contacts found at the last physics update.
        /// </summary>
        public bool IsTouching(Collider2D other) =>
            Physics2D.Live(this) && Physics2D.Live(other) && Physics2D.Overlap(bounds, other.bounds);
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;
        public Vector2 offset;

        /// <summary>The world box around the four transformed corners.</summary>
        public override Bounds bounds
        {
            get
            {
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    var c = transform.TransformPoint(offset + new Vector2(size.x * (i % 2 - 0.5f), size.y * (i / 2 - 0.5f)));
                    x0 = Mathf.Min(x0, c.x); x1 = Mathf.Max(x1, c.x); y0 = Mathf.Min(y0, c.y); y1 = Mathf.Max(y1, c.y);
                }
                return Physics2D.Box(x0, y0, x1, y1, transform.position.z);
            }
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float gravityScale = 1f;
        public bool simulated = true;
        /// <summary>
        /// This stub stores the mode, but Simulate never reads it, so Discrete and Continuous
        /// bodies move alike.
        /// </summary>
        public CollisionDetectionMode2D collisionDetectionMode;

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        /// <summary>Degrees about z.</summary>
        public float rotation
        {
            get => transform.rotation.eulerAngles.z;
            set => transform.rotation = Quaternion.Euler(0f, 0f, value);
        }
    }

    public static class Physics2D
    {
        /// <summary>
        /// Gravity here is a fixed constant acting only on y. In Unity it is the settable
        /// Physics2D.gravity vector, whose default y is also -9.81.
        /// </summary>
        const float Eps = 1e-4f, Gravity = -9.81f;

        /// <summary>Trigger pairs overlapping after the last step, compared by reference.</summary>
        static readonly HashSet<(Collider2D, Collider2D)> pairs = new HashSet<(Collider2D, Collider2D)>(new RefPair());

        sealed class RefPair : IEqualityComparer<(Collider2D, Collider2D)>
        {
            public bool Equals((Collider2D, Collider2D) a, (Collider2D, Collider2D) b) =>
                ReferenceEquals(a.Item1, b.Item1) && ReferenceEquals(a.Item2, b.Item2);
            public int GetHashCode((Collider2D, Collider2D) p) =>
                RuntimeHelpers.GetHashCode(p.Item1) * 31 + RuntimeHelpers.GetHashCode(p.Item2);
        }

        internal static Bounds Box(float x0, float y0, float x1, float y1, float z) =>
            new Bounds(new Vector3((x0 + x1) / 2, (y0 + y1) / 2, z), new Vector3(x1 - x0, y1 - y0, 0));

        /// <summary>Positive-area overlap: resting contact does not count.</summary>
        internal static bool Overlap(Bounds a, Bounds b) =>
            a.min.x < b.max.x - Eps && b.min.x < a.max.x - Eps && a.min.y < b.max.y - Eps && b.min.y < a.max.y - Eps;

        /// <summary>Enabled, on an active object, and not on a body taken out of the simulation.</summary>
        internal static bool Live(Collider2D c)
        {
            if (!c || !c.enabled || !c.gameObject.activeInHierarchy) return false;
            var rb = c.attachedRigidbody;
            return !rb || rb.simulated;
        }

        static List<Collider2D> All(bool triggers) =>
            Object.FindObjectsOfType<Collider2D>().Where(c => Live(c) && (triggers || !c.isTrigger)).ToList();

        static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            int n = 0;
            foreach (var f in found) { if (n >= results.Length) break; results[n++] = f; }
            return n;
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D filter, Collider2D[] results) =>
            Fill(All(filter.useTriggers).Where(c => (c.ClosestPoint(point) - point).sqrMagnitude < radius * radius), results);

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) =>
            All(true).Where(c => (c.ClosestPoint(point) - point).sqrMagnitude < radius * radius).ToArray();

        /// <summary>The probe is the world box around the rotated rectangle.</summary>
        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D filter, Collider2D[] results)
        {
            float cos = System.Math.Abs((float)System.Math.Cos(angle * Mathf.Deg2Rad)), sin = System.Math.Abs((float)System.Math.Sin(angle * Mathf.Deg2Rad));
            float hx = (cos * size.x + sin * size.y) / 2, hy = (sin * size.x + cos * size.y) / 2;
            var probe = Box(point.x - hx, point.y - hy, point.x + hx, point.y + hy, 0);
            return Fill(All(filter.useTriggers).Where(c => Overlap(c.bounds, probe)), results);
        }

        /// <summary>The circle is swept as its square; hits are sorted by distance, a collider
        /// already under the start being hit at 0.</summary>
        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D filter, RaycastHit2D[] results, float distance = float.PositiveInfinity) =>
            Fill(Cast(All(filter.useTriggers), origin, direction.normalized, distance, radius), results);

        /// <summary>Every collider the segment meets, ordered from the start.</summary>
        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end)
        {
            var d = end - start;
            float length = d.magnitude;
            return Cast(All(true), start, length > 0 ? d / length : Vector2.zero, length, 0).ToArray();
        }

        /// <summary>
        /// This has an empty body because every query here reads bounds straight from the
        /// transforms. In Unity it pushes pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        static IEnumerable<RaycastHit2D> Cast(List<Collider2D> colliders, Vector2 o, Vector2 dir, float max, float grow)
        {
            var hits = new List<RaycastHit2D>();
            foreach (var c in colliders)
            {
                var b = c.bounds;
                float t0 = 0, t1 = max;
                if (!Slab(b.min.x - grow, b.max.x + grow, o.x, dir.x, ref t0, ref t1)
                    || !Slab(b.min.y - grow, b.max.y + grow, o.y, dir.y, ref t0, ref t1)) continue;
                hits.Add(new RaycastHit2D { collider = c, distance = t0, point = c.ClosestPoint(o + dir * t0) });
            }
            return hits.OrderBy(h => h.distance);
        }

        static bool Slab(float lo, float hi, float p, float v, ref float t0, ref float t1)
        {
            if (System.Math.Abs(v) < 1e-9f) return p >= lo && p <= hi;
            float a = (lo - p) / v, b = (hi - p) / v;
            if (a > b) (a, b) = (b, a);
            t0 = Mathf.Max(t0, a); t1 = Mathf.Min(t1, b);
            return t0 <= t1;
        }

        /// <summary>The physics step, after each round of FixedUpdate: bodies fall and move,
        /// stopped per axis by static solid colliders, then trigger messages are sent.</summary>
        internal static void Simulate(float dt)
        {
            // Only solid colliders with no body of their own block a moving body here, so bodies
            // pass through one another. In Unity, bodies collide with each other as well.
            var solids = All(false).Where(c => !c.attachedRigidbody).ToList();
            foreach (var rb in Object.FindObjectsOfType<Rigidbody2D>())
            {
                if (!rb || !rb.simulated) continue;
                var v = rb.velocity;
                v.y += Gravity * rb.gravityScale * dt;
                var own = All(false).Where(c => c.attachedRigidbody == rb).ToList();
                var statics = solids.Select(s => s.bounds).ToList();
                var p = rb.transform.position;
                float wx = v.x * dt, dx = Move(own, statics, wx, true);
                if (dx != wx) v.x = 0;
                rb.transform.position = p = new Vector3(p.x + dx, p.y, p.z);
                float wy = v.y * dt, dy = Move(own, statics, wy, false);
                if (dy != wy) v.y = 0;
                rb.transform.position = new Vector3(p.x, p.y + dy, p.z);
                rb.velocity = v;
            }
            Triggers();
        }

        /// <summary>How far the body's solids can go along one axis before meeting a static box
        /// they overlap on the other axis (boxes they are already inside do not stop them).</summary>
        static float Move(List<Collider2D> own, List<Bounds> statics, float d, bool x)
        {
            if (d == 0) return 0;
            foreach (var c in own)
            {
                var a = c.bounds;
                foreach (var b in statics)
                {
                    bool side = x ? a.min.y < b.max.y - Eps && b.min.y < a.max.y - Eps
                                  : a.min.x < b.max.x - Eps && b.min.x < a.max.x - Eps;
                    if (!side) continue;
                    float aLo = x ? a.min.x : a.min.y, aHi = x ? a.max.x : a.max.y;
                    float bLo = x ? b.min.x : b.min.y, bHi = x ? b.max.x : b.max.y;
                    if (d > 0 && aHi <= bLo + Eps) d = Mathf.Min(d, Mathf.Max(0, bLo - aHi));
                    else if (d < 0 && aLo >= bHi - Eps) d = Mathf.Max(d, Mathf.Min(0, bHi - aLo));
                }
            }
            return d;
        }

        static void Triggers()
        {
            var live = All(true);
            var bodies = live.Select(c => c.attachedRigidbody).ToList();
            var boxes = live.Select(c => c.bounds).ToList();
            var now = new HashSet<(Collider2D, Collider2D)>(new RefPair());
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                {
                    Collider2D a = live[i], b = live[j];
                    if (!a.isTrigger && !b.isTrigger) continue;
                    Rigidbody2D ra = bodies[i], rbb = bodies[j];
                    if ((!ra && !rbb) || ReferenceEquals(ra, rbb) || !Overlap(boxes[i], boxes[j])) continue;
                    now.Add(pairs.Contains((b, a)) ? (b, a) : (a, b));
                }
            var gone = pairs.Where(p => !now.Contains(p)).ToList();
            foreach (var p in now) Tell(p, pairs.Contains(p) ? "OnTriggerStay2D" : "OnTriggerEnter2D");
            foreach (var p in gone) Tell(p, "OnTriggerExit2D");
            pairs.Clear();
            pairs.UnionWith(now);
        }

        /// <summary>Each side (its collider's object and its body's object) gets the other collider.</summary>
        static void Tell((Collider2D, Collider2D) p, string message)
        {
            Tell(p.Item1, p.Item2, message);
            Tell(p.Item2, p.Item1, message);
        }

        static void Tell(Collider2D self, Collider2D other, string message)
        {
            if (!self) return;
            var go = self.gameObject;
            go.SendToAll(message, other);
            var rb = self.attachedRigidbody;
            if (rb && rb.gameObject != go) rb.gameObject.SendToAll(message, other);
        }
    }
}
