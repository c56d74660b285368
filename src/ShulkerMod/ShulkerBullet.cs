/*
 * Flies a projectile from a ShulkerBrain toward one Character, steering it each physics step by
 * writing a velocity that it also stores as commandedVelocity. Any gap between that stored value
 * and the velocity the body reports next step counts as an outside push, such as wind, a blower, a
 * portal or a cannon, and suspends homing for a short coast window. Trigger callbacks route into
 * Contact, which records force fields and skips the owner, its cannon and portals. Contact ends
 * the flight on a living character or a blocking collider. Loaded and Fired pass the bullet into
 * and out of an AnimalCannon, and every ending goes through Pop.
 */
using UnityEngine;

namespace ShulkerMod
{
    public sealed class ShulkerBullet : Projectile
    {
        /// <summary>
        /// Init assigns this layer to each bullet and logs its name, so it must hold the intended
        /// layer before any bullet is initialised.
        /// </summary>
        internal static int PhysicsLayer;

        private const float FrameTime = 0.08f;       // ~12.5 fps
        /// <summary>
        /// A puff every 0.04 s gives 25 puffs per second, and every third one adds a smaller spark.
        /// </summary>
        private const float ParticleEvery = 0.04f;

        private ShulkerBrain owner;
        private Character target;
        private Rigidbody2D body;
        private BoxCollider2D hitbox;
        private SpriteRenderer sr;
        private bool finished;
        private int frame;
        private int sparkCount;
        private float age, frameTimer, particleTimer;
        /// <summary>
        /// This is an age in seconds. Until age reaches it, homing and the rotation that follows
        /// velocity are both suspended, so outside forces can carry the bullet unchanged.
        /// </summary>
        private float coastUntil;
        /// <summary>
        /// Until age reaches this value, the cannon that just fired the bullet can neither take it
        /// back in nor pop it.
        /// </summary>
        private float muzzleGraceUntil;
        /// <summary>
        /// This is the cannon currently drawing the bullet toward its centre. It is null during
        /// free flight.
        /// </summary>
        private AnimalCannon loading;
        private AnimalCannon launched;
        /// <summary>
        /// This is the portal exit already handled, so a coast starts only once for each new
        /// lastExitedTeleporter.
        /// </summary>
        private Teleporter observedExit;
        /// <summary>
        /// This is the velocity last written to the body. The next step compares body.velocity
        /// against it to detect pushes.
        /// </summary>
        private Vector2 commandedVelocity;

        private void Awake() {}

        /// <summary>
        /// Builds everything FixedUpdate relies on. Until this runs, owner is null, so a
        /// FixedUpdate before Init pops the bullet at once.
        /// </summary>
        public void Init(ShulkerBrain source, Character victim, Vector2 direction)
        {
            owner = source;
            target = victim;
            gameObject.layer = PhysicsLayer;

            body = gameObject.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;
            body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;

            hitbox = gameObject.AddComponent<BoxCollider2D>();
            hitbox.size = new Vector2(0.36f, 0.36f);
            // Because the hitbox is a trigger, the bullet never bounces, and every reaction to
            // contact goes through Contact.
            hitbox.isTrigger = true;

            var tag = gameObject.AddComponent<CollisionTag>();
            tag.bitMask = TagComparer.Tag.Player;

            Lifespan = Plugin.BulletLifetime.Value;

            // The art lives on a child object so AnimateFrames can flip the sprite by 180° without
            // touching body.rotation, which follows velocity.
            var artHolder = new GameObject("ShulkerBallArt");
            artHolder.transform.SetParent(transform, false);
            sr = artHolder.AddComponent<SpriteRenderer>();
            sr.sprite = ShulkerArt.BulletFrames[0];
            ShulkerArt.MatchStyle(sr, ShulkerArt.WorldStyle);
            sr.color = new Color(0.72f, 0.72f, 0.72f, 1f);
            sr.sortingLayerName = owner.SortingLayer;
            sr.sortingOrder = 50;

            // For example, a direction of (3,4) normalises to (0.6,0.8), and at speed 5 that gives
            // (3,4). A zero direction gives zero velocity, and homing then starts from a
            // standstill.
            commandedVelocity = direction.normalized * Plugin.BulletSpeed.Value;

            body.rotation = GetZRotForVelocity(commandedVelocity);
            body.velocity = commandedVelocity;
            Plugin.Log.LogDebug("Native shulker projectile on " + LayerMask.LayerToName(PhysicsLayer));
        }

        private readonly System.Collections.Generic.HashSet<Collider2D> fields
            = new System.Collections.Generic.HashSet<Collider2D>();
        private readonly System.Collections.Generic.HashSet<Collider2D> gravityFields
            = new System.Collections.Generic.HashSet<Collider2D>();

        private void FixedUpdate()
        {
            if (finished) return; // already popped; Unity keeps stepping until Destroy lands
            // The flight ends before any steering if the owner or target is gone, the target is
            // dead, or a collision has been flagged.
            if (!owner || !target || Characters.IsDead(target) || collided) { Pop(); return; }
            // While paused, the body stops simulating, and age, timers and animation do not
            // advance.
            if (owner.Paused) { body.simulated = false; return; }
            body.simulated = true;

            float dt = Time.fixedDeltaTime;
            age += dt;
            if (age >= Lifespan) { Pop(); return; }

            // After a new portal exit, the bullet coasts for 0.45 s so it keeps its exit velocity.
            // Fields touched on the entry side are forgotten.
            if (lastExitedTeleporter && observedExit != lastExitedTeleporter)
            {
                observedExit = lastExitedTeleporter;
                coastUntil = age + 0.45f;
                fields.Clear();
                gravityFields.Clear();
                Plugin.Log.LogInfo("Native portal exit: " + observedExit.name);
            }

            Vector2 velocity = body.velocity;
            // For example, with a commanded velocity of (5,0) and a body velocity of (5,0.2), the
            // squared difference is 0.04, above 0.0001. Coasting is then extended to at least 0.2
            // s past now.
            Vector2 extra = velocity - commandedVelocity;
            if (extra.sqrMagnitude > 0.0001f)
                coastUntil = Mathf.Max(coastUntil, age + 0.2f);

            // Entries that were destroyed, disabled, deactivated or no longer touching are pruned,
            // so the sets reflect only current contact at every step.
            fields.RemoveWhere(c => !c || !c.enabled
                || !c.gameObject.activeInHierarchy || !hitbox.IsTouching(c));
            if (gravityFields.Count > 0)
            {
                // A gravity field must also be in fields. The direction is kept and only the speed
                // is reshaped, and this is skipped while loading or when the velocity is too small
                // to normalise.
                gravityFields.IntersectWith(fields);
                if (gravityFields.Count > 0 && !loading && velocity.sqrMagnitude > 1e-6f)
                    velocity = velocity.normalized * FlightTuning.GravitySpeed(commandedVelocity.magnitude,
                        velocity.magnitude, Plugin.BulletSpeed.Value);
            }

            if (loading)
            {
                // Aims for the velocity that would reach the cannon centre within one step, capped
                // at the larger of the bullet speed and the current speed. For example, 2 units at
                // dt 0.02 asks for 100, which is clamped to 5 when both speeds are 5.
                velocity = Vector2.ClampMagnitude((Interact.CannonCenter(loading) - body.position) / dt,
                    Mathf.Max(Plugin.BulletSpeed.Value, velocity.magnitude));
            }
            else if (fields.Count == 0 && age >= coastUntil && Plugin.BulletHoming.Value)
            {
                // Homing runs only outside all fields, after the coast window, and when it is
                // enabled. Speed moves toward BulletSpeed by BulletSpeed·dt per step, so from rest
                // it takes one second. Heading turns by at most BulletTurnRate degrees per second,
                // which is 3.6° per step at 180°/s and dt 0.02.
                Vector2 toTarget = (Vector2)target.transform.position - body.position;
                Vector2 dir = toTarget.normalized;
                float desired = Mathf.MoveTowards(velocity.magnitude,
                    Plugin.BulletSpeed.Value, Plugin.BulletSpeed.Value * dt);
                // A stationary bullet has no heading to rotate, so it points straight at the
                // target.
                velocity = velocity.sqrMagnitude < 1e-6f ? dir * desired
                    : (Vector2)Vector3.RotateTowards(velocity.normalized, dir,
                        Plugin.BulletTurnRate.Value * Mathf.Deg2Rad * dt, 0f) * desired;
            }

            // Rotation follows velocity only in free flight. In fields, cannons or while coasting,
            // the body keeps its last angle.
            if (!loading && fields.Count == 0 && age >= coastUntil &&
                velocity.sqrMagnitude > 0.001f)
                body.rotation = GetZRotForVelocity(velocity);
            // Writing the same value to both keeps next step's push check comparing against
            // exactly what was applied.
            body.velocity = commandedVelocity = velocity;

            AnimateFrames(dt);
            Trail(velocity.normalized, dt);
        }

        internal void Loaded(AnimalCannon cannon)
        {
            // The cannon that just launched the bullet is ignored during its grace period, so it
            // cannot pull the bullet back in as it leaves.
            if (cannon == launched && age < muzzleGraceUntil) return;
            loading = cannon;
            Plugin.Log.LogInfo("Native cannon intake: " + cannon.name);
        }

        internal void Fired(AnimalCannon cannon)
        {
            launched = cannon;
            loading = null;
            // Speed is capped at the cannon speed, and a coast lets the launch carry the bullet
            // before homing turns it. Because commandedVelocity is set to the same value as the
            // body, the next step sees no push.
            body.velocity = commandedVelocity = Vector2.ClampMagnitude(
                body.velocity, FlightTuning.CannonSpeed(Plugin.BulletSpeed.Value));
            coastUntil = age + FlightTuning.CannonCoastSeconds;
            muzzleGraceUntil = age + 0.9f;
            Plugin.Log.LogInfo("Native cannon fired: " + cannon.name);
        }

        private void OnTriggerEnter2D(Collider2D c) { Contact(c); }
        /// <summary>
        /// Stay repeats Contact each step, so an overlap that was ignored earlier, for example
        /// while paused or during muzzle grace, can still act later.
        /// </summary>
        private void OnTriggerStay2D(Collider2D c) { Contact(c); }

        private void Contact(Collider2D c)
        {
            // Colliders belonging to the bullet's own shulker are never hit.
            if (finished || !owner || owner.Paused || !c || c.GetComponentInParent<ShulkerBrain>() == owner)
                return;

            var ch = c.GetComponentInParent<Character>();
            // Any living character, not only the target, receives levitation and ends the bullet.
            if (ch && !Characters.IsDead(ch)) { Levitation.Apply(ch); Sounds.Play("hit"); Pop(); return; }

            // Wind areas, repulsors and blowers are each recorded once. Repulsors and
            // gravity-pushing wind also go into gravityFields. Execution still falls through to
            // the blocker check below.
            if (c.isTrigger && !fields.Contains(c))
            {
                var wind = c.GetComponentInParent<WindArea>();
                var repulsor = c.GetComponentInParent<AttractorRepulsor>();
                if (wind || repulsor || c.GetComponentInParent<BlowerPusher>())
                {
                    fields.Add(c);
                    if (repulsor || (wind && wind.operationMode == WindArea.OperationMode.GravityPushing))
                        gravityFields.Add(c);
                }
            }

            var cannon = c.GetComponentInParent<AnimalCannon>();
            // The cannon being loaded, or one that just fired the bullet, does not pop it. The
            // portal just exited, and any portal trigger, are also passed through.
            if (cannon && (cannon == loading || (cannon == launched && age < muzzleGraceUntil))) return;
            var teleporter = c.GetComponentInParent<Teleporter>();
            if (teleporter && (teleporter == lastExitedTeleporter || c.isTrigger)) return;

            // Solid blockers, bomb killzones, projectile stoppers and other projectiles all end
            // the flight.
            if (Phys.BlocksProjectiles(c) || c.GetComponentInParent<BombKillzone>()
                || c.GetComponentInParent<PunchingBlockProjectileStopper>()
                || c.GetComponentInParent<Projectile>())
            { Sounds.Play("pop"); Pop(); }
        }

        private void OnTriggerExit2D(Collider2D c)
        {
            fields.Remove(c);
            gravityFields.Remove(c);
            // Leaving the trigger of the handled exit portal clears both markers, so Contact no
            // longer skips that portal's colliders and a later exit is treated as new.
            if (c.isTrigger && observedExit && c.GetComponentInParent<Teleporter>() == observedExit)
            {
                observedExit = null;
                lastExitedTeleporter = null;
            }
        }

        private void OnDestroy()
        {
            // Reports the hitbox as exiting to the loading cannon and to the launching cannon. The
            // second check skips the call when both are the same cannon, so that cannon is told
            // only once.
            if (loading && hitbox) loading.OnProjectileExitTrigger(hitbox);
            if (launched && hitbox && launched != loading) launched.OnProjectileExitTrigger(hitbox);
        }

        private void Trail(Vector2 dir, float dt)
        {
            // The countdown timer emits at most one puff per step.
            particleTimer -= dt;
            if (particleTimer > 0f) return;
            particleTimer = ParticleEvery;
            ShulkerParticle.Spawn(transform.position, sr.sortingLayerName, 0.5f, 0.15f, 49);
            if (++sparkCount % 3 == 0)
            {
                // The spark sits 0.1 behind the bullet, offset sideways along the perpendicular
                // (-y, x) by up to 0.08.
                var wobble = new Vector2(-dir.y, dir.x) * UnityEngine.Random.Range(-0.08f, 0.08f);
                ShulkerParticle.Spawn((Vector2)transform.position - dir * 0.1f + wobble,
                    sr.sortingLayerName, 0.35f, 0.1f, 51);
            }
        }

        private void AnimateFrames(float dt)
        {
            frameTimer -= dt;
            if (frameTimer > 0f) return;
            frameTimer = FrameTime;
            int n = ShulkerArt.BulletFrames.Length;
            // Frame counts through 2n states. The first n show the sprites upright and the next n
            // show them turned 180°. For example, with n=4, frame 5 shows sprite 1 flipped.
            frame = (frame + 1) % (n * 2);
            sr.sprite = ShulkerArt.BulletFrames[frame % n];
            sr.transform.rotation = Quaternion.Euler(0f, 0f, frame >= n ? 180f : 0f);
        }

        private void Pop()
        {
            // The finished flag makes Pop run once. Setting collided also makes the early check in
            // FixedUpdate stop the bullet.
            if (finished) return;
            finished = true;
            collided = true;
            for (int i = 0; i < 10; i++)
                ShulkerParticle.Spawn(transform.position, sr ? sr.sortingLayerName : "Default",
                    0.6f, 1.2f, i % 2 == 0 ? 49 : 51);
            Destroy(gameObject);
        }
    }
}
