// Plain stand-in for the game's own content (Assembly-CSharp): factories for the play-mode
// objects (teleporters, cannon, fields, black hole, hockey shooter, crumbling block) that the
// start, the tests and any host build scenes from.
using UnityEngine;

public static partial class Stock
{
    static GameObject PlayObject(string name, Vector3 position, Vector2 size, bool trigger)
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
        var pair = new[] { PlayObject("Teleporter", a, Vector2.one, true).AddComponent<Teleporter>(),
                           PlayObject("Teleporter", b, Vector2.one, true).AddComponent<Teleporter>() };
        pair[0].partner = pair[1];
        pair[1].partner = pair[0];
        return pair;
    }

    /// <summary>A 1x1 trigger cannon turned zRot degrees; it fires along its up.</summary>
    public static AnimalCannon CreateCannon(Vector3 position, float zRot)
    {
        var go = PlayObject("AnimalCannon", position, Vector2.one, true);
        go.transform.rotation = Quaternion.Euler(0f, 0f, zRot);
        return go.AddComponent<AnimalCannon>();
    }

    /// <summary>A trigger of that size carrying T (WindArea, BlowerPusher, AttractorRepulsor,
    /// BombKillzone, ...).</summary>
    public static GameObject CreateField<T>(Vector3 position, Vector2 size) where T : MonoBehaviour
    {
        var go = PlayObject(typeof(T).Name, position, size, true);
        go.AddComponent<T>();
        return go;
    }

    public static Blackhole CreateBlackhole(Vector3 position) =>
        new GameObject("Blackhole") { transform = { position = position } }.AddComponent<Blackhole>();

    public static HockeyShooter CreateHockeyShooter(Vector3 position) =>
        new GameObject("HockeyShooter") { transform = { position = position } }.AddComponent<HockeyShooter>();

    /// <summary>A solid 1x1 block tagged Block that can crumble.</summary>
    public static CrumblingBlock CreateCrumblingBlock(Vector3 position)
    {
        var go = PlayObject("CrumblingBlock", position, Vector2.one, false);
        go.AddComponent<CollisionTag>().bitMask = TagComparer.Tag.Block;
        return go.AddComponent<CrumblingBlock>();
    }
}
