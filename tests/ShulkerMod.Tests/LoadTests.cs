/*
 * Checks the plugin's start-up against the shared test host: the config file and its edited
 * values, the loaded art and sounds, the Harmony patches, the probe report, sound playback levels
 * and the fallbacks for unreadable or missing art. These tests read and change process-wide state,
 * such as Plugin settings, ShulkerArt and the host log, so the ones that change a setting or the
 * art restore it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShulkerMod.Tests;

public class LoadTests
{
    [Fact] // J1
    public void Load_BindsSettingsReadingEditedValues_LoadsArtAndSounds_AppliesEveryPatch()
    {
        string log = Host.Log;
        var cfg = File.ReadAllLines(Path.Combine(Host.Root, "config", "uch.shulkermod.cfg"));
        // Assert.Contains on the array of lines compares whole lines, so each setting must sit on
        // its own line, written exactly so, including the spaces around the equals sign.
        foreach (var key in new[] { "BlockSizeUnits = 1", "BulletSpeed = 4", "BulletTurnRateDegrees = 180",
                     "BulletLifetime = 8", "BulletHoming = true", "WriteProbe = true", "Volume = 0.8" })
            Assert.Contains(key, cfg);
        Assert.Equal(180f, Plugin.BulletTurnRate.Value); // edited in the file before the start
        Assert.Contains("Totally Normal Mod 0.1.19 loaded", log);
        Assert.Contains("Art: custom shell", log);
        Assert.Contains("Sounds: open x1, close x1, shoot x1, hit x1, hurt_closed x1, teleport x1 ", log);
        // The names are sorted so the result does not depend on the order in which Harmony reports
        // patched methods; the expected list is written in that sorted order.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
        Assert.Equal(new[] { "AnimalCannon.OnProjectileEnterTrigger", "AnimalCannon.ShootProjectile",
            "BlockGroup.GetItemFilterWeight", "Character.fullUpdate", "HockeyShooter.ShowProjectileTrigger",
            "InventoryPage.displayContent", "PartyBox.ChoosePieces", "Placeable.ToPlaceMode", "Placeable.ToPlayMode",
            "PlaceableMetadataList.Awake", "Projectile.OnTriggerEnter2D", "TabletBlockList.Initialize" }, patched);
    }

    [Fact] // J3
    public void Probe_ListsEveryPrefabWithChecksGuidesAndCollider_NoneWhenSwitchedOff()
    {
        var probe = Path.Combine(Host.PluginDir, "probe.txt");
        var list = Host.NewRound();
        var text = File.ReadAllText(probe);
        // Every prefab except the Shulker must have its own entry in the form "] name | Placeable
        // name=name".
        foreach (var go in list.allBlockPrefabs.Where(g => g.name != "Shulker"))
            Assert.Contains("] " + go.name + " | Placeable name=" + go.name, text);
        Assert.Contains("check 'GroundSensor' req=True", text);
        Assert.Contains("guide '", text);
        Assert.Contains("collider BoxCollider2D size=(1.00, 1.00, 0.00)", text);

        // The report is deleted first, so a file found afterwards could only have come from the
        // second round, which runs with WriteProbe off.
        File.Delete(probe);
        Plugin.WriteProbe.Value = false;
        try { Host.NewRound(); }
        finally { Plugin.WriteProbe.Value = true; }
        Assert.False(File.Exists(probe));
    }

    [Fact] // J14
    public void Sounds_PlayThroughWaveOutAtGainTimesVolume_PopFallsBackToHit_Non16BitSkipped()
    {
        // Clears Host.SoundOut so the samples read back below can only come from the plays in this
        // test.
        foreach (var f in Directory.GetFiles(Host.SoundOut)) File.Delete(f);
        Sounds.Play("shoot");
        // Each expected sample is the shoot sample times Volume 0.8 times gain 0.7, a factor of
        // 0.56, and the short cast cuts it toward zero: 100 becomes 56.
        Assert.Equal(Host.ShootSamples.Select(s => (short)(s * (0.8f * 0.7f))), Host.Played(Host.ShootSamples.Length));
        Sounds.Play("pop");
        // With Volume 0.8 and pop's gain 0.5, hit's samples are scaled by 0.4.
        Assert.Equal(new short[] { 200, 200 }, Host.Played(2)); // hit's samples at pop's gain 0.5
        Assert.Contains("Not a 16-bit PCM WAV: " + Path.Combine(Host.PluginDir, "art", "sounds", "hurt.wav"), Host.Log);
    }

    [Fact] // J15
    public void Art_CustomShellSetsUnitsAndInset_UnreadableFileKeepsPlaceholder_NoFolderDrawsPlaceholders()
    {
        var log = Host.Log;
        Assert.Equal(0.125f, ShulkerArt.BaseInset);
        Assert.Equal(32f, ShulkerArt.ShellBase.pixelsPerUnit);
        Assert.Equal(64, ShulkerArt.ShellLid.texture.width); // shell_lid.png, padded by 16 pixels
        Assert.NotNull(ShulkerArt.Pupils);
        Assert.Equal(8, ShulkerArt.Bullet.texture.width); // bullet_1.png
        Assert.Equal(4, ShulkerArt.TrailFrames.Single().texture.width); // trail_2.png
        Assert.Contains("Could not read " + Path.Combine(Host.PluginDir, "art", "head.png"), log);
        Assert.Equal(16, ShulkerArt.Head.texture.width); // the placeholder stays

        var empty = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The empty folder holds no art, so every sprite is expected to fall back to its
            // placeholder and Pupils to be null.
            Assert.Contains("Art: placeholder shell", Host.LogOf(() => ShulkerArt.Load(empty)));
            Assert.Equal(0f, ShulkerArt.BaseInset);
            Assert.Equal(16f, ShulkerArt.ShellBase.pixelsPerUnit);
            Assert.Null(ShulkerArt.Pupils);
        }
        finally { ShulkerArt.Load(Host.PluginDir); }
    }
}
