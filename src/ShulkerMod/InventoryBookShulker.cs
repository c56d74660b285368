/*
 * Adds a Shulker entry to block inventory pages while they are being shown. On each qualifying
 * display call it finds the Crossbow pickable block on the page, clones the pickable block of the
 * registered Shulker prefab into the same parent, and shrinks both. The Crossbow is then moved
 * left and the copy placed right of its old position, and the copy is handed to the page with
 * AddInstantiatedElements.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ShulkerMod;

// Places a Shulker beside the Crossbow on block inventory pages that lack one.
[HarmonyPatch(typeof(InventoryPage), "displayContent")]
static class InventoryBookShulker
{
    static void Prefix(InventoryPage __instance, bool __0)
    {
        // Acts only when the first argument is true and pageType, taken as an integer, lies
        // between 3 and 11 inclusive.
        if (!__0 || (int)__instance.pageType < 3 || (int)__instance.pageType > 11) return;
        PickableBlock[] blocks = __instance.GetComponentsInChildren<PickableBlock>(true);
        // An existing Shulker entry, including one added by an earlier call, ends the method, so a
        // page gets at most one added copy.
        if (blocks.Any(p => p.placeablePrefab && p.placeablePrefab.Name == Registration.BlockName)) return;
        PickableBlock crossbow = blocks.FirstOrDefault(p => p.placeablePrefab && p.placeablePrefab.Name == "Crossbow");
        PlaceableMetadataList metadata = PlaceableMetadataList.Instance;
        if (!crossbow || !metadata || metadata.allBlockPrefabs == null) return;
        GameObject source = metadata.allBlockPrefabs.FirstOrDefault(go => go && go.name == Registration.BlockName);
        if (!source) return;

        Transform anchor = crossbow.transform;
        Transform parent = anchor.parent;
        Vector3 origin = anchor.localPosition;
        float scale = anchor.localScale.x;
        BoxCollider2D box = crossbow.PickColliders?.OfType<BoxCollider2D>().FirstOrDefault();
        // The shift is a quarter of the larger of two values: the Crossbow's box collider width
        // measured in the parent's space, and its x scale. With scale 1 and a width of 2, each
        // block moves 0.5, so their centres end up 1 unit apart.
        float offset = Mathf.Max(box
            ? Mathf.Abs(parent.InverseTransformVector(box.transform.TransformVector(Vector3.right * box.size.x)).x)
            : Mathf.Abs(scale), Mathf.Abs(scale)) * 0.25f;

        PickableBlock shulker = UnityEngine.Object.Instantiate(source.GetComponent<Placeable>().PickableBlock, parent, false);
        shulker.NetworkFindPartyBox = false;
        shulker.NetworkInPartybox = false;
        shulker.NetworkInLobby = crossbow.NetworkInLobby;
        shulker.NetworkVisible = crossbow.NetworkVisible;
        // The layer is copied to every child, inactive ones included, so the whole copy sits on
        // the Crossbow's layer.
        foreach (Transform t in shulker.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = crossbow.gameObject.layer;
        shulker.transform.localRotation = anchor.localRotation;
        shulker.transform.localPosition = origin + Vector3.right * offset;
        shulker.gameObject.SetActive(true);
        // Both blocks are set to 0.47 of the Crossbow's scale so that the pair fits about where
        // the single block stood.
        shulker.setInitialScale(scale * 0.47f);
        crossbow.setInitialScale(scale * 0.47f);
        anchor.localPosition = origin - Vector3.right * offset;
        __instance.AddInstantiatedElements(shulker.transform);
        Plugin.Log.LogInfo("Added Shulker beside Crossbow on " + __instance.pageType);
    }
}
