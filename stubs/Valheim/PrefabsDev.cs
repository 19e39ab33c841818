// Stand-in for the game's prefabs the dev tools read: animation clips on every body, worn armour as skinned meshes,
// the wolf armour, torches with their light, the cauldron with its food recipes and the first boss.
using System.Linq;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public partial class VanillaPrefabs
{
    private void MoreDev()
    {
        Color hide = new Color(0.6f, 0.45f, 0.3f), flame = new Color(1f, 0.6f, 0.2f), iron = new Color(0.35f, 0.35f, 0.4f);
        GameObject boss = Creature<Humanoid>("Eikthyr", "Eikthyr", Character.Faction.Bosses, 500f, new Color(0.5f, 0.4f, 0.3f), 2.5f).gameObject;
        boss.GetComponent<Character>().m_boss = true;
        Drops(boss, Get("TrophyEikthyr"), Get("Thunderstone"));

        // Every body's animator plays a controller with an idle, a walk and an attack clip that move its bones.
        foreach (Animator anim in Prefabs.SelectMany(p => p.GetComponentsInChildren<Animator>(true)).ToList())
            anim.runtimeAnimatorController = new RuntimeAnimatorController
            {
                name = anim.transform.parent.name + "_controller",
                animationClips = new[]
                {
                    Clip(anim.transform, "idle", 2f, true, ("Spine", Vector3.right, 4f)),
                    Clip(anim.transform, "walk", 1f, true, ("LeftUpLeg|Thigh.L", Vector3.right, 25f), ("RightUpLeg|Thigh.R", Vector3.right, -25f),
                        ("LeftArm|UpperArm.L", Vector3.right, -20f), ("RightArm|UpperArm.R", Vector3.right, 20f)),
                    Clip(anim.transform, "attack", 0.8f, false, ("RightArm|UpperArm.R", Vector3.right, -90f), ("Spine1", Vector3.up, 30f)),
                },
            };

        // Worn armour: the chest and leg pieces carry the model they show as a skinned mesh bound to the body's bones.
        Armour("ArmorWolfChest", "Wolf armor chest", Type.Chest, Color.white);
        Drop("ArmorWolfChest").m_itemData.m_shared.m_setName = "wolf";
        Recipe("ArmorWolfChest", m_forge, ("WolfPelt", 5), ("WolfFang", 4), ("Iron", 2));
        const string chest = "Hips Spine/Hips Spine1/Spine Spine2/Spine1 LeftShoulder/Spine2 LeftArm/LeftShoulder RightShoulder/Spine2 RightArm/RightShoulder";
        const string legs = "Hips LeftUpLeg/Hips LeftLeg/LeftUpLeg LeftFoot/LeftLeg RightUpLeg/Hips RightLeg/RightUpLeg RightFoot/RightLeg";
        foreach (var (name, bones, color) in new[] { ("ArmorCarapaceChest", chest, new Color(0.2f, 0.3f, 0.7f)), ("ArmorCarapaceLegs", legs, new Color(0.2f, 0.3f, 0.7f)), ("ArmorWolfChest", chest, Color.white) })
        {
            GameObject skin = Child(Get(name).transform, "attach_skin").gameObject;
            Body(skin, bones, color, 1.8f).gameObject.name = name + "_worn";
            Object.DestroyImmediate(skin.GetComponentInChildren<Animator>());
        }

        // Light: a torch in hand and a standing torch, each with a flame that shines.
        Item("Torch", "Torch", Type.Torch, 1, 1f, new Color(0.55f, 0.38f, 0.2f)).m_maxDurability = 20f;
        Flame(Get("Torch").transform, 0.5f, flame);
        GameObject standing = Build("piece_groundtorch", "Standing iron torch", Piece.PieceCategory.Furniture, m_workbench, iron, new Vector3(0.2f, 1.6f, 0.2f), ("Iron", 2), ("Resin", 2));
        Flame(standing.transform, 1.7f, flame);

        // Cooking: the cauldron and the dishes made in it.
        CraftingStation cauldron = Build("piece_cauldron", "Cauldron", Piece.PieceCategory.Crafting, null, iron, new Vector3(1f, 0.8f, 1f), ("Iron", 10))
            .AddComponent<CraftingStation>();
        cauldron.m_name = "$piece_cauldron";
        foreach (var (name, display, food, stamina, a, b) in new[] { ("QueensJam", "Queens jam", 14f, 40f, ("Raspberry", 8), ("Blueberries", 6)), ("CarrotSoup", "Carrot soup", 15f, 45f, ("Mushroom", 1), ("Carrot", 3)) })
        {
            var dish = Item(name, display, Type.Consumable, 10, 1f, hide);
            dish.m_food = food;
            dish.m_foodStamina = stamina;
            Recipe(name, cauldron, a, b);
        }
    }

    // A clip turning each named bone (first of "A|B" found under the animator) about the axis: out to the angle and back.
    private static AnimationClip Clip(Transform root, string name, float length, bool loop, params (string bones, Vector3 axis, float angle)[] swings)
    {
        var clip = new AnimationClip { name = name, wrapMode = loop ? WrapMode.Loop : WrapMode.Once };
        foreach (var (bones, axis, angle) in swings)
        {
            Transform bone = bones.Split('|').Select(b => Bone(root.gameObject, b)).FirstOrDefault(b => b);
            if (!bone) continue;
            string path = bone.name;
            for (Transform t = bone.parent; t != root; t = t.parent) path = t.name + "/" + path;
            float[] angles = loop ? new[] { 0f, angle, 0f, -angle, 0f } : new[] { 0f, angle, 0f };
            Quaternion[] keys = angles.Select(a => bone.localRotation * Quaternion.AngleAxis(a, axis)).ToArray();
            for (int c = 0; c < 4; c++)
                clip.SetCurve(path, typeof(Transform), "localRotation." + "xyzw"[c], new AnimationCurve(keys.Select((q, i) =>
                    new Keyframe(length * i / (keys.Length - 1), new[] { q.x, q.y, q.z, q.w }[c])).ToArray()));
        }
        clip.length = length;
        return clip;
    }

    private static void Flame(Transform parent, float height, Color color)
    {
        Transform fire = Child(parent, "flame", new Vector3(0f, height, 0f));
        Light light = fire.gameObject.AddComponent<Light>();
        light.color = color;
        light.range = 8f;
        fire.gameObject.AddComponent<ParticleSystem>();
        fire.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = "flame", color = color };
    }
}
