// Stand-in for the game, which can't be had here: not rebuilt. The types the plugin names, with the
// fields it and the other stand-ins use, and Game: the prefabs the plugin clones or names, as blank
// placeholders. World generation, mining and the smelting timers are not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
            public Sprite[] m_icons = new Sprite[1];
        }
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public string m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public bool m_recover;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour { }

/// <summary>Destroyed effects hold two slots, as the game's do: an effect and a sound.</summary>
public class EffectList
{
    public EffectData[] m_effectPrefabs = { new EffectData(), new EffectData() };

    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData> { new DropData() };

    public struct DropData
    {
        public GameObject m_item;
    }
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public EffectList m_destroyedEffect = new EffectList();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        Meadows = 1,
        BlackForest = 8,
        Plains = 16
    }
}

public class Smelter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private Transform m_outputPoint;

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    private void Awake()
    {
        m_outputPoint = new GameObject("_spawn").transform;
        m_outputPoint.SetParent(transform);
    }

    /// <summary>The game drops the smelted stack here; that is not rebuilt, so nothing drops.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

/// <summary>The stand-in game: Start makes a fresh ObjectDB and prefab registry (prefabs in the placeholder bundle's form), then tells Jotunn.</summary>
public static class Game
{
    private const string VanillaPrefabs = @"
        GameObject CopperOre ItemDrop model/MeshRenderer
        GameObject Wood ItemDrop model/MeshRenderer
        GameObject rock4_coast Destructible MeshRenderer
        GameObject rock4_coast_frac MineRock5 part/MeshRenderer
        GameObject vfx_RockDestroyed_large particles/MeshRenderer
        GameObject vfx_RockDestroyed particles/MeshRenderer
        GameObject stone_arch Piece New/MeshRenderer Worn/MeshRenderer Broken/MeshRenderer
        GameObject piece_stonecutter Piece CraftingStation
        GameObject charcoal_kiln Piece Smelter
        GameObject _HammerPieceTable PieceTable";

    private static readonly string[] Roofs = { "", "_45", "_icorner", "_icorner_45", "_ocorner", "_ocorner_45", "_top", "_top_45" };

    public static Dictionary<string, GameObject> Prefabs { get; private set; }

    public static void Start()
    {
        string roofs = string.Join("\n", Roofs.Select(roof => $"GameObject darkwood_roof{roof} Piece New/MeshRenderer Worn/MeshRenderer Broken/MeshRenderer"));
        Prefabs = new AssetBundle(VanillaPrefabs + "\n" + roofs).assets.Values.Cast<GameObject>().ToDictionary(prefab => prefab.name);
        new GameObject("_GameMain").AddComponent<ObjectDB>().m_items.AddRange(Prefabs.Values.Where(prefab => prefab.GetComponent<ItemDrop>() != null));
        ZoneManager.Instance.Vegetations.Clear();
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }
}
