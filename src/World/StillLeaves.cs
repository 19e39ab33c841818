using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace Bellero.World;

// Falling leaves are a continuous particle effect on trees. Once the prefabs are registered, the leaf
// effects of the chosen trees are switched off in the prefabs themselves. With FallingLeaves = true
// nothing is changed.
internal static class StillLeaves
{
    public static ConfigEntry<bool> FallingLeaves;
    public static ConfigEntry<string> Trees;

    public static void Bind(ConfigFile cfg)
    {
        FallingLeaves = cfg.Bind("Trees", "FallingLeaves", false,
            "Leaves drifting down from beech trees all the time. Off saves a lot of frame rate in Meadows " +
            "forests; leaves still fly when a tree is hit. Needs a restart.");
        Trees = cfg.Bind("Trees", "LeafTrees", "",
            "Trees whose drifting leaves are switched off (start of the prefab name, comma separated, " +
            "e.g. Beech,Oak). Empty = every tree.");

        PrefabManager.OnPrefabsRegistered += Apply;
    }

    private static void Apply()
    {
        // Nothing is changed when falling leaves are wanted, and nothing can be changed before the
        // scene holding the prefabs exists.
        if (FallingLeaves.Value || !ZNetScene.instance) return;

        // An empty or all-blank setting leaves the filter empty, and an empty filter matches every
        // tree. For example " Beech, ,Oak" becomes [Beech, Oak].
        var filter = Trees.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        var treeKinds = 0;
        var effectsOff = 0;
        var names = new List<string>();
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            // Names are matched by their start and with case counted, so "Beech" also takes
            // "Beech_small1".
            if (!prefab || (filter.Length > 0 && !filter.Any(n => prefab.name.StartsWith(n)))) continue;
            // Only prefabs with a TreeBase count, so a rock whose name starts with a filter entry
            // is left alone.
            if (!prefab.GetComponent<TreeBase>()) continue;

            var any = false;
            // Inactive children are searched too, so effects that start off hidden are caught as
            // well.
            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var go = ps.gameObject;
                // A child object that holds nothing but the particle system is switched off whole;
                // anywhere else only the emission is stopped, so the other components stay active.
                if (go != prefab && go.GetComponents<Component>()
                        .All(c => c is Transform || c is ParticleSystem || c is ParticleSystemRenderer))
                {
                    go.SetActive(false);
                }
                else
                {
                    // Both playOnAwake and emission are turned off. A copy spawned from the prefab
                    // then neither starts nor emits, even if something else plays it.
                    var main = ps.main;
                    main.playOnAwake = false;
                    var emission = ps.emission;
                    emission.enabled = false;
                }
                any = true;
                // Every particle system on a matching tree is counted, not only the leaf ones.
                effectsOff++;
            }
            if (any) { treeKinds++; names.Add(prefab.name); }
        }
        if (effectsOff > 0)
            Plugin.Log.LogInfo($"Still leaves: switched off {effectsOff} leaf effects on {treeKinds} kinds of tree " +
                $"({string.Join(", ", names)}).");
    }
}
