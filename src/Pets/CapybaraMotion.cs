using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Bellero.Pets;

/// <summary>
/// Keeps a capybara's legs, neck and head in check on top of the boar's animations: each leg
/// and paw bone keeps only a share of the clip's swing away from the idle pose, the neck is
/// tipped further down where the clip already nods it down, and the head's swing is capped with
/// the rest handed to the neck. Head and neck are then moved about fixed pivots.
/// It runs after CharacterAnimEvent.CustomLateUpdate where there is one, else in LateUpdate.
/// </summary>
internal class CapybaraMotion : MonoBehaviour
{
    /// <summary>How far above the neck bone, along the body's up, the head's pivot sits.</summary>
    private const float PivotUp = 0.08f;

    /// <summary>How far behind the neck bone, along the body's forward, the neck's pivot sits.</summary>
    private const float NeckBack = 0.2f;

    /// <summary>Share of the clip's swing a leg bone keeps, as a slerp from the idle pose;
    /// also how much of the neck's downward nod is added on top.</summary>
    private const float LegShare = 0.6f;

    /// <summary>Share of the clip's swing a paw bone keeps.</summary>
    private const float PawShare = 0.4f;

    private const float NeckGain = 1.6f;

    /// <summary>Largest swing, in degrees, the head keeps away from its idle pose.</summary>
    private const float HeadMax = 15f;

    private Transform _root, _head, _neck;
    private Vector3 _headRestPos, _headPivot;
    private Vector3 _neckRestPos, _neckPivot;
    private Quaternion _headRestInv, _neckRestInv;
    private Quaternion _neckStand, _headStand;
    private CharacterAnimEvent _anim;

    private static readonly string[] Legs = { "Clavicle", "UpperArm", "Forearm", "Thigh", "Calf", "HorseLink" };
    private static readonly string[] Paws = { "Hand", "Finger", "Foot", "Toe" };
    private readonly List<(Transform bone, Quaternion idle, float share)> _limbs = new();

    /// <summary>Animation hook to its motion, for the CustomLateUpdate patch.</summary>
    private static readonly Dictionary<CharacterAnimEvent, CapybaraMotion> ByAnim = new();

    /// <summary>
    /// Adds the motion to a creature whose skinned body has a Head bone under a neck: records the
    /// rest poses and pivots, samples the BIdle clip for the idle pose of the neck, head and leg
    /// bones, then puts every bone back as it was.
    /// </summary>
    public static void Add(Component creature, SkinnedMeshRenderer body)
    {
        Transform head = body.bones.FirstOrDefault(b => b && b.name == "Head");
        Transform neck = head ? head.parent : null;
        if (!neck || !neck.parent) return;
        CapybaraMotion motion = creature.gameObject.AddComponent<CapybaraMotion>();
        motion._root = creature.transform;
        motion._head = head; motion._neck = neck;
        motion._headRestPos = head.localPosition;
        motion._headRestInv = Quaternion.Inverse(head.localRotation);
        // Both pivots are stored in the bone parents' local frames, so they move with the parents;
        // with 0.08 the head turns about a point 0.08 units above the neck bone along the body's
        // up.
        motion._headPivot = neck.InverseTransformPoint(neck.position +
            creature.transform.TransformVector(0f, PivotUp, 0f));
        motion._neckRestPos = neck.localPosition;
        motion._neckRestInv = Quaternion.Inverse(neck.localRotation);
        motion._neckPivot = neck.parent.InverseTransformPoint(neck.position +
            creature.transform.TransformVector(0f, 0f, -NeckBack));
        Animator animator = creature.GetComponentInChildren<Animator>(true);
        AnimationClip idle = animator && animator.runtimeAnimatorController
            ? animator.runtimeAnimatorController.animationClips.FirstOrDefault(c => c.name == "BIdle") : null;
        // The rest pose is saved before the clip is sampled, so the sample can be undone below.
        Dictionary<Transform, (Vector3, Quaternion)> restPoses = body.bones
            .Where(b => b).ToDictionary(b => b, b => (b.localPosition, b.localRotation));
        if (idle)
            idle.SampleAnimation(animator.gameObject, 0f);
        // The Paws test comes first, so a name that matches both lists gets the paw share.
        foreach (Transform bone in body.bones)      // the idle pose of each leg bone, its swing is pulled back toward
        {
            if (!bone) continue;
            if (Paws.Any(bone.name.Contains))
                motion._limbs.Add((bone, bone.localRotation, PawShare));
            else if (Legs.Any(bone.name.Contains))
                motion._limbs.Add((bone, bone.localRotation, LegShare));
        }
        // These are read while the bones still hold the sampled idle pose; LimitHead and
        // BoostNeckDown measure swings from it.
        motion._neckStand = neck.localRotation;
        motion._headStand = head.localRotation;
        // Each bone goes back to the pose it had before sampling, so the prefab's pose is left as
        // it was.
        foreach (var (bone, pose) in restPoses)
        {
            bone.localPosition = pose.Item1;
            bone.localRotation = pose.Item2;
        }
        if (!idle)
        {
            Plugin.Log.LogWarning("Capybara: no BIdle clip; legs and neck are left as the boar moves them.");
            motion._limbs.Clear();      // no idle pose was sampled to pull them toward
        }
        motion._anim = creature.GetComponentInChildren<CharacterAnimEvent>(true);
        if (motion._anim)
            ByAnim[motion._anim] = motion;
        else
            motion._limbs.Clear();      // without the hook the legs keep the full run swing
    }

    /// <summary>
    /// With no idle sample or no hook the list is empty, and Fix only moves the head and neck about
    /// their pivots.
    /// </summary>
    private bool HasStand => _limbs.Count > 0;

    /// <summary>Pulls the legs toward idle, adjusts neck and head, and moves both about their pivots.</summary>
    public void Fix()
    {
        if (!_head || !_neck) return;
        if (HasStand)
        {
            foreach (var (bone, idle, share) in _limbs)
                if (bone)
                    bone.localRotation = Quaternion.Slerp(idle, bone.localRotation, share);
            BoostNeckDown();
            LimitHead();
        }
        // The rest offset from the pivot is turned by the bone's turn away from rest, so the bone
        // swings about the pivot and not about its own origin.
        _neck.localPosition = _neckPivot + _neck.localRotation * _neckRestInv * (_neckRestPos - _neckPivot);
        _head.localPosition = _headPivot + _head.localRotation * _headRestInv * (_headRestPos - _headPivot);
    }

    /// <summary>
    /// Where the clip nods the neck down from its idle pose (its swing about the body's lateral
    /// axis turns the body's forward below the horizon), the neck is tipped further down by
    /// LegShare of that swing. Swings that lift it are left alone.
    /// </summary>
    private void BoostNeckDown()
    {
        Quaternion parentRot = _neck.parent.rotation;
        Vector3 axis = (Quaternion.Inverse(parentRot) * _root.right).normalized;
        Quaternion off = _neck.localRotation * Quaternion.Inverse(_neckStand);
        // q and -q give the same rotation; taking the one with w ≥ 0 keeps the Atan2 angle between
        // -180° and 180°.
        if (off.w < 0f) off = new Quaternion(-off.x, -off.y, -off.z, -off.w);
        // signed angle about the pitch: the run/idle swing's part of it
        float pitch = 2f * Mathf.Atan2(Vector3.Dot(new Vector3(off.x, off.y, off.z), axis), off.w) * Mathf.Rad2Deg;
        // only when its neck was already nodding down under the clip: a swing that pitches it up
        // (the wind-up) has it backward, and adding then makes the head dip as it comes to strike
        if (Vector3.Dot(parentRot * (Quaternion.AngleAxis(pitch, axis) * (Quaternion.Inverse(parentRot) * _root.forward)),
                _root.up) < 0f)
            _neck.localRotation = Quaternion.AngleAxis(pitch * LegShare, axis) * _neck.localRotation;
    }

    /// <summary>
    /// The head's swing away from its idle pose is capped at HeadMax degrees; whatever goes
    /// beyond is handed to the neck.
    /// </summary>
    private void LimitHead()
    {
        Quaternion off = _head.localRotation * Quaternion.Inverse(_headStand);
        off.ToAngleAxis(out float angle, out Vector3 axis);
        if (angle > 180f) angle -= 360f;
        // A swing within ±15° is left alone, and a near-zero axis has no direction to cap along.
        if (Mathf.Abs(angle) <= HeadMax || axis.sqrMagnitude < 1e-6f) return;
        Quaternion cap = Quaternion.AngleAxis(Mathf.Sign(angle) * HeadMax, axis);
        Quaternion excess = off * Quaternion.Inverse(cap);
        _head.localRotation = cap * _headStand;
        // The part beyond the cap goes onto the neck on its local side, so the head's turn in the
        // world is kept while its own swing stays at 15°.
        _neck.localRotation = _neck.localRotation * excess;
    }

    private void LateUpdate()        // without the animation hook, it runs here
    {
        if (!_anim) Fix();
    }

    private void OnDestroy()
    {
        // Removed even when the hook is destroyed along with it, so no dead key stays behind.
        if (_anim is not null) ByAnim.Remove(_anim);
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomLateUpdate")]
    private static class AfterHeadLook
    {
        private static void Postfix(CharacterAnimEvent __instance)
        {
            // The Count check skips the dictionary lookup for the game's other creatures when no
            // capybara is present.
            if (ByAnim.Count > 0 && ByAnim.TryGetValue(__instance, out CapybaraMotion m)) m.Fix();
        }
    }
}
