using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShulkerMod;

/// <summary>
/// Before PartyBox.ChoosePieces runs, three private PartyBox initializers are run again, in the
/// order weights, variants, then bombs and coins. After it runs, the Shulker's current draw weight
/// and the number of chosen pieces that are Shulkers are logged. Apart from that re-initialization,
/// the patch only logs.
/// </summary>
[HarmonyPatch(typeof(PartyBox), "ChoosePieces")]
static class PartyBoxRules
{
    static Action<PartyBox> Bind(string method) => AccessTools.MethodDelegate<Action<PartyBox>>(
        AccessTools.Method(typeof(PartyBox), method));
    static readonly Action<PartyBox> RefreshWeights = Bind("InitializeWeightedBlockList");
    static readonly Action<PartyBox> RefreshVariants = Bind("InitializeFilteredVariantList");
    static readonly Action<PartyBox> RefreshExtras = Bind("InitializeFilteredBombsAndCoins");

    static void Prefix(PartyBox __instance)
    {
        RefreshWeights(__instance);
        RefreshVariants(__instance);
        RefreshExtras(__instance);
    }

    static void Postfix(List<PickableBlock> ___pieces, WeightedBlockList ___currentBlockWeights)
    {
        GameObject source = Array.Find(PlaceableMetadataList.Instance.allBlockPrefabs,
            go => go && go.name == Registration.BlockName);
        // Nothing is logged when no prefab has the registered Shulker name or when no weight list
        // is present.
        if (!source || ___currentBlockWeights == null) return;
        Placeable block = source.GetComponent<Placeable>();
        // Pieces are counted as Shulkers by comparing their placeable prefab reference with the
        // Shulker prefab's Placeable.
        int selected = ___pieces.FindAll(pick => pick && pick.placeablePrefab == block).Count;
        Plugin.Log.LogInfo(
            $"Party box: Shulker draw weight {___currentBlockWeights.GetWeightForPlaceable(block)}, selected {selected} of {___pieces.Count} pieces.");
    }
}
