/*
 * Runs once when BepInEx loads the plugin. It stores the logger and the DLL's folder in static
 * fields and binds the config entries, which are exposed as static fields. It then loads art and
 * sounds from that folder and applies every Harmony patch in the assembly, so the statics are
 * already filled when patched code such as Registration first logs or reads them.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ShulkerMod
{
    [BepInPlugin(Guid, "Totally Normal Mod", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "uch.shulkermod";
        public const string Version = "0.1.19";

        /// <summary>
        /// Static so the patch classes, which have no plugin instance, can log through it once
        /// Awake has set it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static string PluginDir;

        internal static ConfigEntry<float> BlockSize;
        internal static ConfigEntry<float> BulletSpeed;
        internal static ConfigEntry<float> BulletTurnRate;
        internal static ConfigEntry<float> BulletLifetime;
        internal static ConfigEntry<bool> BulletHoming;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> WriteProbe;

        private void Awake()
        {
            Log = Logger;
            // Info.Location is the path of the DLL, so this is the folder that holds it.
            // ShulkerArt.Load and Sounds.Load are given this folder.
            PluginDir = Path.GetDirectoryName(Info.Location);
            BlockSize = Config.Bind("World", "BlockSizeUnits", 1f,
                "World units per grid tile. Only change if probe.txt shows blocks are not 1 unit.");
            BulletSpeed = Config.Bind("Shooting", "BulletSpeed", 4f,
                "Bullet speed (units/s).");
            BulletTurnRate = Config.Bind("Shooting", "BulletTurnRateDegrees", 120f,
                "How fast a homing bullet turns (deg/s).");
            BulletLifetime = Config.Bind("Shooting", "BulletLifetime", 8f,
                "Seconds before a bullet pops by itself.");
            BulletHoming = Config.Bind("Shooting", "BulletHoming", true,
                "Bullets curve toward their target like Minecraft.");
            WriteProbe = Config.Bind("Debug", "WriteProbe", true,
                "Write probe.txt (every block prefab, its placement checkers and size) next to the DLL.");
            SoundVolume = Config.Bind("Sound", "Volume", 0.8f,
                "0..1 volume for files in art\\sounds.");

            ShulkerArt.Load(PluginDir);
            Sounds.Load(PluginDir);
            // Patching comes last so every static above is set before any patched method, such as
            // the PlaceableMetadataList.Awake postfix, can run.
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo("Totally Normal Mod " + Version + " loaded");
        }
    }
}
