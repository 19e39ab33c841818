using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Bellero.Pets
{
    /// <summary>
    /// Swaps a capybara's base_attack triggers for ones whose clip, learned from what the
    /// animator actually plays, is among the configured attacks.
    /// </summary>
    internal static class AttackPick
    {
        private const string Trigger = "base_attack";

        private static bool Wanted(string clip)
        {
            return Capybara.Attacks.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)
                .Any(w => clip.EndsWith(w, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>clip name per trigger, learned from the boar's own plays</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Clip = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>which trigger was played, and when, waiting for the clip to show</summary>
        private static readonly System.Collections.Generic.Dictionary<CapybaraMood, (string trigger, float at)> Pending
            = new System.Collections.Generic.Dictionary<CapybaraMood, (string, float)>();

        [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetTrigger))]
        private static class Swap
        {
            private static void Prefix(ZSyncAnimation __instance, ref string name)
            {
                // Only triggers named base_attack or base_attackN are touched; any other trigger
                // passes through unchanged.
                if (name == null || !name.StartsWith(Trigger)) return;
                CapybaraMood mood = __instance.GetComponent<CapybaraMood>();
                if (!mood) return;

                // Once any learned trigger plays a wanted clip, every attack picks at random among
                // those triggers and nothing further is explored.
                System.Collections.Generic.List<string> attacks = Clip
                    .Where(kv => Wanted(kv.Value)).Select(kv => kv.Key).ToList();
                if (attacks.Count > 0) name = attacks[Random.Range(0, attacks.Count)];
                else if (Clip.TryGetValue(name, out string askedClip) && !Wanted(askedClip))
                {
                    // The asked trigger is known to play an unwanted clip, so one of base_attack0
                    // to base_attack3 not yet learned is tried instead; with all four learned the
                    // name stays as asked.
                    System.Collections.Generic.List<string> untried =
                        Enumerable.Range(0, 4).Select(i => Trigger + i).Where(t => !Clip.ContainsKey(t)).ToList();
                    if (untried.Count > 0) name = untried[Random.Range(0, untried.Count)];
                }
                // A trigger with no learned clip yet is queued per capybara, and a later queue
                // entry replaces an earlier one.
                if (!Clip.ContainsKey(name)) Pending[mood] = (name, Time.time);
            }
        }

        /// <summary>
        /// Called from Update: once the clip shows, remember which BAttack clip the
        /// trigger plays.
        /// </summary>
        public static void Learn(CapybaraMood mood)
        {
            // The 0.35 second wait gives the animator time to enter the clip; looking sooner would
            // still see the previous state.
            if (Pending.Count == 0 || !Pending.TryGetValue(mood, out (string trigger, float at) asked)
                || Time.time < asked.at + 0.35f) return;
            Pending.Remove(mood);
            Animator an = mood.GetComponentInChildren<Animator>();
            if (!an) return;
            // Both the current and the next clip are checked, so a clip still in transition
            // counts; only clip names starting with BAttack are learned.
            string playing = an.GetCurrentAnimatorClipInfo(0).Concat(an.GetNextAnimatorClipInfo(0))
                .Select(ci => ci.clip ? ci.clip.name : null).FirstOrDefault(n => n != null && n.StartsWith("BAttack"));
            // The first clip seen for a trigger is kept and never overwritten, even if another
            // peer or capybara later sees a different one.
            if (playing == null || Clip.ContainsKey(asked.trigger)) return;
            Clip[asked.trigger] = playing;
            Plugin.Log.LogInfo($"Capybara: {asked.trigger} plays {playing}" + (Wanted(playing) ? " (used from now on)" : ""));
        }
    }
}
