using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using HarmonyLib;
using StbImageWriteSharp;
using UnityEngine;

namespace ShulkerMod.Tests;

// Does the host's part once per process, as the game with BepInEx does: a BepInEx folder whose
// plugins/ShulkerMod holds the plug-in with test-made art, sounds and one edited setting, loaded
// by the loader. Each test then starts a fresh round on a cleared scene.
static class Host
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "shulkermod-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string PluginDir = Path.Combine(Root, "plugins", "ShulkerMod");
    public static readonly string SoundOut = Path.Combine(Root, "played");
    public static readonly short[] ShootSamples = { 1000, -2000, 30000, -30000, 7 };

    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    static Host()
    {
        var art = Path.Combine(PluginDir, "art");
        Directory.CreateDirectory(Path.Combine(art, "sounds"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Directory.CreateDirectory(SoundOut);
        foreach (var dll in new[] { "ShulkerMod.dll", "UchShulker.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(PluginDir, dll));
        // shell_base: 32 px wide, its middle column clear for 4 rows from the bottom.
        Png(Path.Combine(art, "shell_base.png"), 32, 32, (x, y) => y >= 4 || x != 16);
        Png(Path.Combine(art, "shell_lid.png"), 32, 32, (x, y) => y >= 16);
        Png(Path.Combine(art, "pupils.png"), 16, 16, (x, y) => y == 10);
        Png(Path.Combine(art, "bullet_1.png"), 8, 8, (x, y) => true);
        Png(Path.Combine(art, "trail_2.png"), 4, 4, (x, y) => true);
        File.WriteAllBytes(Path.Combine(art, "head.png"), new byte[] { 1, 2, 3, 4 });
        Wav(Path.Combine(art, "sounds", "shoot.wav"), 16, ShootSamples);
        Wav(Path.Combine(art, "sounds", "open.wav"), 16, new short[4]);
        Wav(Path.Combine(art, "sounds", "close.wav"), 16, new short[6]);
        Wav(Path.Combine(art, "sounds", "teleport1.wav"), 16, new short[7]);
        Wav(Path.Combine(art, "sounds", "hit.wav"), 16, new short[] { 500, 500 });
        Wav(Path.Combine(art, "sounds", "hurt.wav"), 8, new short[] { 500, 500 });
        Wav(Path.Combine(art, "sounds", "hurt_closed.wav"), 16, new short[] { 100, 100, 100 });
        File.WriteAllText(Path.Combine(Root, "config", Plugin.Guid + ".cfg"), "[Shooting]\nBulletTurnRateDegrees = 180\n");
        setenv("WINMM_OUT", SoundOut, 1);
        Chainloader.Start(Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    }

    public static string Log => File.ReadAllText(Path.Combine(Root, "LogOutput.log"));

    /// <summary>Log lines written while the action runs.</summary>
    public static string LogOf(Action action)
    {
        int before = Log.Length;
        action();
        return Log.Substring(before);
    }

    /// <summary>Clears the scene and builds the stock block list as at a new launch (the plug-in
    /// registers once per launch).</summary>
    public static PlaceableMetadataList NewRound(params string[] leaveOut)
    {
        Levitation.Clear();
        foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
            if (t && t.parent == null && !t.GetComponent<BaseUnityPlugin>() && !t.GetComponent<Sounds>())
                UnityEngine.Object.DestroyImmediate(t.gameObject);
        AccessTools.StaticFieldRefAccess<bool>(typeof(Registration), "done") = false;
        return Stock.CreateBlockList(leaveOut);
    }

    /// <summary>A floor of blocks from x = -3 to 14 at y = 0, a Shulker on the one at x = 0 and a
    /// player standing at x = playerX, all in play mode.</summary>
    public static (ShulkerBrain brain, Character player) Arena(float playerX = 4f)
    {
        NewRound();
        for (int x = -3; x <= 14; x++) Stock.Place("Block", new Vector3(x, 0));
        var brain = Stock.Place("Shulker", new Vector3(0, 1)).GetComponent<ShulkerBrain>();
        var player = Stock.CreatePlayer(new Vector3(playerX, 0.95f), 1);
        SetMode(true);
        return (brain, player);
    }

    public static void SetMode(bool play)
    {
        foreach (var p in UnityEngine.Object.FindObjectsOfType<Placeable>())
            if (play) p.ToPlayMode(); else p.ToPlaceMode();
    }

    public static ShulkerBullet[] Bullets => UnityEngine.Object.FindObjectsOfType<ShulkerBullet>();

    /// <summary>Runs frames until the condition holds; false when the time runs out.</summary>
    public static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0; t < seconds; t += 0.02f)
        {
            if (done()) return true;
            Engine.Step(0.02f);
        }
        return done();
    }

    /// <summary>The samples of the next sound written by the winmm stand-in with that many samples
    /// (null when none comes within 2 s).</summary>
    public static short[] Played(int samples)
    {
        for (int i = 0; i < 100; i++, Thread.Sleep(20))
            foreach (var f in Directory.GetFiles(Host.SoundOut).OrderBy(f => f))
            {
                var bytes = File.ReadAllBytes(f);
                if (bytes.Length != 44 + samples * 2) continue;
                File.Delete(f);
                return Enumerable.Range(0, samples).Select(k => BitConverter.ToInt16(bytes, 44 + 2 * k)).ToArray();
            }
        return null;
    }

    static void Png(string path, int w, int h, Func<int, int, bool> opaque)
    {
        var rgba = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                rgba[((h - 1 - y) * w + x) * 4 + 3] = (byte)(opaque(x, y) ? 255 : 0);
        using var file = File.Create(path);
        new ImageWriter().WritePng(rgba, w, h, ColorComponents.RedGreenBlueAlpha, file);
    }

    public static void Wav(string path, int bits, short[] samples)
    {
        using var w = new BinaryWriter(File.Create(path));
        int bytes = samples.Length * bits / 8;
        w.Write("RIFF".ToCharArray()); w.Write(36 + bytes); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(22050 * bits / 8);
        w.Write((short)(bits / 8)); w.Write((short)bits);
        w.Write("data".ToCharArray()); w.Write(bytes);
        foreach (var s in samples) if (bits == 16) w.Write(s); else w.Write((byte)(s >> 8));
    }
}
