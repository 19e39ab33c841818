using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Bellero.World
{
    /// <summary>
    /// Less smoke where it hangs - by fires, kilns and stoves: three knobs, all purely visual.
    ///
    /// Lifetime shortens each puff (and its fade), Interval spaces the puffs out, and MaxPuffs
    /// fades the oldest puffs once the world holds that many.
    /// </summary>
    internal static class LessSmoke
    {
        public static ConfigEntry<float> Lifetime;
        public static ConfigEntry<float> Interval;
        public static ConfigEntry<int> MaxPuffs;
        private static bool _logged;

        public static void Bind(ConfigFile cfg)
        {
            Lifetime = cfg.Bind("Smoke", "Lifetime", 0.2f,
                "How long a smoke puff lasts, as a share of the game's normal time (1 = normal, 0.2 = a fifth).");
            MaxPuffs = cfg.Bind("Smoke", "MaxPuffs", 40,
                "Most smoke puffs in the world at once (0 = the game's own limit).");
            Interval = cfg.Bind("Smoke", "Interval", 1.5f,
                "Time between puffs, as a multiple of the normal time (1 = normal, 2 = half as many).");
        }

        [HarmonyPatch(typeof(Smoke), "Awake")]
        private static class ShortLived
        {
            private static void Postfix(Smoke __instance)
            {
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogInfo($"Smoke: normal puff lasts {__instance.m_ttl:0.#} s (fade {__instance.m_fadetime:0.#} s); "
                        + $"now x{Lifetime.Value}, limit {(MaxPuffs.Value > 0 ? MaxPuffs.Value.ToString() : "unchanged")}");
                }
                // The share is clamped to 0.05 to 1, so the setting can only shorten puffs, never
                // remove them or make them longer.
                float share = Mathf.Clamp(Lifetime.Value, 0.05f, 1f);
                __instance.m_ttl *= share;
                // E.g. ttl 10 s with share 0.2 gives ttl 2 s and a fade of at most 1 s; the fade
                // is never pushed below 0.5 s unless it was already shorter.
                __instance.m_fadetime = Mathf.Min(__instance.m_fadetime, Mathf.Max(0.5f, __instance.m_ttl * 0.5f));
            }
        }

        [HarmonyPatch(typeof(SmokeSpawner), "Awake")]
        private static class FewerPuffs
        {
            private static void Postfix(SmokeSpawner __instance)
            {
                // Clamped to 1 to 5, so puffs are never spawned more often than normal.
                __instance.m_interval *= Mathf.Clamp(Interval.Value, 1f, 5f);
            }
        }

        [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
        private static class AtMost
        {
            private static void Prefix()
            {
                // 0 or less leaves the game's own limit in charge.
                if (MaxPuffs.Value <= 0)
                    return;
                // Fade up to four of the oldest puffs to get back under the limit.
                for (int i = 0; i < 4 && Smoke.GetTotalSmoke() >= MaxPuffs.Value; i++)
                    Smoke.FadeOldest();
            }
        }
    }
}
