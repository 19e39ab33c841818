using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace Bellero.Building;

// Beds that anyone can use, with more than one person in them at a time. When a configured bed
// has an owner, every player's use of it is handled here. The bed still keeps its owner, and
// the owner's name stays on it.
internal static class SharedBed
{
    public static ConfigEntry<string> Beds;
    public static ConfigEntry<float> Apart;
    public static ConfigEntry<int> Places;

    public static void Bind(ConfigFile cfg)
    {
        // Matched case-insensitively against the prefab name, with spaces around each name
        // trimmed.
        Beds = cfg.Bind("Beds", "SharedBeds", "piece_bed02",
            "Beds anyone can sleep in, several at once side by side (prefab names, comma separated; piece_bed02 is the Dragon Bed). Empty = off.");

        Apart = cfg.Bind("Beds", "SideBySide", 0.55f,
            "How far (metres) each sleeper lies from the middle of a shared bed.");

        Places = cfg.Bind("Beds", "Places", 2,
            "How many can sleep in a shared bed at once (1 to 3).");
    }

    private delegate bool Check(Bed bed, Player p);

    private static readonly Check Exposure =
        AccessTools.MethodDelegate<Check>(AccessTools.Method(typeof(Bed), "CheckExposure"));
    private static readonly Check Enemies =
        AccessTools.MethodDelegate<Check>(AccessTools.Method(typeof(Bed), "CheckEnemies"));
    private static readonly Check Fire =
        AccessTools.MethodDelegate<Check>(AccessTools.Method(typeof(Bed), "CheckFire"));
    private static readonly Check Wet =
        AccessTools.MethodDelegate<Check>(AccessTools.Method(typeof(Bed), "CheckWet"));
    private static readonly System.Func<Bed, long> Owner =
        AccessTools.MethodDelegate<System.Func<Bed, long>>(AccessTools.Method(typeof(Bed), "GetOwner"));
    private static readonly System.Func<Bed, string> OwnerName =
        AccessTools.MethodDelegate<System.Func<Bed, string>>(AccessTools.Method(typeof(Bed), "GetOwnerName"));

    private static bool IsShared(Bed bed) =>
        bed && !string.IsNullOrWhiteSpace(Beds.Value) &&
        Beds.Value.Split(',').Any(n => n.Trim().Equals(Utils.GetPrefabName(bed.gameObject), System.StringComparison.OrdinalIgnoreCase));

    // Sleeping sets the spawn point. A bed is your current one when its spawn point matches yours.
    private static bool IsCurrent(Bed bed) =>
        Vector3.Distance(bed.GetSpawnPoint(), Game.instance.GetPlayerProfile().GetCustomSpawnPoint()) < 1f;

    // The sleeping spots are children added under the bed's spawn point and spread sideways.
    // Their positions are set again on every use, so a changed Places or SideBySide takes effect.
    private static List<Transform> Spots(Bed bed)
    {
        // The value is clamped here, so an out-of-range setting never makes more than 3 spots or
        // fewer than 1.
        int count = Mathf.Clamp(Places.Value, 1, 3);
        var spots = new List<Transform>();
        for (int i = 0; i < count; i++)
        {
            string name = "BH_bedspot" + i;
            var t = bed.m_spawnPoint.Find(name);
            if (!t)
            {
                t = new GameObject(name).transform;
                t.SetParent(bed.m_spawnPoint, false);
                t.localRotation = Quaternion.identity;
            }
            // Spots spread evenly from -Apart to +Apart. With 3 places and 0.55 they sit at -0.55,
            // 0 and 0.55. A single spot sits in the middle.
            float x = count == 1 ? 0f : (i - (count - 1) / 2f) * 2f * Apart.Value / (count - 1);
            t.localPosition = new Vector3(x, 0f, 0f);
            spots.Add(t);
        }
        return spots;
    }

    private static Transform FreeSpot(Bed bed, Player me)
    {
        var others = Player.GetAllPlayers().Where(p => p && p != me).ToList();
        // A spot counts as taken when any other player stands within 0.4 m of it. The first free
        // spot in order is returned.
        return Spots(bed).FirstOrDefault(s => !others.Any(p => Vector3.Distance(p.transform.position, s.position) < 0.4f));
    }

    [HarmonyPatch(typeof(Bed), "Interact")]
    private static class Use
    {
        [UsedImplicitly]
        private static bool Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result)
        {
            // Repeat presses, unshared beds, unowned beds and non-players fall through to the
            // game's own handling.
            if (repeat || !IsShared(__instance) || Owner(__instance) == 0L || human is not Player player)
                return true; // vanilla for unshared or unowned beds

            // Every path below returns false, so the original never runs. __result is always
            // false.
            __result = false;

            // The first use only sets the spawn point, after the exposure check. Sleeping needs a
            // second use.
            if (!IsCurrent(__instance))
            {
                if (!Exposure(__instance, player)) return false;
                Game.instance.GetPlayerProfile().SetCustomSpawnPoint(__instance.GetSpawnPoint());
                human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
                return false;
            }

            if (!EnvMan.CanSleep())
            {
                human.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
                return false;
            }

            // Fire is checked after enemies and exposure, so the player sees the first failing
            // check's message.
            if (!Enemies(__instance, player) || !Exposure(__instance, player) ||
                !Fire(__instance, player) || !Wet(__instance, player))
                return false;

            var spot = FreeSpot(__instance, player);
            if (!spot)
            {
                human.Message(MessageHud.MessageType.Center, "There's no room left in this bed.");
                return false;
            }

            // Attach at a free spot so that sleepers lie side by side.
            human.AttachStart(spot, __instance.gameObject, true, true, false, "attach_bed",
                new Vector3(0f, 0.5f, 0f));
            return false;
        }
    }

    // A shared bed shows its owner's name. Every player sees the sleep or set-spawn prompt.
    [HarmonyPatch(typeof(Bed), "GetHoverText")]
    private static class Hover
    {
        [UsedImplicitly]
        private static bool Prefix(Bed __instance, ref string __result)
        {
            // Only owned shared beds are overridden, in the same way as Interact.
            if (!IsShared(__instance) || Owner(__instance) == 0L) return true;
            __result = Localization.instance.Localize(
                OwnerName(__instance) + "'s $piece_bed\n[<color=yellow><b>$KEY_Use</b></color>] " +
                (IsCurrent(__instance) ? "$piece_bed_sleep" : "$piece_bed_setspawn"));
            return false;
        }
    }
}
