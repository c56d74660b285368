namespace BepInEx { }
