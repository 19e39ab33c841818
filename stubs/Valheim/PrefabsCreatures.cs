// Stand-in for the game's own creature, trader and player prefabs: bodies with bones, brains, taming, drops, built in code.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class VanillaPrefabs
{
    // Bones as "Name/Parent" (the first has none); Left/.L bones sit to the left, Right/.R to the right, legs go down.
    private const string BeastBones = "Hips Spine/Hips Spine1/Spine Neck/Spine1 Head/Neck Thigh.L/Hips Calf.L/Thigh.L Foot.L/Calf.L " +
        "Thigh.R/Hips Calf.R/Thigh.R Foot.R/Calf.R UpperArm.L/Spine1 Forearm.L/UpperArm.L Hand.L/Forearm.L " +
        "UpperArm.R/Spine1 Forearm.R/UpperArm.R Hand.R/Forearm.R";
    private const string HumanBones = "Hips Spine/Hips Spine1/Spine Spine2/Spine1 Neck/Spine2 Head/Neck Helmet_attach/Head " +
        "LeftShoulder/Spine2 LeftArm/LeftShoulder LeftForeArm/LeftArm LeftHand/LeftForeArm " +
        "RightShoulder/Spine2 RightArm/RightShoulder RightForeArm/RightArm RightHand/RightForeArm " +
        "LeftUpLeg/Hips LeftLeg/LeftUpLeg LeftFoot/LeftLeg RightUpLeg/Hips RightLeg/RightUpLeg RightFoot/RightLeg";

    // The body under "Visual": an animator, the bones and a skinned mesh with a point at each bone, bound to it.
    private static SkinnedMeshRenderer Body(GameObject root, string bones, Color color, float height)
    {
        Transform visual = Child(root.transform, "Visual");
        visual.gameObject.AddComponent<Animator>();
        var named = new Dictionary<string, Transform>();
        foreach (string entry in bones.Split(' '))
        {
            string[] p = entry.Split('/');
            string n = p[0];
            float side = n.StartsWith("Left") || n.EndsWith(".L") ? -0.15f : n.StartsWith("Right") || n.EndsWith(".R") ? 0.15f : 0f;
            bool leg = n.Contains("Leg") || n.Contains("Thigh") || n.Contains("Calf") || n.Contains("Foot");
            Vector3 at = p.Length == 1 ? new Vector3(0f, height * 0.5f, 0f) : new Vector3(side, (leg ? -0.25f : 0.12f) * height, 0f);
            named[n] = Child(p.Length == 1 ? visual : named[p[1]], n, at);
        }
        Transform[] all = named.Values.ToArray();
        Transform bodyT = Child(visual, "body");
        // The body is a fan of triangles with one vertex at each bone, each fully weighted to its
        // own bone. The game's creatures have modelled meshes.
        var body = bodyT.gameObject.AddComponent<SkinnedMeshRenderer>();
        body.bones = all;
        body.rootBone = all[0];
        body.sharedMaterial = Mat(root.name + "_body", color);
        var mesh = new Mesh { name = root.name + "_body" };
        mesh.vertices = all.Select(b => bodyT.InverseTransformPoint(b.position)).ToArray();
        mesh.boneWeights = all.Select((b, i) => new BoneWeight { boneIndex0 = i, weight0 = 1f }).ToArray();
        mesh.bindposes = all.Select(b => b.worldToLocalMatrix * bodyT.localToWorldMatrix).ToArray();
        mesh.triangles = Enumerable.Range(1, all.Length - 2).SelectMany(i => new[] { 0, i, i + 1 }).ToArray();
        mesh.RecalculateBounds();
        body.sharedMesh = mesh;
        return body;
    }

    private static Transform Bone(GameObject go, string name) => go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    // A creature: networked, moved by its brain, with a body; the kind of character is T.
    private T Creature<T>(string name, string display, Character.Faction faction, float health, Color color, float height, string bones = BeastBones) where T : Character
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncAnimation>();
        Body(go, bones, color, height);
        go.AddComponent<CapsuleCollider>();
        go.transform.Find("Visual").gameObject.AddComponent<CharacterAnimEvent>().m_head = Bone(go, "Head");
        T c = go.AddComponent<T>();
        c.m_name = Word("enemy_" + name.ToLowerInvariant(), display);
        c.m_faction = faction;
        c.m_health = health;
        return c;
    }

    private static void Drops(GameObject go, params GameObject[] items) =>
        go.AddComponent<CharacterDrop>().m_drops = items.Where(i => i).Select(i => new CharacterDrop.Drop { m_prefab = i, m_amountMax = 2 }).ToList();

    // Tame-able animals: a monster brain that eats, taming, breeding and drops.
    private Tameable Tamable(GameObject go, float tamingTime, params string[] food)
    {
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_consumeItems = food.Select(Drop).Where(d => d).ToList();
        ai.m_alertedEffects = new EffectList();
        Tameable t = go.AddComponent<Tameable>();
        t.m_tamingTime = tamingTime;
        t.m_fedDuration = 300f;
        t.m_commandable = true;
        t.m_sootheEffect = Effects("vfx_creature_soothed");
        t.m_tamedEffect = Effects("fx_creature_tamed");
        t.m_petEffect = Effects("vfx_pet");
        go.AddComponent<Procreation>();
        return t;
    }

    private void AddCreatures()
    {
        Color brown = new Color(0.45f, 0.3f, 0.2f);
        GameObject wolf = Creature<Humanoid>("Wolf", "Wolf", Character.Faction.Monsters, 80f, Color.gray, 1f).gameObject;
        Tamable(wolf, 1800f, "RawMeat", "DeerMeat", "LoxMeat");
        Drops(wolf, Get("WolfPelt"), Get("WolfFang"), Get("TrophyWolf"));

        GameObject boar = Creature<Humanoid>("Boar", "Boar", Character.Faction.Animals, 10f, brown, 0.8f).gameObject;
        Tamable(boar, 1800f, "Carrot", "Mushroom", "Raspberry", "Blueberries");
        Drops(boar, Get("RawMeat"), Get("LeatherScraps"), Get("TrophyBoar"));
        boar.GetComponentInChildren<SkinnedMeshRenderer>(true).name = "Poly Art Boar";
        GameObject piggy = Creature<Humanoid>("Boar_piggy", "Piggy", Character.Faction.Animals, 5f, brown, 0.4f).gameObject;
        piggy.AddComponent<AnimalAI>();
        piggy.AddComponent<Growup>().m_grownPrefab = boar;
        boar.GetComponent<Procreation>().m_offspring = piggy;

        GameObject lox = Creature<Humanoid>("Lox", "Lox", Character.Faction.Animals, 1000f, brown, 3f).gameObject;
        Tameable loxTame = Tamable(lox, 3000f, "Barley");
        Drops(lox, Get("LoxMeat"), Get("LoxPelt"), Get("TrophyLox"));
        Transform saddle = Child(Bone(lox, "Spine1"), "Saddle", new Vector3(0f, 0.5f, 0f));
        Model(saddle, "saddle_model", brown, new Vector3(1.2f, 0.3f, 1f), false);
        Sadle sadle = saddle.gameObject.AddComponent<Sadle>();
        sadle.m_attachPoint = Child(saddle, "attachpoint", new Vector3(0f, 0.4f, 0f));
        sadle.m_hoverText = "$hud_saddle";
        saddle.gameObject.SetActive(false);
        loxTame.m_saddle = sadle;
        loxTame.m_saddleItem = Drop("SaddleLox");
        loxTame.m_dropSaddleOnDeath = true;
        loxTame.m_dropSaddleOffset = new Vector3(0f, 1f, -1f);

        GameObject deer = Creature<Character>("Deer", "Deer", Character.Faction.Animals, 20f, brown, 1.2f).gameObject;
        deer.AddComponent<AnimalAI>();
        Model(Bone(deer, "Head"), "Antlers", brown, new Vector3(0.6f, 0.4f, 0.1f), false);
        Drops(deer, Get("DeerMeat"), Get("DeerHide"), Get("TrophyDeer"));
    }

    // The traders: a figure with its wares (the world places them in their camps).
    private void AddTraders()
    {
        foreach (var (name, display, ware, price) in new[] { ("Haldor", "Haldor", "Thunderstone", 50), ("Hildir", "Hildir", "SilverNecklace", 60), ("BogWitch", "Bog Witch", "Pukeberries", 20) })
        {
            GameObject go = Prefab(name, false);
            Body(go, HumanBones, new Color(0.4f, 0.35f, 0.3f), 1.8f);
            go.AddComponent<CapsuleCollider>();
            Trader t = go.AddComponent<Trader>();
            t.m_name = Word("npc_" + name.ToLowerInvariant(), display);
            t.m_items.Add(new Trader.TradeItem { m_prefab = Drop(ware), m_stack = 1, m_price = price });
            t.m_randomGreets.Add("Welcome.");
            t.m_randomGoodbye.Add("Farewell.");
        }
    }

    // The player: a networked humanoid with the body model the worn items show on.
    private void AddPlayer()
    {
        Player p = Creature<Player>("Player", "Human", Character.Faction.Players, 25f, new Color(0.9f, 0.75f, 0.6f), 1.8f, HumanBones);
        p.m_walkSpeed = 1.6f; p.m_speed = 4f; p.m_runSpeed = 7f;
        VisEquipment vis = p.gameObject.AddComponent<VisEquipment>();
        vis.m_bodyModel = p.GetComponentInChildren<SkinnedMeshRenderer>(true);
    }
}
