/*
 * Loads the BrickWalls plugin through the BepInEx chainloader and checks what it registers: items,
 * rocks, hammer pieces, kiln conversions and a Harmony postfix on Smelter.Spawn. Each test sends
 * config to its own temporary folder and console output to a buffer, then loads the plugin. Unless
 * the test asks otherwise, it also starts the game so prefabs and managers can be inspected.
 * Dispose destroys the loaded plugin objects, clears the PrefabManager event field and restores
 * the console. Tests run one at a time because they share console redirection, static game state
 * and Harmony patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test loads BrickWalls.dll as the example does, on a fresh game, and unloads it after.</summary>
public class BrickWallsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty config folder
    /// and no written config carries over.
    /// </summary>
    private readonly string configFolder = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter output = new StringWriter();
    /// <summary>
    /// Captured before Load redirects the console, so Dispose can put the real writer back.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    /// <summary>
    /// Starts empty so Dispose has nothing to destroy when a test never reached Load.
    /// </summary>
    private List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();

    /// <summary>
    /// Tests read this file to check the defaults, or write it before Load so the plugin starts
    /// with overridden values.
    /// </summary>
    private string ConfigFile => Path.Combine(configFolder, "org.bepinex.plugins.bid.brickwalls.cfg");

    private void Load(bool startGame = true)
    {
        // Set before the plugin loads, because the plugin binds its config file from this path.
        Paths.ConfigPath = configFolder;
        Console.SetOut(output);
        plugins = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BrickWalls.dll"));
        // Tests of load-time behaviour pass false, so only the plugin's own start-up has run when
        // they assert.
        if (startGame) Game.Start();
    }

    public void Dispose()
    {
        plugins.ForEach(plugin => Object.Destroy(plugin.gameObject));
        // Nulls the static event's backing field through reflection, so handlers subscribed by
        // this test's plugin are gone before the next test loads a new copy.
        typeof(PrefabManager).GetField(nameof(PrefabManager.OnVanillaPrefabsAvailable), AccessTools.all).SetValue(null, null);
        Console.SetOut(console);
    }

    private static GameObject Prefab(string name) => Game.Prefabs[name];
    private static List<GameObject> HammerPieces => Prefab("_HammerPieceTable").GetComponent<PieceTable>().m_pieces;
    private static ItemDrop.ItemData.SharedData Shared(string item) => ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;
    /// <summary>
    /// Formats each requirement as "amount item recover", for example "6 item_clay_brick True", so
    /// a whole cost list can be compared in one assertion.
    /// </summary>
    private static string[] Costs(GameObject piece) => piece.GetComponent<Piece>().m_resources.Select(r => $"{r.m_amount} {r.m_resItem.gameObject.name} {r.m_recover}").ToArray();
    /// <summary>
    /// Returns the shared material of the first renderer under the named child. Brick pieces use
    /// lower-case state names, while arches and roofs use capitalised ones.
    /// </summary>
    private static Material StateMaterial(GameObject piece, string state) => piece.transform.Find(state).GetComponentInChildren<Renderer>().sharedMaterial;
    /// <summary>
    /// Unpatched methods have no patch info, which counts as zero postfixes.
    /// </summary>
    private static int SpawnPostfixes => Harmony.GetPatchInfo(typeof(Smelter).GetMethod("Spawn"))?.Postfixes.Count ?? 0;

    private static List<ItemDrop> Smelt(GameObject kiln, string ore, int stack)
    {
        // Everything past the first `before` results of the later search counts as dropped by this
        // spawn.
        int before = Object.FindObjectsOfType<ItemDrop>().Length;
        kiln.GetComponent<Smelter>().Spawn(ore, stack);
        return Object.FindObjectsOfType<ItemDrop>().Skip(before).ToList();
    }

    [Fact]
    public void LoadLandsAndPatchesSmelterSpawn()
    {
        Load(startGame: false);
        Assert.Contains("BrickWalls has landed", output.ToString());
        // Exactly one postfix is expected before the game starts, showing the patch is applied at
        // plugin load.
        Assert.Equal(1, SpawnPostfixes);
    }

    [Fact]
    public void ConfigFileIsWrittenWithTheDefaults()
    {
        Load(startGame: false);
        string[] lines = File.ReadAllLines(ConfigFile);
        Assert.Contains("[Server config]", lines);
        // Only setting lines contain " = ", so the header and comment lines drop out. The four
        // settings must appear in this order.
        Assert.Equal(new[] { "ClayMinAltitude = -0.5", "ClayMaxAltitude = 1", "ClayMin = 1", "ClayMax = 10" }, lines.Where(line => line.Contains(" = ")));
    }

    [Fact]
    public void RocksAreVegetationWithTheConfigValuesAndDropTheirOwnOre()
    {
        File.WriteAllText(ConfigFile, "[Server config]\nClayMinAltitude = 2\nClayMax = 0.3\n");
        Load();
        var rocks = ZoneManager.Instance.Vegetations;
        Assert.Equal(new[] { "rock_clay", "rock_claywhite" }, rocks.Select(rock => rock.Prefab.name));
        Assert.Equal(new[] { Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, Heightmap.Biome.Plains }, rocks.Select(rock => rock.Config.Biome));
        foreach (var rock in rocks)
        {
            Assert.Equal((2f, 1f, 1f, 0.3f), (rock.Config.MinAltitude, rock.Config.MaxAltitude, rock.Config.Min, rock.Config.Max));
            // For example, "rock_claywhite" becomes "claywhite", which then names the fractured
            // prefab, item, effect and texture checked below.
            string name = rock.Prefab.name.Substring("rock_".Length);
            GameObject fractured = rock.Prefab.GetComponent<Destructible>().m_spawnWhenDestroyed;
            Assert.Same(Prefab("rock_" + name + "_frac"), fractured);
            Assert.Same(ObjectDB.instance.GetItemPrefab("item_" + name), fractured.GetComponent<MineRock5>().m_dropItems.m_drops[0].m_item);
            Assert.Equal("vfx_" + name + "_Destroyed_large", fractured.GetComponent<MineRock5>().m_destroyedEffect.m_effectPrefabs[1].m_prefab.name);
            Assert.Equal(name + "small", fractured.GetComponentInChildren<Renderer>().sharedMaterial.mainTexture.name);
        }
        // The first drop of a vanilla fractured rock must still have a null item, so the drop
        // change reached only the plugin's rocks.
        Assert.Null(Prefab("rock4_coast_frac").GetComponent<MineRock5>().m_dropItems.m_drops[0].m_item);
    }

    [Fact]
    public void OresAreClonedFromCopperOreAndKeptApart()
    {
        Load();
        foreach (string name in new[] { "clay", "claywhite" })
        {
            var shared = Shared("item_" + name);
            // Weight 2, stack size 50 and teleportable; the name and description are tokens
            // resolved by the localization test.
            Assert.Equal(("$item_" + name + "ore", "$item_" + name + "ore_description", 2f, 50, true), (shared.m_name, shared.m_description, shared.m_weight, shared.m_maxStackSize, shared.m_teleportable));
            Assert.Equal("mat_" + name + "_ore", ObjectDB.instance.GetItemPrefab("item_" + name).transform.GetChild(0).GetComponentInChildren<Renderer>().sharedMaterial.name);
            Assert.NotNull(shared.m_icons[0]);
        }
        // Copper ore's name is asserted to still be empty, so the clones' names and models were
        // changed on copies, not on the source prefab.
        Assert.Equal("", Shared("CopperOre").m_name);
        Assert.Equal("CopperOre_model", Prefab("CopperOre").GetComponentInChildren<Renderer>().sharedMaterial.name);
    }

    [Fact]
    public void BricksAreItemsAndTheKilnConvertsOreToThem()
    {
        Load();
        Assert.NotNull(Shared("item_clay_brick").m_icons[0]);
        Assert.NotNull(Shared("item_claywhite_brick").m_icons[0]);
        Assert.Equal(new[] { "item_clay -> item_clay_brick", "item_claywhite -> item_claywhite_brick" },
            Prefab("charcoal_kiln").GetComponent<Smelter>().m_conversion.Select(c => $"{c.m_from.gameObject.name} -> {c.m_to.gameObject.name}"));
    }

    [Fact]
    public void BrickPiecesAreOnTheHammerWithTheirColourPerWearState()
    {
        Load();
        var costs = new Dictionary<string, int> { ["ClayBrickHalf"] = 1, ["ClayBrick"] = 1, ["ClayBrick1x1"] = 3, ["ClayBrick2x1"] = 4, ["ClayBrick4x2"] = 6, ["ClayBrickPillar"] = 5, ["ClayBrickFloor"] = 6, ["ClayBrickStair"] = 8 };
        // 34 is 2 colours × 17 pieces: the 8 brick assets, 1 arch and 8 roof shapes.
        Assert.Equal(34, HammerPieces.Count);
        Assert.All(HammerPieces, piece => Assert.Equal(("bricks", "piece_stonecutter"), (piece.GetComponent<Piece>().m_category, piece.GetComponent<Piece>().m_craftingStation.gameObject.name)));
        foreach (string material in new[] { "clay", "claywhite" })
        {
            foreach (var (asset, cost) in costs)
            {
                GameObject piece = HammerPieces.Single(p => p.name == asset + "_" + material);
                Assert.Equal("$piece_" + asset + "_" + material, piece.GetComponent<Piece>().m_name);
                Assert.Equal(new[] { $"{cost} item_{material}_brick True" }, Costs(piece));
                WearNTear wear = piece.GetComponent<WearNTear>();
                // The named children must be the exact objects WearNTear switches between as the
                // piece takes damage.
                Assert.Equal(new[] { "new", "worn", "broken" }.Select(state => piece.transform.Find(state).gameObject), new[] { wear.m_new, wear.m_worn, wear.m_broken });
                foreach (string state in new[] { "new", "worn", "broken" })
                {
                    Assert.Equal("Color_" + material + "_" + state, StateMaterial(piece, state).name);
                }
                GameObject effect = wear.m_destroyedEffect.m_effectPrefabs[1].m_prefab;
                // Index 1 of the destroyed effect must show ore-coloured debris.
                Assert.Equal("mat_" + material + "_ore", effect.transform.GetChild(0).GetComponentInChildren<Renderer>().sharedMaterial.name);
            }
        }
    }

    [Fact]
    public void ArchesUseTheScaledMaterialsAndHalfTheDepth()
    {
        Load();
        foreach (string material in new[] { "clay", "claywhite" })
        {
            GameObject arch = HammerPieces.Single(p => p.name == material + "_arch");
            Assert.Equal(new[] { $"6 item_{material}_brick True" }, Costs(arch));
            Assert.Equal(0.5f, arch.transform.localScale.z);
            foreach (string state in new[] { "New", "Worn", "Broken" })
            {
                Material scaled = StateMaterial(arch, state);
                Assert.Equal(("Color_" + material + "_" + state.ToLower(), 3f), (scaled.name, scaled.mainTextureScale.x));
            }
            Assert.Equal(1f, StateMaterial(HammerPieces.Single(p => p.name == "ClayBrick_" + material), "new").mainTextureScale.x);
        }
        Assert.Equal(1f, Prefab("stone_arch").transform.localScale.z);
    }

    [Fact]
    public void RoofsShareOneMaterialPerColourAndState()
    {
        Load();
        string[] shapes = { "roof", "roof_45", "roof_icorner", "roof_icorner_45", "roof_ocorner", "roof_ocorner_45", "roof_top", "roof_top_45" };
        foreach (string material in new[] { "clay", "claywhite" })
        {
            var roofs = shapes.Select(shape => HammerPieces.Single(p => p.name == material + "_" + shape)).ToList();
            Assert.All(roofs, roof => Assert.Equal(new[] { $"2 item_{material}_brick True", "2 Wood True" }, Costs(roof)));
            foreach (string state in new[] { "New", "Worn", "Broken" })
            {
                Material shared = StateMaterial(roofs[0], state);
                Assert.Equal("roof_" + material + "_" + state.ToLower(), shared.mainTexture.name);
                // The same material reference across all eight shapes means one material per
                // colour and state is shared, not one per roof.
                Assert.All(roofs, roof => Assert.Same(shared, StateMaterial(roof, state)));
            }
        }
        // The vanilla darkwood roof must keep a null texture, so the roof textures were not put on
        // the material it uses.
        Assert.Null(StateMaterial(Prefab("darkwood_roof"), "New").mainTexture);
    }

    [Fact]
    public void KilnDropsTheMatchingBricksAtItsOutputPointAndOtherOresNothing()
    {
        Load();
        GameObject kiln = Object.Instantiate(Prefab("charcoal_kiln"), new Vector3(3, 1, 2), Quaternion.identity);
        foreach (string name in new[] { "clay", "claywhite" })
        {
            // A stack of 17 ore must produce exactly one drop carrying all 17 bricks.
            ItemDrop brick = Assert.Single(Smelt(kiln, "item_" + name, 17));
            Assert.Equal(("item_" + name + "_brick", 17, "(3, 1, 2)"), (brick.gameObject.name, brick.m_itemData.m_stack, brick.transform.position.ToString()));
        }
        // Copper ore is not among the kiln's conversions, so the postfix drops nothing for it.
        Assert.Empty(Smelt(kiln, "CopperOre", 5));
        // The item prefab's own stack stays 1, so the stack of 17 was set on the spawned drops
        // only.
        Assert.Equal(1, ObjectDB.instance.GetItemPrefab("item_clay_brick").GetComponent<ItemDrop>().m_itemData.m_stack);
    }

    [Fact]
    public void EveryTokenSetHasAnEnglishText()
    {
        Load();
        var tokens = new[] { "item_clay", "item_claywhite" }.SelectMany(item => new[] { Shared(item).m_name, Shared(item).m_description })
            .Concat(HammerPieces.Select(piece => piece.GetComponent<Piece>().m_name)).ToList();
        // 38 is 4 ore tokens (name and description for each colour) plus 34 piece names.
        Assert.Equal(38, tokens.Count);
        // A translated token that still contains "$" means it has no English text.
        Assert.All(tokens, token => Assert.DoesNotContain("$", LocalizationManager.Instance.TryTranslate(token)));
    }

    [Fact]
    public void DestroyingThePluginRemovesTheKilnPatch()
    {
        Load();
        GameObject kiln = Object.Instantiate(Prefab("charcoal_kiln"), new Vector3(), Quaternion.identity);
        // Destroying the plugin must remove its postfix. After that, smelting clay ore drops
        // nothing from the patch.
        plugins.ForEach(plugin => Object.Destroy(plugin.gameObject));
        plugins.Clear();
        Assert.Equal(0, SpawnPostfixes);
        Assert.Empty(Smelt(kiln, "item_clay", 5));
    }

    [Fact]
    public void NoAssetBundleIsReportedAndNothingRegistered()
    {
        // A separate Harmony id lets the finally block remove only this prefix, even if Load
        // throws.
        var harmony = new Harmony("tests.nobundle");
        harmony.Patch(AccessTools.Method(typeof(AssetUtils), nameof(AssetUtils.LoadAssetBundleFromResources)),
            prefix: new HarmonyMethod(typeof(BrickWallsTests), nameof(NoBundle)));
        try
        {
            Load();
        }
        finally
        {
            harmony.UnpatchAll(harmony.Id);
        }
        // With no bundle, the error must be logged and the items, vegetation and pieces must all
        // be left unregistered.
        Assert.Contains("Error loading assetbundle bricks", output.ToString());
        Assert.Null(ObjectDB.instance.GetItemPrefab("item_clay"));
        Assert.Empty(ZoneManager.Instance.Vegetations);
        Assert.Empty(HammerPieces);
    }

    /// <summary>
    /// As a prefix returning false, this skips the real loader and hands back a null bundle, as if
    /// the bundle were missing.
    /// </summary>
    private static bool NoBundle(ref AssetBundle __result)
    {
        __result = null;
        return false;
    }
}
