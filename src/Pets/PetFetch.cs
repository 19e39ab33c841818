using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Bellero.Pets;

/// <summary>
/// Tamed animals bring back what they kill. The game decides drops when a character
/// dies, and the hunter is whatever dealt the last hit - so a tamed wolf's boar kill is
/// stamped with the wolf as attacker. Those drops are delivered to the player the animal
/// follows, or the nearest player. A player's own kills are untouched, and far-off kills
/// keep their drops where they fall rather than teleporting meat across the map.
/// </summary>
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
internal static class PetFetch {
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<float> Range;
    private static readonly AccessTools.FieldRef<CharacterDrop, Character> CharacterOf =
        AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");
    private static readonly AccessTools.FieldRef<CharacterDrop, bool> DropsEnabled =
        AccessTools.FieldRefAccess<CharacterDrop, bool>("m_dropsEnabled");
    private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
        AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

    public static void Bind(ConfigFile cfg) {
        Enabled = cfg.Bind("Pets", "FetchKills", false,
            "When a tamed animal kills a creature, its drops are delivered to the player the animal follows (or the nearest player).");
        Range = cfg.Bind("Pets", "FetchRange", 50f,
            "How far (metres) the player may be from the kill for the drops to be delivered; further away they drop at the body.");
    }

    private static bool Prefix(CharacterDrop __instance) {
        // Only bodies that would drop anything are redirected.
        if (!Enabled.Value || !DropsEnabled(__instance)) return true;
        Character killed = CharacterOf(__instance);
        if (!killed || killed.IsPlayer()) return true;
        Character killer = LastHit(killed)?.GetAttacker();
        // Only a tamed, non-player last attacker counts; player kills and untamed kills drop
        // normally.
        if (!killer || killer.IsPlayer() || !killer.IsTamed()) return true;
        Player owner = Destination(killer, killed.transform.position);
        // With no live player in range, the original drops at the body.
        if (!owner) return true;

        var drops = __instance.GenerateDropList();
        // In front of the player, 0.6 m ahead and 0.4 m up, so items do not spawn inside them.
        Vector3 at = owner.transform.position + owner.transform.forward * 0.6f + Vector3.up * 0.4f;
        CharacterDrop.DropItems(drops, at, 0.4f, false);
        Plugin.Log.LogInfo($"Pet fetch: {killer.GetHoverName()} brought {killed.GetHoverName()}'s drops ({drops.Sum(d => d.Value)} items) to {owner.GetPlayerName()}.");
        // Skips the original so the drops are not made twice.
        return false;
    }

    private static Player Destination(Character pet, Vector3 killAt) {
        // Any setting under 5 m is treated as 5 m.
        float range = Mathf.Max(5f, Range.Value);
        GameObject follow = pet.GetComponent<MonsterAI>()?.GetFollowTarget();
        Player owner = follow ? follow.GetComponent<Player>() : null;
        // The followed player wins if alive and in range; otherwise the nearest live player in
        // range.
        if (owner && !owner.IsDead() && Vector3.Distance(owner.transform.position, killAt) <= range)
            return owner;
        return Player.GetAllPlayers()
            .Where(p => p && !p.IsDead() && Vector3.Distance(p.transform.position, killAt) <= range)
            .OrderBy(p => Vector3.Distance(p.transform.position, killAt))
            .FirstOrDefault();
    }
}
