// Plain stand-in for the game's own assembly (Assembly-CSharp): the inventory book, the block
// probability menu and the party box. Written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A page of the inventory book holding pickables.</summary>
public class InventoryPage : MonoBehaviour
{
    public enum PageType { Cover, Rules, Levels, Blocks, Traps, Hazards, Movers, Shooters, Specials, Coins, Bombs, Extras, Credits }

    public PageType pageType;
    public List<Transform> instantiatedElements = new List<Transform>();

    /// <summary>Shows or hides the page's pickables and the elements kept with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void displayContent(bool show)
    {
        foreach (var pick in GetComponentsInChildren<PickableBlock>(true)) pick.gameObject.SetActive(show);
        foreach (var element in instantiatedElements) if (element) element.gameObject.SetActive(show);
    }

    /// <summary>Keeps an element with the page: shown, hidden and destroyed with it.</summary>
    public void AddInstantiatedElements(Transform element)
    {
        if (element && !instantiatedElements.Contains(element)) instantiatedElements.Add(element);
    }

    private void OnDestroy()
    {
        foreach (var element in instantiatedElements) if (element) Destroy(element.gameObject);
    }
}

/// <summary>One row of the block probability menu.</summary>
public class TabletBlock : MonoBehaviour
{
    public PickableBlock pickableBlockPrefab;
    public Transform overlays;
    public TabletBlockList tabletBlockList;
    public bool displayedInList;
    public SpriteRenderer icon;

    /// <summary>Points the row at the pickable and shows its art.</summary>
    public void InitializeSprites(PickableBlock pick, PickableBlock second)
    {
        pickableBlockPrefab = pick;
        var art = pick && pick.ArtSprites != null ? pick.ArtSprites.FirstOrDefault(s => s && s.sprite) : null;
        if (icon && art) { icon.sprite = art.sprite; icon.color = art.color; }
    }
}

/// <summary>The block probability menu.</summary>
public class TabletBlockList : MonoBehaviour
{
    public TabletBlock[] tabletBlocks = new TabletBlock[0];
    public TabletBlock[] tabletBlocksByIndex = new TabletBlock[0];

    /// <summary>Files each row under its block's serialize index, then lays the list out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        var rows = tabletBlocks.Where(t => t && t.pickableBlockPrefab && t.pickableBlockPrefab.blockSerializeIndex >= 0).ToList();
        tabletBlocksByIndex = new TabletBlock[rows.Select(t => t.pickableBlockPrefab.blockSerializeIndex + 1).DefaultIfEmpty().Max()];
        foreach (var t in rows)
        {
            t.tabletBlockList = this;
            tabletBlocksByIndex[t.pickableBlockPrefab.blockSerializeIndex] = t;
        }
        ReorderList();
    }

    /// <summary>Puts the displayed rows one under another in array order.</summary>
    public void ReorderList()
    {
        int row = 0;
        foreach (var t in tabletBlocks)
            if (t && t.displayedInList) t.transform.localPosition = new Vector3(0, -row++, 0);
    }
}

public class WeightedBlockList
{
    public readonly List<(Placeable placeable, int weight)> entries = new List<(Placeable, int)>();

    public int GetWeightForPlaceable(Placeable placeable) =>
        entries.Where(e => e.placeable == placeable).Sum(e => e.weight);

    /// <summary>A block drawn by weight; null when all weigh 0.</summary>
    public Placeable PickRandom()
    {
        int roll = Random.Range(0, entries.Sum(e => e.weight));
        foreach (var e in entries)
            if (e.weight > 0 && (roll -= e.weight) < 0) return e.placeable;
        return null;
    }
}

public static class BlockGroup
{
    /// <summary>The weight the item filter gives a block by its rarity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetItemFilterWeight(Placeable placeable) =>
        !placeable ? 0 : placeable.BaseRarity switch { Placeable.Rarity.Common => 3, Placeable.Rarity.Uncommon => 2, _ => 1 };
}

/// <summary>The party box that deals pieces to the players each round.</summary>
public class PartyBox : MonoBehaviour
{
    public int pieceCount = 5;
    private List<PickableBlock> pieces = new List<PickableBlock>();
    private WeightedBlockList currentBlockWeights;
    private List<Placeable> filteredVariants, filteredBombsAndCoins;

    /// <summary>Replaces the pieces with ones drawn by weight, laid out in a row in the box.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChoosePieces()
    {
        foreach (var old in pieces) if (old) Destroy(old.gameObject);
        pieces.Clear();
        if (currentBlockWeights == null) InitializeWeightedBlockList();
        for (int i = 0; i < pieceCount; i++)
        {
            var block = currentBlockWeights.PickRandom();
            if (!block || !block.PickableBlock) continue;
            var pick = Instantiate(block.PickableBlock, transform, false);
            pick.transform.localPosition = new Vector3(i - (pieceCount - 1) / 2f, 0, 0);
            pick.gameObject.SetActive(true);
            pick.NetworkInPartybox = pick.NetworkVisible = true;
            pieces.Add(pick);
        }
    }

    private static IEnumerable<Placeable> Blocks() => PlaceableMetadataList.Instance.allBlockPrefabs
        .Select(go => go ? go.GetComponent<Placeable>() : null).Where(p => p && p.PickableBlock);

    private void InitializeWeightedBlockList()
    {
        currentBlockWeights = new WeightedBlockList();
        foreach (var p in Blocks()) currentBlockWeights.entries.Add((p, BlockGroup.GetItemFilterWeight(p)));
    }

    private void InitializeFilteredVariantList() =>
        filteredVariants = Blocks().Where(p => p.FilterOverride != null && p.FilterOverride.Length > 0).ToList();

    private void InitializeFilteredBombsAndCoins() =>
        filteredBombsAndCoins = Blocks().Where(p => p.placeableTag == "Bomb" || p.placeableTag == "Coin").ToList();
}
