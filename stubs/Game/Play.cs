// Plain stand-in for the game's own assembly (Assembly-CSharp): what moves in play mode, the
// characters, projectiles and the blocks that act on them. Written from the plug-in's calls.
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

/// <summary>A player's character.</summary>
public class Character : NetworkBehaviour
{
    public int networkNumber;
    public float leftInput, rightInput;
    public float forcedGravityMultiplier = 1f;
    public float blackHoleX, blackholeY;
    public CharacterRaycaster Feet;
    public bool Dead { get; set; }
    public bool AffectedByImpulse { get; set; }

    public void ForceGravity(Modifiers.GravityType type) { }
    public void SetForcedGravityMultiplier(float multiplier) { forcedGravityMultiplier = multiplier; }
    public void RemoveForcedGravity() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void fullUpdate() { }
}

public class Projectile : MonoBehaviour
{
    public float Lifespan = 5f;
    protected bool collided;
    protected Teleporter lastExitedTeleporter;
    private GameObject collidedWithObject;
    private int projectileNumber;

    protected float GetZRotForVelocity(Vector2 velocity) => Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter2D(Collider2D c) { }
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

public class AnimalCannon : ActiveBlock
{
    [SerializeField] private Transform boosterCenter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnProjectileEnterTrigger(Collider2D other) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile(Projectile projectile) { }

    public void OnProjectileExitTrigger(Collider2D other) { }
}

public class Blackhole : MonoBehaviour
{
    private List<Character> currentlySucking = new List<Character>();
}

public class Teleporter : MonoBehaviour { }

public class WindArea : MonoBehaviour
{
    public enum OperationMode { Pushing, GravityPushing }
    public OperationMode operationMode;
}

public class AttractorRepulsor : MonoBehaviour { }
public class BlowerPusher : MonoBehaviour { }
public class BombKillzone : MonoBehaviour { }
public class PunchingBlockProjectileStopper : MonoBehaviour { }

public class CrumblingBlock : MonoBehaviour
{
    public bool falling;
    public int damageLevel;
    public int DestroyedDamageLevel = 3;
}

public class MultipiecePart : MonoBehaviour { }
public class HoneyPiece : MultipiecePart { }
