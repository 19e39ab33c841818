using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Bellero.Warden;
using Object = UnityEngine.Object;

namespace Bellero.Pets;

// Sansa Bean: the bone-summoned wolf. Tamed, with a lantern on her back.
internal class SansaFX : MonoBehaviour
{
    private Character _ch;
    private MonsterAI _ai;
    private Tameable _tame;
    private Transform _lantern, _spinner;
    private Material _mat;
    private bool _skinned;
    private Light _glow, _spot;

    /// <summary>
    /// Lifts her half a metre above the patrol point and makes that point her patrol again, so the
    /// later wander and stay logic treat it as home.
    /// </summary>
    private void Teleport(Vector3 home)
    {
        transform.position = home + Vector3.up * 0.5f;   // straight over is not a fall
        Sansa.SetPatrol(gameObject, home);               // and she simply carries on
    }

    private string _mode;
    private Player _target;
    private float _until, _nextBark, _nextBubble, _returnGiveUp;
    private Vector3? _home;

    /// <summary>
    /// Any active mode, chase or greet, counts as busy; End clears it back to null.
    /// </summary>
    public bool Busy => _mode != null;

    private void Awake()
    {
        _ch = GetComponent<Character>();
        _ai = GetComponent<MonsterAI>();
        _tame = GetComponent<Tameable>();
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

        // She wears Sansa's own body: WardenSkinned.AttachTo puts that mesh onto her
        // armature, so everything below follows the skin. Her own fur is hidden under it,
        // and her animator always animates so she doesn't freeze out of view.
        var skin = GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(s => s.sharedMesh)
            .OrderByDescending(s => s.sharedMesh.vertexCount)
            .FirstOrDefault();
        // Only when a "sansa" skin is registered and attaches do her own renderers get hidden, so
        // a failed attach leaves the plain wolf and the visible lantern box.
        if (skin && WardenSkinned.Has("sansa") && WardenSkinned.AttachTo(skin, "sansa"))
        {
            // only our own renderers stay visible
            foreach (var own in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (!own.name.StartsWith("Bellero_")) own.enabled = false;
            foreach (var anim in GetComponentsInChildren<Animator>(true))
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _skinned = true;
        }

        // THE LANTERN: a red box on her back with a glow around it, and a red spot that
        // only shows while she is chasing.
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Destroy(box.GetComponent<Collider>());
        box.name = "SansaLantern";
        _lantern = box.transform;
        var spine = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Spine1");
        _lantern.SetParent(spine ? spine : transform, true);
        // "back" in the dog's own frame, and a constant per type vector is only right by
        // sheer luck when the parent node's basis means something else
        _lantern.position = transform.TransformPoint(_skinned ? new Vector3(0f, 1.45f, -0.32f) : new Vector3(0f, 1.15f, -0.15f));
        // The scale is first shrunk to almost nothing before the real size is set.
        _lantern.localScale = Vector3.one * 0.0001f;   // and not a box on her nose for one frame
        // The box is meant to be 0.12 by 0.16 by 0.12 in the world: the parent's scale is divided
        // out, e.g. a parent at 0.7 gives a local x of about 0.171, and the 0.001 floor stops a
        // division by zero.
        _lantern.localScale = new Vector3(0.12f, 0.16f, 0.12f) / Mathf.Max(0.001f, _lantern.parent.lossyScale.x);
        if (_skinned) box.GetComponent<Renderer>().enabled = false;   // her coat carries the light now

        // A Standard shader already loaded is preferred; Shader.Find is the fallback.
        var shader = Array.Find(Resources.FindObjectsOfTypeAll<Shader>(), s => s && s.name == "Standard")
                     ?? Shader.Find("Standard");
        _mat = new Material(shader);
        _mat.EnableKeyword("_EMISSION");
        _mat.color = new Color(0.3f, 0.04f, 0.03f);
        box.GetComponent<Renderer>().material = _mat;

        // the glow cast over the ground
        var glow = new GameObject("glow");
        glow.transform.SetParent(_lantern, false);
        _glow = glow.AddComponent<Light>();
        _glow.type = LightType.Point;
        _glow.color = new Color(1f, 0.15f, 0.1f);
        _glow.range = 3f;
        _glow.intensity = 0.6f;

        // the siren spins on top of her: an empty parent that the spot turns with
        _spinner = new GameObject("spinner").transform;
        _spinner.SetParent(_lantern, false);
        var spot = new GameObject("spot");
        spot.transform.SetParent(_spinner, false);
        spot.transform.localRotation = Quaternion.Euler(10f, 0f, 0f);
        _spot = spot.AddComponent<Light>();
        _spot.type = LightType.Spot;
        _spot.color = new Color(1f, 0.12f, 0.08f);
        _spot.range = 12f;
        _spot.spotAngle = 45f;
        // The spot starts dark; Update turns it on only while the siren runs.
        _spot.intensity = 0f;
    }

    /// <summary>
    /// ZDOID.None without a Character, so her siren entry is looked up under None.
    /// </summary>
    private ZDOID Id => _ch ? _ch.GetZDOID() : ZDOID.None;

    public void Begin(string mode, Player target)
    {
        _mode = mode;
        _target = target;
        // A chase lasts 90 seconds, any other mode 180; a chase also sends the 90 second siren RPC
        // to everyone.
        _until = Time.time + (mode == "chase" ? Sansa.ChaseSeconds : Sansa.GreetMaxSeconds);
        // The target must be non-null here; End clears it again.
        if (_ai) _ai.SetFollowTarget(target.gameObject);
        if (mode == "chase") ZRoutedRpc.instance.InvokeRoutedRPC(0, "Bellero_Siren", Id, Sansa.ChaseSeconds);
        Bark();
    }

    public void Petted(Humanoid user)
    {
        // Only the greeted player ends a greeting, 1.5 seconds after petting.
        if (_mode == "greet" && user == _target) Invoke(nameof(End), 1.5f);
    }

    private void End()
    {
        // Ending twice, by timeout and by a pending Invoke, is a no-op the second time.
        if (_mode == null) return;
        // Sending 0 turns the siren off for everyone.
        if (_mode == "chase") ZRoutedRpc.instance.InvokeRoutedRPC(0, "Bellero_Siren", Id, 0f);
        _mode = null;
        _target = null;
        if (_ai) _ai.SetFollowTarget(null);
        // after a chase or a greeting she heads back to her patrol point; from far away she
        // is put there directly
        Vector3? home = Sansa.PatrolPoint(gameObject);
        // Only the owner of her network object walks or moves her home, so a non-owner never
        // competes for her position.
        if (home == null || GetComponent<ZNetView>()?.IsOwner() != true) return;
        // Beyond 120 m she is placed at home directly; closer, Update walks her there for up to 60
        // seconds.
        if (Vector3.Distance(transform.position, home.Value) > 120f)
        {
            Teleport(home.Value);
            return;
        }
        _home = home;
        _returnGiveUp = Time.time + 60f;
    }

    public void HappyBark()
    {
        _tame?.m_sootheEffect?.Create(transform.position, transform.rotation);
        Bubble("<color=#ffd27f>*wag wag* Arf!</color>");
    }

    private void Bark()
    {
        _ai?.m_alertedEffects?.Create(transform.position, transform.rotation);
        Bubble(_mode == "chase" ? "<color=#ff3030>WOOF! WOOF!</color>" : "<color=#ffd27f>Arf! *wag wag*</color>");
    }

    private void Bubble(string text)
    {
        // Bubbles are held to at most one per second.
        if (Chat.instance && Time.time >= _nextBubble)
        {
            // empty sender, or the bubble writes her name above her own head
            Chat.instance.SetNpcText(gameObject, Vector3.up * 1.6f, 30f, 2.5f, "", text, false);
            _nextBubble = Time.time + 1f;
        }
    }

    // MoveTo is not public on BaseAI
    private static readonly System.Reflection.MethodInfo MoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo",
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

    private void Update()
    {
        // The walk home runs only while idle; a new Begin takes over, and _home stays set to
        // resume afterwards.
        if (_home != null && _mode == null && _ai)
        {
            Vector3? home = _home;                   // the comparisons below read the .Value
            // Within 4 m she counts as arrived; past the 60 second limit she is placed at home
            // instead.
            if (Vector3.Distance(transform.position, home.Value) < 4f) { _home = null; Sansa.SetPatrol(gameObject, home.Value); }
            else if (Time.time > _returnGiveUp) { _home = null; Teleport(home.Value); }
            else MoveTo?.Invoke(_ai, new object[] { Time.deltaTime, home.Value, 2f, true });
        }
        if (_mode != null)
        {
            // Losing the target, its death or the time limit all end the mode.
            if (!_target || _target.IsDead() || Time.time > _until) End();
            else if (Time.time >= _nextBark)
            {
                Bark();
                // A chase barks every 2.5 seconds, a greeting every 5.
                _nextBark = Time.time + (_mode == "chase" ? 2.5f : 5f);
            }
        }
        // With a null graphics device Awake stops early and no lantern exists, so the effects
        // below are skipped.
        if (!_lantern) return;
        // the siren is live while her own entry in SirenUntil lies in the future
        var chasing = WardenFX.SirenUntil.TryGetValue(Id, out float until) && Time.time < until;
        // pulse swings between 0 and 1: fast at 6 rad/s in a chase, slow at 1.6 otherwise.
        var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * (chasing ? 6f : 1.6f));
        _mat.SetColor("_EmissionColor", new Color(1f, 0.1f, 0.06f) * (chasing ? 3f + 5f * pulse : 0.6f + 1.2f * pulse));
        // her coat glows along with the lantern, brighter during a chase
        if (_skinned && WardenSkinned.Materials.TryGetValue("sansa", out Material coat) && coat)
            coat.SetColor("_EmissionColor", Color.white * (chasing ? 2.5f + 4f * pulse : 0.5f + 0.9f * pulse));
        _glow.intensity = chasing ? 1.5f + 2.5f * pulse : 0.4f + 0.4f * pulse;
        // the searchlight is a chase thing only
        _spot.intensity = chasing ? 6f : 0f;
        // and it spins: the beam sweeps the forest; the glow above stays
        // fixed so it reads as the lamp's warmth around it
        _spinner.localRotation = Quaternion.Euler(0f, chasing ? Time.time * 540f % 360f : 0f, 0f);
    }
}
