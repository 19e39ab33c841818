/*
 * Builds a darkened twin of each armor prefab, registers the twins with ObjectDB and ZNetScene,
 * adds one dye recipe per twin, and swaps pieces in and out at craft time or through a console
 * command. Harmony postfixes on ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake call
 * EnsureTwins, which fills the static Clones, Originals and TwinHashes maps that the later steps
 * read. Register then appends the clones to the item list and writes the recipes. The crafting
 * prefix and the undye command find originals through Originals, and the VisEquipment postfixes
 * recognise worn twins through TwinHashes. Bind must run before the patches fire, because the
 * registration patches read Enabled and the visual steps read Shade.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Bellero.Building
{
    // A darker "Blackened" twin of every armor piece (helmet, chest, legs, shoulder), dyed at the
    // original's crafting station: recipe = the plain piece + 1 Black Dye (DyeBlack_TW, from Therzie's Warfare).
    // Dyeing carries quality, variant, crafter, durability and world level over, and the twin's
    // per-level upgrade costs mirror the original's. No recipe or item gets removed.
    //
    // The twin's icon and worn visuals are its original's, recolored: textures get darkened per
    // pixel, material colors (except emission and specular ones) get scaled towards the Shade value.
    internal static class BlackDye
    {
        /// <summary>
        /// Twin prefab names are this prefix plus the original's prefab name. IsTwin and the name
        /// lookups in Originals depend on this exact form.
        /// </summary>
        public const string Prefix = "BH_Black_";
        /// <summary>
        /// Prefab name of the dye item. It is looked up in ObjectDB each time a recipe is built or
        /// a dye is crafted, and it is never cached.
        /// </summary>
        public const string DyeItem = "DyeBlack_TW";

        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Shade is read when each dark material, texture or icon is first built. Those results are
        /// cached, so changing Shade later does not alter copies that already exist.
        /// </summary>
        public static ConfigEntry<float> Shade; // 0 black ... 1 unchanged

        /// <summary>
        /// Keyed by the original's prefab name. A hit means that prefab already has a twin, so
        /// passes that run again skip it.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Clones = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, string> Originals = new Dictionary<string, string>(); // twin prefab name -> original prefab name
        /// <summary>
        /// Stable hashes of twin names, which the VisEquipment patches receive in place of names.
        /// </summary>
        private static readonly HashSet<int> TwinHashes = new HashSet<int>();
        /// <summary>
        /// Maps each source material to its one darkened copy. Renderers and twins that share a
        /// material also share the dark copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> Mats = new Dictionary<Material, Material>();
        private static readonly Dictionary<Texture, Texture> Texs = new Dictionary<Texture, Texture>();
        /// <summary>
        /// CPU-readable copies of sprite atlases. They live only for one EnsureTwins pass and are
        /// destroyed at its end.
        /// </summary>
        private static readonly Dictionary<Texture2D, Texture2D> Atlases = new Dictionary<Texture2D, Texture2D>();
        /// <summary>
        /// Inactive parent that survives scene loads. Clones instantiated under it stay inactive in
        /// the hierarchy, so they are not live objects in the world.
        /// </summary>
        private static GameObject _holder;
        private static bool _warnedNoDye;
        private static readonly List<string> Report = new List<string>();

        /// <summary>
        /// This is false when no graphics device exists, as on a headless server. All material,
        /// texture and icon work is then skipped, and twins get only names and recipes.
        /// </summary>
        private static bool HasGraphics { get { return SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null; } }

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Black Dye", "Enabled", true, "Every armor piece gets a Blackened twin, dyed at its own crafting station with 1 Black Dye (keeps upgrade level and durability). Must match on the server and every player.");
            Shade = cfg.Bind("Black Dye", "Shade", 0.3f, "How dark the black twins are: 0 = black, 1 = unchanged. Each player's own game.");
            CommandManager.Instance.AddConsoleCommand(new UndyeCommand());
        }

        public static bool IsTwin(string prefabName)
        {
            // This checks only the prefix, so any prefab named with it counts as a twin, even one
            // not in Originals.
            return prefabName != null && prefabName.StartsWith(Prefix);
        }

        private static bool IsArmor(ItemDrop d)
        {
            ItemDrop.ItemData.ItemType t = d.m_itemData.m_shared.m_itemType;
            // Only these four equipment types get twins. Weapons, shields, capes and utility items
            // are left alone.
            return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder;
        }

        private static string Loc(string s)
        {
            // Falls back to the raw token when localization is not ready yet. In that case a
            // twin's name can read "Blackened $item_..." with the token unresolved.
            return Localization.instance != null ? Localization.instance.Localize(s) : s;
        }

        // Full clone pass: build twins for every armor prefab not already handled. Runs per scene
        // (prefabs added later by other mods get their twins too) and per ObjectDB source.
        private static void EnsureTwins(IEnumerable<GameObject> prefabs, string source)
        {
            // When disabled, no twin is built and the maps stay empty, so the recipe, scene and
            // visual steps find nothing to do.
            if (!Enabled.Value)
            {
                return;
            }
            if (_holder == null)
            {
                _holder = new GameObject("Bellero_BlackDye");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            int made = 0;
            foreach (GameObject prefab in prefabs)
            {
                // Skips nulls, existing twins, any prefab whose name starts with "BH_", and
                // prefabs already handled in an earlier pass or from another source.
                if (prefab == null || IsTwin(prefab.name) || prefab.name.StartsWith("BH_") || Clones.ContainsKey(prefab.name))
                {
                    continue;
                }
                ItemDrop original = prefab.GetComponent<ItemDrop>();
                if (original == null || original.m_itemData == null || original.m_itemData.m_shared == null || !IsArmor(original))
                {
                    continue;
                }
                // Passing false for worldPositionStays keeps the prefab's local transform under
                // the holder.
                GameObject clone = Object.Instantiate(prefab, _holder.transform, false);
                clone.name = Prefix + prefab.name;
                ItemDrop twinItem = clone.GetComponent<ItemDrop>();
                // The drop prefab is pointed at the clone so that dropped or respawned items
                // become the twin and not the original.
                twinItem.m_itemData.m_dropPrefab = clone;
                ItemDrop.ItemData.SharedData shared = twinItem.m_itemData.m_shared;
                // The text is localized once, at build time, and stored as plain text instead of a
                // token. A language switch afterwards leaves these names unchanged.
                shared.m_name = "Blackened " + Loc(original.m_itemData.m_shared.m_name);
                shared.m_description = Loc(original.m_itemData.m_shared.m_description) + "\n\nDyed black.";
                if (HasGraphics)
                {
                    foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                    {
                        // Every material slot is replaced through the cache, and null slots stay
                        // null.
                        r.sharedMaterials = r.sharedMaterials.Select(DarkMaterial).ToArray();
                    }
                    if (shared.m_icons != null)
                    {
                        // Each icon sprite is replaced by a darkened copy. DarkIcon returns the
                        // original sprite if reading or cropping fails.
                        shared.m_icons = shared.m_icons.Select(DarkIcon).ToArray();
                    }
                }
                Clones[prefab.name] = clone;
                Originals[clone.name] = prefab.name;
                // The hash must match the hash the game passes to SetChestEquipped and
                // SetLegEquipped, or worn twins would not be darkened.
                TwinHashes.Add(clone.name.GetStableHashCode());
                // One tab-separated line per twin, in the form source, prefab, type and display
                // name. Register writes the whole list to blackdye.txt.
                Report.Add(source + "\t" + prefab.name + "\t" + original.m_itemData.m_shared.m_itemType + "\t" + Loc(original.m_itemData.m_shared.m_name));
                made++;
            }
            // Atlas readbacks are only needed while building icons, so drop the working copies.
            foreach (Texture2D atlas in Atlases.Values)
            {
                Object.Destroy(atlas);
            }
            Atlases.Clear();
            if (made > 0)
            {
                Plugin.Log.LogInfo("Black dye: " + made + " armor pieces got a Blackened twin (" + Clones.Count + " in all).");
            }
        }

        private static void AddToScene(ZNetScene scene)
        {
            if (scene == null)
            {
                return;
            }
            // ZNetScene's private name-hash map. A clone must be added to both this map and
            // m_prefabs, or the scene cannot resolve the twin by name when spawning or loading it.
            Dictionary<int, GameObject> named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs") (scene);
            foreach (GameObject clone in Clones.Values)
            {
                int hash = clone.name.GetStableHashCode();
                // The hash check keeps repeated calls from adding a clone twice or replacing a
                // prefab that already has the same hash.
                if (!named.ContainsKey(hash))
                {
                    scene.m_prefabs.Add(clone);
                    named[hash] = clone;
                }
            }
        }

        private static void Register(ObjectDB db)
        {
            // An empty item list means nothing can be scanned yet, so the whole pass waits for a
            // later call.
            if (!Enabled.Value || db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return;
            }
            // The list is copied because clones are appended to db.m_items straight after.
            EnsureTwins(db.m_items.ToList(), "objectdb");
            bool added = false;
            foreach (GameObject clone in Clones.Values)
            {
                if (!db.m_items.Contains(clone))
                {
                    db.m_items.Add(clone);
                    added = true;
                }
            }
            if (added)
            {
                // The private UpdateRegisters is called by reflection so ObjectDB's lookups by
                // name and hash include the new clones. It is skipped when nothing was added.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
            }
            AddToScene(ZNetScene.instance);

            // Without the dye item the twins remain registered but get no recipes. The warning is
            // logged only once per session.
            ItemDrop black = db.GetItemPrefab(DyeItem) != null ? db.GetItemPrefab(DyeItem).GetComponent<ItemDrop>() : null;
            if (black == null)
            {
                if (!_warnedNoDye)
                {
                    Plugin.Log.LogWarning("Black dye: no Black Dye item (" + DyeItem + ", from Therzie's Warfare) - twins exist but can't be dyed.");
                    _warnedNoDye = true;
                }
                return;
            }

            // Fallback station for pieces without a recipe of their own: the workbench.
            CraftingStation workbench = db.m_recipes.Select(r => r != null ? r.m_craftingStation : null).FirstOrDefault(s => s != null && s.m_name == "$piece_workbench");
            // Names of items that already have a recipe. Register runs after both Awake and
            // CopyOtherDB, and without this set a second run would add duplicate dye recipes.
            HashSet<string> craftedAtSource = new HashSet<string>(db.m_recipes.Where(r => r != null && r.m_item != null).Select(r => r.m_item.name));
            int dyes = 0;
            foreach (KeyValuePair<string, GameObject> pair in Clones)
            {
                if (craftedAtSource.Contains(pair.Value.name))
                {
                    continue; // this twin already has a recipe
                }
                ItemDrop original = db.GetItemPrefab(pair.Key) != null ? db.GetItemPrefab(pair.Key).GetComponent<ItemDrop>() : null;
                if (original == null)
                {
                    continue;
                }
                // The original's own recipe sets the station, repair station and minimum level. If
                // it has none, the workbench and level 1 are used.
                Recipe src = db.GetRecipe(original.m_itemData);
                Recipe dye = ScriptableObject.CreateInstance<Recipe>();
                dye.name = "Recipe_" + pair.Value.name;
                dye.m_item = pair.Value.GetComponent<ItemDrop>();
                dye.m_amount = 1;
                dye.m_enabled = true;
                dye.m_craftingStation = src != null && src.m_craftingStation != null ? src.m_craftingStation : workbench;
                dye.m_repairStation = src != null && src.m_repairStation != null ? src.m_repairStation : dye.m_craftingStation;
                // The level is clamped to at least 1. For example, a source recipe at level 0
                // gives a dye recipe at level 1, and one at level 3 stays at 3.
                dye.m_minStationLevel = src != null ? Mathf.Max(1, src.m_minStationLevel) : 1;
                List<Piece.Requirement> cost = new List<Piece.Requirement>
                {
                    new Piece.Requirement { m_resItem = original, m_amount = 1, m_amountPerLevel = 0, m_recover = true },
                    new Piece.Requirement { m_resItem = black, m_amount = 1, m_amountPerLevel = 0, m_recover = false }
                };
                if (src != null && src.m_resources != null)
                {
                    // Only per-level costs are copied, each with a base amount of 0. The first
                    // craft asks for just the piece and the dye, while upgrade levels carry the
                    // original's per-level amounts.
                    foreach (Piece.Requirement req in src.m_resources.Where(r => r != null && r.m_resItem != null && r.m_amountPerLevel > 0))
                    {
                        cost.Add(new Piece.Requirement { m_resItem = req.m_resItem, m_amount = 0, m_amountPerLevel = req.m_amountPerLevel, m_recover = req.m_recover });
                    }
                }
                dye.m_resources = cost.ToArray();
                db.m_recipes.Add(dye);
                dyes++;
            }
            if (dyes > 0)
            {
                Plugin.Log.LogInfo("Black dye: " + dyes + " dye recipes added.");
            }
            try
            {
                // The report goes to the watch data directory, and any write failure is ignored so
                // registration still finishes.
                System.IO.File.WriteAllLines(System.IO.Path.Combine(Watch.ServerWatch.DataDir, "blackdye.txt"), Report);
            }
            catch
            {
            }
        }

        private static Color Darken(Color c, float k)
        {
            // Luminance with weights of 0.3, 0.59 and 0.11.
            float gray = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            // The colour is halfway desaturated, then scaled by k. For example, red (1,0,0) with k
            // 0.3 gives gray 0.3, lerps to (0.65,0.15,0.15), then scales to (0.195,0.045,0.045).
            // Alpha is restored after the scaling.
            Color res = Color.Lerp(new Color(gray, gray, gray), c, 0.5f) * k;
            res.a = c.a;
            return res;
        }

        private static Material DarkMaterial(Material m)
        {
            if (m == null)
            {
                return m;
            }
            Material cached;
            if (Mats.TryGetValue(m, out cached))
            {
                return cached;
            }
            // Copies the source material so the original prefab's material keeps its colours.
            Material dark = new Material(m) { name = m.name + "_black" };
            Shader sh = dark.shader;
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                string prop = sh.GetPropertyName(i);
                // Only colour properties are changed. Names containing "Emission" or "Spec" are
                // skipped so glow and highlights keep their strength. Textures in the material are
                // not touched here.
                if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color || prop.Contains("Emission") || prop.Contains("Spec"))
                {
                    continue;
                }
                dark.SetColor(prop, Darken(dark.GetColor(prop), Shade.Value));
            }
            Mats[m] = dark;
            return dark;
        }

        private static Texture DarkTexture(Texture2D src, float k)
        {
            Texture cached;
            // The cache is keyed by source texture and kept for the whole session, so each body
            // texture is read back and darkened only once.
            if (Texs.TryGetValue(src, out cached))
            {
                return cached;
            }
            Texture2D res = ReadBack(src);
            Color[] px = res.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                px[i] = Darken(px[i], k);
            }
            res.SetPixels(px);
            // Apply uploads the edited pixels and rebuilds the mip chain that ReadBack created.
            res.Apply();
            res.name = src.name + "_black";
            Texs[src] = res;
            return res;
        }

        private static Texture2D ReadBack(Texture2D src)
        {
            // The blit goes through a temporary render texture because the source may not be
            // CPU-readable. ReadPixels then copies the result into a new readable texture.
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            UnityEngine.Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            Texture2D res = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true);
            res.wrapMode = src.wrapMode;
            res.filterMode = src.filterMode;
            res.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            // The previous active render target is restored before the temporary one is released,
            // so other rendering is not left pointing at it.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return res;
        }

        // Darker icon: crop the item icons out of the sprite's (cached) atlas readback and sample
        // them, falling back to the original sprite on any grief.
        private static Sprite DarkIcon(Sprite s)
        {
            if (s == null || s.texture == null)
            {
                return s;
            }
            try
            {
                Texture2D atlas;
                if (!Atlases.TryGetValue(s.texture, out atlas))
                {
                    Atlases[s.texture] = atlas = ReadBack(s.texture);
                }
                Rect rect = s.textureRect;
                // The sprite's rect in atlas pixels is rounded to whole pixels for GetPixels.
                int x = Mathf.RoundToInt(rect.x), y = Mathf.RoundToInt(rect.y), w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);
                Color[] px = atlas.GetPixels(x, y, w, h);
                // Icons are never darkened below 0.45 so their shapes stay readable.
                float k = Mathf.Max(0.45f, Shade.Value);
                for (int i = 0; i < px.Length; i++)
                {
                    px[i] = Darken(px[i], k);
                }
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = s.name + "_black" };
                tex.SetPixels(px);
                tex.Apply();
                // Create wants the normalized pivot, so divide by the sprite's rect size.
                Vector2 pivot = new Vector2(s.pivot.x / s.rect.width, s.pivot.y / s.rect.height);
                // The new texture holds only the cropped icon, so the sprite's rect starts at the
                // origin and covers the whole texture.
                Sprite res = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, s.pixelsPerUnit);
                res.name = s.name + "_black";
                return res;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Black dye: icon " + s.name + " kept as it is (" + e.Message + ").");
                return s;
            }
        }

        // Worn body texture of the twin -> its own darkened readback, cached per source texture.
        private static void DarkenBody(VisEquipment vis, int hash, string prop)
        {
            if (!HasGraphics || !TwinHashes.Contains(hash) || vis == null || vis.m_bodyModel == null)
            {
                return;
            }
            // Renderer.material gives this renderer its own material instance, so the swap affects
            // only this character's body.
            Material mat = vis.m_bodyModel.material;
            Texture2D tex = mat.GetTexture(prop) as Texture2D;
            // The "_black" suffix stops a texture that is already darkened from being darkened
            // again when the same piece is equipped again.
            if (tex != null && !tex.name.EndsWith("_black"))
            {
                mat.SetTexture(prop, DarkTexture(tex, Shade.Value));
            }
        }

        // Twins and their dye recipes get registered after every ObjectDB build.
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DbAwake
        {
            /// <summary>
            /// The postfix runs last so that items added by other postfixes are also seen.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance) { Register(__instance); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DbCopy
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance) { Register(__instance); }
        }

        // Prefabs known to the ZNetScene get their twins too.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneAwake
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ZNetScene __instance)
            {
                if (!Enabled.Value)
                {
                    return;
                }
                // The prefab list is copied because AddToScene appends to m_prefabs.
                EnsureTwins(__instance.m_prefabs.ToList(), "scene");
                AddToScene(__instance);
            }
        }

        // Dyeing swaps the original piece for its twin, carrying quality, variant, crafter,
        // durability, world level and equipped state over. Upgrades of a twin go through the
        // game's own crafting.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class Dyeing
        {
            private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
            private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> UpgradeItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

            // Dye crafting replaces the game's own crafting run.
            private static bool Prefix(InventoryGui __instance, Player player)
            {
                Recipe recipe = CraftRecipe(__instance);
                // The game's normal crafting runs for recipes that are not twins and for upgrades
                // of an existing twin. Only a fresh dye craft is taken over here.
                if (recipe == null || recipe.m_item == null || !IsTwin(recipe.m_item.name) || UpgradeItem(__instance) != null)
                {
                    return true;
                }
                string origName;
                if (!Originals.TryGetValue(recipe.m_item.name, out origName) || player == null)
                {
                    // Returning false skips the game's crafting, so an unknown twin or a missing
                    // player makes the craft do nothing.
                    return false;
                }
                Inventory inv = player.GetInventory();
                ItemDrop dye = ObjectDB.instance.GetItemPrefab(DyeItem) != null ? ObjectDB.instance.GetItemPrefab(DyeItem).GetComponent<ItemDrop>() : null;
                // Among matching pieces, unequipped ones are taken first, then the highest
                // quality.
                ItemDrop.ItemData source = inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == origName).OrderBy(i => i.m_equipped ? 1 : 0).ThenByDescending(i => i.m_quality).FirstOrDefault();
                // The dye count is checked by shared display name, the same key used for removal
                // below.
                if (source == null || dye == null || inv.CountItems(dye.m_itemData.m_shared.m_name) < 1)
                {
                    player.Message(MessageHud.MessageType.Center, "You need the piece and 1 Black Dye.");
                    return false;
                }
                bool wasEquipped = source.m_equipped;
                if (wasEquipped)
                {
                    player.UnequipItem(source, false);
                }
                // The source is removed before the twin is added so its slot is free. If the add
                // fails, the source and the dye are put back below, and a worn source worn again.
                inv.RemoveItem(source);
                inv.RemoveItem(dye.m_itemData.m_shared.m_name, 1);
                // A new item is made from the twin prefab with the source's quality, variant and
                // crafter, so the upgrade level carries over.
                ItemDrop.ItemData made = inv.AddItem(recipe.m_item.name, 1, source.m_quality, source.m_variant, source.m_crafterID, source.m_crafterName);
                if (made == null)
                {
                    inv.AddItem(source);
                    inv.AddItem(dye.gameObject, 1);
                    if (wasEquipped) player.EquipItem(source, false);
                    player.Message(MessageHud.MessageType.Center, "No room for the black piece.");
                    return false;
                }
                // Durability and world level are not AddItem parameters, so they are copied onto
                // the new item afterwards.
                made.m_durability = source.m_durability;
                made.m_worldLevel = source.m_worldLevel;
                if (wasEquipped)
                {
                    player.EquipItem(made, false);
                }
                // The centre message shows the new piece's name.
                player.Message(MessageHud.MessageType.Center, made.m_shared.m_name);
                return false;
            }
        }

        // Worn chest/legs of the twin look darkened too.
        [HarmonyPatch(typeof(VisEquipment), "SetChestEquipped")]
        private static class ChestLook
        {
            private static void Postfix(VisEquipment __instance, int hash, bool __result)
            {
                // __result is used as the signal that the equipment changed. Otherwise the texture
                // is left as it is.
                if (__result)
                {
                    // DarkenBody itself ignores hashes that are not twins, so equipping ordinary
                    // armor leaves the body texture unchanged.
                    DarkenBody(__instance, hash, "_ChestTex");
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetLegEquipped")]
        private static class LegsLook
        {
            private static void Postfix(VisEquipment __instance, int hash, bool __result)
            {
                if (__result)
                {
                    DarkenBody(__instance, hash, "_LegsTex");
                }
            }
        }

        // Turns Blackened pieces in the inventory back into their originals, keeping quality,
        // durability, world level and equipped state.
        private class UndyeCommand : Jotunn.Entities.ConsoleCommand
        {
            public override string Name { get { return "undye"; } }
            public override string Help { get { return "Turn your Blackened armor back to its original colour (all of it, or: undye <part of a name>). Keeps upgrades and durability; the dye is not returned."; } }

            public override void Run(string[] args)
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    Console.instance?.Print("Load into the world first.");
                    return;
                }
                // All arguments are joined and lowercased into one filter. An empty filter matches
                // every twin.
                string filter = string.Join(" ", args ?? new string[0]).Trim().ToLowerInvariant();
                Inventory inv = player.GetInventory();
                // The filter matches the item's display name, which includes "Blackened". The
                // results are copied into a list because the loop below removes and adds inventory
                // items.
                List<ItemDrop.ItemData> twins = inv.GetAllItems().Where(i => i.m_dropPrefab != null && IsTwin(i.m_dropPrefab.name) && (filter.Length == 0 || i.m_shared.m_name.ToLowerInvariant().Contains(filter))).ToList();
                if (twins.Count == 0)
                {
                    Console.instance?.Print(filter.Length == 0 ? "You have no Blackened armor." : "No Blackened armor matching \"" + filter + "\".");
                    return;
                }
                int undyed = 0;
                foreach (ItemDrop.ItemData t in twins)
                {
                    string orig;
                    // Skipped twins include those from an earlier session whose original has not
                    // been registered in this session's Originals map.
                    if (!Originals.TryGetValue(t.m_dropPrefab.name, out orig) || ObjectDB.instance.GetItemPrefab(orig) == null)
                    {
                        continue;
                    }
                    bool wasEquipped = t.m_equipped;
                    if (wasEquipped)
                    {
                        player.UnequipItem(t, false);
                    }
                    inv.RemoveItem(t);
                    ItemDrop.ItemData made = inv.AddItem(orig, 1, t.m_quality, t.m_variant, t.m_crafterID, t.m_crafterName);
                    // If the original cannot be added, the twin is put back, and worn again if it
                    // was worn, and it does not count as undyed.
                    if (made == null)
                    {
                        inv.AddItem(t);
                        if (wasEquipped)
                        {
                            player.EquipItem(t, false);
                        }
                        continue;
                    }
                    made.m_durability = t.m_durability;
                    made.m_worldLevel = t.m_worldLevel;
                    if (wasEquipped)
                    {
                        player.EquipItem(made, false);
                    }
                    undyed++;
                }
                // The count is printed both to the console and as a centre message, with the
                // plural matched to the number.
                Console.instance?.Print("Undyed " + undyed + " piece" + (undyed == 1 ? "" : "s") + ".");
                player.Message(MessageHud.MessageType.Center, "Undyed " + undyed + " piece" + (undyed == 1 ? "" : "s"));
            }
        }
    }
}
