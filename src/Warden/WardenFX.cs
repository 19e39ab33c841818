using System.Collections.Generic;
using UnityEngine;

namespace Bellero.Warden;

/// <summary>
/// The Warden's costume glows with runes on both forearms and legs, a core on the
/// chest, a small glow at the hip and a beacon above the hood that spins as a siren.
/// The runes are built procedurally (no asset work) and animate in LateUpdate, after
/// the animator has placed every bone for the frame.
/// </summary>
internal class WardenFX : MonoBehaviour
{
    [HarmonyLib.HarmonyPatch(typeof(Player), "Awake")]
    private static class AttachToPlayers { private static void Postfix(Player __instance) { if (!__instance.GetComponent<WardenFX>()) __instance.gameObject.AddComponent<WardenFX>(); } }

    private static readonly Color RuneDim = new(0.45f, 0.02f, 0.02f);
    private static readonly Color RuneBright = new(1f, 0.12f, 0.08f);
    private Player _player;
    private VisEquipment _vis;
    private GameObject _rig;
    private Transform _hips, _spine2, _head;
    private Transform _lFore, _lHand, _rFore, _rHand, _lUp, _lLeg, _lFoot, _rUp, _rLeg, _rFoot;
    private Transform _helmModel;
    private Light _chestLight, _beaconLight, _beaconSpot;
    private Transform _beacon, _spinner;
    private Material _beaconMat;
    private float _nextHelmLook, _nextBubble;

    private void Awake()
    {
        _player = GetComponent<Player>();
        _vis = GetComponent<VisEquipment>();
    }

    private readonly List<(Transform t, System.Func<Vector3> pos, System.Func<Quaternion> rot)> _pieces = new();
    private readonly List<Material> _runeMats = new();
    private List<GameObject> _clothes;

    /// <summary>Players whose siren is running, keyed by ZDOID, value = when it stops.</summary>
    public static readonly Dictionary<ZDOID, float> SirenUntil = new();
    /// <summary>
    /// Keyed by ZDOID like SirenUntil; an entry shows only until its expiry time and is never
    /// removed here.
    /// </summary>
    public static readonly Dictionary<ZDOID, (string text, float expires)> Shamed = new();
    private static Material _glowBase;

    private void LateUpdate()
    {
        if (!_player) return;
        var dressed = WardenVisuals.IsWarden(_vis);
        // The rig is built and torn down from the outfit each frame, so wearing or removing the
        // Regalia shows at once.
        if (dressed && !_rig) Build();
        if (!dressed && _rig) { Destroy(_rig); _rig = null; _pieces.Clear(); foreach (var m in _runeMats) if (m) Destroy(m); _runeMats.Clear(); }
        if (!dressed && _helmModel) { Destroy(_helmModel.gameObject); _helmModel = null; }
        if (!dressed && _clothes != null) { foreach (var c in _clothes) if (c) Destroy(c); _clothes = null; }
        // A null graphics device means a headless server, which skips the skinned clothes.
        if (dressed && _clothes == null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            _clothes = new List<GameObject>();
            foreach (var asset in new[] { WardenSkinned.Coat, WardenSkinned.Pants })
            {
                var c = WardenSkinned.Attach(_vis, asset);
                if (c) _clothes.Add(c);
            }
            // The beacon stays visible because the coat has no siren of its own.
            if (_rig && WardenSkinned.Has(WardenSkinned.Coat))
                foreach (var r in _rig.GetComponentsInChildren<Renderer>(true))
                    if (r.transform != _beacon) r.enabled = false; // the coat carries the runes now
        }
        var id = Id;
        // A missing entry, or one whose time has passed, reads as no siren.
        var siren = SirenUntil.TryGetValue(id, out var until) && Time.time < until;
        if (_rig) Animate(siren);
        Bubbles(id, siren);
    }

    private ZDOID Id => _player ? _player.GetZDOID() : ZDOID.None;

    private Transform Bone(string name)
    {
        // A linear search over the whole hierarchy; Build calls it once per bone, only when the
        // rig is built.
        foreach (var t in GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }

    private void Build()
    {
        _hips = Bone("Hips"); _spine2 = Bone("Spine2"); _head = Bone("Helmet_attach") ?? Bone("Head");
        _lFore = Bone("LeftForeArm"); _lHand = Bone("LeftHand");
        _rFore = Bone("RightForeArm"); _rHand = Bone("RightHand");
        _lUp = Bone("LeftUpLeg"); _lLeg = Bone("LeftLeg"); _lFoot = Bone("LeftFoot");
        _rUp = Bone("RightUpLeg"); _rLeg = Bone("RightLeg"); _rFoot = Bone("RightFoot");
        // Without these three bones nothing is built and _rig stays null, so Build runs again next
        // frame.
        if (!_hips || !_spine2 || !_head) return;

        _rig = new GameObject("BelleroWardenRig");
        _rig.transform.SetParent(transform, false);

        // The lambdas read the transform and bones each frame, so the pieces follow the pose after
        // animation.
        var root = transform;
        /// Rune lines along each forearm, outside the surcoat.
        AddRune(() => Vector3.Lerp(_lFore.position, _lHand.position, 0.45f) - root.right * 0.1f, () => Quaternion.LookRotation(-root.right), 1f);
        AddRune(() => Vector3.Lerp(_rFore.position, _rHand.position, 0.45f) + root.right * 0.1f, () => Quaternion.LookRotation(root.right), 1f);

        /// Front of each thigh above the knee, and of each shin.
        foreach (var (up, lo, ft) in new[] { (_lUp, _lLeg, _lFoot), (_rUp, _rLeg, _rFoot) })
        {
            // 0.55 of the way from hip to knee lands just above the knee; the shin rune sits 0.4
            // down from knee to foot.
            AddRune(() => Vector3.Lerp(up.position, lo.position, 0.55f) + root.forward * 0.1f, () => root.rotation, 1f);
            AddRune(() => Vector3.Lerp(lo.position, ft.position, 0.4f) + root.forward * 0.09f, () => root.rotation, 0.9f);
        }

        /// Chest core: a flat disc over the chest with a rune and a light.
        var core = Primitive(PrimitiveType.Cylinder, new Vector3(0.11f, 0.004f, 0.11f), RuneDim);
        // The cylinder is turned 90 degrees on X so its flat face points forward over the chest.
        _pieces.Add((core, () => _spine2.position + root.forward * 0.26f + root.up * 0.03f,
            () => root.rotation * Quaternion.Euler(90, 0, 0)));
        AddRune(() => _spine2.position + root.forward * 0.27f + root.up * 0.03f, () => root.rotation, 1.3f);
        _chestLight = AddLight(core, LightType.Point, 1.4f, 0.6f);

        /// A small glow at the right hip.
        var hipGlow = Primitive(PrimitiveType.Cube, new Vector3(0.05f, 0.08f, 0.05f), RuneDim);
        _pieces.Add((hipGlow, () => _hips.position + root.right * 0.25f + root.forward * 0.1f - root.up * 0.05f, () => root.rotation));
        AddLight(hipGlow, LightType.Point, 0.9f, 0.4f);

        /// Beacon, floats above the hood.
        _beacon = Primitive(PrimitiveType.Cylinder, new Vector3(0.09f, 0.045f, 0.09f), new Color(0.3f, 0.02f, 0.02f));
        _beaconMat = _beacon.GetComponent<Renderer>().material;
        // Once the helm model exists the beacon rides 1.28 units above its origin in the helm's
        // local space; until then it floats 0.1 above the head bone.
        _pieces.Add((_beacon, () => _helmModel ? _helmModel.TransformPoint(0, 1.28f, 0) : _head.position + root.up * 0.1f, () => root.rotation));

        _spinner = new GameObject("spinner").transform;
        _spinner.SetParent(_beacon, false);
        // Intensity starts at 0: the beacon lights only while the siren runs.
        _beaconLight = AddLight(_beacon, LightType.Point, 4f, 0f);
        var spot = new GameObject("spot");
        spot.transform.SetParent(_spinner, false);
        spot.transform.localRotation = Quaternion.Euler(10, 0, 0);
        _beaconSpot = spot.AddComponent<Light>();
        _beaconSpot.type = LightType.Spot;
        _beaconSpot.color = RuneBright;
        _beaconSpot.range = 14f;
        _beaconSpot.spotAngle = 45f;
        _beaconSpot.intensity = 0f;
    }

    /// <summary>
    /// A copy of one shared glow material, with emission switched on where the shader has it.
    /// </summary>
    private static Material GlowMaterial(Color c)
    {
        // The base material is made once and shared; each caller gets its own copy so glow levels
        // can differ.
        if (!_glowBase)
        {
            /// Look the shader up among every loaded shader first, then fall back to Shader.Find.
            Shader shader = null;
            foreach (var want in new[] { "Standard", "Unlit/Color", "Sprites/Default" })
                if ((shader = System.Array.Find(Resources.FindObjectsOfTypeAll<Shader>(), s => s && s.name == want) ?? Shader.Find(want))) break;
            _glowBase = new Material(shader);
            Plugin.Log.LogInfo("Warden glow shader: " + (shader ? shader.name : "none"));
        }
        var m = new Material(_glowBase);
        if (m.HasProperty("_EmissionColor")) m.EnableKeyword("_EMISSION");
        SetGlow(m, c, 1.5f);
        return m;
    }

    /// <summary>Normal is dark on purpose; the colour that reads as red is the emission.</summary>
    private static void SetGlow(Material m, Color c, float brightness)
    {
        if (m.HasProperty("_EmissionColor"))
        {
            // Base colour at 35% keeps the surface dark so the emission carries the red.
            m.color = c * 0.35f;
            m.SetColor("_EmissionColor", c * brightness);
        }
        else
        {
            m.color = c;
        }
    }

    private Transform Primitive(PrimitiveType type, Vector3 scale, Color color)
    {
        var go = GameObject.CreatePrimitive(type);
        // Colliders are removed so the glow pieces never block or catch physics.
        Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(_rig.transform, false);
        go.transform.localScale = scale;
        var mat = GlowMaterial(color);
        go.GetComponent<Renderer>().material = mat;
        go.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Every primitive's material is tracked so Animate can pulse it and it is dropped on
        // undress.
        _runeMats.Add(mat);
        return go.transform;
    }

    /// A rune is two thin bars crossed at plus and minus 40 degrees.
    private void AddRune(System.Func<Vector3> pos, System.Func<Quaternion> rot, float size)
    {
        var group = new GameObject("rune").transform;
        group.SetParent(_rig.transform, false);
        foreach (var angle in new[] { 40f, -40f })
        {
            var bar = Primitive(PrimitiveType.Cube, new Vector3(0.011f * size, 0.07f * size, 0.004f), RuneDim);
            bar.SetParent(group, false);
            bar.localRotation = Quaternion.Euler(0, 0, angle);
        }
        _pieces.Add((group, pos, rot));
    }

    private Light AddLight(Transform at, LightType type, float range, float intensity)
    {
        var go = new GameObject("light");
        go.transform.SetParent(at, false);
        var l = go.AddComponent<Light>();
        l.type = type;
        l.color = RuneBright;   /// bright red reads as glowing red; dark red on a dark surcoat reads as absence of glow
        l.range = range;
        l.intensity = intensity;
        l.shadows = LightShadows.None;
        return l;
    }

    private void Animate(bool siren)
    {
        if (!_helmModel && Time.time > _nextHelmLook)
        {
            // The helm lookup is retried at most once a second until it succeeds.
            _nextHelmLook = Time.time + 1f;
            if (_head) _helmModel = WardenModels.PinTo(_head, "helm");
            if (_helmModel && _beacon) _beacon.GetComponent<Renderer>().enabled = false; // the hat's own core takes over
        }
        foreach (var (t, pos, rot) in _pieces)
            if (t) { t.position = pos(); t.rotation = rot(); }

        /// A slow swell normally, a fast pulse while the siren runs.
        var speed = siren ? 6f : 2f;
        // pulse runs from 0 to 1; in siren mode rune level spans 3 to 8, otherwise 1.2 to 4.
        var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * speed);
        var level = siren ? 3f + 5f * pulse : 1.2f + 2.8f * pulse;
        foreach (var mat in _runeMats)
            if (mat && mat != _beaconMat) SetGlow(mat, RuneBright, level);

        if (_chestLight) _chestLight.intensity = 0.3f + 0.7f * pulse * (siren ? 2f : 1f);
        if (_beaconMat) SetGlow(_beaconMat, RuneBright, siren ? 6f + 6f * pulse : 0.4f);
        // 540 degrees a second is 1.5 turns, so one turn takes about 0.67 s.
        if (_spinner) _spinner.localRotation = Quaternion.Euler(0, siren ? (Time.time * 540f) % 360f : 0f, 0); /// one revolution every ~0.67s, like a lighthouse
        if (_beaconSpot) _beaconSpot.intensity = siren ? 6f : 0f;
        if (_beaconLight) _beaconLight.intensity = siren ? 1.5f + 2.5f * pulse : 0f;

        /// Helm, club and clothes share one white emission curve.
        var bright = Color.white * (siren ? 3f + 6f * pulse : 0.8f + 1.4f * pulse);
        if (_helmModel)
        {
            if (WardenModels.Helm?.Material) WardenModels.Helm.Material.SetColor("_EmissionColor", bright);
        }
        if (WardenModels.Club?.Material) WardenModels.Club.Material.SetColor("_EmissionColor", bright);
        foreach (var m in WardenSkinned.Materials.Values)
            if (m) m.SetColor("_EmissionColor", bright);
    }

    private void Bubbles(ZDOID id, bool siren)
    {
        if (!Chat.instance || Time.time < _nextBubble) return;
        if (siren)
        {
            // Time.time*2 flips parity every 0.5 s, so the bubble shows in every other half-second
            // slot.
            if (Mathf.FloorToInt(Time.time * 2f) % 2 == 0) /// WEE WOO, alternating
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.3f, 40f, 0.5f, "", "<color=#ff3030>WEE WOO</color>", true);
            // Rechecked every 0.5 s, so the bubble appears roughly once a second.
            _nextBubble = Time.time + 0.5f;
        }
        else if (Shamed.TryGetValue(id, out var shame) && Time.time < shame.expires)
        {
            Chat.instance.SetNpcText(gameObject, Vector3.up * 2.3f, 40f, 2.2f, "", "<color=#ff3030>" + shame.text + "</color>", true);
            _nextBubble = Time.time + 2f;
        }
    }
}
