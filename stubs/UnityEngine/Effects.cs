// Stand-in for the engine's particle systems, gradients, animators and animation clips with their curves (no playback).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum GradientMode { Blend, Fixed }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode;
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colorKeys.Clone(); set => m_colorKeys = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphaKeys.Clone(); set => m_alphaKeys = value.OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class Data
        {
            public MinMaxGradient startColor = Color.white, overLifetime = Color.white;
            public bool playOnAwake = true, emission = true, overLifetimeEnabled;
        }
        Data m_data = new Data();

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { this.color = color; mode = ParticleSystemGradientMode.Color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; mode = ParticleSystemGradientMode.TwoColors; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; mode = ParticleSystemGradientMode.Gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { gradientMin = min; gradientMax = max; mode = ParticleSystemGradientMode.TwoGradients; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        // Modules are views on the system: assigning through them writes to it.
        public struct MainModule
        {
            readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public MinMaxGradient startColor { get => m_ps.m_data.startColor; set => m_ps.m_data.startColor = value; }
            public bool playOnAwake { get => m_ps.m_data.playOnAwake; set => m_ps.m_data.playOnAwake = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_data.emission; set => m_ps.m_data.emission = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_data.overLifetimeEnabled; set => m_ps.m_data.overLifetimeEnabled = value; }
            public MinMaxGradient color { get => m_ps.m_data.overLifetime; set => m_ps.m_data.overLifetime = value; }
        }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
    }

    public class ParticleSystemRenderer : Renderer { }

    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }

    // Keys with flat tangents: between two keys the value eases from one to the next; before the first and after the last it holds.
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            int i = Array.FindIndex(keys, k => k.time > time);
            if (i < 0) return keys[keys.Length - 1].value;
            if (i == 0) return keys[0].value;
            Keyframe a = keys[i - 1], b = keys[i];
            float t = (time - a.time) / (b.time - a.time);
            return a.value + (b.value - a.value) * t * t * (3f - 2f * t);
        }
    }

    // A clip: its name, length, wrap mode and curves on the transforms below the object it animates
    // (localPosition.x .. localScale.z, localRotation.x .. w); sampling sets those transforms to the pose at that time.
    public class AnimationClip : Object
    {
        static readonly string[] Channels = { "localPosition", "localRotation", "localScale" };
        readonly List<(string path, string property, AnimationCurve curve)> m_curves = new List<(string, string, AnimationCurve)>();
        public float length { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop;
        /// <summary>
        /// The type argument is ignored here, so every curve is treated as a curve on a Transform;
        /// Unity uses the type to bind the property on the component of that type.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            m_curves.RemoveAll(c => c.path == relativePath && c.property == propertyName);
            if (curve == null) return;
            m_curves.Add((relativePath, propertyName, curve));
            // The length only ever grows as curves are added and is also settable directly; in
            // Unity, AnimationClip.length is read-only and follows the clip's curves.
            if (curve.keys.Length > 0) length = Mathf.Max(length, curve.keys[curve.keys.Length - 1].time);
        }
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var bone in m_curves.GroupBy(c => c.path))
            {
                Transform t = go.transform.Find(bone.Key);
                if (t == null) continue;
                Vector3 p = t.localPosition, s = t.localScale; Quaternion r = t.localRotation;
                float[] v = { p.x, p.y, p.z, 0f, r.x, r.y, r.z, r.w, s.x, s.y, s.z, 0f };
                foreach (var c in bone)
                {
                    string[] part = c.property.Split('.');
                    int channel = Array.IndexOf(Channels, part[0]), axis = part.Length == 2 ? "xyzw".IndexOf(part[1]) : -1;
                    // Only the Transform channels named in Channels are applied. Curves on any
                    // other property are kept but never sampled, whereas Unity's sampling drives
                    // every bound property.
                    if (channel >= 0 && axis >= 0) v[channel * 4 + axis] = c.curve.Evaluate(time);
                }
                t.localPosition = new Vector3(v[0], v[1], v[2]);
                t.localRotation = Quaternion.Normalize(new Quaternion(v[4], v[5], v[6], v[7]));
                t.localScale = new Vector3(v[8], v[9], v[10]);
            }
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        // The stand-in's transitions: the state (its clip's name) each trigger leads to.
        public Dictionary<string, string> triggerStates { get; } = new Dictionary<string, string>();
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_clip; internal float m_weight;
        public AnimationClip clip => m_clip;
        public float weight => m_weight;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    // Keeps its parameters and the state it was told to play; no state machine runs.
    public class Animator : Behaviour
    {
        readonly Dictionary<string, (AnimatorControllerParameterType type, float value)> m_params = new Dictionary<string, (AnimatorControllerParameterType, float)>();
        [NonSerialized] AnimationClip m_current;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorControllerParameter[] parameters => m_params.Select(p => new AnimatorControllerParameter { name = p.Key, type = p.Value.type }).ToArray();
        float Get(string name) => m_params.TryGetValue(name, out var p) ? p.value : 0f;
        /// <summary>
        /// These setters create any parameter they are given and overwrite its type. Unity only
        /// sets parameters that the controller defines and logs a warning for unknown names.
        /// </summary>
        public void SetTrigger(string name)
        {
            m_params[name] = (AnimatorControllerParameterType.Trigger, 1f);
            if (runtimeAnimatorController != null && runtimeAnimatorController.triggerStates.TryGetValue(name, out string state)) Play(state);
        }
        public void ResetTrigger(string name) => m_params[name] = (AnimatorControllerParameterType.Trigger, 0f);
        public void SetBool(string name, bool value) => m_params[name] = (AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public bool GetBool(string name) => Get(name) != 0f;
        public void SetFloat(string name, float value) => m_params[name] = (AnimatorControllerParameterType.Float, value);
        public float GetFloat(string name) => Get(name);
        public void SetInteger(string name, int value) => m_params[name] = (AnimatorControllerParameterType.Int, value);
        public int GetInteger(string name) => (int)Get(name);
        /// <summary>
        /// A name that matches no clip sets m_current to null, so Current falls back to the
        /// controller's first clip. Unity instead keeps the playing state and logs a warning that
        /// the state could not be found.
        /// </summary>
        public void Play(string stateName) => m_current = runtimeAnimatorController?.animationClips.FirstOrDefault(c => c && c.name == stateName);
        AnimationClip Current => m_current ? m_current : runtimeAnimatorController?.animationClips.FirstOrDefault(c => c);
        /// <summary>
        /// The layer index is ignored here, so every layer reports the same single clip.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => Current ? new[] { new AnimatorClipInfo { m_clip = Current, m_weight = 1f } } : new AnimatorClipInfo[0];
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
    }
}
