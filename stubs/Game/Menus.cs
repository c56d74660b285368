// Plain stand-in for the game's own assembly (Assembly-CSharp): the inventory book, the block
// probability menu and the party box. Written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A page of the inventory book holding pickables.</summary>
public class InventoryPage : MonoBehaviour
{
    public enum PageType { Cover, Rules, Levels, Blocks, Traps, Hazards, Movers, Shooters, Specials, Coins, Bombs, Extras, Credits }

    public PageType pageType;
    public List<Transform> instantiatedElements = new List<Transform>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void displayContent(bool show) { }

    public void AddInstantiatedElements(Transform element) { }
}

/// <summary>One row of the block probability menu.</summary>
public class TabletBlock : MonoBehaviour
{
    public PickableBlock pickableBlockPrefab;
    public Transform overlays;
    public TabletBlockList tabletBlockList;
    public bool displayedInList;

    public void InitializeSprites(PickableBlock pick, PickableBlock second) { }
}

/// <summary>The block probability menu.</summary>
public class TabletBlockList : MonoBehaviour
{
    public TabletBlock[] tabletBlocks = new TabletBlock[0];
    public TabletBlock[] tabletBlocksByIndex = new TabletBlock[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() { }

    public void ReorderList() { }
}

public class WeightedBlockList
{
    public int GetWeightForPlaceable(Placeable placeable) => 0;
}

public static class BlockGroup
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetItemFilterWeight(Placeable placeable) => 0;
}

/// <summary>The party box that deals pieces to the players each round.</summary>
public class PartyBox : MonoBehaviour
{
    private List<PickableBlock> pieces = new List<PickableBlock>();
    private WeightedBlockList currentBlockWeights;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChoosePieces() { }

    private void InitializeWeightedBlockList() { }
    private void InitializeFilteredVariantList() { }
    private void InitializeFilteredBombsAndCoins() { }
}
