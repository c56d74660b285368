// Plain stand-in for the game's own assembly (Assembly-CSharp): placeable blocks, their metadata
// and list, pickables, placement checkers and collision tags. Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TagComparer
{
    [Flags]
    public enum Tag
    {
        None = 0,
        Player = 1 << 0,
        Ground = 1 << 1,
        Hazard = 1 << 2,
        Block = 1 << 7,
        Wall = 1 << 25,
    }
}

/// <summary>The tags a collider carries.</summary>
public class CollisionTag : MonoBehaviour
{
    public TagComparer.Tag bitMask;
    public bool ContainsAnyTag(TagComparer.Tag tags) => (bitMask & tags) != 0;
}

public class ColliderModeControl : MonoBehaviour { }

/// <summary>A placement checker: Required ones must touch a collider with a tag in
/// checkTagMask.</summary>
public class CheckColliding : ColliderModeControl
{
    public bool Required, AntiRequired, ReverseAttach;
    public TagComparer.Tag checkTagMask = TagComparer.Tag.Block | TagComparer.Tag.Wall;
}

public class Placeable : MonoBehaviour
{
    public enum PieceCategory { Structural, Trap, Hazard, Special }
    public enum OrientMode { Static, Rotatable, Flippable }
    public enum Rarity { Common, Uncommon, Rare, Legendary }

    public string Name;
    public string placeableTag = "";
    public PieceCategory Category;
    public OrientMode Orientation;
    public Rarity BaseRarity;
    public bool AttachesToParent, KeepRelativeAttachPosition;
    public Placeable InventoryInstance;
    public Placeable[] FilterOverride;
    public SpriteRenderer[] ArtSprites;
    public SpriteRenderer[] PlacementGuides;
    public PickableBlock PickableBlock;
    public List<ColliderModeControl> AllColliderControls = new List<ColliderModeControl>();
    [SerializeField] private List<CheckColliding> PlacementCollidersNew = new List<CheckColliding>();

    public bool Placed { get; set; }
    public bool PickedUp { get; set; }
    public bool InPlayMode { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToPlayMode() { InPlayMode = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToPlaceMode() { InPlayMode = false; }

    /// <summary>Stand-in only: lists a placement checker (the stock factory builds with it).</summary>
    internal void AddPlacementCheck(CheckColliding check)
    {
        PlacementCollidersNew.Add(check);
        AllColliderControls.Add(check);
    }
}

public class PlaceableMetadata : MonoBehaviour
{
    public int blockSerializeIndex;
    public Placeable placeableRef;
}

/// <summary>Launches its Ammo projectile.</summary>
public class ProjectileLauncher : MonoBehaviour
{
    public string Name;
    public Projectile Ammo;
}

/// <summary>The game's list of every block prefab, indexed by serialize index.</summary>
public class PlaceableMetadataList : MonoBehaviour
{
    public static PlaceableMetadataList Instance;
    public GameObject[] allBlockPrefabs = new GameObject[0];
    private Dictionary<int, GameObject> cachedBlockMap;
    private Dictionary<string, int> nameToIndexMap;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { Instance = this; }

    /// <summary>The prefab of the named block, from the maps built on first use.</summary>
    public GameObject GetPrefab(string blockName)
    {
        if (nameToIndexMap == null || cachedBlockMap == null)
        {
            cachedBlockMap = new Dictionary<int, GameObject>();
            nameToIndexMap = new Dictionary<string, int>();
            for (int i = 0; i < allBlockPrefabs.Length; i++)
            {
                var placeable = allBlockPrefabs[i] ? allBlockPrefabs[i].GetComponent<Placeable>() : null;
                if (!placeable) continue;
                cachedBlockMap[i] = allBlockPrefabs[i];
                nameToIndexMap[placeable.Name] = i;
            }
        }
        return nameToIndexMap.TryGetValue(blockName, out int index) ? cachedBlockMap[index] : null;
    }
}

/// <summary>The icon of a block as it lies in the inventory book or the party box.</summary>
public class PickableBlock : MonoBehaviour
{
    public Placeable placeablePrefab;
    public Transform ArtHolderTransform;
    public SpriteRenderer[] ArtSprites;
    public SpriteRenderer crossOut, twitchLogo;
    public Collider2D[] PickColliders;
    public int blockSerializeIndex = -1;
    public bool Paused;
    public List<GameObject> IHoveredCursors = new List<GameObject>();

    public bool NetworkInPartybox { get; set; }
    public bool NetworkVisible { get; set; } = true;
    public bool NetworkInLobby { get; set; }
    public bool NetworkFindPartyBox { get; set; }

    public void setInitialScale(float scale) => transform.localScale = Vector3.one * scale;
}

/// <summary>The level: its cursor bounds limit where pieces may go.</summary>
public class Level : MonoBehaviour
{
    public Bounds CursorBounds = new Bounds(Vector3.zero, new Vector3(40, 24, 1));
    public Bounds GetCursorBounds() => CursorBounds;
}
