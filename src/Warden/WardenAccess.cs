using HarmonyLib;

namespace Bellero.Warden;

/// Admin-gated, wearer-bound power: while you're wearing the Warden's Regalia and the
/// server has confirmed you're an admin, wards and private chests open for you,
/// in your own session only.
internal static class WardenAccess
{
    /// <summary>
    /// Cleared on every spawn and set only once the server replies, so access is off until
    /// confirmed.
    /// </summary>
    public static bool AdminConfirmed;

    public static bool Active()
    {
        var me = Player.m_localPlayer;
        // Both checks must hold: admin status alone does nothing without the Regalia on.
        return AdminConfirmed && me && WardenVisuals.IsWarden(me.GetComponent<VisEquipment>());
    }

    /// Ward interiors.
    [HarmonyPatch(typeof(PrivateArea), "CheckAccess")]
    private static class Wards
    {
        private static void Postfix(ref bool __result)
        {
            // Only widens access: a result already granted is never touched, and nothing is ever
            // denied.
            if (!__result && Active()) __result = true;
        }
    }

    /// Private chests.
    [HarmonyPatch(typeof(Container), "CheckAccess")]
    private static class PrivateChests
    {
        private static void Postfix(ref bool __result)
        {
            if (!__result && Active()) __result = true;
        }
    }

    /// Ask the server once per arrival whether we're an admin.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class AskOnSpawn
    {
        private static void Postfix(Player __instance)
        {
            // A host or dedicated server has no server to ask, and remote players' spawns must not
            // reset this flag.
            if (__instance != Player.m_localPlayer || !ZNet.instance || ZNet.instance.IsServer()) return;
            AdminConfirmed = false;
            WardenNet.AskServer("whoami", 0f);
        }
    }
}
