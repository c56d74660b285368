/*
 * Checks how the Shulker enters the game's menus and data. This covers its registration as a
 * cloned block with a brain, foot sensor, arrow, pickable and fixed network ids, and the cases
 * where registration is skipped. It also covers its place in the inventory book, the probability
 * tablet list and the party box draw, and the box preview animation. Each test starts with
 * Host.NewRound and reads private game fields through Harmony's AccessTools where needed.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ShulkerMod.Tests;

public class MenuTests
{
    /// <summary>
    /// Returns the MD5 of the UTF-8 bytes as 32 lowercase hex digits, two per byte, which is the
    /// form the asset ids are compared in below.
    /// </summary>
    static string Md5(string key) => string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(key)).Select(b => b.ToString("x2")));

    [Fact] // J2
    public void Register_AppendsShulkerCloneOfBlock_WithBrainSensorArrowPickableAndStableIds()
    {
        PlaceableMetadataList list = null;
        var log = Host.LogOf(() => list = Host.NewRound());
        // The Shulker is expected as the last prefab, so its index n equals its serialize index;
        // with 40 stock prefabs, n would be 40.
        int n = list.allBlockPrefabs.Length - 1;
        var shulker = list.allBlockPrefabs[n];
        var placeable = shulker.GetComponent<Placeable>();
        Assert.Equal("Shulker", placeable.Name);
        Assert.Contains($"Registered 'Shulker' at index {n} (cloned from 'Block')", log);
        Assert.Equal(n, shulker.GetComponent<PlaceableMetadata>().blockSerializeIndex);
        Assert.Equal(new[] { "Head", "ShellBase", "ShellLid", "Pupils" }, placeable.ArtSprites.Select(r => r.name));
        Assert.NotNull(shulker.GetComponent<ShulkerBrain>());
        Assert.Contains("Foot sensor copied from 'Ice/GroundSensor'", log);
        var sensor = shulker.transform.Find("ShulkerFootSensor").GetComponent<CheckColliding>();
        Assert.True(sensor.Required && sensor.GetComponent<Collider2D>().isTrigger);
        // The foot sensor must sit three quarters of a tile below the centre, compared to three
        // decimal places.
        Assert.Equal(-0.75f, sensor.transform.localPosition.y, 3);
        Assert.Contains(sensor, placeable.AllColliderControls);
        // PlacementCollidersNew is private, so it is read through a field reference; the sensor
        // must be in this list as well as in AllColliderControls.
        Assert.Contains(sensor, AccessTools.FieldRefAccess<Placeable, List<CheckColliding>>("PlacementCollidersNew")(placeable));
        var arrow = shulker.transform.Find("ShulkerFootArrow").GetComponent<SpriteRenderer>();
        Assert.Contains(arrow, placeable.PlacementGuides);
        Assert.True(arrow.transform.localPosition.y < -0.5f);
        var pick = placeable.PickableBlock;
        // Comparing one tuple checks both the pickable's prefab and its index in a single
        // assertion.
        Assert.Equal((placeable, n), (pick.placeablePrefab, pick.blockSerializeIndex));
        Assert.NotNull(pick.GetComponent<ShulkerBoxPreview>());
        // m_AssetId is private. Both ids are MD5s of fixed keys, so every run and every machine
        // computes the same value.
        var assetId = AccessTools.FieldRefAccess<NetworkIdentity, NetworkHash128>("m_AssetId");
        Assert.Equal(Md5("uch.shulkermod/placeable"), assetId(shulker.GetComponent<NetworkIdentity>()).ToString());
        Assert.Equal(Md5("uch.shulkermod/pickable"), assetId(pick.GetComponent<NetworkIdentity>()).ToString());
        Assert.Same(shulker, list.GetPrefab("Shulker"));
    }

    [Fact]
    public void Register_WithoutCrossbowOrStockSensor_AddsNothing()
    {
        PlaceableMetadataList list = null;
        // The log must explain why nothing was added, and the Shulker must be absent from the list
        // in both rounds.
        var log = Host.LogOf(() => list = Host.NewRound("Crossbow"));
        Assert.Contains("Crossbow projectile physics layer unavailable", log);
        Assert.DoesNotContain(list.allBlockPrefabs, g => g.name == "Shulker");
        log = Host.LogOf(() => list = Host.NewRound("Wall Hook", "Ice"));
        Assert.Contains("Shulker NOT registered", log);
        Assert.DoesNotContain(list.allBlockPrefabs, g => g.name == "Shulker");
    }

    /// <summary>
    /// Passing true includes inactive children, so pickables on pages that are not shown are
    /// counted too.
    /// </summary>
    static PickableBlock[] Picks(InventoryPage page, string name) =>
        page.GetComponentsInChildren<PickableBlock>(true).Where(p => p.placeablePrefab.Name == name).ToArray();

    [Fact] // J4
    public void InventoryBook_PutsOneShulkerBesideCrossbowOnBlockPages_Only()
    {
        Host.NewRound();
        var page = Scene.CreateInventoryPage(InventoryPage.PageType.Blocks);
        var crossbow = Picks(page, "Crossbow").Single();
        float origin = crossbow.transform.localPosition.x;
        // displayContent is called twice to check that a second call still leaves exactly one
        // Shulker pickable (Single throws on two).
        page.displayContent(true);
        page.displayContent(true);
        var shulker = Picks(page, "Shulker").Single();
        Assert.True(shulker.gameObject.activeInHierarchy);
        Assert.True(shulker.transform.localPosition.x > origin);
        // The two pickables must sit symmetrically around the crossbow's old spot: with origin 2,
        // Shulker at 2.3 and crossbow at 1.7 average back to 2.
        Assert.Equal(origin, (shulker.transform.localPosition.x + crossbow.transform.localPosition.x) / 2, 4);
        Assert.Equal(0.47f, shulker.transform.localScale.x, 4);
        Assert.Equal(0.47f, crossbow.transform.localScale.x, 4);
        // Expected Shulker counts per page type: Levels 0, Extras 1, Credits 0.
        foreach (var (type, count) in new[] { (InventoryPage.PageType.Levels, 0), (InventoryPage.PageType.Extras, 1), (InventoryPage.PageType.Credits, 0) })
        {
            var other = Scene.CreateInventoryPage(type);
            other.displayContent(true);
            Assert.Equal(count, Picks(other, "Shulker").Length);
        }
    }

    [Fact] // J5
    public void ProbabilityMenu_AddsShulkerTabletRightAfterCrossbow_Once()
    {
        var list = Host.NewRound();
        var menu = Scene.CreateTabletList();
        // Initialize runs twice to check that the copy is added only once.
        menu.Initialize();
        menu.Initialize();
        var names = menu.tabletBlocks.Select(t => t.pickableBlockPrefab.placeablePrefab.Name).ToList();
        int at = names.IndexOf("Shulker");
        Assert.Equal(1, names.Count(x => x == "Shulker"));
        Assert.Equal(names.IndexOf("Crossbow") + 1, at);
        Assert.Same(menu.tabletBlocks[at], menu.tabletBlocksByIndex[list.allBlockPrefabs.Length - 1]);
        // Crossbow's overlays live outside its tablet; the copy's go where they live.
        Assert.Same(menu.tabletBlocks[at - 1].overlays.parent, menu.tabletBlocks[at].overlays.parent);
        // The two overlays must share the same parent but be separate objects.
        Assert.NotSame(menu.tabletBlocks[at - 1].overlays, menu.tabletBlocks[at].overlays);
    }

    [Fact] // J6
    public void PartyBox_RebuildsListsBeforeEachDraw_WeighsShulkerFiveThirds_LogsTheDraw()
    {
        var list = Host.NewRound();
        // Shulker weighs 5 and a plain Block weighs 3, the five-thirds ratio the test name refers
        // to.
        Assert.Equal(5, BlockGroup.GetItemFilterWeight(list.allBlockPrefabs.Last().GetComponent<Placeable>()));
        Assert.Equal(3, BlockGroup.GetItemFilterWeight(list.GetPrefab("Block").GetComponent<Placeable>()));
        var box = new GameObject("PartyBox").AddComponent<PartyBox>();
        Assert.Contains("Party box: Shulker draw weight 5, selected ", Host.LogOf(box.ChoosePieces));
        // A block list changed after the first draw is drawn from at the next one.
        var shulker = list.GetPrefab("Shulker");
        // Retagging the Shulker as a bomb and making it the only prefab means the second draw can
        // pick only it. So the log must report 5 of 5, and the private bomb-and-coin list must
        // hold it.
        shulker.GetComponent<Placeable>().placeableTag = "Bomb";
        list.allBlockPrefabs = new[] { shulker };
        Assert.Contains("selected 5 of 5 pieces.", Host.LogOf(box.ChoosePieces));
        Assert.Contains(shulker.GetComponent<Placeable>(), AccessTools.FieldRefAccess<PartyBox, List<Placeable>>("filteredBombsAndCoins")(box));
    }

    [Fact] // J7
    public void BoxPreview_RisesWhileHovered_ShutsBy4_1s_RestsClosedOtherwise()
    {
        var list = Host.NewRound();
        var pick = Object.Instantiate(list.GetPrefab("Shulker").GetComponent<Placeable>().PickableBlock);
        // The copy is marked as in the party box before any hovering starts.
        pick.NetworkInPartybox = true;
        var lid = pick.GetComponentsInChildren<Transform>(true).Single(t => t.name == "PreviewLid");
        var head = pick.GetComponentsInChildren<Transform>(true).Single(t => t.name == "PreviewHead");
        // A second without a cursor must leave the lid exactly closed.
        Engine.Run(1f);
        Assert.Equal(0f, lid.localPosition.y);
        pick.IHoveredCursors.Add(new GameObject("Cursor"));
        Engine.Run(0.3f);
        Assert.True(lid.localPosition.y > 0.05f);
        pick.IHoveredCursors.Clear();
        // After hovering ends, the lid must be closed again within 0.1 seconds.
        Engine.Run(0.1f);
        Assert.Equal(0f, lid.localPosition.y);
        pick.IHoveredCursors.Add(new GameObject("Cursor"));
        Engine.Run(0.55f);
        Assert.Equal(0.36f, lid.localPosition.y, 3);
        Assert.Equal(0.22f, head.localPosition.y, 3);
        // The cursor is still hovering: 0.55 plus 3.6 makes 4.15 seconds, past the 4.1 seconds by
        // which the shell must have shut again.
        Engine.Run(3.6f);
        Assert.Equal(0f, lid.localPosition.y, 3);
        Assert.Equal(0f, head.localPosition.y, 3);
    }
}
