/*
 * Registers a Shulker block once, in a low-priority postfix on PlaceableMetadataList.Awake for the
 * live Instance. Register takes the Crossbow ammo's physics layer for bullets and clones the stock
 * one-tile "Block" prefab into an inactive holder. It reconfigures the clone's Placeable, hides
 * the donor sprites in favour of ShulkerBrain visuals and adds a foot sensor through
 * PlacementRule. It then clones the pickable with a preview and gives both clones deterministic
 * network asset ids. Finally it appends the prefab to allBlockPrefabs and clears the list's cached
 * maps. The done flag is set whenever Register returns without throwing.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace ShulkerMod
{
    // Clone the stock 1x1 normal block and reshape the clone in code:
    // sprites are off, our brain draws the shape; the placement rule
    // comes from copied stock components.
    [HarmonyPatch(typeof(PlaceableMetadataList), "Awake")]
    internal static class Registration
    {
        public const string BlockName = "Shulker";
        private static bool done;

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(PlaceableMetadataList __instance)
        {
            // Ignores Awake on any list that is not the current singleton, and every call after a
            // registration attempt that did not throw.
            if (done || PlaceableMetadataList.Instance != __instance) return;
            try
            {
                Register(__instance);
                // An early return inside Register, including the already-present and failed-sensor
                // paths, also sets done; only an exception leaves done false so a later Awake
                // retries.
                done = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Shulker registration failed: " + e);
            }
        }

        private static void Register(PlaceableMetadataList list)
        {
            GameObject[] original = list.allBlockPrefabs;
            var crossbow = original.Where(o => o != null)
                .Select(o => o.GetComponent<ProjectileLauncher>())
                .FirstOrDefault(p => p && p.Name == "Crossbow" && p.Ammo);
            if (!crossbow) throw new InvalidOperationException(
                "Crossbow projectile physics layer unavailable");
            // Set before the already-present check so ShulkerBullet gets its layer even when the
            // block already exists in the list.
            ShulkerBullet.PhysicsLayer = crossbow.Ammo.gameObject.layer;
            if (original.Any(p => p != null && p.GetComponent<Placeable>()?.Name == BlockName))
                return; // already present (reload)

            // one-tile donor
            var donor = original.FirstOrDefault(obj =>
                obj && obj.GetComponent<Placeable>()?.Name == "Block");
            if (!donor) throw new InvalidOperationException(
                "One-cell block prefab unavailable.");

            var holder = new GameObject("ShulkerModPrefabs");
            // Clones parented under an inactive holder stay inactive as prefabs instead of running
            // in the scene; DontDestroyOnLoad keeps them across scene loads.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var created = UnityEngine.Object.Instantiate(donor, holder.transform);
            created.name = BlockName;
            // The new block takes the first index past the stock prefabs, which is also its array
            // position once appended below; e.g. 60 stock prefabs give index 60.
            int index = original.Length;

            var placeable = created.GetComponent<Placeable>();
            placeable.Name = BlockName;
            ShulkerBrain.BlockScale = created.transform.localScale;
            placeable.AttachesToParent = true;
            placeable.InventoryInstance = placeable;
            placeable.Category = Placeable.PieceCategory.Structural;
            placeable.Orientation = Placeable.OrientMode.Static;
            placeable.BaseRarity = Placeable.Rarity.Common;
            placeable.FilterOverride = new Placeable[0];
            var metadata = created.GetComponent<PlaceableMetadata>();
            if (metadata != null)
            {
                metadata.blockSerializeIndex = index;
                metadata.placeableRef = placeable;
            }

            // remember the donor's sprite style before its sprites are
            // cleared
            ShulkerArt.WorldStyle = created.GetComponentsInChildren<SpriteRenderer>(true)
                .FirstOrDefault(r => r.sprite != null);

            // donor physics is one grid unit; visuals must not resize it
            foreach (var r in created.GetComponentsInChildren<SpriteRenderer>(true))
            { r.enabled = false; r.sprite = null; }
            var anims = created.GetComponentInChildren<Animator>(true);
            if (anims) anims.enabled = false;

            // brain creates a fresh body with sprite pool
            placeable.ArtSprites = ShulkerBrain.EnsureVisuals(created.transform, placeable);

            created.AddComponent<ShulkerBrain>();

            // Runs after ShulkerBrain and the visuals exist. On failure, destroying the holder
            // also destroys the clone, since no pickable has been made yet and nothing has been
            // appended.
            if (!PlacementRule.AddFootSensor(created, placeable, original))
            {
                // unplaceable is worse than a missing sprite pair
                UnityEngine.Object.Destroy(holder);
                Plugin.Log.LogError("Shulker NOT registered: no stock attach sensor to copy (see probe.txt).");
                return;
            }

            // clone the pickable and point it at the shulker
            if (placeable.PickableBlock != null)
            {
                var pick = UnityEngine.Object.Instantiate(
                    placeable.PickableBlock.gameObject, holder.transform)
                    .GetComponent<PickableBlock>();
                pick.name = "ShulkerPickable";
                pick.placeablePrefab = placeable;
                SetSerializeIndex(pick, index);
                foreach (var a in pick.GetComponentsInChildren<Animator>(true))
                    a.enabled = false;
                // hide the cloned sprites except the cross-out and logo
                foreach (var r in pick.GetComponentsInChildren<SpriteRenderer>(true))
                    if (r != pick.crossOut && r != pick.twitchLogo)
                    { r.enabled = false; r.sprite = null; }
                var artParent = pick.ArtHolderTransform != null
                    ? pick.ArtHolderTransform : pick.transform;
                // build the pickable's preview and match the donor's style
                var styleSource = pick.ArtSprites?.FirstOrDefault(
                    s => s != null);
                pick.ArtSprites = ShulkerBoxPreview.Create(
                    pick, artParent, styleSource, ShulkerArt.Pupils);
                foreach (var layer in pick.ArtSprites)
                    ShulkerArt.MatchStyle(layer, styleSource);
                placeable.PickableBlock = pick;
                GiveUniqueAssetId(pick.gameObject, "uch.shulkermod/pickable");
            }

            // Uses a different key from the pickable, so the two clones get different ids.
            GiveUniqueAssetId(created, "uch.shulkermod/placeable");
            // Appended at the end so the prefab's position in the array equals the index stored
            // above.
            list.allBlockPrefabs = original.Concat(new[] { created }).ToArray();
            // force the cached maps to rebuild with our new entry
            AccessTools.Field(typeof(PlaceableMetadataList), "cachedBlockMap").SetValue(list, null);
            AccessTools.Field(typeof(PlaceableMetadataList), "nameToIndexMap").SetValue(list, null);
            Plugin.Log.LogInfo($"Registered '{BlockName}' at index {index} " +
                $"(cloned from '{donor.name}')");
        }

        private static void SetSerializeIndex(PickableBlock pick, int index)
        {
            var f = AccessTools.Field(typeof(PickableBlock), "blockSerializeIndex");
            // AccessTools.Field yields null when the field is absent; the pickable then keeps the
            // donor's index.
            if (f != null) f.SetValue(pick, index);
        }

        // clones share the donor's assetId; give each a stable one derived
        // from the key, so it is the same across restarts
        private static void GiveUniqueAssetId(GameObject go, string key)
        {
            var nid = go.GetComponent<NetworkIdentity>();
            if (nid == null) return;
            byte[] h;
            using (var md5 = System.Security.Cryptography.MD5.Create())
                h = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
            // MD5 gives 16 bytes, each written as two lowercase hex digits, forming the
            // 32-character string passed to NetworkHash128.Parse.
            string hex = string.Concat(h.Select(b => b.ToString("x2")));
            // m_AssetId is a non-public instance field, so it is written through reflection.
            typeof(NetworkIdentity).GetField("m_AssetId",
                BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(nid, NetworkHash128.Parse(hex));
            Plugin.Log.LogInfo(go.name + " asset id = " + hex);
        }
    }
}
