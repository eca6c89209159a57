// Plays the part of the mod loader and the game, which can't be had here: it loads every mod in
// BepInEx/plugins, creates each plug-in and sends it Awake, then has PlantEasily, when it is
// loaded, build its grid and set its references once for each plant name on the command line.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;

Assembly[] mods = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"), "*.dll")
    .Select(Assembly.LoadFrom).ToArray();
foreach (Type type in mods.SelectMany(m => m.GetTypes()).Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
{
    object plugin = Activator.CreateInstance(type);
    type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
}

Type grid = AccessTools.TypeByName("Advize_PlantEasily.GhostGrid");
Type state = AccessTools.TypeByName("Advize_PlantEasily.PlacementState");
if (grid == null) return;
foreach (string name in args)
{
    AccessTools.Method(grid, "BuildGrid").Invoke(null, null);
    AccessTools.Method(state, "SetReferences").Invoke(null, new object[] { name });
    Console.WriteLine($"{name}: _gridVersion {AccessTools.Field(grid, "_gridVersion").GetValue(null)}, " +
                      $"LastSelectedPlantName {AccessTools.Field(state, "LastSelectedPlantName").GetValue(null) ?? "null"}");
}
