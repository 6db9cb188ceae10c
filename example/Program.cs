// The start: does the host's part (BepInEx's loader and the stand-in game) for BrickWalls.dll, prints
// what the plugin registered, smelts in the kiln, then destroys the plugin.
// Usage: dotnet run --project example [config folder]
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

// Set before LoadPlugins, because the plugin's ConfigFile takes its path from this folder when the
// plugin component is created, and Bind writes the .cfg file there.
Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config");
Console.WriteLine($"Config folder: {Path.GetFullPath(Paths.ConfigPath)}");
// This must run before Game.Start, which raises OnVanillaPrefabsAvailable; only handlers the
// plugin has subscribed by then see the vanilla prefabs.
var plugins = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BrickWalls.dll"));
Game.Start();
// Looks the token up in the English texts of each registered localization; when none has it, the
// token comes back unchanged, "$" included.
string English(string token) => LocalizationManager.Instance.TryTranslate(token);

Console.WriteLine("\nItems:");
// The "item_" prefix keeps the vanilla CopperOre and Wood out, so only items added after
// Game.Start are printed.
foreach (GameObject item in ObjectDB.instance.m_items.Where(item => item.name.StartsWith("item_")))
{
    var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
    // The material comes from the renderer under the item's first child; the icon prints blank
    // while the first icon slot is still null.
    Console.WriteLine($"  {item.name} \"{English(shared.m_name)}\" ({English(shared.m_description)}): weight {shared.m_weight}, stack {shared.m_maxStackSize}, " +
        $"teleportable {shared.m_teleportable}, material {item.transform.GetChild(0).GetComponentInChildren<Renderer>().sharedMaterial.name}, icon {shared.m_icons[0]?.name}");
}

Console.WriteLine("\nClay rocks:");
// Game.Start cleared this list, so it holds only the vegetation registered through ZoneManager.
foreach (var vegetation in ZoneManager.Instance.Vegetations)
{
    var config = vegetation.Config;
    GameObject fractured = vegetation.Prefab.GetComponent<Destructible>().m_spawnWhenDestroyed;
    Console.WriteLine($"  {vegetation.Prefab.name}: biome {config.Biome}, altitude {config.MinAltitude} to {config.MaxAltitude}, amount {config.Min} to {config.Max}, " +
        $"texture {vegetation.Prefab.GetComponentInChildren<Renderer>().sharedMaterial.mainTexture?.name}; destroyed, it leaves {fractured.name}, " +
        $"which drops {fractured.GetComponent<MineRock5>().m_dropItems.m_drops[0].m_item.name}");
}

Console.WriteLine("\ncharcoal_kiln conversions:");
// m_from or m_to is null where a name did not resolve to an item (Resolve logs it), so the ?.
// prints that side empty.
foreach (var conversion in Game.Prefabs["charcoal_kiln"].GetComponent<Smelter>().m_conversion)
{
    Console.WriteLine($"  {conversion.m_from?.gameObject.name} -> {conversion.m_to?.gameObject.name}");
}

var pieces = Game.Prefabs["_HammerPieceTable"].GetComponent<PieceTable>().m_pieces;
Console.WriteLine($"\nHammer pieces ({pieces.Count}):");
foreach (GameObject prefab in pieces)
{
    Piece piece = prefab.GetComponent<Piece>();
    Console.WriteLine($"  {prefab.name} \"{English(piece.m_name)}\": category {piece.m_category}, at {piece.m_craftingStation?.gameObject.name}, costs " +
        string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem?.gameObject.name}{(r.m_recover ? " (recovered)" : "")}")));
}

Console.WriteLine("\nMaterials by wear state:");
// Each child of these prefabs is one wear state, and the material of that child's renderer is
// printed for each state.
foreach (string name in new[] { "ClayBrick_clay", "claywhite_arch", "clay_roof_45" })
{
    Transform transform = Game.Prefabs[name].transform;
    Console.WriteLine($"  {name}: " + string.Join("; ", Enumerable.Range(0, transform.childCount).Select(transform.GetChild).Select(state =>
    {
        Material material = state.GetComponentInChildren<Renderer>().sharedMaterial;
        return $"{state.gameObject.name} {material.name} (texture {material.mainTexture?.name}, scale {material.mainTextureScale})";
    })));
}

Console.WriteLine("\nSmelting in a charcoal_kiln:");
GameObject kiln = Object.Instantiate(Game.Prefabs["charcoal_kiln"], new Vector3(10, 0, 5), Quaternion.identity);
foreach ((string ore, int stack) in new[] { ("item_clay", 20), ("item_claywhite", 7), ("CopperOre", 5) })
{
    // Instantiate appends to the scene list, so anything dropped during Spawn comes after the
    // first before entries, and Skip(before) isolates it.
    int before = Object.FindObjectsOfType<ItemDrop>().Length;
    // Smelter.Spawn has an empty body here, so any drop comes from a patch the plugin put on it.
    kiln.GetComponent<Smelter>().Spawn(ore, stack);
    var dropped = Object.FindObjectsOfType<ItemDrop>().Skip(before).ToList();
    Console.WriteLine($"  {ore} x{stack}: " + (dropped.Count == 0 ? "nothing dropped by the plugin" :
        string.Join(", ", dropped.Select(drop => $"{drop.gameObject.name} x{drop.m_itemData.m_stack} at {drop.transform.position}"))));
}

// Destroy runs OnDestroy on each plugin component; the count below shows whether the postfixes on
// Smelter.Spawn were removed, giving 0 when Harmony has no patch info for the method.
plugins.ForEach(plugin => Object.Destroy(plugin.gameObject));
Console.WriteLine($"\nPlugin destroyed; patches left on Smelter.Spawn: {Harmony.GetPatchInfo(typeof(Smelter).GetMethod("Spawn"))?.Postfixes.Count ?? 0}");
