/*
 * Adds clay and white-clay building content once the game's vanilla prefabs exist. It creates two
 * ore items, minable rocks that drop them and spawn as vegetation in chosen biomes, brick items
 * the charcoal kiln makes from the ore, and hammer pieces (brick shapes, arches and roofs) that
 * cost those bricks. Awake binds four admin-only config entries, hooks AddClonedItems to
 * PrefabManager.OnVanillaPrefabsAvailable and applies the Harmony patches. AddClonedItems loads
 * the embedded asset bundle and fills the Materials dictionary through LoadMaterials first,
 * because every builder then looks materials up by composed key. It clears the dictionary, unloads
 * the bundle and, after a run with no exception, unsubscribes itself.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using BepInEx.Configuration;

namespace BrickWalls
{
    /// <summary>
    /// Jotunn's network compatibility check requires clients to have this plugin, and compares
    /// versions down to the minor part.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    internal class BrickWalls : BaseUnityPlugin
    {
        public const string PluginGUID = "org.bepinex.plugins.bid.brickwalls";
        public const string PluginName = "BrickWalls";
        public const string PluginVersion = "0.3.2";
        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

        /// <summary>
        /// These four values are read only in AddMine, when each mine's VegetationConfig is built.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> ClayMinAltitudeConfig;
        public static BepInEx.Configuration.ConfigEntry<float> ClayMaxAltitudeConfig;
        public static BepInEx.Configuration.ConfigEntry<float> ClayMinConfig;
        public static BepInEx.Configuration.ConfigEntry<float> ClayMaxConfig;

        /// <summary>
        /// Set in Awake and passed as the hammer category for every piece built here.
        /// </summary>
        private static string CategoryName;

        /// <summary>
        /// OnDestroy calls UnpatchSelf on this instance. That removes patches registered under
        /// PluginGUID, which is the same ID Awake patches with.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);
        /// <summary>
        /// Keys are bundle asset names, asset name plus tiling factor (such as "Color_clay_new3"),
        /// or "roof_mat_&lt;material&gt;_&lt;state&gt;" entries that AddRoofClone adds lazily.
        /// Dictionary.Add throws on a duplicate key, so each name/scale pair may be loaded only
        /// once per fill.
        /// </summary>
        private Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        private void Awake()
        {
            Jotunn.Logger.LogInfo($"BrickWalls has landed");
            
            CategoryName = "bricks";
            // Cloning needs vanilla prefabs such as CopperOre and stone_arch, so the build waits
            // for this event instead of running in Awake.
            PrefabManager.OnVanillaPrefabsAvailable += AddClonedItems;
            // The config entries must be bound before AddClonedItems reads them in AddMine.
            CreateConfigValues();
            // PatchAll applies every HarmonyPatch class in this assembly, including the
            // Smelter.Spawn postfix.
            new Harmony(PluginGUID).PatchAll();
        }

        private void CreateConfigValues()
        {
            // Any setting change is written to the config file straight away.
            Config.SaveOnConfigSet = true;

            // Each entry is flagged IsAdminOnly for Jotunn's configuration synchronization.
            ClayMinAltitudeConfig = Config.Bind("Server config", "ClayMinAltitude", -0.5f,
                         new ConfigDescription("Min altitude clay will spawn",
                                     null,
                                     new ConfigurationManagerAttributes { IsAdminOnly = true }));

            ClayMaxAltitudeConfig = Config.Bind("Server config", "ClayMaxAltitude", 1f,
                         new ConfigDescription("Max altitude clay will spawn",
                                     null,
                                     new ConfigurationManagerAttributes { IsAdminOnly = true }));

            ClayMinConfig = Config.Bind("Server config", "ClayMin", 1f,
                         new ConfigDescription("Min amount per zone",
                                     null,
                                     new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Passed unchanged to VegetationConfig.Max. Values below 1 act as a placement chance,
            // and values of 1 or more act as a per-zone count.
            ClayMaxConfig = Config.Bind("Server config", "ClayMax", 10f,
                         new ConfigDescription("values 0-1: chance to place clay; value 1+: max amount per zone",
                                     null,
                                     new ConfigurationManagerAttributes { IsAdminOnly = true }));

            SynchronizationManager.OnConfigurationSynchronized += (obj, attr) =>
            {
            };
        }

        private void OnDestroy()
        {
            harmony.UnpatchSelf();
        }

        /// <summary>
        /// Looks up the "new", "worn" and "broken" children by those lowercase names. It points
        /// WearNTear's m_new, m_worn and m_broken at them so the piece shows the right mesh as it
        /// takes damage. Then it gives every MeshRenderer under each child the matching material.
        /// The prefab must have a WearNTear and all three children; if one is missing, Find returns
        /// null and the method throws.
        /// </summary>
        private void ChangeMaterial(GameObject obj, Material matNew, Material matWorn, Material matBroken)
        {
            WearNTear wearNTear = obj.GetComponent<WearNTear>();
            Transform meshparent = obj.transform.Find("new");
            wearNTear.m_new = meshparent.gameObject;
            foreach (MeshRenderer meshrenderer in meshparent.GetComponentsInChildren<MeshRenderer>())
            {
                meshrenderer.material = matNew;
            }
            meshparent = obj.transform.Find("worn");
            wearNTear.m_worn = meshparent.gameObject;
            foreach (MeshRenderer meshrenderer in meshparent.GetComponentsInChildren<MeshRenderer>())
            {
                meshrenderer.material = matWorn;
            }
            meshparent = obj.transform.Find("broken");
            wearNTear.m_broken = meshparent.gameObject;
            foreach (MeshRenderer meshrenderer in meshparent.GetComponentsInChildren<MeshRenderer>())
            {
                meshrenderer.material = matBroken;
            }
        }

        /// <summary>
        /// With scale 1, the bundle material is stored under its own name. Any other scale stores a
        /// copy with its main texture tiled scale times on both axes, keyed by name plus the
        /// number. For example, ("Color_clay_new", 3) stores a copy with tiling (3,3) under
        /// "Color_clay_new3" and leaves the original untouched.
        /// </summary>
        private void LoadMaterial(AssetBundle brickWallsAssetBundle, string name, int scale = 1)
        {
            Material sourceMat = brickWallsAssetBundle.LoadAsset<Material>(name);
            if (scale != 1)
            {
                Vector2 textureScale = new Vector2(scale, scale);
                Material scaleMat = new Material(sourceMat);
                scaleMat.SetTextureScale("_MainTex", textureScale);
                Materials.Add(name + scale.ToString(), scaleMat);
            }
            else
            {
                Materials.Add(name, sourceMat);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the key was never loaded or the dictionary has been
        /// cleared.
        /// </summary>
        private Material GetMaterial(string name)
        {
            return Materials[name];
        }

        /// <summary>
        /// Loads the ore materials, the wall colour materials (plain, and tiled three times for
        /// arches) and the roof textures for both clays. Each name must exist in the bundle.
        /// Unity's LoadAsset returns null for a missing asset, and the scaled path then fails when
        /// it copies null.
        /// </summary>
        private void LoadMaterials(AssetBundle brickWallsAssetBundle)
        {
            LoadMaterial(brickWallsAssetBundle, "mat_clay_ore");
            LoadMaterial(brickWallsAssetBundle, "mat_claywhite_ore");

            LoadMaterial(brickWallsAssetBundle, "Color_clay_new");
            LoadMaterial(brickWallsAssetBundle, "Color_clay_worn");
            LoadMaterial(brickWallsAssetBundle, "Color_clay_broken");
            LoadMaterial(brickWallsAssetBundle, "Color_claywhite_new");
            LoadMaterial(brickWallsAssetBundle, "Color_claywhite_worn");
            LoadMaterial(brickWallsAssetBundle, "Color_claywhite_broken");

            LoadMaterial(brickWallsAssetBundle, "Color_clay_new", 3);
            LoadMaterial(brickWallsAssetBundle, "Color_clay_worn", 3);
            LoadMaterial(brickWallsAssetBundle, "Color_clay_broken", 3);
            LoadMaterial(brickWallsAssetBundle, "Color_claywhite_new", 3);
            LoadMaterial(brickWallsAssetBundle, "Color_claywhite_worn", 3);
            LoadMaterial(brickWallsAssetBundle, "Color_claywhite_broken", 3);

            LoadMaterial(brickWallsAssetBundle, "roof_clay_new");
            LoadMaterial(brickWallsAssetBundle, "roof_claywhite_new");
            LoadMaterial(brickWallsAssetBundle, "roof_clay_worn");
            LoadMaterial(brickWallsAssetBundle, "roof_claywhite_worn");
            LoadMaterial(brickWallsAssetBundle, "roof_clay_broken");
            LoadMaterial(brickWallsAssetBundle, "roof_claywhite_broken");
        }

        // clone copper ore
        private GameObject AddOre(string name)
        {
            // "item_clay" and "item_claywhite" are the names that the kiln conversion's FromItem
            // and the Smelter.Spawn postfix compare against.
            string itemname = "item_" + name;
            GameObject oregameObject = PrefabManager.Instance.CreateClonedPrefab("ClayOre" + name, "CopperOre");
            oregameObject.name = itemname;
            var ItemData = oregameObject.GetComponent<ItemDrop>().m_itemData;
            // Localization tokens, for example "$item_clayore" and "$item_clayore_description".
            ItemData.m_shared.m_name = "$item_" + name + "ore";
            ItemData.m_shared.m_description = "$item_" + name + "ore_description";
            ItemData.m_shared.m_weight = 2.0f;
            ItemData.m_shared.m_maxStackSize = 50;
            ItemData.m_shared.m_teleportable = true;
            // The ore mesh is assumed to sit under the prefab's first child. Its renderer gets
            // "mat_clay_ore" or "mat_claywhite_ore".
            oregameObject.transform.GetChild(0).GetComponentInChildren<Renderer>().sharedMaterial = GetMaterial("mat_" + name + "_ore");
            var customItem = new CustomItem(oregameObject, true);
            ItemManager.Instance.AddItem(customItem);
            // The icon is rendered from the cloned ore and written into the first icon slot,
            // replacing the copper icon.
            oregameObject.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0] = RenderManager.Instance.Render(oregameObject, RenderManager.IsometricRotation);
            return oregameObject;
        }

        /// <summary>
        /// Clones three vanilla prefabs: the large rock-destroyed effect, the whole rock
        /// rock4_coast and its fractured form. Mining the whole rock spawns the fractured clone,
        /// which drops the ore and plays the cloned effect. The rock texture is the bundle asset
        /// named name plus "small", for example "claysmall".
        /// </summary>
        private void AddMine(AssetBundle brickWallsAssetBundle, string name, GameObject drop, Heightmap.Biome biome)
        {
            Texture MineTexture = brickWallsAssetBundle.LoadAsset<Texture>(name + "small");
            // Built lazily from the first renderer of the whole rock by copying its material and
            // swapping in the texture. That one instance is then shared by the rock, the fractured
            // rock and the effect.
            Material MineMaterial = null;

            GameObject vfx_RockDestroyedClone = PrefabManager.Instance.CreateClonedPrefab("vfx_" + name + "_Destroyed_large", "vfx_RockDestroyed_large");
            GameObject rockClone = PrefabManager.Instance.CreateClonedPrefab("rock_" + name, "rock4_coast");
            GameObject rockFracClone = PrefabManager.Instance.CreateClonedPrefab("rock_" + name + "_frac", "rock4_coast_frac");

            // set ore drops
            DropTable.DropData dropdata = new DropTable.DropData { m_item = drop };
            // Only the first drop entry is replaced. Any other entries copied from the vanilla
            // table stay.
            rockFracClone.GetComponent<MineRock5>().m_dropItems.m_drops[0] = dropdata;

            // set rock material
            foreach (Renderer renderer in rockClone.GetComponentsInChildren<Renderer>())
            {
                if (MineMaterial == null)
                {
                    MineMaterial = new Material(renderer.sharedMaterial);
                    MineMaterial.SetTexture("_MainTex", MineTexture);
                    MineMaterial.name = "material_" + name;
                }
                renderer.sharedMaterial = MineMaterial;
            }
            // Every material slot of each fractured-rock renderer is set, so rocks with several
            // slots show no leftover vanilla texture.
            foreach (Renderer renderer in rockFracClone.GetComponentsInChildren<Renderer>())
            {
                Material[] sharedMaterials = renderer.sharedMaterials;
                for (int j = 0; j < sharedMaterials.Length; j++)
                {
                    sharedMaterials[j] = MineMaterial;
                }
                renderer.sharedMaterials = sharedMaterials;
            }
            // set effect material
            foreach (Renderer renderer in vfx_RockDestroyedClone.transform.GetChild(0).GetComponentsInChildren<Renderer>())
            {
                Material[] sharedMaterials = renderer.sharedMaterials;
                for (int j = 0; j < sharedMaterials.Length; j++)
                {
                    sharedMaterials[j] = MineMaterial;
                }
                renderer.sharedMaterials = sharedMaterials;
            }

            MineRock5 Rock = rockFracClone.GetComponent<MineRock5>();
            EffectList.EffectData eMineDestroyedEffect = new EffectList.EffectData();
            eMineDestroyedEffect.m_prefab = vfx_RockDestroyedClone;
            // Slot 1 of the copied destroyed-effect list is replaced, so that list must already
            // hold at least two entries.
            Rock.m_destroyedEffect.m_effectPrefabs[1] = eMineDestroyedEffect;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(rockFracClone, false));
            // Destroying the whole rock now spawns the fractured clone instead of the vanilla
            // fractured rock.
            rockClone.GetComponent<Destructible>().m_spawnWhenDestroyed = rockFracClone;

            // The rock spawns at most 0.15 scale and sits 0.5 below the ground, only in the given
            // biome flags. For example, Meadows | BlackForest covers both biomes for plain clay.
            VegetationConfig clayconfig = new VegetationConfig
            {
                Biome = biome,
                BlockCheck = true,
                ScaleMax = 0.15f,
                MinAltitude = ClayMinAltitudeConfig.Value,
                MaxAltitude = ClayMaxAltitudeConfig.Value,
                Min = ClayMinConfig.Value,
                Max = ClayMaxConfig.Value,
                GroundOffset = -0.5f
            };

            CustomVegetation clay = new CustomVegetation(rockClone, false, clayconfig);
            ZoneManager.Instance.AddCustomVegetation(clay);

        }

        /// <summary>
        /// Clones "darkwood_" plus roofname. For example, ("clay", "roof_45") gives prefab
        /// "clay_roof_45" with name token "$piece_clay_roof_45". For each of the children New, Worn
        /// and Broken (capitalised here, unlike ChangeMaterial), the first renderer met copies its
        /// own material and takes the main texture of the matching
        /// "roof_&lt;material&gt;_&lt;state&gt;" asset. The result is cached, so later renderers
        /// and the other roof shapes of the same material reuse one instance. The piece costs 2
        /// bricks and 2 Wood, both recoverable, at the stonecutter.
        /// </summary>
        private void AddRoofClone(string materialname, string roofname)
        {
            GameObject darkwood_roofClone = PrefabManager.Instance.CreateClonedPrefab(materialname + "_" + roofname, "darkwood_" + roofname);
            darkwood_roofClone.GetComponent<Piece>().m_name = "$piece_" + materialname + "_" + roofname;
            foreach (MeshRenderer meshrenderer in darkwood_roofClone.transform.Find("New").GetComponentsInChildren<MeshRenderer>())
            {
                string mat_name = "roof_mat_" + materialname + "_new";
                Material roof_mat_new = null;
                // The cache check spans calls. With "claywhite", "roof" builds
                // "roof_mat_claywhite_new" and the seven shapes that follow reuse it until
                // Materials.Clear runs.
                if (!Materials.ContainsKey(mat_name))
                {
                    roof_mat_new = new Material(meshrenderer.sharedMaterial);
                    roof_mat_new.SetTexture("_MainTex", GetMaterial("roof_" + materialname + "_new").mainTexture);
                    Materials.Add(mat_name, roof_mat_new);
                }
                roof_mat_new = GetMaterial(mat_name);
                meshrenderer.sharedMaterial = roof_mat_new;
            }
            foreach (MeshRenderer meshrenderer in darkwood_roofClone.transform.Find("Worn").GetComponentsInChildren<MeshRenderer>())
            {
                string mat_name = "roof_mat_" + materialname + "_worn";
                Material roof_mat_worn = null;
                if (!Materials.ContainsKey(mat_name))
                {
                    roof_mat_worn = new Material(meshrenderer.sharedMaterial);
                    roof_mat_worn.SetTexture("_MainTex", GetMaterial("roof_" + materialname + "_worn").mainTexture);
                    Materials.Add(mat_name, roof_mat_worn);
                }
                roof_mat_worn = GetMaterial(mat_name);
                meshrenderer.sharedMaterial = roof_mat_worn;
            }
            foreach (MeshRenderer meshrenderer in darkwood_roofClone.transform.Find("Broken").GetComponentsInChildren<MeshRenderer>())
            {
                string mat_name = "roof_mat_" + materialname + "_broken";
                Material roof_mat_broken = null;
                if (!Materials.ContainsKey(mat_name))
                {
                    roof_mat_broken = new Material(meshrenderer.sharedMaterial);
                    roof_mat_broken.SetTexture("_MainTex", GetMaterial("roof_" + materialname + "_broken").mainTexture);
                    Materials.Add(mat_name, roof_mat_broken);
                }
                roof_mat_broken = GetMaterial(mat_name);
                meshrenderer.sharedMaterial = roof_mat_broken;
            }
            PieceManager.Instance.AddPiece(new CustomPiece(darkwood_roofClone, true, new PieceConfig
            {
                PieceTable = "Hammer",
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig {Item = "item_" + materialname + "_brick", Recover = true, Amount = 2 },
                    new RequirementConfig {Item = "Wood", Recover = true, Amount = 2 }
                },
                Icon = RenderManager.Instance.Render(darkwood_roofClone, RenderManager.IsometricRotation),
                CraftingStation = "piece_stonecutter",
                Category = CategoryName
            }));
        }

        /// <summary>
        /// Clones stone_arch and applies the three-times tiled colour materials
        /// ("Color_&lt;material&gt;_&lt;state&gt;3") to every slot of every renderer under New,
        /// Worn and Broken. It halves the depth and registers a hammer piece that costs 6 bricks.
        /// </summary>
        private void addArch(string material)
        {
            Vector2 textureScale = new Vector2(3, 3);

            GameObject archClone = PrefabManager.Instance.CreateClonedPrefab(material + "_arch", "stone_arch");
            archClone.GetComponent<Piece>().m_name = "$piece_" + material + "_arch";
            foreach (Renderer renderer in archClone.transform.Find("New").GetComponentsInChildren<Renderer>())
            {
                Material[] sharedMaterials = renderer.sharedMaterials;
                for (int j = 0; j < sharedMaterials.Length; j++)
                {
                    sharedMaterials[j] = GetMaterial("Color_" + material + "_new3");
                    sharedMaterials[j].SetTextureScale("_MainTex", textureScale);
                }
                renderer.sharedMaterials = sharedMaterials;
            }
            foreach (Renderer renderer in archClone.transform.Find("Worn").GetComponentsInChildren<Renderer>())
            {
                Material[] sharedMaterials = renderer.sharedMaterials;
                for (int j = 0; j < sharedMaterials.Length; j++)
                {
                    sharedMaterials[j] = GetMaterial("Color_" + material + "_worn3");
                    sharedMaterials[j].SetTextureScale("_MainTex", textureScale);
                }
                renderer.sharedMaterials = sharedMaterials;
            }
            foreach (Renderer renderer in archClone.transform.Find("Broken").GetComponentsInChildren<Renderer>())
            {
                Material[] sharedMaterials = renderer.sharedMaterials;
                for (int j = 0; j < sharedMaterials.Length; j++)
                {
                    sharedMaterials[j] = GetMaterial("Color_" + material + "_broken3");
                    sharedMaterials[j].SetTextureScale("_MainTex", textureScale);
                }
                renderer.sharedMaterials = sharedMaterials;
            }

            Vector3 localScale = archClone.transform.localScale;
            // Only the z axis is halved. For example, a local scale of (1, 1, 1) becomes (1, 1,
            // 0.5).
            localScale.z *= 0.5f;
            archClone.transform.localScale = localScale;

            PieceManager.Instance.AddPiece(new CustomPiece(archClone, true, new PieceConfig
            {
                PieceTable = "Hammer",
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig {Item = "item_" + material + "_brick", Recover = true, Amount = 6 }
                },
                Icon = RenderManager.Instance.Render(archClone, RenderManager.IsometricRotation),
                CraftingStation = "piece_stonecutter",
                Category = CategoryName
            }));
        }

        /// <summary>
        /// Registers the bundle prefab "brick_&lt;name&gt;_item" as item "item_&lt;name&gt;_brick".
        /// Pieces require that name and the Smelter.Spawn postfix looks it up. It also adds a
        /// charcoal_kiln conversion from the ore item "item_&lt;name&gt;" to that brick.
        /// </summary>
        private void AddItemAndConversion(AssetBundle brickWallsAssetBundle, string name)
        {
            string brick_obj = "brick_" + name + "_item";
            GameObject brickItemPrefab = brickWallsAssetBundle.LoadAsset<GameObject>(brick_obj);
            var customItem = new CustomItem(brickItemPrefab, true);
            brickItemPrefab.name = "item_" + name + "_brick";
            brickItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0] = RenderManager.Instance.Render(brickItemPrefab, RenderManager.IsometricRotation);
            ItemManager.Instance.AddItem(customItem);

            var conversion = new SmelterConversionConfig
            {
                FromItem = "item_" + name,
                ToItem = "item_" + name + "_brick",
                Station = "charcoal_kiln"
            };
            ItemManager.Instance.AddItemConversion(new CustomItemConversion(conversion));
        }

        /// <summary>
        /// Builds a hammer piece from a bundle prefab in one clay colour. Asset and material are
        /// both appended to every clone name, so the clay and white-clay variants of one asset stay
        /// distinct. For example, ("ClayBrick", "clay") gives "ClayBrick_clay" and effect
        /// "vfx_ClayDestroyed_largeClayBrickclay". The cost defaults to 3 recoverable bricks.
        /// </summary>
        private void AddBrickPiece(AssetBundle brickWallsAssetBundle, string asset, string material, int cost = 3)
        {
            GameObject vfx_ClayDestroyedClone = PrefabManager.Instance.CreateClonedPrefab("vfx_ClayDestroyed_large" + asset + material, "vfx_RockDestroyed");
            // The destroyed effect uses the ore material, so breaking a brick piece throws
            // clay-coloured debris.
            foreach (Renderer renderer in vfx_ClayDestroyedClone.transform.GetChild(0).GetComponentsInChildren<Renderer>())
            {
                Material[] sharedMaterials = renderer.sharedMaterials;
                for (int j = 0; j < sharedMaterials.Length; j++)
                {
                    sharedMaterials[j] = GetMaterial("mat_" + material + "_ore");
                }
                renderer.sharedMaterials = sharedMaterials;
            }

            GameObject AssetObject = brickWallsAssetBundle.LoadAsset<GameObject>(asset);
            AssetObject = PrefabManager.Instance.CreateClonedPrefab(asset + "_" + material, AssetObject);
            AssetObject.GetComponent<Piece>().m_name = "$piece_" + asset + "_" + material;
            WearNTear wearNTear = AssetObject.GetComponent<WearNTear>();

            EffectList.EffectData eClayDestroyedEffect = new EffectList.EffectData();
            eClayDestroyedEffect.m_prefab = vfx_ClayDestroyedClone;
            // As with the rock, slot 1 of the destroyed-effect list is replaced, so the prefab's
            // list needs at least two entries.
            wearNTear.m_destroyedEffect.m_effectPrefabs[1] = eClayDestroyedEffect;
            ChangeMaterial(AssetObject, GetMaterial("Color_" + material + "_new"), GetMaterial("Color_" + material + "_worn"), GetMaterial("Color_" + material + "_broken"));
            PieceManager.Instance.AddPiece(new CustomPiece(AssetObject, true, new PieceConfig
            {
                PieceTable = "Hammer",
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig {Item = "item_" + material + "_brick", Recover = true, Amount = cost }
                },
                Icon = RenderManager.Instance.Render(AssetObject, RenderManager.IsometricRotation),
                CraftingStation = "piece_stonecutter",
                Category = CategoryName
            }));
        }

        /// <summary>
        /// Ores are created before AddMine because the mines take the ore GameObjects as drops.
        /// Every builder also depends on LoadMaterials having filled the dictionary. If the bundle
        /// fails to load, the method returns without unsubscribing.
        /// </summary>
        private void AddClonedItems()
        {
            AssetBundle brickWallsAssetBundle = AssetUtils.LoadAssetBundleFromResources("brickwalls");
            if (brickWallsAssetBundle == null)
            {
                print("Error loading assetbundle bricks");
                return;
            }
            try
            {
                LoadMaterials(brickWallsAssetBundle);
                GameObject oreclayClone = AddOre("clay");
                GameObject oreclaywhiteClone = AddOre("claywhite");

                AddMine(brickWallsAssetBundle, "clay", oreclayClone, Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest);
                AddMine(brickWallsAssetBundle, "claywhite", oreclaywhiteClone, Heightmap.Biome.Plains);
                AddItemAndConversion(brickWallsAssetBundle, "clay");
                AddItemAndConversion(brickWallsAssetBundle, "claywhite");
                AddBrickPiece(brickWallsAssetBundle, "ClayBrickHalf", "clay", 1);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrick", "clay", 1);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrick1x1", "clay");
                AddBrickPiece(brickWallsAssetBundle, "ClayBrick2x1", "clay", 4);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrick4x2", "clay", 6);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrickPillar", "clay", 5);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrickFloor", "clay", 6);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrickStair", "clay", 8);
                addArch("clay");
                AddRoofClone("clay", "roof");
                AddRoofClone("clay", "roof_45");
                AddRoofClone("clay", "roof_icorner");
                AddRoofClone("clay", "roof_icorner_45");
                AddRoofClone("clay", "roof_ocorner");
                AddRoofClone("clay", "roof_ocorner_45");
                AddRoofClone("clay", "roof_top");
                AddRoofClone("clay", "roof_top_45");

                AddBrickPiece(brickWallsAssetBundle, "ClayBrickHalf", "claywhite", 1);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrick", "claywhite", 1);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrick1x1", "claywhite");
                AddBrickPiece(brickWallsAssetBundle, "ClayBrick2x1", "claywhite", 4);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrick4x2", "claywhite", 6);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrickPillar", "claywhite", 5);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrickFloor", "claywhite", 6);
                AddBrickPiece(brickWallsAssetBundle, "ClayBrickStair", "claywhite", 8);
                addArch("claywhite");
                AddRoofClone("claywhite", "roof");
                AddRoofClone("claywhite", "roof_45");
                AddRoofClone("claywhite", "roof_icorner");
                AddRoofClone("claywhite", "roof_icorner_45");
                AddRoofClone("claywhite", "roof_ocorner");
                AddRoofClone("claywhite", "roof_ocorner_45");
                AddRoofClone("claywhite", "roof_top");
                AddRoofClone("claywhite", "roof_top_45");

                // The material cache is only needed while building. It is cleared only on the
                // success path.
                Materials.Clear();
            }
            finally
            {
                // Unload(false) frees the bundle itself but keeps the assets already loaded from
                // it, which the registered prefabs still use. It runs even when a builder throws.
                brickWallsAssetBundle.Unload(false);
            }

            // This line is reached only when no exception escaped the try, so the build then runs
            // once.
            PrefabManager.OnVanillaPrefabsAvailable -= AddClonedItems;
        }
    }
}
