// Plain stand-in for the game's own assembly (Assembly-CSharp): what moves in play mode, the
// characters, projectiles and the blocks that act on them. Written from the plug-in's calls;
// every effect is computed plainly from the scene.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

public class Modifiers
{
    public enum GravityType { Normal, ForceZero, ForceMultiplier }
}

/// <summary>The rays under a character's feet that find the ground.</summary>
public class CharacterRaycaster : MonoBehaviour
{
    public bool raycastEnabled = true;
}

/// <summary>A player's character: runs from its inputs, falls by gravity unless forced.</summary>
public class Character : NetworkBehaviour
{
    const float RunSpeed = 5f, Acceleration = 40f, Friction = 30f;
    public int networkNumber;
    public float leftInput, rightInput;
    public float forcedGravityMultiplier = 1f;
    public float blackHoleX, blackholeY;
    public CharacterRaycaster Feet;
    public bool Dead { get; set; }
    public bool AffectedByImpulse { get; set; }
    Rigidbody2D rb;
    Modifiers.GravityType gravity;

    void Awake() { rb = GetComponent<Rigidbody2D>(); }
    void FixedUpdate() { fullUpdate(); }

    public void ForceGravity(Modifiers.GravityType type) { gravity = type; }
    public void SetForcedGravityMultiplier(float multiplier) { forcedGravityMultiplier = multiplier; }
    public void RemoveForcedGravity() { gravity = Modifiers.GravityType.Normal; }

    /// <summary>On the ground: feet rays on and a solid collider just below.</summary>
    public bool Grounded => (!Feet || Feet.raycastEnabled) && Touching(0, -1);

    /// <summary>A solid collider not of this body within 0.05 beyond its box on that side.</summary>
    bool Touching(int sx, int sy)
    {
        var own = GetComponent<Collider2D>();
        var b = own ? own.bounds : new Bounds(transform.position, Vector3.zero);
        var size = sx != 0 ? new Vector2(0.05f, b.size.y * 0.9f) : new Vector2(b.size.x * 0.9f, 0.05f);
        var at = (Vector2)b.center + new Vector2(sx * (b.extents.x + 0.025f), sy * (b.extents.y + 0.025f));
        var found = new Collider2D[16];
        int n = Physics2D.OverlapBox(at, size, 0f, new ContactFilter2D(), found);
        for (int i = 0; i < n; i++) if (found[i].attachedRigidbody != rb) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void fullUpdate()
    {
        if (!rb) return;
        float dt = Time.fixedDeltaTime, input = Dead ? 0f : Mathf.Clamp(rightInput - leftInput, -1f, 1f);
        var v = rb.velocity;
        if (input != 0) v.x = Mathf.MoveTowards(v.x, input * RunSpeed, Acceleration * dt);
        else if (Grounded) v.x = Mathf.MoveTowards(v.x, 0f, Friction * dt);
        if (v.x != 0 && Touching(v.x > 0 ? 1 : -1, 0)) v.x = 0; // against a wall
        rb.velocity = v + new Vector2(blackHoleX, blackholeY) * dt;
        rb.gravityScale = gravity == Modifiers.GravityType.ForceZero ? 0f
            : gravity == Modifiers.GravityType.ForceMultiplier ? forcedGravityMultiplier : 1f;
    }
}

/// <summary>Flies on its Rigidbody2D; stops at the first solid collider it enters.</summary>
public class Projectile : MonoBehaviour
{
    static int lastNumber;
    public float Lifespan = 5f;
    protected bool collided;
    protected internal Teleporter lastExitedTeleporter;
    private GameObject collidedWithObject;
    private int projectileNumber;
    Rigidbody2D rb;
    float age;

    void Awake() { rb = GetComponent<Rigidbody2D>(); projectileNumber = ++lastNumber; }

    void FixedUpdate()
    {
        if ((age += Time.fixedDeltaTime) >= Lifespan) Destroy(gameObject);
    }

    protected float GetZRotForVelocity(Vector2 velocity) => Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter2D(Collider2D c)
    {
        if (collided || !c || c.isTrigger || c.GetComponentInParent<Projectile>()) return;
        collided = true;
        collidedWithObject = c.gameObject;
        if (rb) rb.velocity = Vector2.zero;
        Destroy(gameObject);
    }
}

public class HockeyShooter : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowProjectileTrigger(Vector3 impactPosition) { }
}

public class ActiveBlock : MonoBehaviour
{
    public bool Active { get; set; } = true;
}

/// <summary>Loads projectiles entering its trigger, pulls them to boosterCenter and, once one
/// has sat there for LoadSeconds, fires it along its up.</summary>
public class AnimalCannon : ActiveBlock
{
    public float LaunchSpeed = 12f, LoadSeconds = 0.3f;
    [SerializeField] private Transform boosterCenter;
    readonly Dictionary<Projectile, float> loaded = new Dictionary<Projectile, float>();

    void Awake()
    {
        if (boosterCenter) return;
        boosterCenter = new GameObject("BoosterCenter").transform;
        boosterCenter.SetParent(transform, false);
    }

    void OnTriggerEnter2D(Collider2D c) { if (c && c.GetComponentInParent<Projectile>()) OnProjectileEnterTrigger(c); }
    void OnTriggerExit2D(Collider2D c) { OnProjectileExitTrigger(c); }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        foreach (var p in new List<Projectile>(loaded.Keys))
        {
            var body = p ? p.GetComponent<Rigidbody2D>() : null;
            if (!body) { loaded.Remove(p); continue; }
            var to = (Vector2)boosterCenter.position - body.position;
            body.velocity = Vector2.ClampMagnitude(to / dt, 20f);
            loaded[p] = to.magnitude < 0.1f ? loaded[p] + dt : 0f;
            if (loaded[p] >= LoadSeconds) ShootProjectile(p);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnProjectileEnterTrigger(Collider2D other)
    {
        var p = other ? other.GetComponentInParent<Projectile>() : null;
        if (Active && p && !loaded.ContainsKey(p)) loaded[p] = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile(Projectile projectile)
    {
        loaded.Remove(projectile);
        var body = projectile ? projectile.GetComponent<Rigidbody2D>() : null;
        if (body) body.velocity = (Vector2)transform.up * LaunchSpeed;
    }

    public void OnProjectileExitTrigger(Collider2D other)
    {
        var p = other ? other.GetComponentInParent<Projectile>() : null;
        if (p) loaded.Remove(p);
    }
}

/// <summary>Pulls the living characters within Radius toward its centre.</summary>
public class Blackhole : MonoBehaviour
{
    public float Radius = 3f, Pull = 15f;
    private List<Character> currentlySucking = new List<Character>();

    void FixedUpdate()
    {
        foreach (var ch in FindObjectsOfType<Character>())
        {
            var to = (Vector2)(transform.position - ch.transform.position);
            if (ch.Dead || to.magnitude >= Radius) { Release(ch); continue; }
            if (!currentlySucking.Contains(ch)) currentlySucking.Add(ch);
            var pull = to.normalized * Pull;
            ch.blackHoleX = pull.x; ch.blackholeY = pull.y;
        }
        foreach (var ch in currentlySucking.ToArray()) if (!ch || !ch.isActiveAndEnabled) Release(ch);
    }

    void OnDisable() { foreach (var ch in currentlySucking.ToArray()) Release(ch); }

    void Release(Character ch)
    {
        if (!currentlySucking.Remove(ch) || !ch) return;
        ch.blackHoleX = 0f; ch.blackholeY = 0f;
    }
}

/// <summary>One of a linked pair: a projectile entering it leaves from its partner.</summary>
public class Teleporter : MonoBehaviour
{
    public Teleporter partner;

    void OnTriggerEnter2D(Collider2D c)
    {
        var p = c ? c.GetComponentInParent<Projectile>() : null;
        if (!p || !partner || p.lastExitedTeleporter == this) return;
        var at = partner.transform.position;
        p.transform.position = new Vector3(at.x, at.y, p.transform.position.z);
        p.lastExitedTeleporter = partner;
    }

    void OnTriggerExit2D(Collider2D c)
    {
        var p = c ? c.GetComponentInParent<Projectile>() : null;
        if (p && p.lastExitedTeleporter == this) p.lastExitedTeleporter = null;
    }
}

/// <summary>Pushes bodies inside its trigger along its up.</summary>
public class WindArea : MonoBehaviour
{
    public enum OperationMode { Pushing, GravityPushing }
    public OperationMode operationMode;
    public float Force = 20f;
    void OnTriggerStay2D(Collider2D other) => Push.Add(other, transform.up, Force);
}

/// <summary>Pushes bodies inside its trigger away from its centre (a negative Force attracts).</summary>
public class AttractorRepulsor : MonoBehaviour
{
    public float Force = 20f;
    void OnTriggerStay2D(Collider2D other) =>
        Push.Add(other, ((Vector2)(other.transform.position - transform.position)).normalized, Force);
}

/// <summary>Pushes bodies inside its trigger along its up.</summary>
public class BlowerPusher : MonoBehaviour
{
    public float Force = 20f;
    void OnTriggerStay2D(Collider2D other) => Push.Add(other, transform.up, Force);
}

static class Push
{
    public static void Add(Collider2D other, Vector2 direction, float force)
    {
        var body = other ? other.attachedRigidbody : null;
        if (body) body.velocity += direction * force * Time.fixedDeltaTime;
    }
}

public class BombKillzone : MonoBehaviour { }
public class PunchingBlockProjectileStopper : MonoBehaviour { }

/// <summary>The block's crumbling state: damageLevel reaching DestroyedDamageLevel, or falling.</summary>
public class CrumblingBlock : MonoBehaviour
{
    public bool falling;
    public int damageLevel;
    public int DestroyedDamageLevel = 3;
}

public class MultipiecePart : MonoBehaviour { }
public class HoneyPiece : MultipiecePart { }
