// Stand-in for the Ranching mod's part Bellero uses: its skill, kept on each player's ZDO as "Ranching Skill" (0..1),
// raised through the "Ranching IncreaseSkill" RPC and the raiseskill command, and its "Taming Factor" setting.
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Ranching
{
    [BepInPlugin(Guid, "Ranching", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class RanchingPlugin : BaseUnityPlugin
    {
        public const string Guid = "org.bepinex.plugins.ranching";
        private const string SkillKey = "Ranching Skill";
        public static ConfigEntry<float> TamingFactor;

        private void Awake()
        {
            TamingFactor = Config.Bind("2 - Ranching", "Taming Factor", 2f, "How much faster creatures are tamed at skill level 100.");
            CommandManager.Instance.AddConsoleCommand(new RaiseSkill());
            new Harmony(Guid).Patch(AccessTools.Method(typeof(Player), nameof(Player.OnSpawned)), postfix: new HarmonyMethod(typeof(RanchingPlugin), nameof(Spawned)));
        }

        // Each player takes skill experience through the RPC; a factor of 1 is a tenth of a level.
        private static void Spawned(Player __instance)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview && nview.IsValid()) nview.Register<int>("Ranching IncreaseSkill", (sender, factor) => Raise(nview, factor * 0.1f));
        }

        private static float Raise(ZNetView nview, float levels)
        {
            float skill = Mathf.Clamp01(nview.GetZDO().GetFloat(SkillKey, 0f) + levels / 100f);
            nview.GetZDO().Set(SkillKey, skill);
            return skill * 100f;
        }

        private class RaiseSkill : Jotunn.Entities.ConsoleCommand
        {
            public override string Name => "raiseskill";
            public override string Help => "[skill] [amount] - raises the local player's skill (Ranching) by levels";
            public override bool IsCheat => true;

            public override void Run(string[] args)
            {
                ZNetView nview = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
                if (args.Length < 2 || args[0] != "Ranching" || !nview || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float n))
                { Console.instance?.Print("usage: raiseskill Ranching LEVELS"); return; }
                Console.instance?.Print("Ranching skill: " + Raise(nview, n).ToString("0.#", CultureInfo.InvariantCulture));
            }
        }
    }
}
