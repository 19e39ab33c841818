using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using Object = UnityEngine.Object;

namespace Bellero.Pets;

// A wolf/lox told to "stay" may chase and attack (it stays tamed) but will not run off
// chasing something forever: beyond StayRadius of where it was commanded it walks back,
// instead of ranging the 10 m its patrol point and 20 m give-up range otherwise allow.
internal static class StayHome
{
    public static ConfigEntry<float> Radius;
    public static void Bind(ConfigFile cfg) => Radius = cfg.Bind("Pets", "StayRadius", 5f,
        "How far (metres) a tame told to stay may wander from where it was told; after a chase it " +
        "heads straight back. 0 = the game's own (a wolf roams 10 m and only returns from 20 m).");

    private delegate bool PatrolDel(BaseAI ai, out Vector3 point);
    private delegate bool MoveDel(BaseAI ai, float dt, Vector3 point, float dist, bool run);
    private static readonly PatrolDel GetPatrolPoint = AccessTools.MethodDelegate<PatrolDel>(
        AccessTools.Method(typeof(BaseAI), "GetPatrolPoint"));
    private static readonly MoveDel MoveTo = AccessTools.MethodDelegate<MoveDel>(
        AccessTools.Method(typeof(BaseAI), "MoveTo"));

    // the wander end of IdleMovement only - chasing and combat are untouched
    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    private static class Idle
    {
        // tames only: the random wander range is capped around the patrol point for this
        // call and restored afterwards
        private static bool Prefix(BaseAI __instance, float dt, Character ___m_character, out float __state)
        {
            __state = -1f;
            float cap = Radius.Value;
            // A radius of 0 or less, an untamed creature or a missing patrol point falls through
            // to the game's own behaviour.
            if (cap <= 0f || !___m_character || !___m_character.IsTamed()
                || !GetPatrolPoint.Invoke(__instance, out Vector3 point)) return true;
            float drift = Utils.DistanceXZ(point, __instance.transform.position);
            if (drift > cap)
            {
                // it was taken further out than that: walk straight back, running when far
                MoveTo.Invoke(__instance, dt, point, cap * 0.4f, drift > cap * 3f);
                // Skipping the original keeps the wander from pulling it away again.
                return false;
            }
            __state = __instance.m_randomMoveRange;
            // 0.8 of the radius, e.g. 4 m of 5, keeps a wander target inside the limit.
            __instance.m_randomMoveRange = Mathf.Min(__state, cap * 0.8f);
            return true;
        }
        private static void Postfix(BaseAI __instance, float __state)
        {
            // -1 marks that nothing was changed, so nothing is restored.
            if (__state >= 0f) __instance.m_randomMoveRange = __state;
        }
    }
}
