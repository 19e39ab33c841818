// Stand-in for the Monstrum mod's part Bellero uses: its tameable Razorback_TW with a saddle (a boar-built beast) and the saddle item.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Monstrum
{
    [BepInPlugin(Guid, "Monstrum", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class MonstrumPlugin : BaseUnityPlugin
    {
        public const string Guid = "monstrum";
        private static GameObject s_holder, s_saddleItem;

        private void Awake()
        {
            s_holder = new GameObject("MonstrumPrefabs");
            s_holder.SetActive(false);
            DontDestroyOnLoad(s_holder);
            s_saddleItem = new GameObject("SaddleRazorback_TW");
            s_saddleItem.transform.SetParent(s_holder.transform, false);
            s_saddleItem.AddComponent<ZNetView>();
            ItemDrop.ItemData.SharedData s = s_saddleItem.AddComponent<ItemDrop>().m_itemData.m_shared;
            Localization.instance.AddWord("item_saddlerazorback_tw", "Razorback saddle");
            s.m_name = "$item_saddlerazorback_tw";
            s.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            s.m_maxStackSize = 1;
            s.m_weight = 10f;
            ItemManager.Instance.AddItem(new CustomItem(s_saddleItem, false));
            new Harmony(Guid).Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(MonstrumPlugin), nameof(AddRazorback)));
        }

        // The game's boar, bigger and tougher, with the beast's own rig name and a saddle on its spine (hidden until fitted).
        private static void AddRazorback(ZNetScene __instance)
        {
            GameObject boar = __instance.GetPrefab("Boar");
            if (!boar || __instance.GetPrefab("Razorback_TW")) return;
            GameObject r = Instantiate(boar, s_holder.transform, false);
            r.name = "Razorback_TW";
            r.transform.localScale = Vector3.one * 1.5f;
            Character c = r.GetComponent<Character>();
            Localization.instance.AddWord("enemy_razorback_tw", "Razorback");
            c.m_name = "$enemy_razorback_tw";
            c.m_health = 200f;
            Transform spine = r.GetComponentsInChildren<Transform>(true).First(t => t.name == "Spine1");
            spine.name = "BOAR_ Spine1";
            var saddle = new GameObject("Saddle").transform;
            saddle.SetParent(spine, false);
            saddle.localPosition = new Vector3(0f, 0.3f, 0f);
            var model = new GameObject("RazorbackSaddle");
            model.transform.SetParent(saddle, false);
            model.AddComponent<MeshFilter>();
            model.AddComponent<MeshRenderer>();
            Sadle sadle = saddle.gameObject.AddComponent<Sadle>();
            sadle.m_attachPoint = new GameObject("attachpoint").transform;
            sadle.m_attachPoint.SetParent(saddle, false);
            sadle.m_attachPoint.localPosition = new Vector3(0f, 0.35f, 0f);
            sadle.m_hoverText = "$hud_saddle";
            saddle.gameObject.SetActive(false);
            Tameable tame = r.GetComponent<Tameable>();
            tame.m_saddle = sadle;
            tame.m_saddleItem = s_saddleItem.GetComponent<ItemDrop>();
            tame.m_dropSaddleOnDeath = true;
            __instance.m_prefabs.Add(r);
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(__instance)[r.name.GetStableHashCode()] = r;
        }
    }
}
