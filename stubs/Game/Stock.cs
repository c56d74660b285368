// Plain stand-in for the game's own assembly (Assembly-CSharp): its stock content (blocks, a player,
// an arrow), made in code for the start, the tests and host runs. Names are made up.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using Tag = TagComparer.Tag;
using Cat = Placeable.PieceCategory;
using Rar = Placeable.Rarity;
using Entry = (string name, Placeable.PieceCategory category, Placeable.Rarity rarity, bool solid, UnityEngine.Vector2 sensor);

/// <summary>
/// Builds a block list in code. CreateBlockList makes one arrow, then for each catalogue entry that
/// is not left out it makes a block prefab and a matching pickable object. A block prefab has a
/// Placeable, metadata, a tagged collider, required placement checks and art, and for sensor
/// entries a child sensor plus a guide sprite at 1.6 times the sensor offset. Everything sits under
/// an inactive holder, so none of it wakes. Place and FireArrow find prefabs through
/// PlaceableMetadataList.Instance and throw when the list or prefab is missing, then copy through
/// Spawn, which instantiates under a hidden inactive stage so the setup callback runs before the
/// copy moves to the scene root and wakes. FireArrow gets the arrow's facing from Projectile's
/// non-public GetZRotForVelocity by reflection.
/// </summary>
public static class Stock
{
    const int ArrowLayer = 9;

    /// <summary>The stock blocks in list order. solid: tagged Block|Wall (stops projectiles), else
    /// Hazard. sensor: where a Required child sensor sits (zero: none).</summary>
    static readonly Entry[] Catalogue =
    {
        ("Block", Cat.Structural, Rar.Common, true, default),
        ("Girder", Cat.Structural, Rar.Common, true, default),
        ("Wall Hook", Cat.Special, Rar.Uncommon, true, new Vector2(-0.55f, 0)),
        ("Ice", Cat.Structural, Rar.Uncommon, true, new Vector2(0, -0.55f)),
        ("Crate", Cat.Structural, Rar.Common, true, default),
        ("Crossbow", Cat.Trap, Rar.Rare, true, default),
        ("Spike Pad", Cat.Hazard, Rar.Uncommon, false, default),
    };

    static GameObject stage;
    static readonly MethodInfo ZRot = typeof(Projectile).GetMethod("GetZRotForVelocity", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>Builds the stock prefabs (under an inactive holder) and the block list, whose Awake
    /// runs once its prefabs are set. leaveOut names stock blocks to omit.</summary>
    public static PlaceableMetadataList CreateBlockList(params string[] leaveOut)
    {
        var holder = new GameObject("StockPrefabs");
        holder.SetActive(false);
        var arrow = MakeArrow(holder.transform);
        var entries = Catalogue.Where(e => !leaveOut.Contains(e.name)).ToArray();
        var listObject = new GameObject("PlaceableMetadataList");
        listObject.SetActive(false);
        var list = listObject.AddComponent<PlaceableMetadataList>();
        list.allBlockPrefabs = entries.Select((e, i) => MakeBlock(e, i, holder.transform, arrow)).ToArray();
        listObject.SetActive(true);
        return list;
    }

    static GameObject MakeBlock(Entry e, int index, Transform holder, Projectile arrow)
    {
        var go = Child(holder, e.name);
        var placeable = go.AddComponent<Placeable>();
        (placeable.Name, placeable.Category, placeable.BaseRarity) = (e.name, e.category, e.rarity);
        var meta = go.AddComponent<PlaceableMetadata>();
        (meta.blockSerializeIndex, meta.placeableRef) = (index, placeable);
        Box(go, Vector2.one, false, e.solid ? Tag.Block | Tag.Wall : Tag.Hazard);
        var body = go.AddComponent<CheckColliding>();
        body.Required = true;
        placeable.AddPlacementCheck(body);
        var color = new Color32((byte)(60 + 25 * index), (byte)(200 - 20 * index), 140, 255);
        var art = Art(go.transform, "Art", Square(e.name, 16, 16, color));
        placeable.ArtSprites = new[] { art };
        placeable.PlacementGuides = new SpriteRenderer[0];
        go.AddComponent<Animator>();
        go.AddComponent<NetworkIdentity>();
        if (e.sensor != Vector2.zero)
        {
            bool side = e.sensor.x != 0;
            var sensor = Child(go.transform, "GroundSensor");
            sensor.transform.localPosition = e.sensor;
            var check = sensor.AddComponent<CheckColliding>();
            check.Required = true;
            Box(sensor, side ? new Vector2(0.1f, 0.8f) : new Vector2(0.8f, 0.1f), true, Tag.None);
            placeable.AddPlacementCheck(check);
            var guide = Art(go.transform, "GuideArrow", Square("GuideArrow", 8, 8, new Color32(255, 255, 255, 200)));
            guide.transform.localPosition = e.sensor * 1.6f;
            guide.transform.localRotation = Quaternion.Euler(0, 0, side ? -90 : 0);
            placeable.PlacementGuides = new[] { guide };
        }
        if (e.name == "Crossbow")
        {
            var launcher = go.AddComponent<ProjectileLauncher>();
            (launcher.Name, launcher.Ammo) = ("Crossbow", arrow);
        }

        var pickObject = Child(holder, e.name + "Pickable");
        var pick = pickObject.AddComponent<PickableBlock>();
        (pick.placeablePrefab, pick.blockSerializeIndex) = (placeable, index);
        pick.ArtHolderTransform = Child(pickObject.transform, "ArtHolder").transform;
        pick.ArtSprites = new[] { Art(pick.ArtHolderTransform, "Art", art.sprite) };
        var mark = Square("Mark", 8, 8, new Color32(200, 0, 0, 255));
        pick.crossOut = Art(pickObject.transform, "CrossOut", mark);
        pick.twitchLogo = Art(pickObject.transform, "TwitchLogo", mark);
        pick.crossOut.enabled = pick.twitchLogo.enabled = false;
        pick.PickColliders = new Collider2D[] { Box(pickObject, Vector2.one, true, null) };
        pickObject.AddComponent<NetworkIdentity>();
        placeable.PickableBlock = pick;
        return go;
    }

    /// <summary>The crossbow's arrow: own layer, no gravity, a small trigger box.</summary>
    static Projectile MakeArrow(Transform holder)
    {
        var go = Child(holder, "Arrow");
        go.layer = ArrowLayer;
        var projectile = go.AddComponent<Projectile>();
        go.AddComponent<Rigidbody2D>().gravityScale = 0;
        Box(go, new Vector2(0.5f, 0.1f), true, null);
        Art(go.transform, "Art", Square("Arrow", 8, 2, new Color32(120, 90, 60, 255)));
        return projectile;
    }

    /// <summary>A copy of the named block from the block list, active in the scene at that pose, placed.</summary>
    public static GameObject Place(string blockName, Vector3 position, float zRotationDegrees = 0)
    {
        var prefab = PlaceableMetadataList.Instance ? PlaceableMetadataList.Instance.GetPrefab(blockName) : null;
        if (!prefab) throw new ArgumentException("No block named '" + blockName + "' in the block list.");
        return Spawn(prefab, blockName, position, zRotationDegrees, go =>
        {
            var placeable = go.GetComponent<Placeable>();
            placeable.Placed = true;
            placeable.PickedUp = false;
        });
    }

    /// <summary>A local player's character (Play.cs gives it its movement).</summary>
    public static Character CreatePlayer(Vector3 position, int networkNumber)
    {
        var go = new GameObject("Player" + networkNumber);
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<Rigidbody2D>();
        Box(go, new Vector2(0.8f, 0.9f), false, Tag.Player);
        var feet = Child(go.transform, "Feet");
        feet.transform.localPosition = new Vector3(0, -0.45f, 0);
        var character = go.AddComponent<Character>();
        character.networkNumber = networkNumber;
        character.hasAuthority = character.isLocalPlayer = true;
        character.Feet = feet.AddComponent<CharacterRaycaster>();
        go.AddComponent<NetworkIdentity>();
        go.SetActive(true);
        return character;
    }

    /// <summary>A crossbow arrow flying from that point at that velocity, facing along it.</summary>
    public static Projectile FireArrow(Vector3 from, Vector2 velocity)
    {
        var crossbow = PlaceableMetadataList.Instance ? PlaceableMetadataList.Instance.GetPrefab("Crossbow") : null;
        var ammo = crossbow ? crossbow.GetComponent<ProjectileLauncher>()?.Ammo : null;
        if (!ammo) throw new InvalidOperationException("No Crossbow ammo in the block list.");
        float facing = (float)ZRot.Invoke(ammo, new object[] { velocity });
        return Spawn(ammo.gameObject, "Arrow", from, facing, go => go.GetComponent<Rigidbody2D>().velocity = velocity)
            .GetComponent<Projectile>();
    }

    /// <summary>A copy posed and set up on an inactive stage, then woken at the scene root.</summary>
    static GameObject Spawn(GameObject original, string name, Vector3 position, float zDegrees, Action<GameObject> setUp)
    {
        if (!stage) { stage = new GameObject("StockStage"); stage.SetActive(false); }
        var go = UnityEngine.Object.Instantiate(original, stage.transform, false);
        go.name = name;
        go.transform.localPosition = position;
        go.transform.localRotation = Quaternion.Euler(0, 0, zDegrees);
        setUp(go);
        go.transform.SetParent(null, true);
        go.SetActive(true);
        return go;
    }

    static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    static BoxCollider2D Box(GameObject go, Vector2 size, bool trigger, Tag? tag)
    {
        var box = go.AddComponent<BoxCollider2D>();
        box.size = size;
        box.isTrigger = trigger;
        if (tag.HasValue) go.AddComponent<CollisionTag>().bitMask = tag.Value;
        return box;
    }

    static SpriteRenderer Art(Transform parent, string name, Sprite sprite)
    {
        var renderer = Child(parent, name).AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.sortingLayerName = "Blocks";
        return renderer;
    }

    static Sprite Square(string name, int width, int height, Color32 color)
    {
        var texture = new Texture2D(width, height) { filterMode = FilterMode.Point };
        texture.SetPixels32(Enumerable.Repeat(color, width * height).ToArray());
        texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 16f);
        sprite.name = name;
        return sprite;
    }
}
