using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Bellero.Pets
{
    /// <summary>Ranching's skill, by soft dependency: the skill of the
    /// nearest player speeds up deer taming. Found by Ranching's own
    /// config entry (GUID + "2 - Ranching"/"Taming Factor").</summary>
    internal static class Ranching
    {
        private const string Guid = "org.bepinex.plugins.ranching";
        private static bool _looked;
        private static ConfigEntryBase _factor;

        private static bool Installed()
        {
            if (!_looked)
            {
                // Looked up once; a Ranching installed or configured after the first call is not
                // seen.
                _looked = true;
                if (Chainloader.PluginInfos.TryGetValue(Guid, out BepInEx.PluginInfo pi) && pi.Instance)
                {
                    var def = new ConfigDefinition("2 - Ranching", "Taming Factor");
                    // Without the Taming Factor entry the skill is ignored even when Ranching is
                    // loaded.
                    if (pi.Instance.Config.ContainsKey(def)) _factor = pi.Instance.Config[def];
                }
                Plugin.Log.LogInfo(_factor != null
                    ? "Tame deer: Ranching's skill speeds up deer taming."
                    : "Tame deer: no Ranching skill (deer tame at the usual speed).");
            }
            return _factor != null;
        }

        /// <summary>How fast this deer's taming runs right now: 1.0
        /// without Ranching, no nearby player or a skill of 0, rising with
        /// the nearest player's skill and the Taming Factor.</summary>
        public static float Rate(Vector3 at)
        {
            if (!Installed()) return 1f;
            // Only a player within 10 units counts.
            var player = Player.GetClosestPlayer(at, 10f);
            var nview = player ? player.GetComponent<ZNetView>() : null;
            if (!nview || !nview.IsValid()) return 1f;
            var skill = nview.GetZDO().GetFloat("Ranching Skill", 0f);
            // A non-float config value falls back to a factor of 2.
            var factor = _factor.BoxedValue is float f ? f : 2f;
            // Now and then ask Ranching to raise the nearby player's skill.
            if (Random.Range(0, 10) == 0) nview.InvokeRPC("Ranching IncreaseSkill", new object[] { 7 });
            // Example: skill 0.5 with factor 3 gives 1 + 0.5 × 2 = 2. A factor below 1 slows
            // taming, floored at 0.1.
            return Mathf.Max(0.1f, 1f + skill * (factor - 1f));
        }
    }
}
