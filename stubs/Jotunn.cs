// Stand-in for Jotunn, a library that can't be had here: a small working replacement, own code, with
// only the members the plugin calls. The managers register into the stand-in game (Game, ObjectDB).
// NetworkCompatibility and SynchronizationManager are declarations only: the server is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        /// <summary>
        /// Writes straight to the console here; the Jotunn logger goes through BepInEx logging.
        /// </summary>
        public static void LogInfo(object data) => Console.WriteLine($"[Info] {data}");
        public static void LogError(object data) => Console.WriteLine($"[Error] {data}");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { ClientMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        /// <summary>
        /// Both levels are dropped in this stub; Jotunn uses them to compare mod versions with
        /// connecting peers.
        /// </summary>
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    public static class AssetUtils
    {
        /// <summary>The calling assembly's embedded resource whose name ends in bundleName, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadAssetBundleFromResources(string bundleName)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(bundleName));
            if (resource == null) return null;
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
            return new AssetBundle(reader.ReadToEnd());
        }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly { get; set; }
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }

    public class VegetationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public bool BlockCheck { get; set; }
        public float ScaleMax { get; set; }
        public float MinAltitude { get; set; }
        public float MaxAltitude { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public float GroundOffset { get; set; }
    }

    public class SmelterConversionConfig
    {
        public string FromItem { get; set; }
        public string ToItem { get; set; }
        public string Station { get; set; }
    }
}

namespace Jotunn.Entities
{
    /// <summary>A plugin's texts, by language and token (without the "$").</summary>
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>();
    }

    public class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored in this stub; Jotunn uses it to replace mock references with the
        /// game's real objects.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
        public GameObject Prefab { get; }
    }

    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference) { ItemPrefab = itemPrefab; }
        public GameObject ItemPrefab { get; }
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceConfig = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public PieceConfig PieceConfig { get; }
    }

    public class CustomVegetation
    {
        /// <summary>
        /// fixReference is ignored here as well, so mock references on the vegetation prefab stay
        /// as they are, unlike in Jotunn.
        /// </summary>
        public CustomVegetation(GameObject prefab, bool fixReference, VegetationConfig config)
        {
            Prefab = prefab;
            Config = config;
        }

        public GameObject Prefab { get; }
        public VegetationConfig Config { get; }
    }

    public class CustomItemConversion
    {
        public CustomItemConversion(SmelterConversionConfig config) { Config = config; }
        public SmelterConversionConfig Config { get; }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly List<CustomLocalization> localizations = new List<CustomLocalization>();

        /// <summary>The calling plugin's texts, from the Translations/&lt;language&gt;/*.json files beside its assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            var localization = new CustomLocalization();
            string folder = Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), "Translations");
            foreach (string language in Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0])
            {
                localization.Translations[Path.GetFileName(language)] = Directory.GetFiles(language, "*.json")
                    .SelectMany(file => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)))
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
            }
            localizations.Add(localization);
            return localization;
        }

        /// <summary>The host's side: the text of a "$token" in a language, or the token as it is.</summary>
        public string TryTranslate(string token, string language = "English") =>
            localizations.Select(l => l.Translations.GetValueOrDefault(language)?.GetValueOrDefault(token.TrimStart('$'))).FirstOrDefault(text => text != null) ?? token;
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, Game.Prefabs[baseName]);

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject clone = UnityEngine.Object.Copy(baseObject);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab prefab)
        {
            Game.Prefabs[prefab.Prefab.name] = prefab.Prefab;
        }

        /// <summary>The game's prefab of that name with a T; a name that doesn't resolve is reported.</summary>
        internal static T Resolve<T>(string name, string user) where T : Component
        {
            T found = name != null && Game.Prefabs.TryGetValue(name, out GameObject prefab) ? prefab.GetComponent<T>() : null;
            if (found == null) Logger.LogError($"{user}: no {typeof(T).Name} named {name}");
            return found;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public void AddItem(CustomItem item)
        {
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            Game.Prefabs[item.ItemPrefab.name] = item.ItemPrefab;
        }

        public void AddItemConversion(CustomItemConversion conversion)
        {
            SmelterConversionConfig config = conversion.Config;
            string user = $"conversion {config.FromItem} -> {config.ToItem}";
            PrefabManager.Resolve<Smelter>(config.Station, user)?.m_conversion.Add(new Smelter.ItemConversion
            {
                m_from = PrefabManager.Resolve<ItemDrop>(config.FromItem, user),
                m_to = PrefabManager.Resolve<ItemDrop>(config.ToItem, user)
            });
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public void AddPiece(CustomPiece customPiece)
        {
            GameObject prefab = customPiece.PiecePrefab;
            PieceConfig config = customPiece.PieceConfig;
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_icon = config.Icon;
            piece.m_category = config.Category;
            piece.m_craftingStation = PrefabManager.Resolve<CraftingStation>(config.CraftingStation, prefab.name);
            piece.m_resources = config.Requirements.Select(requirement => new Piece.Requirement
            {
                m_resItem = PrefabManager.Resolve<ItemDrop>(requirement.Item, prefab.name),
                m_amount = requirement.Amount,
                m_recover = requirement.Recover
            }).ToArray();
            PrefabManager.Resolve<PieceTable>("_" + config.PieceTable + "PieceTable", prefab.name)?.m_pieces.Add(prefab);
            Game.Prefabs[prefab.name] = prefab;
        }
    }

    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();
        public List<CustomVegetation> Vegetations { get; } = new List<CustomVegetation>();

        public void AddCustomVegetation(CustomVegetation customVegetation)
        {
            Vegetations.Add(customVegetation);
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        /// <summary>
        /// The identity rotation in this stub; the Jotunn value is a tilted isometric view.
        /// </summary>
        public static readonly Quaternion IsometricRotation = Quaternion.identity;

        /// <summary>No renderer here: a blank icon named after the object.</summary>
        public Sprite Render(GameObject target, Quaternion rotation) => new Sprite { name = target.name };
    }

    public static class SynchronizationManager
    {
#pragma warning disable CS0067 // the server that raises it is not rebuilt
        public static event EventHandler OnConfigurationSynchronized;
#pragma warning restore CS0067
    }
}
