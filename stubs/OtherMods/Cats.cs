// Stand-in for the Cats mod's part Bellero uses: its tameable cat CT_Cat (a small wolf-built animal) that can lie down (Cat_LieLong).
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Cats
{
    [BepInPlugin(Guid, "Cats", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class CatsPlugin : BaseUnityPlugin
    {
        public const string Guid = "cats";
        private static GameObject s_holder;

        private void Awake()
        {
            s_holder = new GameObject("CatsPrefabs");
            s_holder.SetActive(false);
            DontDestroyOnLoad(s_holder);
            new Harmony(Guid).Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(CatsPlugin), nameof(AddCat)));
        }

        // The game's wolf, small and friendly, with its own name and a controller that also holds the lying pose.
        private static void AddCat(ZNetScene __instance)
        {
            GameObject wolf = __instance.GetPrefab("Wolf");
            if (!wolf || __instance.GetPrefab("CT_Cat")) return;
            GameObject cat = Instantiate(wolf, s_holder.transform, false);
            cat.name = "CT_Cat";
            cat.transform.localScale = Vector3.one * 0.5f;
            Character c = cat.GetComponent<Character>();
            Localization.instance.AddWord("enemy_ct_cat", "Cat");
            c.m_name = "$enemy_ct_cat";
            c.m_faction = Character.Faction.Animals;
            c.m_health = 30f;
            cat.GetComponent<MonsterAI>().m_enableHuntPlayer = false;
            Animator anim = cat.GetComponentInChildren<Animator>(true);
            anim.runtimeAnimatorController = new RuntimeAnimatorController
            {
                name = "CT_Cat_controller",
                animationClips = (anim.runtimeAnimatorController ? anim.runtimeAnimatorController.animationClips : new AnimationClip[0]).Append(LieLong(anim.transform)).ToArray(),
            };
            __instance.m_prefabs.Add(cat);
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(__instance)[cat.name.GetStableHashCode()] = cat;
        }

        // Lying down: over half a second the hips sink near the ground and the legs fold under, then it stays so.
        private static AnimationClip LieLong(Transform root)
        {
            var clip = new AnimationClip { name = "Cat_LieLong", wrapMode = WrapMode.Once };
            foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
            {
                string path = bone.name;
                for (Transform t = bone.parent; t && t != root; t = t.parent) path = t.name + "/" + path;
                if (bone.name == "Hips")
                    clip.SetCurve(path, typeof(Transform), "localPosition.y", new AnimationCurve(new Keyframe(0f, bone.localPosition.y), new Keyframe(0.5f, bone.localPosition.y * 0.3f), new Keyframe(2f, bone.localPosition.y * 0.3f)));
                if (!bone.name.StartsWith("Thigh") && !bone.name.StartsWith("UpperArm")) continue;
                Quaternion r = bone.localRotation, f = r * Quaternion.AngleAxis(bone.name.StartsWith("Thigh") ? 80f : -80f, Vector3.right);
                float[] stand = { r.x, r.y, r.z, r.w }, folded = { f.x, f.y, f.z, f.w };
                for (int i = 0; i < 4; i++)
                    clip.SetCurve(path, typeof(Transform), "localRotation." + "xyzw"[i], new AnimationCurve(new Keyframe(0f, stand[i]), new Keyframe(0.5f, folded[i]), new Keyframe(2f, folded[i])));
            }
            clip.length = 2f;
            return clip;
        }
    }
}
