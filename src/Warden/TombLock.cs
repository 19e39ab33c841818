/*
 * When the local player's own tombstone is set up, a Harmony postfix flags its ZDO as locked, but
 * only if the server has confirmed them as admin or LockEveryone is on. A prefix on Interact then
 * lets a flagged tombstone open only for its owner or a confirmed admin. Bind must run before any
 * tombstone is set up, because the postfix reads LockEveryone whenever AdminConfirmed is false.
 */
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Bellero.Warden;

/// Lock a tombstone to its owner and admins at the moment of death:
/// nobody else can open it.
internal static class TombLock
{
    private const string Key = "bh_locked";

    public static ConfigEntry<bool> LockEveryone;

    public static void Bind(ConfigFile cfg)
    {
        LockEveryone = cfg.Bind(
            "Tombstones", "LockEveryone", false,
            "Lock every player's tombstone to its owner and admins (admins' tombstones are always locked).");
    }

    private static readonly MethodInfo GetOwner =
        AccessTools.Method(typeof(TombStone), "GetOwner");

    private static readonly AccessTools.FieldRef<TombStone, ZNetView> View =
        AccessTools.FieldRefAccess<TombStone, ZNetView>("m_nview");

    [HarmonyPatch(typeof(TombStone), "Setup")]
    private static class LockOnDeath
    {
        private static void Postfix(TombStone __instance, long ownerUID)
        {
            var me = Player.m_localPlayer;
            // Only the owner's own client writes the flag; Setup calls for other players'
            // tombstones return here.
            if (!me || ownerUID != me.GetPlayerID()) return;
            if (!WardenAccess.AdminConfirmed && !LockEveryone.Value) return;
            var zdo = View(__instance)?.GetZDO();
            zdo?.Set(Key, true);
        }
    }

    [HarmonyPatch(typeof(TombStone), "Interact")]
    private static class OnlyOwnerOrAdmin
    {
        private static bool Prefix(TombStone __instance, ref bool __result)
        {
            var zdo = View(__instance)?.GetZDO();
            if (zdo == null || !zdo.GetBool(Key)) return true;

            // GetOwner is private, so it is invoked by reflection and the boxed result is unboxed
            // to long.
            var owner = (long)GetOwner.Invoke(__instance, null);
            var me = Player.m_localPlayer;
            if (me && (owner == me.GetPlayerID() || WardenAccess.AdminConfirmed)) return true;

            if (me) me.Message(MessageHud.MessageType.Center, "<color=#ff4040>Sealed by the Realm Warden.</color>");
            // Returning false skips the original Interact, so __result set here is what callers
            // see.
            __result = false;
            return false;
        }
    }
}
