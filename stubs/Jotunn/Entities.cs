// Stand-in for the modding library's entities and configs: console commands, custom items, pieces, creatures.
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }

        // The game's requirement; null while no item of that name is known.
        public Piece.Requirement GetRequirement()
        {
            ItemDrop drop = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            return drop ? new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover } : null;
        }

        internal static Piece.Requirement[] Convert(RequirementConfig[] reqs) =>
            (reqs ?? new RequirementConfig[0]).Select(r => r?.GetRequirement()).Where(r => r != null).ToArray();
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class SpawnConfig
    {
        public string Name;
        public Heightmap.Biome Biome;
        public float SpawnChance = 100f;
        public float SpawnInterval = 90f;
        public int MaxSpawned = 1;
        public int MinGroupSize = 1;
        public int MaxGroupSize = 1;
        public float GroupRadius = 3f;
        public bool SpawnAtDay = true;
        public bool SpawnAtNight = true;
        public float MinAltitude = -1000f;
    }

    public class CreatureConfig
    {
        public SpawnConfig[] SpawnConfigs = new SpawnConfig[0];
    }

    // Marks read by an in-game settings editor; admin-only entries are the server's to set.
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    using Jotunn.Configs;

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }
        public Recipe Recipe { get; private set; }

        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, new ItemConfig()) { }
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            Config = config ?? new ItemConfig();
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (!ItemDrop) return;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            var shared = ItemDrop.m_itemData.m_shared;
            if (Config.Name != null) shared.m_name = Config.Name;
            if (Config.Description != null) shared.m_description = Config.Description;
            UpdateRecipe();
        }

        // A prefab the mod made itself (as from its own asset bundle); no recipe.
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            // In this stub, fixReference is never read, unlike Jotunn, where it asks for the
            // prefab's mock references to be swapped for the game's own assets.
            Config = new ItemConfig();
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        // Rebuilds the recipe from the config (items known by now); none without requirements.
        internal void UpdateRecipe()
        {
            if (!ItemDrop || Config.Requirements == null || Config.Requirements.Length == 0) return;
            if (Recipe == null)
            {
                Recipe = ScriptableObject.CreateInstance<Recipe>();
                Recipe.name = "Recipe_" + ItemPrefab.name;
                Recipe.m_item = ItemDrop;
                Recipe.m_amount = 1;
                Recipe.m_enabled = true;
                Recipe.m_minStationLevel = 1;
            }
            Recipe.m_craftingStation = PieceManager.GetCraftingStation(Config.CraftingStation);
            Recipe.m_resources = RequirementConfig.Convert(Config.Requirements);
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        public string PieceTable => Config.PieceTable;

        public CustomPiece(string name, string basePieceName, PieceConfig config)
        {
            Config = config ?? new PieceConfig();
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePieceName);
            Piece = PiecePrefab ? PiecePrefab.GetComponent<Piece>() : null;
            if (!Piece) return;
            if (Config.Name != null) Piece.m_name = Config.Name;
            if (Config.Description != null) Piece.m_description = Config.Description;
            if (Config.Category != null && Enum.TryParse(Config.Category, true, out Piece.PieceCategory cat)) Piece.m_category = cat;
            UpdateRequirements();
        }

        internal void UpdateRequirements()
        {
            if (!Piece) return;
            if (Config.CraftingStation != null) Piece.m_craftingStation = PieceManager.GetCraftingStation(Config.CraftingStation);
            if (Config.Requirements != null && Config.Requirements.Length > 0) Piece.m_resources = RequirementConfig.Convert(Config.Requirements);
        }
    }

    public class CustomCreature
    {
        public GameObject Prefab { get; }
        public bool FixReference { get; }
        public CreatureConfig Config { get; }
        public CustomCreature(GameObject prefab, bool fixReference, CreatureConfig config)
        {
            // FixReference is only stored here and nothing in this stub acts on it, unlike Jotunn,
            // where it asks for the creature prefab's mock references to be resolved.
            Prefab = prefab; FixReference = fixReference; Config = config ?? new CreatureConfig();
        }
    }
}
