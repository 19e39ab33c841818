/*
 * Init binds the tint and model settings and subscribes Add to Jotunn's vanilla-prefab event, so
 * Add runs only once vanilla prefabs exist to clone. Add builds three armour pieces cloned from
 * Carapace prefabs and a club cloned from the vanilla Club, then registers the Warden's other
 * prefabs. Each armour piece has its set bonus, equip effect and durability removed. Recolour and
 * Tinted give every renderer tinted copies of its materials. The copies are cached per source
 * material, so a material shared between prefabs is copied only once.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Bellero.Warden;

/// <summary>
/// Costume armour copied from vanilla Carapace pieces and tinted, with no set bonus,
/// status effect or durability, plus a harmless billy club.
/// </summary>
internal static class WardenItems
{
    public const string Regalia = "BH_WardenRegalia";
    public const string Helm = "BH_WardenHelm";
    public const string Legs = "BH_WardenLegs";
    public const string Club = "BH_WardenClub";

    /// <summary>
    /// The hashes are recomputed from the prefab names on every access.
    /// </summary>
    public static int RegaliaHash => Regalia.GetStableHashCode();

    public static int HelmHash => Helm.GetStableHashCode();

    public static int LegsHash => Legs.GetStableHashCode();

    public static ConfigEntry<string> Tint;

    public static void Init(ConfigFile cfg)
    {
        Tint = cfg.Bind("Realm Warden", "Tint", "#6E4636",
            "Colour multiplied into the Warden's armour (hex). Darker = closer to the concept art's leather and iron.");
        WardenModels.Bind(cfg);
        PrefabManager.OnVanillaPrefabsAvailable += Add;
    }

    private static void Add()
    {
        // Unsubscribing first keeps Add to a single run even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= Add;

        // The fallback equals the default hex: 0x6E, 0x46 and 0x36 are 110, 70 and 54, which
        // divided by 255 give about 0.43, 0.27 and 0.21.
        var tint = ColorUtility.TryParseHtmlString(Tint.Value, out var parsed) ? parsed : new Color(0.43f, 0.27f, 0.21f);

        AddArmour(Regalia, "ArmorCarapaceChest", "Realm Warden Regalia",
            "The full uniform of the Realm Warden. Same laws, different shores: contraband is contraband.", tint);
        AddArmour(Helm, "HelmetCarapace", "Realm Warden Beacon Hat",
            "Worn with the Regalia.", tint);
        AddArmour(Legs, "ArmorCarapaceLegs", "Realm Warden Greaves",
            "Worn with the Regalia.", tint);

        /// Harmless billy club: copies the vanilla Club, then zeroes its damage.
        var club = new CustomItem(Club, "Club");
        var s = club.ItemDrop.m_itemData.m_shared;
        s.m_name = "Warden's Billy Club";
        s.m_description = "Does no harm. Staggers the guilty and marks them OFFENDER for all to see.";
        // A freshly constructed DamageTypes has every damage at zero; the attack force of 120
        // keeps the push.
        s.m_damages = new HitData.DamageTypes();
        s.m_attackForce = 120f;
        s.m_useDurability = false;
        // The tint is scaled by 0.8 on every component, alpha included, before it is handed to
        // Recolour.
        Recolour(club.ItemPrefab, tint * 0.8f);
        WardenModels.Apply(club.ItemPrefab, "club");
        SetIcon(s, "icon_club");
        ItemManager.Instance.AddItem(club);

        /// The Warden's other prefabs, then building pieces and pets.
        WardenSearch.AddPrefab();
        InspectionNotice.Add();
        OfficeBoard.Add();
        Building.BastionWard.Add();
        Building.Oblitereturn.Add();
        Pets.Sansa.AddPrefab();
        Pets.SansasBone.Add();
        Pets.Capybara.AddPrefab();
        Building.TravelingTraders.Add();

        Plugin.Log.LogInfo("Realm Warden items added.");
    }

    private static void AddArmour(string name, string basePrefab, string display, string description, Color tint)
    {
        var item = new CustomItem(name, basePrefab);
        var s = item.ItemDrop.m_itemData.m_shared;
        s.m_name = display;
        s.m_description = description;
        s.m_setName = "";
        s.m_setSize = 0;
        s.m_equipStatusEffect = null;
        s.m_useDurability = false;
        // This tint is overwritten with null below for the Regalia when the skinned coat is used.
        if (s.m_armorMaterial) s.m_armorMaterial = Tinted(s.m_armorMaterial, tint);
        if (name == Regalia && WardenSkinned.Has(WardenSkinned.Coat) && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            /// When the skinned coat is available it is the only hull drawn: the item's
            /// nested renderers and everything under its attach points are switched off.
            s.m_armorMaterial = null;
            foreach (var r in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
                if (r.transform != item.ItemPrefab.transform && r.transform.parent != item.ItemPrefab.transform) r.enabled = false;
            foreach (Transform tf in item.ItemPrefab.transform)
                if (tf.name.StartsWith("attach")) foreach (var r in tf.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        }
        // Recolour also reaches renderers disabled above, since it includes inactive children.
        Recolour(item.ItemPrefab, tint);
        if (name == Regalia) SetIcon(s, "icon_regalia");
        ItemManager.Instance.AddItem(item);
    }

    private static void SetIcon(ItemDrop.ItemData.SharedData s, string asset)
    {
        var icon = WardenModels.LoadIcon(asset);
        // If the icon asset fails to load, the cloned vanilla icons are kept.
        if (icon) s.m_icons = new[] { icon };
    }

    private static readonly Dictionary<Material, Material> Cache = new();

    private static void Recolour(GameObject prefab, Color tint)
    {
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue; /// particle effects keep their materials
            // Null material slots are passed through, so each array keeps its length and slot
            // order.
            r.sharedMaterials = r.sharedMaterials
                .Select(m => m ? Tinted(m, tint) : m)
                .ToArray();
        }
    }

    /// Materials are shared between prefabs, so each one is copied once before
    /// tinting and the copy is cached.
    private static Material Tinted(Material m, Color tint)
    {
        if (Cache.TryGetValue(m, out var cached)) return cached;
        var tinted = new Material(m) { name = m.name + "_warden" };
        // Shaders without _Color still get a copy, untinted, and that copy is cached like any
        // other.
        if (tinted.HasProperty("_Color")) tinted.color = tinted.color * tint;
        Cache[m] = tinted;
        return tinted;
    }
}
