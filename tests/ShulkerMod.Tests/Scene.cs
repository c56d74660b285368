using System.Linq;
using UnityEngine;

namespace ShulkerMod.Tests;

// The game's play objects and menus that the tests build scenes from, made as the game's
// scenes hold them.
static class Scene
{
    static GameObject Trigger(string name, Vector3 position, Vector2 size, bool trigger = true)
    {
        var go = new GameObject(name) { transform = { position = position } };
        var box = go.AddComponent<BoxCollider2D>();
        box.size = size;
        box.isTrigger = trigger;
        return go;
    }

    /// <summary>Two linked teleporters, each a 1x1 trigger.</summary>
    public static Teleporter[] CreateTeleporterPair(Vector3 a, Vector3 b)
    {
        var pair = new[] { Trigger("Teleporter", a, Vector2.one).AddComponent<Teleporter>(),
                           Trigger("Teleporter", b, Vector2.one).AddComponent<Teleporter>() };
        (pair[0].partner, pair[1].partner) = (pair[1], pair[0]);
        return pair;
    }

    /// <summary>A 1x1 trigger cannon turned zRot degrees; it fires along its up.</summary>
    public static AnimalCannon CreateCannon(Vector3 position, float zRot)
    {
        var go = Trigger("AnimalCannon", position, Vector2.one);
        go.transform.rotation = Quaternion.Euler(0f, 0f, zRot);
        return go.AddComponent<AnimalCannon>();
    }

    /// <summary>A trigger of that size carrying T.</summary>
    public static T CreateField<T>(Vector3 position, Vector2 size) where T : MonoBehaviour =>
        Trigger(typeof(T).Name, position, size).AddComponent<T>();

    public static T Create<T>(Vector3 position) where T : MonoBehaviour =>
        new GameObject(typeof(T).Name) { transform = { position = position } }.AddComponent<T>();

    /// <summary>A solid 1x1 block tagged Block that can crumble.</summary>
    public static CrumblingBlock CreateCrumblingBlock(Vector3 position)
    {
        var go = Trigger("CrumblingBlock", position, Vector2.one, false);
        go.AddComponent<CollisionTag>().bitMask = TagComparer.Tag.Block;
        return go.AddComponent<CrumblingBlock>();
    }

    /// <summary>The stock pickables, in list order, without the plug-in's.</summary>
    static PickableBlock[] StockPicks() => PlaceableMetadataList.Instance.allBlockPrefabs
        .Select(g => g.GetComponent<Placeable>()).Where(p => p.Name != "Shulker").Select(p => p.PickableBlock).ToArray();

    /// <summary>A book page holding a copy of every stock pickable in a row, hidden until displayed.</summary>
    public static InventoryPage CreateInventoryPage(InventoryPage.PageType type)
    {
        var page = Create<InventoryPage>(new Vector3(0, 100));
        page.pageType = type;
        var picks = StockPicks();
        for (int i = 0; i < picks.Length; i++)
        {
            var copy = UnityEngine.Object.Instantiate(picks[i], page.transform, false);
            copy.name = picks[i].name;
            copy.transform.localPosition = new Vector3(1.5f * i, 0, 0);
            copy.gameObject.SetActive(false);
        }
        return page;
    }

    /// <summary>The probability menu: a row per stock pickable; every other row's overlays (and
    /// the Crossbow's) live under a shared holder outside the row.</summary>
    public static TabletBlockList CreateTabletList()
    {
        var list = Create<TabletBlockList>(new Vector3(0, 100));
        var overlayHolder = Child(list.transform, "Overlays");
        var picks = StockPicks();
        list.tabletBlocks = new TabletBlock[picks.Length];
        for (int i = 0; i < picks.Length; i++)
        {
            string name = picks[i].placeablePrefab.Name;
            var tablet = Child(list.transform, "Tablet " + name).gameObject.AddComponent<TabletBlock>();
            tablet.icon = Child(tablet.transform, "Icon").gameObject.AddComponent<SpriteRenderer>();
            tablet.overlays = Child(i % 2 == 1 || name == "Crossbow" ? overlayHolder : tablet.transform, "Overlays " + name);
            (tablet.tabletBlockList, tablet.displayedInList) = (list, true);
            tablet.InitializeSprites(picks[i], null);
            list.tabletBlocks[i] = tablet;
        }
        return list;
    }

    static Transform Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.transform;
    }
}
