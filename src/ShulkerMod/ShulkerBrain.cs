/*
 * Runs a placeable shulker-style block. It builds layered sprite art and opens and closes the
 * shell as a rules object decides, moving the lid, the head and the solid colliders to match. It
 * fires bullets at characters the rules pick, and it teleports when shot or when its supporting
 * surface goes away. Each physics step, FollowMount keeps the block on the surface it is mounted
 * to; Tick then runs only while the block is unpaused, placed and not picked up. OnPlayStart saves
 * the home pose and mounts the block, and ResetState puts it back, closes the shell and clears
 * bullets.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShulkerMod
{
    public class ShulkerBrain : MonoBehaviour
    {
        /// <summary>
        /// Decides opening and firing: Tick passes it the clock and target list and then reads its
        /// Open flag, and ResetState calls Close on it.
        /// </summary>
        private readonly UchShulker.Rules rules = new UchShulker.Rules();
        /// <summary>
        /// Bullets this block fired, kept so ResetState and OnDestroy can destroy them; destroyed
        /// entries are pruned at the end of each Tick.
        /// </summary>
        private readonly List<ShulkerBullet> bullets = new List<ShulkerBullet>();

        private const float LidOpenLift = 0.5f;  // how far the lid climbs when the shell opens
        private const float HeadOpenLift = 0.32f; // how far the head pokes out
        /// <summary>
        /// Rates in open-amount units per second: a full open takes 1/4 s and a full close 1/3 s.
        /// </summary>
        private const float OpenSpeed = 4f;
        private const float CloseSpeed = 3f;

        /// <summary>
        /// Static, so every instance shares it; Mount applies it as the local scale once the block
        /// is detached from its parent.
        /// </summary>
        internal static Vector3 BlockScale = Vector3.one;
        /// <summary>
        /// Starts true, so nothing ticks or follows a mount until something unpauses the block.
        /// </summary>
        public bool Paused = true;
        private Transform lid, head, shellBase;
        /// <summary>
        /// Linear open progress from 0 (closed) to 1 (open); ApplyOpenVisual eases it before moving
        /// any part.
        /// </summary>
        private float openAmount;

        // Original size and offset of a solid box collider, so opening the shell can be undone.
        private struct BoxInfo
        {
            public BoxCollider2D box;
            public Vector2 size, offset;
        }

        /// <summary>
        /// Built on the first nonzero lift and holding each box's closed shape, so every later lift
        /// is applied from the originals instead of stacking on the last one.
        /// </summary>
        private List<BoxInfo> solidBoxes;
        /// <summary>
        /// Last lift written to the colliders; -1 makes the next ApplyOpenHitbox call write, even
        /// for a lift of zero.
        /// </summary>
        private float appliedLift = -1f;
        private static bool loggedHitbox;
        /// <summary>
        /// Hit ids already handled, so one projectile teleports the block at most once until
        /// ResetState clears the set.
        /// </summary>
        private readonly HashSet<int> handledProjectiles = new HashSet<int>();
        private static bool loggedColliders;

        /// <summary>
        /// After the rules close, the shell keeps showing open for this many seconds.
        /// </summary>
        private const float CloseDelay = 0.5f;
        private const float AmbientDelay = 0.3f;
        private const float AmbientCooldown = 20f; // seconds of calm between two idle creaks
        /// <summary>
        /// nextAmbient is the earliest clock time at which a new creak may be scheduled; ambientAt
        /// is the pending play time, with 0 meaning none.
        /// </summary>
        private float nextAmbient, ambientAt;
        private float closeHold;
        private bool visualOpen;

        /// <summary>
        /// The same clock feeds rules.Tick and the sound timers.
        /// </summary>
        private static float Clock => (float)Time.timeAsDouble;

        /// <summary>
        /// Maximum teleport distance in tiles; TryFindSpot searches a half-tile grid, so its cell
        /// radius is twice this.
        /// </summary>
        const int TeleportRadiusTiles = 7;
        /// <summary>
        /// Pose captured by RememberHome, in both world and parent-local form, so RestoreHome can
        /// undo any move made during play.
        /// </summary>
        Vector3 homePos; Quaternion homeRot; bool hasHome;
        Vector3? previousLanding; // spots away from it score higher
        /// <summary>
        /// Collider that TryFindSpot chose to land on; null when the out-of-bounds fallback is
        /// used.
        /// </summary>
        Transform landingSupport;
        Transform homeParent, mount;
        CrumblingBlock crumbleSupport;
        bool watchingSupport;
        /// <summary>
        /// mountPoint and mountRotation hold the block's pose in the mounted surface's space.
        /// </summary>
        Vector3 mountPoint, homeScale, homeLocal;
        Quaternion mountRotation, homeLocalRot;
        /// <summary>
        /// relocated is set by Mount; RestoreHome only moves the block back when it is set.
        /// </summary>
        bool homeKeepRelative, relocated;
        /// <summary>
        /// Raised on every teleport and mixed into the seed, so repeated teleports from the same
        /// event seed differ.
        /// </summary>
        int teleportCount;
        public Placeable Placeable { get; private set; }

        /// <summary>
        /// Placeable is fetched first because EnsureVisuals reads its art sprites to pick a sorting
        /// layer; ResetState then snaps the new art closed.
        /// </summary>
        void Awake()
        {
            Placeable = GetComponent<Placeable>();
            BuildVisuals();
            ResetState();
        }

        /// <summary>
        /// Mount following runs before the placement guard, so a block that is not placed or is
        /// picked up still tracks its surface; FollowMount itself stops while Paused.
        /// </summary>
        void FixedUpdate()
        {
            FollowMount();
            if (Paused || !Placeable || !Placeable.Placed || Placeable.PickedUp)
                return;
            Tick(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Bullets are separate root objects, so they are destroyed here rather than with the
        /// block.
        /// </summary>
        private void OnDestroy() { ClearBullets(); }

        private void BuildVisuals()
        {
            var parts = EnsureVisuals(transform, Placeable);
            // Relies on EnsureVisuals returning head, base and lid at indexes 0 to 2.
            head = parts[0].transform; shellBase = parts[1].transform; lid = parts[2].transform;
        }

        /// <summary>
        /// Finds or creates the ShulkerArt child and its parts, so a repeated call reuses the
        /// objects instead of duplicating them. Sorting copies the layer and order of the
        /// placeable's first art sprite, or Default and 0, then stacks the parts: head +0, pupils
        /// +1, base +2, lid +3. The lid therefore draws over the base, and the head sits behind
        /// both. The array holds head, base and lid, then the pupils only when a pupils sprite
        /// exists.
        /// </summary>
        public static SpriteRenderer[] EnsureVisuals(Transform owner, Placeable placeable)
        {
            var root = owner.Find("ShulkerArt");
            if (!root) { root = new GameObject("ShulkerArt").transform; root.SetParent(owner, false); }
            root.localPosition = Vector3.down * ShulkerArt.BaseInset;
            string layer = "Default"; int baseOrder = 0;
            var first = placeable != null && placeable.ArtSprites != null && placeable.ArtSprites.Length > 0 ? placeable.ArtSprites[0] : null;
            if (first != null) { layer = first.sortingLayerName; baseOrder = first.sortingOrder; }
            var head = Part(root, "Head", ShulkerArt.Head, layer, baseOrder);
            var renderers = new List<SpriteRenderer>
            {
                head.GetComponent<SpriteRenderer>(),
                Part(root, "ShellBase", ShulkerArt.ShellBase, layer, baseOrder + 2).GetComponent<SpriteRenderer>(),
                Part(root, "ShellLid", ShulkerArt.ShellLid, layer, baseOrder + 3).GetComponent<SpriteRenderer>(),
            };
            // Pupils are parented to the head, so they slide out with it.
            if (ShulkerArt.Pupils != null)
                renderers.Add(Part(head, "Pupils", ShulkerArt.Pupils, layer, baseOrder + 1).GetComponent<SpriteRenderer>());
            return renderers.ToArray();
        }

        /// <summary>
        /// Finds or creates a part by name under root; sprite, style and sorting are reassigned on
        /// every call, so an existing part picks up the latest values.
        /// </summary>
        private static Transform Part(Transform root, string name, Sprite sprite, string layer, int order)
        {
            var tr = root.Find(name);
            if (!tr) { tr = new GameObject(name).transform; tr.SetParent(root, false); tr.gameObject.AddComponent<SpriteRenderer>(); }
            var r = tr.GetComponent<SpriteRenderer>();
            r.sprite = sprite;
            ShulkerArt.MatchStyle(r, ShulkerArt.WorldStyle);
            r.sortingLayerName = layer; r.sortingOrder = order;
            return tr;
        }

        // The lid slides up while the head pokes a little way out; smoothstep eases in between.
        void ApplyOpenVisual()
        {
            // a = t²(3−2t): openAmount 0.25 gives 0.15625, 0.5 gives 0.5 and 1 gives 1, so motion
            // starts and ends slowly. The hitbox uses the same eased value so it stays lined up
            // with the art.
            float a = openAmount * openAmount * (3f - 2f * openAmount); // smoothstep
            if (lid) lid.localPosition = new Vector3(0, LidOpenLift * a, 0);
            if (head) head.localPosition = new Vector3(0, HeadOpenLift * a, 0);
            ApplyOpenHitbox(a);
        }

        // Solid colliders follow the opening lid: those above the base move up with it,
        // those below it stay, those spanning it stretch; triggers keep their original shape.
        void ApplyOpenHitbox(float t)
        {
            float lift = LidOpenLift * t;
            // Changes under 0.002 units are skipped, so a steady open or closed shell does not
            // rewrite its colliders every step.
            if (Mathf.Abs(lift - appliedLift) < 0.002f) return;
            if (solidBoxes == null)
            {
                if (lift <= 0f) { appliedLift = lift; return; } // never move the closed shell
                solidBoxes = new List<BoxInfo>();
                foreach (var box in GetComponentsInChildren<BoxCollider2D>(true))
                {
                    var check = box.GetComponent<CheckColliding>();
                    // A box counts as solid when it has no CheckColliding, or has one with none of
                    // Required, AntiRequired or ReverseAttach set; placement-check boxes are left
                    // alone.
                    if (!check || !check.Required && !check.AntiRequired && !check.ReverseAttach)
                        solidBoxes.Add(new BoxInfo { box = box, size = box.size, offset = box.offset });
                }
                LogColliders();
            }
            appliedLift = lift;
            // World up is taken into each collider's own space, so scaled or rotated
            // colliders move the right way.
            Vector2 worldUp = transform.TransformVector(Vector3.up);
            int moved = 0, stretched = 0, kept = 0;
            foreach (var box in solidBoxes)
            {
                if (!box.box) continue;
                if (lift > 0f && box.box.isTrigger)
                {
                    box.box.size = box.size; box.box.offset = box.offset;
                    continue;
                }
                var cTr = box.box.transform;
                // dir is the block's unit-length local up expressed in the collider's space, so
                // adding dir*lift to the offset moves the box lift block units up; its length
                // converts between the two scales.
                Vector2 dir = cTr.InverseTransformVector(worldUp);
                float up = dir.magnitude;
                // A degenerate scale gives no usable direction, so that box is left as it is.
                if (up < 0.00001f) continue;
                Vector2 unit = dir / up;
                // Half the box's extent along the up direction, converted to block units; for a
                // 1x1 box with unit (0,1) and up 1 it gives 0.5.
                float halfRange = 0.5f * (Mathf.Abs(box.size.x * unit.x) + Mathf.Abs(box.size.y * unit.y)) / up;
                // The box centre's height in the block's own space, where the base sits at 0.
                float center = transform.InverseTransformPoint(cTr.TransformPoint(box.offset)).y;
                float bottom = center - halfRange, top = center + halfRange;
                // A 0.05 tolerance decides the case. A box whose bottom is at or above the base
                // moves, and one whose top is at or below it stays. A box spanning it grows by
                // |delta| with its offset shifted by half, so the bottom stays fixed. Example: a
                // centred 1x1 box spanning −0.5 to 0.5 with lift 0.5 becomes 1x1.5 with offset
                // +0.25, spanning −0.5 to 1.0.
                if (bottom >= -0.05f) { box.box.size = box.size; box.box.offset = box.offset + dir * lift; ++moved; }
                else if (top <= 0.05f) { box.box.size = box.size; box.box.offset = box.offset; ++kept; }
                else { Vector2 delta = dir * lift; box.box.size = box.size + new Vector2(Mathf.Abs(delta.x), Mathf.Abs(delta.y)); box.box.offset = box.offset + delta * 0.5f; ++stretched; }
            }
            // One-time summary of how the colliders were adjusted.
            if (!loggedHitbox && lift >= 0.49f)
            {
                loggedHitbox = true;
                Plugin.Log.LogInfo($"Shulker open hitbox: {solidBoxes.Count} solid boxes, {moved} moved up, {stretched} stretched, {kept} kept (lift {lift:0.00} tiles)");
            }
        }

        // One-time dump of every collider on the block.
        void LogColliders()
        {
            // Static flag, so only the first block to open logs its colliders.
            if (loggedColliders) return;
            loggedColliders = true;
            var cols = GetComponentsInChildren<Collider2D>(true);
            var sb = new System.Text.StringBuilder("Shulker colliders in play mode:");
            foreach (var c in cols)
            {
                var cc = c.GetComponent<CheckColliding>(); var tag = c.GetComponent<CollisionTag>();
                string extra = c is BoxCollider2D bb ? $" size={bb.size} off={bb.offset}" : "";
                sb.Append($"\n  {c.name} {c.GetType().Name} trigger={c.isTrigger} enabled={c.enabled} active={c.gameObject.activeInHierarchy}{extra}" +
                    $" check={(cc ? $"req={cc.Required} anti={cc.AntiRequired}" : "no")} tag={(tag ? tag.bitMask.ToString() : "none")} layer={c.gameObject.layer}");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Also records the parent and the placeable's KeepRelativeAttachPosition flag, which Mount
        /// overrides and RestoreHome puts back.
        /// </summary>
        void RememberHome()
        {
            homePos = transform.position; homeRot = transform.rotation;
            homeParent = transform.parent;
            homeLocal = transform.localPosition; homeScale = transform.localScale; homeLocalRot = transform.localRotation;
            homeKeepRelative = Placeable.KeepRelativeAttachPosition;
            hasHome = true;
        }

        // Seats the block on the surface behind it (or keeps its placed parent) and
        // follows that surface during play.
        public void OnPlayStart()
        {
            // Restoring first means a block still relocated from an earlier run goes back before
            // its pose is recorded again.
            RestoreHome();
            RememberHome();
            var support = FindSupport(transform.position, transform.up, Mathf.Max(0.01f, Plugin.BlockSize.Value));
            Transform surface = support ? support.transform : homeParent;
            // When the placed parent belongs to a HoneyPiece, it is followed instead of any
            // collider found behind the block.
            if (homeParent && homeParent.GetComponentInParent<HoneyPiece>()) surface = homeParent;
            Vector3 pos = transform.position;
            // If seating fails, pos stays at the block's current position.
            if (support) TrySeat(support, pos, transform.up, Plugin.BlockSize.Value, out pos);
            if (surface) Mount(surface, pos, transform.rotation);
        }

        /// <summary>
        /// Detaches the block to the scene root, keeping its world pose, then applies BlockScale
        /// and stores the pose in the surface's space for FollowMount to reapply. A null surface
        /// still relocates the block, but nothing is followed afterwards.
        /// </summary>
        void Mount(Transform surface, Vector3 position, Quaternion rotation)
        {
            relocated = true;
            Placeable.KeepRelativeAttachPosition = false;
            transform.SetParent(null, true);
            transform.localScale = BlockScale;
            transform.SetPositionAndRotation(position, rotation);
            mount = surface;
            watchingSupport = surface != null;
            crumbleSupport = surface ? surface.GetComponentInParent<CrumblingBlock>() : null;
            if (!mount) return;
            mountPoint = mount.InverseTransformPoint(position);
            mountRotation = Quaternion.Inverse(mount.rotation) * rotation;
        }

        /// <summary>
        /// Called from both FixedUpdate and LateUpdate, so the block matches its surface after
        /// physics and after other per-frame movement.
        /// </summary>
        void FollowMount()
        {
            if (Paused || !relocated || !watchingSupport) return;
            // A destroyed or inactive surface, or a crumbling block that is falling or fully
            // damaged, ends following and teleports the block with a fixed event seed.
            if (!mount || !mount.gameObject.activeInHierarchy || IsBroken(crumbleSupport))
            {
                watchingSupport = false;
                Teleport(5458000, "support broke");
                return;
            }
            transform.SetPositionAndRotation(mount.TransformPoint(mountPoint), mount.rotation * mountRotation);
        }

        /// <summary>
        /// A null block counts as not broken.
        /// </summary>
        static bool IsBroken(CrumblingBlock block) => block && (block.falling || block.damageLevel == block.DestroyedDamageLevel);

        void LateUpdate() { FollowMount(); }

        void RestoreHome()
        {
            // hasHome is cleared even when nothing moved, so the next RememberHome captures a
            // fresh pose.
            if (!hasHome) return;
            hasHome = false;
            if (!relocated) return;
            relocated = false;
            mount = null; crumbleSupport = null; watchingSupport = false;
            transform.SetParent(homeParent, false);
            transform.localScale = homeScale;
            Placeable.KeepRelativeAttachPosition = homeKeepRelative;
            // While the parent exists, the home world pose is rebuilt from the local one, so the
            // block returns to wherever the parent now is.
            if (homeParent)
            {
                homePos = homeParent.TransformPoint(homeLocal);
                homeRot = homeParent.rotation * homeLocalRot;
            }
            transform.SetPositionAndRotation(homePos, homeRot);
            // SyncTransforms lets physics queries see the restored pose at once, and resetting
            // appliedLift forces the colliders to be rewritten.
            Physics2D.SyncTransforms();
            appliedLift = -1f;
        }

        public void OnShot(int hitId, int projectileNumber)
        {
            // Paused blocks and already-seen hit ids are ignored; the projectile number seeds the
            // teleport.
            if (Paused || !handledProjectiles.Add(hitId)) return;
            Sounds.Play(visualOpen ? "hurt" : "hurt_closed");
            Teleport(projectileNumber, "projectile hit");
        }

        void Teleport(int eventSeed, string reason)
        {
            if (!hasHome) RememberHome();
            // Mixes the event seed, the home position rounded to hundredths (x 1.234 becomes 123)
            // and the incremented counter. Multiplication wraps in unchecked int arithmetic, so
            // equal inputs always choose the same spot.
            int seed = (eventSeed * 73856093) ^ (Mathf.RoundToInt(homePos.x * 100f) * 19349663) ^ (Mathf.RoundToInt(homePos.y * 100f) * 83492791) ^ (++teleportCount);
            if (!TryFindSpot(new System.Random(seed), out var pos, out var rot)) return; // stays put
            // The departure point is recorded so the next search prefers cells away from it.
            previousLanding = transform.position;
            Burst(transform.position);
            // On the fallback, landingSupport is null, so the block is placed there but follows
            // nothing.
            Mount(landingSupport, pos, rot);
            Physics2D.SyncTransforms();
            // Resetting appliedLift makes ApplyOpenVisual reshape the colliders at the new pose.
            appliedLift = -1f;
            ApplyOpenVisual();
            Burst(pos);
            Sounds.Play("teleport");
            Plugin.Log.LogInfo($"Shulker teleported ({reason}) from {previousLanding} to {pos} ({Vector3.Distance(previousLanding.Value, pos) / Plugin.BlockSize.Value:0.00} blocks), rotation {rot.eulerAngles.z:0}, support {landingSupport?.GetComponentInParent<Placeable>()?.Name ?? landingSupport?.name ?? "out-of-bounds fallback"}");
        }

        void Burst(Vector3 at)
        {
            // Twelve particles alternate sorting order between 49 and 51.
            for (int i = 0; i < 12; i++)
                ShulkerParticle.Spawn(at, SortingLayer, spread: 0.7f, lifetime: 1.5f, order: i % 2 == 0 ? 49 : 51);
        }

        /// <summary>
        /// Tries every half-tile cell within range in shuffled order, testing four faces per cell
        /// from a random start, and keeps the highest score. Ties keep the first found, so the
        /// seeded shuffle decides among equals. Being in bounds scores 16, which outweighs a free
        /// face (8), a rotation more than 10° from the current one (4) and distance from the last
        /// landing (2) combined, which total 14.
        /// </summary>
        bool TryFindSpot(System.Random rnd, out Vector3 pos, out Quaternion rot)
        {
            float tile = Mathf.Max(0.01f, Plugin.BlockSize.Value);
            Vector3 home = transform.position;
            var cells = new List<Vector2Int>();
            int radius = TeleportRadiusTiles * 2;
            for (int dx = -radius; dx <= radius; dx++)
                for (int dy = -radius; dy <= radius; dy++)
                    if ((dx != 0 || dy != 0) && dx * dx + dy * dy <= radius * radius) cells.Add(new Vector2Int(dx, dy));
            // A Fisher–Yates shuffle driven by the seeded Random, so the order is repeatable for a
            // given seed.
            for (int i = cells.Count - 1; i > 0; i--) { int j = rnd.Next(i + 1); var sw = cells[i]; cells[i] = cells[j]; cells[j] = sw; }

            var level = UnityEngine.Object.FindObjectOfType<Level>();
            // Without a Level, the bounds are a square centred on the block with a side of twice
            // the radius in tiles.
            Bounds b = level ? level.GetCursorBounds() : new Bounds(home, Vector3.one * tile * TeleportRadiusTiles * 2f);
            landingSupport = null;
            int best = -1;
            pos = home;
            Quaternion candidateRot = rot = transform.rotation;
            int startFace = rnd.Next(4);
            foreach (var cell in cells)
            {
                // Cell (3,−2) gives an offset of (1.5, −1) tiles.
                Vector3 center = home + new Vector3(cell.x, cell.y) * (tile * 0.5f); // half-tile grid
                float half = tile * 0.5f;
                for (int face = 0; face < 4; face++)
                {
                    Quaternion q = Quaternion.Euler(0, 0, 90 * ((startFace + face) % 4));
                    Vector3 outward = q * Vector3.up;
                    var support = FindSupport(center, outward, tile);
                    if (!support) continue;
                    if (!TrySeat(support, center, outward, tile, out var cand)) continue;
                    float distance = Vector3.Distance(home, cand) / tile;
                    // Candidates must land at least 0.95 tiles away and no further than
                    // TeleportRadiusTiles.
                    if (distance < 0.95f || distance > TeleportRadiusTiles + 0.0001f) continue;
                    if (!IsFree(cand, tile)) continue;
                    // Both corners of the tile square must lie inside the bounds; z is set to the
                    // bounds centre so depth is ignored.
                    bool inBounds = b.Contains(new Vector3(cand.x - half, cand.y - half, b.center.z)) && b.Contains(new Vector3(cand.x + half, cand.y + half, b.center.z));
                    bool faceFree = IsFree(cand + outward * half, tile);
                    int score = (inBounds ? 16 : 0) + (faceFree ? 8 : 0) + (Quaternion.Angle(q, transform.rotation) > 10f ? 4 : 0) + (!previousLanding.HasValue || (center - previousLanding.Value).sqrMagnitude > half * half ? 2 : 0);
                    if (score > best) { best = score; landingSupport = support.transform; pos = cand; candidateRot = q; }
                }
            }
            // Any accepted candidate scores at least 0, so best ≥ 0 means one was found.
            if (best >= 0) { rot = candidateRot; return true; }

            // Four points straight left, right, down and up from the block, each a whole number of
            // tiles and at least one tile past the bounds edge. With tile 1, home.x 2 and min.x
            // −3, the left point is 2 − ceil(5 + 1) = −4.
            var axisCenters = new[] { home + Vector3.left * tile * Mathf.Max(1, Mathf.CeilToInt((home.x - b.min.x) / tile + 1f)), home + Vector3.right * tile * Mathf.Max(1, Mathf.CeilToInt((b.max.x - home.x) / tile + 1f)), home + Vector3.down * tile * Mathf.Max(1, Mathf.CeilToInt((home.y - b.min.y) / tile + 1f)), home + Vector3.up * tile * Mathf.Max(1, Mathf.CeilToInt((b.max.y - home.y) / tile + 1f)) };
            float nearest = float.PositiveInfinity;
            foreach (var c in axisCenters)
            {
                float d = (c - home).sqrMagnitude;
                if (d < nearest && IsFree(c, tile)) { nearest = d; pos = c; } // no rotation: explicit out-of-bounds fallback only
            }
            if (float.IsPositiveInfinity(nearest))
            {
                // Failing that, the block goes above the highest blocking collider or bounds top:
                // with home.y 0, top 5.3 and tile 1 it lands at y = ceil(7.3) = 8.
                float top = Mathf.Max(b.max.y, home.y);
                foreach (var c in UnityEngine.Object.FindObjectsOfType<Collider2D>()) if (BlocksTeleport(c)) top = Mathf.Max(top, c.bounds.max.y);
                pos = home + Vector3.up * tile * Mathf.Ceil((top - home.y) / tile + 2f);
            }
            return true;
        }

        /// <summary>
        /// Checks a box 96% of a tile wide. A result count that fills the shared buffer counts as
        /// not free, since overlaps beyond the buffer are unseen.
        /// </summary>
        bool IsFree(Vector2 p, float tile) { int n = Phys.Box(p, Vector2.one * tile * 0.96f, 0f); for (int i = 0; i < n; i++) if (BlocksTeleport(Phys.Buf[i])) return false; return n < Phys.Buf.Length; }

        // The solid collider just behind center (against outward) that the block can seat on;
        // honey pieces win over other multipiece parts, those over rigidbodies, then the closest.
        Collider2D FindSupport(Vector3 center, Vector3 outward, float tile)
        {
            // The probe sits 0.51 tiles behind the centre, and the angle turns local up onto
            // outward: up gives 0° and right gives −90°.
            var expect = (Vector2)(center - outward * (tile * 0.51f));
            float angle = Mathf.Atan2(-outward.x, outward.y) * Mathf.Rad2Deg;
            int n = Phys.Box(expect, new Vector2(0.62f, 0.56f) * tile, angle);
            Collider2D best = null;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                var c = Phys.Buf[i];
                // Rejects triggers, non-blocking colliders, this block's own children, characters,
                // projectiles and broken crumbling blocks.
                if (!c || c.isTrigger || !BlocksTeleport(c) || c.transform.IsChildOf(transform) || c.GetComponentInParent<Character>() || c.GetComponentInParent<Projectile>() || IsBroken(c.GetComponentInParent<CrumblingBlock>())) continue;
                if (!TrySeat(c, center, outward, tile, out _)) continue;
                var part = c.GetComponentInParent<MultipiecePart>();
                // The category outweighs any distance under a tile: a honey piece 0.1 tiles from
                // the probe scores 2.9, and a plain static collider touching it scores 0.
                float score = (part is HoneyPiece ? 3 : part ? 2 : c.attachedRigidbody ? 1 : 0) - Vector2.Distance(expect, c.ClosestPoint(expect)) / tile;
                if (score > bestScore) { best = c; bestScore = score; }
            }
            return best;
        }

        /// <summary>
        /// The gap from the support's nearest point to the centre must point along outward, within
        /// 0.01 tiles sideways, and be 0.2 to 0.8 tiles deep. The centre is then pushed to exactly
        /// half a tile off the surface: with tile 1, a depth of 0.3 moves it out by 0.2. A centre
        /// inside the collider has depth 0 and fails.
        /// </summary>
        static bool TrySeat(Collider2D support, Vector3 center, Vector3 outward, float tile, out Vector3 seated)
        {
            seated = center;
            var outVec = (Vector2)outward;
            var gap = (Vector2)center - support.ClosestPoint(center);
            float depth = Vector2.Dot(gap, outVec);
            if (depth < 0.2f * tile || depth > 0.8f * tile || (gap - depth * outVec).sqrMagnitude > 0.0001f * tile * tile) return false;
            seated += outward * (0.5f * tile - depth);
            return true;
        }

        /// <summary>
        /// Any collider of a character blocks, triggers included, as does any non-trigger that does
        /// not belong to this block.
        /// </summary>
        bool BlocksTeleport(Collider2D c) => c != null && c.GetComponentInParent<ShulkerBrain>() != this && (c.GetComponentInParent<Character>() != null || !c.isTrigger);
        public string SortingLayer => lid ? lid.GetComponent<SpriteRenderer>().sortingLayerName : "Default";

        public void ResetState()
        {
            // The home pose is restored before the rest of the state is cleared; with openAmount
            // at 0, ApplyOpenVisual then applies a lift of 0.
            RestoreHome();
            handledProjectiles.Clear(); previousLanding = null;
            openAmount = 0f; closeHold = 0f; ambientAt = 0f; visualOpen = false;
            rules.Close();
            ClearBullets();
            ApplyOpenVisual(); // snap to the closed shell
        }

        public void Tick(float dt)
        {
            if (Paused) return;
            var chars = Characters.All();
            int? target = rules.Tick(Clock, BuildTargets(chars));

            // The hold resets to CloseDelay every open tick and counts down once the rules close,
            // so the shell shows open 0.5 s longer.
            closeHold = rules.Open ? CloseDelay : closeHold - dt;
            bool showOpen = rules.Open || closeHold > 0f;
            if (showOpen != visualOpen)
            {
                visualOpen = showOpen;
                Sounds.Play(showOpen ? "open" : "close");
                // A creak is only scheduled on an opening, and only when the cooldown has passed:
                // it plays 0.3 s later, and the next one can come no sooner than 20 s after.
                if (showOpen && Clock >= nextAmbient)
                { ambientAt = Clock + AmbientDelay; nextAmbient = Clock + AmbientCooldown; }
            }
            if (ambientAt > 0f && Clock >= ambientAt) { ambientAt = 0f; Sounds.Play("ambient"); }
            float want = showOpen ? 1f : 0f;
            // At a 0.02 s step, opening advances 0.08 per step, reaching fully open in about 13
            // steps.
            openAmount = Mathf.MoveTowards(openAmount, want, dt * (want > openAmount ? OpenSpeed : CloseSpeed));
            ApplyOpenVisual();

            // Fires at the first character whose id matches the rules' chosen target.
            if (target.HasValue)
                foreach (var ch in chars) if (Characters.Id(ch) == target.Value) { Fire(ch); break; }
            bullets.RemoveAll(b => b == null);
        }

        UchShulker.Target[] BuildTargets(Character[] chars)
        {
            var here = (Vector2)transform.position;
            var t = new UchShulker.Target[chars.Length];
            for (int i = 0; i < chars.Length; i++)
            {
                var ch = chars[i];
                bool alive = !Characters.IsDead(ch);
                // A dead character is placed at the block itself, giving distance 0 and no
                // visibility.
                var pos = alive ? (Vector2)ch.transform.position : here;
                // Line of sight starts half a unit out from the face so the surface the
                // block stands on doesn't block it.
                t[i] = new UchShulker.Target
                {
                    PlayerId = Characters.Id(ch),
                    DistanceTiles = (pos - here).magnitude / Plugin.BlockSize.Value,
                    Alive = alive,
                    Visible = alive && !Blocked(here + (Vector2)transform.up * 0.5f, pos),
                };
            }
            return t;
        }

        // True when any solid collider lies between the two points.
        bool Blocked(Vector2 from, Vector2 to)
        {
            // Characters, triggers and colliders of this block's own placeable are ignored by
            // IsSolid.
            foreach (var hit in Physics2D.LinecastAll(from, to))
                if (Solids.IsSolid(hit.collider, Placeable)) return true;
            return false;
        }

        // Bullets leave 0.45 units out from the face the block stands on.
        void Fire(Character t)
        {
            Vector3 dir = transform.up;
            var origin = transform.position + dir * 0.45f;
            // The bullet starts 0.45 units out along the block's up, which is also the direction
            // handed to Init.
            var go = new GameObject("ShulkerBullet") { transform = { position = origin } };
            var bullet = go.AddComponent<ShulkerBullet>();
            bullet.Init(this, t, dir);
            Sounds.Play("shoot");
            bullets.Add(bullet);
        }

        private void ClearBullets() { foreach (var b in bullets) if (b) Destroy(b.gameObject); bullets.Clear(); }
    }

    // Cached character lookup, with network id and death state read by reflection.
    internal static class Characters
    {
        private static Character[] cache = new Character[0];
        private static float nextRefresh;
        private static System.Reflection.PropertyInfo deadProp;
        private static System.Reflection.FieldInfo netNumField;

        public static Character[] All()
        {
            // The scene search runs at most every 0.25 s of game time, so entries may be stale or
            // destroyed between refreshes; IsDead treats null entries as dead.
            if (Time.time >= nextRefresh) { cache = UnityEngine.Object.FindObjectsOfType<Character>(); nextRefresh = Time.time + 0.25f; }
            return cache;
        }

        public static int Id(Character ch)
        {
            if (netNumField == null) netNumField = AccessTools.Field(typeof(Character), "networkNumber");
            // The field is found by reflection; if it is missing, the character's instance id is
            // used instead.
            return netNumField != null ? (int)netNumField.GetValue(ch) : ch.GetInstanceID();
        }

        public static bool IsDead(Character ch)
        {
            // Null or inactive characters count as dead; a missing Dead property counts as alive.
            if (ch == null || !ch.isActiveAndEnabled) return true;
            if (deadProp == null) deadProp = AccessTools.Property(typeof(Character), "Dead");
            return deadProp != null && (bool)deadProp.GetValue(ch, null);
        }
    }

    // Non-trigger colliders that belong neither to a character nor to the given block.
    internal static class Solids
    {
        public static bool IsSolid(Collider2D c, Placeable self)
        {
            if (c == null || c.isTrigger) return false;
            if (c.GetComponentInParent<Character>() != null) return false;
            // A collider with no Placeable above it counts as solid.
            var pl = c.GetComponentInParent<Placeable>();
            return pl == null || pl != self;
        }
    }
}
