/*
 * Adds a tablet for the Shulker block to the block probability list when
 * TabletBlockList.Initialize runs. The prefix clones an existing tablet, points the clone at the
 * Shulker's pickable and inserts it after the donor in tabletBlocks. The postfix finds that tablet
 * by its name, stores it in tabletBlocksByIndex under the pickable's serialize index and calls
 * ReorderList. The two halves share only the tablet name. The prefix adds nothing when the prefab
 * has not been registered or its pickable is already listed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ShulkerMod
{
    // Add a Shulker tablet to the block probability list, right after
    // Crossbow's tablet.
    [HarmonyPatch(typeof(TabletBlockList), "Initialize")]
    internal static class ProbabilityMenu
    {
        private static void Prefix(TabletBlockList __instance)
        {
            var unsortedTablets = __instance.tabletBlocks;
            var metadata = PlaceableMetadataList.Instance;
            if (!metadata || unsortedTablets == null || unsortedTablets.Length == 0)
                return;
            // Works on a copy; tabletBlocks is replaced with the grown array only after a tablet
            // has been created.
            var tablets = new List<TabletBlock>(unsortedTablets);

            var prefab = Array.Find(metadata.allBlockPrefabs,
                obj => obj && obj.name == Registration.BlockName);
            if (!prefab) return;
            var pick = prefab.GetComponent<Placeable>().PickableBlock;
            if (!pick) return;
            // A tablet already bound to this pickable means the work is done, so a repeated
            // Initialize adds no duplicate.
            if (tablets.Exists(
                    b => b && b.pickableBlockPrefab == pick)) return;
            // insert after Crossbow, or after the last tablet with overlays
            int insert = tablets.FindIndex(b => b && b.pickableBlockPrefab &&
                b.pickableBlockPrefab.placeablePrefab.Name == "Crossbow");
            if (insert < 0)
                insert = tablets.FindLastIndex(b =>
                    b && b.overlays);
            // With neither donor found nothing is inserted, and the postfix then finds no tablet
            // to register.
            if (insert < 0) return;

            var template = tablets[insert];
            // The donor's overlays may live outside its tablet root; pull
            // them in for cloning, then put them back.
            var overlays = template.overlays;
            var overlaysParent = overlays.parent;
            var overlaysSlot = overlays.GetSiblingIndex();
            // Instantiate copies only the template's own hierarchy, so overlays living elsewhere
            // would not be cloned. They are reparented under it for the copy, and the finally
            // block restores their parent and sibling slot even if cloning throws.
            bool detached = !overlays.IsChildOf(template.transform);
            TabletBlock created;
            try
            {
                if (detached)
                    overlays.SetParent(template.transform, false);
                created = UnityEngine.Object.Instantiate(template,
                    template.transform.parent, false);
            }
            finally
            {
                if (detached)
                {
                    overlays.SetParent(overlaysParent, false);
                    overlays.SetSiblingIndex(overlaysSlot);
                }
            }
            // The clone's overlays were copied under the clone's root; move them out to the same
            // parent the donor's overlays use.
            if (detached) created.overlays.SetParent(overlaysParent, false);
            created.name = "ShulkerProbability";
            created.tabletBlockList = __instance;
            created.displayedInList = true;
            created.InitializeSprites(pick, null);
            tablets.Insert(insert + 1, created);
            __instance.tabletBlocks = tablets.ToArray();
            Plugin.Log.LogInfo("Added Shulker to the Block Probability menu.");
        }

        // Register the new tablet under its serialize index, then reorder.
        private static void Postfix(TabletBlockList __instance)
        {
            var created = Array.Find(__instance.tabletBlocks,
                b => b && b.name == "ShulkerProbability");
            if (!created) return;
            int index = created.pickableBlockPrefab.blockSerializeIndex;
            if (index < 0) return;
            // Grows the array when the index falls past its end, e.g. index 50 in a 50-slot array
            // resizes it to 51 slots.
            if (__instance.tabletBlocksByIndex.Length <= index)
                Array.Resize(ref __instance.tabletBlocksByIndex, index + 1);
            __instance.tabletBlocksByIndex[index] = created;
            __instance.ReorderList();
        }
    }
}
