// The start (stand-in for launching the game with BepInEx 5): lays out
// <output folder>/BepInEx, whose plugins/ShulkerMod gets fresh plug-in files on each start while
// config/uch.shulkermod.cfg is kept; loads the plug-in through the BepInEx stand-in; then plays one
// round with the game stand-in's stock blocks. Argument: an optional art folder for plugins/ShulkerMod/art.
using BepInEx;
using UnityEngine;

var root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
var pluginDir = Path.Combine(root, "plugins", "ShulkerMod");
if (Directory.Exists(pluginDir)) Directory.Delete(pluginDir, true);
Directory.CreateDirectory(pluginDir);
foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "plugin")))
    File.Copy(file, Path.Combine(pluginDir, Path.GetFileName(file)));
if (args.Length > 0) CopyTree(args[0], Path.Combine(pluginDir, "art"));
Console.WriteLine("[Host] BepInEx folder: " + root);
Chainloader.Start(root);

Stock.CreateBlockList();
var placed = new List<GameObject>
{
    Stock.Place("Block", new Vector3(0, 0, 0)),
    Stock.Place("Shulker", new Vector3(0, 1, 0)),
};
for (int x = 1; x <= 5; x++) placed.Add(Stock.Place("Block", new Vector3(x, 0, 0)));
var player = Stock.CreatePlayer(new Vector3(4, 1, 0), 1);
Console.WriteLine("[Host] Round: Shulker at (0,1), player 4 tiles away at (4,1); play mode");
foreach (var go in placed) go.GetComponent<Placeable>().ToPlayMode();

var log = Path.Combine(root, "LogOutput.log");
float waited = 0;
while (waited < 15 && !File.ReadAllText(log).Contains("Levitating player")) { Engine.Run(0.25f); waited += 0.25f; }
Console.WriteLine($"[Host] {waited:0.00} s of play; firing a crossbow arrow at the Shulker");
Stock.FireArrow(new Vector3(2.5f, 1, 0), new Vector2(-15, 0));
Engine.Run(3);

Console.WriteLine("[Host] Place mode; quitting");
foreach (var go in placed) if (go) go.GetComponent<Placeable>().ToPlaceMode();
Engine.Step(1 / 60f);
Engine.Quit();
Console.WriteLine("[Host] Config: " + Path.Combine(Paths.ConfigPath, "uch.shulkermod.cfg"));
Console.WriteLine("[Host] Log: " + log);

static void CopyTree(string from, string to)
{
    Directory.CreateDirectory(to);
    foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
    foreach (var dir in Directory.GetDirectories(from)) CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
}
