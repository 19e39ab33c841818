// Stand-in for the boar's attacks as its animator plays them: its bite item and the clip each attack trigger leads to.
using System.Linq;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public partial class VanillaPrefabs
{
    // Named to run after MoreDev, which gives every body its controller.
    private void MoreWildCapybara()
    {
        GameObject boar = Get("Boar");
        Item("boar_base_attack", "Boar tusks", Type.OneHandedWeapon, 1, 1f, Color.white).m_attack.m_attackAnimation = "base_attack";
        boar.GetComponent<Humanoid>().m_defaultItems = new[] { Get("boar_base_attack") };
        Animator anim = boar.GetComponentInChildren<Animator>(true);
        string[] clips = { "BAttack Fangs 1", "BAttack Bite", "BAttack Fangs 2", "BAttack Fangs Front" };
        RuntimeAnimatorController controller = anim.runtimeAnimatorController;
        controller.animationClips = controller.animationClips.Concat(clips.Select(c => Clip(anim.transform, c, 0.8f, false, ("Head", Vector3.right, 30f)))).ToArray();
        // The plain trigger and base_attack3 rear up with the tusks; base_attack0 bites.
        controller.triggerStates["base_attack"] = clips[0];
        for (int i = 0; i < 4; i++) controller.triggerStates["base_attack" + i] = clips[(i + 1) % 4];
    }
}
