// Stand-in for the game's building prefabs the building jobs use: the ward's and incinerator's glow, the lever, the dragon bed, a wall, nails.
using System.Linq;
using UnityEngine;

public partial class VanillaPrefabs
{
    private void MoreBuilding()
    {
        Color wood = new Color(0.55f, 0.38f, 0.2f), flame = new Color(1f, 0.55f, 0.15f);
        var glowMap = new Texture2D(4, 4) { name = "flame" };
        glowMap.SetPixels(Enumerable.Repeat(flame, 16).ToArray());
        glowMap.Apply();

        // The ward's runes and the incinerator's fire: a light, sparks and a glowing part, in the colour of flame.
        foreach (string name in new[] { "guard_stone", "incinerator" })
        {
            Transform glow = Child(Get(name).transform, "glow", new Vector3(0f, 1.2f, 0f));
            glow.gameObject.AddComponent<Light>().color = flame;
            Sparks(glow.gameObject, flame, glowMap);
            Material runes = Model(glow, name + "_glow", flame, Vector3.one * 0.2f, false).sharedMaterial;
            runes.SetColor("_EmissionColor", flame);
            runes.SetTexture("_EmissionMap", glowMap);
        }
        Sparks(Get("vfx_guardstone_connect"), flame, glowMap);

        // The incinerator's lever: pulling it asks the owner to burn what is inside.
        GameObject burner = Get("incinerator");
        Switch lever = Child(burner.transform, "lever", new Vector3(0.8f, 1f, 0f)).gameObject.AddComponent<Switch>();
        lever.m_name = Word("piece_incinerator_lever", "Lever");
        burner.GetComponent<Incinerator>().m_incinerateSwitch = lever;

        // The dragon bed: sleepers lie on it, its spawn point in the middle.
        GameObject bed = Build("piece_bed02", "Dragon bed", Piece.PieceCategory.Furniture, m_workbench, wood, new Vector3(2.2f, 0.6f, 2.4f), ("Wood", 20), ("DeerHide", 4));
        bed.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Bed;
        bed.GetComponent<Piece>().m_comfort = 2;
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed.transform, "spawnpoint", new Vector3(0f, 0.6f, 0f));

        Build("woodwall", "Wood wall", Piece.PieceCategory.BuildingWorkbench, m_workbench, wood, new Vector3(2f, 2f, 0.2f), ("Wood", 2));

        // Nails come ten to a craft.
        Item("Bronze", "Bronze", ItemDrop.ItemData.ItemType.Material, 50, 2f, new Color(0.8f, 0.5f, 0.2f));
        Recipe("BronzeNails", m_forge, ("Bronze", 1));
        Recipes[Recipes.Count - 1].m_amount = 10;

        foreach (var (key, text) in new[]
        {
            ("KEY_Use", "E"), ("KEY_AltPlace", "Shift"), ("piece_bed_sleep", "Sleep"), ("piece_bed_setspawn", "Set spawn point"), ("msg_spawnpointset", "Spawn point set"),
            ("msg_cantsleep", "You can only sleep at night"), ("msg_bedenemiesnearby", "You can't sleep with enemies nearby"),
            ("msg_notyourbed", "This is not your bed"), ("msg_missingrequirement", "Missing requirements"),
            ("msg_missingstation", "Requires a crafting station nearby"), ("msg_privatezone", "Private zone"), ("msg_cantopen", "You can't open this"),
            ("msg_inuse", "Someone else is using this"),
        })
            Word(key, text);
    }

    private static void Sparks(GameObject go, Color color, Texture2D map)
    {
        ParticleSystem sparks = go.GetComponent<ParticleSystem>() ?? go.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = sparks.main;
        main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.red, 0.5f));
        var fade = new Gradient();
        fade.SetKeys(new[] { new GradientColorKey(color, 0f), new GradientColorKey(Color.red, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        ParticleSystem.ColorOverLifetimeModule over = sparks.colorOverLifetime;
        over.enabled = true;
        over.color = fade;
        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>() ?? go.AddComponent<ParticleSystemRenderer>();
        r.sharedMaterial = Mat(go.name + "_sparks", color);
        r.sharedMaterial.mainTexture = map;
    }
}
