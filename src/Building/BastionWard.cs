/*
 * Adds a hammer piece cloned from the guard stone, tints it, and marks it with a BastionWard
 * component. Two Harmony patches act on that marker. Damage RPCs on building pieces are dropped
 * when the piece sits horizontally inside an enabled marked ward and the hit came from a
 * non-player attacker. Other hits in range go through and are logged at most once a second. Anyone
 * gets local access to a marked ward, and Bind adds an optional setting that traces every hit.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellero.Building;

// A ward whose bubble also keeps creatures from knocking down what its owner has built.
// It blocks damage from creatures and leaves player damage alone.
internal class BastionWard : MonoBehaviour
{
    public const string PieceName = "BH_BastionWard";
    private const string Title = "Bastion Ward";

    public static ConfigEntry<bool> Debug;

    private static readonly Color Glow = new Color(0.45f, 0.75f, 1f);
    /// <summary>
    /// Compared with a ZDO's prefab hash to tell whether an attacker with no loaded Character is a
    /// player.
    /// </summary>
    private static readonly int PlayerHash = "Player".GetStableHashCode();

    /// <summary>
    /// Reflection accessor to the game's private static list of PrivateArea instances, which every
    /// protection check scans.
    /// </summary>
    private static readonly AccessTools.FieldRef<List<PrivateArea>> AllAreas =
        AccessTools.StaticFieldRefAccess<List<PrivateArea>>(AccessTools.Field(typeof(PrivateArea), "m_allAreas"));

    /// <summary>
    /// Delegate to the private IsEnabled method, so a ward that is switched off gives no
    /// protection.
    /// </summary>
    private static readonly Func<PrivateArea, bool> IsEnabled =
        AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));

    public static void Add()
    {
        PieceConfig config = new PieceConfig
        {
            Name = Title,
            Description = "A ward whose bubble also keeps creatures from damaging what you have built.",
            PieceTable = "Hammer",
            Category = "Misc",
            CraftingStation = "piece_workbench",
            Requirements = new[]
            {
                new RequirementConfig("TrophyEikthyr", 1, 0, true),
                new RequirementConfig("SurtlingCore", 1, 0, true),
                new RequirementConfig("Wood", 5, 0, true),
            },
        };

        // Cloning guard_stone means the prefab already carries the PrivateArea component that the
        // code below adjusts.
        CustomPiece piece = new CustomPiece(PieceName, "guard_stone", config);

        // The model is tinted; the connect effect is tinted on a cloned prefab of its own.
        GameObject prefab = piece.PiecePrefab;
        PrivateArea ward = prefab.GetComponent<PrivateArea>();
        if (ward)
        {
            ward.m_name = Title;
            Tint.Recolour(prefab, ward.m_model, 0.58f);

            if (ward.m_connectEffect)
            {
                // A cloned prefab gets the tint, so the connect effect of ordinary wards keeps its
                // own colour.
                GameObject connect = PrefabManager.Instance.CreateClonedPrefab("BH_BastionWard_connect", ward.m_connectEffect);
                if (connect)
                {
                    Tint.Recolour(connect, null, 0.58f);
                    ward.m_connectEffect = connect;
                }
            }
        }

        // Marker component that Protected, Trace and NoLockout look for to tell a Bastion Ward
        // from ordinary wards.
        prefab.AddComponent<BastionWard>();
        PieceManager.Instance.AddPiece(piece);
    }

    /// <summary>
    /// Height is ignored because distance is measured on the XZ plane only. A piece 9 m away
    /// sideways and 20 m up is still inside a 10 m radius. Every ward is scanned on each hit.
    /// </summary>
    private static bool Protected(Vector3 point)
    {
        foreach (PrivateArea area in AllAreas())
        {
            if (area && area.GetComponent<BastionWard>() && IsEnabled(area)
                && Utils.DistanceXZ(point, area.transform.position) < area.m_radius)
            {
                return true;
            }
        }

        return false;
    }

    // True when the hit came from a creature that is not a player (or from an attacker
    // that can no longer be identified), and false when there is no attacker at all.
    // Players stay out of this on purpose, because a building a player's ward covers
    // is still theirs to take a weapon to.
    private static bool FromCreature(HitData hit)
    {
        if (hit.m_attacker.IsNone())
        {
            return false;
        }

        // The Character is used when it is loaded locally.
        Character attacker = hit.GetAttacker();
        if (attacker)
        {
            return attacker is not Player;
        }

        // Otherwise the networked object's prefab decides, and a missing ZDO counts as a creature.
        ZDO zdo = ZDOMan.instance?.GetZDO(hit.m_attacker);
        return zdo == null || zdo.GetPrefab() != PlayerHash;
    }

    public static void Bind(ConfigFile cfg)
    {
        Debug = cfg.Bind("Dev", "WardDebug", false, "Log every hit on a building with the nearest Bastion Ward and what the ward decided (for finding why one let damage through).");
    }

    private static void Trace(WearNTear piece, HitData hit)
    {
        Vector3 at = piece.transform.position;
        List<PrivateArea> all = AllAreas();
        List<PrivateArea> bastions = all.Where(area => area && area.GetComponent<BastionWard>()).ToList();
        PrivateArea nearest = bastions.OrderBy(area => Utils.DistanceXZ(at, area.transform.position)).FirstOrDefault();

        Character attacker = hit.GetAttacker();
        Plugin.Log.LogInfo(
            $"WardDebug: hit on {piece.name} at {at:F0}, attacker {(attacker ? attacker.name : !hit.m_attacker.IsNone() ? "id " + hit.m_attacker : "none")}, creature={FromCreature(hit)}, "
            + $"areas={all.Count} bastions={bastions.Count}, nearest "
            + (nearest ? $"at {nearest.transform.position:F0} {Utils.DistanceXZ(at, nearest.transform.position):0} m, radius {nearest.m_radius}, on={IsEnabled(nearest)}" : "none")
            + $", protected={Protected(at)}, owner={piece.GetComponent<ZNetView>()?.IsOwner()}");
    }

    /// <summary>
    /// Shared by all pieces, so at most one allowed-hit line is written per second.
    /// </summary>
    private static float _nextLog;

    private static void LogAllowed(WearNTear piece, HitData hit)
    {
        if (Time.time < _nextLog)
        {
            return;
        }

        _nextLog = Time.time + 1f;
        string source = "nothing (no attacker: weather, fire, a falling tree or rock)";
        if (!hit.m_attacker.IsNone())
        {
            Character attacker = hit.GetAttacker();
            ZDO zdo = ZDOMan.instance?.GetZDO(hit.m_attacker);
            source = attacker
                ? (attacker is Player player ? "player " + player.GetPlayerName() : attacker.name)
                : zdo != null ? "prefab " + zdo.GetPrefab() : "unknown attacker";
        }

        Plugin.Log.LogInfo($"Bastion Ward: let a hit through on {piece.name} at {piece.transform.position:F0}: from {source}, type {hit.m_hitType}, {hit.GetTotalDamage():0} damage");
    }

    // Anyone has local access to a Bastion Ward.
    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.HaveLocalAccess))]
    private static class NoLockout
    {
        /// <summary>
        /// Only a denied result is changed, so access to ordinary wards is untouched.
        /// </summary>
        private static void Postfix(PrivateArea __instance, ref bool __result)
        {
            if (!__result && __instance.GetComponent<BastionWard>())
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    private static class CreaturesCannotDamage
    {
        /// <summary>
        /// Returning false skips the original RPC_Damage, so a blocked hit never reaches the piece.
        /// The trace runs first, so hits that are later blocked are logged too.
        /// </summary>
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            if (Debug != null && Debug.Value && hit != null)
            {
                Trace(__instance, hit);
            }

            // A null hit and a piece outside every enabled Bastion Ward both go to the game
            // unchanged.
            if (hit == null || !Protected(__instance.transform.position))
            {
                return true;
            }

            if (FromCreature(hit))
            {
                return false;
            }

            // Hits still protected at this point came from a player or had no attacker.
            LogAllowed(__instance, hit);
            return true;
        }
    }
}
