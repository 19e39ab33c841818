using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace Bellero.Pets;

/// <summary>
/// Tamed cats behave as ordinary tamed animals, with one addition: when someone sleeps in
/// a bed, a cat walks to the foot of the bed and lies down there until the sleeper gets up.
///
/// How the nap works: the cat paths to the foot, hops onto the bed, then this takes it over.
/// The rigidbody goes kinematic and the cat is re-placed every frame; its move direction is
/// zeroed and its own motion update skipped, so AI locomotion cannot undo it; and the game's
/// animator is switched off while it lies, so it stops writing over the sampled lying pose.
/// </summary>
internal class CatNap : MonoBehaviour {
    public static ConfigEntry<bool> Enabled;
    /// <summary>Which end of the bed the cat sleeps at: the end it faces (true) or the other one.</summary>
    public static ConfigEntry<bool> FootForward;

    /// <summary>
    /// The stored foot position; Vector3.zero means not napping, so Napping is derived from this
    /// value alone and survives a relog.
    /// </summary>
    private const string SpotKey = "BH_catnap";
    private const string YawKey = "BH_catnap_yaw";
    /// <summary>
    /// Metres from the cat to a bed's position within which an occupied bed is considered.
    /// </summary>
    private const float Reach = 20f;

    private ZNetView _nview;
    private MonsterAI _ai;
    private Character _ch;
    private Tameable _tame;
    private Animator _anim;
    private AnimationClip _lieClip;
    private Bed _bed;
    private float _nextTick;
    private float _healthBaseline;
    private float _hop = -1f;
    private Vector3 _hopFrom;
    /// <summary>
    /// Every live CatNap, used by Taken so that two cats never claim one bed or stand on the same
    /// foot.
    /// </summary>
    private static readonly List<CatNap> All = new();
    /// <summary>
    /// Filled by the Bed.Awake patch and pruned of destroyed beds on each cat's one-second tick.
    /// </summary>
    private static readonly List<Bed> Beds = new();
    private delegate bool MoveToFn(BaseAI ai, float dt, Vector3 point, float dist, bool run);
    /// <summary>
    /// Bound once to BaseAI's non-public MoveTo; returns true once within the given distance of the
    /// point.
    /// </summary>
    private static readonly MoveToFn MoveTo = AccessTools.MethodDelegate<MoveToFn>(AccessTools.Method(typeof(BaseAI), "MoveTo"));
    private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

    public static void Bind(ConfigFile cfg) {
        Enabled = cfg.Bind("Cats", "CatNaps", true,
            "Tame cats (Cats mod) sleep at the foot of a bed while someone sleeps in it, one cat per bed.");
        FootForward = cfg.Bind("Cats", "FootForward", true,
            "Which end of a bed is its foot: the end the bed faces (true) or the other one.");
        PrefabManager.OnPrefabsRegistered += AddToCats;
    }

    private static void AddToCats() {
        if (!ZNetScene.instance) return;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs) {
            // Only prefabs that are also tamed MonsterAI creatures get the component, and a second
            // registration pass adds no duplicate.
            if (prefab && prefab.name.StartsWith("CT_Cat") && prefab.GetComponent<MonsterAI>() && prefab.GetComponent<Tameable>() && !prefab.GetComponent<CatNap>())
                prefab.AddComponent<CatNap>();
        }
    }

    void Awake() {
        _nview = GetComponent<ZNetView>();
        _ai = GetComponent<MonsterAI>();
        _ch = GetComponent<Character>();
        _tame = GetComponent<Tameable>();
        _anim = GetComponentInChildren<Animator>(true);
        // Without this clip a cat never starts a nap (Update returns early), and LateUpdate never
        // disables the animator.
        _lieClip = _anim && _anim.runtimeAnimatorController ? _anim.runtimeAnimatorController.animationClips.FirstOrDefault(c => c.name == "Cat_LieLong") : null;
        All.Add(this);
    }

    void OnDestroy() => All.Remove(this);

    private Vector3 Spot {
        get => _nview && _nview.IsValid() ? _nview.GetZDO().GetVec3(SpotKey, Vector3.zero) : Vector3.zero;
    }

    private bool Napping => Spot != Vector3.zero;

    /// <summary>Where it sleeps: at the foot end of the bed, on top of its surface.</summary>
    private static Vector3 Foot(Bed bed, out float yaw) {
        // The bed's length and surface come from its topmost box collider.
        Transform spawn = bed.m_spawnPoint;
        BoxCollider body = bed.GetComponentsInChildren<BoxCollider>(true)
            .OrderByDescending(b => b.transform.position.y + b.center.y)
            .FirstOrDefault();
        // Half the bed's length in world units, with a 1.4 m minimum length; e.g. a collider 2 m
        // long at scale 1 gives 1.0, and a 1 m one gives 0.7.
        float length = body ? Mathf.Max(body.size.z * body.transform.lossyScale.z, 1.4f) / 2f : 1f;
        Vector3 toFoot = (FootForward.Value ? 1f : -1f) * spawn.forward;
        float surface = body ? body.transform.TransformPoint(body.center + Vector3.up * body.size.y / 2f).y : spawn.position.y;
        // Pulled 0.3 m in from the end but never closer than 0.3 m to the spawn point; half-length
        // 1.0 puts the spot 0.7 m out.
        Vector3 p = spawn.position + toFoot * Mathf.Max(0.3f, length - 0.3f);
        // Raised 2 cm above the higher of the surface and the spawn point so the cat does not sink
        // into the mattress.
        p.y = Mathf.Max(surface, spawn.position.y) + 0.02f;
        // The cat faces back along the bed, toward the sleeper.
        yaw = Quaternion.LookRotation(-toFoot).eulerAngles.y;
        return p;
    }

    /// <summary>
    /// A sleeper counts for this bed only within 2.5 m of its spawn point.
    /// </summary>
    private static bool SomeoneIn(Bed bed) =>
        Player.GetAllPlayers().Any(p => p && p.InBed() && Vector3.Distance(p.transform.position, bed.m_spawnPoint.position) < 2.5f);

    /// <summary>Whether another cat has this bed or its foot already.</summary>
    private bool Taken(Bed bed, Vector3 foot) =>
        All.Any(c => c != this && c && (c._bed == bed || Vector3.Distance(c.Spot, foot) < 0.8f));

    void Update() {
        // Only the ZDO owner decides; other clients only see the stored spot through LateUpdate.
        // Switched off on the way to a bed or in a nap, the cat is woken so it is not left frozen.
        if (!Enabled.Value && _nview && _nview.IsValid() && _nview.IsOwner() && (_bed || Napping)) WakeUp();
        if (!Enabled.Value || !_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
        if (Time.time < _nextTick) return;
        // Decisions run once a second; Steer and LateUpdate still run every frame.
        _nextTick = Time.time + 1f;

        Beds.RemoveAll(b => !b);
        // After a load or ownership change the spot is stored but no bed reference exists, so the
        // bed is found again by matching its foot within 0.5 m.
        if (!_bed && Napping) {
            Vector3 spot = Spot;
            _bed = Beds.FirstOrDefault(b => Vector3.Distance(Foot(b, out float _), spot) < 0.5f);
            // Resets the health baseline, since the one from before the reload is gone.
            _healthBaseline = _ch.GetHealth();
            if (!_bed) { WakeUp(); return; }
        }
        // While still walking, it gives way if another cat claimed the bed first; once hopping or
        // napping it keeps its claim.
        if (_bed && !Napping && _hop < 0f && Taken(_bed, Foot(_bed, out float _))) { _bed = null; return; }

        if (_bed) {
            // Hurt, called to follow, no longer tame, too far off, or nobody left in the bed: back to being a cat.
            bool hurt = _ch.GetHealth() < _healthBaseline - 0.1f;
            if (!SomeoneIn(_bed) || hurt || _ai.GetFollowTarget() || !_tame.IsTamed()
                || Vector3.Distance(transform.position, _bed.transform.position) > 25f)
                WakeUp();
            return;
        }

        if (!_tame.IsTamed() || _ai.GetFollowTarget() || !_lieClip) return;
        foreach (Bed bed in Beds) {
            if (Vector3.Distance(bed.transform.position, transform.position) > Reach) continue;
            if (!SomeoneIn(bed)) continue;
            Vector3 foot = Foot(bed, out float _);
            if (Taken(bed, foot)) continue;
            _bed = bed;
            _healthBaseline = _ch.GetHealth();
            // -1 means walking; 0 to 1 is the hop in progress.
            _hop = -1f;
            return;
        }
    }

    private void WakeUp() {
        if (Napping && _bed) {
            // Step off past the foot end of the bed.
            Vector3 foot = Foot(_bed, out float _);
            // Placed 0.8 m further out along the bed's axis and just above the bed's base, so it
            // lands on the floor rather than inside the frame.
            Vector3 landing = foot + (foot - _bed.m_spawnPoint.position).normalized * 0.8f;
            landing.y = _bed.transform.position.y + 0.1f;
            transform.position = landing;
        }
        // Clearing the spot is what ends Napping for every client.
        _nview.GetZDO().Set(SpotKey, Vector3.zero);
        _bed = null;
        _hop = -1f;
        Rigidbody body = Body(_ch);
        // Gives control back to physics; the hop and the nap set the body kinematic.
        if (body) body.isKinematic = false;
    }

    /// <summary>
    /// Drives the AI while the cat has somewhere to be. Returns false when there is
    /// nothing to do, so ordinary wandering is untouched.
    /// </summary>
    private bool Steer(float dt) {
        // Returning false lets the normal UpdateAI run.
        if (!_bed) return false;
        Vector3 foot = Foot(_bed, out float yaw);
        Rigidbody body = Body(_ch);

        if (Napping) {
            // Park it at the foot of the bed.
            _ch.SetMoveDir(Vector3.zero);
            if (body) body.isKinematic = true;
            transform.SetPositionAndRotation(foot, Quaternion.Euler(0f, yaw, 0f));
            return true;
        }

        if (_hop >= 0f) {
            // The hop up onto the bed: lifted in an arc from where the walk ended to the foot,
            // turning to face along the bed on the way.
            _hop += dt / 0.35f;
            _ch.SetMoveDir(Vector3.zero);
            if (body) body.isKinematic = true;
            // The arc peaks 0.35 m up at the midpoint and ends exactly on the foot.
            Vector3 at = Vector3.Lerp(_hopFrom, foot, _hop) + Vector3.up * Mathf.Sin(Mathf.Clamp01(_hop) * Mathf.PI) * 0.35f;
            transform.SetPositionAndRotation(at, Quaternion.Slerp(transform.rotation, Quaternion.Euler(0f, yaw, 0f), _hop));
            if (_hop >= 1f) {
                // Only now is it on the bed; from here the spot is stored, so a relog lands here and not on the floor.
                _nview.GetZDO().Set(SpotKey, foot);
                _nview.GetZDO().Set(YawKey, yaw);
            }
            return true;
        }

        // Walk to a point half a metre past the foot, out along the bed's long axis.
        Vector3 walk = foot + (foot - _bed.m_spawnPoint.position).normalized * 0.5f;
        // Kept at the cat's own height so MoveTo does not aim at a point on top of the bed.
        walk.y = transform.position.y;
        // Within 1.2 m is close enough, even if pathing would not reach 0.6 m.
        if (Vector3.Distance(transform.position, walk) < 1.2f || MoveTo(_ai, dt, walk, 0.6f, false)) {
            _hop = 0f;
            _hopFrom = transform.position;
        }
        return true;
    }

    /// <summary>Holds the lying pose and position while the cat naps.</summary>
    void LateUpdate() {
        bool holdPose = Enabled.Value && _lieClip && _nview && _nview.IsValid() && Napping;
        // The animator is off while napping, so it does not write over the sampled pose.
        if (_anim && _anim.enabled == holdPose)
            _anim.enabled = !holdPose;
        if (!holdPose) return;
        // A fixed frame at 60% of the clip holds a still lying pose.
        _lieClip.SampleAnimation(_anim.gameObject, _lieClip.length * 0.6f);
        // Only the owner knows the bed; other clients follow the synced transform.
        if (_nview.IsOwner() && _bed) {
            Vector3 foot = Foot(_bed, out float yaw);
            transform.SetPositionAndRotation(foot, Quaternion.Euler(0f, yaw, 0f));
        }
    }

    /// <summary>A napping cat skips its own motion update.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    private static class Still {
        private static bool Prefix(Character __instance) {
            CatNap nap = __instance.GetComponent<CatNap>();
            // Returning false skips the game's own motion, so nothing pushes the cat off its spot.
            return !nap || !Enabled.Value || !nap.Napping;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    private static class Brain {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result) {
            // Returns false with no result for a destroyed AI, so the original does not run on it.
            if (!__instance) { __result = false; return false; }
            CatNap nap = __instance.GetComponent<CatNap>();
            // Returning true runs the game's own AI; Steer returns true while this class is
            // driving the cat.
            if (!nap || !Enabled.Value || !nap.Steer(dt)) return true;
            __result = true;
            return false;
        }
    }

    /// <summary>Collects the beds that have a spawn point, so a cat can find one nearby.</summary>
    [HarmonyPatch(typeof(Bed), "Awake")]
    private static class BedList {
        /// <summary>
        /// Beds without a spawn point are skipped because Foot and SomeoneIn read m_spawnPoint.
        /// </summary>
        private static void Postfix(Bed __instance) { if (__instance.m_spawnPoint) Beds.Add(__instance); }
    }
}
