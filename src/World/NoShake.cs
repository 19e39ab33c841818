using BepInEx.Configuration;
using HarmonyLib;

namespace Bellero.World
{
    /// <summary>
    /// Turns off the world's camera shake for the player: every shake that goes through
    /// GameCamera.AddShake. Client side only.
    /// </summary>
    internal static class NoShake
    {
        public static ConfigEntry<bool> Enabled;

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Accessibility", "NoCameraShake", false,
                "Stop every camera shake in the world (boss summons, slams, explosions, quakes)."
                + " Valheim's own Camera shake setting only covers being hurt: switch that off too."
                + " Your own game only; works at once.");
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.AddShake))]
        private static class Shake
        {
            /// <summary>
            /// Returning false skips AddShake; before Bind has run, shakes still go through.
            /// </summary>
            private static bool Prefix()
            {
                return Enabled == null || !Enabled.Value;
            }
        }
    }
}
