// Stand-in for the modding library's managers: console commands, prefabs, items, pieces and creatures.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();

        // Registers straight into the game's console table.
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            CustomCommands.RemoveAll(c => c.Name == cmd.Name);
            CustomCommands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, cmd.Run, cmd.IsCheat);
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        // Raised by the host: once the game's own prefabs exist, and once the custom ones are registered.
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public static void RaisePrefabsRegistered()
        {
            RegisterAll();
            OnPrefabsRegistered?.Invoke();
        }

        // Puts every custom prefab, item, recipe and piece into the game's current ZNetScene, ObjectDB and piece tables.
        public static void RegisterAll()
        {
            Instance.Register(ZNetScene.instance);
            ItemManager.Instance.Register(ObjectDB.instance);
            PieceManager.Instance.Register();
        }

        public Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, GameObject> _clones = new Dictionary<string, GameObject>();
        private GameObject _holder;

        // Clones live under an inactive holder, so they never wake.
        private Transform Holder
        {
            get
            {
                if (!_holder)
                {
                    _holder = new GameObject("JotunnPrefabs");
                    _holder.SetActive(false);
                    Object.DontDestroyOnLoad(_holder);
                }
                return _holder.transform;
            }
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source) return CreateClonedPrefab(name, source);
            Log.LogWarning($"Cannot clone {name}: no prefab {baseName}.");
            return null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab) return null;
            GameObject clone = Object.Instantiate(prefab, Holder, false);
            clone.name = name;
            _clones[name] = clone;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (!prefab) return;
            // A second prefab under a name already held replaces the first here, with a warning;
            // Jotunn keeps the first and only warns that the prefab already exists.
            if (Prefabs.TryGetValue(prefab.name, out var had) && had != prefab) Log.LogWarning($"Prefab {prefab.name} added twice; the newer one wins.");
            Prefabs[prefab.name] = prefab;
            Register(ZNetScene.instance);
        }

        // Custom prefabs first, then the game's own.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out var go) && go) return go;
            if (_clones.TryGetValue(name, out go) && go) return go;
            if (ZNetScene.instance && (go = ZNetScene.instance.GetPrefab(name))) return go;
            if (ObjectDB.instance && (go = ObjectDB.instance.GetItemPrefab(name))) return go;
            return null;
        }

        private void Register(ZNetScene scene)
        {
            if (!scene) return;
            var named = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(scene) as Dictionary<int, GameObject>;
            foreach (var go in Prefabs.Values)
            {
                if (!go || scene.m_prefabs.Contains(go)) continue;
                scene.m_prefabs.Add(go);
                if (named != null) named[go.name.GetStableHashCode()] = go;
            }
        }

        // Lookups over everything the game has loaded.
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                if (typeof(T) == typeof(GameObject) && Instance.GetPrefab(name) is T go) return go;
                return Array.Find(Resources.FindObjectsOfTypeAll<T>(), o => o && o.name == name);
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public List<CustomItem> Items { get; } = new List<CustomItem>();

        public void AddItem(CustomItem item)
        {
            // Only an item with no prefab is turned away here. An item added twice is listed
            // twice, while Jotunn refuses a duplicate with a warning.
            if (item?.ItemPrefab == null) return;
            Items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            Register(ObjectDB.instance);
        }

        public CustomItem GetItem(string name) => Items.FirstOrDefault(i => i.ItemPrefab && i.ItemPrefab.name == name);

        // Items and their recipes into the game's item database (again for each new ObjectDB).
        internal void Register(ObjectDB db)
        {
            if (!db) return;
            bool added = false;
            foreach (var item in Items)
            {
                if (!db.m_items.Contains(item.ItemPrefab)) { db.m_items.Add(item.ItemPrefab); added = true; }
                item.UpdateRecipe();
                if (item.Recipe != null && !db.m_recipes.Contains(item.Recipe)) db.m_recipes.Add(item.Recipe);
            }
            if (added) typeof(ObjectDB).GetMethod("UpdateRegisters", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(db, null);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();

        public void AddPiece(CustomPiece piece)
        {
            // As with items, a piece added twice is listed twice here, while Jotunn refuses the
            // duplicate with a warning.
            if (piece?.PiecePrefab == null) return;
            Pieces.Add(piece);
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            Register();
        }

        // A table by its tool's item name ("Hammer") or its own name ("_HammerPieceTable").
        public PieceTable GetPieceTable(string name)
        {
            if (!ObjectDB.instance || string.IsNullOrEmpty(name)) return null;
            foreach (var item in ObjectDB.instance.m_items)
            {
                PieceTable table = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table && (item.name == name || table.name == name || table.name == "_" + name + "PieceTable")) return table;
            }
            return null;
        }

        internal static CraftingStation GetCraftingStation(string name) =>
            string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();

        internal void Register()
        {
            foreach (var piece in Pieces)
            {
                piece.UpdateRequirements();
                PieceTable table = GetPieceTable(piece.PieceTable);
                if (table && !table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            }
        }
    }

    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();
        public List<CustomCreature> Creatures { get; } = new List<CustomCreature>();

        // The creature's prefab joins the game's prefabs; each of its spawn configs joins the game's spawn lists.
        public void AddCreature(CustomCreature creature)
        {
            if (creature?.Prefab == null) return;
            Creatures.Add(creature);
            PrefabManager.Instance.AddPrefab(creature.Prefab);
            foreach (SpawnConfig c in creature.Config.SpawnConfigs)
                SpawnSystem.s_spawners.Add(new SpawnSystem.SpawnData
                {
                    m_name = c.Name, m_prefab = creature.Prefab, m_biome = c.Biome, m_spawnChance = c.SpawnChance,
                    m_spawnInterval = c.SpawnInterval, m_maxSpawned = c.MaxSpawned, m_groupSizeMin = c.MinGroupSize,
                    m_groupSizeMax = c.MaxGroupSize, m_groupRadius = c.GroupRadius, m_spawnAtDay = c.SpawnAtDay,
                    m_spawnAtNight = c.SpawnAtNight, m_minAltitude = c.MinAltitude
                });
        }
    }
}
